// Stand-in for the engine: IMGUI controls. Nothing is painted: during Repaint each control records its
// kind, its rect on the screen (after GUI.matrix, groups and scroll views, cut to the visible part) and its
// text (see GuiScreen). Buttons, grids, text fields and scroll views answer the mouse and keyboard events
// of the frame: a click is a press and a release inside the same control; typed characters go to the
// focused field, Backspace deletes; the wheel scrolls the view under the pointer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin s_Skin;

        public static GUISkin skin
        {
            get => s_Skin ??= GUISkin.CreateDefault();
            set => s_Skin = value;
        }

        public static Matrix4x4 matrix
        {
            get => GuiState.Matrix;
            set => GuiState.Matrix = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        public static void SetNextControlName(string name) => GuiState.NextName = name;

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (IsRepaint) GuiScreen.Record("Label", position, content?.text);
        }

        public static void Box(Rect position, GUIContent content)
        {
            if (IsRepaint) GuiScreen.Record("Box", position, content?.text);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!IsRepaint || image == null) return;
            var drawn = position;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.width > 0 && position.height > 0)
            {
                float aspect = image.width / (float)image.height;
                if (position.width / position.height > aspect)
                {
                    float w = position.height * aspect;
                    drawn = new Rect(position.x + (position.width - w) * 0.5f, position.y, w, position.height);
                }
                else
                {
                    float h = position.width / aspect;
                    drawn = new Rect(position.x, position.y + (position.height - h) * 0.5f, position.width, h);
                }
            }
            GuiScreen.Record("Texture", drawn, image.name);
        }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            string name = GuiState.TakeName();
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    // GUI.enabled is not checked, so this button still takes clicks while it is
                    // false, unlike the engine, where a disabled button ignores the mouse.
                    if (e.button == 0 && GuiState.Hit(position, e))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        bool inside = GuiState.Hit(position, e);
                        e.Use();
                        return inside;
                    }
                    break;
                case EventType.Repaint:
                    GuiScreen.Record("Button", position, content?.text, name: name);
                    break;
            }
            return false;
        }

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            string name = GuiState.TakeName();
            var e = Event.current;
            if (e == null || texts == null || texts.Length == 0) return selected;
            int columns = Mathf.Max(1, xCount);
            int rows = (texts.Length + columns - 1) / columns;
            float spaceX = style == null ? 0 : Mathf.Max(style.margin.left, style.margin.right);
            float spaceY = style == null ? 0 : Mathf.Max(style.margin.top, style.margin.bottom);
            float cellW = (position.width - (columns - 1) * spaceX) / columns;
            float cellH = (position.height - (rows - 1) * spaceY) / rows;
            Rect Cell(int i) => new Rect(position.x + (i % columns) * (cellW + spaceX), position.y + (i / columns) * (cellH + spaceY), cellW, cellH);
            int HitCell()
            {
                for (int i = 0; i < texts.Length; i++)
                    if (GuiState.Hit(Cell(i), e)) return i;
                return -1;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    // As with Button, GUI.enabled is not checked, so the grid still changes its
                    // selection while it is false; the engine ignores clicks on a disabled grid.
                    if (e.button == 0 && HitCell() >= 0)
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        int hit = HitCell();
                        e.Use();
                        if (hit >= 0) return hit;
                    }
                    break;
                case EventType.Repaint:
                    for (int i = 0; i < texts.Length; i++) GuiScreen.Record("Grid", Cell(i), texts[i], on: i == selected, name: name);
                    break;
            }
            return selected;
        }

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField("TextField", position, text, maxLength, '\0');

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => DoTextField("PasswordField", position, password, maxLength, maskChar);

        private static string DoTextField(string kind, Rect position, string text, int maxLength, char mask)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            string name = GuiState.TakeName();
            text ??= "";
            var e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GuiState.Hit(position, e))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        GuiState.FocusTaken = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id || !enabled) break;
                    // Editing here only appends typed characters at the end and removes the last
                    // one on Backspace. There is no caret, selection, arrow keys, Delete or
                    // clipboard, all of which the engine's text field handles.
                    if (e.key == InputSystem.Key.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    GuiScreen.Record(kind, position, mask != '\0' ? new string(mask, text.Length) : text,
                        focused: GUIUtility.keyboardControl == id, name: name);
                    break;
            }
            return text;
        }

        public static void BeginGroup(Rect position)
        {
            if (IsRepaint) GuiScreen.Record("Group", position, "");
            GuiState.PushClip(position, position.position);
        }

        public static void EndGroup() => GuiState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            float clipW = position.width, clipH = position.height;
            bool vertical = viewRect.height > clipH;
            if (vertical) clipW -= BarSize(skin.verticalScrollbar.fixedWidth);
            bool horizontal = viewRect.width > clipW;
            if (horizontal)
            {
                clipH -= BarSize(skin.horizontalScrollbar.fixedHeight);
                if (!vertical && viewRect.height > clipH)
                {
                    vertical = true;
                    clipW -= BarSize(skin.verticalScrollbar.fixedWidth);
                }
            }
            var e = Event.current;
            // Only the wheel moves the view here. The scrollbars take no clicks or drags, unlike
            // the engine's bars.
            if (e != null && e.type == EventType.ScrollWheel && GuiState.Hit(position, e, true))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - clipW));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - clipH));
            if (IsRepaint)
                GuiScreen.Record("ScrollView", position, GuiScreen.Number(scrollPosition.x) + " " + GuiScreen.Number(scrollPosition.y)
                    + " of " + GuiScreen.Number(viewRect.width) + " " + GuiScreen.Number(viewRect.height));
            GuiState.PushClip(new Rect(position.x, position.y, Mathf.Max(0f, clipW), Mathf.Max(0f, clipH)),
                position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => GuiState.PopClip();

        private static float BarSize(float size) => size > 0f ? size : 15f;

        private static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;
    }
}
