/*
 * Plain data holder for one custom soil: its text and textures, use count, price and rank
 * requirements read on demand, and the soil definition once one is assigned.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppFishNet;

namespace MixingStationMkIII
{
    internal sealed class SoilSpec
    {
        public string Id, Name, Description;
        public string BagTexture, Icon;   public int Uses;
        /// <summary>
        /// Price and Tier are delegates, so each read returns the value current at that moment
        /// rather than one fixed when the spec was built.
        /// </summary>
        public Func<int> Price, Tier;
        public Func<string> Rank;
        public ERank FallbackRank;
        public float Darken;
        public bool QualityBoost;
        /// <summary>
        /// Stays null until something assigns it.
        /// </summary>
        public SoilDefinition Def;
    }
}
