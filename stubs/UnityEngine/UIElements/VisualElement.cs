// Stands in for Unity's UI Toolkit VisualElement (UnityEngine.UIElements): the element tree with names,
// classes, inline style, picking, focus, callbacks, scheduled items and custom content generation, plus the
// queries (Q, Query) and manipulators. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position,
        Ignore
    }

    public class VisualElement : IEventHandler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<StyleSheet> _styleSheets = new List<StyleSheet>();
        private Action<MeshGenerationContext> _generateVisualContent;
        private Scheduler _scheduler;
        private ResolvedStyle _resolvedStyle;
        private string _name;
        private bool _enabledSelf = true;

        internal readonly InlineStyle inlineStyle = new InlineStyle();
        internal CallbackRegistry callbacks;
        internal UIDocument document;
        internal VisualElement focusedElement;
        internal VisualElement hoveredElement;

        public VisualElement()
        {
        }

        public string name
        {
            get => _name;
            set => _name = value;
        }

        public VisualElement parent { get; private set; }

        public int childCount => contentContainer._children.Count;

        public virtual VisualElement contentContainer => this;

        public IStyle style => inlineStyle;

        public IResolvedStyle resolvedStyle => _resolvedStyle ??= new ResolvedStyle(this);

        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        public virtual bool focusable { get; set; }

        public int tabIndex { get; set; }

        public string tooltip { get; set; } = string.Empty;

        public object userData { get; set; }

        public bool visible
        {
            // Only this element's inline visibility is read. Unity's getter uses the resolved
            // visibility, so there an element under a hidden parent also reports false. Here it
            // reports true unless it is hidden itself.
            get => !inlineStyle.IsHidden;
            set => inlineStyle.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(_styleSheets);

        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        public Action<MeshGenerationContext> generateVisualContent
        {
            get => _generateVisualContent;
            set
            {
                _generateVisualContent = value;
                MarkDirtyRepaint();
            }
        }

        public Rect contentRect
        {
            get
            {
                // The rect is the whole resolved size, with NaN turned into 0. Unity's contentRect
                // also leaves out padding and borders, and it comes from a real layout pass.
                float width = resolvedStyle.width;
                float height = resolvedStyle.height;
                return new Rect(0f, 0f, float.IsNaN(width) ? 0f : width, float.IsNaN(height) ? 0f : height);
            }
        }

        public VisualElement this[int index] => contentContainer._children[index];

        public IEnumerable<VisualElement> Children()
        {
            return contentContainer._children.ToArray();
        }

        internal IReadOnlyList<VisualElement> hierarchyChildren => _children;

        public void Add(VisualElement child)
        {
            VisualElement container = contentContainer;
            container.Insert(container._children.Count, child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            VisualElement container = contentContainer;
            if (container != this)
            {
                container.Insert(index, element);
                return;
            }
            if (element == this)
            {
                throw new ArgumentException("Cannot insert an element into itself.");
            }
            if (element.parent == this)
            {
                int current = _children.IndexOf(element);
                _children.RemoveAt(current);
                if (current < index)
                {
                    index--;
                }
            }
            else
            {
                element.RemoveFromHierarchy();
            }
            index = Math.Max(0, Math.Min(index, _children.Count));
            _children.Insert(index, element);
            element.parent = this;
        }

        public void Remove(VisualElement element)
        {
            VisualElement container = contentContainer;
            if (element == null || element.parent != container)
            {
                throw new ArgumentException("This element is not a child of this element.");
            }
            container.Detach(element);
        }

        public void RemoveAt(int index)
        {
            VisualElement container = contentContainer;
            container.Detach(container._children[index]);
        }

        public void Clear()
        {
            VisualElement container = contentContainer;
            foreach (VisualElement child in container._children.ToArray())
            {
                container.Detach(child);
            }
        }

        public void RemoveFromHierarchy()
        {
            parent?.Detach(this);
        }

        private void Detach(VisualElement child)
        {
            child.ReleaseFocusWithin();
            _children.Remove(child);
            child.parent = null;
        }

        internal void AddHierarchyChild(VisualElement child)
        {
            _children.Add(child);
            child.parent = this;
        }

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            _classes.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string cls)
        {
            return _classes.Contains(cls);
        }

        public IEnumerable<string> GetClasses()
        {
            return _classes.ToArray();
        }

        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
            if (!value)
            {
                ReleaseFocusWithin();
            }
        }

        public void MarkDirtyRepaint()
        {
            StandInPanels.MarkDirtyRepaint(this);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            (callbacks ??= new CallbackRegistry()).Add(callback, useTrickleDown);
            // Registering for GeometryChangedEvent asks StandInPanels to queue one for this
            // element. Unity sends that event only after a layout pass changes the element's
            // geometry, not when a callback is registered.
            if (typeof(TEventType) == typeof(GeometryChangedEvent))
            {
                StandInPanels.QueueGeometryChanged(this);
            }
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            callbacks?.Remove(callback, useTrickleDown);
        }

        // Sends the event to this element at once: down from the root, at this element, then back up.
        public void SendEvent(EventBase e)
        {
            EventDispatcher.Dispatch(this, e);
        }

        // Called on the way up for each element the event reaches; built-in controls act here.
        internal virtual void HandleEventBubbleUp(EventBase evt)
        {
        }

        // Called for a key no callback stopped; true when this element moved with it.
        internal virtual bool HandleNavigationKey(KeyCode keyCode)
        {
            return false;
        }

        public void Focus()
        {
            // Only focusable and enabledInHierarchy are checked here, not visibility or whether
            // the element is on a panel. The focused element is kept on the tree's root, so a
            // detached subtree has its own focus.
            if (!focusable || !enabledInHierarchy)
            {
                return;
            }
            VisualElement root = GetRoot();
            VisualElement previous = root.focusedElement;
            if (previous == this)
            {
                return;
            }
            root.focusedElement = this;
            if (previous != null)
            {
                // Only FocusOutEvent and FocusInEvent are sent, and Blur below sends only
                // FocusOutEvent. Unity also sends BlurEvent and FocusEvent during a focus change.
                FocusOutEvent focusOut = FocusOutEvent.GetPooled();
                focusOut.relatedTarget = this;
                previous.SendEvent(focusOut);
            }
            FocusInEvent focusIn = FocusInEvent.GetPooled();
            focusIn.relatedTarget = previous;
            SendEvent(focusIn);
        }

        public void Blur()
        {
            VisualElement root = GetRoot();
            if (root.focusedElement != this)
            {
                return;
            }
            root.focusedElement = null;
            SendEvent(FocusOutEvent.GetPooled());
        }

        private void ReleaseFocusWithin()
        {
            VisualElement root = GetRoot();
            VisualElement focused = root.focusedElement;
            for (VisualElement current = focused; current != null; current = current.parent)
            {
                if (current == this)
                {
                    focused.Blur();
                    return;
                }
            }
        }

        internal VisualElement GetRoot()
        {
            VisualElement current = this;
            while (current.parent != null)
            {
                current = current.parent;
            }
            return current;
        }

        // True once the document that owned this element's tree has been destroyed.
        internal bool IsOnDestroyedDocument
        {
            get
            {
                UIDocument owner = GetRoot().document;
                return !ReferenceEquals(owner, null) && owner == null;
            }
        }

        internal bool IsAttachedToPanel
        {
            get
            {
                UIDocument owner = GetRoot().document;
                return owner != null && owner.isActiveAndEnabled;
            }
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            return UQuery.First<T>(this, name, className == null ? null : new[] { className });
        }

        public VisualElement Q(string name = null, params string[] classes)
        {
            return UQuery.First<VisualElement>(this, name, classes);
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(this, name, className == null ? null : new[] { className });
        }

        public void AddManipulator(IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = this;
            }
        }

        public void RemoveManipulator(IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == this)
            {
                manipulator.target = null;
            }
        }

        internal void RunGenerateVisualContent()
        {
            if (_generateVisualContent == null)
            {
                return;
            }
            _generateVisualContent(new MeshGenerationContext(this));
        }

        public override string ToString()
        {
            return GetType().Name + " " + _name;
        }
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets;

        internal VisualElementStyleSheetSet(List<StyleSheet> sheets)
        {
            _sheets = sheets;
        }

        public int count => _sheets.Count;

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null)
            {
                throw new ArgumentNullException(nameof(styleSheet));
            }
            if (!_sheets.Contains(styleSheet))
            {
                _sheets.Add(styleSheet);
            }
        }

        public bool Remove(StyleSheet styleSheet)
        {
            return _sheets.Remove(styleSheet);
        }

        public bool Contains(StyleSheet styleSheet)
        {
            return _sheets.Contains(styleSheet);
        }

        public void Clear()
        {
            _sheets.Clear();
        }
    }

    internal static class UQuery
    {
        internal static bool Matches<T>(VisualElement element, string name, string[] classes) where T : VisualElement
        {
            if (!(element is T))
            {
                return false;
            }
            if (name != null && element.name != name)
            {
                return false;
            }
            if (classes != null)
            {
                foreach (string cls in classes)
                {
                    if (!string.IsNullOrEmpty(cls) && !element.ClassListContains(cls))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static T First<T>(VisualElement root, string name, string[] classes) where T : VisualElement
        {
            if (Matches<T>(root, name, classes))
            {
                return (T)root;
            }
            foreach (VisualElement child in root.hierarchyChildren)
            {
                T found = First<T>(child, name, classes);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal static void All<T>(VisualElement root, string name, string[] classes, List<T> results) where T : VisualElement
        {
            if (Matches<T>(root, name, classes))
            {
                results.Add((T)root);
            }
            foreach (VisualElement child in root.hierarchyChildren)
            {
                All(child, name, classes, results);
            }
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string[] _classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            _root = root;
            _name = name;
            _classes = classes;
        }

        /// <summary>
        /// This builder offers only ToList, First and ForEach. Unity's UQueryBuilder also narrows
        /// queries with methods such as Name, Class, Children and Where.
        /// </summary>
        public List<T> ToList()
        {
            var results = new List<T>();
            if (_root != null)
            {
                UQuery.All(_root, _name, _classes, results);
            }
            return results;
        }

        public T First()
        {
            return _root == null ? null : UQuery.First<T>(_root, _name, _classes);
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (T element in ToList())
            {
                funcCall(element);
            }
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement _target;

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                _target = value;
                if (_target != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }

        protected abstract void RegisterCallbacksOnTarget();

        protected abstract void UnregisterCallbacksFromTarget();
    }

    // A pointer pressed and released on the target (or inside it) is a click: the handlers run on the release.
    public class Clickable : Manipulator
    {
        private readonly Action _handler;
        private bool _active;

        public Clickable(Action handler)
        {
            // The handler is kept apart from the clicked event, so clicked -= handler does not
            // remove it. Unity's constructor puts the handler on clicked itself.
            _handler = handler;
        }

        public event Action clicked;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
            _active = false;
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || !target.enabledInHierarchy)
            {
                return;
            }
            _active = true;
            evt.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (!_active || evt.button != 0)
            {
                return;
            }
            _active = false;
            if (!target.enabledInHierarchy)
            {
                return;
            }
            evt.StopPropagation();
            Invoke();
        }

        private void OnPointerLeave(PointerLeaveEvent evt)
        {
            // Leaving the target cancels the press, so pressing, leaving and coming back before
            // the release gives no click. Unity's Clickable captures the pointer and decides on
            // release from where the pointer is.
            _active = false;
        }

        internal void Invoke()
        {
            _handler?.Invoke();
            clicked?.Invoke();
        }
    }
}
