// TEMPORARY SKELETONS — each helper replaces its part with the real class in its own file and deletes it here.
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

namespace AcademicPaperAssistant.Services.Features
{
    public class MarkdownToWordService : IFeatureService
    {
        public MarkdownToWordService() { }
        public MarkdownToWordService(Dictionary<string, byte[]> mermaidCache) { }
        public MarkdownToWordService(MarkdownRenderService renderService) { }
        public string FeatureId => "markdown_to_word";
        public Task<ServiceResult> ExecuteAsync(params object[] args) => throw new NotImplementedException("skeleton");
        public void ConvertMarkdownToWord(string markdown, string outputPath, ExportOptions options) => throw new NotImplementedException("skeleton");
        public class ExportOptions
        {
            public bool FirstLineIndent { get; set; } = true;
            public int IndentCharacters { get; set; } = 2;
            public string LineSpacing { get; set; } = "Single";
            public double SpacingBefore { get; set; }
            public double SpacingAfter { get; set; }
            public double Heading1SpacingBefore { get; set; }
            public double Heading1SpacingAfter { get; set; }
            public double Heading2SpacingBefore { get; set; }
            public double Heading2SpacingAfter { get; set; }
            public double Heading3SpacingBefore { get; set; }
            public double Heading3SpacingAfter { get; set; }
            public string Heading1FontName { get; set; } = "黑体";
            public double Heading1FontSize { get; set; } = 16;
            public bool Heading1Bold { get; set; } = true;
            public string Heading2FontName { get; set; } = "黑体";
            public double Heading2FontSize { get; set; } = 14;
            public bool Heading2Bold { get; set; } = true;
            public string Heading3FontName { get; set; } = "黑体";
            public double Heading3FontSize { get; set; } = 12;
            public bool Heading3Bold { get; set; } = true;
            public string BodyFontName { get; set; } = "宋体";
            public double BodyFontSize { get; set; } = 12;
            public string TableStyle { get; set; } = "Academic";
            public string TableFontName { get; set; } = "宋体";
            public double TableFontSize { get; set; } = 10.5;
            public bool TableHeaderBold { get; set; } = true;
            public bool RemoveExtraBlankLines { get; set; } = true;
        }
    }
}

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

namespace AcademicPaperAssistant.Services
{
    public class PaperSpecificationManager
    {
        public void SaveSpecification(PaperFormatSpecification spec, string? filePath = null) => throw new NotImplementedException("skeleton");
        public PaperFormatSpecification LoadSpecification(string path) => throw new NotImplementedException("skeleton");
        public List<SpecificationInfo> ListAvailableSpecs() => throw new NotImplementedException("skeleton");
        public static void ApplyFontSpecToSpec(PaperFormatSpecification spec, string styleKey, FontSpec font) => throw new NotImplementedException("skeleton");
        public static void ApplyParagraphSpecToSpec(PaperFormatSpecification spec, string styleKey, double lineSpacing, double spacingBefore, double spacingAfter, double firstLineIndentChars, bool pageBreakBefore) => throw new NotImplementedException("skeleton");
    }

    public static class SpecificationParseService
    {
        public static Task<(PaperFormatSpecification Spec, int Tokens)> ParseSpecDocumentAsync(string templatePath, IProgress<FormatProgress>? progress, CancellationToken ct) => throw new NotImplementedException("skeleton");
        public static FormatTemplateExport? DeserializeTemplateFromJson(string json) => throw new NotImplementedException("skeleton");
        public static string SerializeTemplateToJson(FormatTemplateExport export) => throw new NotImplementedException("skeleton");
        public static List<(string Id, string Chinese, string English)> DetectMissingFonts(PaperFormatSpecification spec) => throw new NotImplementedException("skeleton");
        public static string GenerateSpecMarkdown(PaperFormatSpecification spec) => throw new NotImplementedException("skeleton");
    }

    public static class FormatTemplateService
    {
        public static Task<List<FormatTemplateSummary>> GetTemplateListAsync() => throw new NotImplementedException("skeleton");
        public static Task<FormatTemplateExport?> GetTemplateAsync(int templateId) => throw new NotImplementedException("skeleton");
    }

    public class FormatTemplateSummary
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
    }
}

namespace AcademicPaperAssistant
{
    public static class CitationContextAnalyzer
    {
        public static Task<DocumentCitationReport> AnalyzeExistingAsync(WordDocumentAnalysis analysis, IProgress<(int cur, int total, string msg)> progress, CancellationToken ct) => throw new NotImplementedException("skeleton");
        public static Task AnalyzeMissingAsync(DocumentCitationReport report, IProgress<(int cur, int total, string msg)> progress, CancellationToken ct) => throw new NotImplementedException("skeleton");
    }

    public static class AiPatternAnalyzer
    {
        public static AiAnalysisResult Analyze(string text) => throw new NotImplementedException("skeleton");
        public static string GetScoreLabel(int score) => throw new NotImplementedException("skeleton");
        public static string GetScoreColor(int score) => throw new NotImplementedException("skeleton");
        public static AutoFixResult AutoFix(string text) => throw new NotImplementedException("skeleton");
        public static string BuildPromptInjection(AiAnalysisResult analysis) => throw new NotImplementedException("skeleton");
    }

    public class AutoFixResult
    {
        public string Text { get; set; } = "";
        public List<string> Fixes { get; set; } = new();
    }
}

namespace AcademicPaperAssistant
{
    public class PythonServicePage : System.Windows.Controls.UserControl { }
    public class ExportSettingsWindow : System.Windows.Window { }
    public class IntelligentCitationPage : System.Windows.Controls.UserControl { }
}
