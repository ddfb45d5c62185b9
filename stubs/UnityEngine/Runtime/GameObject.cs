// Stands in for part of the Unity engine: GameObject, the holder of components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.AttachTo(this);
            components.Add(transform);
            StandInPlayerLoop.Register(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !_activeSelf)
                {
                    return false;
                }
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (destroyed)
            {
                throw new InvalidOperationException("The GameObject has been destroyed.");
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.AttachTo(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                StandInPlayerLoop.Register(behaviour);
                if (activeInHierarchy)
                {
                    behaviour.RunAwakeAndEnable();
                }
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (!component.destroyed && component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this returns silently here, whereas Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (destroyed || _activeSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive)
            {
                PropagateActivation(isActive);
            }
        }

        internal void PropagateActivation(bool active)
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.destroyed)
                {
                    if (active)
                    {
                        behaviour.RunAwakeAndEnable();
                    }
                    else
                    {
                        behaviour.HandleDeactivated();
                    }
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject._activeSelf)
                {
                    child.gameObject.PropagateActivation(active);
                }
            }
        }

        internal bool destroying;

        internal override void DestroyNow()
        {
            if (destroyed || destroying)
            {
                return;
            }
            destroying = true;
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyNow();
            }
            components.Clear();
            transform.DetachFromParent();
            base.DestroyNow();
            StandInPlayerLoop.Unregister(this);
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
        }
    }
}
