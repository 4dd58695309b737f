using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// One player's line of the after-action debrief. Plain fields so JsonUtility can carry it to the
/// server and back.
/// </summary>
[System.Serializable]
public class MatchPlayerReport
{
    public ulong clientId;
    public string callsign = "OPERATIVE";
    public string operativeName = "Operative";
    public int kills;
    public int bulletsFired;
    public float distanceWalked;
    public int downs;
    public int revivesAndMeds;
    public int moneySpent;
    public string favoriteWeapon = "None";

    // Squad awards, one star each; filled by the server when the squad's reports are in.
    public bool wonKills;
    public bool wonBullets;
    public bool wonDistance;
    public bool wonDowns;
    public bool wonMeds;
    public bool wonMoney;
    public int totalStarsWon;
    public bool isOverallMVP;
    public int totalBonusEarned;

    /// <summary>
    /// This player reached the minimum sector distance.
    /// </summary>
    public bool isQualified;
}

/// <summary>
/// The match's tallies for the after-action debrief (PlayerHUD.DrawMatchDebriefModal). The game
/// code feeds the static counters as things happen; this component resets them when a match
/// starts, counts the local player's downs and revives itself, and when the match is lost builds
/// the squad's reports: every peer sends its own report to the server, the server awards the
/// stars and sends the finished list back to everyone.
/// One lives in the game scene.
/// </summary>
public class MatchDebriefManager : MonoBehaviour
{
    public static MatchDebriefManager Instance { get; private set; }

    // --- Tallies of the local player for the running match ---
    public static int MatchKills;
    public static int MatchBulletsFired;
    public static float MatchDistance;
    public static int MatchDowns;
    public static int MatchRevivesAndMeds;
    public static int MatchMoneySpent;
    public static Dictionary<string, int> MatchWeaponShots = new Dictionary<string, int>();

    /// <summary>
    /// The squad's reports once the server has sent them; empty until then (the HUD then builds a
    /// local report from the tallies).
    /// </summary>
    public static List<MatchPlayerReport> SquadReports = new List<MatchPlayerReport>();
    /// <summary>
    /// The squad reached the minimum sector distance, so rewards apply.
    /// </summary>
    public static bool SquadQualified;

    [Header("Qualification & Rewards")]
    [Tooltip("Sector distance (m) the squad must reach for the debrief rewards.")]
    public float minQualifyingDistance = 200f;
    [Tooltip("Money paid per award star.")]
    public int starBonus = 5000;
    [Tooltip("Money paid to the match MVP on top of the stars.")]
    public int mvpBonus = 10000;
    [Tooltip("Seconds the server waits for missing reports before it sends the squad list.")]
    public float reportWaitTime = 3f;

    private const string ReportMessage = "MatchDebriefReport";
    private const string SquadMessage = "MatchDebriefSquad";

    [System.Serializable]
    private class SquadPayload
    {
        public bool squadQualified;
        public List<MatchPlayerReport> reports = new List<MatchPlayerReport>();
    }

    private bool _wasGameActive;
    private bool _matchEnded;
    private bool _bonusPaid;
    private bool _wasLocalDowned;
    private PlayerCombat _reviveTarget;

    // Server side: reports received for this match, by client.
    private readonly Dictionary<ulong, MatchPlayerReport> _collected = new Dictionary<ulong, MatchPlayerReport>();
    private bool _collecting;
    private float _collectDeadline;

    private CustomMessagingManager _registeredMessaging;

    // =====================================================================
    // TALLIES (called by the game code)
    // =====================================================================

    public static void RegisterKill() { MatchKills++; }

    public static void RegisterShot(string weapon)
    {
        MatchBulletsFired++;
        if (string.IsNullOrEmpty(weapon)) return;
        MatchWeaponShots.TryGetValue(weapon, out int shots);
        MatchWeaponShots[weapon] = shots + 1;
    }

    public static void RegisterDistance(float meters)
    {
        if (meters > 0f) MatchDistance += meters;
    }

    public static void RegisterMedAction() { MatchRevivesAndMeds++; }

    public static void RegisterPurchase(int cost)
    {
        if (cost > 0) MatchMoneySpent += cost;
    }

    public static void ResetMatchTallies()
    {
        MatchKills = 0;
        MatchBulletsFired = 0;
        MatchDistance = 0f;
        MatchDowns = 0;
        MatchRevivesAndMeds = 0;
        MatchMoneySpent = 0;
        MatchWeaponShots.Clear();
        SquadReports = new List<MatchPlayerReport>();
        SquadQualified = false;
    }

    // =====================================================================
    // LIFECYCLE
    // =====================================================================

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // A match starts when the menu hands over to the game, on the host and on every client.
        bool gameActive = NetworkMenu.IsGameActive;
        if (gameActive && !_wasGameActive) OnMatchStarted();
        _wasGameActive = gameActive;

        EnsureMessageHandlers();

        if (gameActive && !_matchEnded) WatchLocalPlayer();

        if (_collecting && Time.unscaledTime >= _collectDeadline) FinishSquadReports();
    }

    private void OnMatchStarted()
    {
        ResetMatchTallies();
        _matchEnded = false;
        _bonusPaid = false;
        _wasLocalDowned = false;
        _reviveTarget = null;
        _collected.Clear();
        _collecting = false;
    }

    /// <summary>
    /// Downs and revives have no hook in the game code, so they are read off the local player.
    /// </summary>
    private void WatchLocalPlayer()
    {
        PlayerCombat local = PlayerCombat.LocalInstance;
        if (local == null) return;

        bool downed = local.isDowned.Value;
        if (downed && !_wasLocalDowned) MatchDowns++;
        _wasLocalDowned = downed;

        // The teammate this player was holding the revive key on is back on their feet.
        if (_reviveTarget != null && !_reviveTarget.isDowned.Value) MatchRevivesAndMeds++;
        PlayerCombat target = local.targetToRevive;
        _reviveTarget = (target != null && target != local && target.isDowned.Value) ? target : null;
    }

    // =====================================================================
    // END OF MATCH: SQUAD REPORTS
    // =====================================================================

    /// <summary>
    /// Called once per match by the local PlayerHUD when the match is lost.
    /// </summary>
    public void OnMatchEnded()
    {
        if (_matchEnded) return;
        _matchEnded = true;

        MatchPlayerReport report = BuildLocalReport();
        SquadQualified = report.isQualified || GetSquadDistance() >= minQualifyingDistance;

        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.IsServer || nm.CustomMessagingManager == null)
        {
            SubmitReport(report);
            return;
        }

        EnsureMessageHandlers();
        string json = JsonUtility.ToJson(report);
        FastBufferWriter writer = new FastBufferWriter(8 + json.Length * 2, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(json);
        // Client 0 is the server.
        nm.CustomMessagingManager.SendNamedMessage(ReportMessage, 0, writer);
    }

    private MatchPlayerReport BuildLocalReport()
    {
        string favorite = "None";
        int maxShots = 0;
        foreach (var kvp in MatchWeaponShots)
        {
            if (kvp.Value > maxShots)
            {
                maxShots = kvp.Value;
                favorite = kvp.Key;
            }
        }

        NetworkManager nm = NetworkManager.Singleton;
        float sectorDistance = HighwayManager.Instance != null ? HighwayManager.Instance.localDistance : 0f;

        return new MatchPlayerReport
        {
            clientId = nm != null ? nm.LocalClientId : 0,
            callsign = NetworkMenu.Callsign,
            operativeName = GetLocalOperativeName(),
            kills = MatchKills,
            bulletsFired = MatchBulletsFired,
            distanceWalked = MatchDistance,
            downs = MatchDowns,
            revivesAndMeds = MatchRevivesAndMeds,
            moneySpent = MatchMoneySpent,
            favoriteWeapon = favorite,
            isQualified = sectorDistance >= minQualifyingDistance
        };
    }

    private string GetLocalOperativeName()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return "Operative";
        PlayerSkinManager skins = nm.LocalClient.PlayerObject.GetComponent<PlayerSkinManager>();
        if (skins == null || skins.availableSkins == null || skins.availableSkins.Length == 0) return "Operative";
        int index = Mathf.Clamp(skins.currentSkinIndex != null ? skins.currentSkinIndex.Value : 0, 0, skins.availableSkins.Length - 1);
        SkinData skin = skins.availableSkins[index];
        return skin != null ? skin.GetBaseOperatorName() : "Operative";
    }

    /// <summary>
    /// The squad's sector distance: the frontmost player's run on the server, or this player's own.
    /// </summary>
    private float GetSquadDistance()
    {
        if (HighwayManager.Instance == null) return 0f;
        return Mathf.Max(HighwayManager.Instance.localDistance, HighwayManager.Instance.runDistance.Value);
    }

    /// <summary>
    /// Server: keeps a peer's report; the list goes out when every connected player has reported
    /// or reportWaitTime after the first report.
    /// </summary>
    private void SubmitReport(MatchPlayerReport report)
    {
        if (report == null) return;
        _collected[report.clientId] = report;
        if (!_collecting)
        {
            _collecting = true;
            _collectDeadline = Time.unscaledTime + reportWaitTime;
        }

        NetworkManager nm = NetworkManager.Singleton;
        bool allIn = true;
        if (nm != null && nm.ConnectedClientsList != null)
        {
            foreach (var client in nm.ConnectedClientsList)
            {
                if (client != null && !_collected.ContainsKey(client.ClientId)) { allIn = false; break; }
            }
        }
        if (allIn) FinishSquadReports();
    }

    private void FinishSquadReports()
    {
        _collecting = false;

        SquadPayload payload = new SquadPayload();
        payload.reports.AddRange(_collected.Values);
        payload.reports.Sort((a, b) => a.clientId.CompareTo(b.clientId));

        payload.squadQualified = GetSquadDistance() >= minQualifyingDistance;
        foreach (var r in payload.reports) if (r.isQualified) payload.squadQualified = true;

        AwardStars(payload.reports);

        ApplySquadPayload(payload);

        // Everyone else gets the same list; the server has applied it already.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null || nm.ConnectedClientsList == null) return;
        string json = JsonUtility.ToJson(payload);
        foreach (var client in nm.ConnectedClientsList)
        {
            if (client == null || client.ClientId == nm.LocalClientId) continue;
            FastBufferWriter writer = new FastBufferWriter(8 + json.Length * 2, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessage(SquadMessage, client.ClientId, writer);
        }
    }

    /// <summary>
    /// One star per category to the squad's best (ties share it): most kills, rounds, distance,
    /// med uses and money spent, and fewest downs. The player with the most stars (then kills) is
    /// the MVP. Awards need a squad of two or more.
    /// </summary>
    private void AwardStars(List<MatchPlayerReport> reports)
    {
        foreach (var r in reports)
        {
            r.wonKills = r.wonBullets = r.wonDistance = r.wonDowns = r.wonMeds = r.wonMoney = false;
            r.totalStarsWon = 0;
            r.isOverallMVP = false;
            r.totalBonusEarned = 0;
        }
        if (reports.Count < 2) return;

        int maxKills = 0, maxBullets = 0, maxMeds = 0, maxMoney = 0;
        float maxDistance = 0f;
        int minDowns = int.MaxValue, maxDowns = 0;
        foreach (var r in reports)
        {
            maxKills = Mathf.Max(maxKills, r.kills);
            maxBullets = Mathf.Max(maxBullets, r.bulletsFired);
            maxMeds = Mathf.Max(maxMeds, r.revivesAndMeds);
            maxMoney = Mathf.Max(maxMoney, r.moneySpent);
            maxDistance = Mathf.Max(maxDistance, r.distanceWalked);
            minDowns = Mathf.Min(minDowns, r.downs);
            maxDowns = Mathf.Max(maxDowns, r.downs);
        }

        MatchPlayerReport mvp = null;
        foreach (var r in reports)
        {
            r.wonKills = maxKills > 0 && r.kills == maxKills;
            r.wonBullets = maxBullets > 0 && r.bulletsFired == maxBullets;
            r.wonDistance = maxDistance > 0f && r.distanceWalked >= maxDistance;
            // Fewest downs only counts when someone was downed more often.
            r.wonDowns = maxDowns > minDowns && r.downs == minDowns;
            r.wonMeds = maxMeds > 0 && r.revivesAndMeds == maxMeds;
            r.wonMoney = maxMoney > 0 && r.moneySpent == maxMoney;

            r.totalStarsWon = (r.wonKills ? 1 : 0) + (r.wonBullets ? 1 : 0) + (r.wonDistance ? 1 : 0) +
                              (r.wonDowns ? 1 : 0) + (r.wonMeds ? 1 : 0) + (r.wonMoney ? 1 : 0);

            if (r.totalStarsWon > 0 && (mvp == null || r.totalStarsWon > mvp.totalStarsWon ||
                (r.totalStarsWon == mvp.totalStarsWon && r.kills > mvp.kills)))
            {
                mvp = r;
            }
        }
        if (mvp != null) mvp.isOverallMVP = true;

        foreach (var r in reports)
        {
            r.totalBonusEarned = r.totalStarsWon * starBonus + (r.isOverallMVP ? mvpBonus : 0);
        }
    }

    private void ApplySquadPayload(SquadPayload payload)
    {
        if (payload == null) return;
        SquadReports = payload.reports ?? new List<MatchPlayerReport>();
        SquadQualified = payload.squadQualified;

        // The local player's bonus is paid once, and only when they and the squad qualified.
        if (_bonusPaid) return;
        NetworkManager nm = NetworkManager.Singleton;
        ulong localId = nm != null ? nm.LocalClientId : 0;
        foreach (var r in SquadReports)
        {
            if (r == null || r.clientId != localId) continue;
            if (SquadQualified && r.isQualified && r.totalBonusEarned > 0)
            {
                _bonusPaid = true;
                if (EconomyManager.Instance != null)
                {
                    EconomyManager.Instance.AddMoneyLocal(r.totalBonusEarned);
                }
                else if (EconomyManager.Profile != null)
                {
                    EconomyManager.Profile.totalMoney += r.totalBonusEarned;
                    EconomyManager.SaveProfile();
                }
            }
            break;
        }
    }

    // =====================================================================
    // MESSAGING
    // =====================================================================

    /// <summary>
    /// The messaging manager is created anew each time a session starts, so the handlers are
    /// registered again whenever it changes.
    /// </summary>
    private void EnsureMessageHandlers()
    {
        NetworkManager nm = NetworkManager.Singleton;
        CustomMessagingManager messaging = nm != null ? nm.CustomMessagingManager : null;
        if (messaging == null || messaging == _registeredMessaging) return;
        _registeredMessaging = messaging;

        messaging.RegisterNamedMessageHandler(ReportMessage, (senderId, payload) =>
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            string json; payload.ReadValueSafe(out json);
            MatchPlayerReport report = JsonUtility.FromJson<MatchPlayerReport>(json);
            if (report == null) return;
            // The sender decides whose report it is, not the text.
            report.clientId = senderId;
            SubmitReport(report);
        });

        messaging.RegisterNamedMessageHandler(SquadMessage, (senderId, payload) =>
        {
            string json; payload.ReadValueSafe(out json);
            ApplySquadPayload(JsonUtility.FromJson<SquadPayload>(json));
        });
    }
}
