/*
 * Holds serializable player totals and keyed tallies stored as lists of key/value entries, with
 * static helpers to read a tally, add to it, and find the largest one.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[System.Serializable]
public class StatEntry
{
    public string key;
    public int value;

    public StatEntry(string k, int v) { key = k; value = v; }
}

[System.Serializable]
public class PlayerStatsData
{
    public int totalBulletsFired;
    public float totalDistanceMeters;
    public int totalDeaths;
    public int totalDowns;
    public int totalEnemiesKilled;
    public int totalCiviliansRescued;
    public int totalDeployments;
    public int totalItemsPurchased;
    public int totalMoneySpentOnShop;

    public List<StatEntry> weaponShots = new List<StatEntry>();
    public List<StatEntry> weaponKills = new List<StatEntry>();
    public List<StatEntry> tierKills = new List<StatEntry>();
    public List<StatEntry> biomeKills = new List<StatEntry>();
    public List<StatEntry> itemsBought = new List<StatEntry>();
    public List<StatEntry> operatorDeployments = new List<StatEntry>();

    /// <summary>
    /// Linear search that returns the first matching entry's value; a null list or absent key reads
    /// as 0.
    /// </summary>
    public static int GetValue(List<StatEntry> list, string key)
    {
        if (list == null) return 0;
        foreach (var e in list)
            if (e.key == key) return e.value;
        return 0;
    }

    /// <summary>
    /// Adds to the first entry with the key, or appends a new entry that starts at amount; for
    /// example, two calls on an empty list leave one entry with value 2.
    /// </summary>
    public static void Increment(List<StatEntry> list, string key, int amount = 1)
    {
        if (list == null) return;
        foreach (var e in list)
        {
            if (e.key == key)
            {
                e.value += amount;
                return;
            }
        }
        list.Add(new StatEntry(key, amount));
    }

    public static string GetTopKey(List<StatEntry> list, string fallback = "NONE")
    {
        if (list == null || list.Count == 0) return fallback;
        string topKey = fallback;
        // Starting at -1 lets the first entry always take the lead, and strict > keeps the
        // earliest entry on ties; if the best value is 0 or less, such as [A:0, B:0], the fallback
        // is returned.
        int topVal = -1;
        foreach (var e in list)
        {
            if (e.value > topVal) { topVal = e.value; topKey = e.key; }
        }
        return topVal > 0 ? topKey : fallback;
    }
}
