// Stand-in for the game's Il2CppScheduleOne.EntityFramework and .EntityFramework.Limits (only what the mod uses): placed buildables.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : Il2CppFishNet.Object.NetworkBehaviour
    {
        public ItemInstance ItemInstance;
        public Il2CppSystem.Guid GUID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanBePickedUp(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual string GetBaseData() =>
            System.Text.Json.JsonSerializer.Serialize(new { GUID = GUID.ToString(), ItemID = ItemInstance?.ID });

        protected void InitializeBuildableItem(ItemInstance instance, string GUID)
        {
            ItemInstance = instance;
            this.GUID = System.Guid.TryParse(GUID, out var g) ? g : System.Guid.NewGuid();
        }
    }

    public class GridItem : BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> CoordinateFootprintTilePairs = new();
        public int FootprintX, FootprintY;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeGridItem(ItemInstance instance, string GUID) => InitializeBuildableItem(instance, GUID);
    }

    public class ProceduralGridItem : BuildableItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeProceduralGridItem(ItemInstance instance, string GUID) => InitializeBuildableItem(instance, GUID);
    }
}

namespace Il2CppScheduleOne.EntityFramework.Limits
{
    // The game has this namespace; src imports it (Mod.cs) but names none of its types.
    internal static class NamespaceMarker { }
}
