// Stands in for Unity's uGUI canvas types (namespace UnityEngine): UIVertex, RectTransform, CanvasRenderer and
// Canvas. A RectTransform works out its rect from anchors, offsets and pivot inside its parent's rect; the
// CanvasRenderer keeps the last mesh a graphic built; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector2 uv0;

        public static UIVertex simpleVert => new UIVertex
        {
            position = new Vector3(0f, 0f, 0f),
            normal = new Vector3(0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = new Vector2(0f, 0f)
        };
    }

    public sealed class RectTransform : Transform
    {
        // The size of a RectTransform that has no RectTransform above it (the canvas's screen).
        internal static Vector2 rootSize = new Vector2(1920f, 1080f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        // The rect in local space: its size is the anchors' span of the parent's size plus sizeDelta, and the
        // pivot sits at the origin.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize();
                float width = (anchorMax.x - anchorMin.x) * parentSize.x + sizeDelta.x;
                float height = (anchorMax.y - anchorMin.y) * parentSize.y + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private Vector2 ParentSize()
        {
            Transform parentTransform = gameObject?.transform.parent;
            RectTransform parentRect = parentTransform?.gameObject.GetComponent<RectTransform>();
            return parentRect != null ? parentRect.rect.size : rootSize;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int vertexCount => _vertices.Count;

        internal IReadOnlyList<UIVertex> vertices => _vertices;

        internal IReadOnlyList<int> indices => _indices;

        internal void SetMesh(UI.VertexHelper helper)
        {
            helper.CopyTo(_vertices, _indices);
        }

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        // Builds now the meshes of every graphic marked dirty, as the canvases do before they are drawn.
        public static void ForceUpdateCanvases()
        {
            UI.Graphic.UpdateCanvases();
        }
    }
}
