// Stand-in for the game's Il2CppScheduleOne.Employees (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Storage;
using Il2CppTMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Events;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Packager, Chemist, Cleaner }

    // How fast an employee works: a default value (1 = normal speed).
    public class WorkSpeedController : Il2CppSystem.Object
    {
        public float Value = 1f;
        public void SetDefaultValue(float value) { Value = value; }
    }

    public class Employee : NPC
    {
        public Il2CppSystem.Guid GUID = new Il2CppSystem.Guid(System.Guid.NewGuid());
        public bool Fired;
        public float DailyWage;
        public PropertyT AssignedProperty;
        public WorkSpeedController WorkSpeedController;
        public float CurrentWorkSpeed => WorkSpeedController != null ? WorkSpeedController.Value : 1f;

        protected override void Awake()
        {
            base.Awake();
            WorkSpeedController = new WorkSpeedController();
        }

        protected virtual void Update() { UpdateBehaviour(); }

        // The job's routine; nothing is scheduled in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UpdateBehaviour() { }

        // The home the job configuration points at.
        public virtual EmployeeHome GetHome() => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() { ReceiveFire(); }

        // Leaves the property and the home; the body stays until it is despawned.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveFire()
        {
            Fired = true;
            var home = GetHome();
            if (home != null && home.AssignedEmployee == this) home.SetAssignedEmployee(null);
            if (AssignedProperty != null) AssignedProperty.Employees.Remove(this);
        }

        public void TransferToProperty(PropertyT property)
        {
            if (AssignedProperty != null) AssignedProperty.Employees.Remove(this);
            AssignedProperty = property;
            if (property != null && !property.Employees.Contains(this)) property.Employees.Add(this);
        }
    }

    public class Botanist : Employee
    {
        public BotanistConfiguration configuration;
        protected override void Awake() { base.Awake(); configuration = new BotanistConfiguration(this); }
        public override EmployeeHome GetHome() => configuration?.AssignedHome;
    }

    public class Chemist : Employee
    {
        public ChemistConfiguration configuration;
        protected override void Awake() { base.Awake(); configuration = new ChemistConfiguration(this); }
        public override EmployeeHome GetHome() => configuration?.assignedHome;
    }

    public class Packager : Employee
    {
        public PackagerConfiguration configuration;
        protected override void Awake() { base.Awake(); configuration = new PackagerConfiguration(this); }
        public override EmployeeHome GetHome() => configuration?.assignedHome;
    }

    public class Cleaner : Employee
    {
        public CleanerConfiguration configuration;
        protected override void Awake() { base.Awake(); configuration = new CleanerConfiguration(this); }
        public override EmployeeHome GetHome() => configuration?.assignedHome;
    }

    public class Bed : MonoBehaviour { }

    // Where an employee sleeps and keeps their pay: a storage, a clipboard with their name and mugshot.
    public class EmployeeHome : MonoBehaviour
    {
        public enum EHomeType { }

        public EHomeType HomeType;
        public StorageEntity Storage;
        public Employee AssignedEmployee;
        public UnityEvent onAssignedEmployeeChanged = new UnityEvent();
        public GameObject Clipboard;
        public SpriteRenderer MugshotSprite;
        public TextMeshPro NameLabel;
        public Il2CppReferenceArray<MeshRenderer> EmployeeSpecificMeshes = new Il2CppReferenceArray<MeshRenderer>(0);
        public Material SpecificMat_Default;
        public Material SpecificMat_Botanist;
        public Material SpecificMat_Chemist;
        public Material SpecificMat_Packager;
        public Material SpecificMat_Cleaner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBuildableEntityAValidEmployeeHome(BuildableItem obj, ref string reason)
        {
            var home = obj != null ? obj.GetComponent<EmployeeHome>() : null;
            if (home == null) { reason = "Not an employee home"; return false; }
            if (home.AssignedEmployee != null) { reason = "Already occupied by " + home.AssignedEmployee.FirstName; return false; }
            reason = string.Empty;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAssignedEmployee(Employee employee)
        {
            AssignedEmployee = employee;
            if (Clipboard != null) Clipboard.SetActive(employee != null);
            if (NameLabel != null) NameLabel.text = employee != null ? employee.FirstName : string.Empty;
            if (MugshotSprite != null) MugshotSprite.sprite = employee != null ? employee.MugshotSprite : null;
            Material mat = employee switch
            {
                Botanist => SpecificMat_Botanist,
                Chemist => SpecificMat_Chemist,
                Packager => SpecificMat_Packager,
                Cleaner => SpecificMat_Cleaner,
                _ => SpecificMat_Default,
            };
            if (mat != null && EmployeeSpecificMeshes != null)
                foreach (var r in EmployeeSpecificMeshes) if (r != null) r.sharedMaterial = mat;
            onAssignedEmployeeChanged?.Invoke();
            UpdateStorageText();
        }

        // The game writes the locker's contents on the clipboard; the stand-in has no such label.
        public void UpdateStorageText() { }

        public float GetCashSum()
        {
            float sum = 0f;
            var slots = Storage != null ? Storage.ItemSlots : null;
            for (int i = 0; slots != null && i < slots.Count; i++)
                sum += slots[i]?.ItemInstance?.TryCast<CashInstance>()?.Balance ?? 0f;
            return sum;
        }
    }

    // Hires and keeps track of every employee. A prefab set for the job is cloned, else a bare body is made.
    public class EmployeeManager : NetworkSingleton<EmployeeManager>
    {
        public Il2CppSystem.Collections.Generic.List<Employee> AllEmployees = new Il2CppSystem.Collections.Generic.List<Employee>();
        public Employee BotanistPrefab;
        public Employee PackagerPrefab;
        public Employee ChemistPrefab;
        public Employee CleanerPrefab;

        public Employee CreateEmployee_Server(PropertyT property, EEmployeeType type, string firstName, string lastName, string id, bool male, int appearanceIndex, Vector3 position, Quaternion rotation, string guid)
        {
            Employee prefab = type switch
            {
                EEmployeeType.Botanist => BotanistPrefab,
                EEmployeeType.Packager => PackagerPrefab,
                EEmployeeType.Chemist => ChemistPrefab,
                _ => CleanerPrefab,
            };
            GameObject go;
            if (prefab != null)
            {
                go = Object.Instantiate(prefab.gameObject, position, rotation);
                go.SetActive(false);
            }
            else
            {
                go = new GameObject(firstName);
                go.SetActive(false);
                go.transform.SetPositionAndRotation(position, rotation);
                switch (type)
                {
                    case EEmployeeType.Botanist: go.AddComponent<Botanist>(); break;
                    case EEmployeeType.Packager: go.AddComponent<Packager>(); break;
                    case EEmployeeType.Chemist: go.AddComponent<Chemist>(); break;
                    default: go.AddComponent<Cleaner>(); break;
                }
            }
            go.name = string.IsNullOrEmpty(lastName) ? firstName : firstName + " " + lastName;
            var e = go.GetComponent<Employee>();
            e.ID = id;
            e.FirstName = firstName;
            e.LastName = lastName;
            if (!string.IsNullOrEmpty(guid)) e.GUID = new Il2CppSystem.Guid(guid);
            go.SetActive(true);
            e.TransferToProperty(property);
            AllEmployees.Add(e);
            return e;
        }
    }
}

namespace Il2CppScheduleOne.Employees.Behaviours
{
    // The game has this namespace; src imports it (Mod.cs) but names none of its types.
    internal static class NamespaceMarker { }
}
