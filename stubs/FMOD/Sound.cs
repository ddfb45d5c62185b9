// Stands in for the FMOD Core API's C# wrapper: the Sound object.
using System;

namespace FMOD
{
    public struct Sound
    {
        private IntPtr handle;

        internal Sound(IntPtr handle)
        {
            this.handle = handle;
        }

        internal IntPtr Handle => handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        public void clearHandle() => handle = IntPtr.Zero;

        public RESULT getLength(out uint length, TIMEUNIT lengthtype)
        {
            length = 0;
            lock (Handles.Gate)
            {
                SoundObject target = Handles.Get<SoundObject>(handle);
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                if (target.State == OPENSTATE.LOADING) return RESULT.ERR_NOTREADY;
                if (target.State == OPENSTATE.ERROR) return target.OpenResult;
                long frames = target.Info.FrameCount;
                switch (lengthtype)
                {
                    case TIMEUNIT.MS:
                        length = (uint)Math.Min(uint.MaxValue, frames * 1000L / target.Info.SampleRate);
                        return RESULT.OK;
                    case TIMEUNIT.PCMBYTES:
                        length = (uint)Math.Min(uint.MaxValue,
                            frames * target.Info.Channels * target.Info.BytesPerSample);
                        return RESULT.OK;
                    default:
                        return RESULT.ERR_INVALID_PARAM;
                }
            }
        }

        public RESULT getOpenState(out OPENSTATE openstate, out uint percentbuffered, out bool starving,
            out bool diskbusy)
        {
            openstate = OPENSTATE.ERROR;
            percentbuffered = 0;
            starving = false;
            diskbusy = false;
            lock (Handles.Gate)
            {
                SoundObject target = Handles.Get<SoundObject>(handle);
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                openstate = target.State;
                diskbusy = target.State == OPENSTATE.LOADING;
                percentbuffered = target.State == OPENSTATE.READY ? 100u : 0u;
                // A failed nonblocking open reports its error here.
                return target.State == OPENSTATE.ERROR ? target.OpenResult : RESULT.OK;
            }
        }

        /// <summary>
        /// Releases at once even while a nonblocking open is still loading, whereas FMOD blocks the
        /// release until that open completes; here the background open goes on and writes its
        /// result to an object no handle reaches.
        /// </summary>
        public RESULT release()
        {
            lock (Handles.Gate)
            {
                SoundObject target = Handles.Get<SoundObject>(handle);
                if (target == null) return RESULT.ERR_INVALID_HANDLE;
                // Channels playing the sound stop with it.
                foreach (ChannelObject channel in target.System.Channels.ToArray())
                {
                    if (channel.Sound == target) channel.End(false);
                }
                target.System.Sounds.Remove(target);
                Handles.Remove(target.Handle);
                return RESULT.OK;
            }
        }
    }
}
