using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TellaDor.AudioCapture.Tests
{
    // Audio capture through the audio engine's stand-in, which plays the desktop file's PCM files.
    public class CaptureTests
    {
        private const int Length = 19200; // 100 ms of 48 kHz 16-bit stereo

        // A sound that tells its sources apart: each sample holds the seed and its own position.
        private static byte[] Sound(Helper helper, int pid, int seed)
        {
            byte[] sound = Enumerable.Range(0, Length).Select(i => (byte)(i % 2 == 0 ? i / 2 * seed : seed)).ToArray();
            File.WriteAllBytes(Path.Combine(helper.Dir, pid + ".raw"), sound);
            return sound;
        }

        private static string Audio(Helper helper, int pid) => $"audio {pid} {Path.Combine(helper.Dir, pid + ".raw")}";

        // Reads what the helper captures as the desktop app does: stdout up to the given length, then
        // stdin closes.
        private static byte[] Capture(Helper helper, string mode, string target, int length)
        {
            using Process process = helper.Start(mode, target);
            Assert.Equal("READY", Helper.Line(process.StandardError));
            var read = new byte[length];
            Task<int> done = process.StandardOutput.BaseStream.ReadAtLeastAsync(read, length).AsTask();
            Assert.True(done.Wait(10000), "too little audio in time");
            Assert.Equal(0, Helper.Exit(process));
            return read;
        }

        [Fact]
        public void IncludePidCapturesTheTargetFromItsStartAndSilenceAfter()
        {
            using var helper = new Helper();
            byte[] sound = Sound(helper, 41, 3);
            Sound(helper, 42, 5);
            helper.Write(Audio(helper, 41), Audio(helper, 42));
            byte[] captured = Capture(helper, "--include-pid", "41", Length * 2);
            Assert.Equal(sound, captured.Take(Length));
            Assert.All(captured.Skip(Length), value => Assert.Equal(0, value));
        }

        [Fact]
        public void IncludeWindowCapturesTheWindowsProcess()
        {
            using var helper = new Helper();
            byte[] sound = Sound(helper, 41, 3);
            helper.Write("window 7 41 0 0 100 100 visible Player", Audio(helper, 41));
            Assert.Equal(sound, Capture(helper, "--include-window", "7", Length));
            var (code, _, error) = helper.Run("--include-window", "8");
            Assert.Equal((3, "ERROR window_not_found\n"), (code, error));
        }

        [Fact]
        public void ExcludePidCapturesTheOtherProcesses()
        {
            using var helper = new Helper();
            Sound(helper, 41, 3);
            byte[] other = Sound(helper, 42, 5);
            helper.Write(Audio(helper, 41), Audio(helper, 42));
            Assert.Equal(other, Capture(helper, "--exclude-pid", "41", Length));
        }
    }
}
