// Stands in for part of the Unity engine: AudioListener's global volume and pause, kept for the game to read back.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        public static bool pause { get; set; }
    }
}
