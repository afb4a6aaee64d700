// Stand-in for S1API namespaces that the mod imports but takes no type from (S1API.Building, S1API.Saveables, S1API.UI).
namespace S1API.Building { internal static class NamespaceAnchor { } }
namespace S1API.Saveables { internal static class NamespaceAnchor { } }
namespace S1API.UI { internal static class NamespaceAnchor { } }
