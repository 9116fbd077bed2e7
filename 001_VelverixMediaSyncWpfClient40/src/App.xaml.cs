/*
 * Starts the WPF application: Startup configures log4net, routes exceptions from non-UI threads to
 * the log, sets the DataDirectory value to the application data folder, runs the database
 * initializer, logs version and system details, deletes leftover .mp3 files and saves a sound
 * device version taken from the command line. Last, it hands UpdateManager.PostSystemInfo to a
 * background thread. GetSystemInfo is public and static, so the same OS and .NET summary can be
 * built without an App instance.
 */
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Version;
using log4net;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WpfClientDB;

namespace Velverix.MediaSync.WpfClient40
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Logs UI-thread exceptions as fatal; e.Handled is left unset, so WPF's default handling
        /// of the exception still follows.
        /// </summary>
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Exception exception = e.Exception;

            log.Fatal("UI Thread exception", exception);
        }

        void Application_Startup(object sender, StartupEventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Set before InitializeDatabase, so any lookup of the DataDirectory value during
            // database setup already gets the application data folder.
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            InitializeDatabase();
            LogSystemInfo();
            ClearTempFiles();
            CheckLineArguments(e.Args);

            // PostSystemInfo runs on its own thread so Startup returns without waiting for it.
            var updateThread = new Thread(() =>
            {
                UpdateManager.PostSystemInfo();
            });
            // A background thread does not keep the process alive once the window has closed.
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        /// <summary>
        /// Covers exceptions from other threads, such as the update thread; a thrown object that is
        /// not an Exception is logged as null.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;

            log.Fatal("Other thread exception", exception);
        }

        private void InitializeDatabase()
        {
            using (var context = new MediaSyncDbContext())
            {
                new SqliteChangesInitializer(context).InitializeDatabase();
            }
        }

        /// <summary>
        /// Builds a summary such as "&lt;OS caption&gt; / .NET version: 4.6 or later". Each half
        /// has its own try block, so a failing management query still leaves the .NET part, and if
        /// both fail the result is an empty string.
        /// </summary>
        public static string GetSystemInfo()
        {
            var info = "";
            try
            {
                ManagementObjectSearcher operatingSystemSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectCollection information = operatingSystemSearcher.Get();
                // Takes the Caption of the first Win32_OperatingSystem object; with no objects or
                // a null caption the name becomes "Unknown".
                var caption = (from ManagementObject x in information select x.GetPropertyValue("Caption")).FirstOrDefault();
                var systemName = caption != null ? caption.ToString() : "Unknown";
                info = info + systemName;
            }
            catch
            {

            }
            try
            {
                // Reads the 32-bit registry view of the .NET 4 Full setup key; a missing key
                // yields null instead of an exception.
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    // A Release value is mapped to a version range by CheckFor45DotVersion;
                    // without one, the last subkey name under NDP, in the order the registry
                    // returns them, is reported.
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                        info = info + " / .NET version: " + CheckFor45DotVersion((int)ndpKey.GetValue("Release"));
                    else
                    {
                        RegistryKey installed_versions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");

                        string[] version_names = installed_versions.GetSubKeyNames();
                        info = info + " / .NET version: " + version_names[version_names.Length - 1];
                    }
                }
            }
            catch
            {

            }
            return info;
        }

        private void LogSystemInfo()
        {
            log.Info("Starting at: " + DateTime.Now.ToString());
            log.Info("App version: " + VersionInfo.VersionWithRevision);
            var info = GetSystemInfo();
            log.Info(info);
        }

        // Checking the version using >= will enable forward compatibility,
        // however you should always compile your code on newer versions of
        // the framework to ensure your app works the same.
        private static string CheckFor45DotVersion(int releaseKey)
        {
            // Thresholds run from highest to lowest, so the first match is the newest range:
            // 379893 fails this test and returns "4.5.2 or later".
            if (releaseKey >= 393295)
            {
                return "4.6 or later";
            }
            if ((releaseKey >= 379893))
            {
                return "4.5.2 or later";
            }
            if ((releaseKey >= 378675))
            {
                return "4.5.1 or later";
            }
            if ((releaseKey >= 378389))
            {
                return "4.5 or later";
            }
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }

        private void ClearTempFiles()
        {
            var tempPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\AprMedia\\";
            var directory = new System.IO.DirectoryInfo(tempPath);
            if (!directory.Exists) return;

            // The extension check keeps only names ending exactly in .mp3, since a three-letter
            // wildcard pattern can also match longer extensions.
            var files = directory.GetFiles("*.mp3").Where(p => p.Extension == ".mp3").ToArray();
            foreach (var file in files) 
                try
                {
                    // A file that cannot be deleted, for example one still in use, is skipped so
                    // startup continues.
                    System.IO.File.Delete(file.FullName);
                } catch { }
        }

        private void CheckLineArguments(string[] args)
        {
            // Matches only whole arguments like -SoundDeviceVersion=3, which sets and saves 3 at
            // once; when several arguments match, the last one wins.
            var regex = new Regex(@"^\-SoundDeviceVersion=(\d+)$");
            foreach (string arg in args)
            {
                var match = regex.Match(arg);
                // A number beyond the int range is ignored.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int version))
                {
                    WpfClient40.Properties.Settings.Default.SoundDeviceVersion = version;
                    WpfClient40.Properties.Settings.Default.Save();
                }
            }
        }
    }
}
