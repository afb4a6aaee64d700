// Stand-in for the game's Il2CppScheduleOne.UI (only what the mod uses): item slot widgets, the storage menu, the console panel and notifications.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    // One slot on screen, showing the ItemSlot assigned to it. Nothing is drawn.
    public class ItemSlotUI : MonoBehaviour
    {
        public ItemSlot assignedSlot;
        public RectTransform Rect;
        public RectTransform ItemContainer;
        public GameObject LockContainer;
        public Button FilterButton;

        public void AssignSlot(ItemSlot s) => assignedSlot = s;
        public void ClearSlot() => assignedSlot = null;
    }

    public class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen;
        public IItemSlotOwner OpenedOwner;
        public RectTransform Container;
        public RectTransform SlotContainer;
        public RectTransform CloseButtonContainer;
        public GridLayoutGroup SlotGridLayout;
        public Il2CppReferenceArray<ItemSlotUI> SlotsUIs = new ItemSlotUI[0];
        public TextMeshProUGUI TitleLabel;
        public TextMeshProUGUI SubtitleLabel;
        Il2CppSystem.Action _onClosed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(StorageEntity entity, Il2CppSystem.Action onClosed = null)
        {
            if (entity == null) return;
            Show(entity, entity.StorageEntityName, entity.StorageEntitySubtitle, onClosed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(IItemSlotOwner owner, string title, string subtitle, Il2CppSystem.Action onClosed) =>
            Show(owner, title, subtitle, onClosed);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string title, string subtitle, IItemSlotOwner owner, Il2CppSystem.Action onClosed) =>
            Show(owner, title, subtitle, onClosed);

        // The menu shows one slot UI per slot of the owner; slot UIs beyond that are hidden.
        void Show(IItemSlotOwner owner, string title, string subtitle, Il2CppSystem.Action onClosed)
        {
            if (IsOpen) CloseMenu();
            OpenedOwner = owner;
            _onClosed = onClosed;
            if (TitleLabel != null) TitleLabel.text = title;
            if (SubtitleLabel != null) SubtitleLabel.text = subtitle;
            var slots = owner?.ItemSlots;
            for (int i = 0; SlotsUIs != null && i < SlotsUIs.Length; i++)
            {
                var ui = SlotsUIs[i];
                if (ui == null) continue;
                bool used = slots != null && i < slots.Count;
                if (used) ui.AssignSlot(slots[i]); else ui.ClearSlot();
                ui.gameObject.SetActive(used);
            }
            IsOpen = true;
        }

        public void Close() => CloseMenu();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseMenu()
        {
            if (!IsOpen) return;
            IsOpen = false;
            for (int i = 0; SlotsUIs != null && i < SlotsUIs.Length; i++) SlotsUIs[i]?.ClearSlot();
            OpenedOwner = null;
            var done = _onClosed;
            _onClosed = null;
            done?.Invoke();
        }
    }

    // The developer console panel.
    public class ConsoleUI : MonoBehaviour
    {
        public bool IsOpen;
        public void SetIsOpen(bool open) => IsOpen = open;
    }

    // The corner pop-ups. Nothing is drawn.
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) { }
    }
}
