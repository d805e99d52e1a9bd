/*
 * Exposes the static LoggerService through the ILoggerService interface. Every member forwards to
 * the static method of the same name with the same arguments, so all adapter instances write to
 * the same log file and share one upload queue.
 */
using System;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    public class LoggerServiceAdapter : ILoggerService
    {
        public Task LogAsync(string action, string details = "", LogLevel level = LogLevel.Info) =>
            LoggerService.LogAsync(action, details, level);
        public void Log(string action, string details = "", LogLevel level = LogLevel.Info) =>
            LoggerService.Log(action, details, level);
        public Task LogErrorAsync(string action, Exception ex) => LoggerService.LogErrorAsync(action, ex);
        public void LogError(string action, Exception ex) => LoggerService.LogError(action, ex);
        public void CleanOldLogs(int daysToKeep = 30) => LoggerService.CleanOldLogs(daysToKeep);
        public string GetLocalLogPath() => LoggerService.GetLocalLogPath();
        public string[] GetAllLogFiles() => LoggerService.GetAllLogFiles();
    }
}
