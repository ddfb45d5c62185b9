/*
 * Shows an update notice overlay built from a UXML tree and style sheets on its own UI Toolkit
 * panel, and reports the chosen option through a callback. The constructor loads every asset,
 * builds the panel under the owner, clones the tree and binds a click on each of three action
 * elements to the enum value of its index. The host writes the version, build number and
 * highlighted action through Update and shows or hides the panel with SetVisible; neither call
 * decides anything. Dispose destroys the child object and the panel settings.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// 显示可选的更新通知。决策由主机负责，本类只渲染并报告选项。
    /// </summary>
    public sealed class UpdateNoticePresenter : IDisposable
    {
        /// <summary>UXML 资源路径。</summary>
        private const string ResourcePath = "ProjectQuint/UI/UpdateNotice";
        /// <summary>
        /// The token and component sheets are added to the root ahead of the notice's own sheet.
        /// </summary>
        private const string TokenStyleResourcePath = "ProjectQuint/UI/DaylightPrismTokens";
        private const string ComponentStyleResourcePath = "ProjectQuint/UI/DaylightPrismComponents";
        /// <summary>USS 资源路径。</summary>
        private const string StyleResourcePath = "ProjectQuint/UI/UpdateNoticeStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";

        /// <summary>应用于当前选中操作项的 USS 类。</summary>
        private const string SelectedClass = "pq-selected";

        /// <summary>承载通知的屏幕对象。</summary>
        private readonly GameObject _screenObject;

        /// <summary>更新通知专用的面板设置。</summary>
        private readonly PanelSettings _panelSettings;

        /// <summary>UI文档根容器成员。</summary>
        private readonly VisualElement _root;

        /// <summary>版本文本。</summary>
        private readonly Label _version;

        /// <summary>详情文本。</summary>
        private readonly Label _detail;

        /// <summary>当前是否可见。</summary>
        private bool _visible;

        /// <summary>操作项元素。</summary>
        private readonly VisualElement[] _actions = new VisualElement[3];

        /// <summary>
        /// 创建并初始化当前对象，加载UXML、样式表、主题和字体，
        /// 创建面板和文档，构建视觉元素树，并绑定操作项的点击处理。
        /// </summary>
        /// <param name="owner">屏幕对象的父对象。</param>
        /// <param name="actionRequested">操作被请求时通知的委托。</param>
        public UpdateNoticePresenter(GameObject owner, Action<UpdateNoticeAction> actionRequested)
        {
            // Both arguments are checked before any asset is loaded or object created.
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (actionRequested == null) throw new ArgumentNullException(nameof(actionRequested));

            // 加载UI文档和样式表资源。
            var tree = Resources.Load<VisualTreeAsset>(ResourcePath);
            var tokenStyles = Resources.Load<StyleSheet>(TokenStyleResourcePath);
            var componentStyles = Resources.Load<StyleSheet>(ComponentStyleResourcePath);
            var styles = Resources.Load<StyleSheet>(StyleResourcePath);
            var theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            var displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            var textFont = Resources.Load<Font>("ProjectQuint/Fonts/Pretendard-SemiBold");
            // Every asset is required; throwing here, before the panel and GameObject exist,
            // leaves nothing to clean up.
            if (tree == null || tokenStyles == null || componentStyles == null || styles == null || theme == null || displayFont == null || textFont == null) throw new InvalidOperationException("The ProjectQuint update notice UXML, USS, runtime theme, or fonts are missing.");

            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Update Notice Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            // Order 380 is above the startup branding panel's 80, so the notice draws over it when
            // both are on screen.
            _panelSettings.sortingOrder = 380f;
            _panelSettings.themeStyleSheet = theme;

            _screenObject = new GameObject("ProjectQuint Update Notice");
            _screenObject.transform.SetParent(owner.transform, false);
            var document = _screenObject.AddComponent<UIDocument>();
            // Cycling enabled around the panel assignment makes the document build its root on
            // this panel before rootVisualElement is read.
            document.enabled = false;
            document.panelSettings = _panelSettings;
            document.sortingOrder = 380f;
            document.enabled = true;

            var root = document.rootVisualElement;
            // Sheets on the document root apply to everything cloned beneath it, and are added in
            // token, component, notice order.
            root.styleSheets.Add(tokenStyles);
            root.styleSheets.Add(componentStyles);
            root.styleSheets.Add(styles);
            tree.CloneTree(root);

            // Lookups go through Require, so a UXML file without these names fails here rather
            // than on a later null.
            _root = Require<VisualElement>(root, "update-root");
            _version = Require<Label>(_root, "update-version");
            _detail = Require<Label>(_root, "update-detail");
            // Hands the text and display fonts to the shared font policy for the whole notice
            // subtree.
            DaylightPrismFontPolicy.Apply(_root, textFont, displayFont);
            // Starts hidden, matching the initial false of _visible, so SetVisible(true) is needed
            // to show it.
            _root.style.display = DisplayStyle.None;

            // 查找各操作项并把点击路由为对应的操作。
            for (var i = 0; i < _actions.Length; i++)
            {
                // A copy made on each pass, because a closure over i itself would see its final
                // value 3, which maps to no action.
                var captured = i;
                // Element update-action-N maps to enum value N (0 OpenDownload, 1 Later, 2 Skip),
                // so the array length and the enum order must agree.
                _actions[i] = Require<VisualElement>(_root, $"update-action-{i}");
                // Clickable fires the callback on click; the selected highlight is separate and
                // only Update changes it.
                _actions[i].AddManipulator(new Clickable(() => actionRequested((UpdateNoticeAction)captured)));
            }
        }

        /// <summary>
        /// 将最新的更新信息写入面板并应用选中状态。
        /// </summary>
        /// <param name="version">目标版本标签。</param>
        /// <param name="buildNumber">构建编号。</param>
        /// <param name="selection">当前选中的操作项。</param>
        public void Update(string version, int buildNumber, int selection)
        {
            // Null, empty or whitespace falls back to a fixed headline; otherwise the text is
            // trimmed and uppercased, so " v1.2 " becomes "V1.2".
            _version.text = string.IsNullOrWhiteSpace(version)
                ? "NEW ALPHA AVAILABLE"
                : version.Trim().ToUpperInvariant();
            // Negative build numbers show as 0, so -5 gives "BUILD 0".
            _detail.text = $"BUILD {Math.Max(0, buildNumber)}  //  macOS UNIVERSAL";
            // An out-of-range selection is clamped, so 7 becomes 2 and -1 becomes 0, and exactly
            // one action carries the selected class.
            selection = Mathf.Clamp(selection, 0, _actions.Length - 1);
            for (var i = 0; i < _actions.Length; i++)
                _actions[i].EnableInClassList(SelectedClass, i == selection);
        }

        /// <summary>
        /// 配置并应用UI渲染内容可见性状态。
        /// </summary>
        /// <param name="visible">是否可见。</param>
        public void SetVisible(bool visible)
        {
            // 状态没有变化时直接返回。
            if (_visible == visible) return;
            _visible = visible;
            // Only display changes; the text from the last Update stays in place while hidden.
            _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// 销毁屏幕对象和面板设置。
        /// </summary>
        public void Dispose()
        {
            // Destroy is deferred to the end of the frame; the panel settings are not a child of
            // the owner, so this is the only place they are freed.
            if (_screenObject != null) UnityEngine.Object.Destroy(_screenObject);
            if (_panelSettings != null) UnityEngine.Object.Destroy(_panelSettings);
        }

        /// <summary>
        /// 查询必需的视觉元素，缺失时抛出异常。
        /// </summary>
        /// <typeparam name="T">要查询的元素类型。</typeparam>
        /// <param name="root">搜索的根元素。</param>
        /// <param name="name">元素名称。</param>
        /// <returns>匹配的元素。</returns>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            // The thrown message names the missing element, so a UXML mismatch points to the exact
            // name.
            return root.Q<T>(name) ?? throw new InvalidOperationException("Update notice element '" + name + "' is missing.");
        }
    }

}
