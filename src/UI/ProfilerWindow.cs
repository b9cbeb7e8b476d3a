/*
 * One tool window: its title, its draw function, whether the tool wants it shown, and its rect,
 * which starts from the saved position and size and is written back to them when it moves.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimProfiler.UI
{
    internal sealed class ProfilerWindow
    {
        private readonly GUI.WindowFunction _draw;
        private readonly ConfigEntry<Vector2> _position;
        private readonly ConfigEntry<Vector2> _size;

        /// <summary>
        /// A saved size of zero means nothing was saved, and defaultRect is used instead. Either
        /// way the rect is never smaller than minimumSize.
        /// </summary>
        internal ProfilerWindow(string id, string title, Rect defaultRect, Vector2 minimumSize, bool draggable, bool visible,
            GUI.WindowFunction draw, ConfigEntry<Vector2> position, ConfigEntry<Vector2> size)
        {
            Id = id;
            Title = title;
            MinimumSize = minimumSize;
            Draggable = draggable;
            RequestedVisible = visible;
            _draw = draw;
            _position = position;
            _size = size;
            bool saved = size.Value.x > 0f && size.Value.y > 0f;
            Rect = Clamp(saved ? new Rect(position.Value, size.Value) : defaultRect);
        }

        internal string Id { get; }
        internal string Title { get; }
        internal Vector2 MinimumSize { get; }
        internal bool Draggable { get; }
        internal bool RequestedVisible { get; set; }
        internal Rect Rect { get; private set; }
        internal int WindowId { get; set; }

        internal void Draw(int id)
        {
            _draw(id);
            if (Draggable)
                GUI.DragWindow();
        }

        /// <summary>
        /// Keeps a rect that GUI.Window returned changed, and saves its position and size.
        /// </summary>
        internal void Moved(Rect rect)
        {
            Rect = Clamp(rect);
            _position.Value = Rect.position;
            _size.Value = Rect.size;
        }

        private Rect Clamp(Rect rect)
        {
            rect.width = Mathf.Max(rect.width, MinimumSize.x);
            rect.height = Mathf.Max(rect.height, MinimumSize.y);
            return rect;
        }
    }
}
