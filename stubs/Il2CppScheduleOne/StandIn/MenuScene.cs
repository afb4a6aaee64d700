// Stand-in for the game's "Menu" scene (stand-in only): the load and save managers (kept across scenes) and the list
// of saved games the menu offers. Saving to disk is not emulated: a save is its info.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static class MenuScene
    {
        // The saved games on this machine (tests may replace them before loading "Menu").
        public static readonly List<SaveInfo> Saves = new()
        {
            new SaveInfo { SavePath = Path.Combine("Saves", "SaveGame_1"), OrganisationName = "First Organisation", DateCreated = new DateTime(2025, 1, 10), DateLastPlayed = new DateTime(2025, 3, 1) },
            new SaveInfo { SavePath = Path.Combine("Saves", "SaveGame_2"), OrganisationName = "Second Organisation", DateCreated = new DateTime(2025, 2, 20), DateLastPlayed = new DateTime(2025, 4, 15) },
        };

        public static void Build()
        {
            EnsureLoadManager();
            LoadManager.SaveGames = Saves.ToArray();
            LoadManager.LastPlayedGame = Saves.OrderByDescending(s => s.DateLastPlayed).FirstOrDefault();
        }

        public static void EnsureLoadManager()
        {
            if (LoadManager.Instance == null) new GameObject("LoadManager").AddComponent<LoadManager>();
            if (SaveManager.Instance == null) new GameObject("SaveManager").AddComponent<SaveManager>();
        }

        public static SaveInfo LatestSave()
        {
            if (Saves.Count == 0) Saves.Add(new SaveInfo { SavePath = Path.Combine("Saves", "SaveGame_1"), OrganisationName = "Organisation", DateCreated = DateTime.Now, DateLastPlayed = DateTime.Now });
            return Saves.OrderByDescending(s => s.DateLastPlayed).First();
        }
    }

    // The game's scenes, as the engine's scene loader finds them.
    static class Scenes
    {
#pragma warning disable CA2255 // the stand-in game registers its scenes as soon as the stubs assembly loads
        [ModuleInitializer]
        internal static void Register()
        {
            Engine.SceneBuilders["Menu"] = MenuScene.Build;
            Engine.SceneBuilders["Main"] = MainScene.Build;
        }
#pragma warning restore CA2255
    }
}
