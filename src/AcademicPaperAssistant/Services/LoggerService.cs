/*
 * Writes log entries to a per-day file under the local application data folder and also queues
 * them for upload to the backend. LogAsync is the single path: it appends the line locally,
 * enqueues the entry under a lock, then starts a background task that uploads at most ten queued
 * entries. The synchronous Log and LogError variants only start LogAsync on the thread pool and
 * return at once. Local write failures and upload failures are swallowed, so logging does not
 * throw to its callers.
 */
using AcademicPaperAssistant.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    public static class LoggerService
    {
        /// <summary>
        /// Set once in the static constructor when the type is first used, so every entry of a
        /// running process goes to that day's file.
        /// </summary>
        private static readonly string _localLogPath;
        /// <summary>
        /// Shared by LogAsync and UploadLogsToServer; every access holds _lockObject, since Queue
        /// is not thread-safe.
        /// </summary>
        private static readonly Queue<LogEntry> _logQueue = new();
        private static readonly object _lockObject = new();

        static LoggerService()
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AcademicPaperAssistant",
                "Logs"
            );
            Directory.CreateDirectory(logDir);
            _localLogPath = Path.Combine(logDir, $"{DateTime.Now:yyyy-MM-dd}.log");
        }

        public static async Task LogAsync(string action, string details = "", LogLevel level = LogLevel.Info)
        {
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Action = action,
                Details = details
            };

            // The local line is written before queueing, so the file keeps the entry even if the
            // upload never happens.
            await WriteLocalLogAsync(entry);

            lock (_lockObject)
            {
                _logQueue.Enqueue(entry);
            }

            // Not awaited, so the caller never waits on the network; each task started here tries
            // to send up to ten queued entries.
            _ = Task.Run(() => UploadLogsToServer());
        }

        public static void Log(string action, string details = "", LogLevel level = LogLevel.Info)
        {
            _ = Task.Run(async () =>
            {
                await LogAsync(action, details, level);
            });
        }

        public static async Task LogErrorAsync(string action, Exception ex)
        {
            var details = $"Error: {ex.Message}\nStackTrace: {ex.StackTrace}";
            await LogAsync(action, details, LogLevel.Error);
        }

        public static void LogError(string action, Exception ex)
        {
            _ = Task.Run(async () =>
            {
                await LogErrorAsync(action, ex);
            });
        }

        /// <summary>
        /// Calls compile away in builds without the DEBUG symbol; the line goes synchronously to
        /// the local file only and is never queued for upload.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(string message)
        {
            try
            {
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [DEBUG] {message}{Environment.NewLine}";
                File.AppendAllText(_localLogPath, line);
            }
            catch { }
        }

        private static async Task WriteLocalLogAsync(LogEntry entry)
        {
            try
            {
                var logLine = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{entry.Level}] {entry.Action}";
                if (!string.IsNullOrEmpty(entry.Details))
                {
                    logLine += $" - {entry.Details}";
                }
                logLine += Environment.NewLine;

                await File.AppendAllTextAsync(_localLogPath, logLine);
            }
            catch
            {
                // 静默失败
            }
        }

        private static async Task UploadLogsToServer()
        {
            List<LogEntry> logsToUpload;

            lock (_lockObject)
            {
                if (_logQueue.Count == 0)
                    return;

                // The batch is taken inside the lock so no Enqueue interleaves with Dequeue; with
                // 13 queued entries, 10 go now and 3 wait for a later upload task.
                var batchSize = Math.Min(_logQueue.Count, 10);
                logsToUpload = new List<LogEntry>(batchSize);
                for (int i = 0; i < batchSize; i++)
                {
                    logsToUpload.Add(_logQueue.Dequeue());
                }
            }

            if (!BackendApiClient.IsLoggedIn())
                return;

            try
            {
                foreach (var log in logsToUpload)
                {
                    try
                    {
                        var data = new { action = log.Action, details = log.Details };
                        // Only action and details are sent; timestamp and level stay in the local
                        // file.
                        await BackendApiClient.PostFireAndForgetAsync("logs/usage", data);
                    }
                    catch
                    {
                        // 上传失败，放回队列重试
                        lock (_lockObject)
                        {
                            // A failed entry goes to the tail of the queue, behind anything queued
                            // meanwhile, and a later upload task retries it.
                            _logQueue.Enqueue(log);
                        }
                    }
                }
            }
            catch
            {
                // 忽略日志上传失败
            }
        }

        public static string GetLocalLogPath()
        {
            return _localLogPath;
        }

        public static string[] GetAllLogFiles()
        {
            var logDir = Path.GetDirectoryName(_localLogPath)!;
            return Directory.GetFiles(logDir, "*.log");
        }

        public static void CleanOldLogs(int daysToKeep = 30)
        {
            // Example: with daysToKeep 30, a file last written 31 days ago is deleted and one last
            // written 29 days ago is kept; any exception, including one failed delete, ends the
            // sweep silently.
            try
            {
                var logDir = Path.GetDirectoryName(_localLogPath)!;
                var files = Directory.GetFiles(logDir, "*.log");
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch { }
        }
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Action { get; set; } = null!;
        public string? Details { get; set; }
    }
}
