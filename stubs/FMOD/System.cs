// Stands in for the FMOD Core API's C# wrapper: Factory and the System object.
using System;
using System.IO;

namespace FMOD
{
    public static class Factory
    {
        public static RESULT System_Create(out System system)
        {
            var target = new SystemObject();
            target.Handle = Handles.Add(target);
            system = new System(target.Handle);
            return RESULT.OK;
        }
    }

    public struct System
    {
        /// <summary>The only output driver this machine offers.</summary>
        private const string DriverName = "Default Output";
        private static readonly Guid DriverGuid = new Guid("5f0c3c1e-7a0e-4d3b-9a43-6d6f0e7a2b10");

        private IntPtr handle;

        internal System(IntPtr handle)
        {
            this.handle = handle;
        }

        public bool hasHandle() => handle != IntPtr.Zero;

        public void clearHandle() => handle = IntPtr.Zero;

        private SystemObject Target => Handles.Get<SystemObject>(handle);

        public RESULT setOutput(OUTPUTTYPE output)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (target.Initialized) return RESULT.ERR_INITIALIZED;
                target.Output = output;
                return RESULT.OK;
            }
        }

        public RESULT getOutput(out OUTPUTTYPE output)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                output = target?.Output ?? OUTPUTTYPE.AUTODETECT;
                return target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
            }
        }

        public RESULT setSoftwareChannels(int numsoftwarechannels)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (target.Initialized) return RESULT.ERR_INITIALIZED;
                if (numsoftwarechannels < 0) return RESULT.ERR_INVALID_PARAM;
                // Stored but never read, so it limits nothing here, unlike FMOD, where it caps how
                // many voices are really mixed.
                target.SoftwareChannels = numsoftwarechannels;
                return RESULT.OK;
            }
        }

        public RESULT setDSPBufferSize(uint bufferlength, int numbuffers)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (target.Initialized) return RESULT.ERR_INITIALIZED;
                if (bufferlength == 0 || numbuffers < 2) return RESULT.ERR_INVALID_PARAM;
                target.BufferLength = bufferlength;
                target.BufferCount = numbuffers;
                return RESULT.OK;
            }
        }

        public RESULT getDSPBufferSize(out uint bufferlength, out int numbuffers)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                bufferlength = target?.BufferLength ?? 0;
                numbuffers = target?.BufferCount ?? 0;
                return target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
            }
        }

        /// <summary>
        /// Always one driver here, and getDriverInfo gives it a fixed name, GUID, 48000 Hz rate and
        /// two speakers, whereas FMOD reports the machine's real output devices.
        /// </summary>
        public RESULT getNumDrivers(out int numdrivers)
        {
            SystemObject target = Target;
            numdrivers = target == null ? 0 : 1;
            return target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT getDriverInfo(int id, out string name, int namelen, out Guid guid, out int systemrate,
            out SPEAKERMODE speakermode, out int speakermodechannels)
        {
            name = string.Empty;
            RESULT result = getDriverInfo(id, out guid, out systemrate, out speakermode, out speakermodechannels);
            if (result != RESULT.OK) return result;
            if (namelen <= 0) return RESULT.ERR_INVALID_PARAM;
            // The name is copied into a buffer of namelen bytes that ends with a terminator.
            name = DriverName.Length < namelen ? DriverName : DriverName.Substring(0, namelen - 1);
            return RESULT.OK;
        }

        public RESULT getDriverInfo(int id, out Guid guid, out int systemrate, out SPEAKERMODE speakermode,
            out int speakermodechannels)
        {
            guid = Guid.Empty;
            systemrate = 0;
            speakermode = SPEAKERMODE.STEREO;
            speakermodechannels = 0;
            if (Target == null) return RESULT.ERR_INVALID_HANDLE;
            if (id != 0) return RESULT.ERR_INVALID_PARAM;
            guid = DriverGuid;
            systemrate = SystemObject.DefaultSampleRate;
            speakermodechannels = 2;
            return RESULT.OK;
        }

        public RESULT setDriver(int driver)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (driver < -1 || driver > 0) return RESULT.ERR_INVALID_PARAM;
                // Both accepted values, -1 and 0, are stored as 0, so getDriver always hands back
                // 0.
                target.Driver = 0;
                return RESULT.OK;
            }
        }

        public RESULT getDriver(out int driver)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                driver = target?.Driver ?? 0;
                return target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
            }
        }

        public RESULT init(int maxchannels, INITFLAGS flags, IntPtr extradriverdata)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (target.Initialized) return RESULT.ERR_INITIALIZED;
                if (maxchannels <= 0) return RESULT.ERR_INVALID_PARAM;
                target.MaxChannels = maxchannels;
                var master = new ChannelGroupObject { System = target };
                master.Handle = Handles.Add(master);
                target.Master = master;
                target.Start();
                return RESULT.OK;
            }
        }

        public RESULT setCallback(SYSTEM_CALLBACK callback, SYSTEM_CALLBACK_TYPE callbackmask)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                // No device changes or underruns happen here, so the callback is kept but not called.
                target.Callback = callback;
                target.CallbackMask = callback == null ? 0 : callbackmask;
                return RESULT.OK;
            }
        }

        public RESULT getVersion(out uint version)
        {
            version = Target == null ? 0u : (uint)VERSION.number;
            return Target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT getSoftwareFormat(out int samplerate, out SPEAKERMODE speakermode, out int numrawspeakers)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                samplerate = target?.SampleRate ?? 0;
                speakermode = SPEAKERMODE.STEREO;
                numrawspeakers = 0;
                return target == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
            }
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                channelgroup = default;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.Initialized) return RESULT.ERR_UNINITIALIZED;
                channelgroup = new ChannelGroup(target.Master.Handle);
                return RESULT.OK;
            }
        }

        public RESULT update()
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.Initialized) return RESULT.ERR_UNINITIALIZED;
                target.Update();
                return RESULT.OK;
            }
        }

        /// <summary>Opens a sound from a file path.</summary>
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            SoundObject created;
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.Initialized) return RESULT.ERR_UNINITIALIZED;
                if (string.IsNullOrEmpty(name) || (mode & MODE.OPENMEMORY) != 0) return RESULT.ERR_INVALID_PARAM;
                created = NewSound(target, mode);
            }
            bool nonBlocking = (mode & MODE.NONBLOCKING) != 0;
            string path = name;
            // The whole file is read at open even with CREATESTREAM, and for a sample the decoded
            // audio is dropped once decoding succeeds, whereas FMOD reads a stream piece by piece
            // while it plays and keeps a sample's decoded data.
            created.StartOpen(() => File.ReadAllBytes(path), (mode & MODE.CREATESTREAM) != 0, nonBlocking);
            return Finish(created, nonBlocking, out sound);
        }

        /// <summary>Opens a sound from memory: with OPENMEMORY, exinfo.length bytes of data.</summary>
        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            sound = default;
            SoundObject created;
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.Initialized) return RESULT.ERR_UNINITIALIZED;
                if (data == null || (mode & MODE.OPENMEMORY) == 0 ||
                    exinfo.cbsize != global::System.Runtime.InteropServices.Marshal.SizeOf<CREATESOUNDEXINFO>() ||
                    exinfo.length == 0 || exinfo.length > data.Length)
                    return RESULT.ERR_INVALID_PARAM;
                created = NewSound(target, mode);
            }
            bool nonBlocking = (mode & MODE.NONBLOCKING) != 0;
            // The data is copied at once, as FMOD does for OPENMEMORY.
            byte[] copy = new byte[exinfo.length];
            Array.Copy(data, copy, copy.Length);
            created.StartOpen(() => copy, (mode & MODE.CREATESTREAM) != 0, nonBlocking);
            return Finish(created, nonBlocking, out sound);
        }

        private static SoundObject NewSound(SystemObject target, MODE mode)
        {
            var created = new SoundObject { System = target, Mode = mode };
            created.Handle = Handles.Add(created);
            target.Sounds.Add(created);
            return created;
        }

        /// <summary>A blocking open that failed hands back no sound; a nonblocking one reports
        /// its result later through getOpenState.</summary>
        private static RESULT Finish(SoundObject created, bool nonBlocking, out Sound sound)
        {
            sound = default;
            lock (Handles.Gate)
            {
                if (!nonBlocking && created.OpenResult != RESULT.OK)
                {
                    created.System.Sounds.Remove(created);
                    Handles.Remove(created.Handle);
                    return created.OpenResult;
                }
                sound = new Sound(created.Handle);
                return RESULT.OK;
            }
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.Initialized) return RESULT.ERR_UNINITIALIZED;
                SoundObject played = Handles.Get<SoundObject>(sound.Handle);
                if (played == null || played.System != target) return RESULT.ERR_INVALID_HANDLE;
                if (played.State == OPENSTATE.LOADING) return RESULT.ERR_NOTREADY;
                if (played.State == OPENSTATE.ERROR) return played.OpenResult;
                // The group is only checked for validity: the new channel is never attached to it
                // or to the master, so group volume has no effect on it, whereas FMOD routes the
                // channel through that group.
                if (channelgroup.hasHandle() && Handles.Get<ChannelGroupObject>(channelgroup.Handle) == null)
                    return RESULT.ERR_INVALID_HANDLE;
                // Voices are taken over by age alone here, first in the list, while FMOD chooses
                // the least important voice by priority and audibility; channels that have already
                // finished are cleared first so they free their slots before the count is checked.
                target.AdvanceChannels();
                // With every virtual voice in use, the oldest one is taken over.
                if (target.Channels.Count >= target.MaxChannels)
                    target.Channels[0].End(true);
                var created = new ChannelObject(target, played, paused);
                created.Handle = Handles.Add(created);
                target.Channels.Add(created);
                channel = new Channel(created.Handle);
                return RESULT.OK;
            }
        }

        public RESULT close()
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                target.Stop();
                return RESULT.OK;
            }
        }

        public RESULT release()
        {
            lock (Handles.Gate)
            {
                SystemObject target = Target;
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                target.Stop();
                foreach (SoundObject owned in target.Sounds) Handles.Remove(owned.Handle);
                target.Sounds.Clear();
                if (target.Master != null) Handles.Remove(target.Master.Handle);
                Handles.Remove(target.Handle);
                return RESULT.OK;
            }
        }
    }
}
