// Stand-in for the game's Il2CppScheduleOne.Property (only what the mod uses).
using Il2CppScheduleOne.Employees;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyName = "";
        public string PropertyCode = "";
        public int EmployeeCapacity;
        public Transform NPCSpawnPoint;
        public Il2CppSystem.Collections.Generic.List<Employee> Employees = new Il2CppSystem.Collections.Generic.List<Employee>();
    }
}
