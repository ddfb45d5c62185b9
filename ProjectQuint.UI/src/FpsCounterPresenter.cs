/*
 * Builds a standalone UI Toolkit panel that shows a frame-rate label. The constructor loads UXML,
 * USS, theme and font from Resources, then creates its own PanelSettings and a child GameObject
 * with a UIDocument, starting hidden. Update switches visibility and rewrites the text only when
 * the rounded value changes. Dispose destroys the child object and the created PanelSettings.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    public sealed class FpsCounterPresenter : IDisposable
    {
        private const string ResourcePath = "ProjectQuint/UI/FpsCounter";
        private const string StyleResourcePath = "ProjectQuint/UI/FpsCounterStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        private readonly GameObject _screenObject;
        private readonly PanelSettings _panelSettings;
        private readonly VisualElement _root;
        private readonly Label _label;
        private bool _visible;
        /// <summary>
        /// The rounded value is never below 0, so it can never equal int.MinValue, and the first
        /// visible Update always writes the label.
        /// </summary>
        private int _lastRoundedFps = int.MinValue;

        public FpsCounterPresenter(GameObject owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            VisualTreeAsset hierarchy = Resources.Load<VisualTreeAsset>(ResourcePath);
            StyleSheet styleSheet = Resources.Load<StyleSheet>(StyleResourcePath);
            ThemeStyleSheet theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            Font displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            // All four assets are checked before anything is created, so a missing one throws
            // without leaving a half-built panel.
            if (hierarchy == null || styleSheet == null || theme == null || displayFont == null)
                throw new InvalidOperationException("The retained FPS UXML, USS, runtime theme, or display font is missing.");

            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Retained FPS Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            // Scaling against 1920×1080 with match 0.5 weights width and height equally, so the
            // label keeps its proportions at other resolutions.
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = 2400f;
            _panelSettings.themeStyleSheet = theme;
            _screenObject = new GameObject("ProjectQuint Retained FPS");
            _screenObject.transform.SetParent(owner.transform, false);
            UIDocument document = _screenObject.AddComponent<UIDocument>();
            // The document is disabled while its panel settings and sorting order are assigned and
            // then re-enabled. As a result, rootVisualElement is read from the panel built with
            // those settings.
            document.enabled = false;
            document.panelSettings = _panelSettings;
            document.sortingOrder = 2400f;
            document.enabled = true;
            VisualElement rootVisualElement = document.rootVisualElement;
            rootVisualElement.styleSheets.Add(styleSheet);
            hierarchy.CloneTree(rootVisualElement);
            _root = Require<VisualElement>(rootVisualElement, "fps-root");
            _label = Require<Label>(_root, "fps-label");
            DaylightPrismFontPolicy.ApplyFont(_label, displayFont);
            _root.style.display = DisplayStyle.None;
        }

        public void Update(bool visible, float fps)
        {
            if (_visible != visible)
            {
                _visible = visible;
                _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!visible) return;
            // 59.6 is shown as "60 FPS" and a negative reading as "0 FPS"; N0 adds the culture's
            // group separator above 999. While hidden, the label is not touched at all.
            int rounded = Mathf.Max(0, Mathf.RoundToInt(fps));
            if (_lastRoundedFps == rounded) return;
            _lastRoundedFps = rounded;
            _label.text = string.Format("{0:N0} FPS", rounded);
        }

        public void Dispose()
        {
            if (_screenObject != null) UnityEngine.Object.Destroy(_screenObject);
            // The PanelSettings came from CreateInstance and belongs to no GameObject, so
            // destroying the child object would not remove it.
            if (_panelSettings != null) UnityEngine.Object.Destroy(_panelSettings);
        }

        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            var element = root.Q<T>(name);
            if (element == null)
                throw new InvalidOperationException("Retained FPS UXML is missing '" + name + "'.");
            return element;
        }
    }
}
