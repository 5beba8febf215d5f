// The start: sets the command line, runs the [RuntimeInitializeOnLoadMethod] methods around the scene build, then runs
// frames paced to real time, handing standard-input lines to InputLines between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Start(args);
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();

        int framesBeforeNextLine = 0;
        var clock = Stopwatch.StartNew();
        double next = 0;
        while (!EngineLoop.QuitRequested)
        {
            while (framesBeforeNextLine == 0 && !EngineLoop.QuitRequested && lines.TryTake(out var line))
                framesBeforeNextLine = InputLines.Handle(line);
            if (EngineLoop.QuitRequested) break;
            // The simulated clock keeps step with the frame rate the loop is paced at.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            EngineLoop.FrameTime = 1f / fps;
            EngineLoop.RunFrame();
            if (framesBeforeNextLine > 0) framesBeforeNextLine--;
            next += 1.0 / fps;
            double ahead = next - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            else if (ahead < -0.25) next = clock.Elapsed.TotalSeconds;
        }
        Console.Out.Flush();
        return EngineLoop.ExitCode;
    }

    // Sets the command line, then runs the [RuntimeInitializeOnLoadMethod] methods around the scene build. The tests
    // start the game through it too.
    public static void Start(params string[] args)
    {
        string program = Environment.GetCommandLineArgs().FirstOrDefault() ?? "Player";
        EngineLoop.CommandLine = new[] { program }.Concat(args).ToArray();
        var game = GameAssembly();
        if (game != null)
        {
            EngineLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.SubsystemRegistration);
            EngineLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            EngineLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            EngineLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSceneLoad);
        }
        // The player's own option "-scene graybox" stands in for a build whose first scene is the movement playground.
        int scene = Array.IndexOf(args, "-scene");
        if (scene >= 0 && scene + 1 < args.Length && args[scene + 1] == "graybox") Scene.Graybox();
        else Scene.Build();
        if (game != null) EngineLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);
    }

    // The game's scripts: the loaded or referenced assembly named "Game".
    private static Assembly GameAssembly()
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Game");
        if (loaded != null) return loaded;
        try
        {
            return Assembly.Load(new AssemblyName("Game"));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("The Game assembly could not be loaded: " + e.Message);
            return null;
        }
    }
}
