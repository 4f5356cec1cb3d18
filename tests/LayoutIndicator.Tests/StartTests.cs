/*
 * Launches the program as a separate process through ProgramRun, whose constructor takes a
 * settings fragment. Checks process-level behaviour: staying up, a second instance leaving at
 * once, exiting from the tray menu, and the -save-checksum switch. Each test waits a fixed time
 * for the process to settle, inspects files it writes in run.Folder through run.Read, and kills
 * the process in a finally block so that no instance outlives its test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace LayoutIndicator.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        [Fact]
        public void Start_StaysUpAndLogs_SecondStartExitsAtOnce()
        {
            using (var run = new ProgramRun("<isWriteLog>True</isWriteLog>"))
            using (Process first = run.Start())
            {
                try
                {
                    // Eight seconds gives startup time to fail. If it did fail, the startup error
                    // log goes into the assertion message.
                    Thread.Sleep(8000);
                    Assert.False(first.HasExited, "the program ended: " + run.Read("LayoutIndicator.startup-error.log"));

                    using (Process second = run.Start())
                    {
                        // A second start while the first is running must end within 30 s with exit
                        // code 0, and the first must still be alive afterwards.
                        Assert.True(second.WaitForExit(30000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    Assert.False(first.HasExited);

                    // The startup error log must carry neither marker, and the daily log, named by
                    // today's date as yyyy-MM-dd, must hold the line saying the program started.
                    string errors = run.Read("LayoutIndicator.startup-error.log");
                    Assert.DoesNotContain("[UNHANDLED]", errors);
                    Assert.DoesNotContain("[THREAD]", errors);
                    Assert.Contains("Запуск программы", run.Read(Path.Combine("logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log")));
                }
                finally
                {
                    if (!first.HasExited)
                        first.Kill();
                }
            }
        }

        [Fact]
        public void ExitFromTheTrayMenu_EndsTheProcess_AfterKeysWentThroughTheHooks()
        {
            // Events mode: the WinEvent hooks run beside the keyboard hook.
            using (var run = new ProgramRun("<isCheckByEvents>True</isCheckByEvents><isCheckByTimer>False</isCheckByTimer>"))
            using (Process tray = Process.Start("trayer", "--edge top --align right --widthtype request --height 32 --transparent false"))
            using (Process program = run.Start())
            {
                try
                {
                    Thread.Sleep(8000);
                    // Each line is one key event for the program to read. Virtual-key 20 is Caps
                    // Lock, which is why the state file then reports caps=1.
                    File.AppendAllText(Path.Combine(run.Folder, "win32-stub.keys"), "down 65\nup 65\ndown 20\nup 20\n");
                    Assert.True(App.WaitFor(() => run.Read("win32-stub.state").Contains("caps=1")));

                    // The tray icon's menu: its last item is Exit.
                    Tool("xdotool", "mousemove 1268 12 click 3");
                    Thread.Sleep(1500);
                    Tool("xdotool", "key Up Return");
                    Assert.True(program.WaitForExit(5000), "the program stays after Exit");
                    Assert.Equal(0, program.ExitCode);
                }
                finally
                {
                    if (!program.HasExited)
                        program.Kill();
                    tray.Kill();
                }
            }
        }

        /// <summary>
        /// UseShellExecute is false, so the tool starts directly by name. The call blocks until the
        /// tool exits, and its exit code is not checked.
        /// </summary>
        static void Tool(string name, string arguments)
        {
            using (Process tool = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false }))
                tool.WaitForExit();
        }

        [Fact]
        public void SaveChecksum_WritesHashOfTheRunningExecutable_AndExits()
        {
            using (var run = new ProgramRun())
            using (Process process = run.Start("-save-checksum"))
            {
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);

                // Both processes run on the same runtime executable, which is the file hashed.
                string executable = Process.GetCurrentProcess().MainModule.FileName;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(executable))
                {
                    // BitConverter gives dash-separated upper-case pairs such as AB-0F, which this
                    // line turns into ab0f to match the form written to the checksum file.
                    string expected = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    Assert.Equal(expected, run.Read("layoutindicator-checksum.txt"));
                }
            }
        }
    }
}
