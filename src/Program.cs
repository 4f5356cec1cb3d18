/*
 * Starts the application. It sets up the data folder and assembly resolution, handles the checksum
 * switch and installs exception logging, then runs MainForm unless another copy is running on the
 * same desktop. Every logger writes through StartUpLog into one file in the data folder. The
 * first-chance logger skips missing .XmlSerializers assemblies and uses a per-thread flag to
 * ignore exceptions raised while it logs. Any exception escaping Main's steps is shown in a
 * message box and logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.App_Code.Common.Extensions;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Indicators;

namespace LayoutIndicator
{
    static class Program
    {
        /// <summary>
        /// This switch on the command line, in any letter case, writes the checksum file and exits
        /// before any window opens.
        /// </summary>
        private const string SaveChecksumArgument = "-save-checksum";
        private const string ChecksumFileName = "layoutindicator-checksum.txt";

        /// <summary>
        /// Set while this thread logs a first-chance exception.
        /// </summary>
        [ThreadStatic]
        private static bool isLoggingFirstChance;

        /// <summary>
        /// Creates the data folder if needed and appends one line to a file named after the
        /// product. DateTime.Today supplies the day-month-year part and DateTime.Now the
        /// hours:minutes:seconds.milliseconds part, followed by a bar and the text.
        /// </summary>
        public static void StartUpLog(string text)
        {
            string dataDir = FileHelper.dataPath;
            Directory.CreateDirectory(dataDir);
            File.AppendAllText(
                Path.Combine(dataDir, Application.ProductName + ".startup-error.log"),
                string.Format("{0:dd-MM-yy} {1:HH:mm:ss.fff}| {2}\r\n", DateTime.Today, DateTime.Now, text));
        }

        /// <summary>
        /// Null args gives false; a match needs the whole argument, ignoring case.
        /// </summary>
        private static bool HasArgument(string[] args, string argument)
        {
            if (args == null)
            {
                return false;
            }

            foreach (string arg in args)
            {
                if (string.Equals(arg, argument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes FileHash.Calculate of the running executable into the checksum file in the data
        /// folder; Environment.Exit then ends the process, so Main goes no further.
        /// </summary>
        private static void SaveChecksumAndExit()
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                string exePath = currentProcess.MainModule.FileName;
                File.WriteAllText(Path.Combine(FileHelper.dataPath, ChecksumFileName), FileHash.Calculate(exePath));
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// A missing assembly whose simple name ends in .XmlSerializers is not logged, because
        /// XmlSerializer raises and handles such failures while it looks for pre-generated
        /// serializers. For example, "App.XmlSerializers, Culture=neutral" splits to
        /// "App.XmlSerializers" and returns false.
        /// </summary>
        private static bool ShouldLogFirstChanceException(Exception exception)
        {
            FileNotFoundException fileNotFoundException = exception as FileNotFoundException;
            if (fileNotFoundException != null)
            {
                string fileName = fileNotFoundException.FileName;
                if (!string.IsNullOrEmpty(fileName) &&
                    fileName.StartsWith("mscorlib.XmlSerializers,", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // The part before the first comma is the simple assembly name; a null FileName
                // skips both checks, so that exception is logged.
                string fileIdentity = fileName?.Split(',')[0];
                if (!string.IsNullOrEmpty(fileIdentity) &&
                    fileIdentity.EndsWith(".XmlSerializers", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Точка входа
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The data path is set first because the resolver, the checksum file and every log
                // use it.
                FileHelper.InitializeDataPath();
                AppDomain.CurrentDomain.AssemblyResolve += FileHelper.ResolveDataDirectoryAssembly;

                // Обработка аргументов запуска
                if (HasArgument(args, SaveChecksumArgument))
                {
                    // Runs before the handlers below are installed, so a failure here reaches only
                    // the outer catch.
                    SaveChecksumAndExit();
                }

                // Fires for every exception thrown, including ones caught later, and so also for one
                // thrown while logging, before the empty catch below takes it. The flag makes that
                // nested call return, so a log that cannot be written does not recurse.
                AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
                {
                    if (isLoggingFirstChance)
                    {
                        return;
                    }

                    // Set before the filter runs, so an exception thrown by the filter or by the
                    // log write is also ignored by the nested call.
                    isLoggingFirstChance = true;
                    try
                    {
                        if (!ShouldLogFirstChanceException(e.Exception))
                        {
                            return;
                        }

                        StartUpLog(
                            $"\r\n[FIRST CHANCE] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n{e.Exception}\r\n"
                        );
                    }
                    catch
                    {
                    }
                    finally
                    {
                        isLoggingFirstChance = false;
                    }
                };
                // Unhandled and UI-thread exceptions are logged too, and each handler swallows its
                // own logging failure.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    try
                    {
                        StartUpLog(
                            $"\r\n[UNHANDLED] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n{e.ExceptionObject}\r\n"
                        );
                    }
                    catch
                    {
                    }
                };
                Application.ThreadException += (s, e) =>
                {
                    try
                    {
                        StartUpLog(
                            $"\r\n[THREAD] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n{e.Exception}\r\n"
                        );
                    }
                    catch
                    {
                    }
                };

                // If another process with this name runs on the same desktop, this one exits
                // without opening a window.
                if (ProcessExtensions.ExistProcessWithSameNameAndDesktop(Process.GetCurrentProcess()))
                {
                    return;
                }

                // The DLL is copied into the data folder before ConfigureNativeDllSearchPath runs.
                SoundIndicator.CopyDllToDataDir();
                FileHelper.ConfigureNativeDllSearchPath();

                // Both calls must come before the first window is created, which here is either
                // the notice below or MainForm.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (FileHelper.TryMarkDataPathRedirectNoticeAsShown())
                {
                    MessageBox.Show(
                        "The application does not have permission to write to its installation folder.\r\n\r\nSettings, logs, and supporting files will be stored in:\r\n" + FileHelper.dataPath,
                        "Layout Indicator",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // Blocks until the main form closes; exceptions that escape it land in the catch
                // below.
                Application.Run(new MainForm(args));
            }
            catch (Exception e)
            {
                string message = "Application.Run error: " + e.Message + "\n\n" + e.InnerException?.Message + "\n\n" + e.StackTrace;
                Console.WriteLine(message);
                MessageBox.Show(message, "LayoutIndicator - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // If writing the log fails, the same write is tried once more, and a second
                // failure is dropped.
                try
                {
                    StartUpLog(string.Format("{0}\n||| {1}\n||| {2}\n||| {3}\n|||{4}\n|||",
                        e, e.StackTrace, e.InnerException, e.Message, e.InnerException?.Message));
                }
                catch
                {
                    try
                    {
                        StartUpLog(string.Format("{0}\n||| {1}\n||| {2}\n||| {3}\n|||{4}\n|||",
                        e, e.StackTrace, e.InnerException, e.Message, e.InnerException?.Message));
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
