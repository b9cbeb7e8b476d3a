/*
 * Stand-in for Unity's immediate-mode GUI (IMGUI): GUIContent, GUIStyle, GUISkin, GUI, GUILayout
 * and GUILayoutUtility with the members and overloads that the plugin calls. Nothing is rendered:
 * each control is handed to EngineDriver, which records it as a line of screen text and answers
 * the clicks and typing that were queued for this pass. There is no real layout: GetRect returns
 * the size that was asked for at the origin, and scroll views never scroll.
 */
using System;

namespace UnityEngine
{
    public enum TextClipping
    {
        Clip
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;

        public GUIContent(string text, string tooltip = "")
        {
            this.text = text;
            this.tooltip = tooltip;
        }
    }

    public class GUIStyleState
    {
        /// <summary>
        /// New style states start with white text here; in Unity a GUIStyle made with the empty
        /// constructor has black text.
        /// </summary>
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public bool wordWrap;
        public TextClipping clipping;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public RectOffset margin = new RectOffset(4, 4, 2, 2);
        public RectOffset padding = new RectOffset(2, 2, 1, 1);

        /// <summary>
        /// A plain number, as a skin's font would give it.
        /// </summary>
        public float lineHeight = 16f;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor;
            focused.textColor = other.focused.textColor;
            onNormal.textColor = other.onNormal.textColor;
            onHover.textColor = other.onHover.textColor;
            onActive.textColor = other.onActive.textColor;
            onFocused.textColor = other.onFocused.textColor;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            lineHeight = other.lineHeight;
        }

        /// <summary>
        /// Makes a new style on every read; Unity hands back one shared instance, so changes made
        /// to it there would stick.
        /// </summary>
        public static GUIStyle none => new GUIStyle { padding = new RectOffset(0, 0, 0, 0) };

        /// <summary>
        /// Seven pixels a character (eight in bold) plus the padding, one line high.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int length = content?.text?.Length ?? 0;
            return new Vector2(length * (fontStyle == FontStyle.Bold ? 8f : 7f) + padding.left + padding.right,
                lineHeight + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// Readable at any time here and never replaced; in Unity, reading the skin outside OnGUI
        /// throws.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            EngineDriver.WindowStarted(id, text);
            func(id);
            EngineDriver.WindowEnded();
            // The rect comes back unchanged, so the caller never sees a move or resize; Unity
            // returns the rect after the user drags or resizes the window.
            return clientRect;
        }

        public static void BringWindowToFront(int windowID) => EngineDriver.BringWindowToFront(windowID);

        /// <summary>
        /// Does nothing, where Unity lets the user drag the window by the area given.
        /// </summary>
        public static void DragWindow()
        {
        }

        public static void BeginGroup(Rect position) => EngineDriver.EndLine();
        public static void EndGroup() => EngineDriver.EndLine();
        public static void Label(Rect position, GUIContent content, GUIStyle style) => EngineDriver.Label(position, content?.text);
        public static void Box(Rect position, string text) => EngineDriver.Label(position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return EngineDriver.Control(position, "[" + content.text + "]", content.text, content.tooltip);
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            return EngineDriver.Control(position, ToggleText(value, content), content.text, content.tooltip) != value;
        }

        internal static string ToggleText(bool value, GUIContent content)
        {
            return (value ? "[x]" : "[ ]") + (string.IsNullOrEmpty(content.text) ? string.Empty : " " + content.text);
        }

        public static void SetNextControlName(string name) => EngineDriver.NextControlName = name;
        public static string GetNameOfFocusedControl() => EngineDriver.FocusedControl ?? string.Empty;
        public static void FocusControl(string name) => EngineDriver.FocusedControl = name;
    }

    public static class GUILayout
    {
        /// <summary>
        /// These options hold no size, and every layout method here ignores them; Unity sizes the
        /// control from them.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void BeginHorizontal(params GUILayoutOption[] options) => EngineDriver.BeginHorizontal();
        public static void EndHorizontal() => EngineDriver.EndHorizontal();

        public static void BeginVertical(params GUILayoutOption[] options) => EngineDriver.EndLine();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => EngineDriver.EndLine();
        public static void EndVertical() => EngineDriver.EndLine();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            EngineDriver.EndLine();
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return BeginScrollView(scrollPosition, options);
        }

        public static void EndScrollView() => EngineDriver.EndLine();

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => EngineDriver.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => EngineDriver.Label(text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => EngineDriver.Label(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => EngineDriver.Label(text);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return EngineDriver.Control(null, "[" + content.text + "]", content.text, content.tooltip);
        }

        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return EngineDriver.Control(null, GUI.ToggleText(value, content), content.text, content.tooltip) != value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => EngineDriver.TextField(text);

        /// <summary>
        /// Each entry answers a click by its text; the selected one is drawn between asterisks.
        /// </summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                string text = i == selected ? "*" + texts[i] + "*" : texts[i];
                if (EngineDriver.Control(null, text, texts[i], null))
                    result = i;
            }
            return result;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            EngineDriver.EndLine();
            return new Rect(0f, 0f, width, height);
        }
    }
}
