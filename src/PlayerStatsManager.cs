/*
 * Keeps one shared set of player statistics, updates it through static Record methods that write
 * the whole set as JSON to a file under the user's Documents folder on every change, and draws a
 * four-tab IMGUI modal that reads the same data. Awake keeps the first instance alive across
 * scenes and loads the file; any later instance destroys its own GameObject. Because Data is
 * static, Record calls work without an instance, but drawing needs one, since styles, cached
 * textures, scroll positions and hover state live on it. DrawStatsModal is meant to be called from
 * OnGUI each frame. It builds styles on first use, then draws the frame, the tabs and the one tab
 * selected by _currentCategoryTab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PlayerStatsManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake that runs and null until then; drawing goes through this instance.
    /// </summary>
    public static PlayerStatsManager Instance;
    /// <summary>
    /// Read by every tab and changed by every Record method. LoadStats can replace the reference,
    /// so holding a copy across a load would point at stale data.
    /// </summary>
    public static PlayerStatsData Data = new PlayerStatsData();
    /// <summary>
    /// Only the close button clears this here; opening the modal and checking the flag happen
    /// outside this class.
    /// </summary>
    public static bool IsOpen = false;

    /// <summary>
    /// Selects the tab drawn by DrawStatsModal; only 0 to 3 draw content, so any other value leaves
    /// the tab area empty.
    /// </summary>
    private int _currentCategoryTab = 0;
    /// <summary>
    /// Both scroll positions are shared by every tab; SetTabButton zeroes them on a tab change so a
    /// new tab does not open partway down its list.
    /// </summary>
    private Vector2 _rightListScrollPos = Vector2.zero;
    private Vector2 _leftListScrollPos = Vector2.zero;
    /// <summary>
    /// Keyed by colour, so repeated MakeTex calls with the same colour, including the ones made
    /// every frame by the bar fill and the dim background, reuse one texture.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
    /// <summary>
    /// Id of the control the pointer was last over, or empty for none, so the hover sound plays
    /// once when the pointer enters a control and not on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    private static string CustomFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GANFE - HIGHWAY");
    private static string SavePath => Path.Combine(CustomFolder, "player_statistics.json");

    // Cached styles
    private GUIStyle _cardStyle;
    private GUIStyle _cardHeaderStyle;
    private GUIStyle _headerTitleStyle;
    private GUIStyle _headerSubStyle;
    private GUIStyle _rowStyle;
    private GUIStyle _statLabelStyle;
    private GUIStyle _statValueStyle;
    private GUIStyle _valueBadgeStyle;
    private GUIStyle _tabActive;
    private GUIStyle _tabInactive;
    private GUIStyle _closeBtnStyle;
    /// <summary>
    /// InitStyles also rebuilds when the card style's background compares null, which is how a
    /// destroyed Unity texture behaves.
    /// </summary>
    private bool _stylesInit = false;

    /// <summary>
    /// Unscaled time of the last hover sound, used by the 0.08 s throttle in PlayHoverSound.
    /// </summary>
    private float _lastHoverSoundTime = 0f;
    /// <summary>
    /// Found or added in InitStyles, so it stays null until the modal is drawn for the first time.
    /// </summary>
    private AudioSource _audioSource;

    private void Awake()
    {
        // Only the first instance survives; it is the only one that loads, so a duplicate never
        // rereads the file over Data.
        if (Instance == null)
        {
            Instance = this;
            // Keeps the manager, and the instance used for drawing, alive through scene loads.
            DontDestroyOnLoad(gameObject);
            LoadStats();
        }
        else
        {
            // Destroys the whole GameObject, not just this component, so anything else attached to
            // a duplicate goes with it.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Creates the folder if needed, then parses the existing file, or, when none exists, starts
    /// from a fresh PlayerStatsData and writes it at once so the file exists on the next launch.
    /// </summary>
    public static void LoadStats()
    {
        try
        {
            if (!Directory.Exists(CustomFolder))
            {
                Directory.CreateDirectory(CustomFolder);
            }

            if (File.Exists(SavePath))
            {
                string json = File.ReadAllText(SavePath);
                Data = JsonUtility.FromJson<PlayerStatsData>(json);
                // Turns a parse that yields no object into fresh defaults, so later code can
                // assume Data is never null after a load.
                if (Data == null) Data = new PlayerStatsData();
            }
            else
            {
                Data = new PlayerStatsData();
                SaveStats();
            }
        }
        catch (Exception e)
        {
            // On a read or parse failure Data keeps whatever it held before, and the file is not
            // written here; an existing file is first copied aside so later saves cannot erase its
            // contents.
            Debug.LogError("[STATS] Error loading statistics: " + e.Message);
            try
            {
                // The backup name ends with the local time to the second; overwrite is true, so
                // two failed loads in the same second share one backup file.
                if (File.Exists(SavePath))
                    File.Copy(SavePath, SavePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", true);
            }
            catch (Exception copyError)
            {
                Debug.LogError("[STATS] Error copying unreadable statistics: " + copyError.Message);
            }
            // Covers a failure when Data was already null, keeping the non-null guarantee that
            // every Record method relies on.
            if (Data == null) Data = new PlayerStatsData();
        }
    }

    /// <summary>
    /// Replaces the whole file with pretty-printed JSON on each call. Errors are logged and
    /// swallowed, so callers never see an exception and the in-memory values keep their new totals
    /// even when the write fails.
    /// </summary>
    public static void SaveStats()
    {
        try
        {
            if (!Directory.Exists(CustomFolder))
            {
                Directory.CreateDirectory(CustomFolder);
            }
            string json = JsonUtility.ToJson(Data, true);
            File.WriteAllText(SavePath, json);
        }
        catch (Exception e)
        {
            Debug.LogError("[STATS] Error saving statistics: " + e.Message);
        }
    }

    /// <summary>
    /// A null or empty weapon name counts nothing, not even the overall total. Each counted shot
    /// rewrites the file, so the write cost scales with the fire rate.
    /// </summary>
    public static void RecordShot(string weaponName)
    {
        if (string.IsNullOrEmpty(weaponName)) return;
        Data.totalBulletsFired++;
        PlayerStatsData.Increment(Data.weaponShots, weaponName, 1);
        SaveStats();
    }

    /// <summary>
    /// The kill total always rises, but each breakdown only rises when its name is non-empty, so
    /// tier, biome and weapon counts can sum to less than totalEnemiesKilled and the tab
    /// percentages need not reach 100.
    /// </summary>
    public static void RecordKill(string tierName, string biomeName, string weaponName = "")
    {
        Data.totalEnemiesKilled++;
        if (!string.IsNullOrEmpty(tierName)) PlayerStatsData.Increment(Data.tierKills, tierName, 1);
        if (!string.IsNullOrEmpty(biomeName)) PlayerStatsData.Increment(Data.biomeKills, biomeName, 1);
        if (!string.IsNullOrEmpty(weaponName)) PlayerStatsData.Increment(Data.weaponKills, weaponName, 1);
        SaveStats();
    }

    public static void RecordDistance(float meters)
    {
        // Zero and negative distances are ignored; every positive call rewrites the file, so many
        // tiny calls mean many writes.
        if (meters <= 0) return;
        Data.totalDistanceMeters += meters;
        SaveStats();
    }

    public static void RecordDeath()
    {
        Data.totalDeaths++;
        SaveStats();
    }

    public static void RecordDown()
    {
        Data.totalDowns++;
        SaveStats();
    }

    public static void RecordCivilianRescued()
    {
        Data.totalCiviliansRescued++;
        SaveStats();
    }

    /// <summary>
    /// The deployment total rises even without an operator name, so the per-operator percentages on
    /// the Survival tab can sum to less than 100.
    /// </summary>
    public static void RecordDeployment(string operatorName)
    {
        Data.totalDeployments++;
        if (!string.IsNullOrEmpty(operatorName))
        {
            PlayerStatsData.Increment(Data.operatorDeployments, operatorName, 1);
        }
        SaveStats();
    }

    public static void RecordPurchase(string itemName, int quantity, int totalCost)
    {
        // Only quantity is checked; totalCost is added as given, zero or negative included.
        // Example: RecordPurchase("Medkit", 3, 150) adds 3 to the item total, 150 to money spent
        // and 3 to that item's count.
        if (string.IsNullOrEmpty(itemName) || quantity <= 0) return;
        Data.totalItemsPurchased += quantity;
        Data.totalMoneySpentOnShop += totalCost;
        PlayerStatsData.Increment(Data.itemsBought, itemName, quantity);
        SaveStats();
    }

    private void InitStyles()
    {
        // Returns early once built, and rebuilds everything only when the card background texture
        // is gone. It reads GUI.skin, so it must run inside OnGUI.
        if (_stylesInit && _cardStyle != null && _cardStyle.normal.background != null) return;

        Color primaryAmber = new Color(0.96f, 0.78f, 0.22f, 1f); // Tactical Yellow #F5C738
        Color textSlateMuted = new Color(0.88f, 0.85f, 0.75f, 1f); // Tactical Sand
        Color panelBg = new Color(0.09f, 0.12f, 0.1f, 0.96f);
        Color cardBg = new Color(0.12f, 0.16f, 0.13f, 0.9f);
        Color textWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color textMuted = new Color(0.68f, 0.76f, 0.7f, 1f);

        // Each background is a 2×2 solid-colour texture from MakeTex, which the GUI stretches into
        // a flat panel of that colour.
        _cardStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, panelBg) },
            padding = new RectOffset(14, 14, 12, 12)
        };

        _cardHeaderStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.15f, 0.2f, 0.16f, 0.98f)), textColor = primaryAmber },
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 10, 6, 6)
        };

        _rowStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, cardBg) },
            padding = new RectOffset(10, 10, 6, 6),
            margin = new RectOffset(0, 0, 2, 2)
        };

        _headerTitleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = primaryAmber }
        };

        _headerSubStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = textMuted }
        };

        _statLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            wordWrap = false,
            normal = { textColor = textSlateMuted }
        };

        _statValueStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
            clipping = TextClipping.Clip,
            wordWrap = false,
            normal = { textColor = textWhite }
        };

        _valueBadgeStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.18f, 0.25f, 0.18f, 0.95f)), textColor = primaryAmber },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(6, 6, 2, 2)
        };

        // The active tab is amber with black text and turns white on hover; the inactive style
        // below has its own hover and pressed colours.
        _tabActive = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, primaryAmber), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black },
            border = new RectOffset(0,0,0,0),
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _tabInactive = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f)), textColor = textSlateMuted },
            hover = { background = MakeTex(2, 2, new Color(0.24f, 0.34f, 0.26f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1f)), textColor = primaryAmber },
            border = new RectOffset(0,0,0,0),
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _closeBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.18f, 0.18f, 0.95f)), textColor = Color.white },
            hover = { background = MakeTex(2, 2, new Color(1f, 0.3f, 0.3f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.65f, 0.12f, 0.12f, 1f)), textColor = Color.white },
            border = new RectOffset(0, 0, 0, 0),
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Reuses an AudioSource already on the object or adds one; spatialBlend 0 makes an added
        // source fully 2D, so position does not change its loudness.
        if (_audioSource == null)
        {
            _audioSource = gameObject.GetComponent<AudioSource>();
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
                _audioSource.spatialBlend = 0f;
            }
        }

        _stylesInit = true;
    }

    private void PlayHoverSound()
    {
        // Time.unscaledTime keeps the 0.08 s throttle working when Time.timeScale is zero, as in a
        // paused menu.
        if (Time.unscaledTime - _lastHoverSoundTime < 0.08f) return;
        _lastHoverSoundTime = Time.unscaledTime;

        // The menu's hover sound is used whenever a NetworkMenu instance exists; the local
        // AudioSource branch runs only without one.
        if (NetworkMenu.Instance != null)
        {
            NetworkMenu.Instance.PlayMenuHover(1.0f);
        }
        else if (_audioSource != null)
        {
            float volume = EconomyManager.Profile != null ? EconomyManager.Profile.uiHoverVol : 0.6f;
            _audioSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
        }
    }

    /// <summary>
    /// No throttle here, so every click that reaches this method goes to the menu click sound when
    /// NetworkMenu exists.
    /// </summary>
    private void PlayClickSound()
    {
        if (NetworkMenu.Instance != null)
        {
            NetworkMenu.Instance.PlayMenuClick();
        }
        else if (_audioSource != null)
        {
            float volume = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f;
            _audioSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
        }
    }

    /// <summary>
    /// Must run right after the button it wraps, because CheckHoverAndClick uses GetLastRect for
    /// that button's position.
    /// </summary>
    private bool DrawStatsBtn(string label, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(label, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    /// <summary>
    /// Hover runs only during Repaint, when layout rects are final. Entering a control whose id
    /// differs from the stored one plays the hover sound; leaving clears the id only if it is still
    /// this control's. A click plays the click sound and stores the id, so no entry sound follows
    /// it.
    /// </summary>
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        // With the GUI disabled, no sound plays and the hover id is left as it was.
        if (!GUI.enabled) return;

        if (Event.current.type == EventType.Repaint)
        {
            // Controls placed with an absolute Rect pass it in, because GetLastRect only knows
            // layout controls.
            Rect rect = explicitRect ?? GUILayoutUtility.GetLastRect();
            bool isHovering = rect.Contains(Event.current.mousePosition);
            if (isHovering && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                PlayHoverSound();
            }
            else if (!isHovering && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        if (clicked)
        {
            PlayClickSound();
            _hoveredBtnId = id;
        }
    }

    /// <summary>
    /// Draws a full-screen dim, a bordered panel, the close button, the header, the tab row and the
    /// selected tab, all centred in a vw by vh space.
    /// </summary>
    public void DrawStatsModal(float vw, float vh)
    {
        InitStyles();

        // Background dim
        GUI.Box(new Rect(0, 0, vw, vh), "", new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.03f, 0.04f, 0.03f, 0.92f)) } });

        // The panel is capped at 1200×760 and otherwise keeps a 30 px margin on each side. At
        // 1920×1080 it is 1200×760 at (360, 160); at 1000×700 it is 940×640 at (30, 30).
        float modalW = Mathf.Min(1200f, vw - 60f);
        float modalH = Mathf.Min(760f, vh - 60f);
        float x = (vw - modalW) * 0.5f;
        float y = (vh - modalH) * 0.5f;

        Rect modalRect = new Rect(x, y, modalW, modalH);
        DrawBorderedBox(modalRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        // Close Button
        Rect closeRect = new Rect(modalRect.x + modalRect.width - 44, modalRect.y + 12, 32, 32);
        // Placed 44 px in from the panel's right edge and 12 px down; it is drawn outside the
        // layout area, so its Rect is passed to the hover check.
        bool closeClicked = GUI.Button(closeRect, "X", _closeBtnStyle);
        CheckHoverAndClick("btn_stats_modal_close", closeClicked, closeRect);
        if (closeClicked)
        {
            // The rest of this frame still draws; callers see the closed state on their next check
            // of IsOpen.
            IsOpen = false;
        }

        // Inner Content
        float pad = 22f;
        // With a 1200 px panel, contentW is 1200 − 44 = 1156.
        float contentW = modalRect.width - (pad * 2);
        GUILayout.BeginArea(new Rect(modalRect.x + pad, modalRect.y + 16, contentW, modalRect.height - 28));
        GUILayout.BeginVertical();

        // Header Row
        GUILayout.BeginVertical(GUILayout.Height(44));
        GUILayout.Label("OPERATIVE DOSSIER // COMBAT TELEMETRY & SERVICE RECORDS", _headerTitleStyle);
        GUILayout.Label("MIL-TEC OS SECURE LOGISTICS // PERSISTENT STATISTICS MATRIX", _headerSubStyle);
        GUILayout.EndVertical();
        GUILayout.Space(8);

        // Tabs Row
        GUILayout.BeginHorizontal();
        // The three 6 px gaps take 18 px, so with contentW 1156 each tab is (1156 − 18) × 0.25 =
        // 284.5 px and the four fill the row.
        float tabW = (contentW - 18) * 0.25f; // 4 tabs with gaps
        SetTabButton("1. BALLISTICS & FIREARMS", 0, tabW);
        GUILayout.Space(6);
        SetTabButton("2. THREAT ELIMINATIONS", 1, tabW);
        GUILayout.Space(6);
        SetTabButton("3. SURVIVAL & SQUAD", 2, tabW);
        GUILayout.Space(6);
        SetTabButton("4. PROCUREMENT LOG", 3, tabW);
        GUILayout.EndHorizontal();
        GUILayout.Space(12);

        // The tab content
        float contentH = modalH - 145;
        // contentH is modalH less 145 px for the header, tab row and spacing; a 760 px panel
        // leaves 615 px for the tab.
        float tabAreaW = contentW;

        if (_currentCategoryTab == 0)
        {
            DrawCombatStatsTab(tabAreaW, contentH);
        }
        else if (_currentCategoryTab == 1)
        {
            DrawEliminationStatsTab(tabAreaW, contentH);
        }
        else if (_currentCategoryTab == 2)
        {
            DrawSurvivalStatsTab(tabAreaW, contentH);
        }
        else if (_currentCategoryTab == 3)
        {
            DrawLogisticsStatsTab(tabAreaW, contentH);
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    private void SetTabButton(string label, int tabIndex, float width)
    {
        string id = "stats_tab_" + tabIndex;
        // Switching happens only when the clicked tab differs from the active one, so clicking the
        // current tab keeps its scroll positions.
        if (DrawStatsBtn(label, _currentCategoryTab == tabIndex ? _tabActive : _tabInactive, id, GUILayout.Width(width), GUILayout.Height(38)) && _currentCategoryTab != tabIndex)
        {
            _currentCategoryTab = tabIndex;
            _rightListScrollPos = Vector2.zero;
            _leftListScrollPos = Vector2.zero;
        }
    }

    // TAB 1: Ballistics
    private void DrawCombatStatsTab(float totalW, float totalH)
    {
        // Two equal columns with a 16 px gap: with totalW 1156 each column is (1156 − 16) × 0.5 =
        // 570 px.
        float col = (totalW - 16) * 0.5f;

        // Compute highest firing stats
        string topWeapon = PlayerStatsData.GetTopKey(Data.weaponShots, "N/A");
        // Rounds per kill, 0 when there are no kills, and then shown as N/A; 450 shots and 30
        // kills give 15.0.
        float shotsPerKill = Data.totalEnemiesKilled > 0 ? (float)Data.totalBulletsFired / Data.totalEnemiesKilled : 0f;

        GUILayout.BeginHorizontal(GUILayout.Height(totalH));
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("BALLISTIC PERFORMANCE TELEMETRY");
        GUILayout.Space(8);

        DrawTableRow("TOTAL ROUNDS DISCHARGED", string.Format("{0:N0} RNDS", Data.totalBulletsFired), new Color(0.96f, 0.78f, 0.22f, 1f));
        DrawTableRow("PRIMARY SERVICE WEAPON", topWeapon.ToUpper(), new Color(0.35f, 0.85f, 0.35f, 1f));
        DrawTableRow("AMMO PER ELIMINATION (RPK)", shotsPerKill > 0 ? string.Format("{0:F1} RNDS/KILL", shotsPerKill) : "N/A", new Color(0.88f, 0.85f, 0.75f, 1f));
        DrawTableRow("TOTAL UNIQUE WEAPONS USED", string.Format("{0}", Data.weaponShots.Count), Color.white);

        GUILayout.FlexibleSpace();
        GUILayout.Label("• Telemetry is synchronized from local combat instances.", _headerSubStyle);
        GUILayout.EndVertical();
        GUILayout.Space(16);

        // Right column: Weapons Breakdown
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("FIREARM DISCHARGE BREAKDOWN");
        GUILayout.Space(8);

        if (Data.weaponShots.Count == 0)
        {
            GUILayout.Label("• No weapon discharge telemetry recorded yet.", _statLabelStyle);
        }
        else
        {
            // Width col − 28 takes off the card's 14 px padding on each side; height totalH − 65
            // leaves room for the card header and spacing.
            _rightListScrollPos = GUILayout.BeginScrollView(_rightListScrollPos, false, false, GUILayout.Width(col - 28), GUILayout.Height(totalH - 65));

            // Copy to list to sort descending
            List<StatEntry> sorted = new List<StatEntry>(Data.weaponShots);
            // Sorting a new list each frame keeps the stored order in Data unchanged; List.Sort is
            // not stable, so entries with equal counts may swap places.
            sorted.Sort((a, b) => b.value.CompareTo(a.value));

            foreach (var entry in sorted)
            {
                // Each weapon's share of all recorded shots: 120 of 480 rounds gives 25%.
                float pct = Data.totalBulletsFired > 0 ? ((float)entry.value / Data.totalBulletsFired) * 100f : 0f;
                DrawProgressTableRow(entry.key.ToUpper(), string.Format("{0:N0} rnds", entry.value), pct);
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    // TAB 2: Eliminations
    private void DrawEliminationStatsTab(float totalW, float totalH)
    {
        float col = (totalW - 16) * 0.5f;

        GUILayout.BeginHorizontal(GUILayout.Height(totalH));

        // Left column: Kills by Tier
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("THREAT NEUTRALIZATION SUMMARY");
        GUILayout.Space(8);

        DrawTableRow("TOTAL HOSTILES ELIMINATED", string.Format("{0:N0}", Data.totalEnemiesKilled), new Color(0.96f, 0.78f, 0.22f, 1f));
        DrawTableRow("CIVILIANS EXTRACTED & SAVED", string.Format("{0:N0}", Data.totalCiviliansRescued), new Color(0.35f, 0.85f, 0.35f, 1f));

        GUILayout.Space(10);
        GUILayout.Label("CONFIRMED NEUTRALIZATIONS BY TIER:", _cardHeaderStyle);
        GUILayout.Space(6);

        if (Data.tierKills.Count == 0)
        {
            GUILayout.Label("• No threat elimination records available.", _statLabelStyle);
        }
        else
        {
            // This list reserves 180 px, more than the right column, because two summary rows and
            // the tier label sit above it.
            _leftListScrollPos = GUILayout.BeginScrollView(_leftListScrollPos, false, false, GUILayout.Width(col - 28), GUILayout.Height(totalH - 180));

            List<StatEntry> sorted = new List<StatEntry>(Data.tierKills);
            sorted.Sort((a, b) => b.value.CompareTo(a.value));

            foreach (var entry in sorted)
            {
                float pct = Data.totalEnemiesKilled > 0 ? ((float)entry.value / Data.totalEnemiesKilled) * 100f : 0f;
                // Known tier keys are replaced first; after that, any "Tier" left gets a space and
                // the result is upper-cased. "Tier1_Scavenger" becomes "TIER 1 (SCAVENGER)", which
                // the last Replace does not touch because the match is case-sensitive, and
                // "Tier4_Boss" becomes "TIER 4_BOSS".
                string friendlyName = entry.key.Replace("Tier1_Scavenger", "TIER 1 (SCAVENGER)")
                                               .Replace("Tier2_Mercenary", "TIER 2 (MERCENARY)")
                                               .Replace("Tier3_Elite", "TIER 3 (ELITE)")
                                               .Replace("Tier", "TIER ").ToUpper();
                DrawProgressTableRow(friendlyName, string.Format("{0:N0}", entry.value), pct);
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();
        GUILayout.Space(16);

        // Right column: Kills by Biome Sector
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("SECTOR & BIOME ENGAGEMENT MATRIX");
        GUILayout.Space(8);

        if (Data.biomeKills.Count == 0)
        {
            GUILayout.Label("• No sector engagement records recorded.", _statLabelStyle);
        }
        else
        {
            // Shares _rightListScrollPos with the right lists of the other tabs; the reset in
            // SetTabButton keeps one tab's offset from carrying over.
            _rightListScrollPos = GUILayout.BeginScrollView(_rightListScrollPos, false, false, GUILayout.Width(col - 28), GUILayout.Height(totalH - 65));

            List<StatEntry> sorted = new List<StatEntry>(Data.biomeKills);
            sorted.Sort((a, b) => b.value.CompareTo(a.value));

            foreach (var entry in sorted)
            {
                float pct = Data.totalEnemiesKilled > 0 ? ((float)entry.value / Data.totalEnemiesKilled) * 100f : 0f;
                DrawProgressTableRow("SECTOR: " + entry.key.ToUpper(), string.Format("{0:N0} kills", entry.value), pct);
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    // TAB 3: Survival
    private void DrawSurvivalStatsTab(float totalW, float totalH)
    {
        float col = (totalW - 16) * 0.5f;
        // Falls back to "OPERATIVE" when no operator has been recorded.
        string topSquadOp = PlayerStatsData.GetTopKey(Data.operatorDeployments, "OPERATIVE");
        // 1000 m and over shows both units, so 2500 gives "2.50 KM (2,500 M)"; below that, 750
        // gives "750 METERS".
        string kmFormatted = Data.totalDistanceMeters >= 1000f ? string.Format("{0:F2} KM ({1:N0} M)", Data.totalDistanceMeters / 1000f, Data.totalDistanceMeters) : string.Format("{0:N0} METERS", Data.totalDistanceMeters);

        // With no deaths the ratio is the raw kill count: 12 kills and 0 deaths show 12.00, and 12
        // kills and 4 deaths show 3.00.
        float kd = Data.totalDeaths > 0 ? (float)Data.totalEnemiesKilled / Data.totalDeaths : (Data.totalEnemiesKilled);

        GUILayout.BeginHorizontal(GUILayout.Height(totalH));

        // Left column: Statistics
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("SURVIVAL & SQUAD RECORD");
        GUILayout.Space(8);

        DrawTableRow("TOTAL DISTANCE COVERED", kmFormatted, new Color(0.96f, 0.78f, 0.22f, 1f));
        DrawTableRow("TOTAL COMBAT DEPLOYMENTS", string.Format("{0:N0}", Data.totalDeployments), Color.white);
        DrawTableRow("FATALITIES (KIA / DEATHS)", string.Format("{0:N0}", Data.totalDeaths), new Color(1f, 0.45f, 0.45f, 1f));
        DrawTableRow("DOWNED IN ACTION (WIA)", string.Format("{0:N0}", Data.totalDowns), new Color(1f, 0.65f, 0.35f, 1f));
        DrawTableRow("KILL / DEATH RATIO (K/D)", string.Format("{0:F2}", kd), new Color(0.35f, 0.85f, 0.35f, 1f));
        DrawTableRow("PRIMARY OPERATIVE", topSquadOp.ToUpper(), new Color(0.96f, 0.78f, 0.22f, 1f));

        GUILayout.EndVertical();
        GUILayout.Space(16);

        // Right column: Deployment History log
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("OPERATIVE DEPLOYMENT FREQUENCY");
        GUILayout.Space(8);

        if (Data.operatorDeployments.Count == 0)
        {
            GUILayout.Label("• No operative deployment logs yet.", _statLabelStyle);
        }
        else
        {
            _rightListScrollPos = GUILayout.BeginScrollView(_rightListScrollPos, false, false, GUILayout.Width(col - 28), GUILayout.Height(totalH - 65));

            List<StatEntry> sorted = new List<StatEntry>(Data.operatorDeployments);
            sorted.Sort((a, b) => b.value.CompareTo(a.value));

            foreach (var entry in sorted)
            {
                // Each operator's share of all deployments, including deployments recorded without
                // a name.
                float pct = Data.totalDeployments > 0 ? ((float)entry.value / Data.totalDeployments) * 100f : 0f;
                DrawProgressTableRow(entry.key.ToUpper(), string.Format("{0:N0} drops", entry.value), pct);
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    // TAB 4: Purchases / Logistics
    private void DrawLogisticsStatsTab(float totalW, float totalH)
    {
        float col = (totalW - 16) * 0.5f;
        string favoriteItem = PlayerStatsData.GetTopKey(Data.itemsBought, "N/A");

        GUILayout.BeginHorizontal(GUILayout.Height(totalH));

        // Left column: Global Requisition Summary
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("REQUISITION & SUPPLY SUMMARY");
        GUILayout.Space(8);

        DrawTableRow("TOTAL ITEMS PURCHASED", string.Format("{0:N0} UNITS", Data.totalItemsPurchased), new Color(0.96f, 0.78f, 0.22f, 1f));
        DrawTableRow("TOTAL REQUISITION EXPENDITURE", string.Format("${0:N0}", Data.totalMoneySpentOnShop), new Color(0.35f, 0.85f, 0.35f, 1f));
        DrawTableRow("MOST REQUISITIONED ASSET", favoriteItem.ToUpper(), new Color(0.88f, 0.85f, 0.75f, 1f));
        DrawTableRow("UNIQUE CATALOG ASSETS BOUGHT", string.Format("{0}", Data.itemsBought.Count), Color.white);

        GUILayout.EndVertical();
        GUILayout.Space(16);

        // Right column: Itemized Bill & Purchases
        GUILayout.BeginVertical(_cardStyle, GUILayout.Width(col), GUILayout.Height(totalH));
        DrawCardHeader("ITEMIZED PROCUREMENT LOG");
        GUILayout.Space(8);

        if (Data.itemsBought.Count == 0)
        {
            GUILayout.Label("• No procurement transactions logged.", _statLabelStyle);
        }
        else
        {
            _rightListScrollPos = GUILayout.BeginScrollView(_rightListScrollPos, false, false, GUILayout.Width(col - 28), GUILayout.Height(totalH - 65));

            List<StatEntry> sorted = new List<StatEntry>(Data.itemsBought);
            sorted.Sort((a, b) => b.value.CompareTo(a.value));

            foreach (var entry in sorted)
            {
                // Purchases use plain rows with no bar or percentage, still sorted by count.
                DrawTableRow("• " + entry.key.ToUpper(), string.Format("x{0:N0}", entry.value), new Color(0.96f, 0.78f, 0.22f, 1f));
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    private void DrawCardHeader(string title)
    {
        GUILayout.Box(">> " + title, _cardHeaderStyle, GUILayout.Height(28));
    }

    /// <summary>
    /// The label takes the remaining width and clips; the value is fixed at 180 px. A new GUIStyle
    /// is made on each call only to give the value its colour.
    /// </summary>
    private void DrawTableRow(string label, string value, Color valColor)
    {
        GUILayout.BeginHorizontal(_rowStyle, GUILayout.Height(32));
        GUILayout.Label(label, _statLabelStyle, GUILayout.Height(20), GUILayout.ExpandWidth(true));

        GUIStyle dynVal = new GUIStyle(_statValueStyle);
        dynVal.normal.textColor = valColor;
        GUILayout.Label(value, dynVal, GUILayout.Width(180), GUILayout.Height(20));
        GUILayout.EndHorizontal();
        GUILayout.Space(2);
    }

    private void DrawProgressTableRow(string label, string value, float percentage)
    {
        // One row reads left to right: label, a 100 px bar, the rounded percentage, then the
        // value.
        GUILayout.BeginHorizontal(_rowStyle, GUILayout.Height(34));

        // 1. Label on left
        GUILayout.Label(label, _statLabelStyle, GUILayout.Height(20), GUILayout.ExpandWidth(true));
        GUILayout.Space(8);

        // 2. Draw tiny graphical bar progress track
        Rect barRect = GUILayoutUtility.GetRect(100f, 12f, GUILayout.Width(100), GUILayout.Height(12));
        // Moves the 12 px bar down 4 px so it sits centred against the 20 px labels.
        barRect.y += 4f; // Center vertically
        DrawBorderedBox(barRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.06f, 0.08f, 0.07f, 0.95f), 1f);

        // Fill bar
        if (percentage > 0.01f)
        {
            // The inner track is width − 2, so a 100 px bar fills 98 × 0.25 = 24.5 px at 25%;
            // Clamp01 keeps a value over 100% inside the track.
            float fillW = (barRect.width - 2) * Mathf.Clamp01(percentage / 100f);
            GUI.DrawTexture(new Rect(barRect.x + 1, barRect.y + 1, fillW, barRect.height - 2), MakeTex(2, 2, new Color(0.96f, 0.78f, 0.22f, 0.9f)));
        }

        GUILayout.Space(8);

        // 3. Percentage text
        GUIStyle valStyle = new GUIStyle(_statValueStyle) { alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.88f, 0.85f, 0.75f, 1f) } };
        // F0 rounds to a whole number, so 24.6 shows as "25%".
        GUILayout.Label(string.Format("{0:F0}%", percentage), valStyle, GUILayout.Width(42), GUILayout.Height(20));
        GUILayout.Space(6);

        // 4. Absolute value on right
        GUILayout.Label(value, _statValueStyle, GUILayout.Width(110), GUILayout.Height(20));
        GUILayout.EndHorizontal();
        GUILayout.Space(2);
    }

    /// <summary>
    /// Tints Texture2D.whiteTexture through GUI.color to draw the fill, then four border strips
    /// inside the rect on top of it, and restores GUI.color so later controls are not tinted.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldColor = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);

        // Color.clear or a zero width skips the border, leaving only the fill.
        if (borderCol != Color.clear && borderWidth > 0)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    private Texture2D MakeTex(int width, int height, Color col)
    {
        // A cached texture that compares null after being destroyed is rebuilt and stored again
        // instead of being returned.
        if (_texCache.TryGetValue(col, out Texture2D cachedTex) && cachedTex != null) return cachedTex;

        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; ++i)
        {
            pix[i] = col;
        }
        Texture2D result = new Texture2D(width, height);
        result.SetPixels(pix);
        // Apply uploads the pixels set above; without it the texture would not show the new
        // colour.
        result.Apply();
        _texCache[col] = result;
        return result;
    }
}
