using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Events;

namespace MixingStationMkIII;

/// <summary>
/// A bunk bed built over a vanilla bed. The single bed's renderers are
/// hidden and the bunk model is drawn in their place.
///
/// The bed's own home serves the lower bunk; an added home serves the
/// upper one. An employee moved to the upper bunk is remembered in a map
/// keyed on the save folder and the bunk's Guid.
///
/// The bed's storage is doubled and each bunk gets its own locker view
/// (<see cref="LocalView"/>) over its half of the slots.
/// </summary>
internal static class BunkBed
{
    public const string Id = "bunkbed";
    public const string DisplayName = "Bunk Bed";
    private const string Description =
        "A compact steel bunk bed with space for two.";

    /// <summary>The registered bunk bed definition.</summary>
    private static BuildableItemDefinition? _def;

    /// <summary>The ID of the vanilla bed definition the bunk bed is registered from.</summary>
    private static string? _sourceId;

    /// <summary>The game's own materials, by name (<see cref="GameMaterial"/>).</summary>
    private static Dictionary<string, Material>? _gameMats;

    /// <summary>The parent of every locker view.</summary>
    private static Transform? _viewHolder;

    private static readonly Model.ModelFile Model = new("bunkbed.bin", DisplayName);
    /// <summary>
    /// Keyed on the native object pointer, not on the managed wrapper, so a lookup finds the entry
    /// whichever wrapper of the same bed, home or storage is passed in.
    /// </summary>
    private static readonly Dictionary<nint, Bunk> ByBed = new();
    private static readonly Dictionary<nint, Bunk> ByHome = new();
    private static readonly HashSet<nint> LocalStorages = new();

    /// <summary>One material per fabric texture, shared by every bunk.</summary>
    private static readonly Dictionary<string, Material> FabricMats = new();

    private static Transform ViewHolder
    {
        get
        {
            // WasCollected means the native holder was destroyed, for example with its scene; a
            // new one is made instead of using the dead reference.
            if (_viewHolder == null || _viewHolder.WasCollected)
                _viewHolder = new GameObject("Schedule Maintenance locker views").transform;
            return _viewHolder;
        }
    }

    /// <summary>Builds the bunk model on the placement ghost.</summary>
    public static void ApplyToGhost(GameObject ghost) => BuildVisual(ghost.transform);

    /// <summary>True when the item instance is a bunk bed.</summary>
    public static bool IsBunk(ItemInstance? item) =>
        item != null && item.ID == Id;

    /// <summary>True when the view belongs to one of the bunks.</summary>
    public static bool IsLocalStorage(StorageEntity? s) =>
        s != null && LocalStorages.Contains(s.Pointer);

    /// <summary>
    /// Registers the bunk bed from the first vanilla bed definition that
    /// carries a bed, a home and a storage. When it is already registered,
    /// its definition is looked up instead.
    /// </summary>
    public static void EnsureRegistered()
    {
        try
        {
            Registry registry = Singleton<Registry>.Instance;
            if (registry == null) return;
            // A second call, such as one per shop listing, finds the item already registered and
            // only fills in a missing definition.
            if (Registry.ItemExists(Id))
            {
                _def ??= Registry.GetItem(Id)?.TryCast<BuildableItemDefinition>();
                return;
            }

            var items = registry.GetAllItems();
            BuildableItemDefinition? source = null;
            // The loop stops at the first matching bed, so the earliest qualifying definition in
            // the registry is the source.
            for (int i = 0; i < items.Count && source == null; i++)
            {
                var d = items[i]?.TryCast<BuildableItemDefinition>();
                // The bunk bed's own definition is skipped, so it never becomes its own source.
                if (d?.BuiltItem == null || d.ID == Id) continue;
                if (d.BuiltItem.GetComponent<Bed>() == null) continue;
                if (d.BuiltItem.GetComponent<EmployeeHome>() == null) continue;
                if (d.BuiltItem.GetComponent<PlaceableStorageEntity>() == null) continue;
                source = d;
            }
            if (source == null)
            {
                Mod.Log.Warning("Vanilla bed definition not found; Bunk Bed not registered.");
                return;
            }

            _sourceId = source.ID;
            _def = ModItems.Register(source, Id, DisplayName, Description, "bunkbed.png",
                ModConfig.BunkPrice, ModItems.Rank(ModConfig.BunkRank, ModConfig.BunkRankTier,
                    ERank.Hustler));
        }
        catch (System.Exception e) { Mod.Log.Error($"Failed to register the Bunk Bed: {e}"); }
    }

    /// <summary>Lists the Bunk Bed in the shop, registering it first if needed.</summary>
    public static void AddShopListing(ShopInterface shop)
    {
        try
        {
            EnsureRegistered();
            ModItems.AddListing(shop, _def, _sourceId, ModConfig.BunkPrice);
        }
        catch (System.Exception e) { Mod.Log.Error($"Failed to add the Bunk Bed listing: {e}"); }
    }

    /// <summary>The bunk a placed bed belongs to, or null for a vanilla bed.</summary>
    public static Bunk? Get(BuildableItem? item) =>
        item != null && ByBed.TryGetValue(item.Pointer, out var b) ? b : null;

    /// <summary>
    /// The bunk that owns a home - the bed's home or its upper home - or
    /// null for any other home.
    /// </summary>
    public static Bunk? GetByHome(EmployeeHome? home) =>
        home != null && ByHome.TryGetValue(home.Pointer, out var b) ? b : null;

    /// <summary>
    /// Turns a placed bed into a bunk bed: the model, the game's materials,
    /// doubled storage slots with a locker view per bunk, and a home,
    /// clipboard and briefcase for the upper bunk. Runs once per bed.
    /// </summary>
    public static void Setup(PlaceableStorageEntity bed)
    {
        try
        {
            // Runs once per bed; a bed already set up keeps its doubled slots and is not doubled
            // again.
            if (ByBed.ContainsKey(bed.Pointer)) return;

            var root = bed.transform;
            var storage = bed.StorageEntity;
            var lower = root.GetComponent<EmployeeHome>();
            // Without either, the bed is left as it is, with no model and no registration.
            if (storage == null || lower == null)
            {
                Mod.Log.Warning("Bunk Bed: bed storage or home missing.");
                return;
            }

            // --- The model. ---
            var parts = BuildVisual(root);

            // --- Game materials for the linen, the steel and the blankets. ---
            ApplyGameMaterials(root, parts, lower);

            // --- The storage: the bed's slots are the lower bunk's lockers;
            // as many new slots are the upper bunk's. ---
            int n = storage.ItemSlots.Count;
            // n is read before the loop, so the upper view starts right after the bed's original
            // slots. With n = 8 the lower bunk gets slots 0–7 and the upper bunk 8–15.
            for (int i = 0; i < n; i++)
            {
                var slot = new ItemSlot();
                slot.SetSlotOwner(storage.Cast<IItemSlotOwner>());
            }
            // The slot count follows the slot list after the new slots are added.
            storage.SlotCount = storage.ItemSlots.Count;

            // One view per bunk.
            var lowerStorage = LocalView(root, "Lower Locker", storage, 0, n);
            var upperStorage = LocalView(root, "Upper Locker", storage, n, n);

            // --- The upper bunk's home, configured like the bed's home
            // before it is activated. ---
            var upperHome = new GameObject("Upper Bunk Home");
            // Unity defers Awake on an inactive object, so the added home is configured before its
            // own startup runs at the activation further down.
            upperHome.SetActive(false);
            upperHome.transform.SetParent(root, false);
            var upper = upperHome.AddComponent<EmployeeHome>();
            upper.HomeType = lower.HomeType;
            upper.Storage = upperStorage;
            upper.SpecificMat_Default = lower.SpecificMat_Default;
            upper.SpecificMat_Botanist = lower.SpecificMat_Botanist;
            upper.SpecificMat_Chemist = lower.SpecificMat_Chemist;
            upper.SpecificMat_Packager = lower.SpecificMat_Packager;
            upper.SpecificMat_Cleaner = lower.SpecificMat_Cleaner;
            // The added home gets its own event object instead of sharing the bed home's.
            upper.onAssignedEmployeeChanged = new UnityEvent();

            // The bed's own home serves the lower bunk.
            lower.Storage = lowerStorage;
            // Each home shows its employee on its own blanket.
            if (parts.TryGetValue("BlanketLower", out var lowerBlanket))
                lower.EmployeeSpecificMeshes =
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MeshRenderer>(
                        new[] { lowerBlanket });
            // A blanket part missing from the model leaves that home without employee-specific
            // meshes.
            if (parts.TryGetValue("BlanketUpper", out var upperBlanket))
                upper.EmployeeSpecificMeshes =
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MeshRenderer>(
                        new[] { upperBlanket });

            // --- The clipboard and the briefcase: one of each more for the
            // upper bunk, each aimed at its own home and storage. ---
            var clipboard = root.Find("EmployeeStuff/Clipboard");
            if (clipboard != null)
            {
                Place(clipboard, root, "LowerClipboard");
                // One copy more, for the upper bunk.
                var upperClip = Object.Instantiate(clipboard.gameObject, clipboard.parent);
                upperClip.name = "Clipboard (upper)";
                Place(upperClip.transform, root, "UpperClipboard");
                upperClip.SetActive(false);
                upper.Clipboard = upperClip;
                upper.MugshotSprite = upperClip.transform.Find("Mugshot")
                    ?.GetComponent<SpriteRenderer>();
                upper.NameLabel = upperClip.transform.Find("Name")
                    ?.GetComponent<TextMeshPro>();
            }

            // Stays null when the bed has no briefcase, and the bunk then carries none.
            GameObject? upperCase = null;
            var briefcase = root.Find("EmployeeStuff/Heavy duty briefcase");
            if (briefcase != null)
            {
                Place(briefcase, root, "LowerLocker");
                SetCaseStorage(briefcase.gameObject, lowerStorage);
                upperCase = Object.Instantiate(briefcase.gameObject, briefcase.parent);
                upperCase.name = "Heavy duty briefcase (upper)";
                Place(upperCase.transform, root, "UpperLocker");
                SetCaseStorage(upperCase, upperStorage);
                upperCase.SetActive(false);
            }

            // Activated only after storage, materials, clipboard and briefcase are set.
            upperHome.SetActive(true);

            // --- Registration. ---
            var bunk = new Bunk
            {
                Bed = bed,
                Lower = lower,
                Upper = upper,
                LowerStorage = lowerStorage,
                UpperStorage = upperStorage,
                UpperCase = upperCase,
                Guid = bed.GUID.ToString(),
            };
            // Registered only after every step above has succeeded; an exception before this point
            // leaves the bed out of both maps.
            ByBed[bed.Pointer] = bunk;
            ByHome[lower.Pointer] = bunk;
            ByHome[upper.Pointer] = bunk;
            // A change in the storage refreshes both homes' storage text.
            storage.onContentsChanged += (System.Action)(() =>
            {
                try
                {
                    if (bunk.Lower != null) bunk.Lower.UpdateStorageText();
                    if (bunk.Upper != null) bunk.Upper.UpdateStorageText();
                }
                catch { /* game bookkeeping on a vanishing bed */ }
            });
            Mod.Log.Msg($"Bunk Bed {bunk.Guid} ready ({n} locker slots per bunk).");
        }
        catch (System.Exception e) { Mod.Log.Error($"Bunk Bed setup failed: {e}"); }
    }

    /// <summary>
    /// The bunk model over the vanilla bed: every renderer of the single
    /// bed is hidden and the model is built in its place.
    /// </summary>
    private static Dictionary<string, MeshRenderer> BuildVisual(Transform root)
    {
        // Disabled, not destroyed, inactive children included, so the vanilla bed's materials can
        // still be read from it afterwards.
        var single = root.Find("singlebed");
        if (single != null)
            foreach (var r in single.GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = false;

        return Model.Build(root);
    }

    /// <summary>
    /// The model's parts take the game's own materials: the vanilla bed's
    /// sheet and pillow materials with the mod's fabric textures, the
    /// game's metal materials for the frame, and the vanilla blanket (or
    /// the home's default material) for both blankets.
    /// </summary>
    private static void ApplyGameMaterials(
        Transform root, Dictionary<string, MeshRenderer> parts,
        EmployeeHome lower)
    {
        // Null when the child or its renderer is missing.
        Material? Vanilla(string child) =>
            root.Find("singlebed/" + child)?.GetComponent<MeshRenderer>()?.sharedMaterial;

        if (parts.TryGetValue("Static", out var staticPart))
        {
            Model.Replace(staticPart, "Static", "SM Bunk sheet",
                Fabric(Vanilla("Sheet"), "fabric_sheet.png"));
            Model.Replace(staticPart, "Static", "SM Bunk pillow",
                Fabric(Vanilla("Pillow"), "fabric_pillow.png"));
            Model.Replace(staticPart, "Static", "SM Bunk steel",
                GameMaterial("metal_lightgrey_mat"));
            Model.Replace(staticPart, "Static", "SM Bunk slats",
                GameMaterial("metal_mediumgrey_mat"));
            Model.Replace(staticPart, "Static", "SM Bunk feet",
                GameMaterial("metal light black"));
        }

        // Both bunks wear the same blanket.
        var blanket = Vanilla("Blanket") ?? lower.SpecificMat_Default;
        foreach (var name in new[] { "BlanketLower", "BlanketUpper" })
        {
            if (parts.TryGetValue(name, out var r))
                Model.Replace(r, name, "SM Blanket", blanket);
        }
    }

    /// <summary>
    /// A copy of the vanilla fabric material carrying the mod's
    /// <paramref name="tileResource"/> texture, made once per texture.
    /// Without the texture the vanilla material is used.
    /// </summary>
    private static Material? Fabric(Material? vanilla, string tileResource)
    {
        if (vanilla == null) return null;
        if (FabricMats.TryGetValue(tileResource, out var cached)
            && cached != null && !cached.WasCollected) return cached;
        var tex = ModIcons.LoadTexture(tileResource);
        // Nothing is cached on this path, so loading the texture is tried again on the next call.
        if (tex == null) return vanilla;
        // DontUnloadUnusedAsset keeps the shared copy alive through the unloading of unused
        // assets.
        cached = new Material(vanilla) { name = "Bunk " + tileResource, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Covers both texture property names. Scale 1 and offset 0 stop the vanilla tiling from
        // carrying over to the new texture.
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
        {
            if (cached.HasProperty(prop))
            {
                cached.SetTexture(prop, tex);
                cached.SetTextureScale(prop, Vector2.one);
                cached.SetTextureOffset(prop, Vector2.zero);
            }
        }
        FabricMats[tileResource] = cached;
        return cached;
    }

    /// <summary>
    /// A material from the game, by name. The list is gathered with
    /// <c>Resources.FindObjectsOfTypeAll</c> and gathered again once one
    /// of its materials is gone.
    /// </summary>
    private static Material? GameMaterial(string name)
    {
        // The whole cache is rebuilt as soon as any one entry has been collected.
        if (_gameMats == null || _gameMats.Values.Any(m => m == null || m.WasCollected))
        {
            _gameMats = new();
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && !_gameMats.ContainsKey(m.name)) _gameMats[m.name] = m;
        }
        if (_gameMats.TryGetValue(name, out var mat)) return mat;
        Mod.Log.Warning($"Bunk Bed: game material '{name}' not loaded; keeping the flat colour.");
        return null;
    }

    /// <summary>Moves an item to a model anchor, in the bed's frame.</summary>
    private static void Place(Transform t, Transform bedRoot, string anchor)
    {
        // Without the anchor the item stays where the vanilla bed put it. The anchor is in the
        // bed's local space, so the bed's rotation and scale apply.
        if (Model.TryAnchor(anchor, out var pos, out _))
            t.position = bedRoot.TransformPoint(pos);
    }

    /// <summary>Points a briefcase's storage interactables at a locker view.</summary>
    private static void SetCaseStorage(GameObject briefcase, StorageEntity storage)
    {
        foreach (var si in briefcase.GetComponentsInChildren<StorageEntityInteractable>(true))
            si.StorageEntity = storage;
    }

    /// <summary>
    /// A storage entity serving <paramref name="count"/> of
    /// <paramref name="source"/>'s slots from <paramref name="start"/> as
    /// its own: its slot list holds the source's own ItemSlot objects. It
    /// takes the source's name, rows and access settings, sits at the
    /// bed's position under the view holder, and is marked as a local
    /// storage.
    /// </summary>
    private static StorageEntity LocalView(Transform root, string name,
        StorageEntity source, int start, int count)
    {
        // The instance ID in the name tells apart the views of different beds.
        var o = new GameObject($"{name} ({root.GetInstanceID()})");
        o.SetActive(false);   // configured before it is activated
        // The views hang under the shared holder, not the bed, so Prune destroys them when the bed
        // is gone.
        o.transform.SetParent(ViewHolder, false);
        o.transform.position = root.position;
        var view = o.AddComponent<StorageEntity>();
        view.StorageEntityName = source.StorageEntityName;
        view.StorageEntitySubtitle = source.StorageEntitySubtitle;
        view.SlotCount = count;
        view.DisplayRowCount = source.DisplayRowCount;
        view.AccessSettings = source.AccessSettings;
        view.MaxAccessDistance = source.MaxAccessDistance;
        view.SlotsAreFilterable = source.SlotsAreFilterable;
        // Never emptied on sleep, whatever the source's setting.
        view.EmptyOnSleep = false;
        // Marked before activation, so IsLocalStorage is already true for it by then.
        LocalStorages.Add(view.Pointer);
        o.SetActive(true);
        // Its own slots: the bunk's share of the source's slots.
        var slots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        // Clipped at the source's slot count, so a short source gives the view fewer than count
        // slots.
        for (int i = start; i < start + count && i < source.ItemSlots.Count; i++)
            slots.Add(source.ItemSlots[i]);
        // The backing field is replaced directly. The view then holds the bed storage's own slot
        // objects, so an item put in through a view is in the bed's storage.
        view._ItemSlots_k__BackingField = slots;
        return view;
    }

    /// <summary>Before a home change: the bunk and who held each of its bunks.</summary>
    public static AssignState Capture(BuildableItem? newItem)
    {
        var b = Get(newItem);
        // A vanilla bed gives the default state, whose null Bunk makes AfterHomeChanged do
        // nothing.
        return b == null
            ? default
            : new AssignState
            {
                Bunk = b,
                LowerPrev = b.Lower.AssignedEmployee,
                UpperPrev = b.Upper.AssignedEmployee,
            };
    }

    /// <summary>
    /// After a home change on a bunk bed: the employee the game put in
    /// the bed's home is moved to the upper bunk, the lower bunk gets its
    /// previous employee back, the config's home becomes the upper bunk
    /// and the choice is remembered. Otherwise a remembered upper bunk
    /// for this employee is forgotten.
    /// </summary>
    public static void AfterHomeChanged(EntityConfiguration config, AssignState st)
    {
        var bunk = st.Bunk;
        if (bunk == null) return;
        // The game has just put the picked employee in the bed's home, so whoever is there now is
        // the candidate for the upper bunk.
        var upper = bunk.Lower.AssignedEmployee;
        if (upper == null) return;
        var key = MapKey(bunk);
        var guid = upper.GUID.ToString();

        bool Same(Employee? a, Employee? c) =>
            a != null && c != null && a.Pointer == c.Pointer;
        // An upper-bunk pick happens when the upper bunk is empty or already holds this employee,
        // and either the lower bunk held someone else or it was empty with this employee
        // remembered here. Example: A sleeps below and B picks the bed; B moves up and A gets the
        // lower bunk back.
        if ((st.UpperPrev != null && !Same(st.UpperPrev, upper)) ||
            (!Same(st.UpperPrev, upper) &&
             (st.LowerPrev == null || Same(st.LowerPrev, upper)) &&
                (st.LowerPrev != null || !Mapping.TryGetValue(key, out var g) || g != guid)))
        {
            // Not an upper bunk pick: forget a remembered one.
            if (Mapping.TryGetValue(key, out var old) && old == guid)
            {
                Mapping.Remove(key);
                SaveMapping();
            }
            return;
        }

        // When the lower bunk already held this same employee, it is left empty rather than handed
        // back to them.
        bunk.Lower.SetAssignedEmployee(Same(st.LowerPrev, upper) ? null : st.LowerPrev);
        bunk.Upper.SetAssignedEmployee(upper);
        // The employee's configuration then names the upper home, matching where they sleep.
        SetConfigHome(config, bunk.Upper);
        // The file is written only when the remembered employee changes.
        if (!Mapping.TryGetValue(key, out var cur) || cur != guid)
        {
            Mapping[key] = guid;
            SaveMapping();
        }
        Mod.Log.Msg($"Bunk Bed {bunk.Guid}: {upper.FirstName} sleeps on the upper bunk.");
    }

    /// <summary>
    /// After any home's assignment: a bunk's upper briefcase shows while
    /// the upper bunk has someone. Other homes are left alone.
    /// </summary>
    public static void HomeAssigned(EmployeeHome home, Employee? employee)
    {
        if (home == null || !ByHome.TryGetValue(home.Pointer, out var bunk)) return;
        if (bunk.Upper == null || bunk.Upper.Pointer != home.Pointer || bunk.UpperCase == null) return;
        bunk.UpperCase.SetActive(employee != null);
    }

    /// <summary>Sets the home on whichever job configuration the config is.</summary>
    private static void SetConfigHome(EntityConfiguration config, EmployeeHome home)
    {
        if (config.TryCast<BotanistConfiguration>() is { } b)
            b.AssignedHome = home;
        else if (config.TryCast<ChemistConfiguration>() is { } c)
            c.assignedHome = home;
        else if (config.TryCast<PackagerConfiguration>() is { } p)
            p.assignedHome = home;
        else if (config.TryCast<CleanerConfiguration>() is { } cl)
            cl.assignedHome = home;
    }

    /// <summary>
    /// A bunk bed is valid while either bunk is free; with both taken it
    /// is not, and the reason names both employees.
    /// </summary>
    public static void AdjustValidity(BuildableItem? obj, ref bool result, ref string reason)
    {
        var b = Get(obj);
        // Vanilla beds keep the game's own verdict.
        if (b == null) return;
        var lower = b.Lower.AssignedEmployee;
        var upper = b.Upper.AssignedEmployee;
        if (lower == null || upper == null)
        {
            // With a bunk free, the bed counts as valid even if the game's own check said
            // otherwise.
            result = true;
            reason = string.Empty;
            return;
        }
        result = false;
        reason = $"Both bunks are taken ({lower.FirstName} and {upper.FirstName})";
    }

    /// <summary>The save folder, and the bunk's placement Guid within it.</summary>
    private static string MapKey(Bunk b)
    {
        string folder = "";
        try { folder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? ""; }
        catch { /* nothing loaded */ }
        // One file serves every save. The folder part keeps the same bed Guid in two saves apart.
        return folder + "|" + b.Guid;
    }

    private static string MapFile =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", "bunks.json");

    private static Dictionary<string, string>? _mapping;

    /// <summary>
    /// Loaded lazily on first use. An unreadable file gives an empty map, which the next save
    /// writes over.
    /// </summary>
    private static Dictionary<string, string> Mapping => _mapping ??= LoadMapping();

    private static Dictionary<string, string> LoadMapping()
    {
        try
        {
            if (File.Exists(MapFile))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(MapFile)) ?? new();
        }
        catch (System.Exception e) { Mod.Log.Warning("Could not read " + MapFile + ": " + e.Message); }
        return new();
    }

    private static void SaveMapping()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MapFile)!);
            File.WriteAllText(MapFile, JsonSerializer.Serialize(Mapping,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception e) { Mod.Log.Warning("Could not write " + MapFile + ": " + e.Message); }
    }

    private static float _prune;

    /// <summary>Prunes the bunks whose bed is gone, every five seconds.</summary>
    public static void Update(float dt)
    {
        // _prune starts at zero, so the first call prunes at once.
        _prune -= dt;
        if (_prune > 0f) return;
        _prune = 5f;
        Prune();
    }

    /// <summary>
    /// Drops every bunk whose bed is gone: its locker views are destroyed
    /// and its bed and homes are forgotten.
    /// </summary>
    public static void Prune()
    {
        // The list is copied first because the maps are changed inside the loop.
        foreach (var kv in ByBed.Where(kv => kv.Value.Bed == null || kv.Value.Bed.WasCollected).ToList())
        {
            var b = kv.Value;
            foreach (var st in new[] { b.LowerStorage, b.UpperStorage })
                if (st != null && !st.WasCollected)
                {
                    LocalStorages.Remove(st.Pointer);
                    Object.Destroy(st.gameObject);
                }
            ByBed.Remove(kv.Key);
            // Home entries are matched on the Bunk reference, so both homes are dropped.
            foreach (var key in ByHome.Where(x => x.Value == b).Select(x => x.Key).ToList())
                ByHome.Remove(key);
        }
    }

    public static IEnumerable<Bunk> Placed() =>
        ByBed.Values.Where(x => x.Bed != null && !x.Bed.WasCollected);

    /// <summary>Forgets every bunk and locker view.</summary>
    public static void Clear()
    {
        // The remembered upper bunks stay in the map file; only the in-memory bunks are dropped.
        ByBed.Clear();
        ByHome.Clear();
        LocalStorages.Clear();
    }

    /// <summary>Who held each bunk before a home change.</summary>
    public struct AssignState
    {
        /// <summary>
        /// Null when the home change was not onto a bunk bed.
        /// </summary>
        public Bunk? Bunk;
        public Employee? LowerPrev;
        public Employee? UpperPrev;
    }
}

internal sealed class Bunk
{
    public PlaceableStorageEntity Bed;
    public EmployeeHome Lower, Upper;
    public StorageEntity LowerStorage, UpperStorage;
    public GameObject UpperCase;
    public string Guid;
}
