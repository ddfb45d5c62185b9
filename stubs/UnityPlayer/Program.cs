// Stands in for the Unity player: loads the game's assemblies, calls every
// [RuntimeInitializeOnLoadMethod] method as Unity does at start, then runs frames at 60 a second
// while it reads one command a line from standard input:
//   press KEY...   down this frame, up the next      down KEY / up KEY   hold / release
//   wait SECONDS   let frames run that long           click NAME          click the visible element
//   text NAME VALUE  set that text field's value      screen              print the visible elements
//   quit           end the player
// It ends on Application.Quit (with its exit code), on `quit`, or at the end of its input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;

        private static int Main()
        {
            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true };

            StartGame();
            reader.Start();

            var clock = Stopwatch.StartNew();
            double nextFrame = 0;
            double waitUntil = 0;
            while (!StandInPlayerLoop.QuitRequested)
            {
                if (clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    // One command a frame, so each press lands on a frame of its own.
                    if (commands.TryTake(out string command))
                    {
                        if (!Run(command, clock, ref waitUntil))
                            break;
                    }
                    else if (commands.IsCompleted)
                    {
                        Application.Quit();
                        break;
                    }
                }

                StandInPlayerLoop.RunFrame();
                nextFrame += FrameSeconds;
                double sleep = nextFrame - clock.Elapsed.TotalSeconds;
                if (sleep > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                else
                    nextFrame = clock.Elapsed.TotalSeconds;
            }

            Console.Out.Flush();
            return StandInPlayerLoop.ExitCode;
        }

        private static void StartGame()
        {
            string folder = AppContext.BaseDirectory;
            var assemblies = Directory.GetFiles(folder, "ProjectQuint*.dll")
                .Select(path => Assembly.LoadFrom(path))
                .ToList();
            var methods = assemblies
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(pair => pair.attribute != null)
                .OrderBy(pair => LoadOrder(pair.attribute.loadType))
                .ToList();
            foreach (var (method, _) in methods)
                method.Invoke(null, null);
        }

        // Unity's start order: subsystems, assemblies, splash screen, before and after the scene.
        private static int LoadOrder(RuntimeInitializeLoadType type) => type switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4
        };

        private static bool Run(string line, Stopwatch clock, ref double waitUntil)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return true;
            string verb = parts[0].ToLowerInvariant();
            switch (verb)
            {
                case "press":
                case "down":
                case "up":
                    foreach (var name in parts.Skip(1))
                    {
                        if (!Enum.TryParse(name, true, out Key key) || key == Key.None)
                        {
                            Console.Error.WriteLine("player: unknown key " + name);
                            continue;
                        }
                        if (verb == "press") StandInInput.Press(key);
                        else if (verb == "down") StandInInput.Down(key);
                        else StandInInput.Up(key);
                    }
                    return true;
                case "wait":
                    if (parts.Length > 1 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double seconds))
                        waitUntil = clock.Elapsed.TotalSeconds + Math.Max(0, seconds);
                    return true;
                case "click":
                    if (parts.Length < 2 || !StandInPanels.Click(parts[1]))
                        Console.Error.WriteLine("player: nothing visible to click named " + (parts.Length > 1 ? parts[1] : ""));
                    return true;
                case "text":
                    if (parts.Length < 2 || !StandInPanels.SetText(parts[1], string.Join(" ", parts.Skip(2))))
                        Console.Error.WriteLine("player: no text field named " + (parts.Length > 1 ? parts[1] : ""));
                    return true;
                case "screen":
                    StandInPanels.Print(Console.Out);
                    Console.Out.Flush();
                    return true;
                case "quit":
                    Application.Quit();
                    return false;
                default:
                    Console.Error.WriteLine("player: unknown command " + verb);
                    return true;
            }
        }
    }
}
