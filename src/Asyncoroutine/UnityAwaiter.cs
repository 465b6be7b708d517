using System;
using System.Runtime.CompilerServices;

namespace RhinoXDebugger.Asyncoroutine
{
    /// <summary>
    /// Awaiter completed on the main thread by AwaiterCoroutineer. OnCompleted may come from any
    /// thread: the lock keeps it from racing with Complete.
    /// </summary>
    public class UnityAwaiter : INotifyCompletion
    {
        readonly object sync = new object();
        volatile bool isCompleted;
        Action continuation;

        public bool IsCompleted
        {
            get { return isCompleted; }
        }

        public void OnCompleted(Action continuation)
        {
            lock (sync)
            {
                if (!isCompleted)
                {
                    this.continuation += continuation;
                    return;
                }
            }
            // Completed meanwhile: run now on the main thread, else hand it to the main thread.
            if (AwaiterCoroutineer.IsMainThread)
            {
                continuation();
            }
            else
            {
                AwaiterCoroutineer.GetWaitForNextFrameAwaiter().OnCompleted(continuation);
            }
        }

        public void GetResult()
        {
        }

        /// <summary>
        /// Called on the main thread; runs the continuations there.
        /// </summary>
        internal void Complete()
        {
            Action next;
            lock (sync)
            {
                isCompleted = true;
                next = continuation;
                continuation = null;
            }
            next?.Invoke();
        }
    }
}
