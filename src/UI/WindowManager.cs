/*
 * Keeps the registered tool windows, draws the ones their tools want shown and raises one above
 * the others through the engine's focus order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimProfiler.UI
{
    internal sealed class WindowManager
    {
        private const int FirstWindowId = 0x56500100;

        private readonly List<ProfilerWindow> _windows = new List<ProfilerWindow>();

        internal ProfilerWindow Register(ProfilerWindow window)
        {
            window.WindowId = FirstWindowId + _windows.Count;
            _windows.Add(window);
            return window;
        }

        /// <summary>
        /// Raises the window in the GUI pass that asks for it; its callers run inside OnGUI.
        /// </summary>
        internal void BringToFront(ProfilerWindow window)
        {
            GUI.BringWindowToFront(window.WindowId);
        }

        /// <summary>
        /// The hint is the preferred height; the width is a third more than the hint. Neither is
        /// smaller than the minimum.
        /// </summary>
        internal Vector2 GetDefaultToolWindowSize(float hint, Vector2 minimumSize)
        {
            return new Vector2(Mathf.Max(minimumSize.x, hint * 4f / 3f), Mathf.Max(minimumSize.y, hint));
        }

        internal void Draw()
        {
            foreach (ProfilerWindow window in _windows.ToArray())
            {
                if (!window.RequestedVisible)
                    continue;
                Rect before = window.Rect;
                Rect after = GUI.Window(window.WindowId, before, window.Draw, window.Title);
                if (after.x != before.x || after.y != before.y || after.width != before.width || after.height != before.height)
                    window.Moved(after);
            }
        }
    }
}
