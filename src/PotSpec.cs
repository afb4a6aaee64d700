/*
 * Plain data for one custom pot item: its identity, text, models, bonuses and built definition.
 * Price, Tier and Rank are delegates, so each read evaluates them again.
 */
using System;
using S1Levelling = Il2CppScheduleOne.Levelling;

namespace MixingStationMkIII;

internal sealed class PotSpec
{
    public string Id, Name, Description, Model, Icon;
    public Func<int> Price, Tier;
    /// <summary>Rank string provider (falls back to FallbackRank).</summary>
    public Func<string> Rank;
    public S1Levelling.ERank FallbackRank = S1Levelling.ERank.Street_Rat;
    public float YieldBonus, SpeedBonus, DrainReduction, FrontZ;
    public MixingStationMkIII.Model.ModelFile ModelFile;
    public string DirtModel;
    public MixingStationMkIII.Model.ModelFile Dirt;
    public Il2CppScheduleOne.ItemFramework.BuildableItemDefinition Def;
}
