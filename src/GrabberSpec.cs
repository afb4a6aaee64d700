/*
 * Describes one trash grabber variant: its ID, name, description, icon, config key and fallback
 * rank, plus its definition once one exists. Price and capacity are read live from ModConfig
 * entries named from Key.
 */
using System;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;

namespace MixingStationMkIII;

/// <summary>Capacity-multiplier trash grabber.</summary>
internal sealed class GrabberSpec
{
    public string Id, Name, Description, Icon, Key;
    public ERank FallbackRank;
    public StorableItemDefinition? Def;

    /// <summary>
    /// A negative configured price becomes 0.
    /// </summary>
    public int Price => Math.Max(0, ModConfig.Int(Key + "Price"));
    /// <summary>
    /// The multiplier is clamped to 0.1–100, then scaled and rounded. For example, a base of 20 and
    /// a multiplier of 2.5 give 50. The result is never below 1.
    /// </summary>
    public int Capacity => Math.Max(1, (int)Math.Round(TrashGrabbers.VanillaCapacity * Math.Clamp(ModConfig.Float(Key + "Capacity"), 0.1f, 100f)));
}
