// Stand-in for the game's Il2CppScheduleOne.Core (only what the mod uses).
namespace Il2CppScheduleOne.Core
{
    // Either a value of its own or a reference to a shared asset.
    public class ValueOrReference<TValue, TReference> : Il2CppSystem.Object
    {
        public TValue Value;
        public TReference Reference;
        public ValueOrReference(TValue value) { Value = value; }
    }
}
