// Stand-in for the Unity engine: logging, resources, enums, attributes, yield instructions, jobs and UI events.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Writes to the console and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        /// <summary>
        /// The context argument is ignored in this stub. Unity uses it to link the log entry to
        /// that object in the editor.
        /// </summary>
        public static void LogFormat(Object context, string format, params object[] args) => LogFormat(format, args);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Application.Log(exception.ToString(), LogType.Exception);
    }

    public static class Resources
    {
        /// <summary>
        /// Reads Resources/&lt;path&gt;.asset beside the program (engine YAML) and sets the public number, string and
        /// enum fields of the object it lists; other fields keep their defaults. No file gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".asset");
            if (!File.Exists(file)) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileName(path);
            foreach (var line in File.ReadLines(file))
            {
                // The object's own fields are indented by two spaces: "  name: value".
                var colon = line.IndexOf(':');
                if (!line.StartsWith("  ") || line[2] == ' ' || colon < 0) continue;
                var field = typeof(T).GetField(line.Substring(2, colon - 2), BindingFlags.Public | BindingFlags.Instance);
                var text = line.Substring(colon + 1).Trim();
                if (field == null) continue;
                if (field.FieldType == typeof(string))
                    field.SetValue(asset, text);
                else if (field.FieldType.IsEnum)
                    field.SetValue(asset, Enum.ToObject(field.FieldType, int.Parse(text)));
                else if (field.FieldType.IsPrimitive)
                    field.SetValue(asset, Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
            }
            return asset;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This stub gives a fixed value, whereas Unity reports the limit of the graphics device it
        /// runs on.
        /// </summary>
        public static int maxTextureSize => 16384;
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, Android = 11 }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum TextureFormat { RGB24 = 3 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }

        public string fileName { get; set; }
    }

    public class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class HideInInspector : Attribute
    {
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>The player loop runs it as a nested IEnumerator: it waits a frame at a time while keepWaiting.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        readonly Task job;

        /// <summary>Stand-in only: a handle that completes with the task (the engine's come from scheduled jobs).</summary>
        public JobHandle(Task job)
        {
            this.job = job;
        }

        public bool IsCompleted => job == null || job.IsCompleted;

        public void Complete() => job?.Wait();
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public class PointerEventData
    {
    }
}
