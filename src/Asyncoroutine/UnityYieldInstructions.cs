/*
 * Defines the values handed to await through the GetAwaiter extensions: two structs carrying a
 * wait length, and empty markers whose type alone selects the wait. It also defines a
 * CustomYieldInstruction that lets a coroutine yield on a Task. Unity polls keepWaiting on that
 * instruction, and the AsCoroutine extensions build one from a Task or a Task<T>.
 */
using UnityEngine;
using System;
using System.Threading.Tasks;

namespace RhinoXDebugger.Asyncoroutine
{
    public struct WaitForGameTime
    {
        /// <summary>
        /// Seconds to wait, passed on with the real-time flag set to false.
        /// </summary>
        public float WaitTime;

        public WaitForGameTime(float time)
        {
            WaitTime = time;
        }
    }

    public struct WaitForRealTime
    {
        /// <summary>
        /// Seconds to wait, passed to the same factory as WaitForGameTime but with the real-time
        /// flag set to true.
        /// </summary>
        public float WaitTime;

        public WaitForRealTime(float time)
        {
            WaitTime = time;
        }
    }

    public struct WaitForNextFrame
    {
    }

    public struct WaitEndOfFrame
    {
    }

    public struct WaitForLateUpdate
    {
    }

    public struct WaitFixedUpdate
    {
    }

    public struct WaitForMainThread
    {
    }

    public class TaskYieldInstruction : CustomYieldInstruction
    {
        /// <summary>
        /// If the task has faulted, the getter throws its AggregateException, so the failure shows
        /// up in the coroutine instead of leaving it waiting. Otherwise it waits until IsCompleted,
        /// which is also true for a canceled task, so that case ends the wait without an error.
        /// </summary>
        public override bool keepWaiting
        {
            get
            {
                if (this.Task.Exception != null)
                {
                    throw this.Task.Exception;
                }

                return !this.Task.IsCompleted;
            }
        }
        public Task Task { get; private set; }

        /// <summary>
        /// Rejecting null here means keepWaiting never dereferences a null task.
        /// </summary>
        public TaskYieldInstruction(Task task) 
        {
            if (task == null)
            {
                throw new UnityException("task == NULL");
            }

            Task = task;
        }
    }

    public class TaskYieldInstruction<T> : TaskYieldInstruction
    {
        /// <summary>
        /// The `new` keyword hides the base Task with the typed one. Both properties are set to the
        /// same task, so keepWaiting and Result read one object.
        /// </summary>
        public new Task<T> Task { get; private set; }

        public T Result
        {
            get
            {
                // Task.Result blocks until the task finishes and throws if it faulted, so read it
                // only after the yield on this instruction has returned.
                return this.Task.Result;
            }
        }

        public TaskYieldInstruction(Task<T> task)
            : base(task)
        {
            Task = task;
        }
    }

    public static class TaskYieldInstructionExtension
    {
        public static TaskYieldInstruction AsCoroutine(this Task task)
        {
            if (task == null)
            {
                // A null task throws NullReferenceException here, before the constructor's
                // UnityException check can be reached.
                throw new NullReferenceException();
            }

            return new TaskYieldInstruction(task);
        }

        public static TaskYieldInstruction<T> AsCoroutine<T>(this Task<T> task)
        {
            if (task == null)
            {
                throw new NullReferenceException();
            }

            return new TaskYieldInstruction<T>(task);
        }
    }
}
