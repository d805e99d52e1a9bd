// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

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

namespace AcademicPaperAssistant
{
    public class ExportSettingsWindow : System.Windows.Window { }
}
