// Stand-in for Unity (UnityEngine): the application, logging, JSON, the screen, IMGUI and the maths
// types, with only the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    /// <summary>
    /// Unity's version and productName are read-only, taken from the build's player settings. Here
    /// both are settable and start at fixed values.
    /// </summary>
    public static class Application
    {
        private static string dataPath;

        /// <summary>
        /// Player settings, set by the host before the player boots.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Player";

        /// <summary>
        /// Unlike Unity, an editor is never reported, and any system that is neither Windows nor
        /// macOS counts as Linux.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// A folder per product under the user's config folder, made on first use; a test may point
        /// it elsewhere.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity puts the company name in this path as well and gives no setter. This stub
                // leaves the company out, and once built, the path ignores any later change of
                // productName.
                dataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "unity3d", productName);
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            set => dataPath = value;
        }
    }

    /// <summary>
    /// Writes to standard error, as a player writes its log.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>
    /// Reads and writes public and [SerializeField] fields, properties left out, through
    /// System.Text.Json.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { serializedFieldsOnly } }
        };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);

        private static void serializedFieldsOnly(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != JsonTypeInfoKind.Object) return;
            typeInfo.Properties.Clear();
            foreach (var field in Serialized.fields(typeInfo.Type))
            {
                var property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                typeInfo.Properties.Add(property);
            }
        }
    }

    public class AsyncOperation
    {
        private volatile bool done;

        public bool isDone
        {
            get => done;
            internal set => done = value;
        }
    }

    public class Texture : Object
    {
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1200;
        public static int height { get; private set; } = 800;

        /// <summary>
        /// The fullscreen flag is ignored here.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    /// <summary>
    /// Records each label where it lands on the screen, for the console screen to show.
    /// </summary>
    public static class GUI
    {
        internal static readonly List<(Rect position, string text)> drawn = new List<(Rect, string)>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text)
        {
            var min = matrix.MultiplyPoint3x4(new Vector3(position.x, position.y, 0));
            var max = matrix.MultiplyPoint3x4(new Vector3(position.x + position.width, position.y + position.height, 0));
            drawn.Add((new Rect(min.x, min.y, max.x - min.x, max.y - min.y), text));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4
            {
                m00 = (1 - 2 * (q.y * q.y + q.z * q.z)) * s.x, m01 = 2 * (q.x * q.y - q.z * q.w) * s.y, m02 = 2 * (q.x * q.z + q.y * q.w) * s.z, m03 = pos.x,
                m10 = 2 * (q.x * q.y + q.z * q.w) * s.x, m11 = (1 - 2 * (q.x * q.x + q.z * q.z)) * s.y, m12 = 2 * (q.y * q.z - q.x * q.w) * s.z, m13 = pos.y,
                m20 = 2 * (q.x * q.z - q.y * q.w) * s.x, m21 = 2 * (q.y * q.z + q.x * q.w) * s.y, m22 = (1 - 2 * (q.x * q.x + q.y * q.y)) * s.z, m23 = pos.z
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>
    /// Stand-in for Unity's profiler: the project imports its namespace and calls none of it.
    /// </summary>
    public static class Profiler
    {
    }
}
