// Stands in for Unity's UI Toolkit controls (UnityEngine.UIElements): TextElement, Label, Button, Image,
// TextField (with value change events), ScrollView, Scroller and TemplateContainer. They keep their text,
// values and callbacks; nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }
    }

    public class Label : TextElement
    {
        public Label()
            : this(string.Empty)
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        private Clickable _clickable;

        public Button()
            : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null)
                {
                    RemoveManipulator(_clickable);
                }
                _clickable = value;
                if (_clickable != null)
                {
                    AddManipulator(_clickable);
                }
            }
        }

        /// <summary>
        /// Once clickable has been set to null, adding or removing a handler here throws a
        /// NullReferenceException, unlike Unity, which makes a new Clickable for an added handler
        /// and ignores a removal.
        /// </summary>
        public event Action clicked
        {
            add => _clickable.clicked += value;
            remove => _clickable.clicked -= value;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }

        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement element)
            {
                element.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement element)
            {
                element.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField()
        {
            focusable = true;
        }

        public string label { get; set; }

        // A new value is kept and a ChangeEvent with the old and new values is sent to the field.
        public virtual TValueType value
        {
            get => _value;
            // The ChangeEvent is sent even when the field is in no panel, unlike Unity, which then
            // only stores the value.
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, _value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField()
        {
            SetValueWithoutNotify(string.Empty);
        }

        public string text
        {
            get => value;
            set => this.value = value;
        }

        public bool isDelayed { get; set; }

        public int maxLength { get; set; } = -1;

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength)
            {
                newValue = newValue.Substring(0, maxLength);
            }
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId)
        {
            this.templateId = templateId;
        }

        public string templateId { get; }
    }

    public enum ScrollViewMode
    {
        Vertical,
        Horizontal,
        VerticalAndHorizontal
    }

    public class Scroller : VisualElement
    {
        public float value { get; set; }
    }

    // Children added to a ScrollView go into its content container, inside the viewport.
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _contentContainer;
        private Vector2 _scrollOffset;

        public ScrollView()
            : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _contentContainer = new VisualElement { name = "unity-content-container" };
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            AddHierarchyChild(contentViewport);
            contentViewport.AddHierarchyChild(_contentContainer);
            AddHierarchyChild(verticalScroller);
            AddHierarchyChild(horizontalScroller);
            horizontalScroller.style.display = DisplayStyle.None;
        }

        public ScrollViewMode mode { get; set; }

        public VisualElement contentViewport { get; }

        public override VisualElement contentContainer => _contentContainer;

        public Scroller verticalScroller { get; }

        public Scroller horizontalScroller { get; }

        public Vector2 scrollOffset
        {
            get => _scrollOffset;
            set
            {
                // Offsets are only kept at zero or above, with no upper bound, and the scrollers
                // take any value, unlike Unity, which clamps both to the range the content can
                // scroll.
                _scrollOffset = new Vector2(Math.Max(0f, value.x), Math.Max(0f, value.y));
                verticalScroller.value = _scrollOffset.y;
                horizontalScroller.value = _scrollOffset.x;
                OnScrollOffsetChanged();
            }
        }

        internal Action scrollOffsetChanged;

        private void OnScrollOffsetChanged()
        {
            scrollOffsetChanged?.Invoke();
        }

        internal override void HandleEventBubbleUp(EventBase evt)
        {
            if (evt is WheelEvent wheel)
            {
                scrollOffset = new Vector2(_scrollOffset.x, _scrollOffset.y + wheel.delta.y * 18f);
            }
        }
    }
}
