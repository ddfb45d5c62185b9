// Stands in for the part of Unity's UI Toolkit runtime that updates panels each frame (scheduled items,
// geometry events, repaints of custom content) and for the player's pointer and keyboard on them. It also
// gives the player and tests a small way to see what is visible and to click, type and press keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class StandInPanels
    {
        private static readonly List<UIDocument> Documents = new List<UIDocument>();
        private static readonly List<VisualElement> PendingGeometry = new List<VisualElement>();
        private static readonly List<VisualElement> PendingRepaint = new List<VisualElement>();
        private static bool _hooked;

        // The root elements of every enabled UIDocument, the one drawn last (highest sorting order) last.
        public static IReadOnlyList<VisualElement> Roots
        {
            get
            {
                var documents = new List<UIDocument>();
                foreach (UIDocument document in Documents)
                {
                    if (document != null && document.isActiveAndEnabled)
                    {
                        documents.Add(document);
                    }
                }
                var ordered = new List<UIDocument>(documents);
                ordered.Sort((a, b) =>
                {
                    int byPanel = SortingOrder(a).CompareTo(SortingOrder(b));
                    return byPanel != 0 ? byPanel : documents.IndexOf(a).CompareTo(documents.IndexOf(b));
                });
                var roots = new List<VisualElement>();
                foreach (UIDocument document in ordered)
                {
                    roots.Add(document.rootVisualElement);
                }
                return roots;
            }
        }

        // True when the element is on an enabled document and neither it nor any parent is hidden
        // (display none, visibility hidden or opacity 0).
        public static bool IsVisible(VisualElement element)
        {
            if (element == null || !element.IsAttachedToPanel)
            {
                return false;
            }
            for (VisualElement current = element; current != null; current = current.parent)
            {
                InlineStyle style = current.inlineStyle;
                if (style.IsDisplayNone || style.IsHidden)
                {
                    return false;
                }
                if (style.opacity.keyword == StyleKeyword.Undefined && style.opacity.value <= 0f)
                {
                    return false;
                }
            }
            return true;
        }

        // The visible element with that name, looked for on the topmost panel first.
        public static VisualElement FindVisible(string name)
        {
            IReadOnlyList<VisualElement> roots = Roots;
            for (int index = roots.Count - 1; index >= 0; index--)
            {
                VisualElement found = FindVisible(roots[index], name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Clicks the visible element with that name (see Click(VisualElement, int)); false when none is visible.
        public static bool Click(string name, int clickCount = 1)
        {
            VisualElement element = FindVisible(name);
            return element != null && Click(element, clickCount);
        }

        // A pointer moves onto the element, is pressed and released: PointerLeave/PointerEnter for the elements
        // left and entered, focus for the nearest focusable element, then PointerDown, PointerUp and ClickEvent
        // (once per click). An element that ignores picking passes the click to its nearest parent that takes it.
        // False when nothing under it takes the click or it is disabled.
        public static bool Click(VisualElement element, int clickCount = 1)
        {
            VisualElement target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore)
            {
                target = target.parent;
            }
            if (target == null || !target.IsAttachedToPanel || !target.enabledInHierarchy)
            {
                return false;
            }
            MoveHover(target);
            VisualElement focusTarget = target;
            while (focusTarget != null && !(focusTarget.focusable && focusTarget.enabledInHierarchy))
            {
                focusTarget = focusTarget.parent;
            }
            if (focusTarget != null)
            {
                focusTarget.Focus();
            }
            else
            {
                target.GetRoot().focusedElement?.Blur();
            }
            for (int click = 1; click <= Math.Max(1, clickCount); click++)
            {
                PointerDownEvent down = PointerDownEvent.GetPooled();
                down.clickCount = click;
                target.SendEvent(down);
                PointerUpEvent up = PointerUpEvent.GetPooled();
                up.clickCount = click;
                target.SendEvent(up);
                ClickEvent clickEvent = ClickEvent.GetPooled();
                clickEvent.clickCount = click;
                target.SendEvent(clickEvent);
            }
            return true;
        }

        // Sets the value of the visible text field with that name (or the text field inside the visible element
        // with that name); its value-changed callbacks run. False when there is none.
        public static bool SetText(string name, string value)
        {
            VisualElement element = FindVisible(name);
            TextField field = element as TextField ?? element?.Q<TextField>();
            if (field == null || !field.enabledInHierarchy)
            {
                return false;
            }
            field.value = value ?? string.Empty;
            return true;
        }

        // Sends KeyDownEvent and KeyUpEvent to the focused element of the topmost panel that has one.
        public static bool PressKey(KeyCode keyCode, char character = '\0')
        {
            IReadOnlyList<VisualElement> roots = Roots;
            for (int index = roots.Count - 1; index >= 0; index--)
            {
                VisualElement focused = roots[index].focusedElement;
                if (focused != null)
                {
                    focused.SendEvent(KeyDownEvent.GetPooled(character, keyCode, EventModifiers.None));
                    focused.SendEvent(KeyUpEvent.GetPooled(character, keyCode, EventModifiers.None));
                    return true;
                }
            }
            return false;
        }

        // Writes the visible elements, one a line, indented by depth: type, #name, .classes, then the text of
        // text elements and text fields in quotes.
        public static void Print(TextWriter writer)
        {
            foreach (VisualElement root in Roots)
            {
                Print(writer, root, 0);
            }
        }

        // Runs one panel update: due scheduled items, pending geometry events and repaints. The frame loop calls
        // it at the start of every frame.
        public static void Update()
        {
            ScheduledItem.RunDue();
            PendingGeometry.RemoveAll(element => element.IsOnDestroyedDocument);
            PendingRepaint.RemoveAll(element => element.IsOnDestroyedDocument);
            if (PendingGeometry.Count > 0)
            {
                foreach (VisualElement element in PendingGeometry.ToArray())
                {
                    if (!element.IsAttachedToPanel)
                    {
                        continue;
                    }
                    PendingGeometry.Remove(element);
                    Rect rect = element.contentRect;
                    element.SendEvent(GeometryChangedEvent.GetPooled(new Rect(0f, 0f, 0f, 0f), rect));
                }
            }
            if (PendingRepaint.Count > 0)
            {
                foreach (VisualElement element in PendingRepaint.ToArray())
                {
                    if (!element.IsAttachedToPanel)
                    {
                        continue;
                    }
                    PendingRepaint.Remove(element);
                    if (IsVisible(element))
                    {
                        element.RunGenerateVisualContent();
                    }
                }
            }
        }

        internal static void Register(UIDocument document)
        {
            Hook();
            if (!Documents.Contains(document))
            {
                Documents.Add(document);
            }
        }

        internal static void Unregister(UIDocument document)
        {
            Documents.Remove(document);
        }

        internal static void QueueGeometryChanged(VisualElement element)
        {
            Hook();
            if (!PendingGeometry.Contains(element))
            {
                PendingGeometry.Add(element);
            }
        }

        internal static void MarkDirtyRepaint(VisualElement element)
        {
            Hook();
            if (!PendingRepaint.Contains(element))
            {
                PendingRepaint.Add(element);
            }
        }

        private static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            StandInPlayerLoop.FrameStarting += Update;
        }

        private static float SortingOrder(UIDocument document)
        {
            return document.panelSettings != null ? document.panelSettings.sortingOrder : 0f;
        }

        private static VisualElement FindVisible(VisualElement element, string name)
        {
            if (!IsVisibleSelf(element))
            {
                return null;
            }
            if (element.name == name)
            {
                return element;
            }
            foreach (VisualElement child in element.hierarchyChildren)
            {
                VisualElement found = FindVisible(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static bool IsVisibleSelf(VisualElement element)
        {
            InlineStyle style = element.inlineStyle;
            return !style.IsDisplayNone && !style.IsHidden && !(style.opacity.keyword == StyleKeyword.Undefined && style.opacity.value <= 0f);
        }

        private static void MoveHover(VisualElement target)
        {
            VisualElement root = target.GetRoot();
            var entered = new List<VisualElement>();
            for (VisualElement current = target; current != null; current = current.parent)
            {
                entered.Add(current);
            }
            var left = new List<VisualElement>();
            for (VisualElement current = root.hoveredElement; current != null; current = current.parent)
            {
                left.Add(current);
            }
            root.hoveredElement = target;
            foreach (VisualElement element in left)
            {
                if (!entered.Contains(element))
                {
                    element.SendEvent(PointerLeaveEvent.GetPooled());
                }
            }
            for (int index = entered.Count - 1; index >= 0; index--)
            {
                if (!left.Contains(entered[index]))
                {
                    entered[index].SendEvent(PointerEnterEvent.GetPooled());
                }
            }
        }

        private static void Print(TextWriter writer, VisualElement element, int depth)
        {
            if (!IsVisibleSelf(element))
            {
                return;
            }
            var line = new StringBuilder();
            line.Append(' ', depth * 2);
            line.Append(element.GetType().Name);
            if (!string.IsNullOrEmpty(element.name))
            {
                line.Append(" #").Append(element.name);
            }
            foreach (string cls in element.GetClasses())
            {
                line.Append(" .").Append(cls);
            }
            if (element is TextElement text)
            {
                line.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            }
            else if (element is TextField field)
            {
                line.Append(" \"").Append(field.value.Replace("\n", "\\n")).Append('"');
            }
            writer.WriteLine(line.ToString());
            foreach (VisualElement child in element.hierarchyChildren)
            {
                Print(writer, child, depth + 1);
            }
        }
    }
}
