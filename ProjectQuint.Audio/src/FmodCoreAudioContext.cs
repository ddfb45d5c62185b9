/*
 * Owns one FMOD Core system and its master channel group, and derives a pausable logical clock
 * from the master group's DSP sample clock. The constructor configures output type, channel count,
 * buffer size and preferred driver before init, then checks the runtime version, reads the mix
 * rate, enumerates devices and records which device is active. Sounds are opened as nonblocking
 * streams or fully decoded samples and played on the master group, either at once or at a raw DSP
 * clock computed from the logical clock. The FMOD callback only bumps counters, so Update must be
 * called regularly to pump FMOD and turn those counters into device refreshes and warnings. Most
 * FMOD results pass through Check, which throws on anything but OK.
 */
using System;
using System.IO;
using FMOD;
using UnityEngine;
using Debug = UnityEngine.Debug;
using FmodVersion = FMOD.VERSION;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// Shared FMOD Core runtime: one FMOD System, master ChannelGroup,
    /// virtual voice pool, and a logical playback clock measured in DSP
    /// samples. Master volume is applied to the master group; track and
    /// per-sound routing groups remain unowned here.
    /// </summary>
    internal sealed class FmodCoreAudioContext : IAudioClock, IDisposable
    {
        /// <summary>
        /// Serves as the software channel count, the init channel count, and the name-length
        /// argument passed to getDriverInfo.
        /// </summary>
        private const int MaximumVirtualChannels = 512;

        private FMOD.System _system;
        private ChannelGroup _masterGroup;
        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as native FMOD holds its
        /// function pointer; a delegate passed only as a temporary could be garbage-collected while
        /// callbacks still arrive.
        /// </summary>
        private readonly SYSTEM_CALLBACK _outputCallback;
        private readonly int _outputSampleRate;
        private readonly bool _noSoundNrt;
        /// <summary>
        /// Each event kind has a pair of counters: the total is bumped by the callback with
        /// Interlocked, and the reported count is touched only by ReportOutputEvents, so their
        /// difference is the number of events since the last Update.
        /// </summary>
        private int _deviceReinitializeCount;
        private int _reportedDeviceReinitializeCount;
        private int _outputUnderrunCount;
        private int _reportedOutputUnderrunCount;
        /// <summary>
        /// Starts with just the system-default entry, so OutputDevices is never empty before
        /// enumeration runs or in no-sound mode.
        /// </summary>
        private AudioOutputDeviceInfo[] _outputDevices = { AudioOutputDeviceInfo.SystemDefault };
        /// <summary>
        /// Raw DSP samples spent paused, subtracted from the raw clock to get logical time; at
        /// 48000 Hz a raw clock of 96000 with 24000 paused samples gives 1.5 s.
        /// </summary>
        private ulong _accumulatedPausedSamples;
        /// <summary>
        /// Raw clock read at the moment of PauseClock; ResumeClock adds the distance from here to
        /// its own reading.
        /// </summary>
        private ulong _pauseStartedRawClock;
        /// <summary>
        /// Logical time frozen at pause, returned by CurrentTime and LogicalTimeForRawClock until
        /// ResumeClock.
        /// </summary>
        private double _pausedLogicalTime;
        private bool _clockPaused;
        private bool _disposed;

        internal string SelectedOutputDeviceId { get; private set; } = string.Empty;
        internal string ActiveOutputDeviceId { get; private set; } = string.Empty;
        internal string ActiveOutputDeviceName { get; private set; } = string.Empty;

        public FmodCoreAudioContext(
            uint dspBufferLength = 0,
            bool noSoundNrt = false,
            string preferredOutputDeviceId = "")
        {
            _noSoundNrt = noSoundNrt;
            // A null preference becomes empty and whitespace is trimmed, so later case-insensitive
            // comparisons against GUID strings see the bare id.
            RequestedOutputDeviceId = preferredOutputDeviceId?.Trim() ?? string.Empty;
            try
            {
                Check(Factory.System_Create(out _system),
                    "create Core system");

                // Non-realtime no-sound output; device selection is skipped below and the active
                // device is reported as NO SOUND.
                if (noSoundNrt)
                    Check(_system.setOutput(OUTPUTTYPE.NOSOUND_NRT),
                        "select NRT test output");

                // Software channel count and DSP buffer size have to be set before init takes
                // effect.
                Check(_system.setSoftwareChannels(MaximumVirtualChannels),
                    "configure virtual channels");

                // Zero keeps FMOD's default buffer; otherwise the given length is used with four
                // buffers, e.g. 512 gives 512 x 4.
                if (dspBufferLength > 0)
                    Check(_system.setDSPBufferSize(dspBufferLength, 4),
                        "configure DSP buffer");

                // Driver selection happens before init so init opens the chosen device; an id that
                // matches no driver sets DeviceSelectionFallback and leaves FMOD on its default.
                if (!noSoundNrt && !string.IsNullOrWhiteSpace(RequestedOutputDeviceId))
                    SelectPreferredOutputDevice(RequestedOutputDeviceId);

                Check(_system.init(MaximumVirtualChannels, INITFLAGS.NORMAL,
                    IntPtr.Zero), "initialize Core system");

                // The delegate is stored before registration so the field holds the same instance
                // FMOD calls.
                _outputCallback = OnOutputEvent;
                Check(_system.setCallback(_outputCallback,
                        SYSTEM_CALLBACK_TYPE.DEVICEREINITIALIZE
                        | SYSTEM_CALLBACK_TYPE.OUTPUTUNDERRUN),
                    "register output-device diagnostics");

                Check(_system.getVersion(out uint runtimeVersion),
                    "query runtime version");
                // Compares the managed wrapper's header version with the loaded native library;
                // any difference fails construction, and the catch below disposes the partial
                // system.
                if (runtimeVersion != FmodVersion.number)
                    throw new InvalidOperationException(
                        $"FMOD header/runtime version mismatch: header 0x{FmodVersion.number:X8}, " +
                        $"runtime 0x{runtimeVersion:X8}.");

                // Only the mix rate is kept; it is the divisor and multiplier for every clock
                // conversion, so a non-positive value is rejected here.
                Check(_system.getSoftwareFormat(
                        out _outputSampleRate, out _, out _),
                    "query output format");
                if (_outputSampleRate <= 0)
                    throw new InvalidOperationException(
                        "FMOD reported an invalid output sample rate.");

                Check(_system.getMasterChannelGroup(out _masterGroup),
                    "query master channel group");

                // Enumeration and capture run after init, when the active driver is known; capture
                // can set DeviceSelectionFallback when the requested id is not the one FMOD
                // opened.
                RefreshOutputDevices();
                CaptureSelectedOutputDevice();
                if (DeviceSelectionFallback)
                    Debug.LogWarning(
                        $"[ProjectQuint Audio] Saved output device '{RequestedOutputDeviceId}' " +
                        $"is unavailable; using the macOS system default for this session.");

                Debug.Log($"[ProjectQuint Audio] {DescribeOutputDevice()}.");
            }
            catch
            {
                // Dispose checks hasHandle, so it works on a system that failed anywhere in setup;
                // the instance is left marked disposed.
                Dispose();
                throw;
            }
        }

        public string ClockId => "FMOD_DSP";
        public int OutputSampleRate => _outputSampleRate;

        public double CurrentTime
        {
            get
            {
                ThrowIfDisposed();
                // While paused the frozen value is returned; otherwise raw samples minus all
                // completed pauses, divided by the mix rate.
                return _clockPaused
                    ? _pausedLogicalTime
                    : LogicalSeconds(GetRawDspClock(), _accumulatedPausedSamples, _outputSampleRate);
            }
        }

        internal string RequestedOutputDeviceId { get; }
        internal bool DeviceSelectionFallback { get; private set; }
        internal System.Collections.Generic.IReadOnlyList<AudioOutputDeviceInfo> OutputDevices => _outputDevices;

        internal AudioOutputConfigurationSnapshot OutputConfiguration =>
            CaptureOutputConfiguration();

        internal FMOD.System System
        {
            get { ThrowIfDisposed(); return _system; }
        }

        internal ChannelGroup MasterGroup
        {
            get { ThrowIfDisposed(); return _masterGroup; }
        }

        internal ulong ScheduleAfter(double leadSeconds)
        {
            ThrowIfDisposed();
            // Negative leads clamp to zero and seconds round up to whole samples: 0.1 s at 48000
            // Hz is 4800 samples, so a raw clock of 100000 yields 104800. The result is a raw
            // clock, so paused time plays no part; checked throws on overflow.
            ulong leadSamples = (ulong)Math.Ceiling(
                Math.Max(0, leadSeconds) * _outputSampleRate);
            return checked(GetRawDspClock() + leadSamples);
        }

        /// <summary>
        /// No disposed check; while paused, every raw clock maps to the frozen pause time.
        /// </summary>
        internal double LogicalTimeForRawClock(ulong rawClock) =>
            _clockPaused
                ? _pausedLogicalTime
                : LogicalSeconds(rawClock, _accumulatedPausedSamples, _outputSampleRate);

        /// <summary>
        /// Inverse of LogicalSeconds, rounding up to whole samples: 2.0 s at 48000 Hz with 24000
        /// paused samples gives 120000. Only pauses already ended by ResumeClock are included in
        /// the offset.
        /// </summary>
        internal ulong RawClockForLogicalTime(double logicalTime)
        {
            ThrowIfDisposed();
            return checked((ulong)Math.Ceiling(
                              Math.Max(0, logicalTime) * _outputSampleRate)
                              + _accumulatedPausedSamples);
        }

        /// <summary>
        /// Freezes only the logical clock; no channel or group is paused here. A second call while
        /// paused does nothing, so the first pause point is kept.
        /// </summary>
        internal void PauseClock()
        {
            ThrowIfDisposed();
            if (_clockPaused)
                return;

            _pauseStartedRawClock = GetRawDspClock();
            _pausedLogicalTime = LogicalSeconds(
                _pauseStartedRawClock, _accumulatedPausedSamples, _outputSampleRate);
            _clockPaused = true;
        }

        internal void ResumeClock()
        {
            ThrowIfDisposed();
            if (!_clockPaused)
                return;

            ulong resumedClock = GetRawDspClock();
            // A raw clock lower than at pause adds nothing instead of underflowing; paused at
            // 96000 and resumed at 144000 adds 48000 samples, one second at 48000 Hz.
            if (resumedClock >= _pauseStartedRawClock)
                _accumulatedPausedSamples = checked(
                    _accumulatedPausedSamples
                    + resumedClock - _pauseStartedRawClock);
            _clockPaused = false;
        }

        /// <summary>
        /// Pumps FMOD, then logs and reacts to callback events counted since the previous call.
        /// </summary>
        internal void Update()
        {
            Check(_system.update(), "update Core system");
            ReportOutputEvents();
        }

        /// <summary>
        /// Out-of-range input is clamped to 0..1, so 1.5 sets full volume and -0.2 mutes.
        /// </summary>
        internal void SetMasterVolume(float normalizedVolume) =>
            Check(_masterGroup.setVolume(Mathf.Clamp01(normalizedVolume)),
                "set master volume");

        internal Sound CreateFileStream(string path)
        {
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("FMOD stream path is empty.", nameof(path));
            if (!File.Exists(path))
                throw new FileNotFoundException("FMOD stream file was not found.", path);

            // NONBLOCKING returns before the file is open, so callers poll GetOpenState until
            // ready; CREATESTREAM decodes while playing instead of loading the whole file.
            MODE mode = MODE.LOOP_OFF
                        | MODE._2D
                        | MODE.ACCURATETIME
                        | MODE.CREATESTREAM
                        | MODE.NONBLOCKING;

            Check(_system.createSound(path, mode, out Sound sound),
                $"open nonblocking stream '{path}'");
            return sound;
        }

        internal OPENSTATE GetOpenState(Sound sound, out uint bufferedPercent)
        {
            ThrowIfDisposed();
            if (!sound.hasHandle())
                throw new InvalidOperationException("FMOD stream sound is not prepared.");

            RESULT result = sound.getOpenState(
                out OPENSTATE state, out bufferedPercent, out _, out _);
            // ERR_NOTREADY is returned alongside the state instead of throwing; any other non-OK
            // result throws.
            if (result != RESULT.OK && result != RESULT.ERR_NOTREADY)
                Check(result, "query nonblocking stream state");

            return state;
        }

        internal Sound CreateFileSample(string path, out long decodedPcmBytes, out double durationSeconds)
        {
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("FMOD sample path is empty.", nameof(path));
            if (!File.Exists(path))
                throw new FileNotFoundException("FMOD sample file was not found.", path);

            // CREATESAMPLE decodes the whole file into memory at creation, so its decoded size can
            // be reported to the caller.
            MODE mode = MODE.LOOP_OFF
                        | MODE._2D
                        | MODE.ACCURATETIME
                        | MODE.CREATESAMPLE;

            Check(_system.createSound(path, mode, out Sound sound),
                $"create sample '{path}'");

            try
            {
                Check(sound.getLength(out uint pcmBytes, TIMEUNIT.PCMBYTES),
                    "query sample PCM size");
                Check(sound.getLength(out uint milliseconds, TIMEUNIT.MS),
                    "query sample duration");
                decodedPcmBytes = pcmBytes;
                // Duration has a floor of 0.01 s, so a file reporting 0 ms still yields a positive
                // duration.
                durationSeconds = Math.Max(0.01, milliseconds / 1000.0);
                return sound;
            }
            catch
            {
                // Releases the sound when a length query fails, so the caller never receives a
                // half-initialised handle.
                sound.release();
                sound.clearHandle();
                throw;
            }
        }

        internal Channel PlayScheduled(Sound sound, double leadSeconds, out ulong startRawClock)
        {
            ThrowIfDisposed();
            if (!sound.hasHandle())
                throw new InvalidOperationException("FMOD sound is not prepared.");

            // The channel is created paused on the master group so the delay below is in place
            // before it can produce sound; setDelay uses the parent's DSP clock, which is the
            // master group clock that GetRawDspClock reads.
            Check(_system.playSound(sound, _masterGroup, true, out Channel channel),
                "allocate playback channel");

            try
            {
                // The start sample is handed back so callers can map it to logical time with
                // LogicalTimeForRawClock.
                startRawClock = ScheduleAfter(leadSeconds);
                Check(channel.setDelay(startRawClock, 0, false),
                    "schedule playback channel");
                Check(channel.setPaused(false), "start playback channel");
                return channel;
            }
            catch
            {
                // Stops the paused channel if scheduling fails, so no allocated voice is left
                // behind.
                channel.stop();
                channel.clearHandle();
                throw;
            }
        }

        /// <summary>
        /// Takes an already computed raw clock, e.g. from RawClockForLogicalTime, letting several
        /// sounds share one start sample.
        /// </summary>
        internal Channel PlayScheduledAt(Sound sound, ulong startRawClock)
        {
            ThrowIfDisposed();
            if (!sound.hasHandle())
                throw new InvalidOperationException("FMOD sound is not prepared.");

            Check(_system.playSound(
                      sound, _masterGroup, true, out Channel channel),
                      "allocate scheduled channel");

            try
            {
                Check(channel.setDelay(startRawClock, 0, false),
                      "schedule playback channel");
                Check(channel.setPaused(false),
                      "start scheduled playback channel");
                return channel;
            }
            catch
            {
                channel.stop();
                channel.clearHandle();
                throw;
            }
        }

        internal Channel PlayImmediate(Sound sound)
        {
            ThrowIfDisposed();
            if (!sound.hasHandle())
                throw new InvalidOperationException("FMOD sound is not prepared.");

            // Starts unpaused with no delay, so playback begins at the next mix.
            Check(_system.playSound(sound, _masterGroup, false, out Channel channel),
                "play reactive keysound");
            return channel;
        }

        /// <summary>
        /// Idempotent; the callback is unregistered before close so no event arrives during
        /// teardown, and the master group handle is only cleared because FMOD owns it through the
        /// system.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            if (_system.hasHandle())
            {
                _system.setCallback(null, 0);
                _system.close();
                _system.release();
                _system.clearHandle();
            }
            _masterGroup.clearHandle();
        }

        internal static double LogicalSeconds(
            ulong rawClock, ulong pausedSamples, int sampleRate)
        {
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate));

            // A paused total above the raw clock yields zero rather than underflowing; 72000 raw
            // samples with 24000 paused at 48000 Hz give 1.0 s.
            ulong logicalSamples = rawClock >= pausedSamples
                                      ? rawClock - pausedSamples
                                      : 0;
            return logicalSamples / (double)sampleRate;
        }

        internal static void Check(RESULT result, string operation)
        {
            // The message carries the operation text and FMOD's own error string.
            if (result != RESULT.OK)
                throw new InvalidOperationException(
                    $"FMOD could not {operation}: {result} ({Error.String(result)})");
        }

        private ulong GetRawDspClock()
        {
            // The first output is the master group's own DSP clock; the parent clock is discarded.
            Check(_masterGroup.getDSPClock(out ulong clock, out _),
                "read DSP clock");
            return clock;
        }

        /// <summary>
        /// May run on an FMOD thread, so it only increments counters atomically; the type is a flag
        /// set, so both events are tested independently.
        /// </summary>
        private RESULT OnOutputEvent(
            System.IntPtr system,
            SYSTEM_CALLBACK_TYPE type,
            System.IntPtr commandData1,
            System.IntPtr commandData2,
            System.IntPtr userData)
        {
            if ((type & SYSTEM_CALLBACK_TYPE.DEVICEREINITIALIZE) != 0)
                global::System.Threading.Interlocked.Increment(ref _deviceReinitializeCount);
            if ((type & SYSTEM_CALLBACK_TYPE.OUTPUTUNDERRUN) != 0)
                global::System.Threading.Interlocked.Increment(ref _outputUnderrunCount);
            return RESULT.OK;
        }

        private void ReportOutputEvents()
        {
            // Volatile.Read pairs with the Interlocked increments in the callback; e.g. 5
            // underruns with 3 reported logs 2 new and 5 total.
            int deviceEvents = global::System.Threading.Volatile.Read(ref _deviceReinitializeCount);
            if (deviceEvents != _reportedDeviceReinitializeCount)
            {
                int newEvents = deviceEvents - _reportedDeviceReinitializeCount;
                _reportedDeviceReinitializeCount = deviceEvents;
                // A reinitialised device can change the driver list and active device, so both are
                // re-read before logging.
                RefreshOutputDevices();
                CaptureSelectedOutputDevice();
                Debug.LogWarning(
                    $"[ProjectQuint Audio] FMOD output device reinitialized {newEvents} time(s); " +
                    $"automatic device switching remains enabled. {DescribeOutputDevice()}.");
            }

            int underruns = global::System.Threading.Volatile.Read(ref _outputUnderrunCount);
            if (underruns != _reportedOutputUnderrunCount)
            {
                int newUnderruns = underruns - _reportedOutputUnderrunCount;
                _reportedOutputUnderrunCount = underruns;
                Debug.LogWarning(
                    $"[ProjectQuint Audio] FMOD output underrun detected {newUnderruns} time(s), " +
                    $"{underruns} total. Increase DSP BUFFER if this repeats.");
            }
        }

        internal void RefreshOutputDevices()
        {
            ThrowIfDisposed();
            if (_noSoundNrt)
            {
                _outputDevices = new[] { AudioOutputDeviceInfo.SystemDefault };
                return;
            }
            Check(_system.getNumDrivers(out int driverCount), "enumerate output devices");
            // The system-default entry always comes first, so list positions are not FMOD driver
            // indices, and drivers whose info fails are skipped with a warning.
            var devices = new System.Collections.Generic.List<AudioOutputDeviceInfo>(
                Math.Max(1, driverCount + 1)) { AudioOutputDeviceInfo.SystemDefault };
            for (int index = 0; index < driverCount; index++)
            {
                RESULT result = _system.getDriverInfo(
                    index, out string name, MaximumVirtualChannels,
                    out Guid driverId, out int systemRate,
                    out SPEAKERMODE _, out int speakerChannels);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning(
                        $"[ProjectQuint Audio] Could not inspect output device {index}: " +
                        $"{result} ({Error.String(result)}).");
                    continue;
                }
                // Ids are GUIDs in the hyphenated "D" format, the same form matched by
                // SelectPreferredOutputDevice and CaptureSelectedOutputDevice.
                devices.Add(new AudioOutputDeviceInfo(
                    driverId.ToString("D"), name, systemRate,
                    speakerChannels, false));
            }
            _outputDevices = devices.ToArray();
        }

        private void SelectPreferredOutputDevice(string preferredOutputDeviceId)
        {
            Check(_system.getNumDrivers(out int driverCount),
                "enumerate output devices before initialization");
            for (int index = 0; index < driverCount; index++)
            {
                if (_system.getDriverInfo(index, out Guid driverId, out _,
                        out _, out _) != RESULT.OK)
                    continue;
                // GUID strings are compared case-insensitively and the first matching driver is
                // selected.
                if (!string.Equals(
                        driverId.ToString("D"),
                        preferredOutputDeviceId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                Check(_system.setDriver(index),
                    $"select output device {preferredOutputDeviceId}");
                SelectedOutputDeviceId = driverId.ToString("D");
                return;
            }
            // No driver matched, so FMOD keeps its default and the selection is recorded as empty.
            DeviceSelectionFallback = true;
            SelectedOutputDeviceId = string.Empty;
        }

        private void CaptureSelectedOutputDevice()
        {
            if (_noSoundNrt)
            {
                SelectedOutputDeviceId = string.Empty;
                ActiveOutputDeviceId = string.Empty;
                ActiveOutputDeviceName = "NO SOUND";
                return;
            }
            // A failed driver query clears every id and sets the fallback flag, even when no
            // device was requested.
            if (_system.getDriver(out int selectedDriver) != RESULT.OK ||
                _system.getDriverInfo(
                    selectedDriver, out string driverName,
                    MaximumVirtualChannels, out Guid driverId,
                    out _, out _, out _) != RESULT.OK)
            {
                SelectedOutputDeviceId = string.Empty;
                ActiveOutputDeviceId = string.Empty;
                ActiveOutputDeviceName = string.Empty;
                DeviceSelectionFallback = true;
                return;
            }
            ActiveOutputDeviceId = driverId.ToString("D");
            ActiveOutputDeviceName = string.IsNullOrWhiteSpace(driverName)
                                         ? "UNKNOWN DEVICE"
                                         : driverName.Trim();
            // Fallback means a device was requested and a different one is active; an empty
            // request is never a fallback, and SelectedOutputDeviceId is the active id only when
            // the request matched.
            DeviceSelectionFallback = !string.Equals(
                ActiveOutputDeviceId, RequestedOutputDeviceId,
                StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(RequestedOutputDeviceId);
            SelectedOutputDeviceId = DeviceSelectionFallback
                                         || string.IsNullOrWhiteSpace(RequestedOutputDeviceId)
                                         ? string.Empty
                                         : ActiveOutputDeviceId;
        }

        private string DescribeOutputDevice()
        {
            var configuration = CaptureOutputConfiguration();
            return $"FMOD {configuration.OutputType} output '{configuration.DeviceName}', " +
                   $"mix {configuration.SampleRate:N0} Hz, " +
                   $"DSP {configuration.BufferLength} x {configuration.BufferCount}";
        }

        private AudioOutputConfigurationSnapshot CaptureOutputConfiguration()
        {
            Check(_system.getOutput(out OUTPUTTYPE outputType), "query output type");
            Check(_system.getDSPBufferSize(out uint bufferLength, out int bufferCount),
                "query FMOD DSP buffer");
            // Falls back to a fixed label when the driver query fails or the name is blank; the
            // snapshot records the FMOD-reported buffer length checked into an int.
            string deviceName = "default device";
            if (_system.getDriver(out int driverIndex) == RESULT.OK &&
                _system.getDriverInfo(driverIndex, out string driverName, 256,
                    out _, out _, out _, out _) == RESULT.OK &&
                !string.IsNullOrWhiteSpace(driverName))
                deviceName = driverName;
            return new AudioOutputConfigurationSnapshot(
                "FMOD_CORE",
                outputType.ToString(),
                deviceName,
                checked((int)bufferLength),
                bufferCount,
                _outputSampleRate,
                ActiveOutputDeviceId);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FmodCoreAudioContext));
        }
    }
}
