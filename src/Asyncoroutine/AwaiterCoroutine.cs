using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace RhinoXDebugger.Asyncoroutine
{
    /// <summary>
    /// Runs a yield instruction or an IEnumerator as a coroutine on AwaiterCoroutineer and
    /// continues when it ends. An exception thrown by the IEnumerator is rethrown by GetResult.
    /// </summary>
    public class AwaiterCoroutine<T> : INotifyCompletion
    {
        readonly UnityAwaiter awaiter = new UnityAwaiter();
        Exception exception;

        public AwaiterCoroutine(T instruction)
        {
            AwaiterCoroutineer.Run(Run(instruction));
        }

        public bool IsCompleted
        {
            get { return awaiter.IsCompleted; }
        }

        public void OnCompleted(Action continuation)
        {
            awaiter.OnCompleted(continuation);
        }

        public void GetResult()
        {
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        IEnumerator Run(T instruction)
        {
            var enumerator = instruction as IEnumerator;
            if (enumerator == null)
            {
                yield return instruction;
            }
            else
            {
                // Stepped here, not handed to the engine, so that its exception can be caught.
                while (true)
                {
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        break;
                    }
                    yield return enumerator.Current;
                }
            }
            awaiter.Complete();
        }
    }
}
