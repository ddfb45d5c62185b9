// Stands in for Unity's UI Toolkit custom content generation (UnityEngine.UIElements): MeshGenerationContext,
// MeshWriteData, Vertex and the vector API Painter2D. The mesh written is kept on the context; paths are
// traced but nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineJoin
    {
        Miter,
        Bevel,
        Round
    }

    public enum LineCap
    {
        Butt,
        Round
    }

    public enum FillRule
    {
        NonZero,
        OddEven
    }

    public struct Vertex
    {
        public const float nearZ = -1f;

        public Vector3 position;
        public Color tint;
        public Vector2 uv;
    }

    public sealed class MeshWriteData
    {
        private readonly Vertex[] _vertices;
        private readonly ushort[] _indices;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            _vertices = new Vertex[vertexCount];
            _indices = new ushort[indexCount];
        }

        public int vertexCount => _vertices.Length;

        public int indexCount => _indices.Length;

        internal IReadOnlyList<Vertex> vertices => _vertices;

        internal IReadOnlyList<ushort> indices => _indices;

        public void SetAllVertices(Vertex[] vertices)
        {
            if (vertices == null || vertices.Length != _vertices.Length)
            {
                throw new ArgumentException("The vertex count must match the allocated count.");
            }
            Array.Copy(vertices, _vertices, vertices.Length);
        }

        public void SetAllIndices(ushort[] indices)
        {
            if (indices == null || indices.Length != _indices.Length)
            {
                throw new ArgumentException("The index count must match the allocated count.");
            }
            foreach (ushort index in indices)
            {
                if (index >= _vertices.Length)
                {
                    throw new ArgumentException("An index points past the allocated vertices.");
                }
            }
            Array.Copy(indices, _indices, indices.Length);
        }
    }

    public sealed class MeshGenerationContext
    {
        private readonly List<MeshWriteData> _meshes = new List<MeshWriteData>();

        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }

        public Painter2D painter2D { get; }

        internal IReadOnlyList<MeshWriteData> meshes => _meshes;

        public MeshWriteData Allocate(int vertexCount, int indexCount)
        {
            if (vertexCount < 0 || indexCount < 0 || vertexCount > ushort.MaxValue + 1)
            {
                throw new ArgumentOutOfRangeException(nameof(vertexCount));
            }
            var data = new MeshWriteData(vertexCount, indexCount);
            _meshes.Add(data);
            return data;
        }
    }

    public sealed class Painter2D
    {
        private int _pathPoints;

        public float lineWidth { get; set; } = 1f;

        public Color strokeColor { get; set; } = Color.black;

        public Color fillColor { get; set; } = Color.white;

        public LineJoin lineJoin { get; set; }

        public LineCap lineCap { get; set; }

        internal int strokeCount { get; private set; }

        internal int fillCount { get; private set; }

        public void BeginPath()
        {
            _pathPoints = 0;
        }

        public void MoveTo(Vector2 pos)
        {
            _pathPoints++;
        }

        public void LineTo(Vector2 pos)
        {
            _pathPoints++;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Painter2D closes the current subpath back to
        /// its first point.
        /// </summary>
        public void ClosePath()
        {
        }

        /// <summary>
        /// Only counts a stroke of a path with at least two points; Unity tessellates and draws the
        /// stroke with the width, colour, join and cap set.
        /// </summary>
        public void Stroke()
        {
            if (_pathPoints > 1)
            {
                strokeCount++;
            }
        }

        /// <summary>
        /// Only counts a fill of a path with at least three points, ignoring fillRule; Unity
        /// tessellates and draws the filled shape.
        /// </summary>
        public void Fill(FillRule fillRule = FillRule.NonZero)
        {
            if (_pathPoints > 2)
            {
                fillCount++;
            }
        }
    }
}
