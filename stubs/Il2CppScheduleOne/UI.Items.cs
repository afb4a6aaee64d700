// Stand-in for the game's Il2CppScheduleOne.UI.Items (only what the mod uses): the item UI manager and the trash grabber's item UI.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppTMPro;

namespace Il2CppScheduleOne.UI.Items
{
    public class ItemUIManager : Singleton<ItemUIManager>
    {
        // The slots a quick move (shift-click) from the inventory goes into; the open station's slots.
        public Il2CppSystem.Collections.Generic.List<ItemSlot> SecondarySlots = new();
        public ItemSlotUI ItemSlotUIPrefab;

        public void SetSecondarySlots(System.Collections.Generic.IEnumerable<ItemSlot> slots)
        {
            SecondarySlots.Clear();
            if (slots != null) foreach (var s in slots) if (s != null && !SecondarySlots.Contains(s)) SecondarySlots.Add(s);
        }
    }

    // The hotbar tile of a trash grabber: shows how full it is.
    public class TrashGrabberItemUI : UnityEngine.MonoBehaviour
    {
        public Il2CppScheduleOne.Trash.TrashGrabberInstance trashGrabberInstance;
        public TextMeshProUGUI ValueLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (ValueLabel != null) ValueLabel.text = trashGrabberInstance != null ? trashGrabberInstance.GetTotalSize().ToString() : string.Empty;
        }
    }
}
