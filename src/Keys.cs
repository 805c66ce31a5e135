using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace TellaDor.AudioCapture
{
    // Reports the state of one virtual key on stdout as 0 or 1 whenever it changes. A closed stdin ends the
    // process so the host never has to signal a stop.
    internal static class Keys
    {
        /// <summary>
        /// The high bit of the result means the key is down right now, regardless of which window
        /// has focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        public static int Run(int vk)
        {
            var stopped = new ManualResetEventSlim(false);
            var stop = new Thread(() =>
            {
                try
                {
                    Stream input = Console.OpenStandardInput();
                    byte[] scratch = new byte[16];
                    while (input.Read(scratch, 0, scratch.Length) > 0) { }
                }
                catch (IOException) { }
                stopped.Set();
            })
            { IsBackground = true };
            stop.Start();

            bool last = false;
            // A baseline 0 is written first so the host always has a state.
            Console.WriteLine("0");
            try
            {
                // Key changes are checked about every 10 ms, and the loop also stops within about
                // 10 ms of stdin closing.
                while (!stopped.Wait(10))
                {
                    bool down = (GetAsyncKeyState(vk) & 0x8000) != 0;
                    if (down == last) continue;
                    last = down;
                    Console.WriteLine(last ? "1" : "0");
                    Console.Out.Flush();
                }
            }
            catch (IOException) { }
            return 0;
        }
    }
}
