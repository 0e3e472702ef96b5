// Stand-in for the engine's UI: components hold their values; Button runs its listeners when clicked.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        private string content = "";

        /// <summary>Setting the text of a destroyed Text throws, as the engine does.</summary>
        public string text
        {
            get { return content; }
            set
            {
                if (destroyed) throw new NullReferenceException("The object of type 'Text' has been destroyed");
                content = value;
            }
        }

        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        // Listeners added at run time are not copied by Instantiate.
        [NonSerialized] public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// value is a plain field here; Unity's Slider clamps it between minValue and maxValue and
        /// raises onValueChanged when it is set.
        /// </summary>
        public float value;
    }

    public class InputField : Selectable
    {
        public string text = "";
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;
        public bool childControlHeight;
        public bool childControlWidth;
        public float spacing;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public bool enableWordWrapping;
        public TextOverflowModes overflowMode;
        /// <summary>
        /// Does nothing in this stub, whereas TextMeshPro's ForceMeshUpdate regenerates the text
        /// mesh at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
}
