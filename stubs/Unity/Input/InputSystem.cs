// Stand-in for the engine: the Input System's device list and event queue. Queued states are applied at
// the next InputSystem.Update, which the loop runs at the start of every frame (before the fixed steps and
// Update) and which callers may also force. In a player (no -batchmode) the window's keyboard and mouse
// exist from the first frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
    }

    public static class InputSystem
    {
        // Counts updates; a button was pressed "this frame" when it went down in the latest one.
        internal static int s_UpdateCount;

        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        private static readonly List<(InputDevice device, object state, char text)> s_Queue = new List<(InputDevice, object, char)>();
        private static InputSettings s_Settings;
        private static int s_NextDeviceId = 1;

        public static InputSettings settings
        {
            get => s_Settings != null ? s_Settings : (s_Settings = ScriptableObject.CreateInstance<InputSettings>());
            set => s_Settings = value;
        }

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var device = new T();
            device.name = name ?? typeof(T).Name;
            device.deviceId = s_NextDeviceId++;
            device.added = true;
            s_Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !s_Devices.Remove(device)) return;
            device.added = false;
            device.OnRemoved();
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            s_Queue.Add((device, state, '\0'));
        }

        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            s_Queue.Add((device, null, character));
        }

        // Applies every queued event in order; delta controls (the wheel) start again from zero.
        public static void Update()
        {
            s_UpdateCount++;
            foreach (var device in s_Devices) device.BeginUpdate();
            var queued = s_Queue.ToArray();
            s_Queue.Clear();
            foreach (var (device, state, text) in queued)
            {
                if (!device.added) continue;
                if (state != null) device.ApplyState(state);
                else device.ApplyText(text);
                // A device that receives input becomes the current one of its kind.
                device.MakeCurrent();
            }
        }

        internal static void ResetAll()
        {
            foreach (var device in s_Devices.ToArray()) RemoveDevice(device);
            s_Queue.Clear();
            s_Settings = null;
            Mouse.current = null;
            Keyboard.current = null;
            WindowInput.Forget();
        }
    }

    // Stand-in only: the window's own keyboard and mouse, created on the first frame of a player, and the
    // calls through which the player's input lines (and tests) hand input to them as a window would.
    // Positions here are IMGUI screen pixels (origin top left, y down), as the printed screen shows them.
    public static class WindowInput
    {
        private static Vector2 s_Position;
        private static ushort s_Buttons;
        private static readonly HashSet<Key> s_Held = new HashSet<Key>();

        public static Keyboard Keyboard { get; private set; }
        public static Mouse Mouse { get; private set; }

        // Creates the window's devices if this is a player and they do not exist yet.
        public static bool EnsureDevices()
        {
            InputLoop.CheckReset();
            if (Application.isBatchMode) return false;
            if (Mouse == null || !Mouse.added)
            {
                Mouse = InputSystem.AddDevice<Mouse>("Mouse");
                Mouse.m_Window = true;
                s_Position = new Vector2(0, Screen.height);
                s_Buttons = 0;
            }
            if (Keyboard == null || !Keyboard.added)
            {
                Keyboard = InputSystem.AddDevice<Keyboard>("Keyboard");
                Keyboard.m_Window = true;
                s_Held.Clear();
            }
            return true;
        }

        public static void MoveMouse(float x, float y)
        {
            if (!EnsureDevices()) return;
            s_Position = new Vector2(x, y);
            QueueMouse(Vector2.zero);
        }

        public static void SetButton(LowLevel.MouseButton button, bool down)
        {
            if (!EnsureDevices()) return;
            var bit = (ushort)(1 << (int)button);
            s_Buttons = down ? (ushort)(s_Buttons | bit) : (ushort)(s_Buttons & ~bit);
            QueueMouse(Vector2.zero);
        }

        // Wheel movement in Input System units (120 a notch; positive is away from the user).
        public static void Scroll(float y)
        {
            QueueMouse(new Vector2(0, y));
        }

        public static void SetKey(Key key, bool down)
        {
            if (!EnsureDevices()) return;
            if (down) s_Held.Add(key);
            else s_Held.Remove(key);
            var held = new Key[s_Held.Count];
            s_Held.CopyTo(held);
            InputSystem.QueueStateEvent(Keyboard, new LowLevel.KeyboardState(held));
        }

        public static void Type(string text)
        {
            if (!EnsureDevices() || text == null) return;
            foreach (var c in text) InputSystem.QueueTextEvent(Keyboard, c);
        }

        private static void QueueMouse(Vector2 scroll)
        {
            if (!EnsureDevices()) return;
            InputSystem.QueueStateEvent(Mouse, new LowLevel.MouseState
            {
                position = new Vector2(s_Position.x, Screen.height - s_Position.y),
                scroll = scroll,
                buttons = s_Buttons,
            });
        }

        internal static void Forget()
        {
            Keyboard = null;
            Mouse = null;
            s_Held.Clear();
            s_Buttons = 0;
            s_Position = Vector2.zero;
        }
    }

    internal static class InputLoop
    {
        private static int s_LastFrame;

        [ModuleInitializer]
        internal static void Install()
        {
            EngineHooks.BeforeFrame += BeforeFrame;
        }

        private static void BeforeFrame()
        {
            CheckReset();
            WindowInput.EnsureDevices();
            InputSystem.Update();
        }

        // EngineLoop.Reset sets the frame count back: the input and IMGUI state start again too.
        internal static void CheckReset()
        {
            if (EngineLoop.FrameCount < s_LastFrame)
            {
                InputSystem.ResetAll();
                GuiInput.ResetAll();
            }
            s_LastFrame = EngineLoop.FrameCount;
        }
    }
}
