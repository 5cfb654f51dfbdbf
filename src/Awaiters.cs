/*
 * lets code running on other threads continue on unity's main thread with `await
 * Awaiters.MainThread`. if the awaiting code is already on the main thread, it continues straight
 * away. otherwise its continuation goes into a shared static queue, and the Update of an Awaiters
 * component in the scene runs it later. so at least one active Awaiters component must exist, or
 * queued continuations never run.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// lets background threads hand work back to unity. awaited code resumes on the update loop.
    /// </summary>
    public class Awaiters : MonoBehaviour
    {
        static int mainThreadId;

        public static MainThreadAwaitable MainThread => default;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // runs at subsystem registration on the main thread, so this id is what IsCompleted
            // compares against. it also drops any continuations left in the queue.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            while (Pending.TryDequeue(out _)) { }
        }

        void Update()
        {
            // drains the whole queue each frame. each continuation has its own try, so one that
            // throws is logged and the rest still run this frame.
            while (Pending.TryDequeue(out var go))
            {
                try { go(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();

        public readonly struct MainThreadAwaitable
        {
            public MainThreadAwaiter GetAwaiter() => default;
        }

        public readonly struct MainThreadAwaiter : INotifyCompletion
        {
            /// <summary>
            /// true on the main thread, so await skips OnCompleted and continues synchronously. on
            /// any other thread the continuation is queued for Update.
            /// </summary>
            public bool IsCompleted => Thread.CurrentThread.ManagedThreadId == mainThreadId;

            public void OnCompleted(Action continuation) => Pending.Enqueue(continuation);

            public void GetResult()
            {
            }
        }
    }
}
