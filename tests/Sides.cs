using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using RhinoXDebugger.Example;
using UnityEngine;
using Xunit;

// The engine stand-in keeps static state: one test at a time, each starting the player loop afresh.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoXDebugger.Tests
{
    /// <summary>Starts one side of the program on this thread, as the example host does.</summary>
    static class Sides
    {
        public static readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        static Sides()
        {
            Application.logMessageReceived += (message, stackTrace, type) => log.Enqueue(message);
        }

        /// <summary>before runs once the settings are loaded, before the scene is built.</summary>
        public static void Start(string side, Action before = null)
        {
            log.Clear();
            PlayerLoop.Start(side == "editor" ? RuntimePlatform.LinuxEditor : RuntimePlatform.Android, () =>
            {
                before?.Invoke();
                Scene.Build(side);
            }, typeof(EditorDebugger).Assembly);
        }

        public static bool Logged(string text) => log.Any(line => line.Contains(text));

        public static void Until(Func<bool> done, float seconds = 10f) => Assert.True(PlayerLoop.RunUntil(done, seconds));

        public static void Frames(int count) => PlayerLoop.RunUntil(() => count-- <= 0, float.PositiveInfinity);
    }

    /// <summary>
    /// The other side of the program, in a load context of its own (so with engine state of its own) and with its
    /// player loop on a thread of its own. Call runs a static method of PeerScripts on that side's main thread.
    /// </summary>
    sealed class Peer : IDisposable
    {
        sealed class OwnContext : AssemblyLoadContext
        {
            static readonly string[] own = { "Stubs", "RhinoXDebugger", "Example", "RhinoXDebugger.Tests" };

            protected override Assembly Load(AssemblyName name) =>
                own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        readonly Type scripts;
        readonly Thread thread;
        SynchronizationContext mainThread;
        volatile bool stop;

        public Peer(string side)
        {
            scripts = new OwnContext().LoadFromAssemblyName(typeof(PeerScripts).Assembly.GetName()).GetType(typeof(PeerScripts).FullName);
            var started = new ManualResetEventSlim();
            Func<bool> stopped = () => stop;
            Action<SynchronizationContext> ready = context => { mainThread = context; started.Set(); };
            thread = new Thread(() => scripts.GetMethod(nameof(PeerScripts.Run)).Invoke(null, new object[] { side, stopped, ready }));
            thread.Start();
            Assert.True(started.Wait(10000));
        }

        public object Call(string method, params object[] args)
        {
            object result = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            mainThread.Post(_ =>
            {
                try { result = scripts.GetMethod(method).Invoke(null, args); }
                catch (TargetInvocationException e) { error = e.InnerException; }
                done.Set();
            }, null);
            Assert.True(done.Wait(10000), method);
            if (error != null) throw new Exception(method, error);
            return result;
        }

        public void Dispose()
        {
            stop = true;
            thread.Join(10000);
        }
    }
}
