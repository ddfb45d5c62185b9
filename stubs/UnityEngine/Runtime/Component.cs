// Stands in for part of the Unity engine: Component, Behaviour and Transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        internal void AttachTo(GameObject owner)
        {
            _gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>()
        {
            return _gameObject == null ? default : _gameObject.GetComponent<T>();
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            // Destroying a Transform takes its whole GameObject with it here. Unity refuses to
            // destroy a Transform on its own and logs an error instead.
            if (this is Transform && _gameObject != null && !_gameObject.destroying)
            {
                // A Transform goes only with its GameObject.
                _gameObject.DestroyNow();
                return;
            }
            OnComponentDestroyed();
            base.DestroyNow();
            _gameObject?.RemoveComponent(this);
        }

        internal virtual void OnComponentDestroyed()
        {
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                OnEnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal virtual void OnEnabledChanged(bool value)
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        /// <summary>
        /// worldPositionStays is ignored, since this stub's Transform has no position, rotation or
        /// scale to keep.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            DetachFromParent();
            _parent = parent;
            parent?.children.Add(this);
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive)
            {
                gameObject.PropagateActivation(isActive);
            }
        }

        internal void DetachFromParent()
        {
            _parent?.children.Remove(this);
            _parent = null;
        }
    }
}
