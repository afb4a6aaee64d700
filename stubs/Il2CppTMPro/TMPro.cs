// Stand-in for the game's TextMeshPro interop assembly, Il2CppTMPro (only what the mod uses). Texts store their settings; nothing is drawn.
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Left }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text;
        public float fontSize;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
