/// <summary>
/// Names the highway patterns, such as pileups, chokepoints, blockades and open expressways.
/// </summary>
public enum HighwayPattern
{
    OrderlyEvacuation,
    SerpentineSlalom,
    AccidentPileup,
    FunnelChokepoint,
    AlternatingBlockade,
    MixedGridlock,
    OpenExpressway
}
