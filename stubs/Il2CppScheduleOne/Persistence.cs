// Stand-in for the game's Il2CppScheduleOne.Persistence (+ .Datas, .Loaders) (only what the mod uses): save info, loading, item data.
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath;
        public string OrganisationName;
        public DateTime DateCreated;
        public DateTime DateLastPlayed;
    }

    public class LoadManager : PersistentSingleton<LoadManager>
    {
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<SaveInfo> SaveGames = new SaveInfo[0];
        public static SaveInfo LastPlayedGame;
        public SaveInfo ActiveSaveInfo;
        public bool IsLoading;
        public bool IsGameLoaded;
        public string LoadedGameFolderPath = "";
        float _loadedAt;
        public float TimeSinceGameLoaded => IsGameLoaded ? Time.time - _loadedAt : 0f;

        // The game counts as loaded while its "Main" scene is.
        protected override void Awake()
        {
            base.Awake();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
        }

        void OnDestroy() => UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;

        void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (this == null) return;
            if (scene.name == "Main") { IsGameLoaded = true; _loadedAt = Time.time; }
            else if (scene.name == "Menu") { IsGameLoaded = false; ActiveSaveInfo = null; LoadedGameFolderPath = ""; }
        }

        // Opens the save: loads the "Main" scene with it as the active save.
        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool hideLoadingScreen = false)
        {
            if (info == null || IsLoading) return;
            IsLoading = true;
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info.SavePath ?? "";
            info.DateLastPlayed = DateTime.Now;
            LastPlayedGame = info;
            // Unity's SceneManager.LoadScene only finishes loading the scene on a later frame, so
            // this stub clears IsLoading before "Main" is loaded, while the game's LoadManager
            // keeps IsLoading true for the whole load.
            try { UnityEngine.SceneManagement.SceneManager.LoadScene("Main"); }
            finally { IsLoading = false; }
        }
    }

    public class SaveManager : PersistentSingleton<SaveManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath) { }
    }

    public static class ItemDeserializer
    {
        // Rebuilds an item from the JSON that ItemData.GetJson writes.
        public static ItemInstance LoadItem(string itemString)
        {
            if (string.IsNullOrEmpty(itemString)) return null;
            var o = JObject.Parse(itemString);
            var def = Registry.GetItem((string)o["ID"]);
            if (def == null) return null;
            var item = def.GetDefaultInstance((int?)o["Quantity"] ?? 1);
            if (item is QualityItemInstance q && Enum.TryParse<EQuality>((string)o["Quality"] ?? "", out var quality)) q.Quality = quality;
            if (item is ProductItemInstance p) p.PackagingID = string.IsNullOrEmpty((string)o["PackagingID"]) ? null : (string)o["PackagingID"];
            if (item is CashInstance c) c.Balance = (float?)o["CashBalance"] ?? 0f;
            return item;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SaveData : Il2CppSystem.Object
    {
        [JsonProperty] public string DataType;
        public SaveData() { DataType = GetType().Name; }
        public virtual string GetJson(bool prettyPrint = true) =>
            JsonConvert.SerializeObject(this, prettyPrint ? Formatting.Indented : Formatting.None);
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ItemData : SaveData
    {
        [JsonProperty] public string ID;
        [JsonProperty] public int Quantity;
        public ItemData() { }
        public ItemData(string iD, int quantity) { ID = iD; Quantity = quantity; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class QualityItemData : ItemData
    {
        [JsonProperty] public string Quality;
        public QualityItemData(string iD, int quantity, string quality) : base(iD, quantity) { Quality = quality; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ProductItemData : QualityItemData
    {
        [JsonProperty] public string PackagingID;
        public ProductItemData(string iD, int quantity, string quality, string packagingID) : base(iD, quantity, quality) { PackagingID = packagingID; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class CashData : ItemData
    {
        [JsonProperty] public float CashBalance;
        public CashData(string iD, int quantity, float cashBalance) : base(iD, quantity) { CashBalance = cashBalance; }
    }

    // A named extra block of data saved beside an object's base data.
    public class DynamicSaveDataEntry : Il2CppSystem.Object
    {
        public string Name;
        public string Contents;
    }

    public class DynamicSaveData : SaveData
    {
        public string BaseData;
        public Il2CppSystem.Collections.Generic.List<DynamicSaveDataEntry> AdditionalDatas = new();

        public void AddData(string name, string contents)
        {
            for (int i = 0; i < AdditionalDatas.Count; i++)
                if (AdditionalDatas[i].Name == name) { AdditionalDatas[i].Contents = contents; return; }
            AdditionalDatas.Add(new DynamicSaveDataEntry { Name = name, Contents = contents });
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public class Loader : Il2CppSystem.Object { }

    // Loads a saved mixing station: the saved item's built prefab is copied and initialised under the saved GUID.
    public class MixingStationLoader : Loader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(DynamicSaveData data)
        {
            if (string.IsNullOrEmpty(data?.BaseData)) return;
            var saved = JObject.Parse(data.BaseData);
            var def = Registry.GetItem((string)saved["ItemID"]) as BuildableItemDefinition;
            if (def?.BuiltItem == null) return;
            var station = UnityEngine.Object.Instantiate(def.BuiltItem.gameObject).GetComponent<Il2CppScheduleOne.EntityFramework.GridItem>();
            station?.InitializeGridItem(def.GetDefaultInstance(1), (string)saved["GUID"]);
        }
    }
}
