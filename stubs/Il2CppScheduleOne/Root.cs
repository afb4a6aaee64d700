// Stand-in for the game's root namespace Il2CppScheduleOne (only what the mod uses): the item Registry and the developer Console.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    // Every item definition of the game, looked up by ID.
    public class Registry : PersistentSingleton<Registry>
    {
        readonly List<ItemDefinition> _items = new();
        readonly Dictionary<string, ItemDefinition> _byId = new();

        public static ItemDefinition GetItem(string ID)
        {
            var r = Instance;
            if (r == null || ID == null) return null;
            return r._byId.TryGetValue(ID, out var d) && d != null ? d : null;
        }

        public static bool ItemExists(string ID) => GetItem(ID) != null;

        public void AddToRegistry(ItemDefinition item)
        {
            if (item == null || item.ID == null) return;
            if (_byId.TryGetValue(item.ID, out var old)) _items.Remove(old);
            _byId[item.ID] = item;
            _items.Add(item);
        }

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() =>
            new Il2CppSystem.Collections.Generic.List<ItemDefinition>(_items.Where(i => i != null));
    }

    // The in-game developer console: a command line is split on spaces and handed to the handler registered for its first word.
    public static class Console
    {
        public static readonly Dictionary<string, Action<string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);

        public static void SubmitCommand(string args)
        {
            var parts = (args ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            if (Commands.TryGetValue(parts[0], out var handler)) handler(parts.Skip(1).ToArray());
            else UnityEngine.Debug.LogWarning("Unknown console command: " + parts[0]);
        }
    }
}
