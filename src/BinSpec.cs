using System;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using MixingStationMkIII.Model;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Declarative recipe for a buildable bin: its identity and shop data, the
/// model it is built from, its footprint and its colliders.
/// </summary>
internal sealed class BinSpec
{
    public string Id;
    public string Name;
    public string Description;
    public string Icon;
    /// <summary>
    /// Prefix for config names; Price and Capacity read Key + "Price" and Key + "Capacity".
    /// </summary>
    public string Key;
    public ERank FallbackRank;
    public int Tiles;

    public ModelFile Model;
    public float CenterX, CenterZ;
    public float HalfX, HalfZ;     // bench footprint half-extents
    public float FloorY, TopY, Height;
    public (Vector3 Center, Vector3 Size)[] Colliders;

    /// <summary>
    /// A negative configured price becomes 0.
    /// </summary>
    public int Price => Math.Max(0, ModConfig.Int(Key + "Price"));
    /// <summary>
    /// A base of 20 is scaled by the config value clamped to 0.1–100, then rounded, and is never
    /// below 1. For example, 1.5 gives 30, and 0.01 clamps to 0.1, giving 2.
    /// </summary>
    public int Capacity =>
        Math.Max(1, (int)Math.Round(20f * Math.Clamp(ModConfig.Float(Key + "Capacity"), 0.1f, 100f)));
    public Vector3 BagSpawn;

    // The registered item definition for this bin.
    public BuildableItemDefinition Def;
}
