/*
 * Checks the backend for a newer Windows build, downloads the installer into a temp folder, and
 * hands installation to a hidden batch script before shutting the app down. The expected order is
 * CheckForUpdatesAsync, then DownloadUpdateAsync with the returned VersionInfo, then
 * InstallUpdateAsync with the returned path. The check reports every failure as (false, null),
 * while download and install log and rethrow. The script outlives the app: it waits, kills
 * leftover processes of a fixed image name, runs the installer silently, starts the installed
 * program and deletes the installer, the folder and itself.
 */
using AcademicPaperAssistant.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 应用自动更新服务
    /// </summary>
    public class UpdateService
    {
        private static readonly string APP_DATA_DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant");

        /// <summary>
        /// Shared by the download, the cleanup and the install script; the script removes the whole
        /// folder after installing.
        /// </summary>
        private static readonly string TEMP_DOWNLOAD_DIR = Path.Combine(
            Path.GetTempPath(), "zentevel_Updates");

        /// <summary>
        /// 当前应用版本号
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                try
                {
                    // Only Major.Minor.Build are used, so the fourth component of the assembly
                    // version never reaches the server; any failure returns the literal fallback
                    // instead.
                    var version = Assembly.GetExecutingAssembly().GetName().Version;
                    return $"{version!.Major}.{version.Minor}.{version.Build}";
                }
                catch { return "2.0.0"; }
            }
        }

        /// <summary>
        /// 检查服务器是否有新版本
        /// </summary>
        /// <returns>(hasUpdate, versionInfo)</returns>
        public static async Task<(bool HasUpdate, VersionInfo? VersionInfo)> CheckForUpdatesAsync()
        {
            try
            {
                await LoggerService.LogAsync("update_check_start", $"检查更新，当前版本: {CurrentVersion}", LogLevel.Info);

                // 调用后端更新检查接口
                var data = await BackendApiClient.GetRawAsync($"app/checkUpdate?platform=windows&current_version={CurrentVersion}");

                if (data == null)
                {
                    await LoggerService.LogAsync("update_check_failed", "检查更新失败: 返回数据为空", LogLevel.Info);
                    return (false, null);
                }

                bool hasUpdate = data.Value.GetProperty("has_update").GetBoolean();

                if (!hasUpdate)
                {
                    await LoggerService.LogAsync("update_check_no_update", "当前已是最新版本", LogLevel.Info);
                    return (false, null);
                }

                // version, download_url, release_notes and update_time are required, so a missing
                // one throws into the catch and the call returns (false, null); file_size defaults
                // to 0 and force_update to false.
                var versionInfo = new VersionInfo
                {
                    Version = data.Value.GetProperty("version").GetString(),
                    DownloadUrl = data.Value.GetProperty("download_url").GetString(),
                    ReleaseNotes = data.Value.GetProperty("release_notes").GetString(),
                    FileSize = data.Value.TryGetProperty("file_size", out var fs) ? fs.GetDouble() : 0,
                    UpdateTime = data.Value.GetProperty("update_time").GetString(),
                    ForceUpdate = data.Value.TryGetProperty("force_update", out var fu) && fu.GetBoolean()
                };

                await LoggerService.LogAsync("update_check_found",
                    $"发现新版本: {versionInfo.Version}, 大小: {FormatFileSize(versionInfo.FileSize)}", LogLevel.Info);

                return (true, versionInfo);
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("update_check_exception", ex);
                return (false, null);
            }
        }

        /// <summary>
        /// 下载安装包到临时目录
        /// </summary>
        /// <param name="versionInfo">版本信息</param>
        /// <param name="progress">下载进度 (0-100)</param>
        /// <returns>下载的文件路径</returns>
        public static async Task<string> DownloadUpdateAsync(VersionInfo versionInfo, IProgress<double>? progress)
        {
            try
            {
                // 创建更新临时目录
                if (!Directory.Exists(TEMP_DOWNLOAD_DIR))
                {
                    Directory.CreateDirectory(TEMP_DOWNLOAD_DIR);
                }

                // 清理旧的安装包
                CleanupOldDownloads();

                // Characters other than letters, digits, dot, underscore and hyphen are stripped,
                // so the version cannot add separators or quotes to the file name or the script:
                // "1.2/../x" becomes "1.2..x", and a null version gives an empty part.
                var safeVersion = Regex.Replace(versionInfo.Version ?? "", @"[^0-9A-Za-z._-]", "");
                var installerName = $"zentevel_v{safeVersion}_安装包.exe";
                // CleanupOldDownloads has already tried to remove every installer here; an
                // existing file of this name is deleted again below, and a failure throws into the
                // catch.
                var filePath = Path.Combine(TEMP_DOWNLOAD_DIR, installerName);

                // 如果文件已存在，先删除
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                await LoggerService.LogAsync("update_download_start",
                    $"开始下载更新: {versionInfo.DownloadUrl}", LogLevel.Info);
                await LoggerService.LogAsync("update_download_path",
                    $"下载到: {filePath}", LogLevel.Info);

                using var response = await HttpClientManager.GetStreamAsync(
                    versionInfo.DownloadUrl,
                    TimeSpan.FromMinutes(30));

                // A non-success status throws HttpRequestException, which is logged and rethrown.
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the total is the server's file_size in
                // megabytes: 12.5 becomes 13,107,200 bytes.
                var totalBytes = response.Content.Headers.ContentLength ?? (long)(versionInfo.FileSize * 1024 * 1024);
                var downloadedBytes = 0L;
                const int bufferSize = 8192;
                var buffer = new byte[bufferSize];

                using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileShare.None keeps other openers out while writing, and the final argument
                // requests asynchronous I/O.
                using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true);

                int bytesRead;
                // Reads chunks of up to 8,192 bytes until the stream returns 0, reporting the
                // running percentage after each write: 4,096,000 of 8,192,000 bytes reports 50.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, bufferSize)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    downloadedBytes += bytesRead;

                    var progressPercentage = (double)downloadedBytes / totalBytes * 100;
                    progress?.Report(progressPercentage);
                }

                await LoggerService.LogAsync("update_download_success",
                    $"更新下载完成: {filePath}", LogLevel.Info);

                // The using declarations dispose the file and response streams as the method
                // exits, so the file is closed before the caller receives the path.
                return filePath;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("update_download_failed", ex);
                throw;
            }
        }

        /// <summary>
        /// 启动安装程序并安全退出当前应用
        /// </summary>
        /// <param name="updateFilePath">安装包路径</param>
        public static async Task InstallUpdateAsync(string updateFilePath)
        {
            try
            {
                if (!File.Exists(updateFilePath))
                {
                    throw new FileNotFoundException("更新文件不存在", updateFilePath);
                }

                await LoggerService.LogAsync("update_install_start",
                    $"开始安装更新: {updateFilePath}", LogLevel.Info);

                // 结束同名的其他进程实例
                await LoggerService.LogAsync("update_closing_app", "关闭当前应用...", LogLevel.Info);
                // Kills other processes with this executable's name, not the current one, then
                // waits 1.5 seconds before writing the script.
                KillCurrentProcess();
                await Task.Delay(1500);

                // 创建更新脚本来处理安装和重启
                var updateScript = CreateInstallScript(updateFilePath);
                await LoggerService.LogAsync("update_script_created",
                    $"更新脚本: {updateScript}", LogLevel.Info);

                // 在后台执行更新脚本
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{updateScript}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // cmd runs as a separate hidden process and keeps running after this app shuts
                // down.
                Process.Start(psi);

                await LoggerService.LogAsync("update_install_initiated",
                    "更新脚本已启动，应用即将关闭", LogLevel.Info);

                // 等待脚本启动后退出
                await Task.Delay(1000);

                // 关闭当前应用
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Runs on the UI thread through the dispatcher because WPF windows can be
                    // closed only from the thread that owns them; Shutdown then ends the
                    // application.
                    foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                    {
                        w.Close();
                    }
                    System.Windows.Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("update_install_failed", ex);
                throw;
            }
        }

        /// <summary>
        /// 创建安装脚本 bat 文件
        /// </summary>
        private static string CreateInstallScript(string installerPath)
        {
            // A fixed name in the temp folder, so each call replaces the previous script; a failed
            // delete is ignored because WriteAllText overwrites the file anyway.
            var scriptPath = Path.Combine(Path.GetTempPath(), "update_zentevel.bat");

            // 如果旧脚本存在，先删除
            if (File.Exists(scriptPath))
            {
                try { File.Delete(scriptPath); } catch { }
            }

            // 脚本内容：等待主程序退出 → 运行安装包 → 安装完成后重启应用 → 自删除
            var script = $@"@echo off
chcp 65001 >nul 2>&1
echo ================================================
echo          zentevel - 自动更新
echo ================================================
echo.

REM 等待主程序完全退出
echo 正在准备更新...
timeout /t 2 /nobreak >nul

REM 杀掉可能残留的进程
taskkill /F /IM ""zentevel.exe"" >nul 2>&1
timeout /t 1 /nobreak >nul

REM 运行 Inno Setup 安装包（静默模式，自动处理覆盖安装）
echo 正在安装新版本，请稍候...
""{installerPath}"" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS

REM 等待安装完成
timeout /t 3 /nobreak >nul

REM 从注册表获取安装位置并启动新版本
echo 正在启动新版本...
for /f ""tokens=2*"" %%a in ('reg query ""HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\{{A7F3E2D1-B4C5-4E8A-9F0D-123456789ABC}}"" /v InstallLocation 2^>nul') do set ""INSTALL_DIR=%%b""
if exist ""%INSTALL_DIR%\瞭望塔科研.exe"" (
    start """" ""%INSTALL_DIR%\瞭望塔科研.exe""
) else (
    REM 备用路径
    if exist ""%ProgramFiles%\瞭望塔科研\zentevel.exe"" (
        start """" ""%ProgramFiles%\瞭望塔科研\zentevel.exe""
    )
)

REM 清理临时安装包
echo 清理临时文件...
del /f /q ""{installerPath}"" 2>nul
rd /s /q ""{TEMP_DOWNLOAD_DIR}"" 2>nul

REM 删除自身脚本
del /f /q ""%~f0"" 2>nul

exit
";

            // The interpolated text doubles braces to emit literal ones in the registry key and
            // uses %% for loop variables as batch files require, and %~f0 lets the script delete
            // itself; the installer path and temp folder sit inside quotes.
            File.WriteAllText(scriptPath, script, System.Text.Encoding.UTF8);
            return scriptPath;
        }

        /// <summary>
        /// 终止同名的其他进程实例
        /// </summary>
        private static void KillCurrentProcess()
        {
            try
            {
                // pid excludes the running process, so only other instances with the same process
                // name are killed; each kill waits up to three seconds for exit, and all errors
                // are ignored.
                var proc = Process.GetCurrentProcess();
                var pid = proc.Id;

                // 尝试通过进程名杀死其他实例
                foreach (var p in Process.GetProcessesByName(
                    Path.GetFileNameWithoutExtension(
                        Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? ""))))
                {
                    try
                    {
                        if (p.Id != pid)
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 清理旧的下载文件
        /// </summary>
        private static void CleanupOldDownloads()
        {
            try
            {
                if (Directory.Exists(TEMP_DOWNLOAD_DIR))
                {
                    // Deletes every .exe in the update folder; a file that cannot be deleted is
                    // skipped and the rest are still removed.
                    var files = Directory.GetFiles(TEMP_DOWNLOAD_DIR, "*.exe");
                    foreach (var file in files)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { }
        }

        private static string FormatFileSize(double mb)
        {
            // The size is in megabytes; 0 or less prints "--", and 12.5 prints "12.5 MB" with at
            // most two decimals.
            if (mb <= 0) return "--";
            return $"{mb:0.##} MB";
        }

        /// <summary>
        /// 版本信息模型
        /// </summary>
        public class VersionInfo
        {
            /// <summary>
            /// Filled from the update-check response; FileSize is in megabytes and is 0 when the
            /// server omits it.
            /// </summary>
            public string? Version { get; set; }
            public string? DownloadUrl { get; set; }
            public string? ReleaseNotes { get; set; }
            public double FileSize { get; set; }
            public string? UpdateTime { get; set; }
            public bool ForceUpdate { get; set; }
        }
    }
}
