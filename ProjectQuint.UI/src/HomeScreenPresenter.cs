/*
 * Builds and owns a UI Toolkit home screen. The constructor loads the layout, style sheets,
 * runtime theme and fonts from Resources, creates panel settings and a child UIDocument, and wires
 * the play button to the supplied callback. The screen starts hidden; SetVisible switches it
 * between flex and none. Dispose destroys the created GameObject and panel settings.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    public sealed class HomeScreenPresenter : IDisposable
    {
        private const string ResourcePath = "ProjectQuint/UI/HomeDaylightPrism";
        private const string TokenStyleResourcePath = "ProjectQuint/UI/DaylightPrismTokens";
        private const string ComponentStyleResourcePath = "ProjectQuint/UI/DaylightPrismComponents";
        private const string HomeStyleResourcePath = "ProjectQuint/UI/HomeDaylightPrismStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        private readonly GameObject _screenObject;
        private readonly PanelSettings _panelSettings;
        private readonly VisualElement _root;

        private bool _visible;

        public HomeScreenPresenter(GameObject owner, Action<HomeMenuAction> actionRequested)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            if (actionRequested == null)
            {
                throw new ArgumentNullException(nameof(actionRequested));
            }

            VisualTreeAsset layout = Resources.Load<VisualTreeAsset>(ResourcePath);
            StyleSheet tokenStyle = Resources.Load<StyleSheet>(TokenStyleResourcePath);
            StyleSheet componentStyle = Resources.Load<StyleSheet>(ComponentStyleResourcePath);
            StyleSheet homeStyle = Resources.Load<StyleSheet>(HomeStyleResourcePath);
            ThemeStyleSheet theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            Font displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            Font bodyFont = Resources.Load<Font>("ProjectQuint/Fonts/Pretendard-SemiBold");
            // Any missing resource stops construction with one exception, before any object is
            // created.
            if (layout == null
                || tokenStyle == null
                || componentStyle == null
                || homeStyle == null
                || theme == null
                || displayFont == null
                || bodyFont == null)
            {
                throw new InvalidOperationException("The minimal ProjectQuint Home UXML, USS, runtime theme, or fonts are missing.");
            }

            // The panel scales from a 1920x1080 reference, weighting width and height matches
            // equally.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Minimal Home Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = 100f;
            _panelSettings.themeStyleSheet = theme;

            _screenObject = new GameObject("ProjectQuint Minimal Home");
            _screenObject.transform.SetParent(owner.transform, false);
            UIDocument document = _screenObject.AddComponent<UIDocument>();
            // The document is disabled while its panel settings and sorting order are assigned,
            // and enabled only afterwards.
            document.enabled = false;
            document.panelSettings = _panelSettings;
            document.sortingOrder = 100f;
            document.enabled = true;

            VisualElement root = document.rootVisualElement;
            root.styleSheets.Add(tokenStyle);
            root.styleSheets.Add(componentStyle);
            root.styleSheets.Add(homeStyle);
            // The style sheets are attached to the root before the layout is cloned into it.
            layout.CloneTree(root);

            _root = Require<VisualElement>(root, "home-root");
            DaylightPrismFontPolicy.Apply(_root, bodyFont, displayFont);
            // The screen starts hidden and _visible starts false, so the two agree.
            _root.style.display = DisplayStyle.None;
            Require<VisualElement>(_root, "play-button").AddManipulator(new Clickable(() =>
            {
                actionRequested(HomeMenuAction.Play);
            }));
        }

        public bool IsVisible
        {
            get { return _visible; }
        }

        public void SetVisible(bool visible)
        {
            // A request for the current state does nothing.
            if (_visible == visible)
            {
                return;
            }

            _visible = visible;
            _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Destroys only what this presenter created: its GameObject, and the PanelSettings made
        /// with CreateInstance, which no scene object owns.
        /// </summary>
        public void Dispose()
        {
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
        /// Looks up an element by name and throws with that name when it is missing, so layout
        /// mismatches surface at construction.
        /// </summary>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
            {
                throw new InvalidOperationException("Minimal Home element '" + name + "' is missing.");
            }

            return element;
        }
    }
}
