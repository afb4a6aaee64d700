// Stand-in for S1API's own loader (S1API.Internal.Utils): creates the mods' NPC subclasses when the game loads "Main".
using System.Reflection;
using System.Runtime.CompilerServices;
using S1API.Entities;

namespace S1API.Internal.Utils
{
    internal static class NpcLoader
    {
        static readonly List<NPC> _live = new List<NPC>();

#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Init() => UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => OnSceneLoaded(scene.name);
#pragma warning restore CA2255

        static void OnSceneLoaded(string sceneName)
        {
            foreach (var npc in _live.Where(n => n.gameObject == null).ToList())
            {
                _live.Remove(npc);
                Guard(npc.GetType().Name, "OnDestroyed", () => npc.OnDestroyed());
            }
            if (sceneName != "Main") return;
            foreach (var t in NpcTypes())
            {
                NPC npc = null;
                Guard(t.Name, "creation", () =>
                {
                    npc = (NPC)Activator.CreateInstance(t, true);
                    npc.Spawn();
                });
                if (npc?.gameObject == null) continue;
                _live.Add(npc);
                Guard(t.Name, "OnCreated", () => npc.OnCreated());
            }
        }

        static IEnumerable<Type> NpcTypes()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types)
                    if (t.IsClass && !t.IsAbstract && typeof(NPC).IsAssignableFrom(t)
                        && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                        yield return t;
            }
        }

        static void Guard(string who, string what, Action a)
        {
            try { a(); }
            catch (Exception e) { MelonLoader.MelonLogger.Write("Error", "S1API", $"NPC {who} {what} failed: {e}"); }
        }
    }
}
