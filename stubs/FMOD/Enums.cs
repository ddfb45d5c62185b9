// Stands in for the FMOD Core API's C# wrapper: the result codes, flags, enums, structs and
// delegate that the game uses.
using System;
using System.Runtime.InteropServices;

namespace FMOD
{
    public static class VERSION
    {
        /// <summary>The version of these headers; the stand-in engine reports the same.</summary>
        public const int number = 0x00020300;
    }

    /// <summary>
    /// Numbered 0 to 8 in the order listed, unlike FMOD, which has many more result codes and gives
    /// most of these other numbers.
    /// </summary>
    public enum RESULT : int
    {
        OK,
        ERR_CHANNEL_STOLEN,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT,
        ERR_INITIALIZED,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_NOTREADY,
        ERR_UNINITIALIZED,
    }

    [Flags]
    public enum MODE : uint
    {
        LOOP_OFF = 0x00000001,
        _2D = 0x00000008,
        CREATESTREAM = 0x00000080,
        CREATESAMPLE = 0x00000100,
        OPENMEMORY = 0x00000800,
        ACCURATETIME = 0x00004000,
        NONBLOCKING = 0x00010000,
    }

    public enum TIMEUNIT : uint
    {
        MS = 0x00000001,
        PCMBYTES = 0x00000004,
    }

    public enum OPENSTATE : int
    {
        READY,
        LOADING,
        ERROR,
    }

    public enum OUTPUTTYPE : int
    {
        AUTODETECT,
        NOSOUND_NRT,
    }

    public enum SPEAKERMODE : int
    {
        STEREO,
    }

    [Flags]
    public enum INITFLAGS : uint
    {
        NORMAL = 0x00000000,
    }

    [Flags]
    public enum SYSTEM_CALLBACK_TYPE : uint
    {
        DEVICEREINITIALIZE = 0x00000004,
        OUTPUTUNDERRUN = 0x00000400,
    }

    public delegate RESULT SYSTEM_CALLBACK(IntPtr system, SYSTEM_CALLBACK_TYPE type, IntPtr commanddata1,
        IntPtr commanddata2, IntPtr userdata);

    /// <summary>
    /// Has only two fields, so its Marshal.SizeOf, which createSound requires in cbsize, is smaller
    /// than the size of FMOD's full structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CREATESOUNDEXINFO
    {
        /// <summary>Size of this structure; must be set to Marshal.SizeOf of it.</summary>
        public int cbsize;
        /// <summary>With OPENMEMORY: the number of bytes of the data that hold the sound.</summary>
        public uint length;
    }

    public static class Error
    {
        public static string String(RESULT errcode)
        {
            switch (errcode)
            {
                case RESULT.OK: return "No errors.";
                case RESULT.ERR_CHANNEL_STOLEN: return "The specified channel has been reused to play another sound.";
                case RESULT.ERR_FILE_NOTFOUND: return "File not found.";
                case RESULT.ERR_FORMAT: return "Unsupported file or audio format.";
                case RESULT.ERR_INITIALIZED: return "Cannot call this command after System::init.";
                case RESULT.ERR_INVALID_HANDLE: return "An invalid object handle was used.";
                case RESULT.ERR_INVALID_PARAM: return "An invalid parameter was passed to this function.";
                case RESULT.ERR_NOTREADY: return "Operation could not be performed because specified sound/DSP connection is not ready.";
                case RESULT.ERR_UNINITIALIZED: return "This command failed because System::init or System::setDriver was not called.";
                default: return "Unknown error.";
            }
        }
    }
}
