using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;

namespace MixingStationMkIII.UI
{
    internal static partial class MkIIIInterface
    {
        /// <summary>Redraws the open MkIII screen; does nothing while none is open.</summary>
        public static void Refresh()
        {
            if (_iface == null || _machine == null) return;
            try
            {
                Preview p = ComputePreview();
                // While running the machine's own recipe is shown, else the preview's pick.
                RecipeChain chain = _machine.Running && _machine.Recipe != null ? _machine.Recipe : p.Chain;
                // One ingredient slot more than is loaded, so the next mixer has somewhere to go.
                int n = Mathf.Clamp(Mathf.Max(chain?.Mixers.Count ?? 0, p.LoadedMixers + 1), 1, 1 + ExtraSlotUIs.Count);
                Layout(n);

                ItemSlot product = _machine.Station.ProductSlot;
                SetSlotNeed(_iface.ProductSlotUI, chain?.BaseId, chain?.BaseId != null ? RecipeCatalog.Name(chain.BaseId) : "Product",
                    Need(product, chain?.BaseId));
                for (int i = 0; i < n; i++)
                {
                    ItemSlotUI ui = i == 0 ? _iface.IngredientSlotUI : ExtraSlotUIs[i - 1];
                    string mixer = chain != null && i < chain.Mixers.Count ? chain.Mixers[i] : null;
                    SetSlotNeed(ui, mixer, mixer != null ? RecipeCatalog.Name(mixer) : "Mixer", Need(_machine.IngredientSlot(i), mixer));
                }

                UpdatePreview(chain, _machine.Running ? _machine.Recipe?.TargetId == null : p.IsNewMix);
                UpdateInstructionAndButton(p);

                // An unknown result asks for its name once per station while the machine waits.
                if (!_machine.AwaitingName) _namingAskedFor = 0;
                else if (_namingAskedFor != _machine.Station.Pointer)
                {
                    _namingAskedFor = _machine.Station.Pointer;
                    _iface.UpdateDisplayMode();
                }
            }
            catch (System.Exception e) { Mod.Log.Warning("MkIII screen refresh failed: " + e.Message); }
        }

        /// <summary>Null while nothing is needed or the slot is empty; else whether it holds the item.</summary>
        private static bool? Need(ItemSlot slot, string itemId)
        {
            if (itemId == null || !Machine.Has(slot)) return null;
            return BulkItems.BaseOf(slot.ItemInstance.ID) == itemId;
        }
    }
}
