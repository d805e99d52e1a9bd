// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant
{
    public static class CitationContextAnalyzer
    {
        public static Task<DocumentCitationReport> AnalyzeExistingAsync(WordDocumentAnalysis analysis, IProgress<(int cur, int total, string msg)> progress, CancellationToken ct) => throw new NotImplementedException("skeleton");
        public static Task AnalyzeMissingAsync(DocumentCitationReport report, IProgress<(int cur, int total, string msg)> progress, CancellationToken ct) => throw new NotImplementedException("skeleton");
    }
}

namespace AcademicPaperAssistant
{
    public class IntelligentCitationPage : System.Windows.Controls.UserControl { }
}
