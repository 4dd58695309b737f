using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

public partial class NetworkMenu : NetworkBehaviour
{
    // =========================
    // 採用中メニュー UI
// =========================

private void DrawMainLobbyScreen(float vw, float vh)
    {
        bool isAnyModalActive = IsAnyModalActive();
        bool prevGuiState = GUI.enabled;

        // Disable background buttons while a popup is open to prevent clicks through.
        if (isAnyModalActive)
        {
            GUI.enabled = false;
        }

        // TOP LEFT STATUS BAR
        bool isHoveringRank = false;
        float tooltipX = 0f;
        float tooltipY = 0f;

        float headerX = 22f;
        float headerHeight = 68f;
        float paddingX = 30f;
        GUILayout.BeginArea(new Rect(paddingX, headerX, vw - paddingX * 2f, headerHeight));
        GUILayout.BeginHorizontal();

        // LEFT: Project Name & Lobby Subtitle
        GUILayout.BeginVertical(GUILayout.Width(380.0f), GUILayout.Height(54f));
        GUIStyle projectStyle = new GUIStyle(_brightHeaderStyle)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            clipping = TextClipping.Overflow
        };
        GUIStyle subtitleStyle = new GUIStyle(_dimLabelStyle)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            clipping = TextClipping.Overflow
        };
        GUILayout.Label(projectName, projectStyle, GUILayout.Height(28));
        GUILayout.Label("// READY ROOM", subtitleStyle, GUILayout.Height(20));
        GUILayout.EndVertical();

        // CENTER: Rank Card & XP Bar
        int lvl = EconomyManager.Profile != null ? EconomyManager.Profile.currentLevel : 1;
        int xp = EconomyManager.Profile != null ? EconomyManager.Profile.currentXP : 0;
        int prestige = EconomyManager.Profile != null ? EconomyManager.Profile.prestige : 0;
        int maxXp = 1500;
        float progress = (float)xp / Mathf.Max(1, maxXp);

        GUILayout.Space(10f);
        Rect rankBlockRect = GUILayoutUtility.GetRect(200, 54, GUILayout.Width(200f), GUILayout.Height(54f));
        DrawBorderedBox(rankBlockRect, new Color(0.96f, 0.78f, 0.22f, 0.85f), new Color(0.12f, 0.16f, 0.14f, 0.95f), 1.2f);

        GUIStyle rankStyle = new GUIStyle(_brightHeaderStyle)
        {
            fontSize = 14,
            alignment = TextAnchor.MiddleLeft
        };
        string rankDisplayText = prestige > 0 ? $"P.{prestige} LV.{lvl}" : $"RANK LV.{lvl}";
        GUI.Label(new Rect(rankBlockRect.x + 10, rankBlockRect.y + 6, 110, 20), rankDisplayText, rankStyle);

        GUIStyle xpStyle = new GUIStyle(_dimLabelStyle)
        {
            fontSize = 12,
            alignment = TextAnchor.MiddleRight
        };
        GUI.Label(new Rect(rankBlockRect.x + 95, rankBlockRect.y + 6, 95, 20), $"{xp} XP", xpStyle);

        Rect xpRect = new Rect(rankBlockRect.x + 10, rankBlockRect.y + 32, rankBlockRect.width - 20, 12);
        DrawSegmentedBar(xpRect, progress, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.18f, 0.22f, 0.19f, 0.85f), 14, 2f);

        // Check hover to trigger the tooltip!
        if (rankBlockRect.Contains(Event.current.mousePosition))
        {
            isHoveringRank = true;
            tooltipX = paddingX + rankBlockRect.x;
            tooltipY = headerX + headerHeight + 8f;
        }

        // FLEXIBLE SPACE TO CENTER THE NAV BUTTONS
        GUILayout.FlexibleSpace();

        // Main Navigation Button Group (Evenly Spaced and Centered)
        if (DrawLayoutBtn("OPERATIVES", _showOperatorsModal ? _navBtnActiveStyle : _navBtnStyle, "top_btn_operators", GUILayout.Width(160.0f), GUILayout.Height(54f)))
        {
            _pendingHoveredOpModalIndex = NetworkMenu.SelectedSkinIndex;
            _nextModalState = _showOperatorsModal ? ModalState.None : ModalState.Operators;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("LOADOUT", LobbyLoadoutUI.IsOpen ? _navBtnActiveStyle : _navBtnStyle, "top_btn_loadout", GUILayout.Width(130.0f), GUILayout.Height(54f)))
        {
            LobbyLoadoutUI.IsOpen = !LobbyLoadoutUI.IsOpen;
            if (LobbyLoadoutUI.IsOpen) _nextModalState = ModalState.None; // Close other modals
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("ARSENAL", _showWeaponsModal ? _navBtnActiveStyle : _navBtnStyle, "top_btn_weapons", GUILayout.Width(125.0f), GUILayout.Height(54f)))
        {
            _selectedArsenalItemIndex = 0;
            _hoveredArsenalItemIndex = -1;
            _pendingHoveredArsenalItemIndex = -1;
            _nextModalState = _showWeaponsModal ? ModalState.None : ModalState.Weapons;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("BATTLEPASS", BattlePassUI.IsOpen ? _navBtnActiveStyle : _navBtnStyle, "top_btn_bp", GUILayout.Width(135.0f), GUILayout.Height(54f)))
        {
            _nextModalState = BattlePassUI.IsOpen ? ModalState.None : ModalState.BattlePass;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("RECORD", PlayerStatsManager.IsOpen ? _navBtnActiveStyle : _navBtnStyle, "top_btn_stats", GUILayout.Width(115.0f), GUILayout.Height(54f)))
        {
            _nextModalState = PlayerStatsManager.IsOpen ? ModalState.None : ModalState.Stats;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("RULES", _showMutatorsModal ? _navBtnActiveStyle : _navBtnStyle, "top_btn_rules", GUILayout.Width(110.0f), GUILayout.Height(54f)))
        {
            _nextModalState = _showMutatorsModal ? ModalState.None : ModalState.GameRules;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("SETTINGS", _showSettingsModal ? _navBtnActiveStyle : _navBtnStyle, "top_btn_settings", GUILayout.Width(120.0f), GUILayout.Height(54f)))
        {
            SyncLocalVarsWithProfile();
            _nextModalState = _showSettingsModal ? ModalState.None : ModalState.Settings;
        }
        GUILayout.Space(6f);
        if (DrawLayoutBtn("EXIT", _navBtnStyle, "top_btn_exit", GUILayout.Width(90.0f), GUILayout.Height(54f)))
        {
#if UNITY_EDITOR
            UnityEditor.EditorApplication.ExitPlaymode();
#else
            Application.Quit();
#endif
        }

        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        // DRAW SQUAD CHARACTERS IN BACKGROUND
        DrawSquadCharacters(vw, vh);
        
        if (_gachaUI != null && !isAnyModalActive)
        {
            _gachaUI.DrawMainMenuWidget(vw, vh);
        }
        

        
        if (_bpUI != null && !isAnyModalActive)
        {
            _bpUI.DrawMainMenuWidget(vw, vh);
        }

        // Synchronize Callsign
        UpdateCallsignFromSelection();

        // BOTTOM LEFT BLOCK: Operator Intel & Status
        float bottomWidth = 460.0f;
        float bottomHeight = 225.0f;
        float bottomX = paddingX; // Aligned directly under top-left name
        float bottomY = vh - bottomHeight - 30f;
        Rect bottomBg = new Rect(bottomX, bottomY, bottomWidth, bottomHeight);
        DrawBorderedBox(bottomBg, new Color(0.24f, 0.34f, 0.26f, 0.85f), new Color(0.08f, 0.1f, 0.09f, 0.95f), 1.5f);

        GUILayout.BeginArea(new Rect(bottomBg.x + 18f, bottomBg.y + 14f, bottomBg.width - 36f, bottomBg.height - 28f));
        GUILayout.BeginVertical();

        SkinData activeSkin = availableSkins != null && NetworkMenu.SelectedSkinIndex >= 0 && NetworkMenu.SelectedSkinIndex < availableSkins.Length ? availableSkins[NetworkMenu.SelectedSkinIndex] : null;
        string activeBaseName = activeSkin != null ? activeSkin.GetBaseOperatorName().ToUpper() : "OPERATIVE";
        SkinVariant activeVar = activeSkin != null ? activeSkin.GetActiveVariant() : null;
        string currentVarName = activeVar != null ? activeVar.skinName.ToUpper() : "STANDARD ISSUE";
        string fullName = activeSkin != null ? activeSkin.GetFullName().ToUpper() : activeBaseName;

        GUILayout.Label($"CALLSIGN: <color=#F5C839>{NetworkMenu.Callsign}</color>", _brightHeaderStyle);
        GUILayout.Space(2f);
        GUILayout.Label($"OPERATIVE: <color=#FFFFFF>{fullName}</color> ({activeSkin?.operatorClass.ToString().ToUpper()})", _labelStyle);
        GUILayout.Label($"CAMOUFLAGE: <color=#E0D8BF>{currentVarName}</color>", _dimLabelStyle);
        GUILayout.Space(6f);

        if (EconomyManager.Profile != null)
        {
            int totalLoadoutCost = LobbyLoadoutUI.GetTotalLoadoutCost();
            bool canAfford = LobbyLoadoutUI.CanAffordLoadout();
            string costColor = canAfford ? "#5CD65C" : "#FF4444";
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney:N0}</color>  |  LOADOUT: <color={costColor}>${totalLoadoutCost:N0}</color>", _labelStyle);
            GUILayout.Label($"GOLD COINS: <color=#F5C839>{EconomyManager.Profile.goldCoins:0.#} ✪</color>", _labelStyle);
            GUILayout.Label($"SECTOR RECORD: <color=#F5C839>{EconomyManager.Profile.maxDistanceRecord:F0} M</color>", _dimLabelStyle);
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();

        // BOTTOM RIGHT BLOCK: Action Panel
        float actionWidth = 420.0f;
        float actionHeight = 190.0f;
        float actionX = vw - actionWidth - paddingX; // Aligned with the right edge of the top nav group
        float actionY = vh - actionHeight - 30f;
        Rect actionBg = new Rect(actionX, actionY, actionWidth, actionHeight);
        DrawBorderedBox(actionBg, new Color(0.24f, 0.35f, 0.26f, 0.7f), new Color(0.06f, 0.08f, 0.07f, 0.4f), 1.5f);

        GUILayout.BeginArea(new Rect(actionBg.x + 18f, actionBg.y + 14f, actionBg.width - 36f, actionBg.height - 28f));
        GUILayout.BeginVertical();


        if (DrawLayoutBtn("CONNECT VIA IP", _btnSecondary, "btn_open_ip", GUILayout.Height(36f)))
        {
            _nextModalState = ModalState.ConnectIP;
        }

        GUILayout.Space(8f);

        // START GAME BUTTON
        bool isHost = _networkManager != null && (_networkManager.IsHost || !_networkManager.IsClient);
        bool enoughMoney = LobbyLoadoutUI.CanAffordLoadout();
        bool enoughSpace = LobbyLoadoutUI.HasEnoughBackpackSpace();
        bool canStart = isHost && !_hasDuplicateSkins && enoughMoney && enoughSpace;

        if (!isAnyModalActive)
        {
            GUI.enabled = canStart;
        }

        string startBtnLabel = "";
        GUIStyle startBtnStyleToUse = _btnPrimary;

        if (!enoughMoney)
        {
            startBtnLabel = "INSUFFICIENT FUNDS FOR LOADOUT!";
            startBtnStyleToUse = new GUIStyle(_btnSecondary)
            {
                normal = { textColor = new Color(1.0f, 0.35f, 0.35f, 1.0f) }
            };
        }
        else if (!enoughSpace)
        {
            startBtnLabel = "INSUFFICIENT RUCK SPACE!";
            startBtnStyleToUse = new GUIStyle(_btnSecondary)
            {
                normal = { textColor = new Color(1.0f, 0.35f, 0.35f, 1.0f) }
            };
        }
        else if (isHost)
        {
            startBtnLabel = "DEPLOY SQUAD";
        }
        else
        {
            startBtnLabel = "WAITING FOR HOST...";
        }

        if (DrawLayoutBtn(startBtnLabel, startBtnStyleToUse, "btn_start_game", GUILayout.Height(64f)))
        {
            if (canStart)
            {
                StartCoroutine(DeploySequence());
            }
        }

        if (!isAnyModalActive)
        {
            GUI.enabled = isHost && enoughMoney && enoughSpace;
        }

        // STATUS MESSAGES INSIDE SQUARE
        if (!enoughMoney)
        {
            GUILayout.Space(4f);
            GUIStyle errStyle = new GUIStyle(_dimLabelStyle);
            errStyle.normal.textColor = new Color(1.0f, 0.35f, 0.35f, 1.0f);
            GUILayout.Label("ERROR: INSUFFICIENT FUNDS FOR LOADOUT!", errStyle);
        }
        else if (!enoughSpace)
        {
            GUILayout.Space(4f);
            GUIStyle errStyle = new GUIStyle(_dimLabelStyle);
            errStyle.normal.textColor = new Color(1.0f, 0.35f, 0.35f, 1.0f);
            GUILayout.Label("ERROR: RUCK CAPACITY EXCEEDED!", errStyle);
        }
        else if (_hasDuplicateSkins && isHost)
        {
            GUILayout.Space(4f);
            GUILayout.Label("<color=#FF4444>ERROR: DUPLICATE OPERATORS SELECTED</color>", _dimLabelStyle);
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();

        // =========================
        // FLOATING TOOLTIP PORTAL FOR RANK TOOLTIP
        // =========================
        if (isHoveringRank && !isAnyModalActive)
        {
            float tooltipWidth = 400f;
            float tooltipHeight = 280f;
            Rect tooltipRect = new Rect(tooltipX, tooltipY, tooltipWidth, tooltipHeight);

            // Draw tooltip background
            DrawBorderedBox(tooltipRect, new Color(0.96f, 0.78f, 0.22f, 0.95f), new Color(0.06f, 0.08f, 0.07f, 0.98f), 2f);

            GUIStyle tooltipStyle = new GUIStyle(GUI.skin.label)
            {
                normal = { textColor = Color.white },
                fontSize = 13,
                wordWrap = true,
                richText = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(16, 16, 14, 14)
            };

            string tooltipText = "<b>OPERATIVE SERVICE RANK & PROGRESSION</b>\n" +
                                "--------------------------------------------------\n" +
                                $"• Prestige Grade      : Prestige {prestige}\n" +
                                $"• Current Level       : Level {lvl} / 100\n" +
                                $"• Experience Points   : {xp} / {maxXp} XP\n" +
                                $"• Gold Reserves       : {EconomyManager.Profile?.goldCoins:0.#} ✪ Coins\n\n" +
                                "<b>RANK ELEVATION BOUNTIES:</b>\n" +
                                "• Base Elevation (+1)  : +$5,000 Cash & +0.1 Gold Coin\n" +
                                "• Tier Milestone (..5) : +$5,000 Cash & +0.2 Gold Coins\n" +
                                "• Key Milestone (..0)  : +$15,000 Cash & +0.3 Gold Coins\n\n" +
                                "<b>PRESTIGE ELEVATION BOUNTY (LV.100):</b>\n" +
                                "• Level Reset to 1     : +$100,000 Cash & +5.0 Gold Coins";
            tooltipText += "\n\n<b>SUPPLY AIRDROP REQUISITION:</b>\n• 1.0 Gold Coin = 1 Guaranteed Airdrop Supply Roll";
            GUI.Label(tooltipRect, tooltipText, tooltipStyle);
        }

        // Restore GUI.enabled state for full-screen content background buttons
        GUI.enabled = prevGuiState;

        // DRAW MODAL WINDOWS
        if (LobbyLoadoutUI.IsOpen && LobbyLoadoutUI.Instance != null)
        {
            LobbyLoadoutUI.Instance.DrawLoadoutModal(vw, vh);
        }

        if (_showOperatorsModal)
        {
            DrawOperatorsModal(vw, vh);
        }

        if (_showWeaponsModal)
        {
            DrawWeaponsModal(vw, vh);
        }

        if (_showIPModal)
        {
            DrawIPModal(vw, vh);
        }

        if (_showSettingsModal)
        {
            DrawSettingsModal(vw, vh);
        }

        if (_showMutatorsModal)
        {
            DrawMutatorsModal(vw, vh);
        }

        if (_showFullDescModal)
        {
            DrawFullDescriptionModal(vw, vh);
        }

        if (BattlePassUI.IsOpen && _bpUI != null)
        {
            _bpUI.DrawBattlePassModal(vw, vh);
        }

        if (PlayerStatsManager.IsOpen && PlayerStatsManager.Instance != null)
        {
            PlayerStatsManager.Instance.DrawStatsModal(vw, vh);
        }

        if (GachaUI.IsOpen && _gachaUI != null)
        {
            _gachaUI.DrawGachaModal(vw, vh);
        }
    }

    private void DrawSquadCharacters(float vw, float vh)
    {
    }

    private Sprite GetSpriteForSkin(int index)
    {
        if (availableSkins != null && index >= 0 && index < availableSkins.Length)
        {
            SkinData data = availableSkins[index];
            if (data != null)
            {
                SkinVariant v = data.GetActiveVariant();
                if (v != null)
                {
                    if (v.bodySprite != null) return v.bodySprite;
                    if (v.portraitSprite != null) return v.portraitSprite;
                }
                return data.skinSprite != null ? data.skinSprite : data.portraitSprite;
            }
        }
        return null;
    }

    private void DrawCharacterSprite(Sprite sprite, Vector2 center, float baseHeight, float breatheDelta, Color tint)
    {
        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        float aspect = r.width / r.height;

        float drawH = baseHeight * (1.0f - breatheDelta);
        float drawW = baseHeight * aspect * (1.0f + breatheDelta);

        Rect drawRect = new Rect(center.x - drawW * 0.5f, center.y - drawH * 0.5f, drawW, drawH);
        Rect texRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);

        Color prev = GUI.color;
        GUI.color = tint;
        GUI.DrawTextureWithTexCoords(drawRect, tex, texRect);
        GUI.color = prev;
    }

    // =========================
    // OFFICIAL DOSSIER & ROSTER SELECTION MODAL
    // =========================
    private void DrawOperatorsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);

        float modalWidth = vw - 60f;
        float modalHeight = vh - 60f;
        Rect winRect = new Rect(30, 30, modalWidth, modalHeight);
        DrawBorderedBox(winRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        // X close button (top-right)
        Rect closeBtnRect = new Rect(winRect.x + winRect.width - 50, winRect.y + 14, 36, 36);
        bool clicked = GUI.Button(closeBtnRect, "X", _btnCloseModalStyle);
        CheckHoverAndClick("btn_close_operators_modal", clicked, closeBtnRect);
        if (clicked) _nextModalState = ModalState.None;

        GUILayout.BeginArea(new Rect(winRect.x + 18, winRect.y + 16, winRect.width - 36, winRect.height - 32));

        if (_showSkinsSubModal)
        {
            DrawSkinsSubView(modalWidth - 36f, modalHeight - 32f);
        }
        else
        {
            DrawMainOperatorsView(modalWidth - 36f, modalHeight - 32f);
        }

        GUILayout.EndArea();
    }
}
