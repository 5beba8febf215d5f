// Stand-in for the engine: the Input System's controls. A control holds the value its device was last
// given; buttons remember in which input update they went down or up, so wasPressedThisFrame and
// wasReleasedThisFrame answer for the latest InputSystem.Update (the one at the start of the frame, or
// one that a caller forced).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
    }

    public class ButtonControl : AxisControl
    {
        private int m_PressedAt = -1, m_ReleasedAt = -1;

        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame => m_PressedAt == InputSystem.s_UpdateCount;
        public bool wasReleasedThisFrame => m_ReleasedAt == InputSystem.s_UpdateCount;

        // Sets the button from a state event; returns true when it changed.
        internal bool Set(bool pressed)
        {
            if (pressed == isPressed) return false;
            value = pressed ? 1f : 0f;
            if (pressed) m_PressedAt = InputSystem.s_UpdateCount;
            else m_ReleasedAt = InputSystem.s_UpdateCount;
            return true;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);

        internal void Set(Vector2 v)
        {
            x.value = v.x;
            y.value = v.y;
        }
    }
}
