/*
 * Finds where the application is installed for the current user and removes leftovers of an
 * install registered under an older uninstall id. InstallDir prefers the InstallLocation recorded
 * under the current uninstall key and falls back to a folder under LocalApplicationData\Programs.
 * CleanupOldVersionAsync runs only when the old key holds an install location. It deletes known
 * files and folders there, then the old registry key, then the desktop shortcut and the Programs
 * menu folder. Errors from each step are swallowed, and only an exception escaping the whole
 * sequence is logged.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public static class SetupHelper
    {
        private const string AppName = "zentevel";
        private const string AppExeName = "zentevel.exe";
        private const string NewAppId = "{A7F3E2D1-B4C5-4E8A-9F0D-123456789ABC}";
        private const string OldAppId = "AcademicPaperAssistant_A7F3E2D1";

        /// <summary>
        /// Recomputed on each access. The registry value is used only if that directory currently
        /// exists.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                string regLocation = GetRegistryInstallLocation();
                if (!string.IsNullOrEmpty(regLocation) && Directory.Exists(regLocation))
                    return regLocation;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", AppName);
            }
        }

        public static string InstalledExePath => Path.Combine(InstallDir, AppExeName);

        public static async Task CleanupOldVersionAsync()
        {
            try
            {
                string oldInstallLocation = GetOldRegistryInstallLocation();
                if (oldInstallLocation != null)
                {
                    LoggerService.Log("cleanup_old_version",
                        $"检测到旧版本残留: {oldInstallLocation}", LogLevel.Info);

                    await Task.Delay(500);

                    // The registry key is removed next whatever happened here, so anything that
                    // failed to delete is not found or retried on a later run.
                    DeleteOldVersionFiles(oldInstallLocation);
                    DeleteOldRegistryKey();
                    DeleteOldStartMenuShortcuts();

                    LoggerService.Log("cleanup_old_version_complete",
                        "旧版本残留清理完成", LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogError("cleanup_old_version_error", ex);
            }
        }

        /// <summary>
        /// Trailing backslashes are trimmed so the path compares and combines like one built with
        /// Path.Combine. A missing key, a missing or non-string value, or a registry error all give
        /// null.
        /// </summary>
        private static string GetRegistryInstallLocation()
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{NewAppId}");
                if (key != null)
                {
                    string location = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(location))
                        return location.TrimEnd('\\');
                }
            }
            catch { }
            return null;
        }

        private static string GetOldRegistryInstallLocation()
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{OldAppId}");
                if (key != null)
                {
                    string location = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(location))
                        return location.TrimEnd('\\');
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only the executable, the Logs folder and the Cache folder are removed. The install
        /// folder itself goes only if nothing else is left, because the final Directory.Delete is
        /// not recursive.
        /// </summary>
        private static void DeleteOldVersionFiles(string installLocation)
        {
            try
            {
                if (Directory.Exists(installLocation))
                {
                    string oldExePath = Path.Combine(installLocation, AppExeName);
                    if (File.Exists(oldExePath))
                    {
                        try { File.Delete(oldExePath); } catch { }
                    }

                    string logsDir = Path.Combine(installLocation, "Logs");
                    if (Directory.Exists(logsDir))
                    {
                        try { Directory.Delete(logsDir, true); } catch { }
                    }

                    string cacheDir = Path.Combine(installLocation, "Cache");
                    if (Directory.Exists(cacheDir))
                    {
                        try { Directory.Delete(cacheDir, true); } catch { }
                    }

                    try
                    {
                        if (Directory.Exists(installLocation))
                        {
                            var remainingFiles = Directory.GetFiles(installLocation);
                            var remainingDirs = Directory.GetDirectories(installLocation);
                            if (remainingFiles.Length == 0 && remainingDirs.Length == 0)
                            {
                                Directory.Delete(installLocation);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void DeleteOldRegistryKey()
        {
            try
            {
                // Passing false makes a missing key a no-op instead of an exception.
                Registry.CurrentUser.DeleteSubKeyTree(
                    $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{OldAppId}", false);
            }
            catch { }
        }

        private static void DeleteOldStartMenuShortcuts()
        {
            try
            {
                string oldShortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    $"{AppName}.lnk");

                if (File.Exists(oldShortcutPath))
                    try { File.Delete(oldShortcutPath); } catch { }

                string oldProgramsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    AppName);

                if (Directory.Exists(oldProgramsPath))
                    try { Directory.Delete(oldProgramsPath, true); } catch { }
            }
            catch { }
        }

        public static string GetAppVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // ToString(3) keeps major.minor.build and drops the revision; a null version or
                // any failure gives "1.0.0".
                return version?.ToString(3) ?? "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }
    }
}
