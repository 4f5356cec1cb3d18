using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LayoutIndicator.App_Code.Common.Extensions
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// True when another process running the same program runs in the same session (desktop)
        /// as the given one.
        /// </summary>
        public static bool ExistProcessWithSameNameAndDesktop(this Process process)
        {
            foreach (Process other in Process.GetProcesses())
            {
                using (other)
                {
                    try
                    {
                        if (other.Id != process.Id && other.SessionId == process.SessionId &&
                            string.Equals(ProgramName(other), process.ProcessName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (Exception)
                    {
                        // A process that has ended or may not be read is no other instance.
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The name of the program a process runs. A process of the Mono runtime is named after the
        /// runtime, except the current one; its program is the assembly on its command line.
        /// </summary>
        static string ProgramName(Process process)
        {
            string name = process.ProcessName;
            string commandLine = "/proc/" + process.Id + "/cmdline";
            if (!name.StartsWith("mono", StringComparison.Ordinal) || !File.Exists(commandLine))
                return name;

            string assembly = File.ReadAllText(commandLine).Split('\0')
                .FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            return assembly == null ? name : Path.GetFileNameWithoutExtension(assembly);
        }
    }
}
