// Stand-in for the game's Il2CppScheduleOne.Dialogue (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using IList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;

namespace Il2CppScheduleOne.Dialogue
{
    // A dialogue graph: lines (nodes) with their choices, and links from a choice (or a node) to the next node.
    public class Conversation : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<DialogueNodeData> DialogueNodeData = new Il2CppSystem.Collections.Generic.List<DialogueNodeData>();
        public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLinkData>();
        public Il2CppSystem.Collections.Generic.List<BranchNodeData> BranchNodeData = new Il2CppSystem.Collections.Generic.List<BranchNodeData>();
        public bool allowExit;
        public void SetAllowExit(bool allowed) => allowExit = allowed;
    }

    public class DialogueNodeData : Il2CppSystem.Object
    {
        public string Guid = "";
        public string DialogueNodeLabel = "";
        public string DialogueText = "";
        public Il2CppReferenceArray<DialogueChoiceData> choices = new Il2CppReferenceArray<DialogueChoiceData>(0);
    }

    public class DialogueChoiceData : Il2CppSystem.Object
    {
        public string Guid = "";
        public string ChoiceText = "";
        public string ChoiceLabel = "";
    }

    public class NodeLinkData : Il2CppSystem.Object
    {
        public string BaseDialogueOrBranchNodeGuid = "";
        public string BaseChoiceOrOptionGUID = "";
        public string TargetNodeGuid = "";
    }

    public class BranchNodeData : Il2CppSystem.Object { }

    // Runs one conversation at a time for its NPC: shows a node and its choices, follows the chosen link, ends when a
    // choice leads nowhere. The node on screen (of whichever handler is talking) is ActiveDialogueNode.
    public class DialogueHandler : MonoBehaviour
    {
        public static DialogueNodeData ActiveDialogueNode;
        static DialogueHandler _talking;

        public bool IsDialogueInProgress;
        public Conversation CurrentConversation;
        public IList CurrentChoices = new IList();

        DialogueController[] Controllers()
        {
            var npc = GetComponentInParent<NPC>(true);
            var root = npc != null ? npc.gameObject : gameObject;
            return root.GetComponentsInChildren<DialogueController>(true).Where(c => c.handler == this || c.handler == null).ToArray();
        }

        public void StartDialogue(Conversation conversation, bool enableDialogueBehaviour, string entryNodeLabel)
        {
            if (conversation == null) return;
            if (_talking != null && _talking != this && _talking.IsDialogueInProgress) _talking.EndDialogue();
            CurrentConversation = conversation;
            IsDialogueInProgress = true;
            _talking = this;
            var nodes = conversation.DialogueNodeData;
            var node = nodes?.Find(n => n != null && n.DialogueNodeLabel == entryNodeLabel) ?? (nodes != null && nodes.Count > 0 ? nodes[0] : null);
            if (node == null) EndDialogue();
            else ShowNode(node);
        }

        void ShowNode(DialogueNodeData node)
        {
            ActiveDialogueNode = node;
            var choices = new IList();
            if (node.choices != null) foreach (var c in node.choices) choices.Add(c);
            foreach (var c in Controllers()) c.ModifyChoiceList(node.DialogueNodeLabel, ref choices);
            CurrentChoices = choices ?? new IList();
        }

        void Follow(NodeLinkData link)
        {
            var conv = CurrentConversation;
            var target = link != null ? conv.DialogueNodeData.Find(n => n != null && n.Guid == link.TargetNodeGuid) : null;
            if (target != null) ShowNode(target);
            else EndDialogue();
        }

        public void ChoiceSelected(int choiceIndex)
        {
            if (!IsDialogueInProgress || choiceIndex < 0 || choiceIndex >= CurrentChoices.Count) return;
            var conv = CurrentConversation;
            var node = ActiveDialogueNode;
            var choice = CurrentChoices[choiceIndex];
            foreach (var c in Controllers()) c.ChoiceCallback(choice.ChoiceLabel);
            // A callback may have ended this talk or started another one.
            if (!IsDialogueInProgress || CurrentConversation != conv || ActiveDialogueNode != node) return;
            Follow(conv.NodeLinks?.Find(l => l != null && l.BaseChoiceOrOptionGUID == choice.Guid));
        }

        // Moves past a line: through its text-less choice if it has one, else along a link from the node itself.
        public void ContinueSubmitted()
        {
            if (!IsDialogueInProgress) return;
            int i = CurrentChoices.FindIndex(c => c != null && string.IsNullOrEmpty(c.ChoiceText));
            if (i >= 0) { ChoiceSelected(i); return; }
            if (CurrentChoices.Count > 0) return;
            var node = ActiveDialogueNode;
            Follow(CurrentConversation.NodeLinks?.Find(l => l != null && l.BaseDialogueOrBranchNodeGuid == node?.Guid && string.IsNullOrEmpty(l.BaseChoiceOrOptionGUID)));
        }

        public void EndDialogue()
        {
            IsDialogueInProgress = false;
            CurrentConversation = null;
            CurrentChoices = new IList();
            if (_talking == this) { _talking = null; ActiveDialogueNode = null; }
        }
    }

    // The NPC's side of a conversation: what happens when the player talks to it, and who hears the chosen choices.
    public class DialogueController : MonoBehaviour
    {
        public NPC npc;
        public DialogueHandler handler;
        // What the character says when talked to (stand-in only), entered at its "ENTRY" line.
        public Conversation DialogueConversation;
        readonly List<Il2CppSystem.Action<string>> _onChoice = new List<Il2CppSystem.Action<string>>();

        protected virtual void Awake()
        {
            if (npc == null) npc = GetComponentInParent<NPC>(true);
            if (handler == null) handler = GetComponent<DialogueHandler>();
            if (handler == null && npc != null) handler = npc.DialogueHandler;
        }

        public void SubscribeToChoiceSelected(Il2CppSystem.Action<string> action) { if (action != null) _onChoice.Add(action); }

        public void ChoiceCallback(string choiceLabel) { foreach (var a in _onChoice.ToArray()) a.Invoke(choiceLabel); }

        // The player talks to the character.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted()
        {
            if (handler != null && DialogueConversation != null) handler.StartDialogue(DialogueConversation, true, "ENTRY");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyChoiceList(string dialogueLabel, ref IList existingChoices) { }
    }

    // The skate shop seller: the boards on sale are its Options.
    public class DialogueController_SkateboardSeller : DialogueController
    {
        public class Option : Il2CppSystem.Object
        {
            public string Name = "";
            public float Price;
            public bool IsAvailable;
            public string NotAvailableReason = "";
            public StorableItemDefinition Item;
        }

        public Il2CppSystem.Collections.Generic.List<Option> Options = new Il2CppSystem.Collections.Generic.List<Option>();

        // The entry line lists one choice per board on sale, in the order of Options.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyChoiceList(string dialogueLabel, ref IList existingChoices)
        {
            if (dialogueLabel != "ENTRY" || existingChoices == null) return;
            foreach (var o in Options)
                if (o?.Item != null)
                    existingChoices.Add(new DialogueChoiceData { Guid = System.Guid.NewGuid().ToString(), ChoiceText = $"{o.Name} (${o.Price:N0})", ChoiceLabel = o.Item.ID });
        }
    }
}
