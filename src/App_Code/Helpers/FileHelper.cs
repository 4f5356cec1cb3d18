/*
 * Decides where the application keeps its writable data and points the rest of the process at that
 * folder. On first use, the lazy DataDirectoryInfo checks two things: the executable must not sit
 * under a WindowsApps path, and its folder must be writable. If both hold, data stays beside the
 * executable; otherwise it moves to a per-user folder under local application data, named after
 * the assembly. InitializeDataPath, ConfigureNativeDllSearchPath and ResolveDataDirectoryAssembly
 * then aim the current directory, native DLL lookup and one managed assembly load at that same
 * folder. A marker file lets callers show a redirect notice once, and saveListToFile appends
 * string lists to text files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using LayoutIndicator.Forms;


namespace LayoutIndicator.App_Code.Helpers
{
    internal class FileHelper
    {
        /// <summary>
        /// Name of a marker file in the data folder; once it exists, the redirect notice counts as
        /// already shown.
        /// </summary>
        private const string DataPathRedirectNoticeFileName = ".data-path-redirect-notice-shown";

        /// <summary>
        /// Win32 call that adds a folder to the process's native DLL search order;
        /// ConfigureNativeDllSearchPath ignores its result.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Lazy, so the writability probe and folder creation run once, on the first read of
        /// dataPath or isDataPathRedirected; every later read returns the same folder.
        /// </summary>
        private static readonly Lazy<DataDirectory> DataDirectoryInfo = new Lazy<DataDirectory>(ResolveDataDirectory);

        public static string appPath
        {
            get => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string dataPath
        {
            get => DataDirectoryInfo.Value.Path;
        }

        public static bool isDataPathRedirected
        {
            get => DataDirectoryInfo.Value.WasRedirected;
        }

        /// <summary>
        /// Returns true only for the call that actually creates the marker. FileMode.CreateNew
        /// throws when the file already exists, and the catch turns that into false, so the notice
        /// is reported as due once per data folder. It also returns false when data was never
        /// redirected.
        /// </summary>
        public static bool TryMarkDataPathRedirectNoticeAsShown()
        {
            if (!isDataPathRedirected)
                return false;

            string marker = Path.Combine(dataPath, DataPathRedirectNoticeFileName);
            try
            {
                using (FileStream stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.WriteByte(0);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Must run after the data folder is resolved; making it the current directory means later
        /// relative file paths land inside it.
        /// </summary>
        public static void InitializeDataPath()
        {
            Directory.CreateDirectory(dataPath);
            Environment.CurrentDirectory = dataPath;
        }

        public static void ConfigureNativeDllSearchPath()
        {
            SetDllDirectory(dataPath);
        }

        /// <summary>
        /// Matches the AppDomain.AssemblyResolve handler shape. Any other assembly name returns
        /// null, so normal resolution failure proceeds, and the named one is loaded from the data
        /// folder only if its dll is present there.
        /// </summary>
        public static Assembly ResolveDataDirectoryAssembly(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name;
            if (!string.Equals(assemblyName, "irrKlang.NET4", StringComparison.OrdinalIgnoreCase))
                return null;

            string assemblyPath = Path.Combine(dataPath, assemblyName + ".dll");
            return File.Exists(assemblyPath) ? Assembly.LoadFrom(assemblyPath) : null;
        }

        /// <summary>
        /// Определяет, установлено ли приложение из Microsoft Store как упакованное приложение.
        /// </summary>
        public static bool isPackagedApp
        {
            get => Assembly.GetExecutingAssembly().Location.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unpackaged and writable gives (appPath, false). Unpackaged but read-only gives
        /// LocalAppData\&lt;assembly name&gt; with WasRedirected true. Packaged also uses
        /// LocalAppData but with false, so packaged installs never trigger the redirect notice.
        /// </summary>
        private static DataDirectory ResolveDataDirectory()
        {
            if (!isPackagedApp && CanWriteToDirectory(appPath))
                return new DataDirectory(appPath, false);

            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            string dataPath = Path.Combine(localApplicationData, appName);
            Directory.CreateDirectory(dataPath);
            return new DataDirectory(dataPath, !isPackagedApp);
        }

        private static bool CanWriteToDirectory(string directoryPath)
        {
            // A unique GUID file name keeps concurrent probes from colliding with each other or
            // with real files.
            string probePath = Path.Combine(directoryPath, ".layoutindicator-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Directory.CreateDirectory(directoryPath);
                // Actually creating a file is the test: any exception, such as access denied,
                // means not writable. DeleteOnClose removes the probe, and the finally block
                // deletes any leftover while swallowing errors.
                using (FileStream stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    stream.WriteByte(0);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                try
                {
                    if (File.Exists(probePath))
                        File.Delete(probePath);
                }
                catch
                {
                }
            }
        }

        public static string appExeNameWithExtension
        {
            get => AppDomain.CurrentDomain.FriendlyName;
        }

        /// <summary>
        /// An empty list writes nothing and creates no file or folder. Otherwise a missing parent
        /// folder is created, and each item is appended as its own line; FileMode.Append creates
        /// the file if absent.
        /// </summary>
        public static void saveListToFile(List<string> list, string path)
        {
            //Не сохраняем пустые списки
            if (list.Count == 0)
                return;

            //Открываем или создаём файл для записи
            FileInfo fileInfo = new FileInfo(path);
            DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
            if (!directoryInfo.Exists)
                directoryInfo.Create();

            //Записываем логи в файл
            using (var fs = new FileStream(path, FileMode.Append))
            using (TextWriter tw = new StreamWriter(fs))
                for (int i = 0; i < list.Count; i++)
                    tw.WriteLine(list[i]);
        }

        /// <summary>
        /// Immutable result of ResolveDataDirectory, built once and held by the lazy field.
        /// </summary>
        private sealed class DataDirectory
        {
            public DataDirectory(string path, bool wasRedirected)
            {
                Path = path;
                WasRedirected = wasRedirected;
            }

            public string Path { get; }
            public bool WasRedirected { get; }
        }
    }
}
