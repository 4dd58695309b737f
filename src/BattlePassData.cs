/*
 * Serializable record for one battle pass: its id, title, price, banner image and reward list.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class BattlePassData
{
    public string passId = "BP_SEASON_1";
    public string passTitle = "SEASON 1: DESERT APOCALYPSE";
    public int passPrice = 1500;
    public UnityEngine.Texture2D bannerTexture;
    /// <summary>
    /// Starts empty rather than null, so rewards can be added to a new instance directly.
    /// </summary>
    public List<BattlePassReward> rewards = new List<BattlePassReward>();
}
