// Stand-in for the engine: the Input System's devices. A device takes whole states from
// InputSystem.Update; the window's own keyboard and mouse (see WindowInput) also turn each change into
// the IMGUI events of the frame, as a window's messages would.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }

        // True for the window's own devices, whose changes reach IMGUI.
        internal bool m_Window;

        internal abstract void BeginUpdate();
        internal abstract void ApplyState(object state);
        internal virtual void ApplyText(char character) { }
        internal abstract void MakeCurrent();
        internal abstract void OnRemoved();
    }

    /// <summary>
    /// Pointer here has only position, and the stub's ApplyState ignores every state. Unity's
    /// Pointer also has delta and press controls.
    /// </summary>
    public class Pointer : InputDevice
    {
        // Screen pixels, origin at the bottom left, y up.
        public Vector2Control position { get; } = new Vector2Control { name = "position" };

        internal override void BeginUpdate() { }
        internal override void ApplyState(object state) { }
        internal override void MakeCurrent() { }
        internal override void OnRemoved() { }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; internal set; }

        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        // Wheel movement accumulated in the latest update; back to zero at the next one.
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };

        internal override void BeginUpdate() => scroll.Set(Vector2.zero);

        internal override void ApplyState(object state)
        {
            if (!(state is MouseState s)) return;
            bool anyHeld = leftButton.isPressed || rightButton.isPressed || middleButton.isPressed;
            var before = Gui(position.ReadValue());
            position.Set(s.position);
            scroll.Set(scroll.ReadValue() + s.scroll);
            var after = Gui(s.position);
            bool post = m_Window && !Application.isBatchMode;
            if (post && after != before)
                GuiInput.Post(new Event(anyHeld ? EventType.MouseDrag : EventType.MouseMove, after) { delta = after - before, button = anyHeld ? HeldButton() : 0 });
            // The state's Forward and Back bits are ignored here. Unity's Mouse has forwardButton
            // and backButton controls that those bits drive.
            ApplyButton(leftButton, s.Pressed(MouseButton.Left), 0, after, post);
            ApplyButton(rightButton, s.Pressed(MouseButton.Right), 1, after, post);
            ApplyButton(middleButton, s.Pressed(MouseButton.Middle), 2, after, post);
            // IMGUI's wheel delta is in lines, positive y towards the user; a wheel notch (120) is 3 lines.
            if (post && s.scroll != Vector2.zero)
                GuiInput.Post(new Event(EventType.ScrollWheel, after) { delta = new Vector2(s.scroll.x / 40f, -s.scroll.y / 40f) });
        }

        private int HeldButton() => leftButton.isPressed ? 0 : rightButton.isPressed ? 1 : 2;

        private static void ApplyButton(ButtonControl control, bool pressed, int index, Vector2 at, bool post)
        {
            if (control.Set(pressed) && post)
                GuiInput.Post(new Event(pressed ? EventType.MouseDown : EventType.MouseUp, at) { button = index });
        }

        // Input System pixels (y up) to IMGUI screen pixels (y down).
        internal static Vector2 Gui(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        internal override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current == this) current = null;
        }
    }

    public class Keyboard : InputDevice
    {
        // Distinct Key values run from 1 to F24.
        internal const int KeyCount = (int)Key.F24 + 1;

        public static Keyboard current { get; internal set; }

        private readonly KeyControl[] m_Keys = new KeyControl[KeyCount];

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None || m_Keys[(int)key] != null) continue;
                var text = key.ToString();
                m_Keys[(int)key] = new KeyControl { keyCode = key, device = this, name = char.ToLowerInvariant(text[0]) + text.Substring(1) };
            }
        }

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key;
                if (index <= 0 || index >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[index];
            }
        }

        /// <summary>
        /// The stub gives named properties only for the keys listed here; any other key is reached
        /// through the indexer. Unity's Keyboard has a named property for every key.
        /// </summary>
        public KeyControl aKey => m_Keys[(int)Key.A];
        public KeyControl cKey => m_Keys[(int)Key.C];
        public KeyControl dKey => m_Keys[(int)Key.D];
        public KeyControl rKey => m_Keys[(int)Key.R];
        public KeyControl sKey => m_Keys[(int)Key.S];
        public KeyControl wKey => m_Keys[(int)Key.W];
        public KeyControl digit1Key => m_Keys[(int)Key.Digit1];
        public KeyControl digit2Key => m_Keys[(int)Key.Digit2];
        public KeyControl escapeKey => m_Keys[(int)Key.Escape];
        public KeyControl upArrowKey => m_Keys[(int)Key.UpArrow];
        public KeyControl downArrowKey => m_Keys[(int)Key.DownArrow];
        public KeyControl leftArrowKey => m_Keys[(int)Key.LeftArrow];
        public KeyControl rightArrowKey => m_Keys[(int)Key.RightArrow];
        public KeyControl rightShiftKey => m_Keys[(int)Key.RightShift];

        internal override void BeginUpdate() { }

        internal override void ApplyState(object state)
        {
            if (!(state is KeyboardState s)) return;
            bool post = m_Window && !Application.isBatchMode;
            for (int i = 1; i < KeyCount; i++)
            {
                bool pressed = s.Get((Key)i);
                if (m_Keys[i].Set(pressed) && post)
                    GuiInput.Post(new Event(pressed ? EventType.KeyDown : EventType.KeyUp, GuiInput.MousePosition) { key = (Key)i });
            }
        }

        // Text reaches IMGUI as key-down events that carry a character.
        internal override void ApplyText(char character)
        {
            if (m_Window && !Application.isBatchMode)
                GuiInput.Post(new Event(EventType.KeyDown, GuiInput.MousePosition) { character = character });
        }

        internal override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current == this) current = null;
        }
    }
}
