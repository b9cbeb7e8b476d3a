/*
 * The profiler's colours and the two accent styles. IMGUI styles can only be made inside OnGUI,
 * so the styles are made from GUI.skin on first use.
 */
using UnityEngine;

namespace ValheimProfiler.UI
{
    internal sealed class ThemeManager
    {
        private GUIStyle _accentButtonStyle;
        private GUIStyle _accentLabelStyle;

        internal Color TextColor { get; } = new Color(0.88f, 0.88f, 0.88f);
        internal Color HeaderTextColor { get; } = Color.white;
        internal Color AccentColor { get; } = new Color(1f, 0.72f, 0.25f);

        internal GUIStyle AccentButtonStyle => _accentButtonStyle ??= CreateAccentStyle(GUI.skin.button);
        internal GUIStyle AccentLabelStyle => _accentLabelStyle ??= CreateAccentStyle(GUI.skin.label);

        private GUIStyle CreateAccentStyle(GUIStyle source)
        {
            GUIStyle style = new GUIStyle(source);
            style.normal.textColor = AccentColor;
            style.hover.textColor = AccentColor;
            return style;
        }
    }
}
