// Starts the mod as MelonLoader does (the stand-in loader in stubs/MelonLoader), with a fresh UserData folder,
// and gives the tests its log. One mod at a time: the host's state is static, so the tests run one by one.
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

internal static class Host
{
    public static string UserData => MelonEnvironment.UserDataDirectory;
    static bool _defaults;

    /// <summary>Starts the mod with a new UserData folder that <paramref name="prepare"/> may fill first, in the "Menu" scene.</summary>
    public static void Boot(Action<string> prepare = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "mk3-tests", Guid.NewGuid().ToString("N"), "UserData");
        Directory.CreateDirectory(dir);
        prepare?.Invoke(dir);
        MelonLogger.WriteToConsole = false;
        MelonLogger.ClearLines();
        MelonHost.Start(typeof(MixingStationMkIII.Mod).Assembly, dir);
        MelonHost.LoadScene("Menu");
        MelonHost.Frame();
        _defaults = prepare == null;
    }

    /// <summary>The mod with default settings, in a freshly loaded "Main" scene.</summary>
    public static void InMain(Action<string> prepare = null)
    {
        if (prepare != null || !_defaults) Boot(prepare);
        MelonHost.LoadScene("Main");
        MelonHost.RunFrames(3);
    }

    public static string[] Log => MelonLogger.Lines.Select(l => l.ToString()).ToArray();

    public static bool Logged(string text) => Log.Any(l => l.Contains(text));

    public static void Seconds(float s) => MelonHost.RunSeconds(s);

    /// <summary>Places a built item as the game does: a copy of its prefab, then InitializeGridItem with the item and a GUID.</summary>
    public static T Place<T>(string id, Vector3 at = default, string guid = null) where T : GridItem
    {
        var def = (BuildableItemDefinition)Registry.GetItem(id);
        var go = UnityEngine.Object.Instantiate(def.BuiltItem.gameObject, at, Quaternion.identity);
        go.SetActive(true);
        var item = go.GetComponent<T>();
        item.InitializeGridItem(def.GetDefaultInstance(1), guid ?? Guid.NewGuid().ToString());
        return item;
    }
}
