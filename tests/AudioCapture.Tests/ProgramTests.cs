/*
 * Checks the helper's process-level contract. Bad arguments exit with code 2 and an error word on
 * stderr. The update splash runs the installer named in a settings file with its tab-separated
 * arguments, then exits 0 once the marker file is gone.
 */
using System.IO;
using Xunit;

namespace TellaDor.AudioCapture.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// A key code of 256 is rejected as an unknown mode rather than a usage error, and
        /// --watch-window with one argument is too short.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "ERROR usage")]
        [InlineData(new[] { "--bogus", "5" }, "ERROR unknown_mode")]
        [InlineData(new[] { "--key-state", "256" }, "ERROR unknown_mode")]
        [InlineData(new[] { "--watch-window", "1" }, "ERROR usage")]
        public void ArgumentErrorsExitTwo(string[] args, string error)
        {
            using var helper = new Helper();
            var (code, _, stderr) = helper.Run(args);
            Assert.Equal(2, code);
            // StartsWith, since more text may follow the error word.
            Assert.StartsWith(error, stderr);
        }

        [Fact]
        public void UpdateSplashRunsTheInstallerAndClosesWhenTheMarkerGoes()
        {
            using var helper = new Helper();
            string script = Path.Combine(helper.Dir, "install.sh"), marker = Path.Combine(helper.Dir, "marker");
            string recorded = Path.Combine(helper.Dir, "args"), settings = Path.Combine(helper.Dir, "settings");
            // The script writes each argument on its own line and then deletes the marker, which
            // lets the splash close.
            File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{recorded}'\nrm -f '{marker}'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(marker, "");
            // The tab separator keeps "/opt/my app" as one argument despite its space, as the
            // recorded file shows.
            File.WriteAllLines(settings, new[] { "installer=" + script, "args=/S\t--dir\t/opt/my app", "marker=" + marker,
                "installing=Installing the update", "reopening=Opening the new version" });

            Assert.Equal(0, helper.Run("--update-splash", settings).Code);
            Assert.Equal("/S\n--dir\n/opt/my app\n", File.ReadAllText(recorded));
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void UpdateSplashWithUnreadableSettingsExitsTwo()
        {
            using var helper = new Helper();
            Assert.Equal(2, helper.Run("--update-splash", Path.Combine(helper.Dir, "missing")).Code);
        }
    }
}
