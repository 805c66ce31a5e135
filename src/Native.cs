/*
 * Declares the Windows entry points and audio engine COM interfaces used for process-loopback
 * capture. ActivateAudioInterfaceAsync takes an activation-parameters pointer, which can be a
 * PropVariantBlob whose data is an AudioClientActivationParams, and a completion handler. The
 * handler receives the operation, and GetActivateResult on it yields the activated interface as
 * IAudioClient. An IAudioClient is initialized with a WaveFormatEx and can signal an event from
 * CreateEvent that WaitForSingleObject waits on. GetService then yields the IAudioCaptureClient
 * whose GetBuffer and ReleaseBuffer hand over captured packets.
 */
using System;
using System.Runtime.InteropServices;

namespace TellaDor.AudioCapture
{
    // The Windows calls and audio engine interfaces that audio capture goes through.
    internal static class Native
    {
        /// <summary>
        /// Returns the creating thread id and writes the owning process id to processId, which maps
        /// a window to a process.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Returns IntPtr.Zero on failure; with manualReset false the event resets itself after
        /// releasing one wait.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);

        /// <summary>
        /// Returns 0 when the handle is signalled and 0x102 when the timeout passes first.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// A failed HRESULT throws, so an activation that Windows refuses ends up in Program's catch.
        /// </summary>
        [DllImport("Mmdevapi.dll", PreserveSig = false)]
        public static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation activationOperation);
    }

    /// <summary>
    /// The values are marshalled as an int, so they must keep the platform's numbering.
    /// </summary>
    internal enum ProcessLoopbackMode
    {
        IncludeTargetProcessTree = 0,
        ExcludeTargetProcessTree = 1,
    }

    /// <summary>
    /// Three 4-byte fields in declared order, 12 bytes in all; the blob's cbSize and pBlobData
    /// describe this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public ProcessLoopbackMode ProcessLoopbackMode;
    }

    // The PROPVARIANT layout for VT_BLOB.
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropVariantBlob
    {
        /// <summary>
        /// The tag and three reserved ushorts take 8 bytes, so cbSize sits at offset 8. On 64-bit
        /// the pointer is padded to offset 16, giving PROPVARIANT's 24 bytes.
        /// </summary>
        public ushort vt;
        public ushort wReserved1, wReserved2, wReserved3;
        public uint cbSize;
        public IntPtr pBlobData;
    }

    /// <summary>
    /// Pack = 2 keeps the struct at 18 bytes (2+2+4+4+2+2+2); default packing would pad it to 20.
    /// cbSize counts the extra bytes after it, 0 for plain PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    // The vtable order matters: every slot up to the last one called is declared.
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        /// <summary>
        /// bufferDuration and periodicity are in 100-nanosecond units; the format is passed by
        /// reference and read during the call.
        /// </summary>
        void Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, [In] ref WaveFormatEx format, IntPtr audioSessionGuid);
        void GetBufferSize(out uint frames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint frames);
        void IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
        void GetMixFormat(out IntPtr format);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr eventHandle);
        /// <summary>
        /// The service comes back as a plain object, and the caller casts it to the interface it
        /// asked for.
        /// </summary>
        void GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioCaptureClient
    {
        /// <summary>
        /// Each GetBuffer must be paired with a ReleaseBuffer before the next GetBuffer. A frame is
        /// nBlockAlign bytes, so a packet holds frames times nBlockAlign bytes.
        /// </summary>
        void GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong performanceCounter);
        void ReleaseBuffer(uint frames);
        void GetNextPacketSize(out uint frames);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// The call can succeed while activateResult holds a failing HRESULT, so the result has to
        /// be checked separately.
        /// </summary>
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceCompletionHandler
    {
        /// <summary>
        /// Called once when activation ends, which can be on another thread than the one that
        /// started it.
        /// </summary>
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    /// <summary>
    /// Has no methods; a completion handler that also implements it declares that it may be called
    /// from any thread.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAgileObject
    {
    }
}
