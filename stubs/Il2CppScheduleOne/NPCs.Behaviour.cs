// Stand-in for the game's Il2CppScheduleOne.NPCs.Behaviour (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    // One thing an NPC can be doing. Of the enabled behaviours of an NPC, the one with the highest Priority is active.
    public class Behaviour : MonoBehaviour
    {
        public string Name = "";
        public int Priority;
        public bool Enabled;
        public bool Active;

        void Refresh() => GetComponentInParent<NPCBehaviour>(true)?.Refresh();

        public void Enable_Networked() { Enabled = true; Refresh(); }
        public void Disable_Networked(Il2CppSystem.Object conn) { Enabled = false; Refresh(); }
        public void Deactivate() { Enabled = false; Active = false; Refresh(); }
    }

    public class NPCBehaviour : MonoBehaviour
    {
        public Behaviour activeBehaviour;
        StationaryBehaviour _stationary;
        public StationaryBehaviour StationaryBehaviour { get => _stationary != null ? _stationary : _stationary = GetComponentInChildren<StationaryBehaviour>(true); set => _stationary = value; }

        public void Refresh()
        {
            Behaviour best = null;
            foreach (var b in GetComponentsInChildren<Behaviour>(true))
                if (b.Enabled && (best == null || b.Priority > best.Priority)) best = b;
            if (activeBehaviour == best) return;
            if (activeBehaviour != null) activeBehaviour.Active = false;
            activeBehaviour = best;
            if (best != null) best.Active = true;
        }

        void Update() => Refresh();
    }

    public class ScheduleBehaviour : Behaviour { }
    public class StationaryBehaviour : Behaviour { }
    public class AttendDealBehaviour : Behaviour { }

    // A Chemist's job at a mixing station.
    public class StartMixingStationBehaviour : Behaviour
    {
        public MixingStation targetStation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCookStart() => targetStation != null && targetStation.CanStartMix();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCook() => RpcLogic___StartCook_2166136261();

        // The cook: the station's product and mixer go into a mix operation, as the station screen's Begin does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___StartCook_2166136261()
        {
            var st = targetStation;
            if (st == null || !st.CanStartMix()) return;
            int quantity = st.GetMixQuantity();
            var product = st.ProductSlot.ItemInstance;
            var quality = product is Il2CppScheduleOne.ItemFramework.QualityItemInstance q ? q.Quality : default;
            var op = new MixOperation(product.ID, quality, st.MixerSlot.ItemInstance.ID, quantity);
            st.ProductSlot.ChangeQuantity(-quantity, false);
            st.MixerSlot.ChangeQuantity(-quantity, false);
            st.SendMixingOperation(op, 0);
        }

        public void StopCook() { }
    }

    // A Botanist's job of putting soil into a grow container.
    public class AddSoilToGrowContainerBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<string> GetRequiredItemSuitableIDs(GrowContainer growContainer)
        {
            var ids = new Il2CppSystem.Collections.Generic.List<string>();
            var soils = growContainer?.AllowedSoils;
            if (soils != null) foreach (var s in soils) if (s != null) ids.Add(s.ID);
            return ids;
        }
    }
}
