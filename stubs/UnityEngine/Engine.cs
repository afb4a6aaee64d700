// Stand-in for Unity's player loop (stand-in-only API `UnityEngine.Engine`), plus Time, Debug, Input/KeyCode, Screen, Cursor.
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: drives frames, input and scene content.
    public static class Engine
    {
        public static readonly Dictionary<string, Action> SceneBuilders = new();
        public static readonly List<Exception> Exceptions = new();
        public static event Action OnUpdate;

        static readonly List<MonoBehaviour> _behaviours = new();
        static float _fixedDue;
        static readonly List<(float at, Action act)> _later = new();
        static readonly Dictionary<(System.Type, string), MethodInfo> _methods = new();

        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            foreach (var b in Snapshot())
                if (!b._started && b._awoken && b.isActiveAndEnabled) { b._started = true; Invoke(b, "Start"); }
            // Physics steps of Time.fixedDeltaTime that fit in the time passed: FixedUpdate of every started behaviour, then
            // the bodies move.
            for (_fixedDue += dt; _fixedDue >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; _fixedDue -= Time.fixedDeltaTime)
            {
                foreach (var b in Snapshot()) if (b._started && b.isActiveAndEnabled) Invoke(b, "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            foreach (var b in Snapshot()) if (b._started && b.isActiveAndEnabled) Invoke(b, "Update");
            try { OnUpdate?.Invoke(); } catch (Exception e) { Report(e); }
            foreach (var b in Snapshot()) if (b._started && b.isActiveAndEnabled) Invoke(b, "LateUpdate");
            List<Action> due;
            lock (_later) { due = _later.Where(l => l.at <= Time.time).Select(l => l.act).ToList(); _later.RemoveAll(l => l.at <= Time.time); }
            foreach (var a in due) try { a(); } catch (Exception e) { Report(e); }
            Input.EndFrame();
            lock (_behaviours) _behaviours.RemoveAll(b => b._destroyed);
        }

        // Shaders exist only when the stand-in game adds them (Shader.Find finds these); properties = what HasProperty answers true for.
        public static Shader AddShader(string name, params string[] properties) => new Shader(name, properties);

        public static void Press(KeyCode key) => Input.Press(key);
        public static void Release(KeyCode key) => Input.Release(key);
        // The player settings' input handling without the legacy Input manager: its queries throw, the Input System still reads keys.
        public static bool LegacyInputOff;

        // Destroys every object, forgets behaviours, input and timers, and resets Time and scenes (for tests).
        public static void Reset()
        {
            foreach (var o in Object.AllLive()) if (o is GameObject g && g.transform.parent == null) Object.DestroyNow(g);
            foreach (var o in Object.AllLive()) Object.DestroyNow(o);
            lock (_behaviours) _behaviours.Clear();
            lock (_later) _later.Clear();
            Exceptions.Clear();
            _fixedDue = 0f;
            Input.ResetAll();
            Time.ResetAll();
            SceneManagement.SceneManager.ResetAll();
        }

        internal static IEnumerable<MonoBehaviour> AllBehaviours() { lock (_behaviours) return _behaviours.ToList(); }
        static List<MonoBehaviour> Snapshot() { lock (_behaviours) return _behaviours.Where(b => !b._destroyed).ToList(); }
        internal static void Track(MonoBehaviour m) { lock (_behaviours) _behaviours.Add(m); }
        internal static void Later(float at, Action a) { lock (_later) _later.Add((at, a)); }

        // Calls a parameterless instance method by name, found on the runtime type or its bases (most derived first).
        internal static void Invoke(Behaviour b, string name)
        {
            MethodInfo m;
            var key = (b.GetType(), name);
            lock (_methods)
                if (!_methods.TryGetValue(key, out m))
                {
                    for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && m == null; t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    _methods[key] = m;
                }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }
        static void Report(Exception e) { lock (Exceptions) Exceptions.Add(e); Debug.LogException(e); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - _levelLoadedAt;
        static float _levelLoadedAt;
        internal static void LevelLoaded() => _levelLoadedAt = time;
        /// <summary>
        /// deltaTime always equals unscaledDeltaTime in this stub, because there is no timeScale as
        /// in Unity's Time.
        /// </summary>
        internal static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; frameCount++; }
        internal static void ResetAll() { time = deltaTime = unscaledTime = unscaledDeltaTime = _levelLoadedAt = 0; frameCount = 0; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> _held = new(), _down = new(), _up = new();
        public static bool GetKey(KeyCode key) => Legacy() && _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Legacy() && _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Legacy() && _up.Contains(key);
        static bool Legacy() => Engine.LegacyInputOff ? throw new InvalidOperationException("The legacy Input manager is switched off in the player settings.") : true;
        internal static void Press(KeyCode k) { if (_held.Add(k)) _down.Add(k); }
        internal static void Release(KeyCode k) { if (_held.Remove(k)) _up.Add(k); }
        internal static void EndFrame() { _down.Clear(); _up.Clear(); }
        internal static void ResetAll() { _held.Clear(); EndFrame(); }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub always returns 1080, unlike Unity, which reports the current screen or window
        /// height in pixels.
        /// </summary>
        public static int height => 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        /// <summary>
        /// In this stub the value is only stored; the cursor is not locked, confined or hidden as
        /// in Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name => SceneManager.NameOf(handle);
        /// <summary>
        /// In this stub the index is the position of the scene name in the order first loaded,
        /// starting at 0, and -1 for a name never loaded or for DontDestroyOnLoad; Unity uses the
        /// scene's index in the build settings.
        /// </summary>
        public int buildIndex => SceneManager.IndexOf(handle);
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static int ActiveHandle = 1;
        static int _nextHandle = 2;
        static readonly Dictionary<int, string> _names = new() { [1] = "", [DontDestroyHandle] = "DontDestroyOnLoad" };
        static readonly List<string> _order = new();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new(ActiveHandle);
        internal static string NameOf(int h) => _names.TryGetValue(h, out var n) ? n : "";
        internal static int IndexOf(int h) => h == DontDestroyHandle ? -1 : _order.IndexOf(NameOf(h));

        /// <summary>
        /// This stub loads at once: the old scene's root objects are destroyed, the scene builder
        /// runs, and sceneLoaded is raised before the call returns. Unity's LoadScene completes on
        /// the next frame. An unknown name still loads an empty scene here, where Unity reports an
        /// error.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var old = ActiveHandle;
            foreach (var o in Object.AllLive())
                if (o is GameObject g && !g._destroyed && g.transform.parent == null && g._sceneHandle == old) Object.DestroyNow(g);
            ActiveHandle = _nextHandle++;
            _names[ActiveHandle] = sceneName;
            if (!_order.Contains(sceneName)) _order.Add(sceneName);
            Time.LevelLoaded();
            if (Engine.SceneBuilders.TryGetValue(sceneName, out var build)) build();
            sceneLoaded?.Invoke(new Scene(ActiveHandle), LoadSceneMode.Single);
        }
        internal static void ResetAll() { ActiveHandle = 1; _nextHandle = 2; _order.Clear(); _names.Clear(); _names[1] = ""; _names[DontDestroyHandle] = "DontDestroyOnLoad"; }
    }
}
