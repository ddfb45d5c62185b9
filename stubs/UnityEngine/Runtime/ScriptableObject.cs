// Stands in for part of the Unity engine: ScriptableObject, an engine object that lives outside any GameObject.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            StandInPlayerLoop.Register(instance);
            instance.Send("Awake");
            instance.Send("OnEnable");
            return instance;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            Send("OnDisable");
            Send("OnDestroy");
            base.DestroyNow();
            StandInPlayerLoop.Unregister(this);
        }

        private void Send(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(ScriptableObject); type = type.BaseType)
            {
                System.Reflection.MethodInfo method = type.GetMethod(
                    message,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly,
                    null,
                    Type.EmptyTypes,
                    null);
                if (method != null)
                {
                    // Any exception thrown by Awake, OnEnable, OnDisable or OnDestroy reaches the
                    // caller here, wrapped in a TargetInvocationException, whereas Unity logs such
                    // exceptions and carries on.
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }
}
