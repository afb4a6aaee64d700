/*
 * One storage rack size. Model, footprint and defaults are fixed fields, while slot count and
 * price are read from config keys built from Size on every access, clamped to 1–200 slots and a
 * price of at least zero.
 */
using System;
using System.Linq;
using S1 = Il2CppScheduleOne;
using S1Levelling = Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace MixingStationMkIII;

sealed class RackSpec
{
    public string Id;
    public string Name;
    public string Size;        // config keys StorageRack<Size>*
    public string Icon;
    public int Tiles;          // footprint in tiles
    public int DefaultSlots, DefaultPrice;
    public Model.ModelFile Model;
    public BuildableItemDefinition Def;

    public int Slots => Math.Clamp(ModConfig.Int("StorageRack" + Size + "Slots"), 1, 200);
    public int Price => Math.Max(0, ModConfig.Int("StorageRack" + Size + "Price"));
    /// <summary>
    /// Each tile is half a unit long, so a rack of 4 tiles is 2 units long.
    /// </summary>
    public float Length => Tiles * 0.5f;
}
