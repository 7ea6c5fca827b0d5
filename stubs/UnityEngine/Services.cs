// Stand-in for Unity's services (Application, Debug, Time, Input, PlayerPrefs, SystemInfo, Screen,
// SceneManager) on this machine: only the members that src/ and the start call. Not Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2, LinuxPlayer = 13, LinuxEditor = 16, OSXPlayer = 1 }

    public static class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// This is fixed at LinuxPlayer whatever the host is. Unity reports the platform it is
        /// really running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool runInBackground { get; set; }
        public static string companyName = "DefaultCompany";
        public static string productName = "GlassesCompanion";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".config");
                string path = Path.Combine(config, "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static void Quit() => Player.RequestQuit();
        /// <summary>There is no browser: the URL is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine($"OpenURL: {url}");
    }

    public static class Debug
    {
        private static void Write(string prefix, object message)
        {
            lock (typeof(Debug)) Console.WriteLine(prefix + message);
        }
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context object is ignored here. In Unity it lets the console select the object that
        /// logged the message.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("WARNING: ", message);
        public static void LogWarning(object message, Object context) => Write("WARNING: ", message);
        public static void LogError(object message) => Write("ERROR: ", message);
        public static void LogError(object message, Object context) => Write("ERROR: ", message);
        public static void LogException(Exception exception) => Write("EXCEPTION: ", exception);
    }

    public static class Time
    {
        public static float time => Player.frameCount * Player.FrameTime;
        public static float deltaTime => Player.FrameTime;
        public static int frameCount => Player.frameCount;
    }

    public enum KeyCode { None = 0, Space = 32, Escape = 27, Return = 13, A = 97, C = 99, D = 100, R = 114, S = 115, F9 = 290 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Player.keysDown.Contains(key);
    }

    /// <summary>Kept as JSON in the file "prefs" in persistentDataPath, written on every change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");
        private static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (_values == null)
                {
                    try { _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)); }
                    catch (Exception) { }
                    _values ??= new Dictionary<string, JsonElement>();
                }
                return _values;
            }
        }
        private static void Set(string key, object value)
        {
            lock (typeof(PlayerPrefs))
            {
                // Each Set writes the whole file at once. Unity keeps changes in memory and writes
                // them to disk only on Save or when the application quits.
                Values[key] = JsonSerializer.SerializeToElement(value);
                Save();
            }
        }
        public static void SetString(string key, string value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static void DeleteKey(string key) { lock (typeof(PlayerPrefs)) { Values.Remove(key); Save(); } }
        public static void Save()
        {
            lock (typeof(PlayerPrefs)) File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public static class SystemInfo
    {
        private static string CpuInfo(string field) =>
            File.Exists("/proc/cpuinfo")
                ? File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith(field)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? ""
                : "";
        public static string processorType => CpuInfo("model name");
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>MB, from /proc/meminfo.</summary>
        public static int systemMemorySize
        {
            get
            {
                string line = File.Exists("/proc/meminfo") ? File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:")) : null;
                return line == null ? 0 : (int)(long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
            }
        }
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// This is a fixed value in this stub. Unity reports the real graphics device, and "Null
        /// Device" only when it runs without graphics.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        /// <summary>There is no display: the stand-in reports 1920x1080.</summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Player.RequestScene(sceneName);
        public static Scene GetActiveScene() => new Scene { name = Player.activeScene };
    }
}
