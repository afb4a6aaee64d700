// Stand-in for S1API.Map (Building: a wrapper over the game's NPCEnterableBuilding) - only what the mod uses.
namespace S1API.Map
{
    public sealed class Building
    {
        public global::Il2CppScheduleOne.Map.NPCEnterableBuilding Native { get; }
        public string Name => Native.BuildingName;
        Building(global::Il2CppScheduleOne.Map.NPCEnterableBuilding native) { Native = native; }

        public static Building GetByName(string name)
        {
            var b = UnityEngine.Object.FindObjectsOfType<global::Il2CppScheduleOne.Map.NPCEnterableBuilding>()
                .FirstOrDefault(x => x != null && x.BuildingName == name);
            return b != null ? new Building(b) : null;
        }
    }
}
