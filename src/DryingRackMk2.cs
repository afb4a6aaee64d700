using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MixingStationMkIII;

/// <summary>
/// Only racks placed from the MkII item are upgraded. Stock racks keep their stock behaviour.
/// </summary>
[HarmonyPatch(typeof(DryingRack), nameof(DryingRack.InitializeGridItem))]
internal static class DryingRackInitPatch
{
    private static void Postfix(DryingRack __instance, ItemInstance instance, string GUID)
    {
        // Racks loaded from a save come through here too, with their GUID, so their extra slots
        // can be restored.
        if (instance?.ID == StationItems.DryingRackId)
        {
            DryingRackMk2.Attach(__instance, GUID);
        }
    }
}

[HarmonyPatch(typeof(DryingRackInterface), nameof(DryingRackInterface.Open))]
internal static class DryingRackOpenPatch
{
    private static void Postfix(DryingRackInterface __instance) => DryingRackMk2.ExtraSlotUi(__instance);
}

[HarmonyPatch(typeof(DryingRackInterface), nameof(DryingRackInterface.Close))]
internal static class DryingRackClosePatch
{
    /// <summary>
    /// A null window tears down the copied slot bays and puts the moved captions back.
    /// </summary>
    private static void Postfix() => DryingRackMk2.ExtraSlotUi(null);
}

[HarmonyPatch(typeof(DryingRackInterface), nameof(DryingRackInterface.Insert))]
internal static class DryingRackInsertPatch
{
    private static void Postfix(DryingRackInterface __instance) => DryingRackMk2.AfterInsert(__instance?.Rack);
}

[HarmonyPatch(typeof(DryingRack), nameof(DryingRack.OnTimePass))]
internal static class DryingRackTimePatch
{
    /// <summary>
    /// The minutes are scaled before the rack sees them, so its own drying code runs on the larger
    /// number.
    /// </summary>
    private static void Prefix(DryingRack __instance, ref int minutes) => DryingRackMk2.ScaleMinutes(__instance, ref minutes);
}

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.GetCapacityForItem))]
internal static class DryingRackSlotCapacityPatch
{
    /// <summary>
    /// This runs for every ItemSlot in the game, so the handler has to return quickly for slots
    /// that aren't its own.
    /// </summary>
    private static void Postfix(ItemSlot __instance, ItemInstance item, ref int __result)
        => DryingRackMk2.SlotCapacity(__instance, item, ref __result);
}

/// <summary>A drying rack with a larger capacity and a faster drying timer.
/// It carries a SECOND input slot beside the stock one, fed into the stock
/// slot automatically, and a second output slot that the stock output is
/// drained into. The extra slots are kept in a file of their own.</summary>
internal static class DryingRackMk2
{
    private sealed class Placed
    {
        public DryingRack Rack;
        public ItemSlot Extra;
        public ItemSlot ExtraOut;   // a second output shelf, so a big batch can't jam the finish
        public string Guid;
        public float NextFeed;
        public float Carry;
        public readonly List<Transform> Fans = new();   // the four corner fans
    }

    private static readonly string[] FanAnchors = { "FanFL", "FanFR", "FanBL", "FanBR" };

    private static GameObject _extraUi;
    private static GameObject _extraOutUi;
    private static Dictionary<string, string> _saved;

    private static string SlotsFile => Path.Combine(MelonEnvironment.UserDataDirectory,
        "ScheduleMaintenance", "dryingrack_slots.txt");

    private static readonly Dictionary<IntPtr, Placed> ByRack = new();

    // The slots allowed past their stock stack limit -- the ordinary ones
    // (the inventory too) are never touched.
    private static readonly HashSet<IntPtr> BigSlots = new();

    // The captions moved aside while a rack window is open; put back when it closes.
    private static readonly List<(RectTransform Rt, Vector2 Pos)> _moved = new();

    // Lets the slots in BigSlots hold the multiplied stack limit.
    public static void SlotCapacity(ItemSlot slot, ItemInstance item, ref int result)
    {
        // The empty-set check avoids a hash lookup on every slot while no slot is enlarged.
        if (slot == null || item == null || BigSlots.Count == 0) return;
        if (!BigSlots.Contains(slot.Pointer)) return;
        var held = slot.ItemInstance;
        // With a stack limit of 20 and a multiplier of 1.5, this gives 30.
        int max = (int)Math.Round(item.StackLimit * ModConfig.DryingRackCapacityMultiplier);
        if (held == null)
        {
            // An empty slot is only enlarged if the stock code accepted the item at all (result
            // above zero), so filtered-out items stay refused.
            if (result > 0) result = Math.Max(result, max);
        }
        else if (held.CanStackWith(item, false))
            result = Math.Max(result, max - slot.Quantity);
    }

    public static bool IsMk2(DryingRack rack)
        => rack != null && ByRack.ContainsKey(rack.Pointer);

    // An ItemSlot on the rack's own owner, with the rack's filters copied.
    private static ItemSlot AddInputSlot(DryingRack rack)
    {
        var slot = new ItemSlot();
        // The slot has the rack as its owner, so the rack's own slot bookkeeping covers it.
        slot.SetSlotOwner(rack.Cast<IItemSlotOwner>());
        var filters = rack.InputSlot?.HardFilters;
        // The stock input's hard filters are copied, so the extra slot refuses whatever the stock
        // input refuses.
        for (int i = 0; filters != null && i < filters.Count; i++) slot.AddFilter(filters[i]);
        rack.InputSlots?.Add(slot);
        return slot;
    }

    // Put a second bay of the stock window beside the first.
    public static void ExtraSlotUi(DryingRackInterface ui)
    {
        // The bays are static, so only one rack window has copies at a time. Opening or closing
        // always removes the last ones first.
        BrickPressMk2.DestroySlotUi(_extraUi);   // also frees the OTHER rack's copy, if left open on it
        BrickPressMk2.DestroySlotUi(_extraOutUi);
        _extraUi = null;
        _extraOutUi = null;
        // Whatever we moved aside last time goes back where it was.
        foreach (var (rt, pos) in _moved)
            if (rt != null && !rt.WasCollected) rt.anchoredPosition = pos;
        _moved.Clear();
        var rack = ui?.Rack;
        var extra = ExtraOf(rack);
        // Stock racks and closing stop here, after the teardown.
        if (extra == null || ui.InputSlotUI == null) return;

        var rtIn = ui.InputSlotUI.GetComponent<RectTransform>();
        var corners = new Il2CppStructArray<Vector3>(4);
        rtIn.GetWorldCorners(corners);
        // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so this is the
        // slot's width. A width of 100 gives a pitch of 114.
        float pitch = (corners[2].x - corners[1].x) * 1.14f;   // slot width + the stock slot's own gap

        // World positions are taken before anything moves, so the shift below starts from the
        // stock layout.
        var centered = new List<(RectTransform Rt, Vector3 Pos)>();
        foreach (var t in ui.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (t != null && t.text != null && t.text.Trim() == "Input")
            {
                var rt = t.GetComponent<RectTransform>();
                centered.Add((rt, rt.position));
                // The anchored position is what gets restored on close.
                _moved.Add((rt, rt.anchoredPosition));
            }

        var copy = UnityEngine.Object.Instantiate(ui.InputSlotUI.gameObject, ui.InputSlotUI.transform.parent);
        copy.name = "SM Input Slot 2";
        var slotUi = copy.GetComponent<ItemSlotUI>();
        // The clone carries the stock slot's item icons. They are removed back to front so the
        // indices stay valid.
        if (slotUi.ItemContainer != null)
            for (int i = slotUi.ItemContainer.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(slotUi.ItemContainer.GetChild(i).gameObject);
        foreach (var t in copy.GetComponentsInChildren<TextMeshProUGUI>(true))
            t.gameObject.SetActive(false);
        // One pitch to the left of the stock input slot.
        copy.GetComponent<RectTransform>().position = new Vector3(rtIn.position.x - pitch, rtIn.position.y, rtIn.position.z);
        // The copy is bound to the extra slot, so it shows and edits that slot, not the stock
        // input.
        slotUi.AssignSlot(extra);
        _extraUi = copy;

        // A second output shelf, one pitch to the right of the stock one.
        var extraOut = ExtraOutOf(rack);
        if (extraOut != null && ui.OutputSlotUI != null)
        {
            var rtOut = ui.OutputSlotUI.GetComponent<RectTransform>();
            var outCopy = UnityEngine.Object.Instantiate(ui.OutputSlotUI.gameObject, ui.OutputSlotUI.transform.parent);
            outCopy.name = "SM Output Slot 2";
            var outUi = outCopy.GetComponent<ItemSlotUI>();
            if (outUi.ItemContainer != null)
                for (int i = outUi.ItemContainer.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(outUi.ItemContainer.GetChild(i).gameObject);
            foreach (var t in outCopy.GetComponentsInChildren<TextMeshProUGUI>(true))
                t.gameObject.SetActive(false);
            outCopy.GetComponent<RectTransform>().position = new Vector3(
                rtOut.position.x + pitch, rtOut.position.y, rtOut.position.z);
            outUi.AssignSlot(extraOut);
            _extraOutUi = outCopy;

            // The "Output" caption moves half a pitch right, over both output slots.
            foreach (var t in ui.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t != null && t.text != null && t.text.Trim() == "Output")
                {
                    var rt = t.GetComponent<RectTransform>();
                    _moved.Add((rt, rt.anchoredPosition));
                    rt.position += new Vector3(pitch * 0.5f, 0f, 0f);
                }
        }

        // The "Input" captions move half a pitch left, over both input slots.
        foreach (var (rt, pos) in centered)
            rt.position = pos - new Vector3(pitch * 0.5f, 0f, 0f);
    }

    // Gives the rack a second output shelf, owned by the rack like its stock one.
    private static ItemSlot AddOutputSlot(DryingRack rack)
    {
        var slot = new ItemSlot();
        slot.SetSlotOwner(rack.Cast<IItemSlotOwner>());
        rack.OutputSlots?.Add(slot);
        return slot;
    }

    public static ItemSlot ExtraOutOf(DryingRack rack)
        => rack != null && ByRack.TryGetValue(rack.Pointer, out var p) ? p.ExtraOut : null;

    // Moves what the stock output holds onto the second output shelf.
    private static void Drain(Placed p)
    {
        var output = p.Rack.OutputSlot;
        var extraOut = p.ExtraOut;
        // A locked slot is left alone, in either direction.
        if (output?.ItemInstance == null || extraOut == null || output.IsLocked || extraOut.IsLocked) return;
        // Only what the shelf can take is moved. With 25 in the output and room for 10, 10 move
        // and 15 stay.
        int n = Math.Min(output.Quantity, extraOut.GetCapacityForItem(output.ItemInstance, false));
        if (n <= 0) return;
        // The copy is taken before the stock quantity drops, while the output still holds its
        // item.
        extraOut.InsertItem(output.ItemInstance.GetCopy(n));
        output.ChangeQuantity(-n, false);
    }

    public static ItemSlot ExtraOf(DryingRack rack)
        => rack != null && ByRack.TryGetValue(rack.Pointer, out var p) ? p.Extra : null;

    // Tops up the stock input from the second input slot; true if anything moved.
    public static bool Feed(DryingRack rack)
    {
        if (rack == null || !ByRack.TryGetValue(rack.Pointer, out var p) || p.Extra?.ItemInstance == null)
            return false;
        var input = rack.InputSlot;
        if (input == null || input.IsLocked || p.Extra.IsLocked) return false;
        // The amount is capped by the stock input's capacity, so a partial top-up leaves the rest
        // in the extra slot.
        int n = Math.Min(p.Extra.Quantity, input.GetCapacityForItem(p.Extra.ItemInstance, false));
        if (n <= 0) return false;
        input.InsertItem(p.Extra.ItemInstance.GetCopy(n));
        p.Extra.ChangeQuantity(-n, false);
        return true;
    }

    public static void AfterInsert(DryingRack rack)
    {
        if (!IsMk2(rack)) return;
        try
        {
            // Drying only starts when something was actually fed and the rack agrees it can start.
            if (Feed(rack) && rack.CanStartOperation())
                rack.StartOperation();
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Drying Rack MkII insert: " + e.Message);
        }
    }

    // The save folder's name in front of the rack's GUID, so two saves never share a row.
    private static string SaveKey(string guid)
    {
        string save = "";
        try
        {
            // The trailing separator is trimmed so GetFileName returns the save folder's name and
            // not an empty string.
            save = Path.GetFileName(Singleton<LoadManager>.Instance?.ActiveSaveInfo?.SavePath?.TrimEnd('/', '\\') ?? "");
        }
        catch
        {
        }
        return save + "|" + guid;
    }

    private static Dictionary<string, string> Saved()
    {
        // The file is read once and cached. A failed read still leaves the empty cache in place,
        // so the next write replaces the file with what's in memory.
        if (_saved != null) return _saved;
        _saved = new Dictionary<string, string>();
        try
        {
            if (File.Exists(SlotsFile))
                foreach (var line in File.ReadAllLines(SlotsFile))
                {
                    int tab = line.IndexOf('\t');
                    // Each row is split at its first tab into key and JSON. Rows without a key are
                    // skipped, and a later duplicate key wins.
                    if (tab > 0) _saved[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Couldn't read " + SlotsFile + ": " + e.Message);
        }
        return _saved;
    }

    private static void LoadExtra(Placed p)
    {
        if (string.IsNullOrEmpty(p.Guid)) return;
        // The input and output shelves share the save key. The shelf adds "|out".
        foreach (var (slot, key) in new[] { (p.Extra, SaveKey(p.Guid)), (p.ExtraOut, SaveKey(p.Guid) + "|out") })
        {
            if (slot == null || !Saved().TryGetValue(key, out var json) || string.IsNullOrEmpty(json)) continue;
            // Each slot restores on its own, so one bad row doesn't cost the other slot.
            try
            {
                var item = ItemDeserializer.LoadItem(json);
                if (item != null) slot.SetStoredItem(item, false);
            }
            catch (Exception e)
            {
                Mod.Log.Warning("Drying Rack MkII: couldn't restore an extra slot (" + e.Message + ").");
            }
        }
    }

    public static void SaveExtra(DryingRack rack)
    {
        if (rack == null || !ByRack.TryGetValue(rack.Pointer, out var p) || string.IsNullOrEmpty(p.Guid)) return;
        try
        {
            var saved = Saved();
            bool changed = false;
            foreach (var (slot, key) in new[] { (p.Extra, SaveKey(p.Guid)), (p.ExtraOut, SaveKey(p.Guid) + "|out") })
            {
                string json = slot?.ItemInstance != null
                    ? slot.ItemInstance.GetItemData().GetJson(false).Replace("\r", "").Replace("\n", "")
                    : null;
                if (json == null)
                {
                    // An emptied slot drops its row, so it isn't refilled on the next load.
                    if (saved.Remove(key)) changed = true;
                }
                else if (!saved.TryGetValue(key, out var old) || old != json)
                {
                    saved[key] = json;
                    changed = true;
                }
            }
            // The whole file is rewritten, but only when a row actually changed.
            if (changed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SlotsFile));
                File.WriteAllLines(SlotsFile, saved.Select(kv => kv.Key + "\t" + kv.Value));
            }
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Drying Rack MkII: couldn't save the second input slot (" + e.Message + ").");
        }
    }

    public static void Attach(DryingRack rack, string guid = null)
    {
        try
        {
            // This guards against a second attach, which would multiply the capacity again and add
            // another pair of slots.
            if (ByRack.ContainsKey(rack.Pointer)) return;
            var p = new Placed { Rack = rack };
            StationItems.BuildVisual(rack.transform, StationItems.DryingRack);
            p.Fans.AddRange(AddFans(rack.transform, true));
            int stock = rack.ItemCapacity;
            // Math.Max keeps a multiplier below 1 from shrinking the rack. A stock capacity of 20
            // at 1.5 becomes 30.
            rack.ItemCapacity = Math.Max(stock, (int)Math.Round(stock * ModConfig.DryingRackCapacityMultiplier));
            ByRack[rack.Pointer] = p;
            p.Guid = guid;
            p.Extra = AddInputSlot(rack);
            p.ExtraOut = AddOutputSlot(rack);
            foreach (var s in new[] { rack.InputSlot, rack.OutputSlot, p.Extra, p.ExtraOut }) BigSlots.Add(s.Pointer);
            // Saved contents are loaded only after both slots exist.
            LoadExtra(p);
            Mod.Log.Msg($"Drying Rack MkII ready: capacity {stock} -> {rack.ItemCapacity}, drying x{ModConfig.DryingRackSpeed:0.##}.");
        }
        catch (Exception e)
        {
            Mod.Log.Error($"Drying Rack MkII setup failed: {e}");
        }
    }

    // The fans, drawn on as models: the printed blades are hidden, and a copy
    // of them is parked at each anchor of the rack's model.
    public static System.Collections.Generic.List<Transform> AddFans(Transform root, bool spin)
    {
        var fans = new System.Collections.Generic.List<Transform>();
        var model = root.Find(Model.ModelFile.ChildName);
        var blades = model?.Find("FanBlades");
        // Without the model or its blade mesh there are no fans, and an empty list is returned.
        if (blades == null) return fans;
        blades.gameObject.SetActive(false);

        // Four of them, at the rack's corners, each turned to a random start.
        foreach (var anchor in FanAnchors)
        {
            // An anchor the model lacks gets no fan.
            if (!StationItems.DryingRack.Model.TryAnchor(anchor, out var pos, out var rot)) continue;
            // An existing fan with the same name is reused, so running this again on the same
            // model adds no duplicates.
            var t = model.Find("Fan " + anchor);
            if (t == null)
            {
                var fan = UnityEngine.Object.Instantiate(blades.gameObject, model);
                fan.name = "Fan " + anchor;
                fan.SetActive(true);
                t = fan.transform;
            }
            t.localPosition = pos;
            t.localRotation = rot * UnityEngine.Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f);
            fans.Add(t);
        }
        return fans;
    }

    // Passes more minutes to the rack than went by, carrying the fraction over.
    public static void ScaleMinutes(DryingRack rack, ref int minutes)
    {
        if (minutes <= 0 || !ByRack.TryGetValue(rack.Pointer, out var p)) return;
        // The fraction is carried over between calls. At speed 1.5, two passes of 3 minutes yield
        // 4 and then 5, which is 9 for 6.
        p.Carry += minutes * (ModConfig.DryingRackSpeed - 1f);
        int extra = (int)p.Carry;
        p.Carry -= extra;
        minutes += extra;
    }

    // Spins the fans, and once a second feeds an empty stock input and drains the output.
    public static void Update(float dt)
    {
        if (ByRack.Count == 0) return;
        // The keys are snapshotted so entries can be removed inside the loop.
        foreach (var key in ByRack.Keys.ToList())
        {
            var p = ByRack[key];
            if (p.Rack == null || p.Rack.WasCollected)
            {
                ByRack.Remove(key);
                continue;
            }
            foreach (var fan in p.Fans)
                if (fan != null) fan.Rotate(0f, 0f, 540f * dt, Space.Self);
            if (Time.time < p.NextFeed) continue;
            p.NextFeed = Time.time + 1f;
            // Feeding here only fills an empty input. Topping up a partly full one happens after
            // an insert.
            if (p.Rack.InputSlot != null && p.Rack.InputSlot.ItemInstance == null)
                Feed(p.Rack);
            Drain(p);
        }
    }

    /// <summary>
    /// After this, no rack counts as MkII until it is attached again.
    /// </summary>
    public static void Clear()
    {
        ByRack.Clear();
        BigSlots.Clear();
    }
}

[HarmonyPatch(typeof(DryingRack), nameof(DryingRack.GetBaseData))]
internal static class DryingRackSavePatch
{
    /// <summary>
    /// The extra slots are written whenever the game builds the rack's save data.
    /// </summary>
    private static void Postfix(DryingRack __instance) => DryingRackMk2.SaveExtra(__instance);
}
