// Stand-in for the engine: the frame's IMGUI pass and the recorded screen. The loop hands the pass an
// action that runs every OnGUI once; it runs it for Layout, for each mouse and keyboard event that the
// window's devices delivered this frame, and for Repaint. What Repaint draws is the screen: GuiScreen
// (stand-in only) keeps those controls and prints them as text, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    // One recorded control: its kind (Label, Box, Button, Grid, TextField, PasswordField, Texture, Style,
    // Group, ScrollView), its visible rect in IMGUI screen pixels (origin top left) and its text.
    public sealed class GuiControl
    {
        public string Kind { get; internal set; }
        public Rect Rect { get; internal set; }
        public string Text { get; internal set; }
        // False when drawn while GUI.enabled was false (printed "disabled" for controls that take input).
        public bool Enabled { get; internal set; }
        // A text field with the keyboard focus.
        public bool Focused { get; internal set; }
        // The selected cell of a grid (or a style drawn "on").
        public bool On { get; internal set; }
        // The name given by GUI.SetNextControlName, or null.
        public string Name { get; internal set; }

        public Vector2 Center => Rect.center;

        // Kind x y w h [flags] "text"
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Kind).Append(' ').Append(GuiScreen.Number(Rect.x)).Append(' ').Append(GuiScreen.Number(Rect.y))
                .Append(' ').Append(GuiScreen.Number(Rect.width)).Append(' ').Append(GuiScreen.Number(Rect.height));
            if (!Enabled && GuiScreen.TakesInput(Kind)) sb.Append(" disabled");
            if (Focused) sb.Append(" focused");
            if (On) sb.Append(" on");
            if (!string.IsNullOrEmpty(Name)) sb.Append(" name=").Append(Name);
            sb.Append(" \"");
            foreach (var c in Text ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    // Stand-in only: the recorded screen of the last drawn frame.
    public static class GuiScreen
    {
        private static List<GuiControl> s_Controls = new List<GuiControl>();
        private static List<GuiControl> s_Recording;

        // The controls that the last Repaint drew, in drawing order.
        public static IReadOnlyList<GuiControl> Controls => s_Controls;

        // The frame (Time.frameCount) of the last Repaint, or -1 before any.
        public static int Frame { get; private set; } = -1;

        // The screen as text, one control a line; with kinds given, only controls of those kinds.
        public static string Print(params string[] kinds)
        {
            var sb = new StringBuilder();
            foreach (var control in s_Controls)
            {
                if (kinds != null && kinds.Length > 0 && Array.IndexOf(kinds, control.Kind) < 0) continue;
                sb.Append(control).Append('\n');
            }
            return sb.ToString();
        }

        // The first control of that kind (any kind when null) whose text contains the given text.
        public static GuiControl Find(string kind, string text)
        {
            foreach (var control in s_Controls)
                if ((kind == null || control.Kind == kind) && (control.Text ?? "").Contains(text ?? "", StringComparison.Ordinal))
                    return control;
            return null;
        }

        // One frame's GUI pass over drawAll (the loop's GuiPass hook): Layout, the frame's input events, Repaint.
        public static void Pass(Action drawAll)
        {
            var events = new List<Event> { new Event(EventType.Layout, GuiInput.MousePosition) };
            events.AddRange(GuiInput.Take());
            events.Add(new Event(EventType.Repaint, GuiInput.MousePosition));
            try
            {
                foreach (var e in events)
                {
                    var type = e.type;
                    GuiState.Begin();
                    Event.current = e;
                    if (type == EventType.Repaint) s_Recording = new List<GuiControl>();
                    try
                    {
                        drawAll();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                    if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
                    if (type == EventType.MouseDown && !GuiState.FocusTaken) GUIUtility.keyboardControl = 0;
                    if (type == EventType.Repaint)
                    {
                        s_Controls = s_Recording;
                        s_Recording = null;
                        Frame = Time.frameCount;
                    }
                }
            }
            finally
            {
                s_Recording = null;
                Event.current = null;
                GuiState.Begin();
            }
        }

        internal static bool TakesInput(string kind) => kind == "Button" || kind == "Grid" || kind == "TextField" || kind == "PasswordField";

        internal static string Number(float value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

        // Records a control drawn at a rect in the current GUI coordinates; invisible ones are left out.
        internal static void Record(string kind, Rect local, string text, bool on = false, bool focused = false, string name = null)
        {
            if (s_Recording == null) return;
            var visible = GuiState.Visible(GuiState.ToScreenRect(local));
            if (visible.width <= 0f || visible.height <= 0f) return;
            s_Recording.Add(new GuiControl { Kind = kind, Rect = visible, Text = text ?? "", Enabled = GUI.enabled, On = on, Focused = focused, Name = name });
        }

        internal static void ResetAll()
        {
            s_Controls = new List<GuiControl>();
            s_Recording = null;
            Frame = -1;
        }

        [ModuleInitializer]
        internal static void Install()
        {
            EngineHooks.GuiPass = Pass;
        }
    }

    // The window's pending IMGUI events (posted by its devices) and where its mouse is.
    internal static class GuiInput
    {
        private static readonly List<Event> s_Pending = new List<Event>();

        internal static Vector2 MousePosition
        {
            get
            {
                var mouse = InputSystem.WindowInput.Mouse;
                return mouse == null ? new Vector2(-10000f, -10000f) : InputSystem.Mouse.Gui(mouse.position.ReadValue());
            }
        }

        internal static void Post(Event e)
        {
            // A player drains them every frame; keep a bound in case nothing does.
            if (s_Pending.Count > 1000) s_Pending.RemoveAt(0);
            s_Pending.Add(e);
        }

        internal static List<Event> Take()
        {
            var taken = new List<Event>(s_Pending);
            s_Pending.Clear();
            return taken;
        }

        internal static void ResetAll()
        {
            s_Pending.Clear();
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            GUIUtility.systemCopyBuffer = "";
            GUI.skin = null;
            GuiScreen.ResetAll();
            GuiState.Begin();
        }
    }

    // The GUI transform during a pass: GUI.matrix, the offset of the groups and scroll views (before the
    // matrix), the visible clip on the screen, and any pushed input transforms.
    internal static class GuiState
    {
        private struct Clip
        {
            public Vector2 Offset;
            public Rect Screen;
        }

        private static readonly List<Clip> s_Clips = new List<Clip>();
        private static readonly List<Matrix4x4> s_Inputs = new List<Matrix4x4>();

        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        internal static Vector2 Offset;
        internal static Rect ClipRect = new Rect(0, 0, 100000, 100000);
        internal static string NextName;
        internal static bool FocusTaken;

        // Every event of the pass starts from the engine's defaults.
        internal static void Begin()
        {
            Matrix = Matrix4x4.identity;
            Offset = Vector2.zero;
            ClipRect = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
            s_Clips.Clear();
            s_Inputs.Clear();
            NextName = null;
            FocusTaken = false;
            GUIUtility.s_NextId = 0;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.enabled = true;
            GUI.depth = 0;
        }

        internal static string TakeName()
        {
            var name = NextName;
            NextName = null;
            return name;
        }

        internal static void PushClip(Rect local, Vector2 newOffset)
        {
            s_Clips.Add(new Clip { Offset = Offset, Screen = ClipRect });
            ClipRect = Visible(ToScreenRect(local));
            Offset += newOffset;
        }

        internal static void PopClip()
        {
            if (s_Clips.Count == 0) return;
            var clip = s_Clips[s_Clips.Count - 1];
            s_Clips.RemoveAt(s_Clips.Count - 1);
            Offset = clip.Offset;
            ClipRect = clip.Screen;
        }

        internal static void PushInput(Matrix4x4 input) => s_Inputs.Add(input);

        internal static void PopInput()
        {
            if (s_Inputs.Count > 0) s_Inputs.RemoveAt(s_Inputs.Count - 1);
        }

        // The pointer as the input transforms present it.
        internal static Vector2 InputPoint(Vector2 screen)
        {
            Vector3 p = screen;
            foreach (var input in s_Inputs) p = input.inverse.MultiplyPoint3x4(p);
            return p;
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)Matrix.inverse.MultiplyPoint3x4(InputPoint(screen)) - Offset;

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector3 p = Matrix.MultiplyPoint3x4(local + Offset);
            for (int i = s_Inputs.Count - 1; i >= 0; i--) p = s_Inputs[i].MultiplyPoint3x4(p);
            return p;
        }

        // The screen bounds of a rect in the current GUI coordinates.
        internal static Rect ToScreenRect(Rect local)
        {
            var a = Matrix.MultiplyPoint3x4(new Vector2(local.xMin, local.yMin) + Offset);
            var b = Matrix.MultiplyPoint3x4(new Vector2(local.xMax, local.yMin) + Offset);
            var c = Matrix.MultiplyPoint3x4(new Vector2(local.xMin, local.yMax) + Offset);
            var d = Matrix.MultiplyPoint3x4(new Vector2(local.xMax, local.yMax) + Offset);
            float xMin = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), xMax = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float yMin = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), yMax = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // The part of a screen rect inside the current clip.
        internal static Rect Visible(Rect screen)
        {
            float xMin = Mathf.Max(screen.xMin, ClipRect.xMin), yMin = Mathf.Max(screen.yMin, ClipRect.yMin);
            float xMax = Mathf.Min(screen.xMax, ClipRect.xMax), yMax = Mathf.Min(screen.yMax, ClipRect.yMax);
            return xMax > xMin && yMax > yMin ? Rect.MinMaxRect(xMin, yMin, xMax, yMax) : new Rect(xMin, yMin, 0f, 0f);
        }

        // Whether the event's pointer is on the rect (in the current GUI coordinates) and inside the clip.
        internal static bool Hit(Rect local, Event e, bool evenDisabled = false)
        {
            if (!evenDisabled && !GUI.enabled) return false;
            return local.Contains(e.mousePosition) && ClipRect.Contains(InputPoint(e.m_Screen));
        }
    }
}
