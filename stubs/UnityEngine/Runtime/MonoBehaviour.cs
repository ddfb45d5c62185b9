// Stands in for part of the Unity engine: MonoBehaviour, its messages (found by reflection) and its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enabledCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            // This stub starts the routine even when the GameObject is inactive, unlike Unity,
            // which logs an error and starts nothing in that case.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            StandInPlayerLoop.AddCoroutine(coroutine);
            coroutine.Step(CoroutinePhase.Start);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Stop();
            }
            coroutines.Clear();
        }

        internal void SendMessageByName(string message)
        {
            SendMessageByName(message, null);
        }

        internal object SendMessageByName(string message, object[] args)
        {
            MethodInfo method = MessageCache.Find(GetType(), message);
            if (method == null)
            {
                return null;
            }
            int parameterCount = method.GetParameters().Length;
            if (parameterCount > 0 && (args == null || args.Length != parameterCount))
            {
                return null;
            }
            try
            {
                return method.Invoke(this, parameterCount == 0 ? null : args);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception, this);
                return null;
            }
        }

        internal void RunAwakeAndEnable()
        {
            if (!awoken)
            {
                awoken = true;
                SendMessageByName("Awake");
                if (destroyed)
                {
                    return;
                }
            }
            if (enabled && !enabledCalled && gameObject != null && gameObject.activeInHierarchy)
            {
                enabledCalled = true;
                SendMessageByName("OnEnable");
            }
        }

        internal void HandleDeactivated()
        {
            StopAllCoroutines();
            if (enabledCalled)
            {
                enabledCalled = false;
                SendMessageByName("OnDisable");
            }
        }

        internal override void OnEnabledChanged(bool value)
        {
            if (!awoken || destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (value && !enabledCalled)
            {
                enabledCalled = true;
                SendMessageByName("OnEnable");
            }
            else if (!value && enabledCalled)
            {
                enabledCalled = false;
                SendMessageByName("OnDisable");
            }
        }

        internal void RunStartIfNeeded()
        {
            if (started)
            {
                return;
            }
            started = true;
            object result = SendMessageByName("Start", null);
            if (result is IEnumerator routine && !destroyed)
            {
                StartCoroutine(routine);
            }
        }

        internal override void OnComponentDestroyed()
        {
            StopAllCoroutines();
            if (enabledCalled)
            {
                enabledCalled = false;
                SendMessageByName("OnDisable");
            }
            if (awoken)
            {
                SendMessageByName("OnDestroy");
            }
            StandInPlayerLoop.Unregister(this);
        }
    }

    internal static class MessageCache
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name == name && !method.IsGenericMethodDefinition && method.GetParameters().Length <= 1)
                        {
                            if (found == null || method.GetParameters().Length < found.GetParameters().Length)
                            {
                                found = method;
                            }
                        }
                    }
                    if (found != null)
                    {
                        break;
                    }
                }
                Cache[(type, name)] = found;
                return found;
            }
        }
    }
}
