using System;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace MixingStationMkIII;

internal static partial class CustomSoils
{
    /// <summary>
    /// Gives the soil its own stored and equipped bag: clones of the source's, kept under an
    /// inactive holder, with the source's soil texture swapped for the spec's bag texture.
    /// A failure is logged and leaves the soil with the source's bags.
    /// </summary>
    private static void MakeBagPrefabs(SoilDefinition source, SoilSpec spec)
    {
        try
        {
            // The holder is inactive, so the clones beneath it stay dormant, and it survives
            // scene loads.
            if (_holder == null || _holder.WasCollected)
            {
                _holder = new GameObject("Schedule Maintenance soil prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var oldTex = BagTexture(source);
            var newTex = ModIcons.LoadTexture(spec.BagTexture);
            if (source.StoredItem != null)
            {
                var st = UnityEngine.Object.Instantiate(source.StoredItem.gameObject, _holder.transform);
                st.name = $"SM {spec.Name} (stored)";
                Retexture(st, oldTex, newTex, spec.Id);
                spec.Def.StoredItem = st.GetComponent<StoredItem>();
            }
            if (source.Equippable != null)
            {
                var eq = UnityEngine.Object.Instantiate(source.Equippable.gameObject, _holder.transform);
                eq.name = $"SM {spec.Name} (equipped)";
                Retexture(eq, oldTex, newTex, spec.Id);
                spec.Def.Equippable = eq.GetComponent<Equippable>();
            }
        }
        catch (Exception ex)
        {
            Mod.Log.Warning($"{spec.Name}: bag not made: {ex.Message}");
        }
    }

    /// <summary>Swaps each material showing the source's bag texture for one showing the new texture.</summary>
    private static void Retexture(GameObject root, Texture oldTex, Texture2D newTex, string id)
    {
        if (oldTex == null || newTex == null) return;
        foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
        {
            var mats = rend.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null || m.mainTexture != oldTex) continue;
                // One material per soil and source material, shared by the stored and equipped bag.
                var key = id + "|" + m.name;
                if (!BagMats.TryGetValue(key, out var bag) || bag == null)
                {
                    bag = new Material(m) { name = m.name + " " + id, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    bag.mainTexture = newTex;
                    BagMats[key] = bag;
                }
                mats[i] = bag;
                changed = true;
            }
            // sharedMaterials returns a copy, so the edit takes effect only when it is assigned.
            if (changed) rend.sharedMaterials = mats;
        }
    }
}
