// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIUtility, GUILayoutUtility): nothing is
// drawn; every control drawn in the Repaint pass is recorded, and scripted clicks/typing act on the n-th control.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Runs the OnGUI passes of a frame and keeps the recorded controls.</summary>
    internal static class GUIHost
    {
        internal static List<RecordedControl> Recorded = new List<RecordedControl>();
        private static readonly List<(int index, string action, object arg)> Pending = new List<(int, string, object)>();
        private static List<RecordedControl> _recording;
        private static (int index, string action, object arg)? _action;
        private static int _counter;
        internal static string nextName;
        internal static string focusName;
        internal static int focusIndex = -1;

        internal static void Queue(RecordedControl c, string action, object arg)
        {
            if (c != null) Pending.Add((c.Index, action, arg));
        }

        /// <summary>Layout + event for each input event and scripted action, then Layout + Repaint.</summary>
        internal static void RunPasses(List<MonoBehaviour> guis)
        {
            foreach (Event e in Input.FrameEvents)
            {
                Pass(guis, new Event(EventType.Layout));
                Pass(guis, e);
            }
            foreach (var a in Pending.ToList())
            {
                Pass(guis, new Event(EventType.Layout));
                _action = a;
                Pass(guis, a.action == "type" ? new Event(EventType.KeyDown) : new Event(EventType.MouseUp) { screenPosition = new Vector2(-1000, -1000), mousePosition = new Vector2(-1000, -1000) });
                if (_action != null) Console.WriteLine("[engine] control #" + a.index + " is gone, disabled or of another kind; the " + a.action + " did nothing");
                _action = null;
            }
            Pending.Clear();
            Pass(guis, new Event(EventType.Layout));
            _recording = new List<RecordedControl>();
            Pass(guis, new Event(EventType.Repaint));
            Recorded = _recording;
            _recording = null;
        }

        private static void Pass(List<MonoBehaviour> guis, Event e)
        {
            Event.current = e;
            _counter = 0;
            foreach (MonoBehaviour mb in guis)
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                GUI.enabled = true;
                GUI.color = Color.white;
                GUI.matrix = Matrix4x4.identity;
                nextName = null;
                EngineHost.SendOnGUI(mb);
            }
        }

        /// <summary>Counts a control; records it in the Repaint pass; returns the scripted action aimed at it, if any.</summary>
        internal static (string action, object arg)? Control(string kind, string text, string tooltip, string value)
        {
            int index = _counter++;
            string name = nextName;
            nextName = null;
            if (name != null && name == focusName) focusIndex = index;
            _recording?.Add(new RecordedControl { Index = index, Kind = kind, Text = text ?? "", Tooltip = tooltip ?? "", Name = name ?? "", Value = value, Enabled = GUI.enabled });
            if (_action is var (i, a, arg) && i == index && GUI.enabled && Accepts(kind, a))
            {
                _action = null;
                Event.current.Use();
                if (a == "type") { focusIndex = index; focusName = name; }
                return (a, arg);
            }
            return null;
        }

        private static bool Accepts(string kind, string action) =>
            action == "click" ? kind == "button"
            : action == "type" ? kind == "textfield" || kind == "textarea"
            : action == "pick" ? kind == "toolbar" || kind == "selectiongrid"
            : kind == "slider";

    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    /// <summary>Looks of a control. Sizes are estimated from the text so layout maths gets sensible numbers.</summary>
    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            focused = other.focused.Copy(); onNormal = other.onNormal.Copy();
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
        }
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        private float Size => fontSize > 0 ? fontSize : 13;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * Size * 0.55f + padding.horizontal, lines.Length * Size * 1.2f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string l in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * Size * 0.55f / inner)) : 1;
            return lines * Size * 1.2f + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), normal = { textColor = Color.white } };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), normal = { textColor = Color.white } };
    }

    /// <summary>Fixed-position drawing. Each control returns what the scripted input of this pass gives it.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        /// <summary>The tooltip of the control under the mouse; the mouse is never over a control here.</summary>
        public static string tooltip { get; set; } = "";

        private static Matrix4x4 _matrix = Matrix4x4.identity;
        /// <summary>Only a scale; the event's mouse position follows it.</summary>
        public static Matrix4x4 matrix
        {
            get => _matrix;
            set
            {
                _matrix = value;
                Event e = Event.current;
                if (e != null && value.scale.x != 0 && value.scale.y != 0)
                    e.mousePosition = new Vector2(e.screenPosition.x / value.scale.x, e.screenPosition.y / value.scale.y);
            }
        }

        public static void SetNextControlName(string name) => GUIHost.nextName = name;
        public static string GetNameOfFocusedControl() => GUIHost.focusName ?? "";
        public static void FocusControl(string name)
        {
            GUIHost.focusName = string.IsNullOrEmpty(name) ? null : name;
            GUIHost.focusIndex = -1;
        }

        /// <summary>Recorded only when it shows a text or a tooltip.</summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content?.text) || !string.IsNullOrEmpty(content?.tooltip))
                GUIHost.Control("box", content.text, content.tooltip, null);
        }

        /// <summary>
        /// This is empty here, while Unity draws the texture scaled into position.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        internal static void DoLabel(GUIContent content) => GUIHost.Control("label", content?.text, content?.tooltip, null);

        /// <summary>
        /// A button returns true only when a scripted click names its index. In Unity a button
        /// fires on a MouseUp inside its rect, which the off-screen mouse here never reaches.
        /// </summary>
        internal static bool DoButton(GUIContent content) => GUIHost.Control("button", content?.text, content?.tooltip, null)?.action == "click";

        internal static string DoText(string kind, string text)
        {
            var a = GUIHost.Control(kind, text, null, text ?? "");
            // Typed text replaces the whole value, and a null becomes empty; in Unity, keystrokes
            // edit the text at the cursor.
            return a?.action == "type" ? (string)a.Value.arg ?? "" : text ?? "";
        }

        /// <summary>Text: the options joined by " | "; value: the selected option. A pick matches an option's text, then a part of it, then an index.</summary>
        internal static int DoChoice(string kind, int selected, string[] texts)
        {
            string value = selected >= 0 && selected < texts.Length ? texts[selected] : "";
            var a = GUIHost.Control(kind, string.Join(" | ", texts), null, value);
            if (a?.action != "pick") return selected;
            string opt = Convert.ToString(a.Value.arg, CultureInfo.InvariantCulture);
            int i = Array.IndexOf(texts, opt);
            if (i < 0) i = Array.FindIndex(texts, t => t.IndexOf(opt, StringComparison.OrdinalIgnoreCase) >= 0);
            if (i < 0 && int.TryParse(opt, out int n) && n >= 0 && n < texts.Length) i = n;
            return i < 0 ? selected : i;
        }

        internal static float DoSlider(float value, float left, float right)
        {
            var a = GUIHost.Control("slider", "", null, value.ToString(CultureInfo.InvariantCulture));
            if (a?.action != "slide") return value;
            return Mathf.Clamp(Convert.ToSingle(a.Value.arg, CultureInfo.InvariantCulture), Math.Min(left, right), Math.Max(left, right));
        }
    }

    /// <summary>Auto-laid-out controls; they share GUI's recording, and the layout groups only nest.</summary>
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1 : 0);

        /// <summary>
        /// Every GUILayout control in this stub ignores its style and layout options, while Unity
        /// sizes and draws the control with them.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoLabel(new GUIContent(text));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoLabel(content);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(new GUIContent(text));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(new GUIContent(text));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(content);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoText("textfield", text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoText("textarea", text);

        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => GUI.DoChoice("toolbar", selected, texts);
        /// <summary>
        /// xCount is ignored here, while Unity uses it as the number of columns.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => GUI.DoChoice("selectiongrid", selected, texts);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.DoSlider(value, leftValue, rightValue);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The group, space and area calls do nothing here, so unbalanced Begin and End calls pass
        /// silently, while Unity reports a layout error for them.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>
        /// This always returns the given position, while in Unity the user's scrolling changes it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        /// <summary>Index + 1 of the focused text control, or 0.</summary>
        public static int keyboardControl => GUIHost.focusIndex + 1;
        /// <summary>The clipboard; kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Nothing is laid out; rects are nominal.</summary>
    public static class GUILayoutUtility
    {
        /// <summary>
        /// This is always (0, 0, 1, 1), while Unity returns the last control's laid-out rect in the
        /// Repaint pass.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0, 0, 1, 1);
        /// <summary>
        /// This gives a rect at the origin with exactly the requested size, while Unity reserves
        /// space in the current layout group and may stretch it.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
