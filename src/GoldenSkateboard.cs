/*
 * Adds a Golden Off-Road Skateboard by cloning the game's off-road skateboard definition. The
 * cloned prefabs are repainted with a gold copy of the off-road material. The board is then listed
 * at skateboard sellers, along with other custom boards once secret stock is unlocked. AddToSeller
 * calls EnsureRegistered first, so _def is set before the option is built. The gold material is
 * cloned once into _mat and reused for every board that Skin paints. Ridden boards are spawned
 * separately, so OnEquippableUpdate skins each one once, tracked by pointer in Skinned, which
 * Clear empties.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MixingStationMkIII;

internal static class GoldenSkateboard
{
    public const string Id = "goldenoffroadskateboard";

    /// <summary>
    /// This is the prefix of the names given to the cloned prefabs. OnEquippableUpdate uses it to
    /// recognise our equippables.
    /// </summary>
    private const string Marker = "SM Golden Off-Road";

    private static StorableItemDefinition? _def;
    private static Material? _mat;
    private static GameObject? _holder;
    /// <summary>Active skateboards already skinned, keyed by Il2Cpp pointer. Our boards are recognised
    /// by the Equippable root carrying our marker name.</summary>
    private static readonly HashSet<IntPtr> Skinned = new();

    /// <summary>
    /// StartsWith rather than equality, so material names with a suffix after the base name still
    /// match.
    /// </summary>
    private static bool IsOffroadMat(Material? m)
        => m != null && m.name.StartsWith("offroad skateboard mat");

    /// <summary>The game's off-road skateboard definition, found by its skateboard prefab's name.</summary>
    private static StorableItemDefinition? FindSource()
    {
        var all = Singleton<Registry>.Instance.GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            var def = all[i]?.TryCast<StorableItemDefinition>();
            var board = def?.Equippable?.TryCast<Skateboard_Equippable>();
            if (board?.SkateboardPrefab == null) continue;
            // The registered clone is skipped because its equippable was copied from the source
            // and would also match "offroad".
            if (def.ID == Id) continue;
            // The first definition in registry order whose skateboard prefab name contains
            // "offroad", in any case, is chosen.
            if (board.SkateboardPrefab.gameObject.name.ToLowerInvariant().Contains("offroad")) return def;
        }
        return null;
    }

    /// <summary>A copy of the off-road board's material with the gold deck and metal textures. Cloned once,
    /// lazily: the gold mat lookup walks every loaded Material.</summary>
    private static Material? GoldMaterial(GameObject sample)
    {
        // A cached material that Il2Cpp reports as collected is rebuilt rather than reused.
        if (_mat != null && !_mat.WasCollected) return _mat;
        Material? source = null;
        foreach (var renderer in sample.GetComponentsInChildren<Renderer>(true))
            foreach (var m in renderer.sharedMaterials)
                if (IsOffroadMat(m)) { source = m; break; }
        // With no off-road material on the sample there is nothing to copy. Null is returned and
        // Skin leaves the object untouched.
        if (source == null) return null;
        Material? gold = null;
        // The game's gold material is used only for its surface floats. If it is missing, the copy
        // keeps the off-road values.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            if (m != null && m.name == "gold skateboard mat") { gold = m; break; }

        // DontUnloadUnusedAsset keeps the clone alive through unused-asset unloads even when no
        // board is currently showing it.
        var mat = new Material(source) { name = "golden offroad skateboard mat", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _mat = mat;

        var deckTex = ModIcons.LoadTexture("skate_goldoffroad.png");
        var wheelTex = ModIcons.LoadTexture("skate_goldoffroad_metal.png");
        // Both texture names are tried so the deck texture lands whichever of the two the shader
        // exposes.
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
            if (deckTex != null && mat.HasProperty(prop)) mat.SetTexture(prop, deckTex);
        if (wheelTex != null && mat.HasProperty("_MetallicGlossMap"))
        {
            mat.SetTexture("_MetallicGlossMap", wheelTex);
            // The keyword makes the shader sample the metallic map that was just assigned.
            mat.EnableKeyword("_METALLICSPECGLOSSMAP");
        }

        if (gold != null)
            foreach (var prop in new[] { "_Metallic", "_Smoothness", "_GlossMapScale" })
                if (gold.HasProperty(prop) && mat.HasProperty(prop)) mat.SetFloat(prop, gold.GetFloat(prop));
        return mat;
    }

    public static void Skin(GameObject? root)
    {
        if (root == null) return;
        var mat = GoldMaterial(root);
        if (mat == null) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only slots holding the off-road material are swapped. The array is written back only
            // if at least one slot changed.
            var arr = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < arr.Length; i++)
                if (IsOffroadMat(arr[i])) { arr[i] = mat; changed = true; }
            if (changed) renderer.sharedMaterials = arr;
        }
    }

    /// <summary>Creates the definition on first use. The equippable and stored prefabs are instantiated
    /// from the source skateboard's and skinned gold.</summary>
    public static void EnsureRegistered()
    {
        var registry = Singleton<Registry>.Instance;
        if (registry == null) return;
        try
        {
            // When the ID already exists, only _def is filled in, so repeated calls never register
            // a second copy.
            if (Registry.ItemExists(Id))
            {
                _def ??= Registry.GetItem(Id)?.TryCast<StorableItemDefinition>();
                return;
            }
            var src = FindSource();
            if (src == null)
            {
                Mod.Log.Warning("Off-road skateboard not found; Golden Off-Road Skateboard not registered.");
                return;
            }
            // Instantiating the definition copies all of its fields. The identity, text and price
            // are then overwritten so it does not collide with the source.
            var def = UnityEngine.Object.Instantiate(src);
            def.name = "GoldenOffRoadSkateboard";
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;
            def.ID = Id;
            def.Name = "Golden Off-Road Skateboard";
            def.Description = "A premium all-terrain board pairing oversized wheels with a solid gold deck.";
            def.BasePurchasePrice = ModConfig.GoldenSkateboardPrice;

            var tex = ModIcons.Load("skate_goldoffroad_icon.png", "Golden Off-Road Skateboard Icon");
            if (tex != null) def.Icon = tex;

            // The holder is inactive, so the prefab copies parented to it stay dormant.
            // DontDestroyOnLoad keeps them across scene loads.
            if (_holder == null || _holder.WasCollected)
            {
                _holder = new GameObject("Schedule Maintenance skateboard prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            if (src.Equippable != null)
            {
                var eq = UnityEngine.Object.Instantiate(src.Equippable.gameObject, _holder.transform);
                eq.name = "SM Golden Off-Road (equipped)";
                Skin(eq);
                def.Equippable = eq.GetComponent<Equippable>();
            }
            if (src.StoredItem != null)
            {
                var st = UnityEngine.Object.Instantiate(src.StoredItem.gameObject, _holder.transform);
                st.name = "SM Golden Off-Road (stored)";
                Skin(st);
                def.StoredItem = st.GetComponent<StoredItem>();
            }

            // Registration comes last, so a failure in any earlier step leaves nothing
            // half-registered.
            registry.AddToRegistry(def);
            _def = def;
            Mod.Log.Msg($"Registered '{Id}' (cloned from '{src.ID}'), ${ModConfig.GoldenSkateboardPrice}.");
        }
        catch (Exception ex) { Mod.Log.Error($"Failed to register the Golden Off-Road Skateboard: {ex}"); }
    }

    public static void AddToSeller(DialogueController_SkateboardSeller? seller)
    {
        try
        {
            EnsureRegistered();
            var options = seller?.Options;
            // If registration failed or the seller has no option list, the seller is left
            // unchanged.
            if (_def == null || options == null) return;
            var newOptions = new List<DialogueController_SkateboardSeller.Option>
            {
                new()
                {
                    Name = _def.Name, Price = ModConfig.GoldenSkateboardPrice, IsAvailable = true,
                    NotAvailableReason = "", Item = _def
                }
            };
            var unlocked = SecretStock.Unlocked;
            if (unlocked)
            {
                var bb = BoostBoard.Option(); if (bb != null) newOptions.Add(bb);
                newOptions.AddRange(HoverBoards.Options());
            }

            // While secret stock is locked, any boost or hover board options already in the list
            // are removed, so they are not offered.
            var hidden = new HashSet<string> { BoostBoard.Id, HoverBoards.Proto.Id, HoverBoards.Advanced.Id };
            if (!unlocked)
                for (int i = options.Count - 1; i >= 0; i--)
                    if (options[i]?.Item != null && hidden.Contains(options[i].Item.ID))
                        options.RemoveAt(i);

            // The insert point is just after the last remaining option whose item name contains
            // "off". For example, [Cruiser, Off-Road, Lightweight] gives insert 1 then 2, placing
            // the new board right after Off-Road. With no such option, new boards go at the end.
            int insert = -1;
            for (int i = 0; i < options.Count; i++)
                if (options[i]?.Item?.Name != null && options[i].Item.ID != Id && !hidden.Contains(options[i].Item.ID)
                    && options[i].Item.Name.ToLowerInvariant().Contains("off"))
                    insert = i;
            insert = insert < 0 ? options.Count : insert + 1;
            foreach (var opt in newOptions)
            {
                // An option already present is not added again. Instead the next new option is
                // placed after it, which keeps repeated calls idempotent and in order.
                int placed = -1;
                for (int i = 0; i < options.Count; i++)
                    if (options[i]?.Item?.ID == opt.Item.ID) placed = i;
                if (placed >= 0) { insert = placed + 1; continue; }   // already listed: keep its slot
                // The position is clamped to the list end before inserting.
                options.Insert(Math.Min(insert, options.Count), opt);
                insert++;
                Mod.Log.Msg($"{opt.Name} (${opt.Price}) added to a skateboard seller.");
            }
        }
        catch (Exception ex) { Mod.Log.Error($"Failed to add the custom skateboards to the seller: {ex}"); }
    }

    public static void OnEquippableUpdate(Skateboard_Equippable? eq)
    {
        if (eq == null || !eq.gameObject.name.StartsWith(Marker)) return;   // one name test per equippable per frame
        var board = eq.ActiveSkateboard;
        // Each active board is painted once per pointer, not every frame.
        if (board == null || Skinned.Contains(board.Pointer)) return;
        Skinned.Add(board.Pointer);
        Skin(board.gameObject);
    }

    /// <summary>
    /// After clearing, any board still active is repainted on its next update.
    /// </summary>
    public static void Clear() => Skinned.Clear();
}
