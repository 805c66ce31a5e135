/*
 * Each test writes desktop file lines with Helper.Write, starts the helper, and reads its output
 * line by line. Lines written before Start set the state the helper first sees. Rewriting the file
 * while it runs changes what it reports next, so reads must follow writes in order. Each process
 * is ended by closing stdin with Helper.Exit, and every test expects exit code 0.
 */
using System.Diagnostics;
using Xunit;

namespace TellaDor.AudioCapture.Tests
{
    // The modes that ask the Windows desktop, here the stand-in's desktop file.
    public class DesktopTests
    {
        [Fact]
        public void KeyStateReportsEachChange()
        {
            using var helper = new Helper();
            // Only a cursor line, so no key is down when the helper starts.
            helper.Write("cursor 0 0");
            using Process process = helper.Start("--key-state", "65");
            helper.Write("key 65");
            // The first report is the state before the key line is read (0); the second is key 65
            // going down (1).
            Assert.Equal("0", Helper.Line(process.StandardOutput));
            Assert.Equal("1", Helper.Line(process.StandardOutput));
            // The file is replaced whole, so key 65 is no longer listed and the next report is 0.
            helper.Write("key 66");
            Assert.Equal("0", Helper.Line(process.StandardOutput));
            Assert.Equal(0, Helper.Exit(process));
        }

        // The windows that must not block: the owner's, one not excluded, cloaked, minimized, under 1% of
        // the monitor, on another monitor, and the foreground one while a game is in quiet fullscreen.
        private static readonly string[] Screen =
        {
            "monitor 0 0 1000 500", "monitor 1000 0 2000 500", "cursor 250 100", "notify 3", "foreground 9",
            "window 1 900 600 100 800 300 visible,excluded Own overlay",
            "window 2 901 100 50 300 250 visible,excluded Other overlay",
            "window 3 901 0 0 1000 500 visible Plain",
            "window 4 901 0 0 500 500 visible,excluded,cloaked Cloaked",
            "window 5 901 0 0 500 500 visible,minimized,excluded Minimized",
            "window 6 901 10 10 20 20 visible,excluded Tiny",
            "window 7 901 1200 0 1500 300 visible,excluded Elsewhere",
            "window 8 901 900 400 1100 600 visible,excluded Straddling",
            "window 9 901 0 0 1000 500 visible,excluded Game",
        };

        /// <summary>
        /// Coordinates are divided by the monitor's size. The cursor at 250,100 on the 1000 by 500
        /// monitor gives 0.25 and 0.2, and the 12 by 20 arrow gives 0.012 and 0.04. Window 2 gives
        /// 0.1, 0.1, 0.2, 0.4. Window 8 is cut to the monitor, 900..1000 by 400..500, which gives
        /// 0.9, 0.8, 0.1, 0.2.
        /// </summary>
        [Fact]
        public void WatchScreenSendsTheCursorArrowAndOtherProcessesExcludedWindows()
        {
            using var helper = new Helper();
            helper.Write(Screen);
            using Process process = helper.Start("--watch-screen", "10", "10", "900");
            Assert.Equal("READY", Helper.Line(process.StandardError));
            // The arrow is the stand-in's drawn cursor, 12 by 20 pixels from its hotspot.
            Assert.Equal("{\"c\":[0,0.25,0.2],\"a\":[0,0,0.012,0.04],\"b\":[[0.1,0.1,0.2,0.4],[0.9,0.8,0.1,0.2]]}",
                Helper.Line(process.StandardOutput));
            // Cloned so the shared static array stays unchanged for the other tests.
            string[] moved = (string[])Screen.Clone();
            // 1500/1000 = 1.5 and 250/500 = 0.5, with monitor index 1; only the prefix is checked,
            // so the hidden arrow's output is not pinned.
            moved[2] = "cursor 1500 250 hidden";
            helper.Write(moved);
            Assert.StartsWith("{\"c\":[1,1.5,0.5],", Helper.Line(process.StandardOutput));
            Assert.Equal(0, Helper.Exit(process));
        }

        /// <summary>
        /// Window 2 spans 100..300 by 50..250. The cursor gives (250−100)/200 = 0.75 and
        /// (100−50)/200 = 0.25, and the arrow gives 12/200 = 0.06 and 20/200 = 0.1.
        /// </summary>
        [Fact]
        public void WatchWindowSendsTheCursorWithinTheWindow()
        {
            using var helper = new Helper();
            helper.Write(Screen);
            using Process process = helper.Start("--watch-window", "2", "900");
            Assert.Equal("{\"c\":[0,0.75,0.25],\"a\":[0,0,0.06,0.1],\"b\":[]}", Helper.Line(process.StandardOutput));
            Assert.Equal(0, Helper.Exit(process));
        }

        [Fact]
        public void NotifyStatePrintsTheState()
        {
            using var helper = new Helper();
            helper.Write("notify 3");
            var (code, output, _) = helper.Run("--notify-state");
            Assert.Equal((0, "3\n"), (code, output));
        }

        [Fact]
        public void ListMinimizedLeavesOutThePidAndRestoreBringsAWindowBack()
        {
            using var helper = new Helper();
            // Window 12 belongs to process 900, 13 is not minimized, 14 is not visible and 15 has
            // no title, so only 11 and 16 are listed.
            helper.Write("window 11 700 0 0 100 100 visible,minimized Mail", "window 12 900 0 0 100 100 visible,minimized Host",
                "window 13 700 0 0 100 100 visible Open", "window 14 700 0 0 100 100 minimized Hidden",
                "window 15 700 0 0 100 100 visible,minimized", "window 16 701 0 0 100 100 visible,minimized Player");
            var (code, output, error) = helper.Run("--list-minimized", "900");
            Assert.Equal((0, "11\tMail\n16\tPlayer\n"), (code, output));
            Assert.Equal(0, helper.Run("--restore", "16").Code);
            // The restored window is no longer minimized, so it drops out of the list.
            Assert.Equal("11\tMail\n", helper.Run("--list-minimized", "900").Out);
            (code, _, error) = helper.Run("--restore", "99");
            Assert.Equal((3, "ERROR window_not_found\n"), (code, error));
        }
    }
}
