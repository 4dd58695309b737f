/*
 * Draws an immediate-mode battle pass ("warbond") interface in two parts: a small main-menu widget
 * for the player's active pass, and a full-screen modal that shows either a catalog of every pass
 * or the reward track of one pass. Progress comes from EconomyManager.Profile, and a reward whose
 * indexNumber is n unlocks once the pass XP reaches n × XP_PER_TIER. Purchases take money, add the
 * pass id to unlockedBattlePasses, call VerifyAndApplyAllRewards to grant rewards that were
 * already earned, and then save. Both public draw methods make GUI and GUILayout calls, so they
 * must run inside an OnGUI pass, and they build their styles lazily for that reason. Selection,
 * hover, scroll and sound state persist across GUI events in private fields. Hover changes are
 * detected during Repaint and applied on the next Layout so that each event sees the same set of
 * controls.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// MonoBehaviour that holds the pass catalog and all UI state; another component's OnGUI is
/// expected to call DrawMainMenuWidget and DrawBattlePassModal each GUI event.
/// </summary>
public class BattlePassUI : MonoBehaviour
{
    [Header("--- BATTLEPASS CATALOG ---")]
    public List<BattlePassData> battlePasses = new List<BattlePassData>();
    /// <summary>
    /// Static, so the flag is shared by every instance; DrawBattlePassModal draws nothing while it
    /// is false, a widget click sets it, and the X button clears it.
    /// </summary>
    public static bool IsOpen = false;

    /// <summary>
    /// Cumulative XP per tier: a reward with indexNumber 3 is in progress from 10,000 XP and
    /// unlocks at 15,000 XP.
    /// </summary>
    public const int XP_PER_TIER = 5000; // XP cost of each reward tier

    [Header("--- AUDIO ---")]
    public AudioClip buySound;
    public AudioClip clickSound;
    public AudioClip hoverSound;
    /// <summary>
    /// Created in Awake; PlaySound skips playback when it is null.
    /// </summary>
    private AudioSource _audioSource;

    /// <summary>
    /// DrawWarbondTrackView resets any out-of-range value back to 0, so a stale index after the
    /// catalog shrinks still shows the first pass.
    /// </summary>
    private int _selectedPassIndex = -1; // -1 means showing catalog, >= 0 means inspecting/opening pass
    /// <summary>
    /// Written only at the start of a Layout event from _pendingHoveredRewardIndex; when it is in
    /// range it overrides _inspectedRewardIndex for the dossier columns.
    /// </summary>
    private int _hoveredRewardIndex = -1;
    /// <summary>
    /// Position in the (sorted) rewards list, not the reward's indexNumber; changed by clicking a
    /// reward card, by Inspect Track (reset to 0) and by the widget click.
    /// </summary>
    private int _inspectedRewardIndex = 0;
    private int _pendingHoveredRewardIndex = -1; // Recorded during Repaint pass, applied to the gear dossier on the next Layout pass
    /// <summary>
    /// Scroll offsets must live in fields because GUILayout.BeginScrollView returns the updated
    /// offset and it has to be fed back on the next event.
    /// </summary>
    private Vector2 _catalogScrollPos = Vector2.zero;
    private Vector2 _rewardsScrollPos = Vector2.zero;
    private Vector2 _dossierScrollPos = Vector2.zero;

    // Cached GUI Styles matching classy MIL-GRADE tactical aesthetic
    private GUIStyle _screenBgStyle;
    private GUIStyle _panelMainStyle;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _statCardStyle; // Military spec-sheet vertical tab card style
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _brightHeaderStyle;
    private GUIStyle _centeredHeaderStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _navBtnStyle;
    private GUIStyle _navBtnActiveStyle;
    private GUIStyle _btnCloseModalStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _btnMenuStyle;
    /// <summary>
    /// Keyed only by colour, so every caller that asks for the same colour shares one texture
    /// regardless of requested size.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    // Matching ShopUI modern tactical corporate combat aesthetic badges
    private GUIStyle _orderBadgeStyle;
    private GUIStyle _badgeClaimedStyle;
    private GUIStyle _badgeReadyStyle;
    private GUIStyle _badgeLockedStyle;
    private GUIStyle _badgePendingStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;

    /// <summary>
    /// Guards InitStyles so styles and textures are built once; GUI.skin is only usable inside
    /// OnGUI, so building cannot happen in Awake.
    /// </summary>
    private bool _stylesInit = false;

    /// <summary>
    /// Creates a 2D audio source, pulls fallback clips from NetworkMenu, and seeds a default pass
    /// so the catalog is never empty at start.
    /// </summary>
    private void Awake()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.spatialBlend = 0f; // 2D UI sounds

        // Automatically fetch audio clips from main NetworkMenu if not assigned in Inspector
        EnsureAudioClips();

        // The seeded pass has an empty rewards list, so the widget reports 0 / 0 TOTAL XP at 100%
        // while the catalog card shows 0%, and no tier grid is drawn.
        if (battlePasses == null || battlePasses.Count == 0)
        {
            BattlePassData tutorialPass = new BattlePassData
            {
                passId = "BP_DESERT_APOC",
                passTitle = "SEASON 1: DESERT APOCALYPSE",
                passPrice = 1500,
                rewards = new List<BattlePassReward>()
            };
            battlePasses = new List<BattlePassData> { tutorialPass };
        }
    }

    /// <summary>
    /// Builds every cached style once, using MakeTex for flat-colour backgrounds; must be called
    /// from OnGUI before any style field is read.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // Shared gold used for titles, headers, the ready badge and the secondary-button active
        // text.
        Color goldAccent = new Color(0.96f, 0.78f, 0.22f, 1.0f); // Military tactical gold
        Color cleanStatLabel = new Color(0.68f, 0.76f, 0.70f, 1.0f);
        Color cleanStatValue = new Color(0.96f, 0.98f, 0.96f, 1.0f);

        // Backgrounds
        _screenBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.05f, 0.07f, 0.06f, 1f)) } };
        _modalOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.03f, 0.04f, 0.03f, 0.92f)) } };
        _panelMainStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.09f, 0.98f)) } };
        _cardBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.15f, 0.13f, 0.92f)) } };
        _statCardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.10f, 0.13f, 0.11f, 0.95f)) }, padding = new RectOffset(12, 12, 8, 8) };

        // Typography styles
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = goldAccent }, clipping = TextClipping.Overflow };
        _subTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.88f, 0.85f, 0.75f, 1f) }, clipping = TextClipping.Overflow };
        _brightHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = goldAccent }, clipping = TextClipping.Overflow };
        _centeredHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = goldAccent } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = cleanStatValue }, richText = true };
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = cleanStatLabel }, richText = true, wordWrap = false, clipping = TextClipping.Overflow };

        // Buttons styles
        _btnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.92f, 0.74f, 0.18f, 1f)), textColor = Color.black },
            hover = { background = MakeTex(2, 2, new Color(1f, 0.84f, 0.28f, 1f)), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.78f, 0.60f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, padding = new RectOffset(10, 10, 5, 5)
        };

        _btnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f)), textColor = new Color(0.88f, 0.85f, 0.75f, 1f) },
            hover = { background = MakeTex(2, 2, new Color(0.24f, 0.34f, 0.26f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1f)), textColor = goldAccent },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 5, 5), clipping = TextClipping.Overflow
        };

        // Derived from _btnSecondary and _btnPrimary through the GUIStyle copy constructor, so
        // those two must be built first.
        _navBtnStyle = new GUIStyle(_btnSecondary) { fontSize = 13, padding = new RectOffset(12, 12, 6, 6) };
        _navBtnActiveStyle = new GUIStyle(_btnPrimary) { fontSize = 13, padding = new RectOffset(12, 12, 6, 6) };

        _btnCloseModalStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.18f, 0.18f, 0.95f)), textColor = Color.white },
            hover = { background = MakeTex(2, 2, new Color(1.00f, 0.30f, 0.30f, 1.00f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.65f, 0.12f, 0.12f, 1.00f)), textColor = Color.white },
            fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Badge styles used by reward cards: order number, claimed, pending (earned but pass not
        // bought), ready (tier in progress) and locked.
        _orderBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.09f, 0.07f, 0.95f)), textColor = goldAccent }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _badgeClaimedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.50f, 0.22f, 0.95f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _badgePendingStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.82f, 0.45f, 0.12f, 0.95f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _badgeReadyStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, goldAccent), textColor = Color.black }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _badgeLockedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.32f, 0.14f, 0.14f, 0.9f)), textColor = new Color(0.85f, 0.65f, 0.65f, 1f) }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

        _settingsBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.11f, 0.14f, 0.12f, 0.95f)) }, padding = new RectOffset(14, 14, 10, 10) };
        _settingsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.88f, 0.85f, 0.75f, 1f) } };

        // Set only after every style exists, so a throw part-way leaves the flag false and the
        // next call rebuilds.
        _stylesInit = true;
    }

    /// <summary>
    /// Draws the active-pass summary card at the bottom left and turns the whole card into a button
    /// that opens the modal on that pass. It returns without drawing when there is no profile, no
    /// active pass id, an empty catalog, or no catalog entry matching the id.
    /// </summary>
    public void DrawMainMenuWidget(float vw, float vh)
    {
        // Only display the widget if player has an active warbond
        if (EconomyManager.Profile == null || string.IsNullOrEmpty(EconomyManager.Profile.activeBattlePassId)) return;
        if (battlePasses == null || battlePasses.Count == 0) return;
        InitStyles();
        // Runs after the Profile null check above and replaces any null profile lists with empty
        // ones before they are read.
        EnsureProfileData();

        string activeId = EconomyManager.Profile.activeBattlePassId;
        BattlePassData activePass = null;
        int activeIndex = -1;
        // Linear search for the first catalog entry whose passId matches; null entries are
        // skipped, and activeIndex is kept for the click handler.
        for (int i = 0; i < battlePasses.Count; i++)
        {
            if (battlePasses[i] != null && battlePasses[i].passId == activeId)
            {
                activePass = battlePasses[i];
                activeIndex = i;
                break;
            }
        }
        if (activePass == null) return;

        // Raw XP for this pass; tier math below derives everything from it and XP_PER_TIER.
        int currentXP = EconomyManager.Profile.GetBattlePassXP(activePass.passId);
        int maxRewards = (activePass.rewards != null) ? activePass.rewards.Count : 0;
        int totalMaxXP = maxRewards * XP_PER_TIER;

        // Find the next locked reward
        BattlePassReward nextReward = null;
        if (activePass.rewards != null)
        {
            // Picks the first reward in list order whose threshold is above current XP. With
            // 12,000 XP and rewards #1 to #4, thresholds 5,000 and 10,000 are met, so #3 becomes
            // nextReward. The track view sorts this list by indexNumber in place, so list order
            // normally matches tier order.
            for (int i = 0; i < activePass.rewards.Count; i++)
            {
                var r = activePass.rewards[i];
                int rt = r.indexNumber * XP_PER_TIER;
                if (currentXP < rt)
                {
                    nextReward = r;
                    break;
                }
            }
        }

        // Needs at least one reward; with 4 rewards the pass counts as maxed at 20,000 XP or more.
        bool isMaxed = (maxRewards > 0 && currentXP >= totalMaxXP);

        float w = 460f;
        float h = 140f;
        float posX = 30f;
        // Places the card above a 225 px block plus a 30 px margin and a 12 px gap from the
        // bottom; for vh = 1080 the card top lands at 673.
        float posY = vh - 225f - 30f - h - 12f;

        Rect widgetRect = new Rect(posX, posY, w, h);

        // Draw background with military metallic border
        DrawBorderedBox(widgetRect, new Color(0.96f, 0.78f, 0.22f, 0.85f), new Color(0.08f, 0.10f, 0.09f, 0.95f), 1.5f);

        // Draw blueprint schematic background grid inside widget
        Rect innerGridRect = new Rect(posX + 4f, posY + 4f, w - 8f, h - 8f);
        DrawBlueprintGrid(innerGridRect, 28f, new Color(0.18f, 0.28f, 0.20f, 0.22f));

        // Background Banner if assigned
        if (activePass.bannerTexture != null)
        {
            // GUI.color multiplies the texture, so alpha 0.18 fades the banner; the previous
            // colour is restored so later controls are not tinted.
            Color orig = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.18f); // Very subtle background banner
            GUI.DrawTexture(innerGridRect, activePass.bannerTexture, ScaleMode.ScaleAndCrop);
            GUI.color = orig;
        }

        // Layout inside the area uses coordinates relative to the area, inset 14 px horizontally
        // and 10 px vertically from the card.
        GUILayout.BeginArea(new Rect(posX + 14f, posY + 10f, w - 28f, h - 20f));
        GUILayout.BeginVertical();

        // Header row
        GUILayout.BeginHorizontal();
        GUILayout.Label($"ACTIVE WARBOND // {activePass.passTitle.ToUpper()}", _brightHeaderStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label("<color=#5CD65C>● ACTIVE CONTRACT</color>", _dimLabelStyle);
        GUILayout.EndHorizontal();
        GUILayout.Space(6f);

        GUILayout.BeginHorizontal();
        // GetRect reserves a fixed 64×64 layout slot, so the text column that follows flows to the
        // right of the icon.
        Rect iconRect = GUILayoutUtility.GetRect(64f, 64f, GUILayout.Width(64f), GUILayout.Height(64f));
        DrawBorderedBox(iconRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.06f, 0.08f, 0.07f, 0.95f), 1f);
        // Icon choice: the next locked reward; otherwise, once maxed, the last reward in the list;
        // otherwise the slot stays empty.
        if (nextReward != null)
        {
            DrawRewardIcon(new Rect(iconRect.x + 3f, iconRect.y + 3f, iconRect.width - 6f, iconRect.height - 6f), nextReward, false);
        }
        else if (isMaxed && activePass.rewards != null && activePass.rewards.Count > 0)
        {
            // Feature the final reward of the warbond that has been 100% completed
            DrawRewardIcon(new Rect(iconRect.x + 3f, iconRect.y + 3f, iconRect.width - 6f, iconRect.height - 6f), activePass.rewards[activePass.rewards.Count - 1], false);
        }

        GUILayout.Space(12f);
        GUILayout.BeginVertical();

        if (isMaxed)
        {
            GUILayout.Label("WARBOND 100% COMPLETED // ALL TIERS SECURED", _subTitleStyle);
            GUILayout.Space(4f);
            GUILayout.Label($"TOTAL XP ACCUMULATED: <color=#F5C839>{currentXP:N0} XP</color>", _dimLabelStyle);
        }
        else if (nextReward != null)
        {
            // XP earned past the previous tier's threshold. With 12,000 XP and next tier #3, this
            // is 12,000 − 10,000 = 2,000, giving 0.4 and 6 of 16 bar segments.
            int xpInTier = currentXP - ((nextReward.indexNumber - 1) * XP_PER_TIER);
            xpInTier = Mathf.Clamp(xpInTier, 0, XP_PER_TIER);
            float tierPercent = (float)xpInTier / (float)XP_PER_TIER;

            string tierName = nextReward.GetSkinName();
            GUILayout.Label($"NEXT: <color=#F5C839>{tierName.ToUpper()}</color> (TIER #{nextReward.indexNumber:D2})", _labelStyle);
            GUILayout.Label($"TIER XP: <color=#5CD65C>{xpInTier:N0} / {XP_PER_TIER:N0} XP</color>", _dimLabelStyle);

            Rect widgetSegBarRect = GUILayoutUtility.GetRect(w - 130f, 8f);
            DrawSegmentedBar(widgetSegBarRect, tierPercent, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.85f));
        }

        // Total Contract progress percentage row
        float overallPercent = totalMaxXP > 0 ? Mathf.Clamp01((float)currentXP / (float)totalMaxXP) : 1f;
        GUILayout.Space(4f);
        GUILayout.Label($"TOTAL CONTRACT: <color=#E0D8BF>{currentXP:N0} / {totalMaxXP:N0} TOTAL XP</color> ({(overallPercent * 100f):F0}%)", _dimLabelStyle);

        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
        GUILayout.EndArea();

        // An invisible button over the whole card, issued after the content, makes every part of
        // the card clickable.
        if (GUI.Button(widgetRect, GUIContent.none, GUIStyle.none))
        {
            _selectedPassIndex = activeIndex;
            // Opens the track on the next locked tier by assuming list position equals indexNumber
            // − 1, which holds once the list is sorted and numbered from 1; a maxed pass opens on
            // position 0.
            _inspectedRewardIndex = (nextReward != null) ? nextReward.indexNumber - 1 : 0;
            IsOpen = true;
            PlaySound(clickSound);
        }
    }

    /// <summary>
    /// Draws the full-screen modal each GUI event while IsOpen is true: style setup, profile
    /// repair, reward granting, hover hand-over, overlay and frame, close button, then either the
    /// catalog or the track view.
    /// </summary>
    public void DrawBattlePassModal(float vw, float vh)
    {
        if (!IsOpen) return;

        InitStyles();
        EnsureProfileData();
        // Runs on every GUI event while the modal is open, so XP gained elsewhere turns into
        // unlocks while it is visible; it saves only when it actually added something.
        VerifyAndApplyAllRewards();

        // Apply the hover index recorded during the previous Repaint pass at the start of the Layout pass
        if (Event.current.type == EventType.Layout)
        {
            _hoveredRewardIndex = _pendingHoveredRewardIndex;
        }

        // Background overlay
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);

        // Modal frame leaves a 30 px margin on every side of the screen.
        float mw = vw - 60f;
        float mh = vh - 60f;

        Rect modalRect = new Rect(30f, 30f, mw, mh);
        DrawBorderedBox(modalRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        // Close tactical corner button
        Rect closeRect = new Rect(modalRect.x + modalRect.width - 50f, modalRect.y + 14f, 36f, 36f);
        bool xClicked = GUI.Button(closeRect, "X", _btnCloseModalStyle);
        CheckHoverAndClick("bp_modal_close_btn", xClicked, closeRect);
        // Only the flag is cleared; _selectedPassIndex is kept, so reopening by any path other
        // than the widget returns to the same view.
        if (xClicked)
        {
            IsOpen = false;
        }

        GUILayout.BeginArea(new Rect(modalRect.x + 18f, modalRect.y + 16f, modalRect.width - 36f, modalRect.height - 32f));

        // Choose catalog view or pass track view
        if (_selectedPassIndex == -1)
        {
            // Widths passed down subtract the area insets (18 px per side and 16 px top and
            // bottom).
            DrawWarbondsWideShowcaseCatalog(mw - 36f, mh - 32f);
        }
        else
        {
            DrawWarbondTrackView(mw - 36f, mh - 32f);
        }

        GUILayout.EndArea();
    }

    /// <summary>
    /// Catalog view: a header with the player's funds, then a scroll view with one wide card per
    /// pass showing banner, status, XP bar, the first four reward icons and three action buttons.
    /// </summary>
    private void DrawWarbondsWideShowcaseCatalog(float mw, float mh)
    {
        float headerH = 44f;
        GUILayout.BeginHorizontal(GUILayout.Height(headerH));
        GUILayout.Label("MIL-TEC WARBONDS // COMBAT PASS CATALOG", _titleStyle, GUILayout.Width(720f));
        GUILayout.FlexibleSpace();
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"OPERATIONAL FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney:N0}</color>", _subTitleStyle, GUILayout.Height(36f));
        }
        // 55px slot on the right side of the header to cleanly align beside the main header close button
        GUILayout.Space(55f);
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);

        // Scrollable list of wide pass cards
        float scrollH = mh - headerH - 12f;
        _catalogScrollPos = GUILayout.BeginScrollView(_catalogScrollPos, GUILayout.Width(mw), GUILayout.Height(scrollH));

        // Read after BeginScrollView, so the position is in the scroll content's coordinates, the
        // same space as the rects returned by GetRect inside the view.
        Vector2 mousePos = Event.current.mousePosition;

        string activePassId = EconomyManager.Profile.activeBattlePassId;

        for (int i = 0; i < battlePasses.Count; i++)
        {
            BattlePassData pass = battlePasses[i];
            bool purchased = EconomyManager.Profile.unlockedBattlePasses.Contains(pass.passId);
            bool isActive = !string.IsNullOrEmpty(activePassId) && pass.passId == activePassId;

            int currentXP = EconomyManager.Profile.GetBattlePassXP(pass.passId);
            int maxRewards = (pass.rewards != null) ? pass.rewards.Count : 0;
            int totalMaxXP = maxRewards * XP_PER_TIER;
            // Tiers counted purely from XP and capped at the reward count: 12,000 XP gives 2, and
            // a one-reward pass caps at 1.
            int unlockedTiers = Mathf.Clamp(currentXP / XP_PER_TIER, 0, maxRewards);
            // Requires the pass to be bought, so an unpurchased pass at full XP still shows the
            // not-purchased status.
            bool tiersMaxed = purchased && maxRewards > 0 && unlockedTiers == maxRewards;

            // Hover state comes from the previous Repaint, so border and fill colours are
            // identical between Layout and Repaint of one cycle.
            bool isHovered = (_hoveredCatalogCardIndex == i);
            Color borderColor = isActive ? new Color(0.96f, 0.78f, 0.22f, 1.0f) : (isHovered ? Color.white : new Color(0.24f, 0.35f, 0.26f, 0.85f));
            Color bg = isActive ? new Color(0.16f, 0.22f, 0.15f, 0.98f) : (isHovered ? new Color(0.13f, 0.17f, 0.14f, 0.98f) : new Color(0.09f, 0.12f, 0.10f, 0.95f));

            // Show catalog in a horizontal layout
            Rect cardBlockRect = GUILayoutUtility.GetRect(mw - 24f, 215f);
            DrawBorderedBox(cardBlockRect, borderColor, bg, isActive ? 2.5f : 1.5f);

            // Cache hover status pushed to Repaint phase
            if (Event.current.type == EventType.Repaint)
            {
                bool isHoveringCard = cardBlockRect.Contains(mousePos);
                if (isHoveringCard && _hoveredCatalogCardIndex != i) 
                {
                    _hoveredCatalogCardIndex = i;
                    PlaySound(hoverSound, 0.3f, isHover: true);
                }
                else if (!isHoveringCard && _hoveredCatalogCardIndex == i)
                {
                    _hoveredCatalogCardIndex = -1;
                }
            }

            // --- Internal card layout ---
            float paddingC = 12f;
            // Banner and button column have fixed widths and the info column takes the rest: a
            // 1,000 px card leaves 1000 − 340 − 260 − 24 − 36 = 340 px.
            float banWidthC = 340f;
            float innerHC = cardBlockRect.height - paddingC * 2f;
            Rect bannerRectC = new Rect(cardBlockRect.x + paddingC, cardBlockRect.y + paddingC, banWidthC, innerHC);
            DrawBorderedBox(bannerRectC, new Color(0.20f, 0.30f, 0.22f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1f);

            // Classic spec-ops blueprint mesh grid
            DrawBlueprintGrid(bannerRectC, 28f, new Color(0.18f, 0.28f, 0.20f, 0.22f));

            if (pass.bannerTexture != null)
            {
                GUI.DrawTexture(bannerRectC, pass.bannerTexture, ScaleMode.ScaleAndCrop);
            }
            else
            {
                GUI.Label(bannerRectC, "WARBOND ARTWORK\n// CLASSIFIED DOCUMENT", new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter });
            }

            float infoXC = bannerRectC.x + banWidthC + 18f;
            float btnWC = 260f;
            float infoWC = cardBlockRect.width - banWidthC - btnWC - paddingC * 2f - 36f;

            GUI.Label(new Rect(infoXC, cardBlockRect.y + paddingC, infoWC, 26f), pass.passTitle.ToUpper(), _titleStyle);

            string statusStrC = tiersMaxed ? "<color=#5CD65C>100% SECURED // ARCHIVE COMPLETE</color>" : (purchased ? "<color=#F5C839>AUTHORIZED CONTRACT</color>" : $"<color=#FF5555>PASS NOT PURCHASED [ ACCESS: ${pass.passPrice:N0} ]</color>");
            GUI.Label(new Rect(infoXC, cardBlockRect.y + paddingC + 28f, infoWC, 20f), statusStrC, _subTitleStyle);

            // Uses 0% for a pass without rewards, unlike the widget's 100% fallback.
            float percentStrC = totalMaxXP > 0 ? Mathf.Clamp01((float)currentXP / (float)totalMaxXP) : 0f;
            GUI.Label(new Rect(infoXC, cardBlockRect.y + paddingC + 52f, infoWC, 18f), $"PROGRESSION: <color=#F5C839>{unlockedTiers} / {maxRewards}</color> TIERS   |   TOTAL XP: <color=#5CD65C>{currentXP:N0} / {totalMaxXP:N0}</color>", _dimLabelStyle);
            Rect barRectC = new Rect(infoXC, cardBlockRect.y + paddingC + 74f, infoWC - 10f, 10f);
            DrawSegmentedBar(barRectC, percentStrC, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.85f), 24, 2f);

            GUI.Label(new Rect(infoXC, cardBlockRect.y + paddingC + 94f, infoWC, 18f), $"SEQUENTIAL LOTS PREVIEW [ {XP_PER_TIER:N0} XP PER TIER ]:", _dimLabelStyle);
            
            // List first 4 rewards inside card
            int shown = 0;
            if (pass.rewards != null)
            {
                float prSize = 54f;
                float prGap = 8f;
                // Both counters advance together, so shown equals r and the loop stops after four
                // icons spaced 62 px apart.
                for (int r = 0; r < pass.rewards.Count && shown < 4; r++, shown++)
                {
                    var rw = pass.rewards[r];
                    Rect iRect = new Rect(infoXC + (shown * (prSize + prGap)), cardBlockRect.y + paddingC + 116f, prSize, prSize);
                    DrawBorderedBox(iRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.06f, 0.08f, 0.07f, 0.95f), 1f);
                    DrawRewardIcon(new Rect(iRect.x + 3f, iRect.y + 3f, iRect.width - 6f, iRect.height - 6f), rw);
                }
            }

            float btnMainX = cardBlockRect.x + cardBlockRect.width - paddingC - btnWC;
            float btnH = 40f;
            float btnGap = 8f;
            // Centres three 40 px buttons and two 8 px gaps (136 px) in the 191 px inner height,
            // starting 27.5 px below the inner top.
            float btnStartY = cardBlockRect.y + paddingC + (innerHC - (btnH * 3f + btnGap * 2f)) * 0.5f;

            // 1. Inspect Track Button
            Rect openRect = new Rect(btnMainX, btnStartY, btnWC, btnH);
            bool openClicked = GUI.Button(openRect, "INSPECT TRACK ▶", _btnPrimary);
            CheckHoverAndClick($"btn_open_pass_{i}", openClicked, openRect);
            // Opens the track view for this pass on its first reward.
            if (openClicked)
            {
                _selectedPassIndex = i;
                _inspectedRewardIndex = 0;
            }

            // 2. Set Active Contract Button
            Rect activeBtnRect = new Rect(btnMainX, btnStartY + btnH + btnGap, btnWC, btnH);
            // The active pass shows a static box in place of the button, so it cannot be
            // re-selected.
            if (isActive)
            {
                GUIStyle activeStyle = new GUIStyle(_settingsBoxStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.96f, 0.78f, 0.22f, 1.0f) },
                    fontSize = 13
                };
                GUI.Box(activeBtnRect, "★ CURRENT ACTIVE CONTRACT", activeStyle);
            }
            else
            {
                bool setActiveClicked = GUI.Button(activeBtnRect, "[ SET AS ACTIVE CONTRACT ]", _btnSecondary);
                CheckHoverAndClick($"btn_set_active_{i}", setActiveClicked, activeBtnRect);
                if (setActiveClicked)
                {
                    // Activation is written and saved immediately, and the widget picks it up on
                    // its next draw.
                    EconomyManager.Profile.activeBattlePassId = pass.passId;
                    EconomyManager.SaveProfile();
                    PlaySound(clickSound);
                }
            }

            // 3. Purchase Tree button
            Rect buyBtnRect = new Rect(btnMainX, btnStartY + (btnH + btnGap) * 2f, btnWC, btnH);
            if (!purchased)
            {
                bool canAfford = EconomyManager.Profile != null && EconomyManager.Profile.totalMoney >= pass.passPrice;
                bool prevEnabledC = GUI.enabled;
                // Disabling the GUI greys the button and blocks clicks; CheckHoverAndClick also
                // returns early while disabled, so no hover sound plays.
                GUI.enabled = canAfford;
                bool buyClicked = GUI.Button(buyBtnRect, $"UNLOCK PASS [ ${pass.passPrice:N0} ]", _btnSecondary);
                CheckHoverAndClick($"btn_buy_pass_{i}", buyClicked, buyBtnRect);
                if (buyClicked)
                {
                    if (EconomyManager.Profile != null)
                    {
                        // Order: take money, record ownership, grant tiers already earned (which
                        // may save on its own), then save the whole profile.
                        EconomyManager.Profile.totalMoney -= pass.passPrice;
                        EconomyManager.Profile.unlockedBattlePasses.Add(pass.passId);
                        VerifyAndApplyAllRewards();
                        EconomyManager.SaveProfile();
                    }
                    PlaySound(buySound);
                }
                // Restores the previous enabled state so the next card's controls are unaffected.
                GUI.enabled = prevEnabledC;
            }
            else
            {
                GUIStyle checkboxStyleC = new GUIStyle(_settingsBoxStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.36f, 0.85f, 0.36f, 1.0f) }
                };
                GUI.Box(buyBtnRect, "✓ ACCESS AUTHORIZED", checkboxStyleC);
            }

            GUILayout.Space(14f);
        }

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Track view for one pass: a header with return, title, active badge or button and a compact
    /// progress bar, then three columns — a scrollable grid of reward cards, a preview panel with
    /// purchase actions, and a specification sheet.
    /// </summary>
    private void DrawWarbondTrackView(float mw, float mh)
    {
        if (_selectedPassIndex < 0 || _selectedPassIndex >= battlePasses.Count)
        {
            _selectedPassIndex = 0;
        }

        BattlePassData selectedPass = battlePasses[_selectedPassIndex];
        bool purchased = EconomyManager.Profile.unlockedBattlePasses.Contains(selectedPass.passId);
        bool isCurrentActive = !string.IsNullOrEmpty(EconomyManager.Profile.activeBattlePassId) && selectedPass.passId == EconomyManager.Profile.activeBattlePassId;

        int currentXP = EconomyManager.Profile.GetBattlePassXP(selectedPass.passId);
        int maxRewards = (selectedPass.rewards != null) ? selectedPass.rewards.Count : 0;
        int totalRequisitionRequired = maxRewards * XP_PER_TIER;
        int unlockedTiers = Mathf.Clamp(currentXP / XP_PER_TIER, 0, maxRewards);
        bool tiersMaxed = purchased && maxRewards > 0 && unlockedTiers == maxRewards;

        // --- INTERNAL CONTINUOUS MODAL HEADER WITH RETURN BUTTON ---
        float headerTrackH = 44f;
        GUILayout.BeginHorizontal(GUILayout.Height(headerTrackH));
        // Returning to the catalog ends this event's drawing early; EndHorizontal is still called
        // to balance the BeginHorizontal above.
        if (DrawLayoutBtn("< RETURN TO WARBONDS", _btnSecondary, "btn_bp_back_catalog", GUILayout.Width(200f), GUILayout.Height(38f)))
        {
            _selectedPassIndex = -1;
            GUILayout.EndHorizontal();
            return;
        }
        GUILayout.Space(12f);
        GUILayout.Label(selectedPass.passTitle.ToUpper(), _titleStyle, GUILayout.Height(38f));
        GUILayout.Space(12f);

        if (isCurrentActive)
        {
            GUIStyle staticBadgeStyle = new GUIStyle(_settingsBoxStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.96f, 0.78f, 0.22f, 1.0f) }
            };
            GUILayout.Box("★ ACTIVE CONTRACT", staticBadgeStyle, GUILayout.Width(170f), GUILayout.Height(38f));
        }
        else
        {
            if (DrawLayoutBtn("[ SET AS ACTIVE CONTRACT ]", _btnSecondary, "btn_track_set_active", GUILayout.Width(220f), GUILayout.Height(38f)))
            {
                EconomyManager.Profile.activeBattlePassId = selectedPass.passId;
                EconomyManager.SaveProfile();
                PlaySound(clickSound);
            }
        }

        GUILayout.FlexibleSpace();

        // Compact progress tracker inline to header
        float trackHeaderPercent = totalRequisitionRequired > 0 ? Mathf.Clamp01((float)currentXP / (float)totalRequisitionRequired) : 0f;
        // Reserves a 320×38 layout slot, then draws text and bar at absolute offsets inside it;
        // the tiers label starts 100 px in and is right-aligned so it ends at the slot's right
        // edge.
        Rect progContainerRect = GUILayoutUtility.GetRect(320f, 38f);
        DrawBorderedBox(progContainerRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.10f, 0.13f, 0.11f, 0.95f), 1.2f);

        // Line 1: Progress Text
        GUIStyle trackXpStyle = new GUIStyle(_dimLabelStyle) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
        GUI.Label(new Rect(progContainerRect.x + 10f, progContainerRect.y + 4f, 180f, 16f), $"TOTAL XP: {currentXP:N0} / {totalRequisitionRequired:N0}", trackXpStyle);
        
        string tiersLbl = tiersMaxed ? "<color=#5CD65C>100% COMPLETE</color>" : $"<color=#F5C839>{unlockedTiers}/{maxRewards} TIERS</color>";
        GUIStyle trackTiersStyle = new GUIStyle(_dimLabelStyle) { fontSize = 11, alignment = TextAnchor.MiddleRight };
        GUI.Label(new Rect(progContainerRect.x + 100f, progContainerRect.y + 4f, progContainerRect.width - 110f, 16f), tiersLbl, trackTiersStyle);

        // Line 2: Segmented progress bar
        Rect trackBarRect = new Rect(progContainerRect.x + 10f, progContainerRect.y + 22f, progContainerRect.width - 20f, 10f);
        DrawSegmentedBar(trackBarRect, trackHeaderPercent, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.85f));
        // Same 55 px clearance as the catalog header, keeping the progress box clear of the close
        // button.
        GUILayout.Space(55f);
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);

        float fullTrackHeight = mh - headerTrackH - 14f;

        // Three side-by-side panels
        float trackInnerW = mw - 36f;
        float leftW = Mathf.Round(trackInnerW * 0.40f);
        float centerW = Mathf.Round(trackInnerW * 0.36f);
        float rightW = trackInnerW - leftW - centerW;

        // Sort rewards by tier to ensure catalog order is sequential (Tier 1, Tier 2, Tier 3...)
        if (selectedPass.rewards != null)
        {
            selectedPass.rewards.Sort((a, b) => a.indexNumber.CompareTo(b.indexNumber));
        }

        // --- MAIN HORIZONTAL COLUMNS (SCROLL LEFT, PANELS CENTER & RIGHT) ---
        GUILayout.BeginHorizontal(GUILayout.Height(fullTrackHeight));

        // --- LEFT TRACK COLUMN (SCROLL VIEW: grid of reward cards sized to the column width) ---
        float cardW = 145f;
        // Columns that fit in the left panel, at least 1: with leftW 706, (706 − 30) / 157 = 4.3,
        // so 4 cards per row.
        int colCount = Mathf.Max(1, Mathf.FloorToInt((leftW - 30f) / (cardW + 12f)));

        GUILayout.BeginVertical(GUILayout.Width(leftW), GUILayout.Height(fullTrackHeight));
        _rewardsScrollPos = GUILayout.BeginScrollView(_rewardsScrollPos, GUILayout.Width(leftW), GUILayout.Height(fullTrackHeight));
        
        int currentHovered = -1;
        // Read inside the scroll view, so it shares coordinates with the card rects below.
        Vector2 evtMp = Event.current.mousePosition;

        if (selectedPass.rewards != null && selectedPass.rewards.Count > 0)
        {
            GUILayout.BeginHorizontal();
            int colCounter = 0;

            for (int i = 0; i < selectedPass.rewards.Count; i++)
            {
                // Closes the current row and starts a new one after every colCount cards.
                if (colCounter > 0 && colCounter % colCount == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12f);
                    GUILayout.BeginHorizontal();
                }

                var rwd = selectedPass.rewards[i];
                int threshXP = rwd.indexNumber * XP_PER_TIER;
                int startXPTier = (rwd.indexNumber - 1) * XP_PER_TIER;

                // Three card states by XP: with 12,000 XP, tier #2 is unlocked, tier #3 is in
                // progress (10,000 to 15,000), and tier #4 is locked.
                bool isUnlocked = currentXP >= threshXP;
                bool isInProgressTier = currentXP >= startXPTier && currentXP < threshXP;
                // Compared by list position, matching how _inspectedRewardIndex is stored.
                bool isSelected = (i == _inspectedRewardIndex);

                Color borderCol;
                Color bg;
                // Selection colours win over every progress state; unlocked tiers then split by
                // whether the pass is bought.
                if (isSelected)
                {
                    borderCol = new Color(0.96f, 0.78f, 0.22f, 1.00f);
                    bg = new Color(0.18f, 0.24f, 0.16f, 0.98f);
                }
                else if (isUnlocked)
                {
                    if (purchased)
                    {
                        borderCol = new Color(0.25f, 0.50f, 0.28f, 0.95f);
                        bg = new Color(0.10f, 0.15f, 0.11f, 0.92f);
                    }
                    else
                    {
                        borderCol = new Color(0.95f, 0.55f, 0.18f, 0.95f); // Alert orange border: completed but gated by purchase the pass
                        bg = new Color(0.16f, 0.12f, 0.08f, 0.92f);
                    }
                }
                else if (isInProgressTier)
                {
                    borderCol = new Color(0.85f, 0.78f, 0.40f, 0.90f);
                    bg = new Color(0.13f, 0.14f, 0.10f, 0.90f);
                }
                else
                {
                    borderCol = new Color(0.40f, 0.20f, 0.20f, 0.70f);
                    bg = new Color(0.10f, 0.08f, 0.08f, 0.90f);
                }

                // A new style is created per card per event, but MakeTex returns the cached
                // texture for a colour it has seen, so no new texture is made each frame.
                GUIStyle rStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, bg) }, padding = new RectOffset(6, 6, 6, 6) };
                GUILayout.BeginVertical(rStyle, GUILayout.Width(cardW), GUILayout.Height(175f));

                Rect innerIconBoxRect = GUILayoutUtility.GetRect(cardW - 12f, 115f);
                DrawBorderedBox(new Rect(innerIconBoxRect.x - 2f, innerIconBoxRect.y - 2f, innerIconBoxRect.width + 4f, innerIconBoxRect.height + 4f), borderCol, Color.clear, 1f);

                GUI.Box(new Rect(innerIconBoxRect.x + 4f, innerIconBoxRect.y + 4f, 34f, 18f), $"#{rwd.indexNumber:D2}", _orderBadgeStyle);
                if (rwd.isFeatured)
                {
                    GUI.Label(new Rect(innerIconBoxRect.x + innerIconBoxRect.width - 24f, innerIconBoxRect.y + 4f, 20f, 18f), "★", _brightHeaderStyle);
                }

                Rect insideIconRect = new Rect(innerIconBoxRect.x + 6f, innerIconBoxRect.y + 24f, innerIconBoxRect.width - 12f, 86f);
                Color oc1 = GUI.color;
                // Locked and in-progress icons are darkened through GUI.color, which is restored
                // right after the icon so text overlays keep full colour.
                if (!isUnlocked)
                {
                    GUI.color = new Color(0.35f, 0.35f, 0.35f, 0.85f);
                }
                DrawRewardIcon(insideIconRect, rwd);
                GUI.color = oc1;

                // Text drawn over the icon explains the state: in-progress XP, locked, or earned
                // but waiting for purchase.
                if (!isUnlocked)
                {
                    if (isInProgressTier)
                    {
                        int xpInTier = currentXP - startXPTier;
                        GUIStyle inProgressNameStyle = new GUIStyle(_subTitleStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.96f, 0.78f, 0.22f, 1.0f) } };
                        GUI.Label(insideIconRect, $"IN PROGRESS\n{xpInTier}/{XP_PER_TIER} XP", inProgressNameStyle);
                    }
                    else
                    {
                        GUIStyle lockedNameStyle = new GUIStyle(_subTitleStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.85f, 0.45f, 0.45f, 1.0f) } };
                        // Tells the player the preceding tier number; for tier #1 this prints 0.
                        GUI.Label(insideIconRect, $"LOCKED\n(TIER #{rwd.indexNumber - 1} FIRST)", lockedNameStyle);
                    }
                }
                else if (!purchased)
                {
                    GUIStyle pendingNameStyle = new GUIStyle(_subTitleStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1.0f, 0.65f, 0.20f, 1.0f) } };
                    GUI.Label(insideIconRect, $"EARNED!\n(BUY PASS TO CLAIM)", pendingNameStyle);
                }

                GUILayout.Space(2f);

                string itemName = rwd.GetSkinName().ToUpper();
                GUIStyle nameStyle = new GUIStyle(isSelected ? _labelStyle : _dimLabelStyle)
                {
                    fontSize = 11,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                GUILayout.Label(itemName, nameStyle, GUILayout.Width(cardW - 12f));

                // Fixed 20 px badge row whose style and text follow the same unlocked /
                // in-progress / locked split as the border.
                Rect badgeRect = GUILayoutUtility.GetRect(cardW - 12f, 20f);
                if (isUnlocked)
                {
                    if (purchased)
                    {
                        GUI.Box(badgeRect, "CLAIMED ✓", _badgeClaimedStyle);
                    }
                    else
                    {
                        GUI.Box(badgeRect, "EARNED (BUY PASS)", _badgePendingStyle);
                    }
                }
                else if (isInProgressTier)
                {
                    int xpInTier = currentXP - startXPTier;
                    GUI.Box(badgeRect, $"{xpInTier}/{XP_PER_TIER} XP", _badgeReadyStyle);
                }
                else
                {
                    GUI.Box(badgeRect, $"REQ: {threshXP:N0} XP", _badgeLockedStyle);
                }

                GUILayout.EndVertical();

                // After EndVertical, GetLastRect returns the whole card's rect; Unity only reports
                // real rects outside the Layout event, so hover is taken from Repaint only.
                Rect cRectActual = GUILayoutUtility.GetLastRect();
                if (Event.current.type == EventType.Repaint && cRectActual.Contains(evtMp))
                {
                    currentHovered = i;
                }

                // Invisible button over the whole card selects it for inspection; hover alone only
                // previews it through the pending index.
                bool itemClicked = GUI.Button(cRectActual, GUIContent.none, GUIStyle.none);
                CheckHoverAndClick($"bp_reward_slot_{i}", itemClicked, cRectActual);
                if (itemClicked)
                {
                    _inspectedRewardIndex = i;
                }
                GUILayout.Space(12f);

                colCounter++;
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        // Record the hover index so it is applied on the next Layout pass
        if (Event.current.type == EventType.Repaint)
        {
            _pendingHoveredRewardIndex = currentHovered;
        }

        GUILayout.Space(18f);

        // --- GEARS DOSSIER COLUMN (BD:BF INSPIRED SPECIFICATIONS TAB; NO SHADOWS) ---
        int activeIndex = (_hoveredRewardIndex >= 0 && _hoveredRewardIndex < selectedPass.rewards.Count) ? _hoveredRewardIndex : _inspectedRewardIndex;
        // Null when the pass has no rewards or the index is out of range, in which case both right
        // columns render as empty panels.
        var sel = (selectedPass.rewards != null && activeIndex >= 0 && activeIndex < selectedPass.rewards.Count) ? selectedPass.rewards[activeIndex] : null;

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(centerW), GUILayout.Height(fullTrackHeight));

        if (sel != null)
        {
            // Same threshold math as the grid cards, recomputed for the reward shown in the
            // dossier.
            int selThresh = sel.indexNumber * XP_PER_TIER;
            int selStart = (sel.indexNumber - 1) * XP_PER_TIER;
            bool selUnlocked = currentXP >= selThresh;
            bool selInProgress = currentXP >= selStart && currentXP < selThresh;

            // Operator data is checked before weapon data, so a reward carrying both is titled as
            // operative camouflage.
            string materielTitle = "TACTICAL MATERIEL";
            if (sel.operatorData != null)
            {
                materielTitle = "OPERATIVE CAMOUFLAGE (" + sel.operatorData.GetBaseOperatorName().ToUpper() + ")";
            }
            else if (sel.weaponData != null)
            {
                materielTitle = "WEAPON PATTERN (" + sel.weaponData.itemName.ToUpper() + ")";
            }

            GUILayout.Label("REQUISITION: <color=#F5C839>" + sel.GetSkinName().ToUpper() + "</color>", _brightHeaderStyle, GUILayout.Height(22f));
            GUILayout.Label("DIVISION: <color=#FFFFFF>" + materielTitle + "</color>", _dimLabelStyle, GUILayout.Height(16f));
            GUILayout.Space(6f);

            // Preview grows with the column but never falls below 120 px.
            float previewBoxH = Mathf.Max(120f, fullTrackHeight - 165f);
            Rect previewRect = GUILayoutUtility.GetRect(centerW - 32f, previewBoxH);
            DrawBorderedBox(previewRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
            DrawBlueprintGrid(previewRect, 38f, new Color(0.18f, 0.28f, 0.20f, 0.28f));

            Color oc2 = GUI.color;
            if (!selUnlocked)
            {
                GUI.color = new Color(0.35f, 0.35f, 0.35f, 0.85f);
            }
            // Full-body art is preferred here; DrawRewardIcon falls back to portrait or icon art
            // when none exists.
            DrawRewardIcon(new Rect(previewRect.x + 20f, previewRect.y + 20f, previewRect.width - 40f, previewRect.height - 40f), sel, preferFullBody: true);
            GUI.color = oc2;

            if (!selUnlocked)
            {
                if (selInProgress)
                {
                    int xpInTier = currentXP - selStart;
                    GUIStyle inProgressPrevStyle = new GUIStyle(_titleStyle) { fontSize = 18, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.96f, 0.78f, 0.22f, 1.0f) } };
                    GUI.Label(previewRect, $"CURRENT OBJECTIVE\nPROGRESS: {xpInTier} / {XP_PER_TIER} XP", inProgressPrevStyle);
                }
                else
                {
                    GUIStyle lockedPrevStyle = new GUIStyle(_titleStyle) { fontSize = 18, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1.0f) } };
                    GUI.Label(previewRect, $"TIER #{sel.indexNumber:D2} LOCKED\nUNLOCK PRECEDING TIERS FIRST\n[ REQUIRES {selThresh:N0} TOTAL XP ]", lockedPrevStyle);
                }
            }
            else if (!purchased)
            {
                GUIStyle pendingPrevStyle = new GUIStyle(_titleStyle) { fontSize = 18, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1.0f, 0.65f, 0.20f, 1.0f) } };
                GUI.Label(previewRect, $"TIER #{sel.indexNumber:D2} REACHED!\nPURCHASE WARBOND ACCESS TO CLAIM", pendingPrevStyle);
            }

            GUILayout.Space(10f);
            // Action area: unlocked and bought shows a secured box; unlocked or locked but not
            // bought shows a purchase button; locked on a bought pass shows what is still needed.
            if (selUnlocked)
            {
                if (purchased)
                {
                    GUIStyle checkboxStyle = new GUIStyle(_settingsBoxStyle) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.36f, 0.85f, 0.36f, 1.0f) } };
                    GUILayout.Box("✓ REQUISITION SECURED & FIELD READY", checkboxStyle, GUILayout.Height(44f));
                }
                else
                {
                    // Disabled when funds are short; afterwards GUI.enabled is set back to true,
                    // not to its earlier value.
                    GUI.enabled = (EconomyManager.Profile != null && EconomyManager.Profile.totalMoney >= selectedPass.passPrice);
                    if (DrawLayoutBtn($"UNLOCK WARBOND ACCESS (${selectedPass.passPrice:N0}) TO CLAIM", _btnPrimary, "btn_unlock_pass_bay", GUILayout.Height(44f)))
                    {
                        if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.totalMoney -= selectedPass.passPrice;
                            EconomyManager.Profile.unlockedBattlePasses.Add(selectedPass.passId);
                            VerifyAndApplyAllRewards();
                            EconomyManager.SaveProfile();
                        }
                        PlaySound(buySound);
                    }
                    GUI.enabled = true;
                }
            }
            else if (!purchased)
            {
                GUI.enabled = (EconomyManager.Profile != null && EconomyManager.Profile.totalMoney >= selectedPass.passPrice);
                if (DrawLayoutBtn($"PURCHASE WARBOND ACCESS (${selectedPass.passPrice:N0})", _btnPrimary, "btn_unlock_pass_bay", GUILayout.Height(44f)))
                {
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.totalMoney -= selectedPass.passPrice;
                        EconomyManager.Profile.unlockedBattlePasses.Add(selectedPass.passId);
                        VerifyAndApplyAllRewards();
                        EconomyManager.SaveProfile();
                    }
                    PlaySound(buySound);
                }
                GUI.enabled = true;
            }
            else
            {
                // Progress is clamped to one tier; a locked tier that is not yet in progress shows
                // the tier that must be completed first instead.
                int xpInTier = Mathf.Clamp(currentXP - selStart, 0, XP_PER_TIER);
                string lockStatus = selInProgress ? 
                    $"ACTIVE TIER PROGRESS: {xpInTier} / {XP_PER_TIER} XP" : 
                    $"COMPLETE TIER #{sel.indexNumber - 1} FIRST [ REQUIRES {selThresh:N0} TOTAL XP ]";

                GUIStyle lockBoxStyle = new GUIStyle(_cardBoxStyle) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.95f, 0.85f, 0.45f, 1.0f) } };
                GUILayout.Box(lockStatus, lockBoxStyle, GUILayout.Height(44f));
            }
        }
        GUILayout.EndVertical();

        GUILayout.Space(18f);

        // --- STAT SHEET VERTICAL TAB PANEL (BD:BF SPEC-SHEET TEXT COLUMN: NO SHADOWS) ---
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(rightW), GUILayout.Height(fullTrackHeight));
        if (sel != null)
        {
            int selThresh = sel.indexNumber * XP_PER_TIER;
            int selStart = (sel.indexNumber - 1) * XP_PER_TIER;
            bool selUnlocked = currentXP >= selThresh;
            bool selInProgress = currentXP >= selStart && currentXP < selThresh;

            // Header Technical Datasheet
            string statusStr = selUnlocked ? (purchased ? "<color=#5CD65C>CLAIMED & EQUIPPED</color>" : "<color=#FFA500>EARNED (AWAITING PASS PURCHASE)</color>") : (selInProgress ? $"<color=#F5C839>IN PROGRESS ({currentXP - selStart:N0}/{XP_PER_TIER:N0} XP)</color>" : $"<color=#FF4444>LOCKED (TIER #{sel.indexNumber - 1} FIRST)</color>");
            
            GUILayout.BeginVertical(_statCardStyle);
            GUILayout.Label("MATERIEL TELEMETRY & SPECIFICATION", _brightHeaderStyle);
            GUILayout.Space(4f);
            GUILayout.Label($"ITEM     : <color=#F5C839>{sel.GetSkinName().ToUpper()}</color>", _dimLabelStyle);
            GUILayout.Label($"TIER     : <color=#FFFFFF>TIER #{sel.indexNumber:D2}</color>", _dimLabelStyle);
            // TIER REQ is always one tier's XP, while TOTAL XP is the cumulative threshold, for
            // example 15,000 for tier #3.
            GUILayout.Label($"TIER REQ : <color=#5CD65C>{XP_PER_TIER:N0} XP</color>", _dimLabelStyle);
            GUILayout.Label($"TOTAL XP : <color=#F5C839>{selThresh:N0} CUMULATIVE XP</color>", _dimLabelStyle);
            GUILayout.Label($"STATUS   : {statusStr}", _dimLabelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            // Spec Sheet Scroll View Content
            float dossierScrollH = Mathf.Max(100f, fullTrackHeight - 120f);
            _dossierScrollPos = GUILayout.BeginScrollView(_dossierScrollPos, GUILayout.Width(rightW - 28f), GUILayout.Height(dossierScrollH));

            if (sel.operatorData != null)
            {
                SkinData so = sel.operatorData;
                GUILayout.Label("BIOMETRIC ATTRIBUTES", _brightHeaderStyle);

                // HEALTH (Normalized range: 80 - 150)
                float hpVal = 100f + so.hpBonus;
                DrawStatRow("MAX HEALTH", hpVal, 80f, 150f, "HP");

                // STAMINA (Normalized range: 80 - 160)
                float stamVal = 100f + so.staminaBonus;
                DrawStatRow("TACTICAL STAMINA", stamVal, 80f, 160f, "SP");

                // REgen (Normalized range: 10 - 40)
                DrawStatRow("STAMINA RECOVERY", so.staminaRegenBase, 10f, 40f, "SP/s");

                // WALK (Normalized range: 3 - 6)
                DrawStatRow("COMBAT WALK", so.walkSpeedBase, 3f, 6f, "m/s");

                // SPRINT (Normalized range: 5 - 10)
                DrawStatRow("SPRINT PACE", so.sprintSpeedBase, 5f, 10f, "m/s");

                // SETTLE (Lower is better! value range 0.1s to 0.4s)
                DrawStatRow("AIM SETTLE TIME", so.aimSettleDuration, 0.1f, 0.4f, "sec", higherIsBetter: false, format: "0.##");

                GUILayout.Space(6f);
                GUILayout.Label("WEAPON SPECIALIZATION", _brightHeaderStyle);
                if (so.masteries != null && so.masteries.Length > 0)
                {
                    foreach (var m in so.masteries)
                    {
                        GUILayout.Label($"• {m.category}: Recoil x{m.recoilMult:0.##} | Spread x{m.spreadMult:0.##}", _dimLabelStyle);
                    }
                }
                else
                {
                    GUILayout.Label($"• Standard Multi-Weapon Proficiency", _dimLabelStyle);
                }
            }
            else if (sel.weaponData != null)
            {
                WeaponData wo = sel.weaponData;
                // fireRate is treated as seconds between shots: 0.1 gives 600 RPM, and the 0.001
                // floor prevents division by zero.
                float rpm = 60f / Mathf.Max(0.001f, wo.fireRate);

                GUILayout.Label("BALLISTIC PERFORMANCE", _brightHeaderStyle);
                DrawStatRow("BULLET IMPACT", wo.damage, 10f, 120f, "HP");
                DrawStatRow("FIRE RATE", rpm, 150f, 1200f, "RPM", format: "F0");
                DrawStatRow("EFFECTIVE RANGE", wo.range, 20f, 150f, "M");
                DrawStatRow("CHASSIS WEIGHT", wo.weightKg, 0.5f, 12f, "KG", higherIsBetter: false, format: "0.0");

                GUILayout.Space(6f);
                GUILayout.Label("STABILITY & RECOIL PROFILE", _brightHeaderStyle);
                // Spread is scaled by 100 so it reads as a percentage against the 1–15 range.
                DrawStatRow("HIPFIRE SPREAD", wo.hipSpread * 100f, 1f, 15f, "%", higherIsBetter: false);
                DrawStatRow("ADS VERT RECOIL", wo.adsVerticalRecoil, 0.05f, 1.5f, "", higherIsBetter: false);
            }
            else
            {
                GUILayout.Label("TACTICAL DEPLOYMENT NOTES", _brightHeaderStyle);
                GUILayout.BeginVertical(_statCardStyle);
                GUIStyle labelDesc = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
                GUILayout.Label("Military supply reward unlocked through combat assignments and sequential experience progression.", labelDesc);
                GUILayout.EndVertical();
            }

            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }



    /// <summary>
    /// Grants rewards for every bought pass whose tier threshold is met by that pass's XP: adds the
    /// rewardId to unlockedRewards, and the skinId, operator name and weapon item name to
    /// unlockedSkins, each only if absent. Repeated calls add nothing new, and unbought passes are
    /// skipped, so earned tiers wait until purchase.
    /// </summary>
    private void VerifyAndApplyAllRewards()
    {
        // Lists are assumed non-null here; callers run EnsureProfileData first.
        if (EconomyManager.Profile == null || battlePasses == null) return;

        bool dirty = false;
        foreach (var p in battlePasses)
        {
            if (p != null && p.rewards != null && EconomyManager.Profile.unlockedBattlePasses.Contains(p.passId))
            {
                int xp = EconomyManager.Profile.GetBattlePassXP(p.passId);
                foreach (var rwd in p.rewards)
                {
                    if (rwd != null)
                    {
                        // Cumulative threshold for this tier; for example, 5,000 XP meets tiers #0
                        // and #1.
                        int thresh = rwd.indexNumber * XP_PER_TIER;
                        if (xp >= thresh)
                        {
                            if (!EconomyManager.Profile.unlockedRewards.Contains(rwd.rewardId))
                            {
                                EconomyManager.Profile.unlockedRewards.Add(rwd.rewardId);
                                dirty = true;
                            }
                            if (!string.IsNullOrEmpty(rwd.skinId) && !EconomyManager.Profile.unlockedSkins.Contains(rwd.skinId))
                            {
                                EconomyManager.Profile.unlockedSkins.Add(rwd.skinId);
                                dirty = true;
                            }
                            if (rwd.operatorData != null && !EconomyManager.Profile.unlockedSkins.Contains(rwd.operatorData.operatorName))
                            {
                                EconomyManager.Profile.unlockedSkins.Add(rwd.operatorData.operatorName);
                                dirty = true;
                            }
                            if (rwd.weaponData != null && !EconomyManager.Profile.unlockedSkins.Contains(rwd.weaponData.itemName))
                            {
                                EconomyManager.Profile.unlockedSkins.Add(rwd.weaponData.itemName);
                                dirty = true;
                            }
                        }
                    }
                }
            }
        }

        // Saves once per call and only when something was added, keeping the per-event call cheap.
        if (dirty)
        {
            EconomyManager.SaveProfile();
        }
    }

    /// <summary>
    /// One stat card: label and formatted value on a row, then a 16-segment bar showing where the
    /// value sits between minBound and maxBound, clamped at both ends.
    /// </summary>
    private void DrawStatRow(string label, float activeVal, float minBound, float maxBound, string unit, bool higherIsBetter = true, string format = "0.##")
    {
        Color neutralColor = new Color(0.92f, 0.88f, 0.78f, 1f);

        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(36f));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle, GUILayout.Width(130f));
        GUIStyle valStyle = new GUIStyle(_labelStyle) { fontSize = 13, normal = { textColor = neutralColor }, alignment = TextAnchor.MiddleRight };
        // format is a .NET numeric format string, for example "0.##" trims trailing zeros and "F0"
        // rounds to a whole number.
        GUILayout.Label($"{activeVal.ToString(format)} {unit}", valStyle);
        GUILayout.EndHorizontal();

        // Render a tiny modern segmented bar (16 segments only) to visualize this stat range (min bound to max bound)
        float ratio = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, (maxBound - minBound)));
        Rect barRect = GUILayoutUtility.GetRect(220f, 4f);
        // Moves the 4 px bar up 2 px so it sits closer to the value row.
        barRect.y -= 2f;
        DrawSegmentedBar(barRect, ratio, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.75f));

        GUILayout.EndVertical();
        GUILayout.Space(2f);
    }

    /// <summary>
    /// Layout button wrapper; with no explicit rect, CheckHoverAndClick uses GetLastRect, which
    /// refers to the button just laid out.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    /// <summary>
    /// Hover and click sounds for any control. While the GUI is disabled it does nothing. On
    /// Repaint it tracks a single hovered id so the hover sound plays once per entry and clears on
    /// exit; a click plays the click sound and marks the id hovered so the sound does not repeat
    /// immediately.
    /// </summary>
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        if (!GUI.enabled) return;

        // Play a hover sound once when the pointer enters this control
        if (Event.current.type == EventType.Repaint)
        {
            // Layout controls pass no rect and rely on GetLastRect, so this must be called
            // straight after the control it belongs to.
            Rect targetRect = explicitRect.HasValue ? explicitRect.Value : GUILayoutUtility.GetLastRect();
            bool isHovering = targetRect.Contains(Event.current.mousePosition);

            if (isHovering && _hoveredButtonId != id)
            {
                _hoveredButtonId = id;
                PlaySound(hoverSound, 0.4f, isHover: true);
            }
            else if (!isHovering && _hoveredButtonId == id)
            {
                _hoveredButtonId = "";
            }
        }

        // Handle click sound and focus tracking
        if (clicked)
        {
            // Plays only when a click clip is assigned, so the fallback lookup in PlaySound is not
            // reached from here.
            if (clickSound != null)
            {
                PlaySound(clickSound);
            }
            _hoveredButtonId = id;
        }
    }

    /// <summary>
    /// One id for all buttons, so only one control counts as hovered at a time.
    /// </summary>
    private string _hoveredButtonId = "";
    /// <summary>
    /// Catalog card under the pointer, updated in Repaint and read on the next event for card
    /// colours.
    /// </summary>
    private int _hoveredCatalogCardIndex = -1;

    /// <summary>
    /// Loads the profile when none is present, then replaces any null list it reads elsewhere with
    /// an empty one, so Contains and Add calls have a list to work on.
    /// </summary>
    private void EnsureProfileData()
    {
        if (EconomyManager.Profile == null)
        {
            EconomyManager.LoadProfile();
        }
        if (EconomyManager.Profile.unlockedBattlePasses == null)
        {
            EconomyManager.Profile.unlockedBattlePasses = new List<string>();
        }
        if (EconomyManager.Profile.unlockedRewards == null)
        {
            EconomyManager.Profile.unlockedRewards = new List<string>();
        }
        if (EconomyManager.Profile.unlockedSkins == null)
        {
            EconomyManager.Profile.unlockedSkins = new List<string>();
        }
        if (EconomyManager.Profile.battlePassProgress == null)
        {
            EconomyManager.Profile.battlePassProgress = new List<BattlePassProgressSave>();
        }
    }

    /// <summary>
    /// Chooses art by priority: full-body override (preview) or reward icon (cards), then operator
    /// variant sprites looked up by skinId, then the weapon variant or base icon, and finally the
    /// reward icon. The last step matters for preview calls, where the reward icon was skipped at
    /// first.
    /// </summary>
    private void DrawRewardIcon(Rect position, BattlePassReward reward, bool preferFullBody = false)
    {
        if (reward == null) return;

        if (preferFullBody)
        {
            if (reward.fullBodyOverride != null)
            {
                DrawSprite(position, reward.fullBodyOverride);
                return;
            }
        }
        else
        {
            if (reward.rewardIcon != null)
            {
                DrawSprite(position, reward.rewardIcon);
                return;
            }
        }

        if (reward.operatorData != null)
        {
            SkinVariant variant = reward.operatorData.GetVariantById(reward.skinId);
            Sprite sprite = null;
            
            if (preferFullBody)
            {
                if (reward.fullBodyOverride != null)
                    sprite = reward.fullBodyOverride;
                else if (variant != null && variant.bodySprite != null)
                    sprite = variant.bodySprite;
                else if (variant != null && variant.portraitSprite != null)
                    sprite = variant.portraitSprite;
                else
                    sprite = (reward.operatorData.skinSprite != null) ? reward.operatorData.skinSprite : reward.operatorData.portraitSprite;
            }
            else
            {
                // Card path: variant portrait, else variant body, else the operator's base
                // portrait when no variant matches skinId.
                sprite = (variant != null) ? (variant.portraitSprite != null ? variant.portraitSprite : variant.bodySprite) : reward.operatorData.portraitSprite;
            }

            if (sprite != null)
            {
                DrawSprite(position, sprite);
                return;
            }
        }

        if (reward.weaponData != null)
        {
            WeaponSkinVariant variant = reward.weaponData.GetVariantById(reward.skinId);
            // Variant icon wins when it exists; otherwise the weapon's base icon is used.
            Texture2D tex = (variant != null && variant.icon != null) ? variant.icon : reward.weaponData.icon;

            if (tex != null)
            {
                GUI.DrawTexture(position, tex, ScaleMode.ScaleToFit);
                return;
            }
        }

        if (reward.rewardIcon != null)
        {
            DrawSprite(position, reward.rewardIcon);
        }
    }

    /// <summary>
    /// Draws a sprite that may occupy only part of an atlas texture, keeping its aspect ratio and
    /// centring it in position.
    /// </summary>
    private void DrawSprite(Rect position, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;

        Texture2D tex = sprite.texture;
        Rect spriteRect = sprite.textureRect;

        if (spriteRect.width <= 0f || spriteRect.height <= 0f) return;

        // textureRect is in the texture's pixel space, so dividing by texture size gives the 0–1
        // coordinates DrawTextureWithTexCoords expects.
        Rect texCoords = new Rect(
            spriteRect.x / tex.width,
            spriteRect.y / tex.height,
            spriteRect.width / tex.width,
            spriteRect.height / tex.height
        );

        // Fit by height first, then by width if too wide: a 100×200 sprite in 86×133 becomes
        // 66.5×133; a 200×100 sprite in 133×86 first gets 172 wide, so it becomes 133×66.5.
        float ar = spriteRect.width / spriteRect.height;
        float dH = position.height;
        float dW = dH * ar;

        if (dW > position.width)
        {
            dW = position.width;
            dH = dW / ar;
        }

        Rect drawRect = new Rect(
            position.x + (position.width - dW) * 0.5f,
            position.y + (position.height - dH) * 0.5f,
            dW,
            dH
        );

        // The final argument enables alpha blending so transparent sprite pixels show the panel
        // behind.
        GUI.DrawTextureWithTexCoords(drawRect, tex, texCoords, true);
    }

    /// <summary>
    /// Draws 1 px grid lines every step from the area's top-left corner by tinting Unity's white
    /// texture; a 340 px wide area with step 28 gets 13 vertical lines.
    /// </summary>
    private void DrawBlueprintGrid(Rect area, float step, Color gridCol)
    {
        Color oldCol = GUI.color;
        GUI.color = gridCol;

        // Vertical lines
        for (float x = area.x; x < area.x + area.width; x += step)
        {
            GUI.DrawTexture(new Rect(x, area.y, 1f, area.height), Texture2D.whiteTexture);
        }

        // Horizontal lines
        for (float y = area.y; y < area.y + area.height; y += step)
        {
            GUI.DrawTexture(new Rect(area.x, y, area.width, 1f), Texture2D.whiteTexture);
        }

        GUI.color = oldCol;
    }

    // Sharp corporate box border helper for Unity OnGUI
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color old = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);

        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture); // Top
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture); // Bottom
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture); // Left
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture); // Right
        }
        GUI.color = old;
    }

    /// <summary>
    /// Draws evenly spaced blocks with the gaps taken from the width: 300 px and 16 segments gives
    /// 16.875 px blocks. A 0.4 fill gives 6.4, rounded to 6; Mathf.RoundToInt sends halves to the
    /// even integer, so 2.5 rounds to 2.
    /// </summary>
    private void DrawSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        if (totalSegments <= 0) return;

        float totalGapWidth = (totalSegments - 1) * gap;
        float segmentWidth = (position.width - totalGapWidth) / totalSegments;
        int filledSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color oldCol = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + (i * (segmentWidth + gap)), position.y, segmentWidth, position.height);
            GUI.color = (i < filledSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = oldCol;
    }

    /// <summary>
    /// Fills only the clips still null from NetworkMenu.Instance; the buy sound falls back to the
    /// menu click clip. Called from Awake and again from PlaySound when a clip is missing.
    /// </summary>
    public void EnsureAudioClips()
    {
        if (NetworkMenu.Instance != null)
        {
            if (hoverSound == null) hoverSound = NetworkMenu.Instance.menuHoverSound;
            if (clickSound == null) clickSound = NetworkMenu.Instance.menuClickSound;
            if (buySound == null) buySound = NetworkMenu.Instance.menuClickSound;
        }
    }

    /// <summary>
    /// Unscaled time of the last hover sound, used by the cooldown below.
    /// </summary>
    private float _lastHoverSoundTime = 0f;

    /// <summary>
    /// Plays a one-shot UI clip. Hover calls inside the cooldown are dropped; the timestamp updates
    /// even when no clip ends up playing. A null clip is replaced by the hover or click clip.
    /// Volume is the clamped profile UI volume times the clip gain (capped at 1) times volumeMult:
    /// 0.8 × 1 × 0.4 = 0.32 for a card hover.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeMult = 1f, bool isHover = false)
    {
        // Prevent overlapping hover audio glitches by enforcing an 80ms cooldown between hover triggers
        if (isHover)
        {
            // Unscaled time keeps the cooldown working when the game's time scale is 0.
            if (Time.unscaledTime - _lastHoverSoundTime < 0.08f) return;
            _lastHoverSoundTime = Time.unscaledTime;
        }

        if (clip == null)
        {
            EnsureAudioClips();
            clip = isHover ? hoverSound : clickSound;
        }

        if (clip != null && _audioSource != null)
        {
            float uiVolume = isHover
                ? (EconomyManager.Profile != null ? EconomyManager.Profile.uiHoverVol : 0.8f)
                : (EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f);

            // Add micro-pitch variation to both hover and click sounds to make them feel organic, modern, and avoid robotic repetition
            _audioSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            // Gain above 1 is capped, so normalisation can only lower a clip's volume here.
            float gain = AudioNormalizer.GetGain(clip);
            _audioSource.PlayOneShot(clip, Mathf.Clamp01(uiVolume) * Mathf.Min(gain, 1f) * volumeMult);
        }
    }

    /// <summary>
    /// Returns a cached flat-colour texture for the colour, or builds and caches a w×h one. The !=
    /// null check makes Unity's destroyed-object comparison trigger a rebuild if the cached texture
    /// was destroyed.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D existing) && existing != null) return existing;

        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D t = new Texture2D(w, h);
        t.SetPixels(pix);
        t.Apply();
        _texCache[c] = t;
        return t;
    }
}
