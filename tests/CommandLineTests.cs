using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program started as the README says, `mono Program.exe file.bas`, in a child process on
    /// the X display the tests run under (DISPLAY, from xvfb-run). The file writes its result with
    /// OPEN/PRINT#/CLOSE; then QUIT is typed into the window with xdotool and the process has to
    /// end.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), $"start-{Guid.NewGuid():N}");

        public CommandLineTests()
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Liquid", "BASIC"));
        }

        // STR$ shows the mode the file was loaded in: legacy BASIC leaves room for the sign.
        [Theory]
        [InlineData("OPEN \"{0}\" FOR OUTPUT AS #1\nPRINT #1, \"RESULT\" + STR$(6*7)\nCLOSE #1\n", "RESULT42\r")]
        [InlineData("10 OPEN \"{0}\" FOR OUTPUT AS #1\n20 PRINT #1, \"RESULT\" + STR$(6*7)\n30 CLOSE #1\n", "RESULT 42\r")]
        public void FileGivenOnTheCommandLineRunsAndQuitEndsTheProgram(string code, string expected)
        {
            string result = Path.Combine(folder, "result.txt");
            string program = Path.Combine(folder, "program.bas");
            File.WriteAllText(program, string.Format(code, result));

            using (Process process = Process.Start(new ProcessStartInfo("mono", $"\"{AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')}/Program.exe\" \"{program}\"")
            {
                UseShellExecute = false,
            }))
            {
                try
                {
                    Assert.Equal(expected, waitForFile(result, expected.Length));

                    // Keys go to the window under the pointer; the window is centred on the screen.
                    string[] size = run("xdotool", "getdisplaygeometry").Split(' ');
                    run("xdotool", $"mousemove {int.Parse(size[0]) / 2} {int.Parse(size[1]) / 2}");
                    run("xdotool", "type --delay 50 QUIT");
                    run("xdotool", "key Return");

                    Assert.True(process.WaitForExit((int)ProgramFixture.Timeout.TotalMilliseconds), "QUIT did not end the program");
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        private static string waitForFile(string path, int length)
        {
            DateTime end = DateTime.Now + ProgramFixture.Timeout;
            while (DateTime.Now < end)
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    if (text.Length >= length) return text;
                }
                Thread.Sleep(100);
            }
            return File.Exists(path) ? File.ReadAllText(path) : "(no file)";
        }

        private static string run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{command} {arguments} failed");
                return output.Trim();
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
