/*
 * Draws the lobby's mutator settings panel with Unity's immediate-mode GUILayout: on/off cards for
 * gameplay mutators, a seed display with a reroll button, and a grid of biome toggles. Every
 * setting it edits is a static field on NetworkMenu, and each change is followed by
 * NetworkMenu.BroadcastMutatorsState. The seed is read from, and rerolled through, the first
 * HighwayManager found in the scene. Controls are interactive only when the local instance is a
 * host or is running with no network client, and GUI.enabled is saved and restored around each
 * disabled region so the state does not leak into later controls.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

public class LobbyMutatorsUI : MonoBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake; when it is absent, DrawMutatorsColumn returns
    /// before drawing anything.
    /// </summary>
    private NetworkMenu _networkMenu;
    private Vector2 _mutatorsScrollPos = Vector2.zero;
    /// <summary>
    /// Id of the one button the mouse is over, so the hover sound plays once when the pointer
    /// enters a button rather than on every repaint; an empty string means no button is hovered.
    /// </summary>
    private string _hoveredBtnId = "";
    /// <summary>
    /// Solid-colour textures keyed only by colour, so styles that share a colour share a single
    /// texture.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Static, so once filled it is shared by every instance and is never rebuilt while it holds at
    /// least one name.
    /// </summary>
    public static string[] CachedBiomeNames;

    private GUIStyle _cardInnerStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _headerStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimStyle;
    private GUIStyle _toggleActiveStyle;
    private GUIStyle _toggleInactiveStyle;
    private GUIStyle _biomeBtnActiveStyle;
    private GUIStyle _biomeBtnInactiveStyle;
    private GUIStyle _seedBoxStyle;
    private GUIStyle _seedRerollBtnStyle;
    private bool _stylesInit = false;

    /// <summary>
    /// GetComponent finds NetworkMenu only when it sits on the same GameObject as this component.
    /// </summary>
    void Awake()
    {
        _networkMenu = GetComponent<NetworkMenu>();
    }

    /// <summary>
    /// Called from the draw method instead of Awake because GUI.skin, which every style copies, can
    /// only be read while OnGUI is running; the _stylesInit flag makes every call after the first
    /// return at once.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        Color sosGold = new Color(0.96f, 0.78f, 0.22f, 1.0f);
        Color gridText = new Color(0.88f, 0.85f, 0.75f, 1.0f);
        Color dimText = new Color(0.68f, 0.76f, 0.7f, 1.0f);

        _cardInnerStyle = new GUIStyle(GUI.skin.box);
        _cardInnerStyle.normal.background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 0.90f));
        _cardInnerStyle.padding = new RectOffset(10, 10, 6, 6);

        _titleStyle = new GUIStyle(GUI.skin.label);
        _titleStyle.fontSize = 18;
        _titleStyle.fontStyle = FontStyle.Bold;
        _titleStyle.alignment = TextAnchor.MiddleLeft;
        _titleStyle.normal.textColor = sosGold;

        _headerStyle = new GUIStyle(GUI.skin.label);
        _headerStyle.fontSize = 14;
        _headerStyle.fontStyle = FontStyle.Bold;
        _headerStyle.alignment = TextAnchor.MiddleLeft;
        _headerStyle.normal.textColor = sosGold;

        _labelStyle = new GUIStyle(GUI.skin.label);
        _labelStyle.fontSize = 13;
        _labelStyle.fontStyle = FontStyle.Bold;
        _labelStyle.alignment = TextAnchor.MiddleLeft;
        _labelStyle.normal.textColor = Color.white;

        _dimStyle = new GUIStyle(GUI.skin.label);
        _dimStyle.fontSize = 11;
        _dimStyle.alignment = TextAnchor.MiddleLeft;
        _dimStyle.normal.textColor = dimText;
        _dimStyle.wordWrap = true;

        _toggleActiveStyle = new GUIStyle(GUI.skin.button);
        _toggleActiveStyle.normal.background = MakeTex(2, 2, sosGold);
        _toggleActiveStyle.normal.textColor = Color.black;
        _toggleActiveStyle.hover.background = MakeTex(2, 2, Color.white);
        _toggleActiveStyle.hover.textColor = Color.black;
        _toggleActiveStyle.active.background = MakeTex(2, 2, new Color(0.78f, 0.6f, 0.12f, 1.0f));
        _toggleActiveStyle.active.textColor = Color.black;
        _toggleActiveStyle.fontSize = 12;
        _toggleActiveStyle.fontStyle = FontStyle.Bold;
        _toggleActiveStyle.alignment = TextAnchor.MiddleCenter;

        _toggleInactiveStyle = new GUIStyle(GUI.skin.button);
        _toggleInactiveStyle.normal.background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.2f, 0.95f));
        _toggleInactiveStyle.normal.textColor = gridText;
        _toggleInactiveStyle.hover.background = MakeTex(2, 2, new Color(0.26f, 0.35f, 0.28f, 1.0f));
        _toggleInactiveStyle.hover.textColor = Color.white;
        _toggleInactiveStyle.active.background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1.0f));
        _toggleInactiveStyle.active.textColor = sosGold;
        _toggleInactiveStyle.fontSize = 12;
        _toggleInactiveStyle.fontStyle = FontStyle.Bold;
        _toggleInactiveStyle.alignment = TextAnchor.MiddleCenter;

        _biomeBtnActiveStyle = new GUIStyle(GUI.skin.button);
        _biomeBtnActiveStyle.normal.background = MakeTex(2, 2, new Color(0.2f, 0.45f, 0.24f, 0.95f));
        _biomeBtnActiveStyle.normal.textColor = Color.white;
        _biomeBtnActiveStyle.hover.background = MakeTex(2, 2, new Color(0.28f, 0.6f, 0.32f, 1.0f));
        _biomeBtnActiveStyle.hover.textColor = Color.white;
        _biomeBtnActiveStyle.fontSize = 12;
        _biomeBtnActiveStyle.fontStyle = FontStyle.Bold;
        _biomeBtnActiveStyle.alignment = TextAnchor.MiddleCenter;

        _biomeBtnInactiveStyle = new GUIStyle(GUI.skin.button);
        _biomeBtnInactiveStyle.normal.background = MakeTex(2, 2, new Color(0.25f, 0.12f, 0.12f, 0.95f));
        _biomeBtnInactiveStyle.normal.textColor = new Color(0.9f, 0.6f, 0.6f, 1.0f);
        _biomeBtnInactiveStyle.hover.background = MakeTex(2, 2, new Color(0.38f, 0.16f, 0.16f, 1.0f));
        _biomeBtnInactiveStyle.hover.textColor = Color.white;
        _biomeBtnInactiveStyle.fontSize = 12;
        _biomeBtnInactiveStyle.fontStyle = FontStyle.Bold;
        _biomeBtnInactiveStyle.alignment = TextAnchor.MiddleCenter;

        _seedBoxStyle = new GUIStyle(GUI.skin.box);
        _seedBoxStyle.normal.background = MakeTex(2, 2, new Color(0.08f, 0.11f, 0.09f, 0.95f));
        _seedBoxStyle.normal.textColor = sosGold;
        _seedBoxStyle.fontSize = 12;
        _seedBoxStyle.fontStyle = FontStyle.Bold;
        _seedBoxStyle.alignment = TextAnchor.MiddleLeft;
        _seedBoxStyle.padding = new RectOffset(12, 12, 6, 6);

        _seedRerollBtnStyle = new GUIStyle(GUI.skin.button);
        _seedRerollBtnStyle.normal.background = MakeTex(2, 2, sosGold);
        _seedRerollBtnStyle.normal.textColor = Color.black;
        _seedRerollBtnStyle.hover.background = MakeTex(2, 2, Color.white);
        _seedRerollBtnStyle.hover.textColor = Color.black;
        _seedRerollBtnStyle.fontSize = 12;
        _seedRerollBtnStyle.fontStyle = FontStyle.Bold;
        _seedRerollBtnStyle.alignment = TextAnchor.MiddleCenter;

        _stylesInit = true;
    }

    /// <summary>
    /// Retries on each draw until a HighwayManager with at least one biome exists, then keeps those
    /// names. An empty or null biome name becomes a 1-based label, so the biome at index 0 with no
    /// name shows as "BIOME #1".
    /// </summary>
    private void EnsureBiomesCached()
    {
        if (CachedBiomeNames != null && CachedBiomeNames.Length > 0) return;

        HighwayManager hwManager = FindFirstObjectByType<HighwayManager>();
        if (hwManager != null && hwManager.biomes != null && hwManager.biomes.Length > 0)
        {
            CachedBiomeNames = new string[hwManager.biomes.Length];
            for (int i = 0; i < hwManager.biomes.Length; i++)
            {
                CachedBiomeNames[i] = string.IsNullOrEmpty(hwManager.biomes[i].biomeName) 
                    ? $"BIOME #{i + 1}" 
                    : hwManager.biomes[i].biomeName;
            }
        }
    }

    /// <summary>
    /// Counts only bits 0 to totalBiomes-1, so stray bits above the biome count do not count. For
    /// example, mask 0b1101 with 3 biomes counts bits 0 and 2 and returns 2.
    /// </summary>
    private int CountSetBits(int mask, int totalBiomes)
    {
        int count = 0;
        for (int i = 0; i < totalBiomes; i++)
        {
            if ((mask & (1 << i)) != 0) count++;
        }
        return count;
    }

    /// <summary>
    /// Lays out the whole panel inside a scroll view of the given size and must be called from
    /// OnGUI. Because the mutator fields are static and passed by ref, a click changes
    /// NetworkMenu's state straight away, before the broadcast.
    /// </summary>
    public void DrawMutatorsColumn(float width, float height)
    {
        if (_networkMenu == null) return;
        InitStyles();

        NetworkManager nm = NetworkManager.Singleton;
        // Counts as host when there is no NetworkManager, when it is not a client, or when it is
        // the server, so offline play can edit every setting.
        bool isHost = (nm == null || !nm.IsClient || nm.IsServer);

        _mutatorsScrollPos = GUILayout.BeginScrollView(_mutatorsScrollPos, false, false, GUILayout.Width(width), GUILayout.Height(height));
        // The content column is 10 units narrower than the scroll view, and the flexible spaces on
        // both sides centre it.
        float innerWidth = width - 10f;

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUILayout.Width(innerWidth));

        GUILayout.Label("1. MISSION OBJECTIVES & HOSTILITY PROTOCOLS", _headerStyle);
        GUILayout.Space(4f);

        // Each pair of opposing mutators passes the other's flag as part of its enabled condition,
        // so while one is on the other card is greyed out and the two cannot be switched on
        // together from this panel.
        DrawMutatorCard("NO CIVILIAN CASUALTIES", 
            "Zero civilian collateral tolerance. Any non-combatant casualty immediately aborts the deployment mission.", 
            ref NetworkMenu.ChallengeNoCivilianCasualties, isHost && !NetworkMenu.MutatorAllEnemies, "btn_mut_civ");

        DrawMutatorCard("HOSTILE GRID OVERRIDE (ALL ENEMIES)", 
            "Suppresses all civilian presence. Every vehicle on the highway contains active hostile combatants.", 
            ref NetworkMenu.MutatorAllEnemies, isHost && !NetworkMenu.ChallengeNoCivilianCasualties, "btn_mut_enemies");

        DrawMutatorCard("OVERDRIVE LOCOMOTION ENGINE", 
            "Accelerates entity movement mechanics. Grants +50% movement speed to all operatives and threats.", 
            ref NetworkMenu.MutatorIncreasedSpeed, isHost, "btn_mut_speed");

        GUILayout.Space(10f);
        GUILayout.Label("2. THREAT CLASSIFICATION LOCKS", _headerStyle);
        GUILayout.Space(4f);

        // The three tier locks block each other in the same way: any one that is on disables the
        // other two.
        DrawMutatorCard("TIER 1 SECTOR EXCLUSIVITY", 
            "Forces sector generator to spawn strictly Tier 1 (Scavenger) threat types.", 
            ref NetworkMenu.ChallengeTier1Only, isHost && !NetworkMenu.ChallengeTier2Only && !NetworkMenu.ChallengeTier3Only, "btn_mut_t1");

        DrawMutatorCard("TIER 2 SECTOR EXCLUSIVITY", 
            "Overrides threat matrix to deploy exclusively Tier 2 (Mercenary) combat squads.", 
            ref NetworkMenu.ChallengeTier2Only, isHost && !NetworkMenu.ChallengeTier1Only && !NetworkMenu.ChallengeTier3Only, "btn_mut_t2");

        DrawMutatorCard("TIER 3 SECTOR EXCLUSIVITY", 
            "High-threat hazard. Restricts all adversary spawns to Tier 3 (Elite Commandos).", 
            ref NetworkMenu.ChallengeTier3Only, isHost && !NetworkMenu.ChallengeTier1Only && !NetworkMenu.ChallengeTier2Only, "btn_mut_t3");

        GUILayout.Space(10f);
        GUILayout.Label("3. ATMOSPHERE & SURVIVAL PARAMETERS", _headerStyle);
        GUILayout.Space(4f);

        DrawMutatorCard("PERPETUAL SOLAR NOON", 
            "Locks tactical timeline to permanent daylight noon across all travel distance.", 
            ref NetworkMenu.MutatorPerpetualSun, isHost && !NetworkMenu.MutatorPerpetualNight, "btn_mut_sun");

        DrawMutatorCard("PERPETUAL MIDNIGHT", 
            "Forces continuous midnight darkness throughout the highway. Requires night vision or flashlights.", 
            ref NetworkMenu.MutatorPerpetualNight, isHost && !NetworkMenu.MutatorPerpetualSun, "btn_mut_night");

        DrawMutatorCard("METABOLIC BYPASS", 
            "Deactivates hunger and hydration drain. Operatives do not require food and water supplies.", 
            ref NetworkMenu.MutatorDisableSurvival, isHost, "btn_mut_survival");

        GUILayout.Space(12f);
        GUILayout.Label("4. HIGHWAY BIOME GENERATOR & PROCEDURAL SEED", _headerStyle);
        GUILayout.Label("Select biomes permitted into the generation sequence. The seed randomizes every session.", _dimStyle);
        GUILayout.Space(6f);

        HighwayManager hwManager = FindFirstObjectByType<HighwayManager>();
        // Shows 0 when no HighwayManager exists or its sessionSeed is null; the value is read
        // again on every draw, so a reroll appears on the next frame.
        int currentSeed = (hwManager != null && hwManager.sessionSeed != null) ? hwManager.sessionSeed.Value : 0;
        
        GUILayout.BeginHorizontal();
        GUILayout.Box($"CURRENT HIGHWAY SEED: #{currentSeed}", _seedBoxStyle, GUILayout.Height(34f), GUILayout.ExpandWidth(true));
        
        // Only the reroll button is disabled for non-hosts; the seed box is drawn before this and
        // stays at normal brightness.
        bool oldEnabled = GUI.enabled;
        GUI.enabled = isHost;
        if (GUILayout.Button("🎲 REROLL SEED", _seedRerollBtnStyle, GUILayout.Width(140f), GUILayout.Height(34f)))
        {
            if (hwManager != null)
            {
                hwManager.RerollSessionSeed();
            }
        }
        GUI.enabled = oldEnabled;
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);
        EnsureBiomesCached();

        // Draws no biome grid until EnsureBiomesCached has found biome names.
        if (CachedBiomeNames != null && CachedBiomeNames.Length > 0)
        {
            int biomesPerRow = 3;
            int currentElement = 0;

            GUILayout.BeginHorizontal();
            for (int i = 0; i < CachedBiomeNames.Length; i++)
            {
                // Starts a new row before every third button after the first, so five biomes are
                // laid out as a row of three and a row of two.
                if (currentElement > 0 && currentElement % biomesPerRow == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6f);
                    GUILayout.BeginHorizontal();
                }

                // Bit i of EnabledBiomeMask is the enabled flag for the biome at index i.
                bool isEnabled = (NetworkMenu.EnabledBiomeMask & (1 << i)) != 0;
                string biomeLabel = CachedBiomeNames[i].ToUpper();
                string formattedLabel = isEnabled ? $"[✓] {biomeLabel}" : $"[✕] {biomeLabel}";

                bool prevEnabled = GUI.enabled;
                GUI.enabled = isHost;
                // Each button is a third of the content width minus 16 units, which leaves room
                // for the 6-unit spaces drawn after the buttons.
                if (GUILayout.Button(formattedLabel, isEnabled ? _biomeBtnActiveStyle : _biomeBtnInactiveStyle, GUILayout.Height(34f), GUILayout.Width((innerWidth - 16f) / 3f)))
                {
                    int enabledCount = CountSetBits(NetworkMenu.EnabledBiomeMask, CachedBiomeNames.Length);
                    // Turning a biome on is always allowed, but turning one off is allowed only
                    // while more than one is on, so at least one biome stays enabled. For example,
                    // with mask 0b011 and 3 biomes the count is 2, so clicking biome 0 leaves
                    // 0b010; a later click on biome 1 counts 1 and is ignored.
                    if (!isEnabled || enabledCount > 1)
                    {
                        if (isEnabled)
                        {
                            NetworkMenu.EnabledBiomeMask &= ~(1 << i);
                        }
                        else
                        {
                            NetworkMenu.EnabledBiomeMask |= (1 << i);
                        }
                        
                        // Any change to the biome set also rolls a new session seed before the
                        // broadcast, so the broadcast state holds both changes.
                        if (hwManager != null)
                        {
                            hwManager.RerollSessionSeed();
                        }
                        _networkMenu.BroadcastMutatorsState();
                    }
                }
                GUI.enabled = prevEnabled;
                GUILayout.Space(6f);
                currentElement++;
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Draws one boxed row with an ON/OFF button on the left and the title and description on the
    /// right. The whole row, text included, is greyed out when enabledCondition is false, and a
    /// click flips the referenced flag and broadcasts the new state.
    /// </summary>
    private void DrawMutatorCard(string title, string description, ref bool value, bool enabledCondition, string btnId)
    {
        bool oldEnabled = GUI.enabled;
        GUI.enabled = enabledCondition;

        GUILayout.BeginHorizontal(_cardInnerStyle, GUILayout.Height(48f));
        
        string label = value ? "● ON" : "○ OFF";
        GUIStyle targetStyle = value ? _toggleActiveStyle : _toggleInactiveStyle;

        if (DrawLayoutBtn(label, targetStyle, btnId, GUILayout.Width(85f), GUILayout.Height(34f)))
        {
            value = !value;
            _networkMenu.BroadcastMutatorsState();
        }

        GUILayout.Space(12f);

        GUILayout.BeginVertical();
        GUILayout.Label(title, _labelStyle);
        GUILayout.Label(description, _dimStyle);
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        GUILayout.Space(4f);

        // Restores the caller's GUI.enabled so a disabled card does not disable the controls drawn
        // after it.
        GUI.enabled = oldEnabled;
    }

    /// <summary>
    /// Wraps GUILayout.Button to play a hover sound and a click sound through this GameObject's
    /// AudioSource, with the volume taken from EconomyManager.Profile.uiVol or 1.0 when there is no
    /// profile.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        // The button's rect is read only during Repaint, when layout has finished and GetLastRect
        // gives its real position; disabled buttons are skipped, so they never play the hover
        // sound.
        if (GUI.enabled && Event.current.type == EventType.Repaint)
        {
            Rect r = GUILayoutUtility.GetLastRect();
            bool isMouseOver = r.Contains(Event.current.mousePosition);
            // The sound plays only when the hovered id changes to this button, so holding the
            // mouse still over a button plays it once.
            if (isMouseOver && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_networkMenu != null && _networkMenu.menuHoverSound != null)
                {
                    AudioSource src = GetComponent<AudioSource>();
                    if (src != null) 
                    {
                        float vol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
                        src.PlayOneShot(_networkMenu.menuHoverSound, vol);
                    }
                }
            }
            else if (!isMouseOver && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }
        if (clicked && _networkMenu != null && _networkMenu.menuClickSound != null)
        {
            AudioSource src = GetComponent<AudioSource>();
            if (src != null) 
            {
                float vol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
                src.PlayOneShot(_networkMenu.menuClickSound, vol);
            }
            // Marking the clicked button as hovered keeps the next repaint from also playing the
            // hover sound over the click sound.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Fills a width by height texture with one colour. The cache key is the colour alone, so a
    /// later call with the same colour but a different size gets the texture made first; a cached
    /// texture that has been destroyed fails the null check and is made again.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        if (_texCache.TryGetValue(col, out Texture2D cached) && cached != null) return cached;
        Color[] pix = new Color[width * height];
        for(int i = 0; i < pix.Length; i++) pix[i] = col;
        Texture2D result = new Texture2D(width, height);
        result.SetPixels(pix);
        result.Apply();
        _texCache[col] = result;
        return result;
    }
}
