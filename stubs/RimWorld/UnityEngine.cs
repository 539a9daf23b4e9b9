// A stand-in for the game's engine (UnityEngine): the plain value types, maths, input event and
// clock that the mod calls. Drawing is a no-op here.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public static Vector2 zero => new Vector2(0f, 0f);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Abs(int value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>
        /// Halves round away from zero here, so 2.5 gives 3, unlike Unity, which rounds halves to
        /// the even number and gives 2.
        /// </summary>
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.AwayFromZero);
    }

    public class Texture
    {
    }

    /// <summary>
    /// An image loaded from a mod's Textures folder; the stand-in keeps only where it came from.
    /// </summary>
    public class Texture2D : Texture
    {
        public readonly string path;

        public Texture2D(string path)
        {
            this.path = path;
        }
    }

    public class Material
    {
        public Texture mainTexture;
    }

    public enum ScaleMode
    {
        ScaleToFit
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        LowerRight
    }

    public static class GUI
    {
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        Repaint,
        Used
    }

    /// <summary>
    /// The input event being handled; the caller sets Event.current before drawing.
    /// </summary>
    public class Event
    {
        public static Event current;

        public EventType type;
        public int button;
        public Vector2 mousePosition;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clock counts from when this class is first initialized, not from application startup
        /// as in Unity.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }
}
