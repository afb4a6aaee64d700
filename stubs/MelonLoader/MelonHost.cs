// Stand-in for MelonLoader's loader itself: the host harness (stand-in-only API) with which the example and the tests play MelonLoader.
using System.Reflection;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonHost
    {
        public static MelonBase Melon { get; private set; }

        // Loads the mod as MelonLoader does: the melon type named by [MelonInfo], its logger and Harmony instance,
        // every [HarmonyPatch] class of the assembly unless it carries [HarmonyDontPatchAll], then OnInitializeMelon.
        public static MelonBase Start(Assembly modAssembly, string userDataDir)
        {
            Stop();
            MelonEnvironment.UserDataDirectory = Path.GetFullPath(userDataDir);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            MelonPreferences.Reset();
            var info = modAssembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{modAssembly.GetName().Name} has no [MelonInfo]");
            if (!typeof(MelonBase).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException($"{info.SystemType} is not a MelonBase");
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType, true);
            melon.Info = info;
            melon.MelonAssembly = new MelonAssembly(modAssembly);
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            melon.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            MelonBase.Register(melon);
            Melon = melon;
            Hook();
            if (modAssembly.GetCustomAttribute<HarmonyDontPatchAllAttribute>() == null)
                Call(melon, "PatchAll", () => melon.HarmonyInstance.PatchAll(modAssembly));
            Call(melon, "OnInitializeMelon", melon.OnInitializeMelon);
            return melon;
        }

        // Loads a scene of the stand-in game; every melon hears of it through SceneManager.sceneLoaded.
        public static void LoadScene(string name)
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(name);
        }

        // One frame of the engine; MelonLoader's part of it (every melon's OnUpdate, then the coroutines) runs inside,
        // after the behaviours' Update and before LateUpdate, as MelonLoader's own behaviour does.
        public static void Frame(float dt = 1f / 60f) => UnityEngine.Engine.Frame(dt);

        static bool _hooked;
        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // The game loads scenes itself too (LoadManager.StartGame), so every scene load reaches the melons.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                foreach (var m in MelonBase.RegisteredMelons.ToArray())
                    Call(m, "OnSceneWasLoaded", () => m.OnSceneWasLoaded(scene.buildIndex, scene.name));
            };
            UnityEngine.Engine.OnUpdate += () =>
            {
                foreach (var m in MelonBase.RegisteredMelons.ToArray())
                    Call(m, "OnUpdate", m.OnUpdate);
                MelonCoroutines.Tick();
            };
        }

        public static void RunFrames(int count, float dt = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(dt);
        }

        public static void RunSeconds(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) Frame(dt);
        }

        // Unpatches and forgets the running melons (Start calls it first, so a test process can start the mod again).
        public static void Stop()
        {
            foreach (var m in MelonBase.RegisteredMelons.ToArray())
            {
                if (m.HarmonyInstance != null) m.HarmonyInstance.UnpatchAll(m.HarmonyInstance.Id);
                MelonBase.Unregister(m);
            }
            MelonCoroutines.Clear();
            Melon = null;
        }

        static void Call(MelonBase m, string what, Action a)
        {
            try { a(); }
            catch (Exception e) { MelonLogger.Write("Error", m.Info?.Name ?? "MelonLoader", $"{what} failed: {e}"); }
        }
    }
}
