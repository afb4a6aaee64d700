// Stand-in for Unity's UnityEngine.UI (only what the mod uses). Nothing is drawn; components store their settings.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class RectMask2D : UIBehaviour { }

    public class GridLayoutGroup : UIBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize;
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        /// <summary>
        /// Clamped is the only movement type here, so a new ScrollRect starts clamped, unlike
        /// Unity, whose default is Elastic.
        /// </summary>
        public MovementType movementType;
        public float scrollSensitivity;
        public float verticalNormalizedPosition = 1f;
    }
}
