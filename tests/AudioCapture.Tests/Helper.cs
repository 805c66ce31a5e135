using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// The capture stand-in runs in real time, so the tests run one at a time to keep its pace.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaDor.AudioCapture.Tests
{
    // Starts the built helper under mono as the desktop app does, with the Windows stand-in from stubs/
    // and a desktop file of the test's own.
    internal sealed class Helper : IDisposable
    {
        private static readonly string Root = FindRoot();
        public readonly string Dir = Directory.CreateTempSubdirectory("audiocapture").FullName;
        public string Desktop => Path.Combine(Dir, "desktop.txt");

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "Makefile"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // Replaced whole, so the stand-in never reads half a file.
        public void Write(params string[] lines)
        {
            File.WriteAllLines(Desktop + ".tmp", lines);
            File.Move(Desktop + ".tmp", Desktop, true);
        }

        public Process Start(params string[] args)
        {
            var start = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "AudioCapture.exe"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["MONO_CONFIG"] = Path.Combine(Root, "stubs", "mono.config");
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            start.Environment["STUB_DESKTOP"] = Desktop;
            return Process.Start(start);
        }

        public (int Code, string Out, string Error) Run(params string[] args)
        {
            using Process process = Start(args);
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the helper did not exit");
            return (process.ExitCode, output.Result, error.Result);
        }

        public static string Line(StreamReader reader)
        {
            Task<string> line = reader.ReadLineAsync();
            Assert.True(line.Wait(10000), "no line in time");
            return line.Result;
        }

        public static int Exit(Process process)
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(10000), "the helper did not exit after stdin closed");
            return process.ExitCode;
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }
}
