// The console host: the engine's part and no more. It builds the scene in code and runs the stand-in player loop;
// lines typed on standard input are carried out on the main thread.
using System;
using System.Threading;
using UnityEngine;
using Ximmerse.RhinoX;

namespace RhinoXDebugger.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument picks the side. If it is missing or is anything other than
            // "editor" or "headset", the usage line is printed and Main returns exit code 2 before
            // any scene is built.
            var side = args.Length > 0 ? args[0] : string.Empty;
            if (side != "editor" && side != "headset")
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- editor|headset");
                return 2;
            }
            var quit = false;
            // The editor side runs as RuntimePlatform.LinuxEditor and the headset side as Android.
            // Scene.Build is handed over as a callback so the scene is built for the same side
            // string.
            PlayerLoop.Start(side == "editor" ? RuntimePlatform.LinuxEditor : RuntimePlatform.Android, () => Scene.Build(side), typeof(EditorDebugger).Assembly);
            // Taken here, on the main thread, so the reader thread below can post each command
            // back to it.
            var mainThread = PlayerLoop.Context;
            // The thread is a background thread, so a ReadLine that is still blocked does not keep
            // the process alive once Main returns.
            new Thread(() =>
            {
                string line;
                // Reading stops at the end of input or at a line that trims to "quit". Every other
                // line is trimmed and posted, so Execute always runs on the main thread.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var command = line.Trim();
                    mainThread.Post(_ => Execute(side, command), null);
                }
                // This is a volatile write paired with the Volatile.Read in the RunUntil
                // predicate, so the main loop sees the stop request.
                Volatile.Write(ref quit, true);
            }) { IsBackground = true }.Start();
            PlayerLoop.RunUntil(() => Volatile.Read(ref quit), float.PositiveInfinity);
            PlayerLoop.Stop();
            return 0;
        }

        /// <summary>
        /// editor: connect &lt;index|address&gt;, disconnect; headset: press &lt;button&gt; &lt;controller&gt;.
        /// </summary>
        static async void Execute(string side, string command)
        {
            // RemoveEmptyEntries keeps repeated spaces from changing the word count. An empty line
            // gives zero words, matches no branch, and is ignored without a warning.
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var editorDebugger = UnityEngine.Object.FindObjectOfType<EditorDebugger>();
            try
            {
                if (side == "editor" && words.Length == 2 && words[0] == "connect")
                {
                    await (int.TryParse(words[1], out var index) ? editorDebugger.ConnectsTo(index) : editorDebugger.ConnectsTo(words[1]));
                }
                else if (side == "editor" && words.Length == 1 && words[0] == "disconnect")
                {
                    editorDebugger.Disconnect();
                }
                else if (side == "headset" && words.Length == 3 && words[0] == "press"
                         && Enum.TryParse(words[1], true, out RhinoXButton button) && Enum.TryParse(words[2], true, out ControllerIndex controller))
                {
                    // This is reached only when both words parse. The parse ignores case, so
                    // "leftcontroller" matches ControllerIndex.LeftController.
                    RXInput.Press(button, controller);
                }
                else if (words.Length > 0)
                {
                    Debug.LogWarning("Unknown command: " + command);
                }
            }
            catch (Exception e)
            {
                // Execute is async void, so a faulted ConnectsTo would otherwise escape to the
                // main-thread context. Here it is only logged.
                Debug.LogException(e);
            }
        }
    }
}
