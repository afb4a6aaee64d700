/*
 * Extends the game's mixing station screen for stations that have a Machine, laying out a product
 * slot, several ingredient slots, an arrow and a preview in one centred row, with arrow buttons to
 * page through catalog recipes. OnOpen binds the station's Machine and builds the extra UI once,
 * cloning the existing ingredient slot, plus sign and begin button. ComputePreview filters the
 * recipe catalog by what is loaded and settles the selected recipe. UpdatePreview and
 * UpdateInstructionAndButton turn that result into icons, labels and button states. _iface and
 * _machine are shared by every method while a screen is open, and _selected keeps the paged recipe
 * between calls. OnClose commits the shown recipe to an idle machine and must run before _machine
 * is cleared.
 */
using System.Collections.Generic;
using System.Linq;
using S1API.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using ItemDef = Il2CppScheduleOne.Core.Items.Framework.BaseItemDefinition;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;

namespace MixingStationMkIII.UI
{
    internal static partial class MkIIIInterface
    {
        /// <summary>
        /// Horizontal spacing used by Layout: SlotGap separates a slot from the next plus sign and
        /// that plus from its slot, ArrowGap leads to the arrow, and PreviewGap leads from the
        /// arrow to the preview.
        /// </summary>
        private const float SlotGap = 60f;
        private const float ArrowGap = 99f;
        private const float PreviewGap = 102f;

        /// <summary>
        /// Set by OnOpen; _machine is nulled by OnClose, so it is non-null only during an open
        /// session.
        /// </summary>
        private static MixingStationInterface _iface;
        private static Machine _machine;
        private static bool _built;

        /// <summary>
        /// ExtraSlotUIs[i] shows the machine's ExtraSlots[i]; it sits after the vanilla ingredient
        /// slot, which counts as ingredient 0.
        /// </summary>
        private static readonly List<ItemSlotUI> ExtraSlotUIs = new List<ItemSlotUI>();
        private static readonly List<RectTransform> ExtraPlus = new List<RectTransform>();
        private static RectTransform _itemSlots, _plus, _arrow, _shade;
        /// <summary>
        /// Keyed by each slot UI's native pointer, so the vanilla and cloned slots can all be
        /// looked up by the same key.
        /// </summary>
        private static readonly Dictionary<nint, UnityEngine.UI.Image> Ghosts = new Dictionary<nint, UnityEngine.UI.Image>();
        private static UnityEngine.UI.Button _prev, _next;
        private static TextMeshProUGUI _title;
        /// <summary>
        /// Captured only on the first build, so a later rebuild cannot record the MkIII title as
        /// the vanilla one.
        /// </summary>
        private static string _vanillaTitle;
        /// <summary>
        /// Vanilla layout captured before Layout moves anything, so RestoreVanilla can put it back;
        /// _vShade holds the shade's size, not its position.
        /// </summary>
        private static Vector2 _vProduct, _vPlus, _vIngredient, _vArrow, _vPreview, _vShade;

        /// <summary>
        /// Unscaled time of the last catalog build; ComputePreview rebuilds the catalog once it is
        /// more than 2 seconds old.
        /// </summary>
        private static float _catalogAt;
        private static List<CatalogEntry> _catalog = new List<CatalogEntry>();
        private static string _selected;
        private static nint _namingAskedFor;

        /// <summary>
        /// Goes false as soon as OnClose clears _machine, or when a different station's screen is
        /// open.
        /// </summary>
        public static bool ActiveFor(MixingStation station)
        {
            return _iface != null && _machine != null && _machine.Station == station;
        }

        public static void OnOpen(MixingStationInterface iface, MixingStation station)
        {
            try
            {
                _iface = iface;
                _machine = Machines.Get(station);
                // Build runs before the null check so that a station without a Machine still gets
                // the clones, which RestoreVanilla then hides and resets.
                Build(iface);
                if (_machine == null)
                {
                    RestoreVanilla();
                    return;
                }
                _machine.EnsureExtraSlots();
                // UiOpen stays true and recipe filters stay cleared until OnClose flips UiOpen
                // back and reapplies the filters.
                _machine.UiOpen = true;
                _machine.ClearRecipeFilters();
                _machine.UnstickSlots();
                _catalog = RecipeCatalog.Build();
                _catalogAt = Time.unscaledTime;
                // Seeds the selection from the current production recipe, so the preview starts on
                // it whenever it is among the candidates.
                _selected = _machine.Recipe?.Signature;
                // Slot UIs with no matching machine slot are given null, leaving them unbound.
                for (int s = 0; s < ExtraSlotUIs.Count; s++) ExtraSlotUIs[s].AssignSlot(s < _machine.ExtraSlots.Count ? _machine.ExtraSlots[s] : null);
                AddQuickMoveSlots();
                if (_title != null) _title.text = MkIIIItem.DisplayName;
                _prev.gameObject.SetActive(true); _next.gameObject.SetActive(true);
                Refresh();
            }
            catch (System.Exception e) { Mod.Log.Error($"MkIII screen setup failed: {e}"); }
        }

        public static void OnClose()
        {
            // Each clear is guarded on its own so one failure cannot stop the rest from unbinding.
            foreach (ItemSlotUI ui in ExtraSlotUIs) { try { ui.ClearSlot(); } catch { } }
            if (_machine != null)
            {
                try
                {
                    // ComputePreview reads _machine, so this has to happen before _machine is
                    // nulled below.
                    RecipeChain shown = ComputePreview().Selected?.Chain;
                    if (!_machine.Running && shown != null && shown.TargetId != null
                        && shown.Signature != _machine.Recipe?.Signature)
                    {
                        // A fresh Mixers list is built, so the machine's recipe does not share a
                        // list with the catalog entry's chain.
                        _machine.Recipe = new RecipeChain { TargetId = shown.TargetId, BaseId = shown.BaseId,
                                                      Mixers = new List<string>(shown.Mixers) };
                        // Set to the index of the recipe's last stage, counting from zero.
                        _machine.TimedStage = _machine.Recipe.Stages - 1;
                        Mod.Log.Msg($"MkIII {_machine.Guid}: production recipe set to {RecipeCatalog.Name(shown.TargetId)}.");
                    }
                }
                catch (System.Exception e) { Mod.Log.Warning("MkIII recipe pick: " + e.Message); }
                _machine.UiOpen = false;
                _machine.ApplyRecipeFilters();
            }
            // Cleared even on the null path, which makes ActiveFor false until the next OnOpen.
            _machine = null;
        }

        /// <summary>
        /// Registers the extra slots with the game's secondary slot list; the Contains check keeps
        /// repeated opens from adding duplicates.
        /// </summary>
        private static void AddQuickMoveSlots()
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> secondarySlots = ItemUIManager.Instance?.SecondarySlots;
            // Does nothing when there is no ItemUIManager instance or it has no secondary slot
            // list.
            if (secondarySlots == null) return;
            foreach (ItemSlot s in _machine.ExtraSlots) { if (!secondarySlots.Contains(s)) secondarySlots.Add(s); }
        }

        private static void Build(MixingStationInterface iface)
        {
            // Skips the rebuild while the earlier clones still exist; WasCollected catches the
            // case where the native container was destroyed, for example with the screen it
            // belonged to.
            if (_built && _itemSlots != null && !_itemSlots.WasCollected) return;

            // Old entries point at destroyed objects once a rebuild is needed, so they are dropped
            // before new clones are made.
            ExtraSlotUIs.Clear();
            ExtraPlus.Clear();
            Ghosts.Clear();

            RectTransform productRt = iface.ProductSlotUI.Rect;
            _itemSlots = productRt.parent.Cast<RectTransform>();
            _plus = _itemSlots.Find("Plus")?.Cast<RectTransform>();
            _arrow = _itemSlots.Find("Arrow")?.Cast<RectTransform>();
            _shade = _itemSlots.Find("Shade")?.Cast<RectTransform>();
            _vProduct = productRt.anchoredPosition;
            _vIngredient = iface.IngredientSlotUI.Rect.anchoredPosition;
            _vPreview = iface.PreviewSlotUI.Rect.anchoredPosition;
            _vPlus = _plus != null ? _plus.anchoredPosition : Vector2.zero;
            _vArrow = _arrow != null ? _arrow.anchoredPosition : Vector2.zero;
            _vShade = _shade != null ? _shade.sizeDelta : Vector2.zero;

            // The vanilla ingredient slot is the first mixer, so for example MaxMixSteps 4 gives 3
            // clones named "IngredientSlot 2" to "IngredientSlot 4"; a value under 1 gives none.
            int maxMixers = Mathf.Max(0, ModConfig.MaxMixSteps - 1);
            for (int i = 0; i < maxMixers; i++)
            {
                GameObject clone = Object.Instantiate(iface.IngredientSlotUI.gameObject, _itemSlots);
                clone.name = $"MkIII IngredientSlot {i + 2}";
                ItemSlotUI ui = clone.GetComponent<ItemSlotUI>();
                ui.ClearSlot();
                // Clones start with their hint hidden and problem text blank, so they do not show
                // the vanilla slot's hints.
                clone.transform.Find("Hint")?.gameObject.SetActive(false);
                SetText(clone.transform.Find("Problem"), "");
                ExtraSlotUIs.Add(ui);
                // A plus clone is made only when the vanilla plus exists.
                if (_plus != null)
                {
                    GameObject p = Object.Instantiate(_plus.gameObject, _itemSlots);
                    p.name = $"MkIII Plus {i + 2}";
                    ExtraPlus.Add(p.GetComponent<RectTransform>());
                }
            }

            // Every input slot gets a ghost, the vanilla product and ingredient slots included.
            foreach (ItemSlotUI ui in AllInputSlotUIs(iface)) Ghost(ui);

            Transform parent = iface.InstructionLabel.transform.parent;
            _title = parent.Find("Title")?.GetComponent<TextMeshProUGUI>();
            if (_vanillaTitle == null) _vanillaTitle = _title?.text;
            RectTransform label = iface.InstructionLabel.rectTransform;
            // Places the arrows either side of the instruction label's anchored position, at half
            // its width plus 30; a 400-wide label puts them at ±230.
            float gap = label.sizeDelta.x / 2f + 30f;
            _prev = ArrowButton(iface, parent, "<",
                new Vector2(label.anchoredPosition.x - gap, label.anchoredPosition.y), () => Cycle(-1));
            _next = ArrowButton(iface, parent, ">",
                new Vector2(label.anchoredPosition.x + gap, label.anchoredPosition.y), () => Cycle(1));

            _built = true;
        }

        /// <summary>
        /// The order is product, vanilla ingredient, then the clones in index order.
        /// </summary>
        private static IEnumerable<ItemSlotUI> AllInputSlotUIs(MixingStationInterface iface)
        {
            yield return iface.ProductSlotUI;
            yield return iface.IngredientSlotUI;
            foreach (ItemSlotUI ui in ExtraSlotUIs) yield return ui;
        }

        /// <summary>
        /// Adds a 56×56 faint image at 0.28 alpha that shows which item a slot needs while it is
        /// empty.
        /// </summary>
        private static void Ghost(ItemSlotUI ui)
        {
            GameObject go = new GameObject("MkIII Ghost");
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(ui.Rect, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(56f, 56f);
            rt.anchoredPosition = Vector2.zero;
            Transform bg = ui.Rect.Find("Background");
            // Placed just after Background, so the ghost draws over the slot background but under
            // the siblings that follow it.
            if (bg != null) rt.SetSiblingIndex(bg.GetSiblingIndex() + 1);
            UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
            // The ghost ignores raycasts so it cannot block clicks or drags on the slot
            // underneath.
            img.raycastTarget = false;
            img.preserveAspect = true;
            img.color = new Color(1f, 1f, 1f, 0.28f);
            // Starts hidden; SetSlotNeed shows it only for an empty slot whose item icon can be
            // resolved.
            go.SetActive(false);
            Ghosts[ui.Pointer] = img;
        }

        /// <summary>
        /// Clones the begin button for its look, then repurposes it as a 40×40 paging button that
        /// starts inactive until OnOpen shows it.
        /// </summary>
        private static UnityEngine.UI.Button ArrowButton(MixingStationInterface iface, Transform parent,
            string label, Vector2 pos, System.Action onClick)
        {
            GameObject go = Object.Instantiate(iface.BeginButton.gameObject, parent);
            go.name = "MkIII Recipe " + label;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(40f, 40f);
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // Hides input prompt children copied from the begin button.
                if (t.name.StartsWith("EmbeddedInputPrompt")) t.gameObject.SetActive(false);
            }
            foreach (TextMeshProUGUI tmp in go.GetComponentsInChildren<TextMeshProUGUI>(true)) tmp.text = label;
            UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
            // A new event replaces the copied one, so the clone does not fire the begin button's
            // listeners.
            b.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            b.onClick.AddListener(onClick);
            b.interactable = true;
            go.SetActive(false);
            return b;
        }

        /// <summary>
        /// Computes x cells from 0: product, then plus and slot for each ingredient, then arrow and
        /// preview. For 2 ingredients the cells are 0,60,120,180,240,339,441, with x ending at 441.
        /// </summary>
        private static void Layout(int ingredientSlots)
        {
            float x = 0f;
            List<float> cells = new List<float> { x };
            for (int i = 0; i < ingredientSlots; i++) { x += SlotGap; cells.Add(x); x += SlotGap; cells.Add(x); }
            x += ArrowGap; cells.Add(x);
            x += PreviewGap; cells.Add(x);
            // Shifts the whole row so its centre falls on the midpoint of the vanilla product and
            // preview positions.
            float shift = (_vProduct.x + _vPreview.x) / 2f - x / 2f;
            float row = _vProduct.y;
            int c = 0;
            _iface.ProductSlotUI.Rect.anchoredPosition = new Vector2(cells[c++] + shift, row);
            for (int i = 0; i < ingredientSlots; i++)
            {
                RectTransform plus = i == 0 ? _plus : ExtraPlus[i - 1];
                RectTransform slot = i == 0 ? _iface.IngredientSlotUI.Rect : ExtraSlotUIs[i - 1].Rect;
                // The plus sign and the arrow keep their own vanilla heights, while the slots
                // share the product slot's row.
                if (plus != null) plus.anchoredPosition = new Vector2(cells[c] + shift, _vPlus.y);
                // The cell index moves on even without a plus sign, so the later cells stay
                // aligned.
                c++;
                slot.anchoredPosition = new Vector2(cells[c++] + shift, row);
            }
            if (_arrow != null) _arrow.anchoredPosition = new Vector2(cells[c] + shift, _vArrow.y);
            c++;
            _iface.PreviewSlotUI.Rect.anchoredPosition = new Vector2(cells[c] + shift, _vPreview.y);
            // Widens the shade by how much longer the new row is than the vanilla
            // product-to-preview span.
            if (_shade != null) _shade.sizeDelta = new Vector2(_vShade.x + (x - (_vPreview.x - _vProduct.x)), _vShade.y);
            for (int i = 0; i < ExtraSlotUIs.Count; i++)
            {
                // Clone i is ingredient i+1, so it shows only when ingredientSlots is greater than
                // i+1.
                bool active = i + 1 < ingredientSlots;
                ExtraSlotUIs[i].gameObject.SetActive(active);
                if (i < ExtraPlus.Count) ExtraPlus[i].gameObject.SetActive(active);
            }
        }

        private static void RestoreVanilla()
        {
            // Before Build nothing has been captured or cloned, so there is nothing to restore.
            if (!_built) return;
            _iface.ProductSlotUI.Rect.anchoredPosition = _vProduct;
            _iface.IngredientSlotUI.Rect.anchoredPosition = _vIngredient;
            _iface.PreviewSlotUI.Rect.anchoredPosition = _vPreview;
            if (_plus != null) _plus.anchoredPosition = _vPlus;
            if (_arrow != null) _arrow.anchoredPosition = _vArrow;
            if (_shade != null) _shade.sizeDelta = _vShade;
            foreach (ItemSlotUI u in ExtraSlotUIs) { u.ClearSlot(); u.gameObject.SetActive(false); }
            foreach (RectTransform p in ExtraPlus) p.gameObject.SetActive(false);
            foreach (UnityEngine.UI.Image g in Ghosts.Values) g.gameObject.SetActive(false);
            _prev?.gameObject.SetActive(false);
            _next?.gameObject.SetActive(false);
            if (_title != null && _vanillaTitle != null) _title.text = _vanillaTitle;
            // SetSlotNeed rewrites these labels, so the vanilla wording is put back by hand.
            SetText(_iface.IngredientSlotUI.Rect.Find("Label"), "Mixer");
            SetText(_iface.ProductSlotUI.Rect.Find("Label"), "Product");
        }

        /// <summary>
        /// True when loaded is a prefix of recipe: an empty loaded list matches any recipe, [a]
        /// matches [a,b], and [b] does not match it.
        /// </summary>
        private static bool PrefixMatches(List<string> loaded, List<string> recipe)
        {
            if (loaded.Count > recipe.Count) return false;
            for (int i = 0; i < loaded.Count; i++) if (loaded[i] != recipe[i]) return false;
            return true;
        }

        /// <summary>
        /// Result of one ComputePreview pass. Filtered means a base or some mixer is loaded, and
        /// Candidates are the catalog entries consistent with what is loaded.
        /// </summary>
        private sealed class Preview
        {
            public CatalogEntry Selected;
            public RecipeChain Chain;
            public bool IsNewMix;
            public string KnownResultId;
            public bool Filtered;
            public int LoadedMixers;
            public List<CatalogEntry> Candidates = new List<CatalogEntry>();
        }

        private static Preview ComputePreview()
        {
            Machine machine = _machine;
            Preview p = new Preview();
            // Rebuilt at most every 2 seconds, so newly known recipes can show up while the screen
            // stays open.
            if (Time.unscaledTime - _catalogAt > 2f) { _catalog = RecipeCatalog.Build(); _catalogAt = Time.unscaledTime; }

            var (baseId, mixers) = machine.LoadedSequence();
            p.LoadedMixers = mixers.Count;

            p.Filtered = baseId != null || mixers.Count > 0;
            // Keeps an entry when its base equals the loaded base, or no base is loaded, and the
            // loaded mixers begin its mixer list.
            p.Candidates = _catalog.Where(e => (baseId == null || e.Chain.BaseId == baseId)
                                               && PrefixMatches(mixers, e.Chain.Mixers)).ToList();
            if (p.Candidates.Count > 0)
            {
                // The selection is kept in this order: the paged selection, then the machine's
                // recipe, then the first available entry, then the first entry.
                p.Selected = p.Candidates.FirstOrDefault(e => e.Chain.Signature == _selected)
                             ?? p.Candidates.FirstOrDefault(e => e.Chain.Signature == machine.Recipe?.Signature)
                             ?? p.Candidates.FirstOrDefault(e => e.Available)
                             ?? p.Candidates[0];
                // Written back so paging and later refreshes stay on the same entry.
                _selected = p.Selected.Chain.Signature;
                p.Chain = p.Selected.Chain;
                return p;
            }

            // With nothing loaded and no candidates, Chain stays null.
            if (!p.Filtered) return p;
            // This chain holds the loaded mixer list itself, not a copy.
            p.Chain = new RecipeChain { BaseId = baseId, Mixers = mixers };
            // A base with no mixers, or mixers with no base, counts as a new mix with no predicted
            // result.
            if (baseId == null || mixers.Count == 0) { p.IsNewMix = true; return p; }
            string cur = baseId;
            // Simulates the loaded mixers in order; for base A and mixers [m1,m2], A+m1 gives B
            // and B+m2 gives C, so C is the known result. Any step with no result makes it a new
            // mix.
            foreach (string m in mixers)
            {
                ProductDefinition r = RecipeCatalog.MixOnce(cur, m);
                if (r == null) { p.IsNewMix = true; return p; }
                cur = r.ID;
            }
            p.KnownResultId = cur;
            p.Chain.TargetId = cur;
            return p;
        }

        /// <summary>
        /// Pages through the candidates only while the machine is idle and there are at least two.
        /// </summary>
        private static void Cycle(int dir)
        {
            if (_machine == null || _machine.Running) return;
            Preview p = ComputePreview();
            if (p.Candidates.Count < 2) return;
            int i = p.Candidates.IndexOf(p.Selected);
            // Wraps in both directions: with 3 candidates, index 0 and dir -1 gives ((-1 % 3) + 3)
            // % 3 = 2.
            i = ((i + dir) % p.Candidates.Count + p.Candidates.Count) % p.Candidates.Count;
            _selected = p.Candidates[i].Chain.Signature;
            Refresh();
        }

        /// <summary>
        /// ok true turns the label green, false turns it red and null leaves it white.
        /// </summary>
        private static void SetSlotNeed(ItemSlotUI ui, string itemId, string label, bool? ok)
        {
            SetText(ui.Rect.Find("Label"), label);
            TextMeshProUGUI tmp = ui.Rect.Find("Label")?.GetComponent<TextMeshProUGUI>();
            if (tmp != null) tmp.color = ok == true ? new Color(0.55f, 1f, 0.55f) : ok == false ? new Color(1f, 0.45f, 0.45f) : Color.white;
            if (Ghosts.TryGetValue(ui.Pointer, out UnityEngine.UI.Image img) && img != null)
            {
                // The ghost shows only when the slot has no item, so it never covers a real stack.
                bool empty = ui.assignedSlot == null || !Machine.Has(ui.assignedSlot);
                Sprite icon = itemId != null && Registry.ItemExists(itemId)
                    ? Registry.GetItem(itemId).Icon : null;
                img.sprite = icon;
                img.gameObject.SetActive(empty && icon != null);
            }
        }

        private static void UpdatePreview(RecipeChain shown, bool newMix)
        {
            // Resolves an id to a ProductDefinition, giving null for a missing id, an unregistered
            // item or a non-product item.
            ProductDefinition Def(string id) { return id != null && Registry.ItemExists(id) ? Registry.GetItem(id)?.TryCast<ProductDefinition>() : null; }
            ProductDefinition targetDef = newMix ? null : Def(shown?.TargetId);
            ProductDefinition baseDef = Def(shown?.BaseId);
            // unknown is true for a new mix with a resolvable base and at least one mixer; the
            // base icon is then drawn in black as a silhouette.
            bool unknown = targetDef == null && newMix && baseDef != null && shown.Mixers.Count > 0;
            Sprite icon = targetDef != null ? targetDef.Icon : unknown ? baseDef.Icon : null;
            if (_iface.PreviewIcon != null)
            {
                _iface.PreviewIcon.sprite = icon;
                // Full opacity while running or once the exact recipe is in the slots; otherwise
                // it is faded to match the ghosts.
                float alpha = _machine.Running || RecipeLoaded(shown) ? 1f : 0.28f;
                _iface.PreviewIcon.color = unknown ? new Color(0, 0, 0, alpha) : new Color(1, 1, 1, alpha);
                _iface.PreviewIcon.enabled = icon != null;
                _iface.PreviewIcon.gameObject.SetActive(icon != null);
            }
            _iface.UnknownOutputIcon?.gameObject.SetActive(unknown);
            if (_iface.PreviewLabel != null) { _iface.PreviewLabel.enabled = targetDef != null || unknown; _iface.PreviewLabel.text = targetDef != null ? targetDef.Name : unknown ? "Unknown" : ""; }
            if (_iface.PreviewPropertiesLabel != null)
            {
                string propsText = targetDef?.Properties != null ? _iface.GetPropertyListString(targetDef.Properties)
                                 : unknown ? UnknownPropertiesString(baseDef, shown.Mixers) : "";
                _iface.PreviewPropertiesLabel.enabled = !string.IsNullOrEmpty(propsText);
                _iface.PreviewPropertiesLabel.text = propsText;
            }
        }

        /// <summary>
        /// True only when the product slot holds the chain's base, slot i holds mixer i for each
        /// mixer (compared through BulkItems.BaseOf), and every later ingredient slot is empty. A
        /// chain with no mixers is never loaded.
        /// </summary>
        private static bool RecipeLoaded(RecipeChain chain)
        {
            Machine machine = _machine;
            if (chain == null || chain.Mixers.Count == 0) return false;
            ItemSlot product = machine.Station.ProductSlot;
            if (!Machine.Has(product) || product.ItemInstance.ID != chain.BaseId) return false;
            for (int i = 0; i < machine.IngredientSlotCount; i++)
            {
                ItemSlot slot = machine.IngredientSlot(i);
                if (i < chain.Mixers.Count)
                {
                    if (!Machine.Has(slot) || BulkItems.BaseOf(slot.ItemInstance.ID) != chain.Mixers[i]) return false;
                }
                else if (Machine.Has(slot)) return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the base's effects and folds in each mixer's first property for the base's
        /// drug type. Mixers that do not resolve to property items, or have no properties, are
        /// skipped.
        /// </summary>
        private static string UnknownPropertiesString(ProductDefinition baseDef, List<string> mixers)
        {
            try
            {
                var props = new Il2CppSystem.Collections.Generic.List<Effect>();
                if (baseDef.Properties != null) foreach (Effect e in baseDef.Properties) props.Add(e);
                foreach (string id in mixers)
                {
                    PropertyItemDefinition mixer = Registry.ItemExists(id) ? Registry.GetItem(id)?.TryCast<PropertyItemDefinition>() : null;
                    if (mixer?.Properties == null || mixer.Properties.Count == 0) continue;
                    props = EffectMixCalculator.MixProperties(props, mixer.Properties[0], baseDef.DrugType);
                }
                var lines = new List<string>();
                foreach (Effect e in props)
                    if (e != null)
                        lines.Add(baseDef.Properties != null && baseDef.Properties.Contains(e)
                            ? _iface.GetPropertyString(e) : "<color=#" + ColorUtility.ToHtmlStringRGBA(e.LabelColor) + ">• ?</color>");
                return string.Join("\n", lines);
            }
            catch (System.Exception e) { Mod.Log.Warning("MkIII preview effects failed: " + e.Message); return ""; }
        }

        private static void UpdateInstructionAndButton(Preview p)
        {
            Machine machine = _machine;
            bool canStart = false;
            // For example "2/5 matching" when several candidates fit; "Known recipe" appears only
            // when exactly one fits something actually loaded.
            string prefix = p.Candidates.Count > 1
                ? $"<color=#999>{p.Candidates.IndexOf(p.Selected) + 1}/{p.Candidates.Count} matching</color>  "
                : (p.Candidates.Count == 1 && p.Filtered ? "<color=#7be07b>Known recipe</color>  " : "");
            string text;
            // The message is chosen in this order: a running machine, no chain, too many stages, a
            // catalog problem, then the run quantity. canStart stays false in every case but the
            // last.
            if (machine.Running)
            {
                text = machine.AwaitingName ? $"<color=#ffd166>Finished!</color> Name new mix {machine.Stage + 1 - machine.TimedStageIndex}"
                    + (machine.NewMixesLeft > 1 ? $" <color=#999>({machine.NewMixesLeft - 1} more after this)</color>" : "")
                    : machine.StatusText + "  <color=#999>" + TimeLeft() + "</color>";
            }
            else if (p.Chain == null)
                text = _catalog.Count == 0 ? "Load a product and ingredients to mix" : "Load a product, or pick a recipe with the arrows";
            else if (p.Selected != null && p.Selected.TooManyStages)
                text = $"{prefix}Needs more than {ModConfig.MaxMixSteps} mixes";
            else if (p.Selected != null && p.Selected.Problem != null)
                text = prefix + "<color=#ff7070>" + p.Selected.Problem + "</color>";
            else
            {
                // A quantity of 0 or less means the run cannot start, and problem then supplies
                // the reason shown.
                int qty = machine.GetRunQuantity(p.Chain, out string problem);
                canStart = qty > 0;
                string tag = p.IsNewMix ? "<color=#ffd166>NEW MIX</color>  " : (p.KnownResultId != null ? "<color=#7be07b>Known mix</color>  " : prefix);
                string stages = p.Chain.Stages > 0 ? $"<color=#999>{p.Chain.Stages} {(p.Chain.Stages == 1 ? "mix" : "mixes")} · {Machine.ChainMinutes(p.Chain.Stages)} min</color>" : "";
                text = !canStart ? tag + problem + "  " + stages : $"{tag}Ready to mix {qty}x  {stages}";
                ItemSlot output = machine.Station.OutputSlot;
                // The finished output takes over the message only when nothing is loaded;
                // otherwise a leftover "Done" status is cleared so it does not linger.
                if (Machine.Has(output) && !p.Filtered)
                    text = $"<color=#7be07b>Done</color> - take {output.Quantity}x {output.ItemInstance.Name}";
                else if (!string.IsNullOrEmpty(machine.Status) && machine.Status.StartsWith("Done"))
                    machine.Status = "";
            }
            if (_iface.InstructionLabel != null) _iface.InstructionLabel.text = text;
            // Begin is usable only for a startable run on an idle machine, and the paging arrows
            // only when idle with more than one candidate.
            if (_iface.BeginButton != null) _iface.BeginButton.interactable = canStart && !machine.Running;
            bool canPage = !machine.Running && p.Candidates.Count > 1; _prev.interactable = _next.interactable = canPage;
        }

        /// <summary>
        /// Empty when the machine is idle.
        /// </summary>
        private static string TimeLeft()
        {
            if (!_machine.Running) return "";
            return $"{_machine.MinutesLeft()} min left";
        }

        /// <summary>
        /// Starts the previewed chain. Begin returns an error string, which is stored in Status, or
        /// null, in which case the selection is synced to the recipe the machine took.
        /// </summary>
        public static void BeginPressed()
        {
            if (_machine == null) return;
            Preview p = ComputePreview();
            string err = p.Chain == null ? "Load a product and ingredients" : _machine.Begin(p.Chain, p.IsNewMix);
            if (err != null) _machine.Status = err;
            else _selected = _machine.Recipe.Signature;
            Refresh();
        }

        /// <summary>
        /// A null transform, or one with no TextMeshProUGUI, is ignored.
        /// </summary>
        private static void SetText(Transform t, string text)
        {
            TextMeshProUGUI tmp = t?.GetComponent<TextMeshProUGUI>();
            if (tmp != null) tmp.text = text;
        }
    }
}
