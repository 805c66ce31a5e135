/*
 * Runs one of several helper modes chosen by the first argument, and otherwise captures the audio
 * of one process tree through process loopback and streams it to stdout as raw PCM. For capture,
 * Main resolves a target pid from a window handle or a number, and Activate obtains an
 * IAudioClient. Main then sets it up for event-driven 48 kHz 16-bit stereo, writes READY to stderr
 * and drains packets on each wake until stdin ends. Failures print an ERROR line and return a
 * stage code: 2 arguments, 3 window lookup, 4 activation, 5 initialization or start, 6 capture.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TellaDor.AudioCapture
{
    internal static class Program
    {
        private const int SampleRate = 48000;
        private const int Channels = 2;
        private const int BytesPerFrame = 4; // 16-bit stereo

        private static int Main(string[] args)
        {
            // Matched on the prefix alone, before any argument count check, since the watch modes
            // take three or four arguments and Watch.Run checks them itself.
            if (args.Length > 0 && args[0].StartsWith("--watch-")) return Watch.Run(args);
            if (args.Length == 1 && args[0] == "--notify-state")
            {
                Console.WriteLine(Watch.NotifyState());
                return 0;
            }
            uint affinityPid;
            if (args.Length == 2 && args[0] == "--list-minimized" && uint.TryParse(args[1], out affinityPid))
                return Windows.List(affinityPid);
            long restore;
            if (args.Length == 2 && args[0] == "--restore" && long.TryParse(args[1], out restore))
                return Windows.Restore(restore);
            if (args.Length == 2 && args[0] == "--update-splash")
                return UpdateSplash.Run(args[1]);
            int key;
            // Only codes 1 to 255 are accepted; anything else falls through to the capture parsing
            // and fails there with code 2.
            if (args.Length == 2 && args[0] == "--key-state" && int.TryParse(args[1], out key) && key > 0 && key < 256)
                return Keys.Run(key);
            long filterTarget;
            // Every remaining mode needs exactly two arguments with a numeric second one, so for
            // example --include-pid abc fails here before the mode name is looked at.
            if (args.Length != 2 || !long.TryParse(args[1], out filterTarget))
                return Fail(2, "usage: --include-window HWND | --exclude-pid PID");
            uint pid;
            ProcessLoopbackMode mode;
            if (args[0] == "--include-window")
            {
                Native.GetWindowThreadProcessId(new IntPtr(filterTarget), out pid);
                if (pid == 0) return Fail(3, "window_not_found");
                mode = ProcessLoopbackMode.IncludeTargetProcessTree;
            }
            else if (args[0] == "--include-pid") { pid = (uint)filterTarget; mode = ProcessLoopbackMode.IncludeTargetProcessTree; }
            else if (args[0] == "--exclude-pid") { pid = (uint)filterTarget; mode = ProcessLoopbackMode.ExcludeTargetProcessTree; }
            else return Fail(2, "unknown_mode");

            IAudioClient client;
            try { client = Activate(pid, mode); }
            catch (Exception error) { return Fail(4, "unsupported " + error.Message); }

            // The average byte rate follows from the frame size: 48000 frames per second times 4
            // bytes is 192000.
            var format = new WaveFormatEx
            {
                wFormatTag = 1, // PCM
                nChannels = Channels,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = 16,
                nBlockAlign = BytesPerFrame,
                nAvgBytesPerSec = SampleRate * BytesPerFrame,
                cbSize = 0,
            };
            IntPtr readyEvent = Native.CreateEvent(IntPtr.Zero, false, false, null);
            // Loopback, event callback, PCM auto-conversion and default-quality resampling.
            const uint LoopbackFlags = 0x88060000;
            IAudioCaptureClient capture;
            try
            {
                // 200 ms buffer, in 100 ns units.
                client.Initialize(0, LoopbackFlags, 200_0000, 0, ref format, IntPtr.Zero);
                // Called after Initialize, which has to have set the event-callback flag first;
                // any failure from Initialize through Start returns code 5.
                client.SetEventHandle(readyEvent);
                Guid captureIid = typeof(IAudioCaptureClient).GUID;
                object service;
                client.GetService(ref captureIid, out service);
                capture = (IAudioCaptureClient)service;
                client.Start();
            }
            catch (Exception error)
            {
                return Fail(5, "start " + error.Message);
            }

            var stopped = new ManualResetEventSlim(false);
            // Reading stdin to its end or to an IOException is the only stop signal; as a
            // background thread it never keeps the process alive.
            Thread stop = new Thread(() =>
            {
                try
                {
                    Stream input = Console.OpenStandardInput();
                    byte[] scratch = new byte[64];
                    while (input.Read(scratch, 0, scratch.Length) > 0) { } // any EOF ends capture
                }
                catch (IOException) { }
                stopped.Set();
            }) { IsBackground = true };
            stop.Start();
            Console.Error.WriteLine("READY");
            Stream output = Console.OpenStandardOutput();
            // 38400 is 48000 × 4 bytes × 0.2 s; a larger packet replaces the array below, and it
            // never shrinks back.
            byte[] page = new byte[38400]; // 200 ms of 48 kHz 16-bit stereo
            try
            {
                while (!stopped.IsSet)
                {
                    // Wakes at least every 100 ms so a stop is noticed while no audio arrives.
                    Native.WaitForSingleObject(readyEvent, 100);
                    // Drains every pending packet per wake; each GetBuffer is paired with
                    // ReleaseBuffer before the copy is written, so the engine buffer is returned
                    // before the possibly blocking stdout write.
                    for (;;)
                    {
                        uint packet;
                        capture.GetNextPacketSize(out packet);
                        if (packet == 0) break;
                        IntPtr data;
                        uint frames;
                        uint flags;
                        ulong position, performance;
                        capture.GetBuffer(out data, out frames, out flags, out position, out performance);
                        int bytes = (int)frames * BytesPerFrame;
                        if (bytes > page.Length) page = new byte[bytes];
                        // Silent packets are written as zeros of the same length, so a 480-frame
                        // silent packet still yields 1920 bytes and the stream keeps its timing.
                        if ((flags & 0x2) != 0) // silent
                            Array.Clear(page, 0, bytes);
                        else
                            Marshal.Copy(data, page, 0, bytes);
                        capture.ReleaseBuffer(frames);
                        output.Write(page, 0, bytes);
                    }
                    output.Flush();
                }
            }
            catch (IOException) { }
            catch (Exception error)
            {
                return Fail(6, "capture " + error.Message);
            }
            finally { try { client.Stop(); } catch { } }
            return 0;
        }

        private static int Fail(int code, string reason)
        {
            Console.Error.WriteLine("ERROR " + reason);
            return code;
        }

        /// <summary>
        /// Packs the activation parameters into unmanaged memory, wraps them in a blob PROPVARIANT
        /// pointing there, and starts asynchronous activation of the loopback device. It waits up
        /// to 5 s for the callback, then throws on timeout or a failed HRESULT, which Main turns
        /// into code 4. Both allocations are freed only after the result is read.
        /// </summary>
        private static IAudioClient Activate(uint pid, ProcessLoopbackMode mode)
        {
            var activation = new AudioClientActivationParams
            {
                ActivationType = 1, // process loopback
                TargetProcessId = pid,
                ProcessLoopbackMode = mode,
            };
            int size = Marshal.SizeOf(activation);
            IntPtr paramsBuffer = Marshal.AllocHGlobal(size);
            IntPtr propVariant = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariantBlob)));
            try
            {
                Marshal.StructureToPtr(activation, paramsBuffer, false);
                Marshal.StructureToPtr(new PropVariantBlob
                {
                    vt = 65, // VT_BLOB
                    cbSize = (uint)size,
                    pBlobData = paramsBuffer,
                }, propVariant, false);
                var handler = new CompletionHandler();
                IActivateAudioInterfaceAsyncOperation operation;
                Native.ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID, propVariant, handler, out operation);
                if (!handler.Done.Wait(5000)) throw new TimeoutException("activation timed out");
                int hr;
                object unknown;
                handler.Operation.GetActivateResult(out hr, out unknown);
                Marshal.ThrowExceptionForHR(hr);
                return (IAudioClient)unknown;
            }
            finally
            {
                Marshal.FreeHGlobal(propVariant);
                Marshal.FreeHGlobal(paramsBuffer);
            }
        }

        /// <summary>
        /// IAgileObject marks the handler as callable from any apartment, since the completion can
        /// arrive on another thread than the one waiting on Done.
        /// </summary>
        private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public IActivateAudioInterfaceAsyncOperation Operation;
            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
            {
                // Operation is stored before Done is set, so Activate reads it only once it is
                // assigned.
                Operation = operation;
                Done.Set();
            }
        }
    }
}
