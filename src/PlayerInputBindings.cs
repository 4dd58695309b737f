/*
 * Keeps a live map from each combat action to a Unity KeyCode and answers input, conflict and
 * display queries through it. The map is built lazily by Init on first use. It is read from the
 * player profile when that profile already holds bindings, otherwise from PlayerPrefs entries
 * named "KeyBind_" plus the action name, with the defaults filling any gap. Changes are written to
 * both PlayerPrefs and the profile, so either load path finds them later. The input queries turn
 * an action into its key and then ask Unity's Input, and an action bound to None always reads as
 * not pressed.
 */
using UnityEngine;
using System.Collections.Generic;

public static class PlayerInputBindings
{
    /// <summary>
    /// None has no entry in DefaultBindings, so it is never loaded into the map. It serves as the
    /// "no action" result of GetActionBoundTo and as that method's default exclusion.
    /// </summary>
    public enum CombatAction
    {
        None, MoveForward, MoveBackward, MoveLeft, MoveRight, Sprint, Crouch, Jump,
        LeanLeft, LeanRight, ADS, Reload, FireMode, Interact, Tactical,
        Slot1, Slot2, Slot3, RigSlot4, RigSlot5, RigSlot6, RigSlot7, RigSlot8, Inventory
    }

    /// <summary>
    /// These keys are the full set of bindable actions, because Init, ResetToDefaults and the
    /// profile sync only iterate this dictionary. An enum member missing here never gets a stored
    /// binding.
    /// </summary>
    public static readonly Dictionary<CombatAction, KeyCode> DefaultBindings = new Dictionary<CombatAction, KeyCode>
    {
        { CombatAction.MoveForward, KeyCode.W },
        { CombatAction.MoveBackward, KeyCode.S },
        { CombatAction.MoveLeft, KeyCode.A },
        { CombatAction.MoveRight, KeyCode.D },
        { CombatAction.Sprint, KeyCode.LeftShift },
        { CombatAction.Crouch, KeyCode.LeftControl },
        { CombatAction.Jump, KeyCode.Space },
        { CombatAction.LeanLeft, KeyCode.Q },
        { CombatAction.LeanRight, KeyCode.E },
        { CombatAction.ADS, KeyCode.Space },
        { CombatAction.Reload, KeyCode.R },
        { CombatAction.FireMode, KeyCode.X },
        { CombatAction.Interact, KeyCode.F },
        { CombatAction.Tactical, KeyCode.G },
        { CombatAction.Slot1, KeyCode.Alpha1 },
        { CombatAction.Slot2, KeyCode.Alpha2 },
        { CombatAction.Slot3, KeyCode.Alpha3 },
        { CombatAction.RigSlot4, KeyCode.Alpha4 },
        { CombatAction.RigSlot5, KeyCode.Alpha5 },
        { CombatAction.RigSlot6, KeyCode.Alpha6 },
        { CombatAction.RigSlot7, KeyCode.Alpha7 },
        { CombatAction.RigSlot8, KeyCode.Alpha8 },
        { CombatAction.Inventory, KeyCode.Tab }
    };

    /// <summary>
    /// Display text only. GetActionLabel falls back to the upper-cased enum name for any action
    /// missing here, such as None.
    /// </summary>
    public static readonly Dictionary<CombatAction, string> ActionLabels = new Dictionary<CombatAction, string>
    {
        { CombatAction.MoveForward, "TACTICAL MOVE FORWARD" },
        { CombatAction.MoveBackward, "TACTICAL MOVE BACKWARD" },
        { CombatAction.MoveLeft, "STRAFE LEFT" },
        { CombatAction.MoveRight, "STRAFE RIGHT" },
        { CombatAction.Sprint, "TACTICAL OMNI-SPRINT" },
        { CombatAction.Crouch, "CROUCH / TACTICAL SLIDE" },
        { CombatAction.Jump, "JUMP / VAULT OVER OBSTACLES" },
        { CombatAction.LeanLeft, "TACTICAL LEAN LEFT" },
        { CombatAction.LeanRight, "TACTICAL LEAN RIGHT" },
        { CombatAction.ADS, "AIM DOWN SIGHTS (ADS ZOOM HOLD)" },
        { CombatAction.Reload, "RELOAD SERVICE WEAPON" },
        { CombatAction.FireMode, "CYCLE FIRE MODE (SEMI / BURST / AUTO)" },
        { CombatAction.Interact, "INTERACT / RESCUE / SEARCH / LOOT" },
        { CombatAction.Tactical, "DEPLOY TACTICAL ORDNANCE (GRENADE)" },
        { CombatAction.Slot1, "EQUIP PRIMARY WEAPON 1" },
        { CombatAction.Slot2, "EQUIP SECONDARY WEAPON 2" },
        { CombatAction.Slot3, "EQUIP SIDEARM PISTOL 3" },
        { CombatAction.RigSlot4, "QUICK USE RIG POUCH [4]" },
        { CombatAction.RigSlot5, "QUICK USE RIG POUCH [5]" },
        { CombatAction.RigSlot6, "QUICK USE RIG POUCH [6]" },
        { CombatAction.RigSlot7, "QUICK USE RIG POUCH [7]" },
        { CombatAction.RigSlot8, "QUICK USE RIG POUCH [8]" },
        { CombatAction.Inventory, "OPEN / CLOSE TACTICAL RUCK & WORKBENCH" }
    };

    /// <summary>
    /// Null until Init runs; after that it holds every DefaultBindings key, and SetBinding and
    /// ResetToDefaults change it in place.
    /// </summary>
    private static Dictionary<CombatAction, KeyCode> _bindings;
    /// <summary>
    /// Stops Init from rebuilding on every query; ReloadFromProfile clears it to force a rebuild.
    /// </summary>
    private static bool _initialized = false;

    public static void ReloadFromProfile()
    {
        // Clearing the flag first makes Init discard the current map and read the profile again.
        _initialized = false;
        Init();
    }

    public static void Init()
    {
        if (_initialized) return;

        _bindings = new Dictionary<CombatAction, KeyCode>();
        // An existing profile with an empty binding list takes the PlayerPrefs path, so that
        // profile gets seeded from any older per-key settings.
        bool useProfile = EconomyManager.Profile != null && EconomyManager.Profile.keyBindings != null && EconomyManager.Profile.keyBindings.Count > 0;

        foreach (var pair in DefaultBindings)
        {
            string actionName = pair.Key.ToString();
            int keyInt = (int)pair.Value;

            if (useProfile)
            {
                // Stored bindings are looked up by the enum member's name string, so renaming a
                // member leaves its saved value unmatched and the default is used instead.
                keyInt = EconomyManager.Profile.GetKeyBinding(actionName, (int)pair.Value);
                _bindings[pair.Key] = (KeyCode)keyInt;
            }
            else
            {
                // Legacy lookup: for example, Reload with no "KeyBind_Reload" entry keeps the int
                // value of KeyCode.R.
                string legacyKey = "KeyBind_" + actionName;
                if (PlayerPrefs.HasKey(legacyKey))
                {
                    keyInt = PlayerPrefs.GetInt(legacyKey);
                }
                _bindings[pair.Key] = (KeyCode)keyInt;

                // Sync legacy to new profile immediately
                if (EconomyManager.Profile != null)
                {
                    // Copying each resolved key into the profile means the next Init finds a
                    // non-empty list and takes the profile path.
                    EconomyManager.Profile.SetKeyBinding(actionName, keyInt);
                }
            }
        }

        if (!useProfile && EconomyManager.Profile != null)
        {
            // The profile is saved once after the loop rather than once per action.
            EconomyManager.SaveProfile();
        }

        // The flag is set only after every action has been resolved, so a partly built map is
        // never marked as ready.
        _initialized = true;
    }

    public static KeyCode GetBinding(CombatAction action)
    {
        Init();
        // Any action not in the map, such as None, falls through to the defaults and then to
        // KeyCode.None.
        if (_bindings.TryGetValue(action, out KeyCode code)) return code;
        if (DefaultBindings.TryGetValue(action, out KeyCode defaultCode)) return defaultCode;
        return KeyCode.None;
    }

    public static void SetBinding(CombatAction action, KeyCode key)
    {
        Init();
        _bindings[action] = key;
        // Writing both stores keeps the two load paths in Init in agreement; PlayerPrefs.Save
        // writes to disk right away.
        PlayerPrefs.SetInt("KeyBind_" + action.ToString(), (int)key);
        PlayerPrefs.Save();

        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.SetKeyBinding(action.ToString(), (int)key);
            EconomyManager.SaveProfile();
        }
    }

    public static void ResetToDefaults()
    {
        // Init runs first so the map is not null before it is overwritten.
        Init();
        foreach (var pair in DefaultBindings)
        {
            _bindings[pair.Key] = pair.Value;
            PlayerPrefs.SetInt("KeyBind_" + pair.Key.ToString(), (int)pair.Value);
        }
        PlayerPrefs.Save();

        if (EconomyManager.Profile != null)
        {
            // The profile is reset and then the whole default set is written back, so it ends
            // holding exactly the defaults as explicit entries.
            EconomyManager.Profile.ResetKeyBindings();
            foreach (var pair in DefaultBindings)
            {
                EconomyManager.Profile.SetKeyBinding(pair.Key.ToString(), (int)pair.Value);
            }
            EconomyManager.SaveProfile();
        }
    }

    // Returns the CombatAction bound to the given key, or None if not bound
    public static CombatAction GetActionBoundTo(KeyCode key, CombatAction excludingAction = CombatAction.None)
    {
        // Returning early for None stops every unbound action from being reported as a clash with
        // the others.
        if (key == KeyCode.None) return CombatAction.None;
        Init();
        foreach (var pair in _bindings)
        {
            // excludingAction lets a rebinding check ignore the action being rebound. When several
            // actions share a key, as Jump and ADS do by default with Space, only the first one
            // found while enumerating the dictionary is returned.
            if (pair.Key != excludingAction && pair.Value == key) return pair.Key;
        }
        return CombatAction.None;
    }

    public static string GetActionLabel(CombatAction action)
    {
        if (ActionLabels.TryGetValue(action, out string label)) return label;
        return action.ToString().ToUpper();
    }

    public static bool GetKey(CombatAction action)
    {
        var code = GetBinding(action);
        // An action bound to None never queries Input and always reads as not held.
        return code != KeyCode.None && Input.GetKey(code);
    }

    public static bool GetKeyDown(CombatAction action)
    {
        var code = GetBinding(action);
        // Same None guard as GetKey, but true only on the frame the key goes down.
        return code != KeyCode.None && Input.GetKeyDown(code);
    }

    public static bool GetKeyUp(CombatAction action)
    {
        var code = GetBinding(action);
        // Same None guard, but true only on the frame the key is released.
        return code != KeyCode.None && Input.GetKeyUp(code);
    }

    public static string GetKeyName(CombatAction action)
    {
        var code = GetBinding(action);
        return FormatKey(code);
    }

    public static string FormatKey(KeyCode code)
    {
        // Modifiers, digits, keypad and mouse buttons get short names. Mouse buttons are shown
        // one-based, so Mouse3 becomes "MOUSE 4". Any other key falls to its upper-cased enum
        // name, for example KeyCode.F gives "F".
        switch (code)
        {
            case KeyCode.LeftShift: return "L-SHIFT";
            case KeyCode.RightShift: return "R-SHIFT";
            case KeyCode.LeftControl: return "L-CTRL";
            case KeyCode.RightControl: return "R-CTRL";
            case KeyCode.LeftAlt: return "L-ALT";
            case KeyCode.RightAlt: return "R-ALT";
            case KeyCode.Space: return "SPACE";
            case KeyCode.Return: return "ENTER";
            case KeyCode.Tab: return "TAB";
            case KeyCode.CapsLock: return "CAPS";
            case KeyCode.Alpha1: return "1";
            case KeyCode.Alpha2: return "2";
            case KeyCode.Alpha3: return "3";
            case KeyCode.Alpha4: return "4";
            case KeyCode.Alpha5: return "5";
            case KeyCode.Alpha6: return "6";
            case KeyCode.Alpha7: return "7";
            case KeyCode.Alpha8: return "8";
            case KeyCode.Alpha9: return "9";
            case KeyCode.Alpha0: return "0";
            case KeyCode.Keypad1: return "NUM 1";
            case KeyCode.Keypad2: return "NUM 2";
            case KeyCode.Keypad3: return "NUM 3";
            case KeyCode.Keypad4: return "NUM 4";
            case KeyCode.Keypad5: return "NUM 5";
            case KeyCode.Keypad6: return "NUM 6";
            case KeyCode.Keypad7: return "NUM 7";
            case KeyCode.Keypad8: return "NUM 8";
            case KeyCode.Keypad9: return "NUM 9";
            case KeyCode.Keypad0: return "NUM 0";
            case KeyCode.Mouse0: return "LMB";
            case KeyCode.Mouse1: return "RMB";
            case KeyCode.Mouse2: return "MMB";
            case KeyCode.Mouse3: return "MOUSE 4";
            case KeyCode.Mouse4: return "MOUSE 5";
            case KeyCode.Mouse5: return "MOUSE 6";
            case KeyCode.None: return "NONE";
            default: return code.ToString().ToUpper();
        }
    }
}
