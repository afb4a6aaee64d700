// Stand-in for MelonLoader (MelonMod/MelonBase, MelonLogger, attributes, MelonCoroutines) - only what the mod uses.
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class HarmonyDontPatchAllAttribute : Attribute { }

    public sealed class MelonAssembly
    {
        public Assembly Assembly { get; }
        public MelonAssembly(Assembly assembly) { Assembly = assembly; }
    }

    public abstract class MelonBase
    {
        static readonly List<MelonBase> _registered = new List<MelonBase>();
        public static IReadOnlyList<MelonBase> RegisteredMelons => _registered;
        internal static void Register(MelonBase m) => _registered.Add(m);
        internal static void Unregister(MelonBase m) => _registered.Remove(m);

        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public sealed class Line
        {
            public string Level { get; }
            public string Source { get; }
            public string Text { get; }
            public Line(string level, string source, string text) { Level = level; Source = source; Text = text; }
            public override string ToString() => Level == "Msg" ? $"[{Source}] {Text}" : $"[{Source}] [{Level}] {Text}";
        }

        static readonly object _lock = new object();
        /// <summary>
        /// MelonLoader writes its log to the console and to a log file. This stub writes no file:
        /// it keeps every line in memory for Lines and Logged, and it echoes to the console only
        /// while WriteToConsole is true.
        /// </summary>
        static readonly List<Line> _lines = new List<Line>();
        public static bool WriteToConsole { get; set; } = true;
        public static event Action<Line> Logged;

        public static Line[] Lines { get { lock (_lock) return _lines.ToArray(); } }
        public static void ClearLines() { lock (_lock) _lines.Clear(); }

        internal static void Write(string level, string source, string text)
        {
            var line = new Line(level, source, text ?? "");
            lock (_lock) _lines.Add(line);
            if (WriteToConsole)
            {
                if (level == "Msg") Console.Out.WriteLine(line.ToString());
                else Console.Error.WriteLine(line.ToString());
            }
            Logged?.Invoke(line);
        }

        public class Instance
        {
            public string Name { get; }
            public Instance(string name) { Name = name; }
            public void Msg(string txt) => Write("Msg", Name, txt);
            public void Warning(string txt) => Write("Warning", Name, txt);
            public void Error(string txt) => Write("Error", Name, txt);
        }
    }

    public static class MelonCoroutines
    {
        sealed class Routine { public readonly Stack<System.Collections.IEnumerator> Stack = new Stack<System.Collections.IEnumerator>(); }
        static readonly List<Routine> _running = new List<Routine>();

        public static object Start(System.Collections.IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            if (Step(r)) _running.Add(r);
            return r;
        }

        public static void Stop(object coroutine)
        {
            if (coroutine is Routine r) _running.Remove(r);
        }

        // Advances every running coroutine by one frame (called by MelonHost after OnUpdate).
        internal static void Tick()
        {
            foreach (var r in _running.ToArray())
                if (_running.Contains(r) && !Step(r)) _running.Remove(r);
        }

        internal static void Clear() => _running.Clear();

        // Runs until the next yield that waits a frame; false once the coroutine has finished.
        static bool Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                if (top.Current is System.Collections.IEnumerator nested) { r.Stack.Push(nested); continue; }
                // Only a yielded IEnumerator is run as a nested routine. Any other yielded value,
                // WaitForSeconds included, waits just one frame in this stub, whereas
                // MelonLoader's coroutines honour Unity's yield instructions.
                return true;
            }
            return false;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
        public static string ModsDirectory => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(UserDataDirectory)), "Mods");
    }
}
