// Stand-in for the game's Il2CppScheduleOne.UI.Tooltips: src imports it (Mod.cs) but names none of its types,
// so only the namespace has to exist.
namespace Il2CppScheduleOne.UI.Tooltips { internal static class NamespaceMarker { } }
