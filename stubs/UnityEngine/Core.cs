// Stand-in for the Unity engine's small types: time, application, logging, math, GUI, JSON and scene loading.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float time => Host.time;
        public static float unscaledDeltaTime => Host.unscaledDeltaTime;
    }

    public static class Application
    {
        public static string dataPath => Path.Combine(Host.WorkingDirectory, Host.ProductName + "_Data");
        /// <summary>
        /// In this stub the folder is PersistentData inside the working directory, unlike Unity,
        /// whose persistentDataPath is a per-user folder.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Host.WorkingDirectory, "PersistentData");
        public static bool isEditor => false;
        /// <summary>
        /// This stub only sets a flag for Host, while Unity's Quit closes the player.
        /// </summary>
        public static void Quit() { Host.quitRequested = true; }
    }

    public static class Debug
    {
        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }

        private static void Write(string level, object message)
        {
            string line = level + message;
            lock (Host.Logs) Host.Logs.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Font : Object { }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// This stub ignores rect and pivot, unlike Unity, which cuts the sprite from the given
        /// rect around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public class Canvas : Behaviour { }

    public static class Resources
    {
        /// <summary>
        /// This stub returns a new empty object named by the path, unlike Unity, which loads the
        /// built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() { return new T { name = path }; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280x720 in this stub, unlike Unity, which reports the real screen or window
        /// size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public class GUIStyle { }
    public class GUISkin { public GUIStyle box = new GUIStyle(); }

    /// <summary>Immediate-mode GUI: the labels drawn in the last OnGUI are kept for the screen.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// This stub only records the text and draws nothing, unlike Unity's GUI.Box.
        /// </summary>
        public static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) Host.guiLabels.Add(text); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Label(string text) { Host.guiLabels.Add(text); }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) { return new Rect(0, 0, width, height); }
    }

    /// <summary>JSON of public fields only, as the engine's serializer does; malformed JSON throws ArgumentException.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        /// <summary>
        /// Only public fields are kept here, while Unity's JsonUtility also reads and writes
        /// private fields marked [SerializeField].
        /// </summary>
        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            foreach (JsonPropertyInfo p in info.Properties.Where(p => !(p.AttributeProvider is FieldInfo)).ToList())
                info.Properties.Remove(p);
            foreach (JsonPropertyInfo p in info.Properties.Where(p => p.PropertyType == typeof(string)))
            {
                Func<object, object> get = p.Get;
                p.Get = o => get(o) ?? "";
            }
        }

        public static string ToJson(object obj) { return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options); }

        public static T FromJson<T>(string json)
        {
            try { return JsonSerializer.Deserialize<T>(json, options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Takes effect at the end of the frame.</summary>
        public static void LoadScene(string sceneName) { Host.RequestScene(sceneName); }
    }
}
