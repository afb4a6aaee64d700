// Stand-in for the game's Il2CppScheduleOne.Management (only what the mod uses): employee job configurations and their fields.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;

namespace Il2CppScheduleOne.Management
{
    // A configuration field that holds one picked buildable (an employee's bed, a station...).
    public class ObjectField : Il2CppSystem.Object
    {
        public BuildableItem SelectedObject;
        public System.Action<BuildableItem> onObjectChanged;

        public void SetObject(BuildableItem obj, bool network)
        {
            SelectedObject = obj;
            onObjectChanged?.Invoke(obj);
        }
    }

    // A configuration field that holds up to MaxItems picked buildables.
    public class ObjectListField : Il2CppSystem.Object
    {
        public int MaxItems;
        public Il2CppSystem.Collections.Generic.List<BuildableItem> SelectedObjects = new();
    }

    public class EntityConfiguration : Il2CppSystem.Object
    {
        protected readonly Employee employee;
        protected EntityConfiguration(Employee employee) { this.employee = employee; }

        // The employee leaves the old home and moves into the new item's EmployeeHome (if it has one).
        protected EmployeeHome MoveHome(EmployeeHome current, BuildableItem newItem)
        {
            var home = newItem != null ? newItem.GetComponent<EmployeeHome>() : null;
            if (current != null && current != home) current.SetAssignedEmployee(null);
            if (home != null) home.SetAssignedEmployee(employee);
            return home;
        }
    }

    public class BotanistConfiguration : EntityConfiguration
    {
        public ObjectField Home = new();
        public EmployeeHome AssignedHome;
        public BotanistConfiguration(Employee employee) : base(employee) { Home.onObjectChanged = HomeChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HomeChanged(BuildableItem newItem) => AssignedHome = MoveHome(AssignedHome, newItem);
    }

    public class ChemistConfiguration : EntityConfiguration
    {
        public ObjectField Home = new();
        public EmployeeHome assignedHome;
        // A chemist looks after up to four stations.
        public ObjectListField Stations = new() { MaxItems = 4 };
        public ChemistConfiguration(Employee employee) : base(employee) { Home.onObjectChanged = HomeChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HomeChanged(BuildableItem newItem) => assignedHome = MoveHome(assignedHome, newItem);
    }

    public class PackagerConfiguration : EntityConfiguration
    {
        public ObjectField Home = new();
        public EmployeeHome assignedHome;
        public PackagerConfiguration(Employee employee) : base(employee) { Home.onObjectChanged = HomeChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HomeChanged(BuildableItem newItem) => assignedHome = MoveHome(assignedHome, newItem);
    }

    public class CleanerConfiguration : EntityConfiguration
    {
        public ObjectField Home = new();
        public EmployeeHome assignedHome;
        public CleanerConfiguration(Employee employee) : base(employee) { Home.onObjectChanged = HomeChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HomeChanged(BuildableItem newItem) => assignedHome = MoveHome(assignedHome, newItem);
    }
}
