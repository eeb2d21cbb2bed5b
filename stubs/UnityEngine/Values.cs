// Stand-in for the Unity engine's value types and static services (UnityEngine.dll), which
// can't be had here: colours, vectors, rectangles, maths, gradients, time, input, screen,
// cursor and log.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }

        /// <summary>
        /// Compares each channel exactly; Unity's == also counts colours within a tiny tolerance as
        /// equal, so here colours that differ only by float rounding are unequal.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object other) { return other is Color && this == (Color)other; }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1; }

        internal static Color Lerp(Color x, Color y, float t) {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color HSVToRGB(float h, float s, float v) {
            float sector = Mathf.Repeat(h, 1f) * 6f;
            int index = (int)Math.Floor(sector) % 6;
            float f = sector - (float)Math.Floor(sector), p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (index) {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        public static void RGBToHSV(Color colour, out float h, out float s, out float v) {
            float max = Math.Max(colour.r, Math.Max(colour.g, colour.b)), min = Math.Min(colour.r, Math.Min(colour.g, colour.b));
            float delta = max - min;
            v = max;
            s = max > 0f ? delta / max : 0f;
            if (delta <= 0f) { h = 0f; return; }
            if (max == colour.r) h = (colour.g - colour.b) / delta;
            else if (max == colour.g) h = 2f + (colour.b - colour.r) / delta;
            else h = 4f + (colour.r - colour.g) / delta;
            h = Mathf.Repeat(h / 6f, 1f);
        }

        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public static implicit operator Color32(Color c) {
            return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        }
        private static byte Byte(float value) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f); }
    }

    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public void Normalize() { float length = magnitude; if (length > 0f) { x /= length; y /= length; } }
        public static Vector2 operator +(Vector2 p, Vector2 q) { return new Vector2(p.x + q.x, p.y + q.y); }
        public static Vector2 operator -(Vector2 p, Vector2 q) { return new Vector2(p.x - q.x, p.y - q.y); }
        public static Vector2 operator *(Vector2 p, float d) { return new Vector2(p.x * d, p.y * d); }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static float Distance(Vector3 p, Vector3 q) { Vector3 d = p - q; return Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public static Vector3 operator +(Vector3 p, Vector3 q) { return new Vector3(p.x + q.x, p.y + q.y, p.z + q.z); }
        public static Vector3 operator -(Vector3 p, Vector3 q) { return new Vector3(p.x - q.x, p.y - q.y, p.z - q.z); }
        public static Vector3 operator *(Vector3 p, float d) { return new Vector3(p.x * d, p.y * d, p.z * d); }
    }

    /// <summary>
    /// Only the identity rotation exists here.
    /// </summary>
    public struct Quaternion {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    /// <summary>
    /// Translation and scale; the rotation of TRS is always the identity here.
    /// </summary>
    public struct Matrix4x4 {
        private Vector3 translation, scale;
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 size) { return new Matrix4x4 { translation = position, scale = size }; }
        internal static Matrix4x4 identity { get { return TRS(Vector3.zero, Quaternion.identity, Vector3.one); } }
        /// <summary>
        /// Takes and returns a 2D point and applies only scale, then translation; Unity's
        /// MultiplyPoint takes a Vector3 and applies the whole matrix.
        /// </summary>
        internal Vector2 MultiplyPoint(Vector2 p) { return new Vector2(p.x * scale.x + translation.x, p.y * scale.y + translation.y); }
        internal Vector2 InversePoint(Vector2 p) { return new Vector2((p.x - translation.x) / scale.x, (p.y - translation.y) / scale.y); }
        internal Vector2 Scale(Vector2 size) { return new Vector2(size.x * scale.x, size.y * scale.y); }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
        public bool Contains(Vector2 point) { return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height; }
        public override string ToString() { return string.Format("(x:{0:F0}, y:{1:F0}, width:{2:F0}, height:{3:F0})", x, y, width, height); }
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Repeat(float t, float length) { return Math.Min(Math.Max(t - (float)Math.Floor(t / length) * length, 0f), length); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient {
        private GradientColorKey[] colours = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])colours.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])alphas.Clone(); } }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) {
            colours = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colours, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(alphas, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time) {
            Color colour = Sample(colours, k => k.time, k => k.color, time);
            colour.a = Sample(alphas, k => k.time, k => new Color(k.alpha, k.alpha, k.alpha, k.alpha), time).a;
            return colour;
        }

        private Color Sample<T>(T[] keys, Func<T, float> timeOf, Func<T, Color> colourOf, float time) {
            if (keys.Length == 0) return Color.white;
            for (int i = 0; i < keys.Length; i++) {
                if (time > timeOf(keys[i])) continue;
                if (i == 0 || mode == GradientMode.Fixed) return colourOf(keys[i]);
                float start = timeOf(keys[i - 1]), span = timeOf(keys[i]) - start;
                return Color.Lerp(colourOf(keys[i - 1]), colourOf(keys[i]), span > 0f ? (time - start) / span : 1f);
            }
            return colourOf(keys[keys.Length - 1]);
        }
    }

    public static class Time {
        /// <summary>
        /// These change only when the host sets them; in Unity the engine updates them each frame
        /// and scripts cannot set them.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }

        /// <summary>
        /// The host's side (not in the real engine): the keys held in the coming frame; a key
        /// reads as down in the first frame it is held.
        /// </summary>
        public static void Hold(IEnumerable<KeyCode> keys) {
            var now = new HashSet<KeyCode>(keys);
            down.Clear();
            foreach (KeyCode key in now) if (!held.Contains(key)) down.Add(key);
            held.Clear();
            held.UnionWith(now);
        }
    }

    public enum KeyCode {
        None, Backspace, Tab, Return, Escape, Space, Delete, Minus, Equals, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Screen {
        /// <summary>
        /// The size stays at 1920×1080 unless the host sets it; in Unity width and height are
        /// read-only and give the real window's size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug {
        /// <summary>
        /// Messages go to the console with a prefix instead of to Unity's log.
        /// </summary>
        public static void LogWarning(object message) { System.Console.WriteLine("[Warning: Unity] " + message); }
        internal static void LogException(Exception exception) { System.Console.WriteLine("[Error  : Unity] " + exception); }
    }
}
