/*
 * Completes awaiters on the engine's main thread from one hidden behaviour that survives scene
 * loads. Each Get…Awaiter call pairs a new UnityAwaiter with a due test and adds it to one of four
 * lists. FixedUpdate, Update, LateUpdate and an end-of-frame coroutine each call CompleteDue on
 * their own list, which removes the due entries under the list's lock and completes them after
 * releasing it. Run starts coroutines on the same object. Whichever thread first creates the
 * instance is recorded as the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Unity.Jobs;
using UnityEngine;
using Waits = System.Collections.Generic.List<(RhinoXDebugger.Asyncoroutine.UnityAwaiter awaiter, System.Func<bool> isDue)>;

namespace RhinoXDebugger.Asyncoroutine
{
    /// <summary>
    /// Hidden behaviour that completes the awaiters on the main thread: in its Update, LateUpdate,
    /// FixedUpdate and at the end of the frame. Created on first use, which must be on the main
    /// thread.
    /// </summary>
    public class AwaiterCoroutineer : MonoBehaviour
    {
        static AwaiterCoroutineer instance;
        static int mainThreadId;

        // Each waiting awaiter with the test that says it is due. Locked: any thread may add.
        readonly Waits update = new Waits();
        readonly Waits lateUpdate = new Waits();
        readonly Waits fixedUpdate = new Waits();
        readonly Waits endOfFrame = new Waits();

        internal static bool IsMainThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; }
        }

        static AwaiterCoroutineer Instance
        {
            get
            {
                // The engine's null check (true for a destroyed object) only on the main thread;
                // other threads use the one that exists.
                if (IsMainThread ? instance == null : ReferenceEquals(instance, null))
                {
                    // The creating thread is recorded as the main thread. This is why the first
                    // use must happen on it.
                    mainThreadId = Thread.CurrentThread.ManagedThreadId;
                    var go = new GameObject("AwaiterCoroutineer");
                    // HideAndDontSave together with DontDestroyOnLoad keeps the object out of the
                    // hierarchy and alive across scene loads.
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<AwaiterCoroutineer>();
                }
                return instance;
            }
        }

        public static UnityAwaiter GetWaitForNextFrameAwaiter()
        {
            // The frame is captured now. For example, an awaiter added during frame 10 fails the
            // test in frame 10's Update and completes in frame 11's Update.
            int frame = Time.frameCount;
            return Add(Instance.update, () => Time.frameCount > frame);
        }

        public static UnityAwaiter GetWaitEndOfFrameAwaiter()
        {
            return Add(Instance.endOfFrame, () => true);
        }

        public static UnityAwaiter GetWaitForLateUpdateAwaiter()
        {
            return Add(Instance.lateUpdate, () => true);
        }

        public static UnityAwaiter GetWaitForFixedUpdateAwaiter()
        {
            return Add(Instance.fixedUpdate, () => true);
        }

        public static UnityAwaiter GetWaitForGameTimeAwaiter(float seconds, bool realTime)
        {
            // For example, with realTime false, Time.time at 5.0 and seconds 2, end is 7.0. It
            // completes in the first Update where scaled game time reaches 7.0.
            float end = (realTime ? Time.realtimeSinceStartup : Time.time) + seconds;
            return Add(Instance.update, () => (realTime ? Time.realtimeSinceStartup : Time.time) >= end);
        }

        public static UnityAwaiter GetWaitForJobHandle(JobHandle handle, int? maxFrames, float? maxSeconds)
        {
            // The default 0 is harmless because each limit is checked only when HasValue. For
            // example, maxFrames 3 at frame 100 makes it due at frame 103 even if the job is still
            // running.
            int endFrame = Time.frameCount + maxFrames.GetValueOrDefault();
            float endTime = Time.time + maxSeconds.GetValueOrDefault();
            return Add(Instance.update, () => handle.IsCompleted
                || (maxFrames.HasValue && Time.frameCount >= endFrame)
                || (maxSeconds.HasValue && Time.time >= endTime));
        }

        internal static void Run(IEnumerator coroutine)
        {
            Instance.StartCoroutine(coroutine);
        }

        static UnityAwaiter Add(Waits list, Func<bool> isDue)
        {
            var awaiter = new UnityAwaiter();
            // The lock is needed because any thread may add while the main thread is removing due
            // entries in CompleteDue.
            lock (list)
            {
                list.Add((awaiter, isDue));
            }
            return awaiter;
        }

        /// <summary>
        /// Completes the due awaiters. Those added by their continuations wait for the next pass.
        /// </summary>
        static void CompleteDue(Waits list)
        {
            var due = new List<UnityAwaiter>();
            lock (list)
            {
                // Completion happens after RemoveAll and outside the lock. This way, a
                // continuation that adds to this same list never modifies it during RemoveAll.
                list.RemoveAll(w =>
                {
                    if (!w.isDue())
                    {
                        return false;
                    }
                    due.Add(w.awaiter);
                    return true;
                });
            }
            foreach (var awaiter in due)
            {
                awaiter.Complete();
            }
        }

        void Awake()
        {
            // The loop is started once per instance and runs for as long as the hidden object
            // lives.
            StartCoroutine(EndOfFrameLoop());
        }

        void FixedUpdate()
        {
            CompleteDue(fixedUpdate);
        }

        void Update()
        {
            CompleteDue(update);
        }

        void LateUpdate()
        {
            CompleteDue(lateUpdate);
        }

        IEnumerator EndOfFrameLoop()
        {
            // A single WaitForEndOfFrame instance is reused on every pass.
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                CompleteDue(endOfFrame);
            }
        }
    }
}
