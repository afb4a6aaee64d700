// Stand-in for the game's Il2CppScheduleOne.Experimental: src imports it (BoostBoard.cs HoverBoards.cs) but names none of its types,
// so only the namespace has to exist.
namespace Il2CppScheduleOne.Experimental { internal static class NamespaceMarker { } }
