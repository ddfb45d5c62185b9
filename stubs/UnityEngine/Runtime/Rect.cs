// Stands in for part of the Unity engine: Rect with real arithmetic.
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public float x
        {
            get => _x;
            set => _x = value;
        }

        public float y
        {
            get => _y;
            set => _y = value;
        }

        public float width
        {
            get => _width;
            set => _width = value;
        }

        public float height
        {
            get => _height;
            set => _height = value;
        }

        public Vector2 size => new Vector2(_width, _height);

        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);

        public float xMin
        {
            get => Math.Min(_x, _x + _width);
            set
            {
                float oldXMax = xMax;
                _x = value;
                _width = oldXMax - _x;
            }
        }

        public float yMin
        {
            get => Math.Min(_y, _y + _height);
            set
            {
                float oldYMax = yMax;
                _y = value;
                _height = oldYMax - _y;
            }
        }

        public float xMax
        {
            get => Math.Max(_x, _x + _width);
            set => _width = value - _x;
        }

        public float yMax
        {
            get => Math.Max(_y, _y + _height);
            set => _height = value - _y;
        }

        public static bool operator ==(Rect a, Rect b) => a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;

        public override bool Equals(object obj) => obj is Rect other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_x, _y, _width, _height);

        /// <summary>
        /// Formats with the current culture, so the decimal mark may be a comma; Unity formats with
        /// the invariant culture.
        /// </summary>
        public override string ToString() => "(x:" + _x.ToString("F2") + ", y:" + _y.ToString("F2") + ", width:" + _width.ToString("F2") + ", height:" + _height.ToString("F2") + ")";
    }
}
