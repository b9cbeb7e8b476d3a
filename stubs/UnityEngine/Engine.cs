/*
 * Stand-in for the Unity engine, not the engine itself: plain value types (Vector2, Rect, Color,
 * RectOffset), Mathf, the frame clock (Time), keyboard input (Input, KeyCode) and MonoBehaviour,
 * with only the members that the plugin, the example host and the tests call. EngineDriver runs
 * the frames that the game would run.
 */
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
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

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Ceil(float value) => (float)Math.Ceiling(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Frames run by EngineDriver.RunFrame so far.
        /// </summary>
        public static int frameCount { get; internal set; }

        /// <summary>
        /// Real seconds since the engine stand-in was first used.
        /// </summary>
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public enum KeyCode
    {
        None,
        Escape,
        Space,
        Insert,
        Delete,
        Home,
        End,
        PageUp,
        PageDown,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public static class Input
    {
        /// <summary>
        /// True during the frame for which EngineDriver.PressKey queued the key.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => EngineDriver.IsKeyDown(key);
    }

    /// <summary>
    /// Base of every behaviour. EngineDriver calls its Awake, Update, OnGUI and OnDestroy methods
    /// by name, as the engine does.
    /// </summary>
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
    }
}
