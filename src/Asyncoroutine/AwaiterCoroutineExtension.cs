/*
 * Lets async methods await coroutines, Unity yield instructions, job handles and this namespace's
 * marker structs by supplying the GetAwaiter methods that the C# await pattern looks for. Each
 * overload either wraps the awaited object in an AwaiterCoroutine<T> or forwards to an
 * AwaiterCoroutineer factory method. The class has no fields, so the waiting itself is done by the
 * returned awaiters.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RhinoXDebugger.Asyncoroutine
{
    public static class AwaiterCoroutineExtension
    {
        /// <summary>
        /// The iterator object is wrapped as it is, so `await SomeRoutine()` works on the result of
        /// any IEnumerator method.
        /// </summary>
        public static AwaiterCoroutine<IEnumerator> GetAwaiter(this IEnumerator coroutine)
        {
            return (new AwaiterCoroutine<IEnumerator>(coroutine));
        }

        /// <summary>
        /// The marker struct carries no data and its type alone picks this overload, so the
        /// argument is never read; the same holds for the other empty markers.
        /// </summary>
        public static UnityAwaiter GetAwaiter(this WaitForNextFrame waitForNextFrame)
        {            
            return (AwaiterCoroutineer.GetWaitForNextFrameAwaiter());
        }

        public static UnityAwaiter GetAwaiter(this WaitEndOfFrame waitEndOfFrame)
        {
            return (AwaiterCoroutineer.GetWaitEndOfFrameAwaiter());
        }



        public static UnityAwaiter GetAwaiter(this WaitForLateUpdate waitLateUpdate)
        {
            return (AwaiterCoroutineer.GetWaitForLateUpdateAwaiter());
        }



        /// <summary>
        /// Game time and real time share one factory; this overload passes false as the flag and
        /// the WaitForRealTime overload passes true.
        /// </summary>
        public static UnityAwaiter GetAwaiter(this WaitForGameTime waitForGameTime)
        {
            return (AwaiterCoroutineer.GetWaitForGameTimeAwaiter(waitForGameTime.WaitTime, false));
        }

        /// <summary>
        /// The JobHandle overloads pass a frame count as the second argument and a time limit as
        /// the third, with null for whichever the caller did not give. A plain `await handle`
        /// reaches only this overload, since await calls GetAwaiter with no arguments.
        /// </summary>
        public static UnityAwaiter GetAwaiter(this Unity.Jobs.JobHandle JobHandle)
        {
            return (AwaiterCoroutineer.GetWaitForJobHandle(JobHandle, null, null));
        }

        public static UnityAwaiter GetAwaiter(this Unity.Jobs.JobHandle JobHandle, float WaitForMaxTime)
        {
            return (AwaiterCoroutineer.GetWaitForJobHandle(JobHandle, null, WaitForMaxTime));
        }

        /// <summary>
        /// An int argument picks this overload and a float the one above: handle.GetAwaiter(3)
        /// passes 3 as the frame count, while handle.GetAwaiter(3f) passes 3 as the time limit.
        /// </summary>
        public static UnityAwaiter GetAwaiter(this Unity.Jobs.JobHandle JobHandle, int WaitForFrame)
        {
            return (AwaiterCoroutineer.GetWaitForJobHandle(JobHandle, WaitForFrame, null));
        }

        /// <summary>
        /// Returning the same instance lets a UnityAwaiter from an AwaiterCoroutineer factory be
        /// awaited directly.
        /// </summary>
        public static UnityAwaiter GetAwaiter(this UnityAwaiter awaiter)
        {
            return (awaiter);
        }



        public static UnityAwaiter GetAwaiter(this WaitForRealTime waitForRealTime)
        {
            return (AwaiterCoroutineer.GetWaitForGameTimeAwaiter(waitForRealTime.WaitTime, true));
        }


        public static AwaiterCoroutine<WaitForSeconds> GetAwaiter(this WaitForSeconds waitForSeconds)
        {
            return (new AwaiterCoroutine<WaitForSeconds>(waitForSeconds));
        }

        public static AwaiterCoroutine<WaitForSecondsRealtime> GetAwaiter(this WaitForSecondsRealtime waitForSecondsRealtime)
        {
            return (new AwaiterCoroutine<WaitForSecondsRealtime>(waitForSecondsRealtime));
        }



        public static AwaiterCoroutine<WaitForEndOfFrame> GetAwaiter(this WaitForEndOfFrame waitForEndOfFrame)
        {
            return (new AwaiterCoroutine<WaitForEndOfFrame>(waitForEndOfFrame));
        }


        public static UnityAwaiter GetAwaiter(this WaitFixedUpdate waitForFixedUpdate)
        {
            return (AwaiterCoroutineer.GetWaitForFixedUpdateAwaiter());
        }

        public static AwaiterCoroutine<WaitUntil> GetAwaiter(this WaitUntil waitUntil)
        {
            return (new AwaiterCoroutine<WaitUntil>(waitUntil));
        }

        public static AwaiterCoroutine<WaitWhile> GetAwaiter(this WaitWhile waitWhile)
        {
            return (new AwaiterCoroutine<WaitWhile>(waitWhile));
        }

        public static AwaiterCoroutine<AsyncOperation> GetAwaiter(this AsyncOperation asyncOperation)
        {
            return (new AwaiterCoroutine<AsyncOperation>(asyncOperation));
        }

        public static AwaiterCoroutine<CustomYieldInstruction> GetAwaiter(this CustomYieldInstruction customYieldInstruction)
        {
            return (new AwaiterCoroutine<CustomYieldInstruction>(customYieldInstruction));
        }

        /// <summary>
        /// The argument is not read, and each await gets a new AwaiterCoroutineWaitForMainThread.
        /// </summary>
        public static AwaiterCoroutineWaitForMainThread GetAwaiter(this WaitForMainThread waitForMainThread)
        {
            return new AwaiterCoroutineWaitForMainThread();
        }

    }
}
