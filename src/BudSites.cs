using System.Collections.Generic;
using System.Linq;

using Il2CppScheduleOne.Growing;

using MelonLoader;
using HarmonyLib;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Multiplies the number of growth sites on a plant's final stage. Each clone is
/// placed between its source site and one of that site's nearest neighbours,
/// pushed slightly outward from the plant, with a rotation blended from both.
/// Stage timeline and size are untouched; only the potential site count grows.
/// </summary>
internal static class BudSites
{
    /// <summary>
    /// Adds (multiplier - 1) clones per original site to the last growth stage. Original sites stay
    /// first, so their indices are unchanged.
    /// </summary>
    public static void Expand(Plant plant)
    {
        int multiplier = ModConfig.BudSiteMultiplier;
        if (multiplier <= 1 || plant == null) return;

        try
        {
            var stages = plant.GrowthStages;
            if (stages == null || stages.Length == 0) return;
            var last = stages[stages.Length - 1];
            var sites = last?.GrowthSites;
            // At least two sites are needed so every site has a neighbour list to draw from.
            if (sites == null || sites.Length < 2) return;

            int original = sites.Length;
            // Capacity is the final count when no source site is null.
            var pool = new List<Transform>(original * multiplier);
            for (int i = 0; i < original; i++) pool.Add(sites[i]);

            var nearby = new int[original][];
            for (int i = 0; i < original; i++)
            {
                // A null site gets no neighbours and is skipped below; it is no one's neighbour.
                if (sites[i] == null) continue;
                var p = sites[i].position;
                // Ties in distance are broken by index, so the neighbour order is repeatable.
                nearby[i] = Enumerable.Range(0, original).Where(index => index != i && sites[index] != null)
                    .OrderBy(index => (sites[index].position - p).sqrMagnitude)
                    .ThenBy(index => index)
                    .ToArray();
            }

            for (int rank = 1; rank < multiplier; rank++)
            {
                for (int i = 0; i < original; i++)
                {
                    var source = sites[i];
                    if (source == null) continue;

                    // The first extra rank sits at the midpoint; later ranks move
                    // closer to the source site and pair it with further neighbours.
                    var target = sites[nearby[i][(rank - 1) % nearby[i].Length]];
                    // The lerp fraction shrinks per rank: 0.5, then about 0.37, then about 0.29.
                    var center = Vector3.Lerp(source.position, target.position, 0.5f / (1f + (rank - 1) * 0.35f));

                    // Push each rank a little further outward from the plant's axis.
                    var up = plant.transform.up;
                    var radial = Vector3.ProjectOnPlane(center - plant.transform.position, up);
                    // A center on the plant's axis has no outward direction to normalize. The push
                    // is 0.012 per rank, so rank 2 moves 0.024.
                    if (radial.sqrMagnitude > 0.000001f)
                        center += radial.normalized * 0.012f * rank;

                    var clone = Object.Instantiate(source.gameObject, source.parent);
                    clone.name = source.name + " (SM " + rank + ")";
                    clone.transform.position = center;
                    // The added yaw keeps clones from matching; rank 1 at site 2 turns 59 degrees.
                    clone.transform.rotation = Quaternion.Slerp(source.rotation, target.rotation, 0.5f)
                                             * Quaternion.Euler(0f, 37f * rank + i * 11f, 0f);
                    clone.transform.localScale = source.localScale;
                    pool.Add(clone.transform);
                }
            }

            var expanded = new Il2CppReferenceArray<Transform>(pool.Count);
            for (int i = 0; i < pool.Count; i++) expanded[i] = pool[i];
            // GrowthSites is assigned last, so a failure above leaves it unchanged.
            last.GrowthSites = expanded;
        }
        catch (System.Exception e)
        {
            Mod.Log.Warning($"Couldn't add bud sites to {plant?.name}: {e.Message}");
        }
    }
}
