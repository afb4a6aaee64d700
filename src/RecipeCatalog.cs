using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>
    /// Turns the game's discovered products into mixing jobs: read every <see cref="StationRecipe"/> in
    /// <see cref="ProductManager.mixRecipes"/>, walk each discovered product back to a plain base, and
    /// keep the shortest route. A chain that comes out longer than <see cref="ModConfig.MaxMixSteps"/>
    /// is still listed, but marked as too long and not checked.
    /// </summary>
    internal static class RecipeCatalog
    {
        /// <summary>
        /// Caps the backward search at 12 stages. A product that needs more stages than this to
        /// reach a plain base gets no chain and is left out of the catalog.
        /// </summary>
        private const int SearchDepth = 12;

        /// <summary>Every discovered product that can be mixed to, runnable chains first, then by name.</summary>
        public static List<CatalogEntry> Build()
        {
            var entries = new List<CatalogEntry>();
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null)
                return entries;

            // Product id -> every "product mixed with a base" pair that makes it.
            var producers = new Dictionary<string, List<(string Input, string Mixer)>>();
            var recipes = pm.mixRecipes;
            for (int i = 0; i < recipes.Count; i++)
            {
                StationRecipe recipe = recipes[i];
                // Recipes without an output item or an ingredient list are skipped rather than
                // treated as errors.
                if (recipe?.Product?.Item == null || recipe.Ingredients == null)
                    continue;

                string product = null;
                string mixer = null;
                for (int j = 0; j < recipe.Ingredients.Count; j++)
                {
                    var item = recipe.Ingredients[j]?.Item;
                    if (item == null)
                        continue;

                    // TryCast is the Il2Cpp form of an `x is T` test; the first product ingredient is
                    // the input, any other ingredient the mixer.
                    if (product == null && item.TryCast<ProductDefinition>() != null)
                        product = item.ID;
                    else
                        mixer = item.ID;
                }
                // A recipe is kept only if it has both a product input and at least one other
                // ingredient. With more than two ingredients, the last non-input one becomes the
                // mixer.
                if (product == null || mixer == null)
                    continue;

                string made = recipe.Product.Item.ID;
                if (!producers.TryGetValue(made, out var routes))
                    producers[made] = routes = new List<(string, string)>();
                // Duplicate (input, mixer) pairs are dropped, so the search never queues the same
                // route twice.
                if (!routes.Contains((product, mixer)))
                    routes.Add((product, mixer));
            }

            var done = new HashSet<string>();
            var discovered = ProductManager.DiscoveredProducts;
            for (int i = 0; i < discovered.Count; i++)
            {
                ProductDefinition candidate = discovered[i];
                if (candidate == null)
                    continue;
                string id = candidate.ID;
                // Bases that no recipe makes are skipped here. The done set stops a product listed
                // twice among the discovered ones from getting two entries.
                if (!producers.ContainsKey(id) || !done.Add(id))
                    continue;

                RecipeChain chain = FindChain(id, producers);
                if (chain == null)
                    continue;

                // Chains short enough to run are checked against the game's own mix rules.
                var entry = new CatalogEntry { Chain = chain, TooManyStages = chain.Stages > ModConfig.MaxMixSteps };
                if (!entry.TooManyStages)
                    entry.Problem = Validate(chain);
                entries.Add(entry);
            }

            // false sorts before true, so runnable chains come first and too-long ones last, each
            // group by display name.
            return entries
                .OrderBy(e => e.TooManyStages)
                .ThenBy(e => Name(e.Chain.TargetId))
                .ToList();
        }

        /// <summary>
        /// Breadth-first back from the product to a product no recipe makes, which is the plain base.
        /// </summary>
        private static RecipeChain FindChain(string target, Dictionary<string, List<(string Input, string Mixer)>> producers)
        {
            var queue = new Queue<(string Product, List<string> Mixers)>();
            // The target is marked seen from the start, so a loop that leads back to it is never
            // followed.
            var seen = new HashSet<string> { target };
            queue.Enqueue((target, new List<string>()));

            while (queue.Count > 0)
            {
                var (product, mixers) = queue.Dequeue();

                // The first product reached that no recipe makes is the base. Breadth-first order
                // makes this the route with the fewest stages.
                if (!producers.TryGetValue(product, out var routes))
                {
                    // The target is itself a base, so there is nothing to mix.
                    if (mixers.Count == 0)
                        return null;

                    var forward = new List<string>(mixers);
                    // Example: T comes from A + m2, and A comes from base B + m1. The walk
                    // collects [m2, m1], which is run as B + m1, then + m2.
                    forward.Reverse();   // walked last-first, run first-first
                    return new RecipeChain { TargetId = target, BaseId = product, Mixers = forward };
                }

                if (mixers.Count >= SearchDepth)
                    continue;

                foreach ((string input, string mixer) in routes)
                {
                    // Products are marked seen when queued, so each is reached only by its first
                    // and shortest path.
                    if (!seen.Add(input))
                        continue;
                    var next = new List<string>(mixers) { mixer };
                    queue.Enqueue((input, next));
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the chain through the game's own mix rules. The message names the stage that failed.
        /// </summary>
        public static string Validate(RecipeChain chain)
        {
            string current = chain.BaseId;
            foreach (string mixer in chain.Mixers)
            {
                ProductDefinition result = MixOnce(current, mixer);
                if (result == null)
                    return $"{Name(current)} + {Name(mixer)} gives an undiscovered product";
                current = result.ID;
            }
            // Each stage can succeed and the chain still end on another product, when the game's
            // rules disagree with the recipe list.
            if (current != chain.TargetId)
                return $"Chain now produces {Name(current)} instead";
            return null;
        }

        /// <summary>Which product mixing <paramref name="productId"/> with <paramref name="mixerId"/> makes, or null.</summary>
        public static ProductDefinition MixOnce(string productId, string mixerId)
        {
            try
            {
                // Only the output's identity is read; quality and quantity are fixed.
                var op = new MixOperation(productId, EQuality.Standard, mixerId, 1);
                return op.IsOutputKnown(out var result) ? result : null;
            }
            catch (Exception ex)
            {
                // A lookup that throws is logged and counts as no result, so Validate reports that
                // stage as undiscovered.
                Mod.Log.Warning($"Mix lookup failed for {productId} + {mixerId}: {ex.Message}");
                return null;
            }
        }

        public static string Name(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "?";
            // Falls back to the raw id when no item is registered under it.
            ItemDefinition item = Il2CppScheduleOne.Registry.ItemExists(id) ? Il2CppScheduleOne.Registry.GetItem(id) : null;
            return item != null ? item.Name : id;
        }
    }

    /// <summary>One way of making a product: a base spiked with one mixer per stage, run in order.</summary>
    internal sealed class RecipeChain
    {
        public string TargetId;
        public string BaseId;
        public List<string> Mixers = new List<string>();

        public int Stages => Mixers.Count;

        /// <summary>The chain as it can be compared and shared: base, then stages, then result.</summary>
        public string Signature => BaseId + ">" + string.Join(">", Mixers) + "=" + TargetId;

        /// <summary>Mixers by id, how many of each, in the order they are first used.</summary>
        public Dictionary<string, int> MixerCounts() =>
            Mixers.GroupBy(m => m).ToDictionary(g => g.Key, g => g.Count());
    }
}
