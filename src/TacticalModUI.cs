/*
 * Draws a weapon modding workbench for the owning client with Unity's immediate-mode GUI. The
 * screen has three panels: stock stats compared with installed and hovered attachments, a central
 * weapon preview above slot tiles, and a scrollable catalog of compatible attachments taken from
 * the inventory's backpackItems. The static IsLocalOpen and TargetWeapon hold the open state and
 * the weapon being edited. OnGUI draws only while both are set and this object is the network
 * owner. Hovering a catalog row stores it in _previewAttachment, and the stat panel and preview
 * read that on the next OnGUI pass, because the catalog is drawn last. Mounting and detaching move
 * InventoryItems between the weapon's attachments dictionary and the backpack, then force a
 * preview refresh.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;

public class TacticalModUI : NetworkBehaviour
{
    /// <summary>
    /// Static, so every instance shares it; Update and OnGUI act on it only when IsOwner is true,
    /// which keeps input and drawing to the local player's object.
    /// </summary>
    public static bool IsLocalOpen = false;
    /// <summary>
    /// Weapon being edited, shared statically with the open flag; OnGUI returns early while it is
    /// null, and CloseModding clears it.
    /// </summary>
    public static InventoryItem TargetWeapon = null;

    /// <summary>
    /// Inventory component on the same GameObject; it supplies backpackItems for the catalog and
    /// receives detached or swapped-out attachments.
    /// </summary>
    private TacticalInventoryUI _inv;
    private PlayerSoundManager _soundManager;
    private bool _stylesInit = false;
    /// <summary>
    /// Id of the button the mouse was last over; DrawBtn compares against it so the hover sound
    /// plays once on entering a button, not on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    // Premium Workbench Styles
    private GUIStyle _darkenStyle, _panelBgStyle, _statCardStyle;
    private GUIStyle _titleGoldStyle, _headerKhakiStyle, _slotHeaderStyle, _textLightStyle, _textDimStyle;
    private GUIStyle _btnStyle, _btnInstallStyle, _btnSwapStyle, _slotListStyle, _slotListHoverStyle;
    private GUIStyle _gridSlotStyle, _gridSlotEmptyStyle, _statLabelStyle, _statValueStyle;
    private GUIStyle _detachOverlayStyle, _hbTagStyle;

    /// <summary>
    /// GUI is laid out in a virtual space 1080 units high; OnGUI scales it to the real screen
    /// height.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;
    /// <summary>
    /// Catalog row under the mouse, or null; the stat panel, overlays and preview generator treat
    /// it as a trial fit.
    /// </summary>
    private InventoryItem _previewAttachment;
    /// <summary>
    /// Scroll offset of the catalog list, kept between frames because GUI.BeginScrollView returns
    /// the updated value each call.
    /// </summary>
    private Vector2 _attScrollPos;

    /// <summary>
    /// Solid-colour textures keyed only by Color, so MakeTex builds at most one texture per colour
    /// whatever size is asked for.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    void Start()
    {
        // Both lookups can return null if the components are absent; later code checks
        // _soundManager for null before each use.
        _inv = GetComponent<TacticalInventoryUI>();
        _soundManager = GetComponent<PlayerSoundManager>();
    }

    void Update()
    {
        // Runs only on the owning client while the workbench is open, so other players' copies
        // ignore these keys.
        if (!IsOwner || !IsLocalOpen) return;
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))
        {
            CloseModding();
        }
    }

    /// <summary>
    /// Draws a button and adds sounds. Hover state is updated only on Repaint events, so the many
    /// Layout and input events in one frame do not retrigger the hover sound. The click sound plays
    /// when GUI.Button reports a click. The id must be unique per button, otherwise two buttons
    /// would fight over _hoveredBtnId.
    /// </summary>
    bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            // Plays the hover sound only when this id becomes the hovered one; leaving clears the
            // id so re-entering plays it again.
            if (isHover && _hoveredBtnId != id) { _hoveredBtnId = id; if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover); }
            else if (!isHover && _hoveredBtnId == id) { _hoveredBtnId = ""; }
        }
        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Keeps this id marked as hovered after a click so the next repaint does not play the
            // hover sound on top of the click sound.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Leaves the workbench. It clears the shared weapon and the preview, forces the preview
    /// generator to rebuild, and reopens the inventory screen through its static flag.
    /// </summary>
    void CloseModding()
    {
        IsLocalOpen = false;
        TargetWeapon = null;
        _previewAttachment = null;
        WeaponModelPreviewGenerator.ForceRefresh();
        // Hands the screen back to the inventory UI instead of closing all menus.
        TacticalInventoryUI.IsLocalOpen = true;
    }

    /// <summary>
    /// Builds every GUIStyle once. It must be called from OnGUI because Unity only allows GUI.skin
    /// to be read there, which is why OnGUI calls it rather than Start. The _stylesInit flag makes
    /// the later calls return at once.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // Tactical Tarkov Palette
        Color textGold = new Color(1.0f, 0.78f, 0.20f, 1.0f);     // Signature Tarkov gold
        Color textKhaki = new Color(0.92f, 0.82f, 0.55f, 1.0f);     // Clean military khaki
        Color uiBg = new Color(0.04f, 0.06f, 0.04f, 0.96f);      // Deep matte obsidian green
        Color borderGreen = new Color(0.24f, 0.38f, 0.24f, 0.95f);     // Clean chalk-green borders
        Color textWhite = new Color(0.96f, 0.98f, 0.96f, 1.0f);
        Color textMuted = new Color(0.70f, 0.80f, 0.70f, 1.0f);

        _darkenStyle = new GUIStyle(GUI.skin.box);
        // MakeTex caches by colour, so this 2x2 texture and any later request for the same colour
        // at another size share one texture object.
        _darkenStyle.normal.background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.88f));

        _panelBgStyle = new GUIStyle(GUI.skin.box);
        _panelBgStyle.normal.background = MakeBorderTex(16, 16, borderGreen, uiBg);

        _statCardStyle = new GUIStyle(GUI.skin.box);
        _statCardStyle.normal.background = MakeBorderTex(8, 8, new Color(0.18f, 0.28f, 0.18f, 0.65f), new Color(0.05f, 0.07f, 0.05f, 0.85f));

        _titleGoldStyle = new GUIStyle(GUI.skin.label);
        _titleGoldStyle.fontSize = 24;
        _titleGoldStyle.fontStyle = FontStyle.Bold;
        _titleGoldStyle.normal.textColor = textGold;
        _titleGoldStyle.clipping = TextClipping.Overflow;

        _headerKhakiStyle = new GUIStyle(GUI.skin.label);
        _headerKhakiStyle.fontSize = 16;
        _headerKhakiStyle.fontStyle = FontStyle.Bold;
        _headerKhakiStyle.normal.textColor = textKhaki;
        _headerKhakiStyle.clipping = TextClipping.Overflow;

        _slotHeaderStyle = new GUIStyle(GUI.skin.label);
        _slotHeaderStyle.fontSize = 14;
        _slotHeaderStyle.fontStyle = FontStyle.Bold;
        _slotHeaderStyle.normal.textColor = textGold;
        _slotHeaderStyle.clipping = TextClipping.Overflow;

        _textLightStyle = new GUIStyle(GUI.skin.label);
        _textLightStyle.fontSize = 14;
        _textLightStyle.fontStyle = FontStyle.Bold;
        _textLightStyle.normal.textColor = textWhite;
        _textLightStyle.clipping = TextClipping.Overflow;

        _textDimStyle = new GUIStyle(GUI.skin.label);
        _textDimStyle.fontSize = 13;
        _textDimStyle.fontStyle = FontStyle.Bold;
        _textDimStyle.normal.textColor = textMuted;
        _textDimStyle.clipping = TextClipping.Overflow;

        _btnStyle = new GUIStyle(GUI.skin.button);
        _btnStyle.normal.background = MakeBorderTex(16, 16, borderGreen, new Color(0.12f, 0.18f, 0.12f, 0.95f));
        _btnStyle.normal.textColor = textKhaki;
        _btnStyle.hover.background = MakeBorderTex(16, 16, textGold, new Color(0.22f, 0.32f, 0.22f, 1.0f));
        _btnStyle.hover.textColor = Color.white;
        // Same colour key as other active states, so the cache returns one shared 16x16 gold
        // texture for them.
        _btnStyle.active.background = MakeTex(16, 16, textGold);
        _btnStyle.active.textColor = Color.black;
        _btnStyle.border = new RectOffset(0, 0, 0, 0);
        _btnStyle.fontSize = 13;
        _btnStyle.fontStyle = FontStyle.Bold;
        _btnStyle.alignment = TextAnchor.MiddleCenter;

        _btnInstallStyle = new GUIStyle(GUI.skin.button);
        _btnInstallStyle.normal.background = MakeBorderTex(16, 16, new Color(1.0f, 0.88f, 0.40f, 1.0f), textGold);
        _btnInstallStyle.normal.textColor = Color.black;
        _btnInstallStyle.hover.background = MakeBorderTex(16, 16, Color.white, new Color(1.0f, 0.92f, 0.45f, 1.0f));
        _btnInstallStyle.hover.textColor = Color.black;
        _btnInstallStyle.active.background = MakeBorderTex(16, 16, textGold, new Color(0.80f, 0.60f, 0.15f, 1.0f));
        _btnInstallStyle.active.textColor = Color.black;
        _btnInstallStyle.border = new RectOffset(0, 0, 0, 0);
        _btnInstallStyle.fontSize = 12;
        _btnInstallStyle.fontStyle = FontStyle.Bold;
        _btnInstallStyle.alignment = TextAnchor.MiddleCenter;

        _btnSwapStyle = new GUIStyle(GUI.skin.button);
        _btnSwapStyle.normal.background = MakeBorderTex(16, 16, textGold, new Color(0.25f, 0.20f, 0.08f, 0.95f));
        _btnSwapStyle.normal.textColor = textGold;
        _btnSwapStyle.hover.background = MakeBorderTex(16, 16, Color.white, textGold);
        _btnSwapStyle.hover.textColor = Color.black;
        _btnSwapStyle.active.background = MakeTex(16, 16, textGold);
        _btnSwapStyle.active.textColor = Color.black;
        _btnSwapStyle.border = new RectOffset(0, 0, 0, 0);
        _btnSwapStyle.fontSize = 12;
        _btnSwapStyle.fontStyle = FontStyle.Bold;
        _btnSwapStyle.alignment = TextAnchor.MiddleCenter;

        _gridSlotStyle = new GUIStyle(GUI.skin.box);
        _gridSlotStyle.normal.background = MakeBorderTex(8, 8, new Color(1.0f, 0.78f, 0.20f, 0.95f), new Color(0.10f, 0.16f, 0.10f, 0.95f));
        _gridSlotStyle.normal.textColor = textKhaki;
        _gridSlotStyle.alignment = TextAnchor.MiddleCenter;
        _gridSlotStyle.fontSize = 12;
        _gridSlotStyle.fontStyle = FontStyle.Bold;

        _gridSlotEmptyStyle = new GUIStyle(GUI.skin.box);
        _gridSlotEmptyStyle.normal.background = MakeBorderTex(8, 8, new Color(0.24f, 0.38f, 0.24f, 0.75f), new Color(0.04f, 0.06f, 0.04f, 0.75f));
        _gridSlotEmptyStyle.normal.textColor = textMuted;
        _gridSlotEmptyStyle.alignment = TextAnchor.MiddleCenter;
        _gridSlotEmptyStyle.fontSize = 11;
        _gridSlotEmptyStyle.fontStyle = FontStyle.Bold;

        // Copies the dim text style so stat labels inherit its colour and bold weight, then fixes
        // the size independently.
        _statLabelStyle = new GUIStyle(_textDimStyle);
        _statLabelStyle.fontSize = 13;

        // Right alignment keeps stat values flush against the card's right edge; DrawStatCard
        // later copies this style to tint the value.
        _statValueStyle = new GUIStyle(_textLightStyle);
        _statValueStyle.fontSize = 13;
        _statValueStyle.alignment = TextAnchor.MiddleRight;

        _slotListStyle = new GUIStyle(GUI.skin.box);
        _slotListStyle.normal.background = MakeBorderTex(8, 8, new Color(0.20f, 0.30f, 0.20f, 0.70f), new Color(0.06f, 0.08f, 0.06f, 0.90f));

        _slotListHoverStyle = new GUIStyle(GUI.skin.box);
        _slotListHoverStyle.normal.background = MakeBorderTex(8, 8, textGold, new Color(0.14f, 0.20f, 0.14f, 0.95f));

        _detachOverlayStyle = new GUIStyle(GUI.skin.box);
        _detachOverlayStyle.normal.background = MakeTex(2, 2, new Color(0.85f, 0.20f, 0.20f, 0.85f));

        _hbTagStyle = new GUIStyle(GUI.skin.label);
        _hbTagStyle.fontSize = 11;
        _hbTagStyle.fontStyle = FontStyle.Bold;
        _hbTagStyle.normal.textColor = new Color(0.25f, 0.95f, 0.35f, 1.0f); // Pure tactical high-brightness green tag
        _hbTagStyle.alignment = TextAnchor.MiddleCenter;

        _stylesInit = true;
    }

    /// <summary>
    /// Returns a solid texture of colour c from _texCache, or builds one. The cached != null test
    /// also catches textures Unity has destroyed, because their Unity equality check reports null,
    /// so they are rebuilt. Point filtering keeps the flat colour crisp when a tiny texture is
    /// stretched over a large rect.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
        Color[] p = new Color[w * h];
        for (int i = 0; i < p.Length; i++) p[i] = c;
        Texture2D t = new Texture2D(w, h);
        t.filterMode = FilterMode.Point;
        t.SetPixels(p);
        t.Apply();
        _texCache[c] = t;
        return t;
    }

    /// <summary>
    /// Builds a texture with a one-pixel ring of the border colour around a fill colour. Sizes are
    /// raised to at least 16, so cellSize 8 gives a 16x16 texture with 14x14 fill. Unlike MakeTex,
    /// the result is not cached; each call creates a new texture.
    /// </summary>
    private Texture2D MakeBorderTex(int cellSize, int borderWidth, Color border, Color fill)
    {
        int w = Mathf.Max(16, cellSize);
        int h = Mathf.Max(16, cellSize);
        Color[] pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixel (x, y) sits at y * w + x in the row-major array SetPixels expects; for
                // example, x 3, y 2 in a 16-wide texture is index 35.
                if (x == 0 || x == w - 1 || y == 0 || y == h - 1) pixels[y * w + x] = border;
                else pixels[y * w + x] = fill;
            }
        }
        Texture2D t = new Texture2D(w, h);
        t.filterMode = FilterMode.Point;
        t.SetPixels(pixels);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Draws a filled rectangle by tinting Unity's white texture with GUI.color, then draws four
    /// border strips inside the rect's edges. GUI.color is restored afterwards so later controls
    /// are not tinted. A Color.clear fill still issues a draw but shows nothing, which is how
    /// divider lines are drawn as border only.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldColor = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);

        // Skips the border when it is transparent or has zero width, saving four draw calls.
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    /// <summary>
    /// Splits the rect into equal segments with gaps and colours the first round(fill x count) of
    /// them. For example, a 340-wide bar with 20 segments and a gap of 2 has 38 units of gap, so
    /// each segment is 15.1 wide; a fill of 0.5 colours 10 segments. Fill is clamped to 0 to 1. A
    /// non-positive count draws nothing, which also avoids dividing by zero.
    /// </summary>
    private void DrawSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        if (totalSegments <= 0) return;
        float totalGaps = (totalSegments - 1) * gap;
        float segWidth = (position.width - totalGaps) / (float)totalSegments;
        int filledSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color oldColor = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + i * (segWidth + gap), position.y, segWidth, position.height);
            GUI.color = (i < filledSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }


    /// <summary>
    /// Draws the whole workbench in three columns inside a centred window. GUI.matrix is scaled so
    /// layout works in a virtual space 1080 units high, and each early return restores the matrix
    /// so later GUI code is not scaled. The panels are drawn in order: telemetry, then the centre
    /// bay, then the catalog. The catalog updates _previewAttachment, so the first two show the
    /// hover state from the previous pass.
    /// </summary>
    void OnGUI()
    {
        if (!IsOwner || !IsLocalOpen || TargetWeapon == null) return;
        InitStyles();

        Matrix4x4 oldMatrix = GUI.matrix;
        // For example, a 2560x1440 screen gives a scale of 1.333, so SW becomes 1920 and the
        // 1520-wide window starts at winX 200.
        float scale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float SW = Screen.width / scale;
        float SH = REFERENCE_HEIGHT;

        // Dark Cinematic Matte Backdrop
        GUI.Box(new Rect(0, 0, SW, SH), "", _darkenStyle);

        // Main Workshop Vault panel
        float windowWidth = 1520f;
        float windowHeight = 820f;
        float winX = (SW - windowWidth) * 0.5f;
        float winY = (SH - windowHeight) * 0.5f;
        DrawBorderedBox(new Rect(winX, winY, windowWidth, windowHeight), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.96f), 2f);

        // Only weapons carry WeaponData; for any other item, the backdrop and frame are drawn and
        // the rest is skipped.
        WeaponData wd = TargetWeapon.data as WeaponData;
        if (wd == null)
        {
            GUI.matrix = oldMatrix;
            return;
        }

        // Fetch premium skin icon for active weapon skin
        Texture2D wpnSkinTex = wd.icon;
        string variantName = "STANDARD ISSUE";
        // The skin id selects a variant; a missing variant keeps the base icon and the "STANDARD
        // ISSUE" label.
        WeaponSkinVariant activeVariant = wd.GetVariantById(TargetWeapon.skinId);
        if (activeVariant != null)
        {
            if (activeVariant.icon != null) wpnSkinTex = activeVariant.icon;
            variantName = activeVariant.GetFormattedName();
        }

        // --- 1. HEADER BAR ---
        float headerY = winY + 16f;
        GUILayout.BeginArea(new Rect(winX + 24f, headerY, windowWidth - 48f, 38f));
        GUILayout.BeginHorizontal();
        GUILayout.Label($"<b>TACTICAL ARMORY WORKBENCH</b> // <color=#FFD700>{TargetWeapon.data.itemName.ToUpper()}</color> [{variantName}]", _titleGoldStyle, GUILayout.Width(880f));
        GUILayout.FlexibleSpace();
        
        bool returnClicked = false;
        // The button rect comes from GUILayout so it takes part in the horizontal layout, but
        // DrawBtn draws it with the plain GUI call.
        Rect closeBtnRect = GUILayoutUtility.GetRect(180f, 34f);
        if (DrawBtn(closeBtnRect, "RETURN TO RUCK", _btnStyle, "btn_mod_exit")) returnClicked = true;
        
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        // Closing is deferred until the layout area has been ended, so the Begin and End calls
        // stay paired within this event.
        if (returnClicked)
        {
            CloseModding();
            GUI.matrix = oldMatrix;
            return;
        }

        // Divider Line
        DrawBorderedBox(new Rect(winX + 24f, winY + 58f, windowWidth - 48f, 2f), new Color(0.24f, 0.38f, 0.24f, 0.60f), Color.clear, 1f);

        float contentY = winY + 68f;
        // The content height is 820 minus 86, which is 734 units shared by all three panels.
        float contentHeight = windowHeight - 86f;

        // 2. LEFT PANEL: BALLISTIC TELEMETRY & RECOIL
        float leftPanelW = 400f;
        DrawWeaponTelemetryPanel(winX + 24f, contentY, leftPanelW, contentHeight, wd, TargetWeapon);

        // 3. CENTER: GIANT REAL-TIME 3D WEAPON RECEIVER
        float centerW = 660f;
        float centerX = winX + 24f + leftPanelW + 18f;
        DrawWeaponCenterBay(centerX, contentY, centerW, contentHeight, wd, TargetWeapon, wpnSkinTex);

        // 4. RIGHT PANEL: ATTACHMENT HARDWARE CATALOG WITH PREVIEWS
        float rightPanelW = windowWidth - 48f - leftPanelW - centerW - 36f;
        float rightPanelX = centerX + centerW + 18f;
        DrawAttachmentCatalog(rightPanelX, contentY, rightPanelW, contentHeight, wd);

        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Shows each stat's stock value against either the installed build or a trial build with the
    /// hovered attachment. It adds up three sets of values: b_ (stock), m_ (installed) and p_
    /// (shown). ADS speed and zoom start at 1.0 because they exist only as multipliers from
    /// attachments.
    /// </summary>
    private void DrawWeaponTelemetryPanel(float x, float y, float w, float h, WeaponData wd, InventoryItem item)
    {
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        GUILayout.BeginArea(new Rect(x + 16f, y + 14f, w - 32f, h - 28f));
        GUILayout.BeginVertical();

        GUILayout.Label("// BALLISTIC TELEMETRY (STOCK VS MODS)", _headerKhakiStyle);
        GUILayout.Space(10f);

        // Base values
        float b_dmg = wd.damage;
        float b_rate = wd.fireRate;
        float b_vRec = wd.adsVerticalRecoil;
        float b_hRec = wd.adsHorizontalRecoil;
        float b_spread = wd.adsSpread;
        float b_adsSpd = 1.0f;
        float b_zoom = 1.0f;

        // Calculate modifiers from installed modules
        float m_dmg = b_dmg;
        float m_vRec = b_vRec;
        float m_hRec = b_hRec;
        float m_spread = b_spread;
        float m_adsSpd = b_adsSpd;
        float m_rate = b_rate;
        float m_zoom = b_zoom;

        // Values are iterated without keys, so every installed attachment counts regardless of
        // slot.
        if (item.attachments != null)
        {
            foreach (var kvp in item.attachments.Values)
            {
                ApplyAttachModifiers(kvp, ref m_dmg, ref m_vRec, ref m_hRec, ref m_spread, ref m_adsSpd, ref m_rate, ref m_zoom);
            }
        }

        // Apply preview attachment hover simulation
        float p_dmg = b_dmg;
        float p_vRec = b_vRec;
        float p_hRec = b_hRec;
        float p_spread = b_spread;
        float p_adsSpd = b_adsSpd;
        float p_rate = b_rate;
        float p_zoom = b_zoom;

        // A preview attachment replaces whatever occupies slots of its archetype. Those installed
        // entries are skipped and the preview is applied once. With no preview, the shown values
        // equal the installed build.
        if (_previewAttachment != null && _previewAttachment.data != null)
        {
            // Check if equipped (swaps) or new addition
            if (item.attachments != null)
            {
                foreach (var kvp in item.attachments)
                {
                    // The key is a slot index into availableSlots; the bound check skips lookups
                    // for keys past the list, which then count as normal installs.
                    if (wd.availableSlots != null && kvp.Key < wd.availableSlots.Count && wd.availableSlots[kvp.Key] == _previewAttachment.data.attachmentArchetype)
                    {
                        continue; // it will be overwritten by preview
                    }
                    ApplyAttachModifiers(kvp.Value, ref p_dmg, ref p_vRec, ref p_hRec, ref p_spread, ref p_adsSpd, ref p_rate, ref p_zoom);
                }
            }
            ApplyAttachModifiers(_previewAttachment, ref p_dmg, ref p_vRec, ref p_hRec, ref p_spread, ref p_adsSpd, ref p_rate, ref p_zoom);
        }
        else
        {
            p_dmg = m_dmg;
            p_vRec = m_vRec;
            p_hRec = m_hRec;
            p_spread = m_spread;
            p_adsSpd = m_adsSpd;
            p_rate = m_rate;
            p_zoom = m_zoom;
        }

        // Stat readings
        DrawStatCard("DAMAGE", $"{p_dmg:F0} HP", b_dmg, p_dmg, b_dmg, 100f, true, true);
        // fireRate is treated as seconds per shot: 60 divided by 0.1 shows 600 RPM, filling
        // (600-200)/1000, or 40 percent of the 200 to 1200 range. The max guard applies only to
        // the displayed number.
        DrawStatCard("FIRE RATE", $"{(60f / Mathf.Max(0.001f, p_rate)):F0} RPM", 60f / b_rate, 60f / p_rate, 200f, 1200f, true, true);
        DrawStatCard("V. RECOIL", $"{p_vRec:F2}", b_vRec, p_vRec, 0.05f, 1.5f, false, false);
        DrawStatCard("H. RECOIL", $"{p_hRec:F2}", b_hRec, p_hRec, 0.02f, 1.0f, false, false);
        // Spread is turned into a percentage, so spread 0.05 reads 95.0 percent. The label is
        // clamped to 0 to 100, and the meter is clamped by DrawStatCard.
        DrawStatCard("ACCURACY", $"{Mathf.Clamp(100f - p_spread * 100f, 0f, 100f):F1}%", 100f - b_spread * 100f, 100f - p_spread * 100f, 0f, 100f, true, true);
        DrawStatCard("ADS SPEED", $"{p_adsSpd:F2}x", b_adsSpd, p_adsSpd, 0.5f, 2.0f, true, false);
        DrawStatCard("OPTIC ZOOM", $"{p_zoom:F1}x", b_zoom, p_zoom, 1.0f, 8.0f, true, false);

        GUILayout.Space(8f);

        // Caliber & Penetration limits
        string calib = wd.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
        GUILayout.Label($"CALIBER MATRIX : <color=#FFD700>{calib}</color>", _textLightStyle);
        GUILayout.Label($"ARMOR PIERCE   : <color=#5CD65C>{wd.armorPenetration} AP</color>", _textLightStyle);
        GUILayout.Label($"EFFECTIVE RANGE: <color=#FFD700>{wd.range:F0} METERS</color>", _textLightStyle);

        GUILayout.FlexibleSpace();

        // A one-unit-high layout rect serves as a divider under the flexible space, pinning the
        // description to the panel bottom.
        DrawBorderedBox(GUILayoutUtility.GetRect(w - 32f, 1f), new Color(0.24f, 0.38f, 0.24f, 0.60f), Color.clear, 1f);
        GUILayout.Space(6f);
        GUILayout.Label(wd.description ?? "Standard military issue tactical chassis.", _textDimStyle);

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws one stat row with its value, a coloured delta tag and a meter. higherIsBetter decides
    /// whether a rise counts as a gain: for recoil, a drop is green. Changes of 0.001 or less are
    /// treated as none and keep the khaki colour. showDelta is accepted but the tag is built from
    /// hasChanged alone.
    /// </summary>
    private void DrawStatCard(string label, string displayVal, float baseVal, float activeVal, float minBound, float maxBound, bool higherIsBetter, bool showDelta)
    {
        float delta = activeVal - baseVal;
        bool hasChanged = Mathf.Abs(delta) > 0.001f;
        bool isPositive = higherIsBetter ? (activeVal > baseVal) : (activeVal < baseVal);
        bool isNegative = higherIsBetter ? (activeVal < baseVal) : (activeVal > baseVal);

        Color deltaColor = new Color(0.92f, 0.82f, 0.55f, 1.0f);
        string deltaText = "";

        if (hasChanged)
        {
            if (isPositive)
            {
                deltaColor = new Color(0.25f, 0.95f, 0.35f, 1.0f);
                // The gain tag always prints a plus and the magnitude, so a recoil drop of 0.1
                // reads "+0.1" in green even though the value fell.
                deltaText = $" <color=#5CD65C>[+{(delta > 0 ? delta : -delta):0.##} ▲]</color>";
            }
            else if (isNegative)
            {
                deltaColor = new Color(0.95f, 0.25f, 0.25f, 1.0f);
                deltaText = $" <color=#FF4444>[{(delta > 0 ? "+" : "")}{delta:0.##} ▼]</color>";
            }
        }

        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(40f));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _statLabelStyle, GUILayout.Width(110f));
        
        // A fresh copy per call lets each row tint its value without changing the shared
        // _statValueStyle.
        GUIStyle valLbl = new GUIStyle(_statValueStyle);
        valLbl.normal.textColor = deltaColor;
        GUILayout.Label(displayVal + deltaText, valLbl);
        GUILayout.EndHorizontal();

        // Segmented meter bar
        float fillVal = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, maxBound - minBound));
        Rect meterRect = GUILayoutUtility.GetRect(340f, 4f);
        // Pulls the meter up two units so it sits closer to the label row inside the 40-unit card.
        meterRect.y -= 2f;
        DrawSegmentedBar(meterRect, fillVal, deltaColor, new Color(0.12f, 0.18f, 0.12f, 0.45f), 20, 2f);

        GUILayout.EndVertical();
        GUILayout.Space(3f);
    }

    /// <summary>
    /// Layers attachment sprites on the weapon image at positions from
    /// PlayerHUD.GetAttachmentDisplayRect. An installed attachment with the same archetype as the
    /// preview is hidden, so the preview takes its place. The preview is drawn last with a gold
    /// tint whose alpha pulses between 0.5 and 1.0 at about one cycle per second. Attachments with
    /// no sprite or icon, or with an empty rect, are skipped.
    /// </summary>
    private void DrawWeaponAttachmentOverlays(Rect wpnRect, Dictionary<int, InventoryItem> attachments, InventoryItem preview, WeaponData wd = null)
    {
        if (attachments != null)
        {
            foreach (var kvp in attachments)
            {
                InventoryItem att = kvp.Value;
                if (att == null || att.data == null) continue;

                if (preview != null && preview.data != null && preview.data.attachmentArchetype == att.data.attachmentArchetype)
                {
                    continue;
                }

                Texture tex = PlayerHUD.GetAttachmentPrefabSpriteTexture(att.data);
                if (tex == null) tex = att.data.icon;
                if (tex == null) continue;

                Rect r = PlayerHUD.GetAttachmentDisplayRect(wpnRect, att.data.attachmentArchetype, wd, att.data);
                if (r.width <= 0f || r.height <= 0f) continue;

                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
            }
        }

        if (preview != null && preview.data != null)
        {
            Texture tex = PlayerHUD.GetAttachmentPrefabSpriteTexture(preview.data);
            if (tex == null) tex = preview.data.icon;
            if (tex != null)
            {
                Rect r = PlayerHUD.GetAttachmentDisplayRect(wpnRect, preview.data.attachmentArchetype, wd, preview.data);
                if (r.width > 0f && r.height > 0f)
                {
                    Color oldColor = GUI.color;
                    // sin swings between -1 and 1, so alpha runs from 0.5 to 1.0; a factor of 6
                    // radians per second is close to one pulse per second.
                    float alpha = 0.75f + 0.25f * Mathf.Sin(Time.realtimeSinceStartup * 6.0f);
                    GUI.color = new Color(1f, 0.85f, 0.25f, alpha); // premium pulsing Tarkov gold highlight
                    GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
                    GUI.color = oldColor;
                }
            }
        }
    }

    /// <summary>
    /// Draws the weapon preview over a blueprint grid, then a centred row of slot tiles. Installed
    /// tiles show the attachment and detach it on a left click.
    /// </summary>
    private void DrawWeaponCenterBay(float x, float y, float w, float h, WeaponData wd, InventoryItem item, Texture2D wpnSkinTex)
    {
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        // Inner component bay area
        float bayAreaHeight = 430f;
        Rect bayRect = new Rect(x + 16f, y + 16f, w - 32f, bayAreaHeight);
        DrawBorderedBox(bayRect, new Color(0.18f, 0.28f, 0.18f, 0.75f), new Color(0.02f, 0.03f, 0.02f, 0.85f), 1f);
        DrawBlueprintGrid(bayRect, 40f, new Color(0.16f, 0.25f, 0.16f, 0.35f));

        // The preview image falls back in order: a generated model render including the hovered
        // attachment, then the prefab sprite, then the skin icon, then the base icon.
        Texture previewTex = WeaponModelPreviewGenerator.GetPreviewTexture(item, 1024, 512, _previewAttachment, WeaponModelPreviewGenerator.PreviewChannel.Workbench);
        if (previewTex == null) previewTex = PlayerHUD.GetWeaponPrefabSpriteTexture(wd, item != null ? item.skinId : "");
        if (previewTex == null) previewTex = wpnSkinTex;
        if (previewTex == null && wd != null) previewTex = wd.icon;

        // Inside the group, coordinates are relative to bayRect, so the inner rect's 24-unit
        // margin is measured from the bay's corner.
        GUI.BeginGroup(bayRect);
        if (previewTex != null)
        {
            Rect inner = new Rect(24f, 24f, bayRect.width - 48f, bayRect.height - 48f);
            // Fits the image by aspect ratio. With a 660-wide panel the inner area is 580x382; a
            // 1024x512 texture has a ratio of 2, so it is drawn at 580x290, vertically centred at
            // y 70.
            float ar = (float)previewTex.width / Mathf.Max(1, previewTex.height);
            float dispW = inner.width; float dispH = dispW / ar;
            if (dispH > inner.height) { dispH = inner.height; dispW = dispH * ar; }
            float dispX = inner.x + (inner.width - dispW) * 0.5f; float dispY = inner.y + (inner.height - dispH) * 0.5f;
            GUI.DrawTexture(new Rect(dispX, dispY, dispW, dispH), previewTex, ScaleMode.ScaleToFit, true);
        }
        GUI.EndGroup();

        // --- ATTACHMENT SLOTS BELOW KIT ---
        float slotY = y + bayAreaHeight + 28f;
        GUI.Label(new Rect(x + 16f, slotY - 20f, w - 32f, 18f), "// MODULAR COMPONENT HARDPOINTS", _slotHeaderStyle);

        // Slot tiles are ordered Stock, Sight, Laser, Grip, Muzzle, then any other archetypes in
        // index order. For example, slots [Muzzle, Sight, Grip] display as indices 1, 2, 0. The
        // tiles still refer to their original slot indices.
        List<int> displayOrder = new List<int>();
        AttachmentArchetype[] orderPref = { AttachmentArchetype.Stock, AttachmentArchetype.Sight, AttachmentArchetype.Laser, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle };
        foreach (var pref in orderPref)
        {
            for (int i = 0; i < wd.availableSlots.Count; i++)
            {
                if (wd.availableSlots[i] == pref && !displayOrder.Contains(i)) displayOrder.Add(i);
            }
        }
        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            if (!displayOrder.Contains(i)) displayOrder.Add(i);
        }

        float slotW = 108f; float slotH = 112f; float gap = 12f;
        // Three tiles span 3 x 108 + 2 x 12 = 348, so a 660-wide panel starts them 156 in from its
        // left edge to centre the row.
        float totalW = displayOrder.Count * slotW + (displayOrder.Count - 1) * gap;
        float startSlotX = x + (w - totalW) * 0.5f;

        for (int idx = 0; idx < displayOrder.Count; idx++)
        {
            int originalIdx = displayOrder[idx];
            AttachmentArchetype arch = wd.availableSlots[originalIdx];

            Rect slotRect = new Rect(startSlotX + idx * (slotW + gap), slotY, slotW, slotH);

            InventoryItem attached = null;
            // Attachments are keyed by slot index, so an empty or missing entry leaves attached
            // null and the tile shows as open.
            if (item.attachments != null) item.attachments.TryGetValue(originalIdx, out attached);
            bool occupied = (attached != null && attached.data != null);

            GUI.Box(slotRect, "", occupied ? _gridSlotStyle : _gridSlotEmptyStyle);

            GUIStyle archLabel = new GUIStyle(_textDimStyle); archLabel.fontSize = 11; archLabel.alignment = TextAnchor.MiddleCenter; archLabel.clipping = TextClipping.Clip;
            GUI.Label(new Rect(slotRect.x + 2f, slotRect.y + 4f, slotRect.width - 4f, 16f), arch.ToString().ToUpper(), archLabel);

            if (occupied)
            {
                if (attached.data.icon != null)
                {
                    GUI.DrawTexture(new Rect(slotRect.x + 10f, slotRect.y + 22f, slotW - 20f, slotH - 46f), attached.data.icon, ScaleMode.ScaleToFit);
                }
                GUI.Label(new Rect(slotRect.x + 4f, slotRect.y + slotH - 20f, slotRect.width - 8f, 16f), "MOUNTED", _hbTagStyle);

                // The detach overlay and click are tested against the live mouse position on every
                // event, so the red overlay appears on hover alone.
                if (slotRect.Contains(Event.current.mousePosition))
                {
                    GUI.Box(slotRect, "", _detachOverlayStyle);
                    GUIStyle removeLbl = new GUIStyle(_titleGoldStyle);
                    removeLbl.alignment = TextAnchor.MiddleCenter;
                    removeLbl.normal.textColor = Color.white;
                    removeLbl.fontSize = 13;
                    GUI.Label(slotRect, "DETACH\n[ CLICK ]", removeLbl);

                    // Acts only on a left-button MouseDown, and consumes the event so no other
                    // control in this pass reacts to the same click.
                    if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                    {
                        DetachModule(originalIdx);
                        Event.current.Use();
                    }
                }
            }
            else
            {
                GUIStyle emptyLabel = new GUIStyle(_textDimStyle);
                emptyLabel.alignment = TextAnchor.MiddleCenter;
                emptyLabel.fontSize = 11;
                GUI.Label(new Rect(slotRect.x, slotRect.y + 34f, slotRect.width, 30f), "[ OPEN ]", emptyLabel);
            }
        }
    }

    /// <summary>
    /// Lists backpack attachments whose archetype matches any slot on the weapon. It draws them as
    /// rows in a scroll view with MOUNT or SWAP buttons, and records the hovered row as
    /// _previewAttachment. With no matches it shows a help panel listing the weapon's slot types
    /// instead.
    /// </summary>
    private void DrawAttachmentCatalog(float x, float y, float w, float h, WeaponData wd)
    {
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        List<InventoryItem> compatibleAttachments = new List<InventoryItem>();
        if (_inv != null && _inv.backpackItems != null)
        {
            foreach (var item in _inv.backpackItems)
            {
                if (item != null && item.data != null && item.data.type == ItemType.Attachment)
                {
                    if (wd.availableSlots != null && wd.availableSlots.Contains(item.data.attachmentArchetype))
                    {
                        compatibleAttachments.Add(item);
                    }
                }
            }
        }

        GUI.Label(new Rect(x + 16f, y + 14f, w - 32f, 22f), $"// COMPATIBLE MODULES [{compatibleAttachments.Count}]", _headerKhakiStyle);

        float scrollY = y + 42f;
        float scrollH = h - 56f;
        float itemH = 92f;
        // Each row takes 92 plus an 8-unit gap, so five matches need 500 units of scroll content.
        float contentH = compatibleAttachments.Count * (itemH + 8f);

        if (compatibleAttachments.Count > 0)
        {
            // Inside the scroll view, mouse positions are in content space, which is why row rects
            // start at y 0 and the hover tests below match them.
            _attScrollPos = GUI.BeginScrollView(new Rect(x + 12f, scrollY, w - 24f, scrollH), _attScrollPos, new Rect(0, 0, w - 44f, contentH));
            bool foundHover = false;
            for (int i = 0; i < compatibleAttachments.Count; i++)
            {
                InventoryItem att = compatibleAttachments[i];
                Rect iRect = new Rect(0, i * (itemH + 8f), w - 44f, itemH);

                // The last hovered row wins; only one can contain the mouse because rows do not
                // overlap.
                bool isSlotHover = iRect.Contains(Event.current.mousePosition);
                if (isSlotHover)
                {
                    _previewAttachment = att;
                    foundHover = true;
                }

                GUI.Box(iRect, "", isSlotHover ? _slotListHoverStyle : _slotListStyle);

                if (att.data.icon != null)
                {
                    GUI.DrawTexture(new Rect(iRect.x + 8f, iRect.y + 14f, 64f, 64f), att.data.icon, ScaleMode.ScaleToFit);
                }

                float btnW = 76f; float btnH = 36f;
                float installBtnX = iRect.x + iRect.width - btnW - 8f;
                float installBtnY = iRect.y + (itemH - btnH) * 0.5f;

                // SWAP is shown when any filled slot shares this attachment's archetype;
                // TryInstallModule then moves the old part to the backpack.
                bool alreadyEquipped = false;
                if (TargetWeapon.attachments != null)
                {
                    foreach (var kvp in TargetWeapon.attachments)
                    {
                        if (wd.availableSlots != null && kvp.Key < wd.availableSlots.Count && wd.availableSlots[kvp.Key] == att.data.attachmentArchetype)
                        {
                            alreadyEquipped = true;
                            break;
                        }
                    }
                }

                string btnText = alreadyEquipped ? "SWAP" : "MOUNT";
                GUIStyle btnStyle = alreadyEquipped ? _btnSwapStyle : _btnInstallStyle;
                // The row index is part of the id, so each row's button tracks hover sound
                // separately.
                if (DrawBtn(new Rect(installBtnX, installBtnY, btnW, btnH), btnText, btnStyle, $"btn_inst_{i}"))
                {
                    TryInstallModule(att);
                }

                float tx = iRect.x + 78f;
                float tw = installBtnX - tx - 6f;

                GUIStyle attNameLbl = new GUIStyle(_textLightStyle);
                attNameLbl.fontSize = 12;
                attNameLbl.fontStyle = FontStyle.Bold;
                attNameLbl.clipping = TextClipping.Clip;
                GUI.Label(new Rect(tx, iRect.y + 8f, tw, 20f), att.data.itemName.ToUpper(), attNameLbl);

                GUIStyle attSlotLbl = new GUIStyle(_textDimStyle);
                attSlotLbl.fontSize = 11;
                attSlotLbl.clipping = TextClipping.Clip;
                GUI.Label(new Rect(tx, iRect.y + 30f, tw, 16f), $"HARDPOINT: <color=#FFD700>{att.data.attachmentArchetype.ToString().ToUpper()}</color>", attSlotLbl);

                // A short summary of bonuses: a vertical recoil or spread modifier below 0.99
                // counts as an improvement, and zoom is shown only above 1x.
                string modsDesc = "";
                if (att.data.damageBonus > 0) modsDesc += $"+{att.data.damageBonus:F0} DMG ";
                if (att.data.verticalRecoilModifier < 0.99f) modsDesc += $"-REC ";
                if (att.data.spreadModifier < 0.99f) modsDesc += $"+ACC ";
                if (att.data.adsZoomMultiplier > 1.0f) modsDesc += $"{att.data.adsZoomMultiplier:F1}x ";
                if (att.data.isFlashlight) modsDesc += $"LIGHT ";

                GUIStyle attStatLbl = new GUIStyle(_textDimStyle);
                attStatLbl.fontSize = 11;
                attStatLbl.richText = true;
                attStatLbl.clipping = TextClipping.Clip;
                GUI.Label(new Rect(tx, iRect.y + 50f, tw, 32f), $"<color=#5CD65C>{modsDesc}</color>", attStatLbl);
            }
            GUI.EndScrollView();
            // Clears the preview once no row is hovered, so the stats and preview return to the
            // installed build.
            if (!foundHover) _previewAttachment = null;
        }
        else
        {
            Rect emptyRect = new Rect(x + 16f, scrollY + 10f, w - 32f, scrollH - 20f);
            DrawBorderedBox(emptyRect, new Color(0.18f, 0.28f, 0.18f, 0.60f), new Color(0.02f, 0.03f, 0.02f, 0.80f), 1f);

            GUILayout.BeginArea(new Rect(emptyRect.x + 14f, emptyRect.y + 16f, emptyRect.width - 28f, emptyRect.height - 32f));
            GUILayout.BeginVertical();
            GUILayout.Label("// SCANNING RUCK STORAGE", _titleGoldStyle);
            GUILayout.Space(6f);
            GUILayout.Label("NO COMPATIBLE ATTACHMENTS DETECTED", _headerKhakiStyle);
            GUILayout.Space(14f);
            GUILayout.Label("ACQUIRE MODULAR WEAPON UPGRADES VIA:", _textLightStyle);
            GUILayout.Label("• Tactical Supply Drops\n• Military Weapon Containers\n• In-Field Supply Shop [ $ ]", _textDimStyle);
            GUILayout.Space(18f);
            GUILayout.Label("RECEIVER HARDPOINT MATRIX:", _textLightStyle);
            if (wd.availableSlots != null)
            {
                foreach (var arch in wd.availableSlots)
                {
                    GUILayout.Label($"✓ {arch.ToString().ToUpper()} RAIL / THREAD", _statLabelStyle);
                }
            }
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }
    }

    /// <summary>
    /// Draws one-unit lines every step starting at the area's edges. A 628-wide bay with a step of
    /// 40 gets vertical lines at offsets 0 through 600, sixteen in all.
    /// </summary>
    private void DrawBlueprintGrid(Rect area, float step, Color gridCol)
    {
        Color oldColor = GUI.color;
        GUI.color = gridCol;

        for (float curX = area.x; curX < area.x + area.width; curX += step)
        {
            GUI.DrawTexture(new Rect(curX, area.y, 1f, area.height), Texture2D.whiteTexture);
        }
        for (float curY = area.y; curY < area.y + area.height; curY += step)
        {
            GUI.DrawTexture(new Rect(area.x, curY, area.width, 1f), Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    /// <summary>
    /// Puts the module into the first slot whose archetype matches, searching slots in index order.
    /// If that slot is filled, the old part goes into backpackItems at the module's grid
    /// coordinates. The module is then removed from the backpack by reference or, failing that, by
    /// matching data. Only the first matching slot is used, even when the weapon has several of
    /// that archetype.
    /// </summary>
    private void TryInstallModule(InventoryItem module)
    {
        if (module == null || module.data == null || TargetWeapon == null) return;
        WeaponData wd = TargetWeapon.data as WeaponData;
        if (wd == null || wd.availableSlots == null) return;

        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            if (wd.availableSlots[i] == module.data.attachmentArchetype)
            {
                if (TargetWeapon.attachments.ContainsKey(i))
                {
                    InventoryItem old = TargetWeapon.attachments[i];
                    // The swapped-out part takes the new module's grid cell, which that module
                    // vacates when it is removed below.
                    old.gridX = module.gridX; old.gridY = module.gridY;
                    _inv.backpackItems.Add(old);
                    TargetWeapon.attachments.Remove(i);
                }
                TargetWeapon.attachments[i] = module;
                // Removal by reference is tried first; if the list holds a different object with
                // the same data, the first such entry is removed instead.
                if (_inv != null && _inv.backpackItems != null && !_inv.backpackItems.Remove(module))
                {
                    int idx = _inv.backpackItems.FindIndex(b => b != null && b.data == module.data);
                    if (idx >= 0) _inv.backpackItems.RemoveAt(idx);
                }
                // Clears the hover preview so the stats do not apply the module a second time as a
                // trial while it is now installed.
                if (_previewAttachment == module) _previewAttachment = null;
                WeaponModelPreviewGenerator.ForceRefresh();
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Attach);
                return;
            }
        }
    }

    /// <summary>
    /// Takes the attachment in slot idx back into the inventory. The slot is cleared only after
    /// TryAddExistingItem succeeds, so a full inventory leaves the part mounted and shows a notice.
    /// </summary>
    private void DetachModule(int idx)
    {
        if (TargetWeapon.attachments.TryGetValue(idx, out InventoryItem m))
        {
            if (_inv.TryAddExistingItem(m))
            {
                TargetWeapon.attachments.Remove(idx);
                WeaponModelPreviewGenerator.ForceRefresh();
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Detach);
            }
            else
            {
                _inv.Notify("NO SPACE IN INVENTORY!");
            }
        }
    }

    // Helper static method to safely apply modifiers without duplicating code
    internal static void ApplyAttachModifiers(InventoryItem att, ref float d, ref float vr, ref float hr, ref float s, ref float ads, ref float fr, ref float z)
    {
        if (att == null || att.data == null) return;

        d += att.data.damageBonus;
        vr *= att.data.verticalRecoilModifier;
        hr *= att.data.horizontalRecoilModifier;
        s *= att.data.spreadModifier;
        ads *= att.data.adsSpeedModifier;
        fr *= att.data.fireRateModifier;

        // Zoom multiplies only when above 1, so non-optic parts with a zoom of 0 or 1 cannot
        // shrink the zoom; a 4x sight on base 1.0 gives 4.0.
        if (att.data.adsZoomMultiplier > 1.0f)
        {
            z *= att.data.adsZoomMultiplier;
        }
    }
}
