// Stand-in for UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems and TMPro:
// the components' fields and events, with no layout or drawing.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction c in m_calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in m_calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void Awake() => current = this;
        private void OnDestroy() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText, resizeTextForBestFit;
        public int resizeTextMinSize, resizeTextMaxSize;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Navigation navigation;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing in this stub raises onClick, and interactable does not block it; Unity raises it
        /// on a pointer click or a submit, and only while the button is interactable.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_text = "";
        private bool m_editing;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public ContentType contentType;
        public int characterLimit;
        public Text textComponent;
        public Graphic placeholder;

        /// <summary>
        /// contentType and characterLimit are not applied here, whereas Unity's InputField
        /// truncates the text to characterLimit and validates it for its content type.
        /// </summary>
        public string text
        {
            get => m_text;
            set
            {
                value = value ?? "";
                if (value == m_text) return;
                m_text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public bool isFocused => m_editing && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        /// <summary>Selects the field and starts editing, as a click into it does.</summary>
        public void ActivateInputField()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            m_editing = true;
        }

        /// <summary>Ends editing, as Enter does.</summary>
        public void DeactivateInputField()
        {
            if (!m_editing) return;
            m_editing = false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(m_text);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
        public bool horizontal;
        public float scrollSensitivity;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
        public float spacing;
        public TextAnchor childAlignment;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight, preferredHeight;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
