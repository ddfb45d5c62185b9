// Stands in for part of the Unity engine: the player loop that drives objects, messages and coroutines frame by frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInPlayerLoop
    {
        private static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<ScriptableObject> ScriptableObjects = new List<ScriptableObject>();

        // Raised at the start of each frame, before the clock moves and before any Update.
        public static event Action FrameStarting;

        // Called by Application.Quit with the exit code; when null, Application.Quit ends the process.
        public static Action<int> QuitHandler { get; set; }

        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        // Runs one frame: FrameStarting, Start where due, Update, coroutines, LateUpdate, end-of-frame coroutines, destroys.
        public static void RunFrame()
        {
            // No FixedUpdate is sent and nothing is rendered here, whereas Unity runs zero or more
            // FixedUpdate steps in each frame before Update.
            long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
            FrameStarting?.Invoke();
            Time.AdvanceFrame();

            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsLive(behaviour))
                {
                    behaviour.RunStartIfNeeded();
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsLive(behaviour) && behaviour.started)
                {
                    behaviour.SendMessageByName("Update");
                }
            }
            StepCoroutines(CoroutinePhase.Update);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsLive(behaviour) && behaviour.started)
                {
                    behaviour.SendMessageByName("LateUpdate");
                }
            }
            FlushDestroys();
            FrameTimingManager.RecordFrame(frameStart, System.Diagnostics.Stopwatch.GetTimestamp());
        }

        // Destroys every live object and clears the loop's state (for tests).
        public static void Reset()
        {
            FlushDestroys();
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (!gameObject.destroyed && ReferenceEquals(gameObject.transform.parent, null))
                {
                    gameObject.DestroyNow();
                }
            }
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                gameObject.DestroyNow();
            }
            foreach (ScriptableObject asset in ScriptableObjects.ToArray())
            {
                asset.DestroyNow();
            }
            GameObjects.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            PendingDestroys.Clear();
            ScriptableObjects.Clear();
            QuitRequested = false;
            ExitCode = 0;
            Time.ResetClock();
            FrameTimingManager.ResetTimings();
            PlayerPrefs.Reload();
        }

        // Sends a message (e.g. "OnApplicationFocus") to every live behaviour, as the player does on such events.
        public static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (IsLive(behaviour))
                {
                    behaviour.SendMessageByName(message, args);
                }
            }
        }

        internal static void Register(GameObject gameObject)
        {
            GameObjects.Add(gameObject);
        }

        internal static void Unregister(GameObject gameObject)
        {
            GameObjects.Remove(gameObject);
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            Behaviours.Remove(behaviour);
        }

        internal static void Register(ScriptableObject asset)
        {
            ScriptableObjects.Add(asset);
        }

        internal static void Unregister(ScriptableObject asset)
        {
            ScriptableObjects.Remove(asset);
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            Coroutines.Add(coroutine);
        }

        internal static void QueueDestroy(Object obj)
        {
            PendingDestroys.Add(obj);
        }

        internal static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            return Behaviours.ToArray();
        }

        private static bool IsLive(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.awoken && behaviour.isActiveAndEnabled;
        }

        private static void StepCoroutines(CoroutinePhase phase)
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.IsDone || coroutine.Owner == null || coroutine.Owner.destroyed)
                {
                    continue;
                }
                coroutine.Step(phase);
            }
            Coroutines.RemoveAll(item => item.IsDone);
        }

        private static void FlushDestroys()
        {
            while (PendingDestroys.Count > 0)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object obj in batch)
                {
                    obj.DestroyNow();
                }
            }
        }
    }
}
