/*
 * Loads one UXML layout, three style sheets, a runtime theme and two fonts from Resources and
 * throws before creating anything if any is absent. It then creates a PanelSettings and a child
 * GameObject whose UIDocument hosts the options, profile and course-select screens under one root.
 * The constructor clones the layout, finds each screen root by name, calls the three Build
 * methods, applies the font policy and hides all three screens before it creates the gear preview
 * and thumbnail cache. Each Set…Visible call changes only its own screen and does nothing when the
 * state already matches; hiding options also hides the gear preview. SetText and SyncRows are the
 * shared helpers for filling text and clickable rows. Dispose releases the preview and cache, then
 * destroys the GameObject and the PanelSettings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Builds the options screen, the profile modal and course select on one UI Toolkit document
    /// with its own PanelSettings and GameObject. What the player clicks is reported through the
    /// three result callbacks; Dispose destroys the objects.
    /// </summary>
    public sealed partial class OptionsProfileCoursePresenter : IDisposable
    {
        /// <summary>
        /// The constructor loads each of these paths with Resources.Load; a path that loads nothing
        /// makes it throw InvalidOperationException.
        /// </summary>
        private const string ResourcePath = "ProjectQuint/UI/OptionsProfileCourseDaylightPrism";
        private const string TokenStyleResourcePath = "ProjectQuint/UI/DaylightPrismTokens";
        private const string ComponentStyleResourcePath = "ProjectQuint/UI/DaylightPrismComponents";
        private const string ScreenStyleResourcePath = "ProjectQuint/UI/OptionsProfileCourseDaylightPrismStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        private const string SelectedClassName = "pq-selected";
        // Below the gear preview's playfield (121) and HUD (122), above the home and library
        // panels (100), so the preview shows over options and the profile modal over the library.
        private const float SortingOrder = 120f;

        /// <summary>
        /// Created as a child of the owner in the constructor; the thumbnail cache is built on it,
        /// and Dispose destroys it.
        /// </summary>
        private readonly GameObject _screenObject;
        /// <summary>
        /// Made with ScriptableObject.CreateInstance rather than loaded as an asset, so Dispose has
        /// to destroy it explicitly.
        /// </summary>
        private readonly PanelSettings _panelSettings;
        /// <summary>
        /// Both fonts go to DaylightPrismFontPolicy together, for the whole tree and for each text
        /// that SetText writes.
        /// </summary>
        private readonly Font _displayFont;
        private readonly Font _multilingualFont;
        /// <summary>
        /// The constructor guarantees that none of the three callbacks is null.
        /// </summary>
        private readonly Action<OptionsUiResult> _optionsResultRequested;
        private readonly Action<ProfileModalUiResult> _profileResultRequested;
        private readonly Action<CourseSelectUiResult> _courseResultRequested;
        /// <summary>
        /// Found by name under the document root; Require throws during construction if any of them
        /// is absent.
        /// </summary>
        private readonly VisualElement _optionsRoot;
        private readonly VisualElement _profileRoot;
        private readonly VisualElement _courseRoot;
        /// <summary>
        /// Given the owner rather than _screenObject, so its objects are not children of this
        /// screen's GameObject; Dispose releases it separately.
        /// </summary>
        private readonly GameplayGearPreviewPresenter _gearPreview;
        private readonly LibraryRowThumbnailCache _thumbnailCache;

        /// <summary>
        /// Mirror each root's display state and start false to match the hidden roots. The
        /// Set…Visible methods compare against them to skip redundant writes.
        /// </summary>
        private bool _optionsVisible;
        private bool _profileVisible;
        private bool _courseVisible;

        public OptionsProfileCoursePresenter(
            GameObject owner,
            Action<OptionsUiResult> optionsResultRequested,
            Action<ProfileModalUiResult> profileResultRequested,
            Action<CourseSelectUiResult> courseResultRequested)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            // Each callback is checked before any resource is loaded, so a null callback throws
            // ArgumentNullException without creating any object.
            _optionsResultRequested = optionsResultRequested ?? throw new ArgumentNullException(nameof(optionsResultRequested));
            _profileResultRequested = profileResultRequested ?? throw new ArgumentNullException(nameof(profileResultRequested));
            _courseResultRequested = courseResultRequested ?? throw new ArgumentNullException(nameof(courseResultRequested));

            VisualTreeAsset layout = Resources.Load<VisualTreeAsset>(ResourcePath);
            StyleSheet tokenStyle = Resources.Load<StyleSheet>(TokenStyleResourcePath);
            StyleSheet componentStyle = Resources.Load<StyleSheet>(ComponentStyleResourcePath);
            StyleSheet screenStyle = Resources.Load<StyleSheet>(ScreenStyleResourcePath);
            ThemeStyleSheet theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            _displayFont = Resources.Load<Font>(ProjectQuintPresentation.DisplayFontResourcePath);
            _multilingualFont = Resources.Load<Font>(ProjectQuintPresentation.MultilingualFontResourcePath);
            // All seven loads are checked together before anything is created, so throwing here
            // leaves nothing behind to destroy.
            if (layout == null
                || tokenStyle == null
                || componentStyle == null
                || screenStyle == null
                || theme == null
                || _displayFont == null
                || _multilingualFont == null)
            {
                throw new InvalidOperationException("The ProjectQuint options, profile and course UXML, USS, runtime theme, or fonts are missing.");
            }

            // Screen-size scaling against a 1920x1080 reference, with match 0.5 weighing the width
            // and height ratios equally.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Options Profile Course Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = SortingOrder;
            _panelSettings.themeStyleSheet = theme;

            _screenObject = new GameObject("ProjectQuint Options Profile Course");
            _screenObject.transform.SetParent(owner.transform, false);
            UIDocument document = _screenObject.AddComponent<UIDocument>();
            // The panel settings and sorting order are assigned while the component is disabled
            // and it is enabled afterwards, so the document attaches to its panel with both values
            // already in place.
            document.enabled = false;
            document.panelSettings = _panelSettings;
            document.sortingOrder = SortingOrder;
            document.enabled = true;

            VisualElement root = document.rootVisualElement;
            // The sheets go on the root before CloneTree in token, component, screen order, so the
            // cloned elements are styled as soon as they exist.
            root.styleSheets.Add(tokenStyle);
            root.styleSheets.Add(componentStyle);
            root.styleSheets.Add(screenStyle);
            layout.CloneTree(root);

            // Require throws InvalidOperationException with the element name when the layout lacks
            // a root.
            _optionsRoot = Require<VisualElement>(root, "options-root");
            _profileRoot = Require<VisualElement>(root, "profile-root");
            _courseRoot = Require<VisualElement>(root, "course-root");
            BuildOptions();
            BuildProfile();
            BuildCourseSelect();
            // The policy runs after all three builds, so it also reaches the content they added.
            DaylightPrismFontPolicy.Apply(root, _multilingualFont, _displayFont);

            // Every screen starts hidden, matching the false visibility defaults.
            _optionsRoot.style.display = DisplayStyle.None;
            // SetProfileVisible and SetCourseVisible change only these display values; they have
            // no other side effects.
            _profileRoot.style.display = DisplayStyle.None;
            _courseRoot.style.display = DisplayStyle.None;

            // The preview and cache are created last, after the document tree is complete.
            _gearPreview = new GameplayGearPreviewPresenter(owner, _displayFont);
            _thumbnailCache = new LibraryRowThumbnailCache(_screenObject);
        }

        /// <summary>
        /// A repeated call with the same value returns at once, so the style is not rewritten and
        /// the preview is not hidden again.
        /// </summary>
        public void SetOptionsVisible(bool visible)
        {
            if (_optionsVisible == visible)
            {
                return;
            }

            _optionsVisible = visible;
            _optionsRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The preview is shown again by the next UpdateOptions on a page that uses it.
            if (!visible)
            {
                _gearPreview.SetVisible(false);
            }
        }

        public void SetProfileVisible(bool visible)
        {
            if (_profileVisible == visible)
            {
                return;
            }

            _profileVisible = visible;
            _profileRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetCourseVisible(bool visible)
        {
            if (_courseVisible == visible)
            {
                return;
            }

            _courseVisible = visible;
            _courseRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The preview and cache are disposed before the GameObject is destroyed, because the cache
        /// was built on that object; Unity's Destroy takes effect at the end of the frame.
        /// </summary>
        public void Dispose()
        {
            _gearPreview?.Dispose();
            _thumbnailCache?.Dispose();
            if (_screenObject != null)
            {
                UnityEngine.Object.Destroy(_screenObject);
            }

            if (_panelSettings != null)
            {
                UnityEngine.Object.Destroy(_panelSettings);
            }
        }

        /// <summary>
        /// The negative fields mean "no change" to the host, so an empty result leaves them at -1.
        /// </summary>
        internal static OptionsUiResult EmptyOptionsResult()
        {
            // Fields not set here keep their type defaults.
            return new OptionsUiResult
            {
                SelectedCategory = -1,
                MasterVolumePercent = -1,
                RebindLane = -1,
                SelectedPackCacheIndex = -1
            };
        }

        internal static ProfileModalUiResult EmptyProfileResult()
        {
            return new ProfileModalUiResult
            {
                SelectedTab = -1,
                SelectedBadgeIndex = -1,
                SelectedCollectionColumn = -1,
                SelectedCollectionIndex = -1
            };
        }

        internal static CourseSelectUiResult EmptyCourseResult()
        {
            return new CourseSelectUiResult { SelectedIndex = -1 };
        }

        /// <summary>
        /// A null text is stored as empty. The element is assigned only when the text differs
        /// ordinally, but the font is always applied again with the final text.
        /// </summary>
        private void SetText(TextElement element, string text)
        {
            text ??= string.Empty;
            if (!string.Equals(element.text, text, StringComparison.Ordinal))
            {
                element.text = text;
            }

            DaylightPrismFontPolicy.ApplyTextFont(element, text, _multilingualFont, _displayFont);
        }

        /// <summary>
        /// Like the visibility methods, but stateless, so each call writes the display style.
        /// </summary>
        private static void SetShown(VisualElement element, bool shown)
        {
            element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The click handler is passed to the Button constructor, and the pq-button class gives the
        /// button its shared styling.
        /// </summary>
        private static Button CreateButton(string name, string text, Action clicked)
        {
            var button = new Button(clicked) { name = name, text = text };
            button.AddToClassList("pq-button");
            return button;
        }

        /// <summary>
        /// Keeps exactly count clickable rows in the container, named prefix plus index; a click
        /// reports the row's index, and the handler decides what it means at that moment.
        /// </summary>
        private void SyncRows(VisualElement container, List<ListRow> rows, int count, string prefix, Action<int> clicked)
        {
            // New rows are appended, and each captures its own index when it is created, so row i
            // always reports i. For example, growing from 3 rows to 5 adds prefix3 and prefix4,
            // which report 3 and 4. A row kept from an earlier call keeps the clicked delegate it
            // was given then.
            while (rows.Count < count)
            {
                int index = rows.Count;
                var row = new ListRow(prefix + index);
                row.Root.AddManipulator(new Clickable(() => clicked(index)));
                container.Add(row.Root);
                // Only the row's label gets the multilingual font here; the slot contents are not
                // touched.
                DaylightPrismFontPolicy.ApplyFont(row.Text, _multilingualFont);
                rows.Add(row);
            }

            // Rows are removed from the end, so surviving rows keep their indices; a count of zero
            // or less empties the list.
            while (rows.Count > count)
            {
                container.Remove(rows[rows.Count - 1].Root);
                rows.RemoveAt(rows.Count - 1);
            }
        }

        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            // Q returns the first descendant of type T with this name.
            T element = root.Q<T>(name);
            if (element == null)
            {
                throw new InvalidOperationException("Options, profile or course element '" + name + "' is missing.");
            }

            return element;
        }

        /// <summary>
        /// One clickable list row: an optional thumbnail or lamp slot and one text line.
        /// </summary>
        private sealed class ListRow
        {
            public ListRow(string name)
            {
                // The slot starts hidden and both children ignore picking, so every click lands on
                // Root, where SyncRows attaches the Clickable.
                Root = new VisualElement { name = name };
                Root.AddToClassList("pq-list-row");
                Slot = new VisualElement { name = name + "-slot", pickingMode = PickingMode.Ignore };
                Slot.style.display = DisplayStyle.None;
                Text = new Label { name = name + "-text", pickingMode = PickingMode.Ignore };
                Root.Add(Slot);
                Root.Add(Text);
            }

            public VisualElement Root { get; }
            public VisualElement Slot { get; }
            public Label Text { get; }
            /// <summary>
            /// These start unset and are filled in only when a thumbnail or lamp is put into the
            /// slot.
            /// </summary>
            public Image Thumbnail;
            public VisualElement Lamp;
            public string ExpectedThumbnailPath = string.Empty;
        }
    }
}
