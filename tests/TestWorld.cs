using System;
using System.IO;
using System.Linq;
using LabScavs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

// Starts the game as the player does (Program.Start: the command line, the start-up methods and the scene), in an
// empty world, with its profile in a fresh folder; then runs frames.
public static class TestWorld
{
    public static string Folder { get; private set; }

    public static TrainingSession Start(params string[] args)
    {
        EngineLoop.Reset();
        // The game caches the local profile once loaded; each test starts from its own profile file.
        typeof(CharacterStore).GetField("current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        Folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Program.Start(args.Concat(new[] { "-labscavs-character-profile", Path.Combine(Folder, "character.json") }).ToArray());
        Frames(2);
        return UnityEngine.Object.FindFirstObjectByType<TrainingSession>();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    // Runs frames until the condition holds, at most the given number.
    public static bool Until(Func<bool> condition, int most = 600)
    {
        for (int i = 0; i < most; i++)
        {
            if (condition()) return true;
            EngineLoop.RunFrame();
        }
        return condition();
    }

    // Clicks the first button of the last drawn frame whose text holds the given text, as the player's click line does.
    public static void Click(string text)
    {
        GuiControl button = GuiScreen.Find("Button", text) ?? throw new InvalidOperationException("No button " + text + " on:\n" + GuiScreen.Print());
        ClickAt(button.Center);
    }

    // A left click at a screen point: press, a frame, release, a frame.
    public static void ClickAt(Vector2 point)
    {
        WindowInput.EnsureDevices();
        WindowInput.MoveMouse(point.x, point.y);
        WindowInput.SetButton(MouseButton.Left, true);
        Frames(1);
        WindowInput.SetButton(MouseButton.Left, false);
        Frames(1);
    }
}
