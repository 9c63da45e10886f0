// Stand-in for UnityEngine's core types (UnityEngine.CoreModule): plain objects with no engine
// behind them. An Object compares equal to null once destroyed, as in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color magenta => new(1f, 0f, 1f);
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color black => new(0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
            => new(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>Rounds half to even, as Unity does.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static readonly List<Object> Live = new();
        bool destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        internal virtual bool Alive => !destroyed;

        internal static IEnumerable<T> LiveObjects<T>() where T : Object => Live.OfType<T>().Where(o => o.Alive);

        /// <summary>
        /// Unity defers the destruction until after the current frame's update loop, but this stub
        /// marks the object dead and removes it from the registry at once, so it compares equal to
        /// null as soon as this call returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>There are no scene loads to survive here.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || !x.Alive, yNull = y is null || !y.Alive;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, hidden ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override bool Alive => base.Alive && gameObject != null;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera[] allCameras => Object.LiveObjects<Camera>().Where(c => c.enabled).ToArray();
    }

    /// <summary>
    /// The host can set unscaledTime here, whereas Unity's Time.unscaledTime is read-only.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds since the start; the host advances it each frame.</summary>
        public static float unscaledTime { get; set; }
    }
}
