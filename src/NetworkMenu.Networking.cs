/*
 * Handles the menu's unlock checks, settings and online lobby flow. Unlock checks read the player
 * profile and treat a few baseline skin ids as always owned. The unlock-source lookup scans gacha
 * banners and then battle passes for a label to show. Settings work in two steps: slider setters
 * change draft fields only, and ApplyAndSaveAllSettings copies those fields into the profile,
 * applies them to the screen and saves. For networking, the host/connect coroutines start Netcode
 * and SetupMessaging registers named-message handlers for the lobby. The host then owns the skin
 * table and mutator flags and rebroadcasts them to guests, whose handlers read them back in the
 * same order they were written.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode.Transports.UTP;

public partial class NetworkMenu : NetworkBehaviour
{
    /// <summary>
    /// Decides ownership from the first skin variant only. A null or empty skin list counts as
    /// "default", so such an operator is always unlocked. Otherwise the profile must list either
    /// that skin id or the operator's name. With no profile loaded, every non-baseline operator
    /// reads as locked.
    /// </summary>
    public bool IsOperatorUnlocked(SkinData op)
    {
        if (op == null) return false;
        // Only index 0 matters here; further variants in the list play no part in the check.
        var variant = op.skins != null && op.skins.Count > 0 ? op.skins[0] : null;
        string id = variant != null ? variant.skinId : "default";
        if (id == "operator_default" || id == "default" || id == "starter") return true;
        // Accepting the operator name as well as the skin id lets one profile entry unlock the
        // operator under either key.
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(id) || EconomyManager.Profile.unlockedSkins.Contains(op.operatorName));
    }

    public bool IsWeaponUnlocked(WeaponData wd)
    {
        if (wd == null) return false;
        // Unlike the operator check, a null entry at index 0 is not guarded. Only a missing or
        // empty list falls back to "weapon_default".
        string id = wd.skins != null && wd.skins.Count > 0 ? wd.skins[0].skinId : "weapon_default";

        // Bulletproof baseline check for starter/default weapons
        if (id == "weapon_default" || id == "default" || id == "starter") return true;

        // Same two-key lookup as operators, with the weapon's item name as the second key.
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(id) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    /// <summary>
    /// Builds the label for a locked item from the first source that matches, in this order: gacha
    /// banners, then battle passes, then a generic fallback. An item matches by reference or by
    /// equal name. When a non-default skinId is given, only entries carrying that exact skin count.
    /// Example: op "Viper" with skinId "viper_red" and a banner entry for Viper with targetSkinId
    /// "viper_blue" is skipped, so the search moves on to the battle passes.
    /// </summary>
    public string GetUnlockSourceDescription(SkinData op, string skinId = null, WeaponData weapon = null)
    {
        // 1. Scan Requisition Terminal (Gacha Loot Tables)
        if (_gachaUI != null && _gachaUI.allBanners != null)
        {
            foreach (var banner in _gachaUI.allBanners)
            {
                if (banner == null) continue;
                if (banner.lootPool != null)
                {
                    foreach (var entry in banner.lootPool)
                    {
                        if (entry == null) continue;

                        // Name comparison covers separate asset instances that describe the same
                        // operator; a null targetOperator never matches.
                        if (op != null && (entry.targetOperator == op || (entry.targetOperator != null && entry.targetOperator.operatorName == op.operatorName)))
                        {
                            // A non-default skinId is a request about one cosmetic, so the entry
                            // must name that exact skin.
                            if (!string.IsNullOrEmpty(skinId) && skinId != "default" && skinId != "operator_default")
                            {
                                if (entry.targetSkinId == skinId) return "LOCKED\n[ REQUISITION TERMINAL / GACHA ]";
                            }
                            else
                            {
                                // With no specific skin asked for, only entries that grant the
                                // operator itself count: an Operator reward, or an entry with no
                                // or the default skin. A banner that only sells a recolour of the
                                // operator does not make the base operator "from gacha".
                                if (entry.rewardType == GachaRewardType.Operator || string.IsNullOrEmpty(entry.targetSkinId) || entry.targetSkinId == "default")
                                    return "LOCKED\n[ REQUISITION TERMINAL / GACHA ]";
                            }
                        }

                        if (weapon != null && (entry.targetWeapon == weapon || (entry.targetWeapon != null && entry.targetWeapon.itemName == weapon.itemName)))
                        {
                            if (!string.IsNullOrEmpty(skinId) && skinId != "default" && skinId != "weapon_default")
                            {
                                if (entry.targetSkinId == skinId) return "LOCKED\n[ REQUISITION TERMINAL / GACHA ]";
                            }
                            else
                            {
                                // Weapons are looser than operators here: any banner entry for the
                                // weapon counts when no specific skin is asked for, whatever its
                                // reward type or skin.
                                return "LOCKED\n[ REQUISITION TERMINAL / GACHA ]";
                            }
                        }
                    }
                }
            }
        }

        // 2. Scan Dynamic Battlepasses
        if (_bpUI != null && _bpUI.battlePasses != null)
        {
            foreach (var pass in _bpUI.battlePasses)
            {
                if (pass == null || pass.rewards == null) continue;
                foreach (var rwd in pass.rewards)
                {
                    if (rwd == null) continue;

                    // Battle-pass rewards are matched the same way as banner entries, by reference
                    // or by operator name.
                    if (op != null && (rwd.operatorData == op || (rwd.operatorData != null && rwd.operatorData.operatorName == op.operatorName)))
                    {
                        if (!string.IsNullOrEmpty(skinId) && skinId != "default" && skinId != "operator_default")
                        {
                            if (rwd.skinId == skinId) return "LOCKED\n[ BATTLEPASS CONTRACT TIERS ]";
                        }
                        else
                        {
                            // Unlike the gacha branch, any battle-pass reward for the operator
                            // counts here, including a skin-only reward.
                            return "LOCKED\n[ BATTLEPASS CONTRACT TIERS ]";
                        }
                    }

                    if (weapon != null && (rwd.weaponData == weapon || (rwd.weaponData != null && rwd.weaponData.itemName == weapon.itemName)))
                    {
                        if (!string.IsNullOrEmpty(skinId) && skinId != "default" && skinId != "weapon_default")
                        {
                            if (rwd.skinId == skinId) return "LOCKED\n[ BATTLEPASS CONTRACT TIERS ]";
                        }
                        else
                        {
                            return "LOCKED\n[ BATTLEPASS CONTRACT TIERS ]";
                        }
                    }
                }
            }
        }

        // Reached only when no banner or pass matched; weapons and operators get different
        // fallback labels.
        if (weapon != null)
            return "LOCKED\n[ SPECIAL ARMORY REQUISITION ]";

        return "LOCKED\n[ SPECIAL MIL-TEC CONTRACT ]";
    }

    /// <summary>
    /// Picks the list indices that the settings menu starts on. The saved profile resolution is
    /// preferred over the current screen size. Each list is searched for an exact match, and the
    /// first match wins. If nothing matches, the resolution index stays at 2 and the refresh index
    /// at 3, so both lists must hold at least that many entries or later indexing fails.
    /// </summary>
    private void InitResolutionsAndHz()
    {
        int sysW = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionWidth : Screen.width;
        int sysH = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionHeight : Screen.height;

        _selectedResIndex = 2;
        for (int i = 0; i < _commonResolutions.Length; i++)
        {
            if (_commonResolutions[i].x == sysW && _commonResolutions[i].y == sysH)
            {
                _selectedResIndex = i;
                break;
            }
        }

        // Without a profile, 144 is the refresh rate looked up; it is selected only if the rate
        // list holds exactly 144.
        int sysHz = EconomyManager.Profile != null ? EconomyManager.Profile.targetRefreshRate : 144;
        _selectedHzIndex = 3;
        for (int i = 0; i < _availableRefreshRates.Length; i++)
        {
            if (_availableRefreshRates[i] == sysHz)
            {
                _selectedHzIndex = i;
                break;
            }
        }

        // Clamped so a profile saved on a machine with more monitors cannot select a missing
        // display. With GetDisplayCount() returning 0 or 1, the upper bound is Max(0, -1) or 0, so
        // the index becomes 0.
        _selectedDisplayIndex = EconomyManager.Profile != null ? Mathf.Clamp(EconomyManager.Profile.selectedDisplayIndex, 0, Mathf.Max(0, GetDisplayCount() - 1)) : 0;
    }

    // Public sync method to load draft variables from profile data on boot
    public void SyncLocalVarsWithProfile()
    {
        // Copies saved values into the draft fields the settings UI edits. With no profile, the
        // drafts keep their current values, but graphics are still applied below.
        var p = EconomyManager.Profile;
        if (p != null)
        {
            _myVol = p.myMoveVol; _teamVol = p.teamMoveVol; _enemyMoveVol = p.enemyMoveVol;
            _myHitVol = p.myHitVol; _teamHitVol = p.teamHitVol; _enemyHitVol = p.enemyHitVol;
            _myWpnVol = p.myWpnVol; _teamWpnVol = p.teamWpnVol; _enemyWpnVol = p.enemyWpnVol;
            _uiVol = p.uiVol; _uiHoverVol = p.uiHoverVol; _worldEnvVol = p.worldEnvVol; _lootImpactVol = p.lootImpactVol;
            _bulletFlybyVol = p.bulletFlybyVol; _shellCasingVol = p.shellCasingVol; _surfaceImpactVol = p.surfaceImpactVol; _explosionVol = p.explosionVol; _concussionVol = p.concussionVol;

            _renderScale = p.renderScale;
            _useFSR = p.useFSR;
            // An invalid stored FOV (below 50) falls back to 75.
            _fieldOfView = p.fieldOfView >= 50f ? p.fieldOfView : 75f;
            _mouseSens = p.mouseSens;

            // Staggered ADS sensitivity loading with legacy multiplier fallback
            _adsSens1x = p.adsSens1x > 0.05f ? p.adsSens1x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens1_2x = p.adsSens1_2x > 0.05f ? p.adsSens1_2x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens4x = p.adsSens4x > 0.05f ? p.adsSens4x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens8x = p.adsSens8x > 0.05f ? p.adsSens8x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);

            _windowMode = p.windowMode;
            _vsyncCount = p.vsyncCount;
            // vSync is pushed to Unity right away here, while the window mode is only stored until
            // ApplyAndSaveAllSettings.
            QualitySettings.vSyncCount = _vsyncCount;
        }

        // Retro visuals live in PlayerPrefs rather than the profile, so this reads even when no
        // profile is loaded.
        _enableRetroVisuals = PlayerPrefs.GetInt("RetroVisualsEnabled", 0) == 1;

        // Without a profile, 144 Hz is passed together with whatever render scale and FSR values
        // the fields already hold.
        ApplyGraphicsPipelineSettings(_renderScale, _useFSR, p != null ? p.targetRefreshRate : 144);
    }

    // Instant Field Of View application & sync hook
    public void SetFieldOfView(float fov)
    {
        // The clamp bounds the value at 50–115. The profile is updated in memory, but nothing here
        // calls SaveProfile.
        _fieldOfView = Mathf.Clamp(fov, 50f, 115f);
        if (EconomyManager.Profile != null) EconomyManager.Profile.fieldOfView = _fieldOfView;
        // The live player, if one exists, gets the new base FOV at once. In the lobby no
        // PlayerController exists and only the stored value changes.
        PlayerController pc = Object.FindFirstObjectByType<PlayerController>();
        if (pc != null) pc.SetBaseFOV(_fieldOfView);
    }

    public void IncreaseFOV(float delta = 5f)
    {
        // Goes through SetFieldOfView so the clamp still applies. For example, 112 + 5 = 117 is
        // stored as 115.
        SetFieldOfView(_fieldOfView + delta);
    }

    public void DecreaseFOV(float delta = 5f)
    {
        SetFieldOfView(_fieldOfView - delta);
    }

    /// <summary>
    /// This and the other volume setters below only clamp into 0–1 and change the draft fields.
    /// Nothing reaches the profile until ApplyAndSaveAllSettings.
    /// </summary>
    public void SetMasterVolumes(float ui, float world, float loot)
    {
        _uiVol = Mathf.Clamp01(ui);
        _worldEnvVol = Mathf.Clamp01(world);
        _lootImpactVol = Mathf.Clamp01(loot);
    }

    public void SetMovementVolumes(float local, float team, float enemy)
    {
        _myVol = Mathf.Clamp01(local);
        _teamVol = Mathf.Clamp01(team);
        _enemyMoveVol = Mathf.Clamp01(enemy);
    }

    public void SetCombatVolumes(float local, float team, float enemy)
    {
        _myHitVol = Mathf.Clamp01(local);
        _teamHitVol = Mathf.Clamp01(team);
        _enemyHitVol = Mathf.Clamp01(enemy);
    }

    public void SetWeaponVolumes(float local, float team, float enemy)
    {
        _myWpnVol = Mathf.Clamp01(local);
        _teamWpnVol = Mathf.Clamp01(team);
        _enemyWpnVol = Mathf.Clamp01(enemy);
    }

    public void SetAdvancedBallisticVolumes(float flyby, float casings, float impacts, float explosions, float concussion)
    {
        _bulletFlybyVol = Mathf.Clamp01(flyby);
        _shellCasingVol = Mathf.Clamp01(casings);
        _surfaceImpactVol = Mathf.Clamp01(impacts);
        _explosionVol = Mathf.Clamp01(explosions);
        _concussionVol = Mathf.Clamp01(concussion);
    }

    public void SetRenderScale(float scale, bool fsr)
    {
        // Scale is kept within 0.5–1.0. The currently selected refresh rate entry is passed
        // through, so the list index must already be valid.
        _renderScale = Mathf.Clamp(scale, 0.5f, 1.0f);
        _useFSR = fsr;
        ApplyGraphicsPipelineSettings(_renderScale, _useFSR, _availableRefreshRates[_selectedHzIndex]);
    }

    public void SetSensitivity(float sens)
    {
        // Besides the base sensitivity, the current ADS drafts are written into the profile as
        // well. This keeps the profile's per-zoom values consistent with what the menu shows, even
        // before a full save.
        _mouseSens = Mathf.Clamp(sens, 0.1f, 5.0f);
        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.mouseSens = _mouseSens;

            // Keep staggered multipliers in profile synchronized with base mouse sensitivity
            EconomyManager.Profile.adsSens1x = _adsSens1x;
            EconomyManager.Profile.adsSens1_2x = _adsSens1_2x;
            EconomyManager.Profile.adsSens4x = _adsSens4x;
            EconomyManager.Profile.adsSens8x = _adsSens8x;
            // The shared multiplier mirrors the 1x value; SyncLocalVarsWithProfile uses it as the
            // fallback for unset zoom levels.
            EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;
        }
    }

    public void SetAdsSensitivity(float adsSens)
    {
        // Only the 1x zoom level is set here, clamped to 0.1–3.0; the other zoom levels keep their
        // values.
        _adsSens1x = Mathf.Clamp(adsSens, 0.1f, 3.0f);
        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.adsSens1x = _adsSens1x;
            EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;
        }
    }

    /// <summary>
    /// Commits every draft setting. Order matters: the profile fields are written first, then the
    /// screen, vSync, display and pipeline are applied, then the live player's FOV is updated, and
    /// only then is the profile saved. With no profile loaded, nothing is applied at all, not even
    /// the display changes.
    /// </summary>
    public void ApplyAndSaveAllSettings()
    {
        if (EconomyManager.Profile == null) return;

        EconomyManager.Profile.myMoveVol = _myVol; EconomyManager.Profile.teamMoveVol = _teamVol; EconomyManager.Profile.enemyMoveVol = _enemyMoveVol;
        EconomyManager.Profile.myHitVol = _myHitVol; EconomyManager.Profile.teamHitVol = _teamHitVol; EconomyManager.Profile.enemyHitVol = _enemyHitVol;
        EconomyManager.Profile.myWpnVol = _myWpnVol; EconomyManager.Profile.teamWpnVol = _teamWpnVol; EconomyManager.Profile.enemyWpnVol = _enemyWpnVol;
        EconomyManager.Profile.uiVol = _uiVol; EconomyManager.Profile.uiHoverVol = _uiHoverVol; EconomyManager.Profile.worldEnvVol = _worldEnvVol; EconomyManager.Profile.lootImpactVol = _lootImpactVol;

        EconomyManager.Profile.bulletFlybyVol = _bulletFlybyVol;
        EconomyManager.Profile.shellCasingVol = _shellCasingVol;
        EconomyManager.Profile.surfaceImpactVol = _surfaceImpactVol;
        EconomyManager.Profile.explosionVol = _explosionVol;
        EconomyManager.Profile.concussionVol = _concussionVol;
        // Marks the profile as holding the per-category audio values, so code that reads this flag
        // will not treat them as unset.
        EconomyManager.Profile.audioV2Initialized = true;

        EconomyManager.Profile.fieldOfView = _fieldOfView;
        EconomyManager.Profile.mouseSens = _mouseSens;

        // Persist all staggered ADS sensitivity multipliers directly to player profile (survives reboots)
        EconomyManager.Profile.adsSens1x = _adsSens1x;
        EconomyManager.Profile.adsSens1_2x = _adsSens1_2x;
        EconomyManager.Profile.adsSens4x = _adsSens4x;
        EconomyManager.Profile.adsSens8x = _adsSens8x;
        EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;

        EconomyManager.Profile.windowMode = _windowMode;
        EconomyManager.Profile.vsyncCount = _vsyncCount;

        // Throws if _selectedResIndex or _selectedHzIndex falls outside its list, so those indices
        // must come from InitResolutionsAndHz or from the menu's bounded pickers.
        Vector2Int res = _commonResolutions[_selectedResIndex];
        EconomyManager.Profile.resolutionWidth = res.x;
        EconomyManager.Profile.resolutionHeight = res.y;

        int hz = _availableRefreshRates[_selectedHzIndex];
        EconomyManager.Profile.targetRefreshRate = hz;
        EconomyManager.Profile.renderScale = _renderScale;
        EconomyManager.Profile.useFSR = _useFSR;

        // Apply exact Window Mode execution
        FullScreenMode mode = FullScreenMode.ExclusiveFullScreen;
        if (_windowMode == 1) mode = FullScreenMode.FullScreenWindow;
        else if (_windowMode == 2) mode = FullScreenMode.Windowed;

        Screen.SetResolution(res.x, res.y, mode);
        QualitySettings.vSyncCount = _vsyncCount;

        EconomyManager.Profile.selectedDisplayIndex = _selectedDisplayIndex;
        ApplyDisplayMonitor(_selectedDisplayIndex);
        ApplyGraphicsPipelineSettings(_renderScale, _useFSR, hz);

        PlayerController pc = Object.FindFirstObjectByType<PlayerController>();
        if (pc != null) pc.SetBaseFOV(_fieldOfView);

        EconomyManager.SaveProfile();
    }

    // --- LAYOUT HELPER DRAW METHODS ---
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    // --- UNITY-LEVEL "AAA" INPUT STATE EVALUATOR ---
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        // Disabled controls make no sounds and leave the hover id untouched.
        if (!GUI.enabled) return;

        // Hover is tested only during Repaint. In IMGUI, GetLastRect holds the real rect of the
        // last layout control only in that pass, and Repaint runs once per frame, so each hover
        // change is detected once.
        if (Event.current.type == EventType.Repaint)
        {
            Rect r = explicitRect ?? GUILayoutUtility.GetLastRect();
            bool isHovering = r.Contains(Event.current.mousePosition);

            // The sound plays only when the pointer enters a new button id. Staying over the same
            // button keeps the id, so the sound does not repeat every frame.
            if (isHovering && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                PlayMenuHover();
            }
            else if (!isHovering && _hoveredBtnId == id)
            {
                // Clearing the id on exit lets the same button play its hover sound again on the
                // next entry.
                _hoveredBtnId = "";
            }
        }

        if (clicked)
        {
            PlayMenuClick();
            // Setting the id on click stops the following repaint, with the pointer still over the
            // button, from also playing a hover sound.
            _hoveredBtnId = id;
        }
    }

    public void PlayMenuHover(float volumeMult = 1.0f)
    {
        // Throttle on unscaled time, so it still works while the game's time is paused or scaled.
        // Two hover events within 0.08 s produce only the first sound.
        if (Time.unscaledTime - _lastMenuHoverSoundTime < 0.08f) return;
        _lastMenuHoverSoundTime = Time.unscaledTime;

        if (menuHoverSound != null && _menuAudio != null)
        {
            // A small random pitch of ±3% keeps repeated UI sounds from sounding identical.
            // Because the pitch is set on the shared source, a hover or click played right after
            // changes it.
            _menuAudio.pitch = Random.Range(0.97f, 1.03f);
            float g = AudioNormalizer.GetGain(menuHoverSound);
            // The normaliser gain is capped at 1, so it can only quieten a clip. The hover volume
            // then scales that, and volumeMult is applied on top without a clamp.
            _menuAudio.PlayOneShot(menuHoverSound, Mathf.Clamp01(_uiHoverVol) * Mathf.Min(g, 1.0f) * volumeMult);
        }
    }

    public void PlayMenuClick()
    {
        if (menuClickSound != null && _menuAudio != null)
        {
            _menuAudio.pitch = Random.Range(0.97f, 1.03f);
            float g = AudioNormalizer.GetGain(menuClickSound);
            // Clicks use the general UI volume rather than the hover volume, and take no extra
            // multiplier.
            _menuAudio.PlayOneShot(menuClickSound, Mathf.Clamp01(_uiVol) * Mathf.Min(g, 1.0f));
        }
    }

    // --- RIGID ONLINE CONNECTION SEQUENCES ---
    private IEnumerator HostSequence(bool autoDeploy = false)
    {
        // Shows the loading screen and yields one frame so it is drawn before the host starts.
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("INITIALIZING TACTICAL HOST...");
        yield return null;

        _transport.ConnectionData.ServerListenAddress = "0.0.0.0";
        _networkManager.StartHost();

        // The session seed is rerolled after StartHost, so each hosted session gets a new seed.
        if (HighwayManager.Instance != null) HighwayManager.Instance.RerollSessionSeed();

        if (autoDeploy)
        {
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("REDEPLOYING INTO MISSION SECTOR...");
            // The wait gives the host time to settle before DeploySequence broadcasts the match
            // start.
            yield return new WaitForSeconds(1.2f);
            StartCoroutine(DeploySequence());
        }
        else
        {
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("AWAITING SQUAD DEPLOYMENT...");
            yield return new WaitForSeconds(0.5f);
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
        }
    }

    private IEnumerator ConnectSequence()
    {
        // Yields a frame so the loading screen is drawn before the transport is touched.
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("ESTABLISHING SECURE UPLINK...");
        yield return null;

        // The address is set before shutdown and start, so StartClient connects to the address
        // typed in the menu.
        _transport.ConnectionData.Address = _ipAddress;
        if (_networkManager.IsListening) { _networkManager.Shutdown(); _msgSetupDone = false; yield return null; } // the lobby's own host stops first; the next session registers its handlers anew
        // A successful start only begins the attempt. _isAttemptingConnection and _connectionTimer
        // are there for other code to watch the connection and time it out. If the start fails,
        // the loading screen is hidden so the menu is usable again.
        if (_networkManager.StartClient())
        {
            _isAttemptingConnection = true;
            _connectionTimer = 0f;
        }
        else if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Host-side match start. The lobby music stops, the deployment is recorded under the callsign
    /// of the current selection, and world generation begins. Then the StartMatch message puts
    /// every guest into its client deploy flow.
    /// </summary>
    private IEnumerator DeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();
        UpdateCallsignFromSelection();
        PlayerStatsManager.RecordDeployment(Callsign);

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("GENERATING MISSION SECTOR...");
        yield return null;

        // Ensure guests receive the match modifiers before world generation starts
        BroadcastMutatorsState();

        if (HighwayManager.Instance != null) HighwayManager.Instance.StartMatchGeneration();

        // StartMatch has no payload; a zero-size writer is enough, since guests only react to the
        // message name.
        var writer = new FastBufferWriter(0, Unity.Collections.Allocator.Temp);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("StartMatch", writer);

        _currentState = MenuState.InGame;
        IsGameActive = true;

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("DEPLOYING COMBAT OPERATIVES...");
        yield return new WaitForSeconds(1.2f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Guest-side deployment, triggered by the host's StartMatch message. There is no world
    /// generation here, only local state changes and a fixed 1.2 s loading screen.
    /// </summary>
    private IEnumerator ClientDeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();
        UpdateCallsignFromSelection();
        PlayerStatsManager.RecordDeployment(Callsign);

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("SYNCHRONIZING WITH SERVER HOST...");
        _currentState = MenuState.InGame;
        IsGameActive = true;

        yield return new WaitForSeconds(1.2f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Registers named-message handlers once per session; ConnectSequence resets the flag after a
    /// shutdown so a new session registers again. Which handlers are added depends on IsServer at
    /// call time. The host gets UpdateSkin and the guests get SyncLobby and SyncMutators. It must
    /// therefore run after the network role is set.
    /// </summary>
    private void SetupMessaging()
    {
        if (_msgSetupDone) return;
        _msgSetupDone = true;

        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("StartMatch", (senderId, payload) =>
        {
            // The host deploys through DeploySequence; only guests deploy on this message.
            if (!_networkManager.IsServer) StartCoroutine(ClientDeploySequence());
        });

        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("ReturnLobby", (senderId, payload) =>
        {
            ReturnToLobbyLocal();
        });

        if (_networkManager.IsServer)
        {
            // Only the host keeps the authoritative skin table. Each guest report overwrites that
            // guest's entry and triggers a full rebroadcast.
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("UpdateSkin", (senderId, payload) =>
            {
                int skinId; payload.ReadValueSafe(out skinId);
                _lobbySkins[senderId] = skinId;
                BroadcastLobbyState();
            });
        }
        else
        {
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncLobby", (senderId, payload) =>
            {
                // The layout is an int count followed by count pairs of (ulong client id, int skin
                // index), matching BroadcastLobbyState. Clearing first means clients that left are
                // dropped from the local table.
                int count; payload.ReadValueSafe(out count);
                _lobbySkins.Clear();
                for (int i = 0; i < count; i++)
                {
                    ulong id; int sk;
                    payload.ReadValueSafe(out id); payload.ReadValueSafe(out sk);
                    _lobbySkins[id] = sk;
                }
                UpdateDuplicateStatus();
            });

            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (senderId, payload) =>
            {
                // Fields are read in exactly the order BroadcastMutatorsState writes them.
                // Reordering either side would assign values to the wrong flags.
                payload.ReadValueSafe(out ChallengeNoCivilianCasualties);
                payload.ReadValueSafe(out ChallengeTier1Only);
                payload.ReadValueSafe(out ChallengeTier2Only);
                payload.ReadValueSafe(out ChallengeTier3Only);
                payload.ReadValueSafe(out MutatorIncreasedSpeed);
                payload.ReadValueSafe(out MutatorAllEnemies);
                payload.ReadValueSafe(out MutatorPerpetualSun);
                payload.ReadValueSafe(out MutatorPerpetualNight);
                payload.ReadValueSafe(out MutatorDisableSurvival);
                payload.ReadValueSafe(out EnabledBiomeMask);
            });
        }
    }

    /// <summary>
    /// Puts the menu back into its lobby state and frees the cursor. Nothing here touches the
    /// network session, so it serves both the local return and the ReturnLobby message.
    /// </summary>
    public void ReturnToLobbyLocal()
    {
        IsGameActive = false;
        IsEscMenuOpen = false;
        _currentState = MenuState.MainLobby;
        _nextModalState = ModalState.None;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    private void SendSkinUpdate()
    {
        // The callsign is refreshed from the current selection before the skin change is shared.
        UpdateCallsignFromSelection();
        if (_networkManager != null && _networkManager.IsServer)
        {
            // The host has no server to report to, so it writes its own entry straight into the
            // table and broadcasts it.
            _lobbySkins[_networkManager.LocalClientId] = SelectedSkinIndex;
            BroadcastLobbyState();
        }
        else if (_networkManager != null && _networkManager.CustomMessagingManager != null && _networkManager.IsClient)
        {
            FastBufferWriter writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(SelectedSkinIndex);
            // Client id 0 is Netcode's server client id, so guests send their skin only to the
            // host, whose UpdateSkin handler stores it.
            _networkManager.CustomMessagingManager.SendNamedMessage("UpdateSkin", 0, writer);
        }
    }

    private void BroadcastLobbyState()
    {
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        // The host recomputes the duplicate flag itself, since only guests run the SyncLobby
        // handler that updates it there.
        UpdateDuplicateStatus();
        // The buffer size is 4 bytes for the int count plus 12 per entry, that is an 8-byte ulong
        // id and a 4-byte int skin. Example: 3 players gives 4 + 36 = 40 bytes.
        FastBufferWriter writer = new FastBufferWriter(4 + (_lobbySkins.Count * 12), Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(_lobbySkins.Count);
        foreach (var kvp in _lobbySkins)
        {
            writer.WriteValueSafe(kvp.Key);
            writer.WriteValueSafe(kvp.Value);
        }
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncLobby", writer);
    }

    public void BroadcastMutatorsState()
    {
        // Only the host sends mutator state; guests just receive it through SyncMutators.
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        FastBufferWriter writer = new FastBufferWriter(68, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ChallengeNoCivilianCasualties);
        writer.WriteValueSafe(ChallengeTier1Only);
        writer.WriteValueSafe(ChallengeTier2Only);
        writer.WriteValueSafe(ChallengeTier3Only);
        writer.WriteValueSafe(MutatorIncreasedSpeed);
        writer.WriteValueSafe(MutatorAllEnemies);
        writer.WriteValueSafe(MutatorPerpetualSun);
        writer.WriteValueSafe(MutatorPerpetualNight);
        writer.WriteValueSafe(MutatorDisableSurvival);
        writer.WriteValueSafe(EnabledBiomeMask);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncMutators", writer);
    }

    private void UpdateDuplicateStatus()
    {
        _hasDuplicateSkins = false;
        HashSet<int> seen = new HashSet<int>();
        foreach (int sk in _lobbySkins.Values)
        {
            if (!seen.Add(sk))
            {
                _hasDuplicateSkins = true;
                break;
            }
        }
    }
}
