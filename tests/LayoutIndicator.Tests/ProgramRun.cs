using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// Runs the built program as its users start it: under Mono, from a folder of its own (its
    /// data folder), with the stand-ins beside it.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "li-run-" + Guid.NewGuid().ToString("N"));

        public ProgramRun(string settingsXml = null)
        {
            Directory.CreateDirectory(Folder);
            // The program's files, not what tests running in this process left in its folder.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location)))
            {
                if (Regex.IsMatch(file, @"\.(dll|exe|so|exe\.config)$"))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            if (settingsXml != null)
                File.WriteAllText(Path.Combine(Folder, "LayoutIndicator.user.config"), "<configuration><userSettings>" + settingsXml + "</userSettings></configuration>");
        }

        public Process Start(string arguments = "")
        {
            var info = new ProcessStartInfo("mono", "LayoutIndicator.exe " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Folder;
            info.EnvironmentVariables.Remove("WIN32_STUB_STATE");
            info.EnvironmentVariables.Remove("WIN32_STUB_KEYS");
            return Process.Start(info);
        }

        public string Read(string relativePath)
        {
            string path = Path.Combine(Folder, relativePath);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
