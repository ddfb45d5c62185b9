/*
 * Builds a full-screen black branding overlay on its own UI Toolkit panel, holding two centered
 * groups: an audio engine attribution with a logo and credit line, and a team mark with a wordmark
 * and a two-colour accent. The constructor loads every asset and throws before creating anything
 * if one is missing. The host calls Update with the app mode and elapsed phase time; the overlay
 * shows only in the two branding modes, displays one group at a time and takes that group's
 * opacity from the matching timeline. Dispose destroys the child object and the panel settings.
 */
using System;
using ProjectQuint.Features.Flow;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// 使用 UI Toolkit 显示启动时的音频引擎署名和团队标志。
    /// </summary>
    public sealed class StartupBrandingPresenter : IDisposable
    {
        /// <summary>
        /// Runtime theme assigned to the panel; the constructor throws if it cannot be loaded.
        /// </summary>
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";

        /// <summary>承载 UI 文档的屏幕对象。</summary>
        private readonly GameObject _screenObject;
        /// <summary>
        /// Created by this instance, so Dispose destroys it along with the screen object.
        /// </summary>
        private readonly PanelSettings _panelSettings;
        private readonly VisualElement _root;
        private readonly VisualElement _attribution;
        private readonly VisualElement _teamBranding;
        /// <summary>
        /// Starts false, matching the root's initial DisplayStyle.None, so the first Update in a
        /// branding mode switches the root on.
        /// </summary>
        private bool _visible;

        /// <summary>
        /// 创建并初始化当前对象，加载资源并构建启动画面的视觉元素树。
        /// </summary>
        /// <param name="owner">屏幕对象的父对象。</param>
        public StartupBrandingPresenter(GameObject owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));

            // All four assets are required; the check below throws before any panel or GameObject
            // exists, so a failed construction leaves nothing to destroy.
            var theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            var displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            var fmodLogo = Resources.Load<Texture2D>("ProjectQuint/Branding/FMODLogoWhite");
            var torraVanMark = Resources.Load<Texture2D>("ProjectQuint/Branding/TorraVanMark");
            if (theme == null || displayFont == null || fmodLogo == null || torraVanMark == null) throw new InvalidOperationException("The startup runtime theme, font, FMOD logo, or Team Elvevex mark is missing.");

            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Retained Startup Branding Panel";
            // Scales against 1920x1080, and with match 0.5 width and height weigh equally, so the
            // sizes below are in reference pixels.
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            // Order 80 sits below the update notice panel's 380, so that notice draws above this
            // overlay.
            _panelSettings.sortingOrder = 80f;
            _panelSettings.themeStyleSheet = theme;

            _screenObject = new GameObject("ProjectQuint Retained Startup Branding");
            _screenObject.transform.SetParent(owner.transform, false);
            var document = _screenObject.AddComponent<UIDocument>();
            // The document is added with no panel; disabling it, assigning the panel and
            // re-enabling it makes it build its root on this panel before rootVisualElement is
            // read below.
            document.enabled = false;
            document.panelSettings = _panelSettings;
            document.sortingOrder = 80f;
            document.enabled = true;

            _root = document.rootVisualElement;
            _root.name = "startup-branding-root";
            // Ignored picking lets pointer events pass through the overlay to UI beneath it.
            _root.pickingMode = PickingMode.Ignore;
            _root.style.position = Position.Absolute;
            _root.style.left = 0;
            _root.style.top = 0;
            _root.style.right = 0;
            _root.style.bottom = 0;
            _root.style.backgroundColor = Color.black;
            // Hidden until Update receives a branding mode.
            _root.style.display = DisplayStyle.None;

            // Both groups fill the same area; Update displays only one of them at a time.
            _attribution = CreateCenteredGroup("startup-attribution");
            var logoImage = new Image
            {
                name = "fmod-logo",
                image = fmodLogo,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            // ScaleToFit keeps the logo's aspect ratio inside this 610x310 box.
            logoImage.style.width = 610f;
            logoImage.style.height = 310f;
            _attribution.Add(logoImage);

            var credit = CreateLabel("Audio Engine: FMOD by Firelight Technologies Pty Ltd.", displayFont, 20);
            credit.name = "fmod-credit";
            credit.style.marginTop = 30f;
            credit.style.color = new Color(1f, 1f, 1f, 0.72f);
            _attribution.Add(credit);

            _teamBranding = CreateCenteredGroup("team-elvevex-branding");
            var teamMark = new Image
            {
                name = "team-elvevex-mark",
                image = torraVanMark,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            teamMark.style.width = 465f;
            teamMark.style.height = 465f;
            _teamBranding.Add(teamMark);

            var wordmark = CreateLabel("TEAM ELVEVEX", displayFont, 56);
            wordmark.name = "team-elvevex-wordmark";
            // The negative margin pulls the wordmark 12 px up toward the mark above it.
            wordmark.style.marginTop = -12f;
            _teamBranding.Add(wordmark);

            // A 192x2 row whose two flexGrow 1 children split it into 96 px pink and blue halves.
            var accent = new VisualElement { name = "team-elvevex-accent", pickingMode = PickingMode.Ignore };
            accent.style.flexDirection = FlexDirection.Row;
            accent.style.width = 192f;
            accent.style.height = 2f;
            accent.style.marginTop = 21f;
            var accentPink = new VisualElement { pickingMode = PickingMode.Ignore };
            accentPink.style.flexGrow = 1f;
            accentPink.style.backgroundColor = new Color(1f, 0.7f, 0.82f, 0.84f);
            var accentBlue = new VisualElement { pickingMode = PickingMode.Ignore };
            accentBlue.style.flexGrow = 1f;
            accentBlue.style.backgroundColor = new Color(0.58f, 0.8f, 1f, 0.84f);
            accent.Add(accentPink);
            accent.Add(accentBlue);
            _teamBranding.Add(accent);

            _root.Add(_attribution);
            _root.Add(_teamBranding);
        }

        /// <summary>
        /// 按当前应用模式切换显示内容并更新淡入淡出的不透明度。
        /// </summary>
        /// <param name="mode">当前应用模式。</param>
        /// <param name="elapsedSeconds">当前阶段已经过的秒数。</param>
        internal void Update(AppMode mode, double elapsedSeconds)
        {
            // Any other mode hides the whole overlay.
            var visible = mode == AppMode.StartupAttribution || mode == AppMode.TorraVanBranding;
            if (_visible != visible)
            {
                _visible = visible;
                _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (!visible) return;
            // Group display is set on every call, so a move from the attribution mode to the other
            // branding mode swaps groups even though overall visibility does not change.
            var showingAttribution = mode == AppMode.StartupAttribution;
            _attribution.style.display = showingAttribution ? DisplayStyle.Flex : DisplayStyle.None;
            _teamBranding.style.display = showingAttribution ? DisplayStyle.None : DisplayStyle.Flex;
            // Only the shown group's opacity is updated; elapsedSeconds goes unchanged to that
            // mode's timeline.
            if (showingAttribution)
                _attribution.style.opacity = StartupAttributionTimeline.OpacityAt(elapsedSeconds);
            else
                _teamBranding.style.opacity = TorraVanBrandingTimeline.OpacityAt(elapsedSeconds);
        }

        /// <summary>
        /// 销毁屏幕对象和面板设置。
        /// </summary>
        public void Dispose()
        {
            // Object.Destroy is deferred to the end of the frame; the null checks skip objects
            // Unity has already destroyed, such as a screen object removed with its owner.
            if (_screenObject != null) UnityEngine.Object.Destroy(_screenObject);
            if (_panelSettings != null) UnityEngine.Object.Destroy(_panelSettings);
        }

        private static VisualElement CreateCenteredGroup(string name)
        {
            // Absolute with every inset at 0, so the group covers its parent; centering on both
            // axes places its column of children in the middle.
            return new VisualElement
            {
                name = name,
                pickingMode = PickingMode.Ignore,
                style =
                {
                    position = Position.Absolute,
                    left = 0,
                    top = 0,
                    right = 0,
                    bottom = 0,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center
                }
            };
        }

        private static Label CreateLabel(string text, Font font, int size)
        {
            // NoWrap keeps each label on one line; it is centered and white unless a caller
            // overrides the colour, as the credit line does.
            return new Label(text)
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    unityFont = font,
                    unityTextAlign = TextAnchor.MiddleCenter,
                    fontSize = size,
                    color = Color.white,
                    whiteSpace = WhiteSpace.NoWrap
                }
            };
        }
    }

}
