// Stands in for the FMOD Core API's C# wrapper: the ChannelGroup object (the master group).
using System;

namespace FMOD
{
    public struct ChannelGroup
    {
        private IntPtr handle;

        internal ChannelGroup(IntPtr handle)
        {
            this.handle = handle;
        }

        internal IntPtr Handle => handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        public void clearHandle() => handle = IntPtr.Zero;

        public RESULT setVolume(float volume)
        {
            lock (Handles.Gate)
            {
                ChannelGroupObject target = Handles.Get<ChannelGroupObject>(handle);
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                target.Volume = volume;
                return RESULT.OK;
            }
        }

        /// <summary>The mixer's clock in output samples; the master group's parent clock is the
        /// same clock.</summary>
        public RESULT getDSPClock(out ulong dspclock, out ulong parentclock)
        {
            dspclock = 0;
            parentclock = 0;
            lock (Handles.Gate)
            {
                ChannelGroupObject target = Handles.Get<ChannelGroupObject>(handle);
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (!target.System.Initialized) return RESULT.ERR_UNINITIALIZED;
                dspclock = target.System.DspClock;
                parentclock = dspclock;
                return RESULT.OK;
            }
        }
    }
}
