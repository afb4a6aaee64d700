// Stand-in for the game's Il2CppScheduleOne.Messaging (only what the mod uses).
using UnityEngine;
using Il2CppScheduleOne.UI.Phone.Messages;

namespace Il2CppScheduleOne.Messaging
{
    // Who a text thread is with, as shown in the phone's messages app.
    public class MessageContactInfo : Il2CppSystem.Object
    {
        public string Name = "";
        public string _npcId = "";
        public Sprite Icon;
        public bool CanConversationBeHidden;
        public bool DisplayRelationshipInfo;

        public MessageContactInfo(string name) { Name = name; }

        public MessageContactInfo(string name, string npcId, Sprite icon, bool canConversationBeHidden, bool displayRelationshipInfo)
        {
            Name = name; _npcId = npcId; Icon = icon;
            CanConversationBeHidden = canConversationBeHidden; DisplayRelationshipInfo = displayRelationshipInfo;
        }
    }

    public class Message : Il2CppSystem.Object
    {
        public enum ESenderType { Player, Other }
        public string text;
        public ESenderType sender;
        public bool endOfGroup;

        public Message(string text, ESenderType sender, bool endOfGroup) { this.text = text; this.sender = sender; this.endOfGroup = endOfGroup; }
    }

    // A text thread: its contact, its messages, and its entry in the messages app.
    public class MSGConversation : Il2CppSystem.Object
    {
        public MessageContactInfo _sender;
        public string contactId;
        public bool isKnown = true;
        public Il2CppSystem.Collections.Generic.List<Message> messageHistory = new Il2CppSystem.Collections.Generic.List<Message>();
        public RectTransform entry;
        public MessageSenderInterface senderInterface;

        public MSGConversation(MessageContactInfo sender, string contactId) { _sender = sender; this.contactId = contactId; }

        public void SetIsKnown(bool known) => isKnown = known;

        public void SendMessage(Message message) { if (message != null) messageHistory.Add(message); }
    }
}
