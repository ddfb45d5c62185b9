/*
 * Plays a short synthesized click at sample-spaced intervals through FMOD Core, and parses the
 * command-line choice of song audio backend. The metronome builds a 16-bit mono PCM WAV in memory
 * at the context's output rate and loads it once as an FMOD sample. It then schedules a run of
 * clicks on the context's DSP clock and returns each click's logical time. Each new schedule stops
 * the previous run's channels first, and Dispose stops the channels and releases the sound.
 * AudioBackendSelection scans the arguments for the backend switch and defaults to FMOD Core.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ProjectQuint.Settings;

namespace ProjectQuint.Audio
{
    internal sealed class FmodAudioSyncMetronome : IDisposable
    {
        private const double ClickDurationSeconds = 0.035d;

        private readonly FmodCoreAudioContext _context;
        private FMOD.Sound _click;
        private readonly List<FMOD.Channel> _channels = new List<FMOD.Channel>();
        private bool _disposed;

        internal FmodAudioSyncMetronome(FmodCoreAudioContext context, float volume)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // The click is built at the output rate, the same rate ScheduleClicks uses to convert
            // seconds into samples.
            byte[] wav = CreateClickWav(context.OutputSampleRate);
            // FMOD's OPENMEMORY mode needs cbsize set to the struct size and length set to the
            // byte count of the in-memory data.
            var info = new FMOD.CREATESOUNDEXINFO
            {
                cbsize = Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(),
                length = checked((uint)wav.Length)
            };
            // OPENMEMORY reads the byte array directly, CREATESAMPLE decodes it fully into memory,
            // and LOOP_OFF plays it once per channel.
            FmodCoreAudioContext.Check(
                context.System.createSound(
                    wav,
                    FMOD.MODE.OPENMEMORY | FMOD.MODE.CREATESAMPLE | FMOD.MODE._2D | FMOD.MODE.LOOP_OFF,
                    ref info,
                    out _click),
                "create audio-sync click");
            Volume = Math.Max(0f, Math.Min(1f, volume));
        }

        internal float Volume { get; }

        /// <summary>
        /// Count and interval must be positive; leadSeconds is passed to the context unchecked. The
        /// interval is rounded to whole samples once and then multiplied. For example, 0.5 s at
        /// 48000 Hz gives 24000 samples, so click 3 lands at first + 72000, and rounding error does
        /// not build up across clicks.
        /// </summary>
        internal double[] ScheduleClicks(int count, double intervalSeconds, double leadSeconds)
        {
            ThrowIfDisposed();
            if (count <= 0)
                throw new ArgumentOutOfRangeException(nameof(count));
            if (intervalSeconds <= 0.0d)
                throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
            StopChannels();
            ulong first = _context.ScheduleAfter(leadSeconds);
            ulong intervalSamples = (ulong)Math.Round(intervalSeconds * _context.OutputSampleRate);
            var times = new double[count];
            for (int index = 0; index < count; index++)
            {
                // checked turns an overflowing clock value into OverflowException rather than a
                // wrapped time.
                ulong clock = checked(first + intervalSamples * (ulong)index);
                FMOD.Channel channel = _context.PlayScheduledAt(_click, clock);
                FmodCoreAudioContext.Check(channel.setVolume(Volume), "set audio-sync click volume");
                _channels.Add(channel);
                // Each returned time is the context's logical-time conversion of the raw clock the
                // click was scheduled at.
                times[index] = _context.LogicalTimeForRawClock(clock);
            }
            return times;
        }

        /// <summary>
        /// Stops every channel that still holds a handle, then empties the list so the next
        /// schedule starts fresh.
        /// </summary>
        internal void StopChannels()
        {
            for (int index = 0; index < _channels.Count; index++)
            {
                FMOD.Channel channel = _channels[index];
                if (channel.hasHandle())
                    channel.stop();
                channel.clearHandle();
            }
            _channels.Clear();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set first, so a second Dispose returns at once and ScheduleClicks throws
            // from then on.
            _disposed = true;
            StopChannels();
            if (_click.hasHandle())
                _click.release();
            _click.clearHandle();
        }

        /// <summary>
        /// The 44-byte header holds a RIFF size of 36 + data, a 16-byte fmt chunk, PCM format 1,
        /// one channel, byte rate = rate × 2, block align 2 and 16 bits. At 48000 Hz this gives
        /// frames = round(48000 × 0.035) = 1680, 3360 data bytes and a 3404-byte file.
        /// </summary>
        private static byte[] CreateClickWav(int sampleRate)
        {
            int frames = Math.Max(1, (int)Math.Round(sampleRate * ClickDurationSeconds));
            int dataBytes = checked(frames * 2);
            var bytes = new byte[44 + dataBytes];
            WriteAscii(bytes, 0, "RIFF");
            WriteInt32(bytes, 4, 36 + dataBytes);
            WriteAscii(bytes, 8, "WAVE");
            WriteAscii(bytes, 12, "fmt ");
            WriteInt32(bytes, 16, 16);
            WriteInt16(bytes, 20, 1);
            WriteInt16(bytes, 22, 1);
            WriteInt32(bytes, 24, sampleRate);
            WriteInt32(bytes, 28, sampleRate * 2);
            WriteInt16(bytes, 32, 2);
            WriteInt16(bytes, 34, 16);
            WriteAscii(bytes, 36, "data");
            WriteInt32(bytes, 40, dataBytes);
            for (int frame = 0; frame < frames; frame++)
            {
                double time = (double)frame / sampleRate;
                // A 1450 Hz sine decays as exp(-95t), falling to about 0.036 by 35 ms. It is
                // clamped to ±1 and scaled to 24500, below the 16-bit limit of 32767.
                double envelope = Math.Exp(-time * 95.0d);
                double tone = Math.Sin(2.0d * Math.PI * 1450.0d * time) * envelope;
                short sample = (short)Math.Round(
                    Math.Max(-1.0d, Math.Min(1.0d, tone)) * 24500.0d);
                WriteInt16(bytes, 44 + frame * 2, sample);
            }
            return bytes;
        }

        private static void WriteAscii(byte[] target, int offset, string value)
        {
            for (int index = 0; index < value.Length; index++)
                target[offset + index] = (byte)value[index];
        }

        /// <summary>
        /// Both writers store values little-endian, the byte order WAV headers and samples use.
        /// </summary>
        private static void WriteInt16(byte[] target, int offset, int value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteInt32(byte[] target, int offset, int value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
            target[offset + 2] = (byte)(value >> 16);
            target[offset + 3] = (byte)(value >> 24);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FmodAudioSyncMetronome));
        }
    }

    internal static class AudioBackendSelection
    {
        internal const string BackendArgument = "-projectquint-audio-backend";

        /// <summary>
        /// Null arguments or no switch give FmodCore and true. A repeated switch lets the last
        /// valid value win. A missing or blank value, or an unknown token, returns false with an
        /// error. Both 'unity'/'unity-audio' and 'fmod'/'fmod-core' are accepted, ignoring case.
        /// </summary>
        public static bool TryParse(
            string[] arguments,
            out SongAudioBackendKind backend,
            out string error)
        {
            backend = SongAudioBackendKind.FmodCore;
            error = string.Empty;
            if (arguments == null)
                return true;
            for (int index = 0; index < arguments.Length; index++)
            {
                if (!string.Equals(arguments[index], BackendArgument, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The pre-increment also consumes the value, so the loop never re-examines it as a
                // switch.
                if (++index >= arguments.Length || string.IsNullOrWhiteSpace(arguments[index]))
                {
                    error = "-projectquint-audio-backend requires 'unity' or 'fmod-core'.";
                    return false;
                }
                string token = arguments[index];
                if (string.Equals(token, "unity", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token, "unity-audio", StringComparison.OrdinalIgnoreCase))
                {
                    backend = SongAudioBackendKind.Unity;
                }
                else if (string.Equals(token, "fmod", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token, "fmod-core", StringComparison.OrdinalIgnoreCase))
                {
                    backend = SongAudioBackendKind.FmodCore;
                }
                else
                {
                    error = $"Unsupported audio backend '{token}'. Expected 'unity' or 'fmod-core'.";
                    return false;
                }
            }
            return true;
        }
    }
}
