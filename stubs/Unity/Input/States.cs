// Stand-in for the engine: the Input System's low-level device states that callers queue with
// InputSystem.QueueStateEvent. A state is the whole device at one moment (position, buttons, held keys).
namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton
    {
        Left,
        Right,
        Middle,
        Forward,
        Back,
    }

    public struct MouseState
    {
        // Screen position in pixels, origin at the bottom left, y up.
        public Vector2 position;
        // Wheel movement in this state (positive y is away from the user).
        public Vector2 scroll;
        // One bit per MouseButton.
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var copy = this;
            var bit = (ushort)(1 << (int)button);
            if (state) copy.buttons |= bit;
            else copy.buttons &= (ushort)~bit;
            return copy;
        }

        internal bool Pressed(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }

    public struct KeyboardState
    {
        // One bit per Key value; 124 values fit in two words.
        private ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Low = 0;
            m_High = 0;
            if (pressedKeys == null) return;
            foreach (var key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) return;
            if (bit < 64)
            {
                if (state) m_Low |= 1UL << bit;
                else m_Low &= ~(1UL << bit);
            }
            else
            {
                if (state) m_High |= 1UL << (bit - 64);
                else m_High &= ~(1UL << (bit - 64));
            }
        }

        public bool Get(Key key)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) return false;
            return bit < 64 ? (m_Low & (1UL << bit)) != 0 : (m_High & (1UL << (bit - 64))) != 0;
        }
    }
}
