// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.MCP
{
    public class McpServerService
    {
        public static McpServerService Instance { get; } = new();
        public static event Action<ServerStatus>? OnStatusChanged;
        public static event Action<string, string>? OnLog;
        public ServerStatus Status { get; private set; }
        public string ServerUrl => "";
        public TimeSpan RunningTime => TimeSpan.Zero;
        public Task StartServiceAsync() { OnStatusChanged?.Invoke(Status); OnLog?.Invoke("", ""); throw new NotImplementedException("skeleton"); }
        public Task StopServiceAsync() => throw new NotImplementedException("skeleton");
    }
}
