// Stand-in for the game's Il2CppScheduleOne.Tiles (only what the mod uses): footprint tiles and their coordinates.
namespace Il2CppScheduleOne.Tiles
{
    public class Coordinate : Il2CppSystem.Object
    {
        public int x, y;
        public Coordinate() { }
        public Coordinate(int x, int y) { this.x = x; this.y = y; }
    }

    public class FootprintTile : UnityEngine.MonoBehaviour
    {
        public int X, Y;
    }

    public struct CoordinateFootprintTilePair
    {
        public Coordinate coord;
        public FootprintTile tile;
    }

    public struct CoordinateStorageFootprintTilePair
    {
        public Coordinate coord;
        public FootprintTile tile;
    }
}
