/*
 * Hooks the packaging station's grid initialisation and visuals for the MkIII item. A station
 * whose item ID equals StationItems.PackStationId gets PrepareShape on its GameObject before the
 * original initialisation and Attach after it. For MkIII stations, the original packaging and
 * product visual updates are skipped.
 */
using HarmonyLib;
using S1 = Il2CppScheduleOne;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(S1.ObjectScripts.PackagingStation), nameof(S1.ObjectScripts.PackagingStation.InitializeGridItem))]
internal static class PackStationInitPatch
{
    static void Prefix(S1.ObjectScripts.PackagingStation __instance, S1.ItemFramework.ItemInstance instance)
    {
        if (instance?.ID == StationItems.PackStationId)
            PackagingStationMk3.PrepareShape(__instance.gameObject);
    }

    static void Postfix(S1.ObjectScripts.PackagingStation __instance, S1.ItemFramework.ItemInstance instance)
    {
        if (instance?.ID == StationItems.PackStationId)
            PackagingStationMk3.Attach(__instance);
    }
}

[HarmonyPatch(typeof(S1.ObjectScripts.PackagingStation), nameof(S1.ObjectScripts.PackagingStation.UpdatePackagingVisuals), new[] { typeof(int) })]
internal static class PackStationPackVisualsPatch
{
    // Returning false skips the original update for MkIII stations. Other stations are unaffected.
    static bool Prefix(S1.ObjectScripts.PackagingStation __instance)
        => !PackagingStationMk3.IsMk3(__instance);
}

[HarmonyPatch(typeof(S1.ObjectScripts.PackagingStation), nameof(S1.ObjectScripts.PackagingStation.UpdateProductVisuals), new[] { typeof(int) })]
internal static class PackStationProductVisualsPatch
{
    static bool Prefix(S1.ObjectScripts.PackagingStation __instance)
        => !PackagingStationMk3.IsMk3(__instance);
}
