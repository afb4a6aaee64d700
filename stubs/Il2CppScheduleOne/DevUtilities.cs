// Stand-in for the game's Il2CppScheduleOne.DevUtilities (only what the mod uses): the singleton bases.
using UnityEngine;
using Il2CppFishNet.Object;

namespace Il2CppScheduleOne.DevUtilities
{
    // Instance is the live component set in Awake, else the first live one found.
    public class Singleton<T> : MonoBehaviour where T : UnityEngine.Object
    {
        static T _instance;
        public static T Instance
        {
            get { if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>(); return _instance; }
            protected set => _instance = value;
        }
        protected virtual void Awake() { if (_instance == null) _instance = this as T; }
    }

    // Survives scene loads.
    public class PersistentSingleton<T> : Singleton<T> where T : UnityEngine.Object
    {
        protected override void Awake()
        {
            base.Awake();
            if (Instance == this as T && transform.parent == null) DontDestroyOnLoad(gameObject);
        }
    }

    // The player's own components, found as any singleton is.
    public class PlayerSingleton<T> : Singleton<T> where T : UnityEngine.Object { }

    public class NetworkSingleton<T> : NetworkBehaviour where T : UnityEngine.Object
    {
        static T _instance;
        public static T Instance
        {
            get { if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>(); return _instance; }
            protected set => _instance = value;
        }
        protected virtual void Awake() { if (_instance == null) _instance = this as T; }
    }
}
