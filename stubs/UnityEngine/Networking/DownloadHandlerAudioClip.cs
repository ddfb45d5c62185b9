// Stands in for part of the Unity engine: UnityEngine.Networking's DownloadHandlerAudioClip and
// UnityWebRequestMultimedia.GetAudioClip. The received file is decoded for real (WAV, OGG, MP3).
using System;
using StandIn.Audio;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly object _gate = new object();
        private float[] _samples;
        private int _channels;
        private int _sampleRate;
        private AudioClip _clip;

        internal DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
        }

        // The stand-in always decodes the whole file into memory, whatever these ask.
        public bool streamAudio { get; set; }

        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null)
            {
                throw new ArgumentNullException(nameof(www));
            }
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
            {
                throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            }
            return handler.TakeClip();
        }

        internal override string ReceiveData(byte[] data)
        {
            if (!StandInAudioDecoder.TryDecode(data, out float[] samples, out int channels, out int sampleRate, out string error))
            {
                return error;
            }
            if (channels <= 0 || sampleRate <= 0 || samples.Length < channels)
            {
                return "The audio data holds no samples.";
            }
            lock (_gate)
            {
                _samples = samples;
                _channels = channels;
                _sampleRate = sampleRate;
            }
            return null;
        }

        // The clip is made on first request, on the caller's thread, and the same clip is handed out after that.
        private AudioClip TakeClip()
        {
            lock (_gate)
            {
                if (ReferenceEquals(_clip, null) && _samples != null)
                {
                    _clip = AudioClip.FromInterleaved(string.Empty, _samples, _channels, _sampleRate);
                    _samples = null;
                }
                return _clip;
            }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
