// Sustituto del API de Unity (UnityEngine): aplicación, tiempo, registro, JSON y arranque. El reproductor
// (stubs/Player) fija el tiempo y la pantalla y recoge lo que aquí queda anotado.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Unlike Unity's read-only property, this is a plain field that the player can overwrite,
        /// and its default is built from the local application data folder.
        /// </summary>
        public static string persistentDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Puentes");
        public static int targetFrameRate = -1;
        /// <summary>
        /// Always true, since there is no window to lose focus.
        /// </summary>
        public static bool isFocused => true;

        /// <summary>Anota la salida; el reproductor termina el fotograma y sale con ese código.</summary>
        public static void Quit(int exitCode = 0) => Engine.QuitCode = exitCode;

        internal static void Log(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
        internal static void ClearLogHandlers() => logMessageReceived = null;
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Aviso: " + message);
            Application.Log(message?.ToString(), Environment.StackTrace, LogType.Warning);
        }
    }

    public static class Screen
    {
        public static int width = 1600, height = 900;
    }

    public static class Time
    {
        public static float unscaledDeltaTime, unscaledTime, smoothDeltaTime = 1f / 60f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount, antiAliasing;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is discarded; in Unity it decides when the marked method runs.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public class WaitForSecondsRealtime
    {
        public readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame { }

    public static class ScreenCapture
    {
        /// <summary>Sin imagen: escribe en path + ".txt" lo que dibujó el último repintado.</summary>
        public static void CaptureScreenshot(string path) => File.WriteAllLines(path + ".txt", System.Linq.Enumerable.Select(Engine.Screen, s => s.ToString()));
    }

    /// <summary>JsonUtility sobre Newtonsoft.Json: solo campos públicos de instancia, enumerados como números,
    /// campos reemplazados al leer.</summary>
    public static class JsonUtility
    {
        class FieldsOnly : DefaultContractResolver
        {
            protected override System.Collections.Generic.List<System.Reflection.MemberInfo> GetSerializableMembers(Type t)
                => new System.Collections.Generic.List<System.Reflection.MemberInfo>(
                    t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance));
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj, bool prettyPrint = false)
            => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
