// Stands in for part of the Unity engine: Application (data path, platform, quitting, opening addresses).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        internal const string CompanyName = "Team Elvevex";
        internal const string ProductName = "ProjectQuint";

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        /// <summary>
        /// Only player values are given, never an editor one, and any OS other than macOS or
        /// Windows is reported as Linux.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        // Unity's Linux layout: $HOME/.config/unity3d/<company>/<product>, read from HOME each time.
        public static string persistentDataPath => Path.Combine(UnityConfigRoot, CompanyName, ProductName);

        /// <summary>
        /// This Linux-style root is used on macOS and Windows too, where Unity keeps persistent
        /// data under Library/Application Support and AppData/LocalLow.
        /// </summary>
        internal static string UnityConfigRoot
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                {
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                return Path.Combine(home, ".config", "unity3d");
            }
        }

        public static void Quit()
        {
            Quit(0);
        }

        // Ends the player with the exit code (tests can take it through StandInPlayerLoop.QuitHandler).
        public static void Quit(int exitCode)
        {
            StandInPlayerLoop.QuitRequested = true;
            StandInPlayerLoop.ExitCode = exitCode;
            StandInPlayerLoop.Broadcast("OnApplicationQuit");
            PlayerPrefs.Save();
            Action<int> handler = StandInPlayerLoop.QuitHandler;
            if (handler != null)
            {
                handler(exitCode);
                return;
            }
            Console.Out.Flush();
            Console.Error.Flush();
            Environment.Exit(exitCode);
        }

        // There is no browser: the address is printed.
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
    }
}
