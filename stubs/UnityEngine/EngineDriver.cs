/*
 * Stand-in for the engine's player loop, its renderer and its input devices. The example host and
 * the tests add behaviours and run frames here: each frame raises Time.frameCount, calls Update on
 * every behaviour, then runs one OnGUI pass. The GUI stand-in hands every control of that pass to
 * this class, which records it as screen text and answers the one click and the one typing queued
 * for the pass, and writes to standard error a click or typing that matched nothing, as it does
 * an exception of a pass. Between BeginHorizontal and EndHorizontal, controls share a line joined
 * by " | "; controls at absolute rects share a line while their rects stay on the same row.
 * Windows are drawn in call order, except that raised windows come last, the last raised on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class EngineDriver
    {
        private sealed class QueuedInput
        {
            internal string Name;
            internal int Index;
            internal string Text;
        }

        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly Queue<KeyCode> _queuedKeys = new Queue<KeyCode>();
        private static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        private static readonly Queue<QueuedInput> _queuedClicks = new Queue<QueuedInput>();
        private static readonly Queue<QueuedInput> _queuedTyping = new Queue<QueuedInput>();
        private static readonly List<string> _lines = new List<string>();
        private static readonly List<int?> _lineWindows = new List<int?>();
        private static readonly List<int> _raisedWindows = new List<int>();
        private static readonly Dictionary<string, int> _controlCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly StringBuilder _line = new StringBuilder();
        private static QueuedInput _click;
        private static QueuedInput _typing;
        private static string _lastLabel;
        private static int? _window;
        private static int _horizontalDepth;
        private static bool _absoluteLine;
        private static float _lineTop;
        private static float _lineBottom;

        /// <summary>
        /// The screen text of the last OnGUI pass.
        /// </summary>
        public static string ScreenText { get; private set; } = string.Empty;

        internal static string NextControlName;
        internal static string FocusedControl;

        /// <summary>
        /// Adds a behaviour to the running scene and calls its Awake.
        /// </summary>
        public static void AddBehaviour(MonoBehaviour behaviour)
        {
            _behaviours.Add(behaviour);
            Invoke(behaviour, "Awake");
        }

        public static void PressKey(KeyCode key) => _queuedKeys.Enqueue(key);

        /// <summary>
        /// Clicks the control named by its text (or, without text, by its tooltip's last line) in
        /// the next OnGUI pass; "TEXT#N" names the N-th such control of the pass.
        /// </summary>
        public static void Click(string name)
        {
            int index = 1;
            int mark = name.LastIndexOf('#');
            if (mark > 0 && int.TryParse(name.Substring(mark + 1), out int parsed))
            {
                index = parsed;
                name = name.Substring(0, mark);
            }
            _queuedClicks.Enqueue(new QueuedInput { Name = name, Index = index });
        }

        /// <summary>
        /// Types text into the field drawn right after the label, in the next OnGUI pass.
        /// </summary>
        public static void Type(string label, string text) => _queuedTyping.Enqueue(new QueuedInput { Name = label, Text = text });

        public static void RunFrame()
        {
            Time.frameCount++;
            _keysDown.Clear();
            while (_queuedKeys.Count > 0)
                _keysDown.Add(_queuedKeys.Dequeue());
            foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                Invoke(behaviour, "Update");

            _lines.Clear();
            _lineWindows.Clear();
            _line.Clear();
            _controlCounts.Clear();
            _horizontalDepth = 0;
            _absoluteLine = false;
            _lastLabel = null;
            _window = null;
            _click = _queuedClicks.Count > 0 ? _queuedClicks.Dequeue() : null;
            _typing = _queuedTyping.Count > 0 ? _queuedTyping.Dequeue() : null;
            foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                Invoke(behaviour, "OnGUI");
            EndLine();
            if (_click != null)
                Console.Error.WriteLine("No control matched the click on " + _click.Name + "#" + _click.Index);
            if (_typing != null)
                Console.Error.WriteLine("No field matched the typing after " + _typing.Name);
            // A stable sort: lines outside windows and windows never raised keep their order.
            ScreenText = string.Join(Environment.NewLine, Enumerable.Range(0, _lines.Count)
                .OrderBy(line => _lineWindows[line].HasValue ? _raisedWindows.IndexOf(_lineWindows[line].Value) : -1)
                .Select(line => _lines[line]));
        }

        /// <summary>
        /// Quits the game: OnDestroy on every behaviour, then an empty scene.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                Invoke(behaviour, "OnDestroy");
            _behaviours.Clear();
            _queuedKeys.Clear();
            _queuedClicks.Clear();
            _queuedTyping.Clear();
            _raisedWindows.Clear();
            FocusedControl = null;
        }

        internal static bool IsKeyDown(KeyCode key) => _keysDown.Contains(key);

        internal static void WindowStarted(int id, string title)
        {
            EndLine();
            _window = id;
            AddLine("=== " + title + " ===");
        }

        internal static void WindowEnded()
        {
            EndLine();
            _window = null;
        }

        internal static void BringWindowToFront(int id)
        {
            _raisedWindows.Remove(id);
            _raisedWindows.Add(id);
        }

        internal static void BeginHorizontal()
        {
            if (_horizontalDepth++ == 0)
                EndLine();
        }

        internal static void EndHorizontal()
        {
            if (--_horizontalDepth <= 0)
            {
                _horizontalDepth = 0;
                EndLine();
            }
        }

        internal static void EndLine()
        {
            if (_line.Length > 0)
                AddLine(_line.ToString());
            _line.Clear();
            _absoluteLine = false;
        }

        internal static void Label(string text) => Label(null, text);

        internal static void Label(Rect? position, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            _lastLabel = text;
            Append(position, text);
        }

        /// <summary>
        /// Records a button, toggle or toolbar entry and returns true when the queued click names
        /// it and it is enabled.
        /// </summary>
        internal static bool Control(Rect? position, string shown, string text, string tooltip)
        {
            string name = string.IsNullOrEmpty(text) ? LastLine(tooltip) : text;
            _controlCounts[name] = _controlCounts.TryGetValue(name, out int count) ? ++count : count = 1;
            Append(position, GUI.enabled ? shown : shown + " (disabled)");
            if (_click == null || !GUI.enabled || _click.Name != name || _click.Index != count)
                return false;
            _click = null;
            FocusedControl = null;
            return true;
        }

        internal static string TextField(string text)
        {
            string name = NextControlName;
            NextControlName = null;
            if (_typing != null && GUI.enabled && _lastLabel != null && _lastLabel == _typing.Name)
            {
                text = _typing.Text;
                _typing = null;
                FocusedControl = name;
            }
            Append(null, "{" + text + "}" + (GUI.enabled ? string.Empty : " (disabled)"));
            return text;
        }

        private static void AddLine(string line)
        {
            _lines.Add(line);
            _lineWindows.Add(_window);
        }

        private static void Append(Rect? position, string text)
        {
            bool sameLine;
            if (position.HasValue)
            {
                Rect rect = position.Value;
                sameLine = _absoluteLine && rect.y < _lineBottom && rect.yMax > _lineTop;
                if (!sameLine)
                {
                    EndLine();
                    _absoluteLine = true;
                    _lineTop = rect.y;
                    _lineBottom = rect.yMax;
                }
            }
            else
            {
                if (_absoluteLine || _horizontalDepth == 0)
                    EndLine();
                sameLine = _horizontalDepth > 0;
            }
            if (sameLine && _line.Length > 0)
                _line.Append(" | ");
            _line.Append(text);
        }

        private static string LastLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            int newline = text.LastIndexOf('\n');
            return newline < 0 ? text : text.Substring(newline + 1);
        }

        private static void Invoke(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException error)
            {
                Console.Error.WriteLine("Exception in " + behaviour.GetType().Name + "." + message + ": " + error.InnerException);
            }
        }
    }
}
