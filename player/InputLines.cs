// The player's input lines from standard input, handed to the window's keyboard and mouse as a window would.
// Positions are IMGUI screen pixels (origin top left, y down), as "screen" prints them; key names are the
// Input System's Key names (W, LeftShift, Space, Escape, Digit1, Backspace; any case).
//   click X Y        press the left button at X Y, release it a frame later (2 frames)
//   rclick X Y       the same with the right button (2 frames)
//   move X Y         move the mouse to X Y (1 frame)
//   mdown X Y / mup X Y  move the mouse to X Y and press / release the left button there, for drags (1 frame)
//   scroll DY        turn the wheel by DY (Input System units, 120 a notch, positive away from the user) (1 frame)
//   press KEY        key down for one frame, then up (2 frames)
//   hold KEY N       key down for N frames, then up (N+1 frames)
//   down KEY / up KEY  key down / key up (1 frame)
//   type TEXT        the rest of the line as typed characters, to the focused text field (1 frame)
//   clipboard TEXT   sets the clipboard (GUIUtility.systemCopyBuffer) to the rest of the line
//   screen [KIND..]  prints the controls of the last drawn frame, one a line: Kind x y w h [flags] "text"
//   wait N           runs N frames
//   quit             ends the program
//   peer ...         on a host or server, an in-process peer joins a room, makes its lobby choices, moves and attacks
//                    (player/PeerLines.cs: peer create|join NAME CODE [INVITE] [TICKET], team|color|difficulty NAME N,
//                    mode NAME MODE, ready NAME [on|off], skip NAME, move NAME X Z FRAMES, fire NAME TARGET, leave NAME)
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

public static class InputLines
{
    // Input due after a number of frames (the release of a click or a press).
    private static readonly List<(int frames, Action action)> s_Later = new List<(int, Action)>();

    static InputLines()
    {
        EngineHooks.AfterFrame += RunLater;
    }

    // Handles one line; returns the number of frames to run before the next line is handled (0: at once).
    public static int Handle(string line)
    {
        if (line == null) return 0;
        var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return 0;
        string command = parts[0].ToLowerInvariant();
        switch (command)
        {
            case "wait":
                if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames) && frames >= 0) return frames;
                Console.Error.WriteLine("usage: wait N");
                return 0;
            case "quit":
                EngineLoop.QuitRequested = true;
                return 0;
            case "screen":
                PrintScreen(parts);
                return 0;
            case "clipboard":
                GUIUtility.systemCopyBuffer = Rest(line);
                return 0;
            case "peer":
                return PeerLines.Handle(parts);
        }
        if (!WindowInput.EnsureDevices())
        {
            Console.Error.WriteLine("no window with -batchmode: " + line.Trim());
            return 0;
        }
        switch (command)
        {
            case "click":
            case "rclick":
                if (!Point(parts, out float cx, out float cy)) return Usage(command + " X Y");
                var button = command == "click" ? MouseButton.Left : MouseButton.Right;
                WindowInput.MoveMouse(cx, cy);
                WindowInput.SetButton(button, true);
                Later(1, () => WindowInput.SetButton(button, false));
                return 2;
            case "move":
                if (!Point(parts, out float mx, out float my)) return Usage("move X Y");
                WindowInput.MoveMouse(mx, my);
                return 1;
            case "mdown":
            case "mup":
                if (!Point(parts, out float hx, out float hy)) return Usage(command + " X Y");
                WindowInput.MoveMouse(hx, hy);
                WindowInput.SetButton(MouseButton.Left, command == "mdown");
                return 1;
            case "scroll":
                if (parts.Length < 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy)) return Usage("scroll DY");
                WindowInput.Scroll(dy);
                return 1;
            case "press":
                if (!KeyName(parts, out Key pressed)) return Usage("press KEY");
                WindowInput.SetKey(pressed, true);
                Later(1, () => WindowInput.SetKey(pressed, false));
                return 2;
            case "hold":
                if (!KeyName(parts, out Key held) || parts.Length < 3
                    || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int holdFrames) || holdFrames < 1)
                    return Usage("hold KEY FRAMES");
                WindowInput.SetKey(held, true);
                Later(holdFrames, () => WindowInput.SetKey(held, false));
                return holdFrames + 1;
            case "down":
            case "up":
                if (!KeyName(parts, out Key key)) return Usage(command + " KEY");
                WindowInput.SetKey(key, command == "down");
                return 1;
            case "type":
                WindowInput.Type(Rest(line));
                return 1;
            default:
                Console.Error.WriteLine("unknown input line: " + line.Trim());
                return 0;
        }
    }

    private static void PrintScreen(string[] parts)
    {
        var kinds = new string[parts.Length - 1];
        Array.Copy(parts, 1, kinds, 0, kinds.Length);
        var text = GuiScreen.Print(kinds);
        int count = text.Length == 0 ? 0 : text.Split('\n').Length - 1;
        Console.Out.Write("screen frame " + GuiScreen.Frame + ": " + count + " controls\n" + text);
        Console.Out.Flush();
    }

    // The text after the command word, spaces kept.
    private static string Rest(string line)
    {
        var trimmed = line.TrimStart();
        int space = trimmed.IndexOf(' ');
        return space < 0 ? "" : trimmed.Substring(space + 1);
    }

    private static bool Point(string[] parts, out float x, out float y)
    {
        x = y = 0;
        return parts.Length >= 3
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }

    private static bool KeyName(string[] parts, out Key key)
    {
        key = Key.None;
        return parts.Length >= 2 && !int.TryParse(parts[1], out _) && Enum.TryParse(parts[1], true, out key) && key != Key.None
            && Enum.IsDefined(typeof(Key), key);
    }

    private static int Usage(string usage)
    {
        Console.Error.WriteLine("usage: " + usage);
        return 0;
    }

    private static void Later(int frames, Action action) => s_Later.Add((frames, action));

    private static void RunLater()
    {
        for (int i = 0; i < s_Later.Count; i++)
        {
            var (frames, action) = s_Later[i];
            if (frames > 1)
            {
                s_Later[i] = (frames - 1, action);
                continue;
            }
            s_Later.RemoveAt(i--);
            action();
        }
    }
}
