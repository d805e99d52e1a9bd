// TEMPORARY SKELETON — replaced by the real class in its own file; delete this file then.
using AcademicPaperAssistant.Models;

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
