// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant
{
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
