using System;
using System.Runtime.CompilerServices;

namespace RhinoXDebugger.Asyncoroutine
{
    /// <summary>
    /// Completed at once on the main thread; from another thread the continuation runs on the
    /// main thread in the next frame.
    /// </summary>
    public class AwaiterCoroutineWaitForMainThread : INotifyCompletion
    {
        public bool IsCompleted
        {
            get { return AwaiterCoroutineer.IsMainThread; }
        }

        public void OnCompleted(Action continuation)
        {
            AwaiterCoroutineer.GetWaitForNextFrameAwaiter().OnCompleted(continuation);
        }

        public void GetResult()
        {
        }
    }
}
