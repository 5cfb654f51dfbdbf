// Stand-in for the engine's UI Toolkit: the stock controls (text, buttons, fields, scroll views, images).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Controls keep their values, text and class names but measure, lay out and draw nothing,
    /// where Unity's would.
    /// </summary>
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class TextElement : VisualElement
    {
        string m_Text = "";

        public TextElement() { AddToClassList("unity-text-element"); }

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public bool enableRichText { get; set; } = true;
        public ITextSelection selection { get; } = new TextSelection();

        // No text engine: measured text takes no room.
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode) => Vector2.zero;
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { this.text = text; AddToClassList("unity-label"); }
    }

    // A click (pointer press and release on the button) fires clicked.
    public class Button : TextElement
    {
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }

        public event Action clicked;
    }

    public class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }

        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        protected BaseField(string label)
        {
            focusable = true;
            this.label = label;
        }

        public string label { get; set; }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                SetValueWithoutNotify(value);
                using (var e = ChangeEvent<TValueType>.GetPooled(m_Value))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public interface ITextSelection
    {
        bool isSelectable { get; set; }
        int cursorIndex { get; set; }
        int selectIndex { get; set; }
    }

    sealed class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            AddToClassList("unity-text-field");
            SetValueWithoutNotify("");
        }

        public bool isPasswordField { get; set; }
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public ITextEdition textEdition => this;
        public ITextSelection textSelection { get; } = new TextSelection { isSelectable = true };

        string ITextEdition.placeholder { get; set; } = "";

        // A longer text is cut to maxLength, as typing could not pass it.
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
            textSelection.cursorIndex = textSelection.selectIndex = newValue.Length;
        }
    }

    // The game names these controls only to recognise them.
    public class Toggle : BaseField<bool>
    {
        /// <summary>
        /// The constructor is private, as in the two classes below, so none of them can be built,
        /// unlike Unity's public constructors.
        /// </summary>
        Toggle() : base(null) { }
    }

    public class SliderInt : BaseField<int>
    {
        SliderInt() : base(null) { }
    }

    public class DropdownField : BaseField<string>
    {
        DropdownField() : base(null) { }
    }

    // The value stays within the slider's range.
    public class Slider : BaseField<float>
    {
        readonly float low, high;

        public Slider(float start, float end) : base(null)
        {
            AddToClassList("unity-slider");
            low = Mathf.Min(start, end);
            high = Mathf.Max(start, end);
        }

        public override void SetValueWithoutNotify(float newValue) => base.SetValueWithoutNotify(Mathf.Clamp(newValue, low, high));
    }

    public class ScrollView : VisualElement
    {
        public enum NestedInteractionKind { Default, StopScrollDragPropagation, ForwardScrolling }

        readonly VisualElement m_ContentContainer;

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            hierarchy.Add(contentViewport);
            m_ContentContainer = new VisualElement { name = "unity-content-container" };
            m_ContentContainer.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(m_ContentContainer);
            mode = scrollViewMode;
        }

        public override VisualElement contentContainer => m_ContentContainer;
        public VisualElement contentViewport { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public NestedInteractionKind nestedInteractionKind { get; set; }
        /// <summary>
        /// Kept as given and never clamped or applied, whereas Unity limits it to the scrollable
        /// range and moves the content.
        /// </summary>
        public Vector2 scrollOffset { get; set; }

        // Without layout there is nowhere to scroll to; the child only has to be inside.
        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (!m_ContentContainer.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
        }
    }
}
