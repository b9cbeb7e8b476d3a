/*
 * Shared controls: toggles drawn in the theme's colours (the accent colour while on) and a
 * progress bar with its text on it.
 */
using UnityEngine;

namespace ValheimProfiler.UI
{
    internal static class ProfilerGui
    {
        internal static bool ToggleLayout(ThemeManager theme, bool value, GUIContent content, float width, GUIStyle labelStyle)
        {
            Color previous = GUI.contentColor;
            GUI.contentColor = value ? theme.AccentColor : theme.TextColor;
            try
            {
                return GUILayout.Toggle(value, content, labelStyle, GUILayout.Width(width));
            }
            finally
            {
                GUI.contentColor = previous;
            }
        }

        internal static bool Toggle(ThemeManager theme, Rect rect, bool value, GUIContent content, GUIStyle labelStyle)
        {
            Color previous = GUI.contentColor;
            GUI.contentColor = value ? theme.AccentColor : theme.TextColor;
            try
            {
                return GUI.Toggle(rect, value, content, labelStyle);
            }
            finally
            {
                GUI.contentColor = previous;
            }
        }

        /// <summary>
        /// A box of the given height, filled to progress (0 to 1) in the accent colour.
        /// </summary>
        internal static void ProgressBar(ThemeManager theme, float progress, string text, float height)
        {
            Rect rect = GUILayoutUtility.GetRect(1f, height, GUILayout.ExpandWidth(true), GUILayout.Height(height));
            GUI.Box(rect, string.Empty);
            Color previous = GUI.color;
            GUI.color = theme.AccentColor;
            GUI.Box(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(progress), rect.height), string.Empty);
            GUI.color = previous;
            GUI.Label(rect, new GUIContent(text), theme.AccentLabelStyle);
        }
    }
}
