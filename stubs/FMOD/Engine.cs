// Stands in for the FMOD Core engine behind the C# API: the objects that handles point at, a DSP
// clock that runs with real time at the mix rate (or one mix block per update in NOSOUND_NRT
// output), and channels that play their sounds to nowhere while keeping position and state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using StandIn.Audio;

namespace FMOD
{
    /// <summary>Maps the handles held by the API structs to the engine's objects.</summary>
    internal static class Handles
    {
        internal static readonly object Gate = new object();
        private static readonly Dictionary<IntPtr, object> Objects = new Dictionary<IntPtr, object>();
        private static long _next;

        internal static IntPtr Add(object target)
        {
            lock (Gate)
            {
                var handle = new IntPtr(++_next);
                Objects[handle] = target;
                return handle;
            }
        }

        internal static void Remove(IntPtr handle)
        {
            lock (Gate) Objects.Remove(handle);
        }

        internal static T Get<T>(IntPtr handle) where T : class
        {
            lock (Gate) return handle != IntPtr.Zero && Objects.TryGetValue(handle, out object target) ? target as T : null;
        }
    }

    internal sealed class SystemObject
    {
        internal const int DefaultSampleRate = 48000;

        internal IntPtr Handle;
        internal OUTPUTTYPE Output = OUTPUTTYPE.AUTODETECT;
        internal int Driver;
        internal int SoftwareChannels = 64;
        internal uint BufferLength = 1024;
        internal int BufferCount = 4;
        internal int SampleRate = DefaultSampleRate;
        internal int MaxChannels;
        internal bool Initialized;
        internal SYSTEM_CALLBACK Callback;
        internal SYSTEM_CALLBACK_TYPE CallbackMask;
        internal ChannelGroupObject Master;
        internal readonly List<SoundObject> Sounds = new List<SoundObject>();
        internal readonly List<ChannelObject> Channels = new List<ChannelObject>();
        private readonly Stopwatch _clock = new Stopwatch();
        private ulong _mixedSamples;

        /// <summary>The mixer's clock in output samples since init.</summary>
        internal ulong DspClock
        {
            get
            {
                if (!Initialized) return 0;
                if (Output == OUTPUTTYPE.NOSOUND_NRT) return _mixedSamples;
                return (ulong)(_clock.Elapsed.Ticks * (double)SampleRate / TimeSpan.TicksPerSecond);
            }
        }

        internal void Start()
        {
            Initialized = true;
            _mixedSamples = 0;
            _clock.Restart();
        }

        /// <summary>Non-realtime output mixes one block each update.</summary>
        internal void Update()
        {
            if (Initialized && Output == OUTPUTTYPE.NOSOUND_NRT) _mixedSamples += BufferLength;
            AdvanceChannels();
        }

        /// <summary>Brings every channel up to the current clock, ending those that finished.</summary>
        internal void AdvanceChannels()
        {
            ulong now = DspClock;
            foreach (ChannelObject channel in Channels.ToArray()) channel.Advance(now);
        }

        internal void Stop()
        {
            foreach (ChannelObject channel in Channels.ToArray()) channel.End(false);
            Initialized = false;
            _clock.Reset();
        }
    }

    internal sealed class ChannelGroupObject
    {
        internal IntPtr Handle;
        internal SystemObject System;
        internal float Volume = 1f;
    }

    internal sealed class SoundObject
    {
        internal IntPtr Handle;
        internal SystemObject System;
        internal MODE Mode;
        internal OPENSTATE State = OPENSTATE.LOADING;
        internal RESULT OpenResult = RESULT.OK;
        internal StandInAudioInfo Info;

        /// <summary>Reads the stream header (streams) or decodes the whole sound (samples).</summary>
        internal void Open(Func<byte[]> read, bool streamOnly)
        {
            RESULT result;
            StandInAudioInfo info = default;
            byte[] data;
            try
            {
                data = read();
            }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                data = null;
            }
            if (data == null)
                result = RESULT.ERR_FILE_NOTFOUND;
            else if (streamOnly)
                result = StandInAudioDecoder.TryReadInfo(data, out info, out _) ? RESULT.OK : RESULT.ERR_FORMAT;
            else
                result = StandInAudioDecoder.TryDecode(data, out float[] _, out info, out _) ? RESULT.OK : RESULT.ERR_FORMAT;
            lock (Handles.Gate)
            {
                Info = info;
                OpenResult = result;
                State = result == RESULT.OK ? OPENSTATE.READY : OPENSTATE.ERROR;
            }
        }

        internal void StartOpen(Func<byte[]> read, bool streamOnly, bool nonBlocking)
        {
            if (nonBlocking)
                Task.Run(() => Open(read, streamOnly));
            else
                Open(read, streamOnly);
        }
    }

    internal sealed class ChannelObject
    {
        internal IntPtr Handle;
        internal SystemObject System;
        internal SoundObject Sound;
        internal bool Paused;
        internal float Volume = 1f;
        internal ulong DelayStart;
        internal ulong DelayEnd;
        internal bool DelayStopsChannel = true;
        internal bool Ended;
        internal bool Stolen;
        /// <summary>Output samples this channel has played; the sound plays at its own rate.</summary>
        private double _playedOutputSamples;
        private ulong _lastClock;

        internal ChannelObject(SystemObject system, SoundObject sound, bool paused)
        {
            System = system;
            Sound = sound;
            Paused = paused;
            _lastClock = system.DspClock;
        }

        private double LengthInOutputSamples =>
            Sound.Info.SampleRate > 0
                ? Sound.Info.FrameCount * (double)System.SampleRate / Sound.Info.SampleRate
                : 0d;

        /// <summary>Moves the channel on to the given clock: audible only unpaused, after the
        /// start clock and before the end clock; it ends after the sound's last sample.</summary>
        internal void Advance(ulong now)
        {
            if (Ended) return;
            if (!Paused)
            {
                ulong from = Math.Max(_lastClock, DelayStart);
                ulong to = DelayEnd > 0 ? Math.Min(now, DelayEnd) : now;
                if (to > from) _playedOutputSamples += to - from;
                if (_playedOutputSamples >= LengthInOutputSamples && now >= DelayStart)
                {
                    End(false);
                    return;
                }
                if (DelayEnd > 0 && now >= DelayEnd)
                {
                    if (DelayStopsChannel)
                    {
                        End(false);
                        return;
                    }
                    Paused = true;
                    DelayEnd = 0;
                }
            }
            _lastClock = now;
        }

        internal void End(bool stolen)
        {
            Ended = true;
            Stolen = stolen;
            System.Channels.Remove(this);
            if (!stolen) Handles.Remove(Handle);
        }

        internal bool Audible(ulong now) => !Paused && !Ended && now >= DelayStart;
    }
}
