/*
 * Drives one mixing station through a chain of mixes. Each stage hands the station an ordinary
 * single-ingredient mix operation. When that stage's output appears, Tick feeds it back in with
 * the next ingredient slot as the following stage. Extra ingredient slots are created and
 * registered as station inputs, and whitelist filters and slot locks keep the loaded items
 * matching the recipe while it runs. The chain's length in minutes comes from ChainMinutes, and
 * each stage's station timer is pre-advanced so the stages add up to that total. A run starts with
 * Begin, advances through repeated Tick calls, and carries across saves through ToJson and
 * LoadJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using MixingStationMkIII.Model;

namespace MixingStationMkIII
{
    /// <summary>
    /// One instance per station, identified by Guid; holds the chain being run, the current stage
    /// and the per-stage quantity.
    /// </summary>
    internal sealed class Machine
    {
        public MixingStation Station;
        public string Guid;
        public RecipeChain Recipe;
        public MkIIIVisual Visual;
        /// <summary>
        /// Running, Stage and Quantity describe the active run; Quantity is the product count
        /// carried from stage to stage.
        /// </summary>
        public bool Running;
        public int Stage;
        public int Quantity;
        /// <summary>
        /// Static, so it is shared by all machines; it is true only while SendMix is inside the
        /// station's SendMixingOperation call.
        /// </summary>
        public static bool SendingOwnMix;
        public bool UiOpen;
        /// <summary>
        /// Cache key of the last filter set applied by ApplyRecipeFilters, so repeated calls from
        /// Tick only rebuild filters when the key changes.
        /// </summary>
        private string _filterState;
        /// <summary>
        /// Set once ClearPlayerFilters has run; player filters are reset only on the first SetHard
        /// call.
        /// </summary>
        private bool _playerFiltersCleared;
        /// <summary>
        /// Whether SetLocks last locked the slots; Unlocked uses it to know whether to restore
        /// locks afterwards.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// Accumulated dt spent waiting for a stage output that never appeared; Tick stops the run
        /// once it passes 30.
        /// </summary>
        private float _waitForOutput;
        /// <summary>
        /// Index 0 is the station's own MixerSlot, and ExtraSlots supply indexes 1 and up.
        /// </summary>
        public int IngredientSlotCount =>
            1 + ExtraSlots.Count;
        public bool ExtraSlotsEmpty => ExtraSlots.All(s => !Has(s));
        /// <summary>
        /// The stage that absorbs all remaining chain time. TimedStage is used when it is within
        /// 0..Stages-1, otherwise the last stage; with no recipe this gives 0.
        /// </summary>
        private int Timed =>
            TimedStage >= 0 && Recipe != null && TimedStage < Recipe.Stages
                ? TimedStage
                : (Recipe?.Stages ?? 1) - 1;
        /// <summary>
        /// Stage shown to the player, advanced by elapsed time rather than by actual progress. With
        /// ChainMinutes(1)=60 and ChainMinutes(2)=90, 70 elapsed minutes shows index 1 even if
        /// Stage is still 0.
        /// </summary>
        public int DisplayStage
        {
            get {
                if (!Running || Recipe == null) return Stage;
                int elapsed = MinutesElapsed();
                int shown = Stage;
                for (int i = 1; i < Recipe.Stages; i++)
                    if (elapsed >= ChainMinutes(i))
                        shown = Math.Max(shown, i);
                return Math.Min(shown, Recipe.Stages - 1);
            }
        }
        /// <summary>
        /// Only a "Mixing stage" status is rewritten with the time-based DisplayStage; any other
        /// status text passes through unchanged.
        /// </summary>
        public string StatusText => Running && Recipe != null && (Status ?? "").StartsWith("Mixing stage")
            ? $"Mixing stage {DisplayStage + 1} / {Recipe.Stages}"
            : Status;
        public bool IsFirstStage => Running && Stage == 0;
        public bool IsFinishingStage => Running && Recipe != null && Stage == Timed;
        public int TimedStageIndex => Timed;
        /// <summary>
        /// Stages not yet started, counting the current one, never below 1 while running.
        /// </summary>
        public int NewMixesLeft
        {
            get {
                if (!Running || Recipe == null) return 0;
                return Math.Max(1, Recipe.Stages - Stage);
            }
        }
        /// <summary>
        /// Reset to false on every Tick and set again only when the station finished a mix whose
        /// output is not yet known.
        /// </summary>
        public bool AwaitingName { get; private set; }
        public readonly List<ItemSlot> ExtraSlots = new List<ItemSlot>();
        public string Status = "";
        /// <summary>
        /// Filters this machine added, keyed by the slot's native pointer, so SetHard can remove
        /// exactly its own filter and leave others in place.
        /// </summary>
        private readonly Dictionary<nint, ItemFilter> _ownFilters = new();
        /// <summary>
        /// -1 means "use the last stage"; Begin sets it to the first unknown stage for new mixes.
        /// </summary>
        public int TimedStage = -1;
        public Machine(MixingStation station, string guid)
        {
            Station = station;
            Guid = guid;
            EnsureExtraSlots();
        }
        /// <summary>
        /// Returns null for indexes past the extra slots, so callers must handle a missing slot.
        /// </summary>
        public ItemSlot IngredientSlot(int i) =>
            i == 0 ? Station.MixerSlot
            : i - 1 < ExtraSlots.Count ? ExtraSlots[i - 1] : null;
        /// <summary>
        /// A slot counts as filled only with an item and a positive quantity; null slots count as
        /// empty.
        /// </summary>
        public static bool Has(ItemSlot s) => s?.ItemInstance != null && s.Quantity > 0;
        /// <summary>
        /// Grows ExtraSlots to MaxMixSteps - 1 and never shrinks it. New slots copy the mixer
        /// slot's hard filters and get the station as owner.
        /// </summary>
        public void EnsureExtraSlots()
        {
            int want = Math.Max(0, ModConfig.MaxMixSteps - 1);
            while (ExtraSlots.Count < want)
            {
                var s = new ItemSlot();
                s.SetSlotOwner(Station.Cast<IItemSlotOwner>());
                var hard = Station.MixerSlot?.HardFilters;
                if (hard != null)
                    for (int i = 0; i < hard.Count; i++)
                        s.AddFilter(hard[i]);
                ExtraSlots.Add(s);
            }
            // The Contains check keeps repeated calls from adding the same slot to the station
            // inputs twice.
            var input = Station.InputSlots;
            if (input == null) return;
            foreach (var s in ExtraSlots)
                if (!input.Contains(s)) input.Add(s);
        }
        /// <summary>
        /// Employees only start runs of a named recipe (TargetId set), never a new mix, and only
        /// when the station has no operation of its own.
        /// </summary>
        public bool EmployeeCanStart(out int quantity)
        {
            quantity = 0;
            if (Running || Recipe == null || Recipe.TargetId == null
                || Station.CurrentMixOperation != null) return false;
            quantity = GetRunQuantity(Recipe, out _);
            return quantity > 0;
        }
        /// <summary>
        /// Picks one of three filter states. "open" removes this machine's filters, because null
        /// whitelists mean none. "output" blocks all inputs while finished output waits. "recipe"
        /// whitelists the base product and each slot's mixer ids.
        /// </summary>
        public void ApplyRecipeFilters()
        {
            string[] product = null;
            var mixers = new string[IngredientSlotCount][];
            string key;
            // Ingredient slots past the recipe's mixer count get an empty whitelist, so they
            // accept nothing during a recipe.
            if (UiOpen || Recipe == null || Recipe.TargetId == null)
                key = "open";
            else if (!Running && Has(Station.OutputSlot))
            {
                // Output left in the station: accept nothing until
                // it is taken.
                key = "output";
                product = new string[0];
                for (int i = 0; i < mixers.Length; i++)
                    mixers[i] = new string[0];
            }
            else
            {
                key = "recipe:" + Recipe.Signature;
                product = new[] { Recipe.BaseId };
                for (int i = 0; i < mixers.Length; i++)
                    mixers[i] = i < Recipe.Mixers.Count
                        ? BulkItems.IdsFor(Recipe.Mixers[i]) : new string[0];
            }
            // Appending the slot count makes the key change when EnsureExtraSlots adds slots, so
            // the new slots also get filtered.
            key += "|" + IngredientSlotCount;
            if (key == _filterState) return;
            _filterState = key;
            SetHard(Station.ProductSlot, product);
            for (int i = 0; i < IngredientSlotCount; i++)
                SetHard(IngredientSlot(i), mixers[i]);
        }
        public void ClearRecipeFilters()
        {
            _filterState = null;
            SetHard(Station.ProductSlot, null);
            for (int i = 0; i < IngredientSlotCount; i++)
                SetHard(IngredientSlot(i), null);
        }
        /// <summary>
        /// Replaces this machine's previous whitelist on the slot with a new one, or only removes
        /// it when whitelist is null. Errors are logged, not thrown, so one slot failing does not
        /// stop the caller's loop.
        /// </summary>
        private void SetHard(ItemSlot slot, string[] whitelist)
        {
            if (slot == null) return;
            try
            {
                if (!_playerFiltersCleared) ClearPlayerFilters();
                if (_ownFilters.TryGetValue(slot.Pointer, out var old) && old != null)
                {
                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // checked; filters are matched by native pointer.
                    for (int i = slot.HardFilters.Count - 1; i >= 0; i--)
                        if (slot.HardFilters[i] != null && slot.HardFilters[i].Pointer == old.Pointer)
                            slot.HardFilters.RemoveAt(i);
                    _ownFilters.Remove(slot.Pointer);
                }
                if (whitelist != null)
                {
                    var ids = new Il2CppSystem.Collections.Generic.List<string>();
                    foreach (var id in whitelist) ids.Add(id);
                    var filter = new ItemFilter_ID(ids) { IsWhitelist = true };
                    slot.AddFilter(filter);
                    _ownFilters[slot.Pointer] = filter;
                }
            }
            catch (Exception e)
            {
                Mod.Log.Warning($"MkIII slot filter failed: {e.Message}");
            }
        }
        /// <summary>
        /// Resets any player-set filter on the product and ingredient slots to the default type
        /// with no item ids, and turns off player filtering for them. The flag is set first, so
        /// this runs once per machine even if some slots throw.
        /// </summary>
        private void ClearPlayerFilters()
        {
            _playerFiltersCleared = true;
            var all = new List<ItemSlot> { Station.ProductSlot };
            for (int i = 0; i < IngredientSlotCount; i++)
                all.Add(IngredientSlot(i));
            foreach (var s in all)
            {
                if (s == null) continue;
                try
                {
                    if (s.PlayerFilter != null && s.PlayerFilter.Type != default(SlotFilter.EType))
                    {
                        var f = s.PlayerFilter.Clone();
                        f.Type = default(SlotFilter.EType);
                        f.ItemIDs = new Il2CppSystem.Collections.Generic.List<string>();
                        s.SetPlayerFilter(f, false);
                    }
                    s.SetFilterable(false);
                }
                catch { }
            }
        }
        /// <summary>
        /// Clears leftover locks when no run is active. Removal and full locks are lifted
        /// everywhere; the add-lock ends up set only on the output slot and cleared on the rest.
        /// </summary>
        public void UnstickSlots()
        {
            if (Running) return;
            // Never unlock product/mixer slots while an operation will
            // still need them.
            var all = new List<ItemSlot> { Station.ProductSlot, Station.OutputSlot };
            for (int i = 0; i < IngredientSlotCount; i++)
                all.Add(IngredientSlot(i));
            int changed = 0;
            foreach (var s in all)
            {
                if (s == null) continue;
                try
                {
                    if (s.IsLocked) { s.RemoveLock(false); changed++; }
                    if (s.IsRemovalLocked) { s.SetIsRemovalLocked(false); changed++; }
                    var output = Station.OutputSlot;
                    // Slots are compared by native pointer rather than by wrapper reference.
                    bool shouldAdd = output != null && s.Pointer == output.Pointer;
                    if (shouldAdd != s.IsAddLocked) { s.SetIsAddLocked(shouldAdd); changed++; }
                }
                catch { }
            }
            _locked = false;
            if (changed > 0)
                Mod.Log.Msg($"MkIII {Guid}: cleared {changed} stale slot lock(s).");
        }
        /// <summary>
        /// Removal-locks the product, ingredient and output slots; add-locks only the product and
        /// ingredient slots, so output can still be placed into the output slot.
        /// </summary>
        public void SetLocks(bool locked)
        {
            void Lock(ItemSlot s, bool add)
            {
                if (s == null) return;
                s.SetIsRemovalLocked(locked);
                if (add) s.SetIsAddLocked(locked);
            }
            _locked = locked;
            Lock(Station.ProductSlot, true);
            for (int i = 0; i < IngredientSlotCount; i++)
                Lock(IngredientSlot(i), true);
            Lock(Station.OutputSlot, false);
        }
        /// <summary>
        /// Lifts the locks around the mod's own quantity changes and restores them in finally, so a
        /// throwing change still leaves the slots locked.
        /// </summary>
        private void Unlocked(Action change)
        {
            bool wasLocked = _locked;
            if (wasLocked) SetLocks(false);
            try
            {
                change();
            }
            finally
            {
                if (wasLocked) SetLocks(true);
            }
        }
        /// <summary>
        /// Reads ingredients in slot order and stops at the first empty slot, so a gap hides later
        /// slots. Ids are mapped to their base item. The product id is null unless the product is
        /// present and mixable.
        /// </summary>
        public (string productId, List<string> ingredientIds) LoadedSequence()
        {
            var product = Station.ProductSlot?.ItemInstance;
            var parts = new List<string>();
            for (int i = 0; i < IngredientSlotCount; i++)
            {
                var slot = IngredientSlot(i);
                if (!Has(slot)) break;
                parts.Add(BulkItems.BaseOf(slot.ItemInstance.ID));
            }
            return (
                product != null && Station.ProductSlot.Quantity > 0 && Items.IsMixableProduct(product)
                    ? product.ID : null,
                parts);
        }
        /// <summary>
        /// Returns how many products a chain can run with now, or 0 with a player-facing reason.
        /// The product count is capped by MaxMixQuantity (at least 1), then by each ordinary mixer
        /// slot's count. With 20 product, a cap of 10 and a mixer slot of 6, the result is 6.
        /// </summary>
        public int GetRunQuantity(RecipeChain chain, out string problem)
        {
            problem = null;
            if (chain == null || chain.Stages == 0)
            {
                problem = "Load a product and an ingredient";
                return 0;
            }
            if (chain.Stages > ModConfig.MaxMixSteps)
            {
                problem = $"Needs more than {ModConfig.MaxMixSteps} mixes";
                return 0;
            }
            var product = Station.ProductSlot?.ItemInstance;
            if (product == null || Station.ProductSlot.Quantity <= 0
                || product.ID != chain.BaseId)
            {
                problem = "Insert " + RecipeCatalog.Name(chain.BaseId);
                return 0;
            }
            if (!Items.IsMixableProduct(product))
            {
                problem = "Product must be unpackaged";
                return 0;
            }
            if (Has(Station.OutputSlot))
            {
                problem = "Take the output first";
                return 0;
            }
            int quantity = Math.Min(Station.ProductSlot.Quantity,
                                    Math.Max(1, Station.MaxMixQuantity));
            int requiredMixerUnits = 0;
            string bulkMixer = null;
            // Every stage's slot must hold that stage's mixer, compared by base id so bulk
            // variants match their base item.
            for (int i = 0; i < chain.Stages; i++)
            {
                var slot = IngredientSlot(i);
                if (!Has(slot) || BulkItems.BaseOf(slot.ItemInstance.ID) != chain.Mixers[i])
                {
                    problem = $"Mixer {i + 1}: insert {RecipeCatalog.Name(chain.Mixers[i])}";
                    return 0;
                }
                int units = BulkItems.Units(slot.ItemInstance.ID);
                // Bulk mixers do not cap the quantity; instead the final quantity must equal their
                // unit count, and if several are bulk the last one checked sets the requirement.
                if (units > 1)
                {
                    requiredMixerUnits = units;
                    bulkMixer = slot.ItemInstance.Name;
                }
                else
                {
                    quantity = Math.Min(quantity, slot.Quantity);
                }
            }
            if (requiredMixerUnits > 0 && quantity != requiredMixerUnits)
            {
                problem = $"A {bulkMixer} needs exactly {requiredMixerUnits} product";
                return 0;
            }
            return quantity;
        }
        /// <summary>
        /// Total minutes for a chain of the given length, never less than one minute per stage.
        /// With first 60, extra 30 and multiplier 1.0, three stages give 60 + 30 * 2 = 120.
        /// </summary>
        public static int ChainMinutes(int stages) =>
            stages <= 0 ? 0 : Math.Max(
                stages, (int)Math.Round(
                    (ModConfig.FirstMixMinutes + ModConfig.ExtraMixMinutes * (stages - 1))
                    * ModConfig.MixTimeMultiplier));
        /// <summary>
        /// Stages before the timed one get the step between consecutive chain totals. The timed
        /// stage gets everything left up to the full chain total, and stages after it get 0. With
        /// 60/90/120 totals and the last stage timed, this gives 60, 30 and 30.
        /// </summary>
        public int StageMinutes(int stage)
        {
            int stages = Recipe?.Stages ?? 1;
            int timed = Timed;
            if (stage < timed)
                return Math.Max(1, ChainMinutes(stage + 1) - ChainMinutes(stage));
            if (stage > timed)
                return 0;
            return Math.Max(1, ChainMinutes(stages) - ChainMinutes(stage));
        }
        /// <summary>
        /// Follows the chain through the known single mixes and returns the index of the first one
        /// with no known result; if every step is known, it returns the last index.
        /// </summary>
        private static int FirstUnknownStage(RecipeChain chain)
        {
            string product = chain.BaseId;
            for (int i = 0; i < chain.Mixers.Count; i++)
            {
                var result = RecipeCatalog.MixOnce(product, chain.Mixers[i]);
                if (result == null) return i;
                product = result.ID;
            }
            return chain.Mixers.Count - 1;
        }
        /// <summary>
        /// Derived from MinutesLeft, so it follows the station's actual timer rather than
        /// wall-clock time.
        /// </summary>
        public int MinutesElapsed()
        {
            if (!Running || Recipe == null) return 0;
            return Math.Max(0, ChainMinutes(Recipe.Stages) - MinutesLeft());
        }
        /// <summary>
        /// While running, shows ingredient counts as if each mixer were used when the timeline
        /// reaches its stage. Quantity is added back once its stage has started, since that much
        /// was already taken, and subtracted once ChainMinutes(index) has elapsed. Index 0 is shown
        /// raw because Begin consumes it up front.
        /// </summary>
        public int DisplayQuantity(int index, out string itemId)
        {
            var slot = IngredientSlot(index);
            itemId = Has(slot) ? slot.ItemInstance.ID : null;
            int quantity = Has(slot) ? slot.Quantity : 0;
            if (!Running || Recipe == null || index == 0 || index >= Recipe.Stages)
                return quantity;
            if (itemId == null) itemId = Recipe.Mixers[index];
            if (Stage >= index) quantity += Quantity;
            if (MinutesElapsed() >= ChainMinutes(index)) quantity -= Quantity;
            return Math.Max(0, quantity);
        }
        /// <summary>
        /// Starts a run: validates, consumes the product and the first mixer, stores a copy of the
        /// chain and sends stage 0. Returns null on success or a reason string. Validation is
        /// skipped for new mixes because their result is not yet a known recipe.
        /// </summary>
        public string Begin(RecipeChain chain, bool isNewMix)
        {
            if (Running) return "Already mixing";
            if (Station.CurrentMixOperation != null) return "Station is busy";
            int quantity = GetRunQuantity(chain, out string problem);
            if (quantity <= 0) return problem;
            if (!isNewMix)
            {
                string invalid = RecipeCatalog.Validate(chain);
                if (invalid != null) return "Recipe invalid: " + invalid;
            }
            // Quality and id are read before the product slot is reduced below.
            var product = Station.ProductSlot.ItemInstance;
            var quality = Items.As<QualityItemInstance>(product)?.Quality ?? EQuality.Standard;
            string productId = product.ID;
            Unlocked(() =>
            {
                Station.ProductSlot.ChangeQuantity(-quantity, false);
                IngredientSlot(0).ChangeQuantity(
                    -BulkItems.Consumes(IngredientSlot(0).ItemInstance.ID, quantity), false);
            });
            // Copied so later changes to the caller's chain do not alter the running recipe. A new
            // mix starts with no TargetId, which Tick fills from the final output.
            Recipe = new RecipeChain
            {
                TargetId = isNewMix ? null : chain.TargetId,
                BaseId = chain.BaseId,
                Mixers = new List<string>(chain.Mixers)
            };
            ApplyRecipeFilters();
            Quantity = quantity;
            Stage = 0;
            // For a new mix the remaining time lands on the first unknown step, so later stages
            // run with 0 minutes.
            TimedStage = isNewMix ? FirstUnknownStage(Recipe) : Recipe.Stages - 1;
            Running = true;
            _waitForOutput = 0f;
            SetLocks(true);
            SendMix(productId, quality, Recipe.Mixers[0], quantity);
            Mod.Log.Msg($"MkIII {Guid}: started {quantity}x {(isNewMix ? "NEW MIX" : RecipeCatalog.Name(chain.TargetId))} ({chain.Stages} stages, {ChainMinutes(chain.Stages)} min).");
            return null;
        }
        /// <summary>
        /// Sends one stage to the station, then sets the station's elapsed time so only
        /// StageMinutes(Stage) remains. A 60-minute station mix with a 30-minute stage starts at
        /// 30, and a 0-minute stage starts already complete.
        /// </summary>
        private void SendMix(string productId, EQuality quality, string mixerId, int quantity)
        {
            Status = $"Mixing stage {Stage + 1} / {Recipe.Stages}";
            // The flag is cleared in finally, so it cannot stay set if SendMixingOperation throws.
            SendingOwnMix = true;
            try
            {
                Station.SendMixingOperation(new MixOperation(productId, quality, mixerId, quantity), 0);
            }
            finally
            {
                SendingOwnMix = false;
            }
            int total = Station.GetMixTimeForCurrentOperation();
            Station.CurrentMixTime = total - StageMinutes(Stage);
            Mod.Log.Msg($"MkIII {Guid}: stage {Stage + 1}/{Recipe.Stages} {productId} + {mixerId} x{quantity} ({StageMinutes(Stage)} min, station total {total}).");
        }
        /// <summary>
        /// Remaining minutes = what is left of the station's current operation plus StageMinutes of
        /// every later stage.
        /// </summary>
        public int MinutesLeft()
        {
            if (!Running || Recipe == null) return 0;
            int current = Station.CurrentMixOperation != null
                ? Math.Max(0, Station.GetMixTimeForCurrentOperation() - Station.CurrentMixTime)
                : 0;
            return current + Enumerable.Range(Stage + 1, Math.Max(0, Recipe.Stages - Stage - 1))
                .Sum(StageMinutes);
        }
        /// <summary>
        /// Per-frame driver. It keeps filters current, and once the station's mix is done it
        /// collects the output and either finishes the run or starts the next stage with that
        /// output as the product.
        /// </summary>
        public void Tick(float dt)
        {
            ApplyRecipeFilters();
            AwaitingName = false;
            if (!Running || Recipe == null) return;
            var operation = Station.CurrentMixOperation;
            if (operation != null && !Station.IsMixingDone) return;
            var output = Station.OutputSlot?.ItemInstance;
            // If the station finished but created no output item and the result is known, output
            // creation is triggered directly. The RPC logic method is called when the client side
            // is not initialized.
            if (!Has(Station.OutputSlot) && operation != null && operation.IsOutputKnown(out _))
            {
                try
                {
                    if (Station.IsClientInitialized)
                        Station.TryCreateOutputItems();
                    else
                        Station.RpcLogic___TryCreateOutputItems_2166136261();
                }
                catch (Exception e)
                {
                    Mod.Log.Warning("MkIII " + Guid + ": output: " + e.Message);
                }
                output = Station.OutputSlot?.ItemInstance;
            }
            if (!Has(Station.OutputSlot))
            {
                // An unknown result means a brand-new mix; the run pauses here until it is named
                // and the output appears.
                if (operation != null && !operation.IsOutputKnown(out _))
                {
                    AwaitingName = true;
                    Status = "NEW MIX discovered! Open the station to name it";
                    return;
                }
                if (_waitForOutput == 0f) LogStageState("stage ended, no output yet");
                _waitForOutput += dt;
                Status = "Waiting for stage output";
                // Gives up once more than 30 dt has accumulated without output, unlocking the
                // slots so items can be taken.
                if (_waitForOutput > 30f)
                {
                    Running = false;
                    SetLocks(false);
                    Status = "Stopped: stage output missing";
                    LogStageState("giving up");
                    Mod.Log.Warning($"MkIII {Guid}: no output after stage {Stage + 1}; stopping.");
                }
                return;
            }
            _waitForOutput = 0f;
            int next = Stage + 1;
            // Last stage finished: unlocking first and then reapplying filters puts the station
            // into the "output" filter state until the output is taken.
            if (next >= Recipe.Stages)
            {
                Running = false;
                SetLocks(false);
                var recipe = Recipe;
                if (recipe.TargetId == null) recipe.TargetId = output.ID;
                ApplyRecipeFilters();
                Status = $"Done: {Station.OutputSlot.Quantity}x {output.Name}";
                Mod.Log.Msg($"MkIII {Guid}: finished {Station.OutputSlot.Quantity}x {output.ID}.");
                return;
            }
            string mixer = Recipe.Mixers[next];
            var slot = IngredientSlot(next);
            // The carried quantity can only shrink, to what the output slot actually holds.
            int quantity = Math.Min(Quantity, Station.OutputSlot.Quantity);
            bool bulk = Has(slot) && BulkItems.IsBulk(slot.ItemInstance.ID);
            // Waits without consuming anything when the next mixer is missing, wrong or short.
            // Bulk mixers instead need the product count to equal their unit count exactly.
            if (!Has(slot) || BulkItems.BaseOf(slot.ItemInstance.ID) != mixer
                || (!bulk && slot.Quantity < quantity))
            {
                Status = $"Waiting for {quantity}x {RecipeCatalog.Name(mixer)} in mixer {next + 1}";
                return;
            }
            if (bulk && quantity != BulkItems.Units(slot.ItemInstance.ID))
            {
                Status = $"Mixer {next + 1}: a {slot.ItemInstance.Name} needs exactly {BulkItems.Units(slot.ItemInstance.ID)} product";
                return;
            }
            var quality = Items.As<QualityItemInstance>(output)?.Quality ?? EQuality.Standard;
            string productId = output.ID;
            // Both the output and the mixer are reduced with locks lifted; the output then becomes
            // the next stage's product.
            Unlocked(() =>
            {
                Station.OutputSlot.ChangeQuantity(-quantity, false);
                slot.ChangeQuantity(-BulkItems.Consumes(slot.ItemInstance.ID, quantity), false);
            });
            Stage = next;
            Quantity = quantity;
            SendMix(productId, quality, mixer, quantity);
        }
        /// <summary>
        /// Diagnostic dump of the operation, station timer, product manager mix state and every
        /// station slot. Failures are only logged, so logging cannot interrupt Tick.
        /// </summary>
        private void LogStageState(string why)
        {
            try
            {
                var operation = Station.CurrentMixOperation;
                string op = operation != null
                    ? $"{operation.ProductID}+{operation.IngredientID} x{operation.Quantity} known={operation.IsOutputKnown(out _)}"
                    : "null";
                var manager = NetworkSingleton<ProductManager>.Instance;
                var pmMix = manager?.CurrentMixOperation;
                IEnumerable<string> slots = Station.ItemSlots != null
                    ? Enumerable.Range(0, Station.ItemSlots.Count).Select(i =>
                    {
                        var s = Station.ItemSlots[i];
                        return Has(s) ? $"[{i}]{s.ItemInstance.ID}x{s.Quantity}" : $"[{i}]-";
                    })
                    : new List<string>();
                string slotText = string.Join(", ", slots);
                Mod.Log.Msg($"MkIII {Guid} {why}: stage {Stage + 1}/{Recipe?.Stages}, op={op}, done={Station.IsMixingDone}, time={Station.CurrentMixTime}/{(operation != null ? Station.GetMixTimeForCurrentOperation() : 0)}, output={(Has(Station.OutputSlot) ? Station.OutputSlot.ItemInstance.ID + "x" + Station.OutputSlot.Quantity : "-")}, pm.mix={(pmMix == null ? "null" : pmMix.ProductID + "+" + pmMix.IngredientID)} pm.complete={manager?.IsMixComplete}, slots: {slotText}");
            }
            catch (Exception e)
            {
                Mod.Log.Warning("MkIII state log failed: " + e.Message);
            }
        }
        /// <summary>
        /// Extra slots are stored as serialized items in slot order, with null for empty slots, so
        /// LoadJson can restore them by index.
        /// </summary>
        public string ToJson() =>
            JsonSerializer.Serialize(new SaveDto
            {
                RecipeTarget = Recipe?.TargetId,
                RecipeBase = Recipe?.BaseId,
                RecipeMixers = Recipe?.Mixers,
                Running = Running,
                Stage = Stage,
                Quantity = Quantity,
                TimedStage = TimedStage,
                ExtraSlots = ExtraSlots.Select(s => Has(s) ? Items.ToJson(s.ItemInstance) : null).ToList()
            });
        /// <summary>
        /// Restores the run, but only keeps a recipe with a base and at least one mixer, and only
        /// resumes running if the stage is still inside the chain. Extra slots are ensured before
        /// items are placed, and items beyond the current slot count are dropped with a warning.
        /// </summary>
        public void LoadJson(string json)
        {
            var dto = JsonSerializer.Deserialize<SaveDto>(json);
            if (dto == null) return;
            Recipe = dto.RecipeMixers != null && dto.RecipeMixers.Count != 0 && !string.IsNullOrEmpty(dto.RecipeBase)
                ? new RecipeChain { TargetId = dto.RecipeTarget, BaseId = dto.RecipeBase, Mixers = dto.RecipeMixers }
                : null;
            Stage = Math.Max(0, dto.Stage);
            Quantity = Math.Max(0, dto.Quantity);
            TimedStage = dto.TimedStage;
            Running = dto.Running && Recipe != null && Stage < Recipe.Stages;
            EnsureExtraSlots();
            if (dto.ExtraSlots != null)
                for (int i = 0; i < dto.ExtraSlots.Count; i++)
                {
                    var item = Items.FromJson(dto.ExtraSlots[i]);
                    if (item == null) continue;
                    if (i < ExtraSlots.Count)
                        ExtraSlots[i].SetStoredItem(item, false);
                    else
                        Mod.Log.Warning($"Dropped {item.Quantity}x {item.ID} from a MkIII (MaxMixSteps was lowered).");
                }
            if (Running)
                Status = $"Mixing stage {Stage + 1} / {Recipe.Stages}";
            // Locks and filters are re-derived from the restored state rather than saved.
            SetLocks(Running);
            ApplyRecipeFilters();
        }
        /// <summary>
        /// Serialized save shape; Version is written with 3 but LoadJson does not read it.
        /// </summary>
        private sealed class SaveDto
        {
            public string RecipeTarget { get; set; }
            public string RecipeBase { get; set; }
            public List<string> RecipeMixers { get; set; }
            public bool Running { get; set; }
            public int Stage { get; set; }
            public int Quantity { get; set; }
            public List<string> ExtraSlots { get; set; }
            public int Version { get; set; } = 3;
            /// <summary>
            /// Defaults to -1 so saves without this field load as "last stage timed".
            /// </summary>
            public int TimedStage { get; set; } = -1;
        }
    }
}
