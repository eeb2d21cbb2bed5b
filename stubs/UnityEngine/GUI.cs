// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine.IMGUIModule.dll), which can't
// be had here. Nothing is rendered: each frame's draws are kept in GUI.Drawn for the host, and
// mouse events reach labels, buttons, sliders and the caller's own checks.
using System.Collections.Generic;

namespace UnityEngine {
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Event {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        internal Vector2 screenPosition;
        /// <summary>
        /// In the coordinates of the current group, after the GUI matrix.
        /// </summary>
        public Vector2 mousePosition { get { return GUI.ToLocal(screenPosition); } }
        public void Use() { type = EventType.Used; }
    }

    public static class GUIUtility {
        public static int hotControl { get; set; }
    }

    public sealed class GUIStyleState {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle {
        public GUIStyle() { normal = new GUIStyleState(); }
        public GUIStyle(GUIStyle other) {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyleState normal { get; private set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    /// <summary>
    /// One drawn control as the host reads it: the rectangle is on screen, after the matrix and
    /// the groups.
    /// </summary>
    public sealed class GUIDraw {
        public string Kind, Text;
        public Rect Screen;
        public Color Color;
        public bool Enabled;
    }

    public static class GUI {
        private static readonly Stack<Vector2> groups = new Stack<Vector2>();
        private static Vector2 offset;
        /// <summary>
        /// This frame's draws (not in the real engine).
        /// </summary>
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame() {
            Drawn.Clear();
            groups.Clear();
            offset = new Vector2(0f, 0f);
            matrix = Matrix4x4.identity;
            color = backgroundColor = Color.white;
            enabled = true;
        }

        internal static Vector2 ToLocal(Vector2 screen) { return matrix.InversePoint(screen) - offset; }

        private static void Draw(string kind, Rect position, string text) {
            Vector2 corner = matrix.MultiplyPoint(new Vector2(position.x, position.y) + offset), size = matrix.Scale(new Vector2(position.width, position.height));
            Drawn.Add(new GUIDraw { Kind = kind, Text = text, Screen = new Rect(corner.x, corner.y, size.x, size.y), Color = color, Enabled = enabled });
        }

        private static bool Hit(Rect position, EventType type) {
            Event e = Event.current;
            return enabled && e != null && e.type == type && position.Contains(e.mousePosition);
        }

        public static void Label(Rect position, string text, GUIStyle style) { Draw("label", position, text); }

        /// <summary>
        /// True on the mouse-up of a click inside the button while enabled.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) {
            Draw("button", position, text);
            if (!Hit(position, EventType.MouseUp)) return false;
            Event.current.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { Draw("texture", position, image ? image.name : ""); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image); }

        /// <summary>
        /// Follows a press or a drag inside the slider.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) {
            Draw("slider", position, value.ToString("0.00"));
            if (!Hit(position, EventType.MouseDown) && !Hit(position, EventType.MouseDrag)) return value;
            float fraction = Mathf.Clamp01((Event.current.mousePosition.x - position.x) / position.width);
            Event.current.Use();
            return leftValue + (rightValue - leftValue) * fraction;
        }

        public static void BeginGroup(Rect position) {
            groups.Push(offset);
            offset = offset + new Vector2(position.x, position.y);
        }

        public static void EndGroup() { offset = groups.Pop(); }
    }
}
