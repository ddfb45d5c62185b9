// Stands in for the FMOD Core API's C# wrapper: the Channel object (a voice that plays a sound).
using System;

namespace FMOD
{
    public struct Channel
    {
        private IntPtr handle;

        internal Channel(IntPtr handle)
        {
            this.handle = handle;
        }

        public bool hasHandle() => handle != IntPtr.Zero;

        public void clearHandle() => handle = IntPtr.Zero;

        /// <summary>Finds the live channel, brought up to the current clock; a channel that has
        /// ended, was stopped or was taken over reports why.</summary>
        private RESULT Find(out ChannelObject channel)
        {
            channel = Handles.Get<ChannelObject>(handle);
            if (channel == null) return RESULT.ERR_INVALID_HANDLE;
            if (channel.Stolen) return RESULT.ERR_CHANNEL_STOLEN;
            channel.Advance(channel.System.DspClock);
            if (channel.Stolen) return RESULT.ERR_CHANNEL_STOLEN;
            return channel.Ended ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT stop()
        {
            lock (Handles.Gate)
            {
                RESULT result = Find(out ChannelObject channel);
                if (result != RESULT.OK) return result;
                channel.End(false);
                return RESULT.OK;
            }
        }

        public RESULT setPaused(bool paused)
        {
            lock (Handles.Gate)
            {
                RESULT result = Find(out ChannelObject channel);
                if (result != RESULT.OK) return result;
                channel.Paused = paused;
                return RESULT.OK;
            }
        }

        public RESULT isPlaying(out bool isplaying)
        {
            isplaying = false;
            lock (Handles.Gate)
            {
                RESULT result = Find(out ChannelObject channel);
                if (result != RESULT.OK) return result;
                // A paused or not yet started channel still counts as playing.
                isplaying = true;
                return RESULT.OK;
            }
        }

        public RESULT setVolume(float volume)
        {
            lock (Handles.Gate)
            {
                RESULT result = Find(out ChannelObject channel);
                if (result != RESULT.OK) return result;
                channel.Volume = volume;
                return RESULT.OK;
            }
        }

        /// <summary>Schedules the channel on its parent's DSP clock: silent until dspclock_start,
        /// and at dspclock_end (when not zero) stopped, or paused if stopchannels is false.</summary>
        public RESULT setDelay(ulong dspclock_start, ulong dspclock_end, bool stopchannels)
        {
            lock (Handles.Gate)
            {
                RESULT result = Find(out ChannelObject channel);
                if (result != RESULT.OK) return result;
                channel.DelayStart = dspclock_start;
                channel.DelayEnd = dspclock_end;
                channel.DelayStopsChannel = stopchannels;
                return RESULT.OK;
            }
        }
    }
}
