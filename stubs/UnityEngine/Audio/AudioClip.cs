// Stands in for part of the Unity engine: AudioClip, a clip of interleaved float samples kept in memory.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;
        private int _samples;
        private int _channels;
        private int _frequency;

        private AudioClip()
        {
        }

        // Length in sample frames (one frame holds one sample per channel).
        public int samples => _samples;

        public int channels => _channels;

        public int frequency => _frequency;

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        // The stand-in keeps every clip decoded in memory, so its data is always loaded.
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public bool LoadAudioData()
        {
            return !destroyed;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0)
            {
                throw new ArgumentException("Length of created clip must be larger than 0");
            }
            if (channels <= 0)
            {
                throw new ArgumentException("Number of channels in created clip must be greater than 0");
            }
            if (frequency <= 0)
            {
                throw new ArgumentException("Frequency in created clip must be greater than 0");
            }
            var clip = new AudioClip
            {
                _data = new float[checked(lengthSamples * channels)],
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency
            };
            clip.name = name;
            return clip;
        }

        // Builds a clip around samples that a decoder produced, without copying them.
        internal static AudioClip FromInterleaved(string name, float[] interleaved, int channels, int frequency)
        {
            var clip = new AudioClip
            {
                _data = interleaved,
                _samples = interleaved.Length / channels,
                _channels = channels,
                _frequency = frequency
            };
            clip.name = name;
            return clip;
        }

        // Copies interleaved samples out, starting at the frame offsetSamples; as many as fit in data.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || offsetSamples < 0 || offsetSamples >= _samples)
            {
                return false;
            }
            long start = (long)offsetSamples * _channels;
            int count = (int)Math.Min(data.Length, _data.Length - start);
            Array.Copy(_data, start, data, 0, count);
            return true;
        }

        // Copies interleaved samples in, starting at the frame offsetSamples; as many as the clip holds.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || offsetSamples < 0 || offsetSamples >= _samples)
            {
                return false;
            }
            long start = (long)offsetSamples * _channels;
            int count = (int)Math.Min(data.Length, _data.Length - start);
            Array.Copy(data, 0, _data, start, count);
            return true;
        }

        internal override void DestroyNow()
        {
            _data = null;
            base.DestroyNow();
        }
    }
}
