// Stand-in for the game's Il2CppScheduleOne.Core.Items (+ .Framework, .Framework.Loaders) (only what the mod uses).
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class BaseItemDefinition : ScriptableObject { }
}

namespace Il2CppScheduleOne.Core.Items
{
    // Namespace marker only: the mod imports it but uses none of its types.
    internal static class NamespaceMarker { }
}

namespace Il2CppScheduleOne.Core.Items.Framework.Loaders
{
    internal static class NamespaceMarker { }
}
