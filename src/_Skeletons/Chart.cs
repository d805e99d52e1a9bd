// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.ChartService
{
    public class PythonChartService
    {
        public static PythonChartService Instance { get; } = new();
        public static event Action<PythonServiceStatus>? OnStatusChanged;
        public PythonServiceStatus Status { get; private set; }
        public bool IsRunning => Status == PythonServiceStatus.Running;
        public string ServiceUrl { get; set; } = "http://127.0.0.1:8766";
        public Task InitializeAsync(IProgress<string> progress) { OnStatusChanged?.Invoke(Status); throw new NotImplementedException("skeleton"); }
        public Task StopAsync() => throw new NotImplementedException("skeleton");
        public Task<RenderResult> ExecutePythonCodeAsync(string code, CancellationToken ct = default) => throw new NotImplementedException("skeleton");
        public Task<RenderResult> RenderDrawIoXmlAsync(string xml, string format, CancellationToken ct = default) => throw new NotImplementedException("skeleton");
        public Task<string> UploadDataFileAsync(string localPath) => throw new NotImplementedException("skeleton");
    }
}

namespace AcademicPaperAssistant
{
    public class PythonServicePage : System.Windows.Controls.UserControl { }
}
