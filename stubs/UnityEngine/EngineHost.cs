// Stand-in for the Unity engine: the player loop that the player executable drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Invocation> invocations = new List<Invocation>();
        private static readonly List<(Object, float)> destroyQueue = new List<(Object, float)>();
        private static readonly Queue<Action> mainThreadWork = new Queue<Action>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static bool inFrame;
        private static bool focusSent;
        private static int? pendingQuit;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        public static event Action BeforeUpdate;
        public static event Action AfterUpdate;

        public static void Boot(Assembly game)
        {
            Application.MarkMainThread();
            context.mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
            Application.SetVersion(game);
            var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            Type[] types;
            try
            {
                types = game.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types)
            {
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && m.GetParameters().Length == 0) methods.Add((attr.loadType, m));
                }
            }
            var order = new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad,
            };
            // No scene is loaded between the BeforeSceneLoad and AfterSceneLoad stages, unlike
            // Unity.
            foreach (var stage in order)
            {
                foreach (var (type, m) in methods)
                {
                    if (type != stage) continue;
                    try
                    {
                        m.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
            ProcessQuit();
        }

        public static void RunFrame()
        {
            if (QuitRequested) return;
            inFrame = true;
            try
            {
                Time.BeginFrame();
                int frame = Time.frameCount;
                Application.DeliverQueuedLogs();
                Raise(BeforeUpdate);
                RunMainThreadWork();

                // Focus is reported only once, as gained, on the first frame, while Unity also
                // reports later focus changes.
                if (!focusSent)
                {
                    focusSent = true;
                    foreach (var b in behaviours.ToArray()) CallWith(b, b.messages.OnApplicationFocus, true);
                }

                foreach (var b in behaviours.ToArray())
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    var start = b.messages.Start;
                    if (start == null) continue;
                    if (typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                    {
                        var routine = Call(b, start) as IEnumerator;
                        if (routine != null && !b.m_Destroyed) StartCoroutine(b, routine);
                    }
                    else
                    {
                        Call(b, start);
                    }
                }

                // The loop has Start, Update and LateUpdate but no FixedUpdate step, unlike
                // Unity's player loop.
                foreach (var b in behaviours.ToArray())
                {
                    if (b.m_Started && b.messages.Update != null && b.isActiveAndEnabled) Call(b, b.messages.Update);
                }

                RunInvocations();
                RunCoroutines(frame, false);
                context.Run();

                foreach (var b in behaviours.ToArray())
                {
                    if (b.m_Started && b.messages.LateUpdate != null && b.isActiveAndEnabled) Call(b, b.messages.LateUpdate);
                }

                Raise(AfterUpdate);
                RunCoroutines(frame, true);
                RunDestroyQueue();
            }
            finally
            {
                inFrame = false;
            }
            ProcessQuit();
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);
        internal static void Unregister(GameObject go) => gameObjects.Remove(go);
        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);

        // Work handed over from other threads (web requests) runs on the main thread at the next frame.
        internal static void Post(Action work)
        {
            lock (mainThreadWork) mainThreadWork.Enqueue(work);
        }

        private static void RunMainThreadWork()
        {
            while (true)
            {
                Action work;
                lock (mainThreadWork)
                {
                    if (mainThreadWork.Count == 0) return;
                    work = mainThreadWork.Dequeue();
                }
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static object Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null || b.m_Destroyed) return null;
            try
            {
                return m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, b);
                return null;
            }
        }

        private static void CallWith(MonoBehaviour b, MethodInfo m, bool value)
        {
            if (m == null || b.m_Destroyed) return;
            try
            {
                m.Invoke(b, new object[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, b);
            }
        }

        private static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try
                {
                    h();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // Like Unity's: awaited code started on the main thread continues there, within the frame loop.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
            internal int mainThreadId;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue) queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Run()
            {
                int count;
                lock (queue) count = queue.Count;
                for (int i = 0; i < count; i++)
                {
                    (SendOrPostCallback, object) work;
                    lock (queue) work = queue.Dequeue();
                    try
                    {
                        work.Item1(work.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            c.Step(Time.frameCount);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        private static void RunCoroutines(int frame, bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.WaitsForEndOfFrame != endOfFrame) continue;
                if (endOfFrame ? c.yieldedFrame > frame : !c.Ready(frame)) continue;
                c.Step(frame);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines)
            {
                if (c.owner == owner) c.done = true;
            }
        }

        private sealed class Invocation
        {
            public MonoBehaviour Owner;
            public MethodInfo Method;
            public float Due;
            public bool Cancelled;
        }

        internal static void AddInvoke(MonoBehaviour owner, MethodInfo method, float delay) =>
            invocations.Add(new Invocation { Owner = owner, Method = method, Due = Time.time + delay });

        internal static void CancelInvokes(MonoBehaviour owner)
        {
            foreach (var i in invocations)
            {
                if (i.Owner == owner) i.Cancelled = true;
            }
        }

        // A pending Invoke runs even on a disabled behaviour, as in Unity; a destroyed one cancels it.
        private static void RunInvocations()
        {
            foreach (var i in invocations.ToArray())
            {
                if (i.Cancelled || Time.time < i.Due) continue;
                i.Cancelled = true;
                Call(i.Owner, i.Method);
            }
            invocations.RemoveAll(i => i.Cancelled);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            destroyQueue.Add((obj, Time.time + delay));
        }

        private static void RunDestroyQueue()
        {
            if (destroyQueue.Count == 0) return;
            var due = destroyQueue.Where(d => d.Item2 <= Time.time).ToArray();
            destroyQueue.RemoveAll(d => d.Item2 <= Time.time);
            foreach (var (obj, _) in due) obj.DestroyNow();
        }

        internal static void RequestQuit(int exitCode)
        {
            pendingQuit = exitCode;
            if (!inFrame) ProcessQuit();
        }

        // wantsToQuit may cancel; otherwise OnApplicationQuit, quitting, then every object is destroyed.
        private static void ProcessQuit()
        {
            if (pendingQuit == null || QuitRequested) return;
            int code = pendingQuit.Value;
            pendingQuit = null;
            if (!Application.AskToQuit()) return;
            ExitCode = code;
            foreach (var b in behaviours.ToArray()) Call(b, b.messages.OnApplicationQuit);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (var go in gameObjects.ToArray())
            {
                if (go.transform.parent == null) go.DestroyNow();
            }
            QuitRequested = true;
        }
    }
}
