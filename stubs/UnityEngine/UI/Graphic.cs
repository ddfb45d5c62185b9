// Stands in for Unity's uGUI graphics (UnityEngine.UI): Graphic, MaskableGraphic and VertexHelper. A graphic
// whose vertices are marked dirty builds its mesh for real (OnPopulateMesh into a VertexHelper) when the
// canvases update, at the start of the next frame or on Canvas.ForceUpdateCanvases; the mesh is kept on the
// graphic's CanvasRenderer and shown nowhere.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;

        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v)
        {
            _vertices.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex = _vertices[i];
        }

        internal void CopyTo(List<UIVertex> vertices, List<int> indices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
            indices.Clear();
            indices.AddRange(_indices);
        }

        public void Dispose()
        {
            Clear();
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        private static readonly List<Graphic> Dirty = new List<Graphic>();
        private static bool _hooked;
        private RectTransform _rectTransform;
        private CanvasRenderer _canvasRenderer;
        private Color _color = Color.white;

        public Color color
        {
            get => _color;
            set
            {
                if (_color == value)
                {
                    return;
                }
                _color = value;
                SetVerticesDirty();
            }
        }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    _rectTransform = GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
                }
                return _rectTransform;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null)
                {
                    _canvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                }
                return _canvasRenderer;
            }
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
        }

        // The mesh is built again at the next canvas update.
        public virtual void SetVerticesDirty()
        {
            if (!Dirty.Contains(this))
            {
                Dirty.Add(this);
            }
            if (!_hooked)
            {
                _hooked = true;
                StandInPlayerLoop.FrameStarting += UpdateCanvases;
            }
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        protected virtual void OnEnable()
        {
            SetAllDirty();
        }

        protected virtual void OnDisable()
        {
            canvasRenderer.Clear();
        }

        private void RebuildMesh()
        {
            using (var helper = new VertexHelper())
            {
                OnPopulateMesh(helper);
                canvasRenderer.SetMesh(helper);
            }
        }

        // Builds the mesh of every dirty graphic that is active and enabled.
        internal static void UpdateCanvases()
        {
            if (Dirty.Count == 0)
            {
                return;
            }
            Graphic[] dirty = Dirty.ToArray();
            Dirty.Clear();
            foreach (Graphic graphic in dirty)
            {
                // A disabled graphic is marked dirty again when it is enabled.
                if (graphic != null && graphic.isActiveAndEnabled)
                {
                    graphic.RebuildMesh();
                }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }
}
