// Stands in for part of the Unity engine: the audio enums AudioType and AudioDataLoadState.
namespace UnityEngine
{
    public enum AudioType
    {
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public enum AudioDataLoadState
    {
        Loaded = 2
    }
}
