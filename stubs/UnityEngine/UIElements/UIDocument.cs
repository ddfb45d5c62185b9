// Stands in for Unity's UI Toolkit UIDocument and PanelSettings (UnityEngine.UIElements): a component that
// owns a root element on a panel. While it is enabled its tree is on the panel (scheduled items run, it is
// listed by StandInPanels); nothing is drawn.
namespace UnityEngine.UIElements
{
    public enum PanelScaleMode
    {
        ConstantPhysicalSize,
        ScaleWithScreenSize,
        ConstantPixelSize
    }

    public enum PanelScreenMatchMode
    {
        MatchWidthOrHeight,
        ShrinkToFit,
        ExpandToFill
    }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }

        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;

        public float scale { get; set; } = 1f;

        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);

        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;

        public float match { get; set; }

        public float sortingOrder { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        private VisualTreeAsset _visualTreeAsset;
        private bool _built;

        public PanelSettings panelSettings { get; set; }

        public float sortingOrder { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_root != null)
                {
                    _root.Clear();
                    _built = false;
                    if (isActiveAndEnabled)
                    {
                        Build();
                    }
                }
            }
        }

        // The root of the document's tree; it holds a clone of visualTreeAsset once the document is enabled.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    CreateRoot();
                }
                return _root;
            }
        }

        private void CreateRoot()
        {
            _root = new TemplateContainer { name = gameObject != null ? gameObject.name + "-container" : null };
            _root.document = this;
        }

        private void Build()
        {
            if (_built)
            {
                return;
            }
            _built = true;
            _visualTreeAsset?.CloneTree(_root);
        }

        private void OnEnable()
        {
            if (_root == null)
            {
                CreateRoot();
            }
            Build();
            StandInPanels.Register(this);
        }

        private void OnDisable()
        {
            StandInPanels.Unregister(this);
        }

        private void OnDestroy()
        {
            StandInPanels.Unregister(this);
        }
    }
}
