// Stand-in for the game's Il2CppScheduleOne.UI.Phone.AdvertisingLizardApp: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.UI.Phone.AdvertisingLizardApp
{
    internal static class NamespaceMarker { }
}
