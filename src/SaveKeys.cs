/*
 * Holds the fixed name used as the key for this mod's additional data.
 */
using MelonLoader;
using UnityEngine;

namespace MixingStationMkIII
{
    internal static class SaveKeys
    {
        public const string AdditionalDataName = "MixingStationMkIII";
    }
}
