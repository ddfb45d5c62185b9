// Stands in for part of the Unity engine: UnityEngine.Object, the base of every engine object.
using System;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool destroyed;
        internal bool destroyQueued;

        public string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public override string ToString()
        {
            return _name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed;
            bool yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        // Destroys the object at the end of the current frame (OnDestroy is called then).
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed || obj.destroyQueued)
            {
                return;
            }
            obj.destroyQueued = true;
            StandInPlayerLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            obj.DestroyNow();
        }

        // Scenes are not loaded by the stand-in, so every object already outlives scene changes.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }
}
