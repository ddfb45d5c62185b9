// Stands in for Unity's UI Toolkit ListView (UnityEngine.UIElements): a virtualized list that makes rows with
// makeItem and binds the rows in view with bindItem (unbindItem before a row is reused), keeps the selection
// and reports selection changes and chosen items. Rows are laid out at fixedItemHeight inside a ScrollView.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum SelectionType
    {
        None,
        Single,
        Multiple
    }

    public enum CollectionVirtualizationMethod
    {
        FixedHeight,
        DynamicHeight
    }

    public class ListView : VisualElement
    {
        private const string ItemClass = "unity-collection-view__item";
        private const string SelectedItemClass = "unity-collection-view__item--selected";
        private const float DefaultItemHeight = 22f;
        private const float FallbackViewportHeight = 1080f;

        private readonly ScrollView _scrollView;
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<int> _selection = new List<int>();
        private IList _itemsSource;
        private float _fixedItemHeight = DefaultItemHeight;
        private bool _rowsBuilt;

        private sealed class Row
        {
            internal VisualElement Element;
            internal int Index = -1;
        }

        public ListView()
        {
            focusable = true;
            AddToClassList("unity-list-view");
            _scrollView = new ScrollView { name = "unity-list-view__scroll-view" };
            _scrollView.scrollOffsetChanged = () => UpdateRows(false);
            AddHierarchyChild(_scrollView);
        }

        public ListView(IList itemsSource, float itemHeight, Func<VisualElement> makeItem, Action<VisualElement, int> bindItem)
            : this()
        {
            this.itemsSource = itemsSource;
            fixedItemHeight = itemHeight;
            this.makeItem = makeItem;
            this.bindItem = bindItem;
        }

        public IList itemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                Rebuild();
            }
        }

        private Func<VisualElement> _makeItem;
        private Action<VisualElement, int> _bindItem;

        // A new makeItem makes the rows again; a new bindItem binds them again.
        public Func<VisualElement> makeItem
        {
            get => _makeItem;
            set
            {
                _makeItem = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> bindItem
        {
            get => _bindItem;
            set
            {
                _bindItem = value;
                RefreshItems();
            }
        }

        public Action<VisualElement, int> unbindItem { get; set; }

        public Action<VisualElement> destroyItem { get; set; }

        public float fixedItemHeight
        {
            get => _fixedItemHeight;
            set
            {
                _fixedItemHeight = value > 0f ? value : DefaultItemHeight;
                if (_rowsBuilt)
                {
                    UpdateRows(false);
                }
            }
        }

        /// <summary>
        /// Stored only: rows are always laid out at fixedItemHeight, so DynamicHeight acts like
        /// FixedHeight in this stub, unlike Unity, which measures each row when DynamicHeight is
        /// set.
        /// </summary>
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }

        public SelectionType selectionType { get; set; } = SelectionType.Single;

        /// <summary>
        /// Stored only: this stub has no drag handling, so rows cannot be reordered by dragging, as
        /// they can in Unity when this is true.
        /// </summary>
        public bool reorderable { get; set; }

        public int selectedIndex
        {
            get => _selection.Count == 0 ? -1 : _selection[0];
            set => SetSelection(value);
        }

        public IEnumerable<object> selectedItems
        {
            get
            {
                var items = new List<object>();
                foreach (int index in _selection)
                {
                    if (_itemsSource != null && index >= 0 && index < _itemsSource.Count)
                    {
                        items.Add(_itemsSource[index]);
                    }
                }
                return items;
            }
        }

        public event Action<IEnumerable<object>> selectionChanged;

        public event Action<IEnumerable<object>> itemsChosen;

        public void SetSelection(int index)
        {
            SetSelection(index < 0 ? Array.Empty<int>() : new[] { index });
        }

        public void SetSelection(IEnumerable<int> indices)
        {
            if (ApplySelection(indices))
            {
                NotifySelectionChanged();
            }
        }

        public void SetSelectionWithoutNotify(IEnumerable<int> indices)
        {
            ApplySelection(indices);
        }

        public void ClearSelection()
        {
            SetSelection(Array.Empty<int>());
        }

        // Makes the rows again: every row is unbound and thrown away, then rows are made and bound anew.
        public void Rebuild()
        {
            foreach (Row row in _rows)
            {
                Unbind(row);
                row.Element.RemoveFromHierarchy();
                destroyItem?.Invoke(row.Element);
            }
            _rows.Clear();
            _rowsBuilt = true;
            UpdateRows(true);
        }

        // Binds every row in view again.
        public void RefreshItems()
        {
            if (!_rowsBuilt)
            {
                Rebuild();
                return;
            }
            UpdateRows(true);
        }

        public void ScrollToItem(int index)
        {
            int count = ItemCount;
            if (count == 0)
            {
                return;
            }
            if (index < 0 || index >= count)
            {
                index = count - 1;
            }
            float viewport = ViewportHeight;
            float top = index * _fixedItemHeight;
            float offset = _scrollView.scrollOffset.y;
            if (top < offset)
            {
                offset = top;
            }
            else if (top + _fixedItemHeight > offset + viewport)
            {
                offset = top + _fixedItemHeight - viewport;
            }
            _scrollView.scrollOffset = new Vector2(_scrollView.scrollOffset.x, offset);
        }

        private int ItemCount => _itemsSource?.Count ?? 0;

        private float ViewportHeight
        {
            get
            {
                float height = _scrollView.contentViewport.resolvedStyle.height;
                // When layout has not resolved the viewport height, this stub assumes 1080, so the
                // row count and ScrollToItem are reckoned against that figure rather than a
                // measured height as in Unity.
                return float.IsNaN(height) || height <= 0f ? FallbackViewportHeight : height;
            }
        }

        private void UpdateRows(bool forceBind)
        {
            int count = ItemCount;
            int first = count == 0 ? 0 : Math.Min(count - 1, Math.Max(0, (int)Math.Floor(_scrollView.scrollOffset.y / _fixedItemHeight)));
            int wanted = count == 0 || makeItem == null ? 0 : Math.Min(count - first, (int)Math.Ceiling(ViewportHeight / _fixedItemHeight) + 1);
            while (_rows.Count < wanted)
            {
                VisualElement element = makeItem();
                element.AddToClassList(ItemClass);
                _rows.Add(new Row { Element = element });
                _scrollView.Add(element);
            }
            while (_rows.Count > wanted)
            {
                Row extra = _rows[_rows.Count - 1];
                Unbind(extra);
                extra.Element.RemoveFromHierarchy();
                destroyItem?.Invoke(extra.Element);
                _rows.RemoveAt(_rows.Count - 1);
            }
            for (int slot = 0; slot < _rows.Count; slot++)
            {
                Bind(_rows[slot], first + slot, forceBind);
            }
        }

        private void Bind(Row row, int index, bool force)
        {
            if (row.Index == index && !force)
            {
                return;
            }
            Unbind(row);
            row.Index = index;
            row.Element.EnableInClassList(SelectedItemClass, _selection.Contains(index));
            bindItem?.Invoke(row.Element, index);
        }

        private void Unbind(Row row)
        {
            if (row.Index < 0)
            {
                return;
            }
            int index = row.Index;
            row.Index = -1;
            unbindItem?.Invoke(row.Element, index);
        }

        private bool ApplySelection(IEnumerable<int> indices)
        {
            var next = new List<int>();
            if (selectionType != SelectionType.None && indices != null)
            {
                foreach (int index in indices)
                {
                    if (index >= 0 && index < ItemCount && !next.Contains(index))
                    {
                        next.Add(index);
                    }
                    if (selectionType == SelectionType.Single && next.Count == 1)
                    {
                        break;
                    }
                }
            }
            bool changed = next.Count != _selection.Count;
            for (int i = 0; !changed && i < next.Count; i++)
            {
                changed = next[i] != _selection[i];
            }
            _selection.Clear();
            _selection.AddRange(next);
            foreach (Row row in _rows)
            {
                row.Element.EnableInClassList(SelectedItemClass, row.Index >= 0 && _selection.Contains(row.Index));
            }
            return changed;
        }

        private void NotifySelectionChanged()
        {
            selectionChanged?.Invoke(selectedItems);
        }

        private int RowIndexOf(IEventHandler target)
        {
            for (var element = target as VisualElement; element != null && element != this; element = element.parent)
            {
                foreach (Row row in _rows)
                {
                    if (row.Element == element)
                    {
                        return row.Index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Only the up and down arrows move the selection here, and a move always leaves a single
        /// item selected; Unity's ListView also handles Home, End, Page Up and Page Down and can
        /// extend a Multiple selection with Shift.
        /// </summary>
        internal override bool HandleNavigationKey(KeyCode keyCode)
        {
            if (keyCode != KeyCode.UpArrow && keyCode != KeyCode.DownArrow)
            {
                return false;
            }
            int count = ItemCount;
            if (count > 0 && selectionType != SelectionType.None)
            {
                int next = selectedIndex < 0 ? 0 : selectedIndex + (keyCode == KeyCode.UpArrow ? -1 : 1);
                next = Math.Max(0, Math.Min(count - 1, next));
                SetSelection(next);
                ScrollToItem(next);
            }
            return true;
        }

        internal override void HandleEventBubbleUp(EventBase evt)
        {
            switch (evt)
            {
                // A press always selects just the pressed row in this stub, whatever modifier keys
                // are held; Unity's ListView adds to or extends the selection with Ctrl/Command or
                // Shift when selectionType is Multiple.
                case PointerDownEvent _:
                {
                    int index = RowIndexOf(evt.target);
                    if (index >= 0 && selectionType != SelectionType.None)
                    {
                        SetSelection(index);
                    }
                    break;
                }
                case ClickEvent click when click.clickCount >= 2:
                {
                    if (RowIndexOf(evt.target) >= 0 && _selection.Count > 0)
                    {
                        itemsChosen?.Invoke(selectedItems);
                    }
                    break;
                }
                case NavigationSubmitEvent _ when _selection.Count > 0:
                    itemsChosen?.Invoke(selectedItems);
                    break;
            }
        }
    }
}
