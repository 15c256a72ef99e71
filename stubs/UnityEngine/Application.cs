// Stand-in for the Unity engine: application, screen, time, logging and JSON, written from the
// game's call sites. What a device would tell comes from environment variables (see Settings).
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android,
        WebGLPlayer
    }

    public static class Application
    {
        public static RuntimePlatform platform =>
            Enum.TryParse(Settings.Get("OBDALIA_PLATFORM", "LinuxPlayer"), true, out RuntimePlatform p) ? p : RuntimePlatform.LinuxPlayer;

        /// <summary>The application's own folder: the running program's, unless a setting names another.</summary>
        public static string dataPath => Settings.Get("OBDALIA_APP_PATH", AppContext.BaseDirectory);

        public static string persistentDataPath => Folder("OBDALIA_DATA_PATH", "data");
        public static string temporaryCachePath => Folder("OBDALIA_CACHE_PATH", "cache");

        static string Folder(string setting, string fallback)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = Settings.Get(setting, Path.Combine(home, ".obdalia", fallback));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>There is no browser here: the address is printed.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL " + url);
        }
    }

    public enum ScreenOrientation
    {
        AutoRotation
    }

    public static class Screen
    {
        public static int width => Settings.GetInt("OBDALIA_SCREEN_WIDTH", 1280);
        public static int height => Settings.GetInt("OBDALIA_SCREEN_HEIGHT", 720);
        public static float dpi => Settings.GetInt("OBDALIA_SCREEN_DPI", 96);

        public static bool autorotateToPortrait { internal get; set; }
        public static bool autorotateToPortraitUpsideDown { internal get; set; }
        public static bool autorotateToLandscapeLeft { internal get; set; }
        public static bool autorotateToLandscapeRight { internal get; set; }
        public static ScreenOrientation orientation { internal get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>Public fields of serializable classes, as JSON, through .NET's own serializer.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Plain = Options(false);
        static readonly JsonSerializerOptions Pretty = Options(true);

        static JsonSerializerOptions Options(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            // Fields only, as the engine serializes them: properties and [NonSerialized] fields stay out.
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo field) || field.IsDefined(typeof(NonSerializedAttribute)))
                        info.Properties.RemoveAt(i);
            });
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver };
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return JsonSerializer.Deserialize<T>(json, Plain);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>
    /// What a device would report (screen, platform, folders, the Android answers), read from
    /// environment variables; a test may set them for its own process through <see cref="Set"/>.
    /// </summary>
    public static class Settings
    {
        public static string Get(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        public static int GetInt(string name, int fallback)
        {
            return int.TryParse(Get(name, null), out int value) ? value : fallback;
        }

        public static void Set(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene is built on the next frame, as the engine does.</summary>
        public static void LoadScene(string sceneName)
        {
            Engine.RequestScene(sceneName);
        }
    }
}
