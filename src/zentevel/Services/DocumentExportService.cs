/*
 * Formats a Word paper against a specification taken from a template document. The first stage
 * parses the template into a spec and builds its style map. The second matches each paragraph of
 * the source to a style, and the third writes a formatted copy to the output path. The other
 * methods either reuse a spec and analyses from an earlier run (export, validate, report, compare)
 * or save, load and list specs through one shared manager instance. ExportSettings separately
 * keeps user export preferences as indented JSON under the roaming application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 论文格式化导出服务
    /// </summary>
    public class DocumentExportService
    {
        /// <summary>
        /// Created once per service instance and used only by the save, load and list methods; the
        /// formatting pipeline calls static services and never touches it.
        /// </summary>
        private readonly PaperSpecificationManager _specManager;

        public DocumentExportService()
        {
            _specManager = new PaperSpecificationManager();
        }

        /// <summary>
        /// 核心格式化流水线：模板 → 规范 → 匹配 → 排版
        /// </summary>
        public async Task<FormatResult> FormatDocumentAsync(string templatePath, string sourcePath,
            string outputPath, IProgress<FormatProgress> progress = null, CancellationToken ct = default)
        {
            // Filled in step by step so that the finally block can still record elapsed time and
            // token totals, whichever stage was reached.
            var result = new FormatResult();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                progress?.Report(new FormatProgress { Message = "AI 解析格式模板...", Percent = 5 });
                // The spec returned here is passed to both the paragraph analysis and the format
                // engine, so every later stage depends on this parse.
                var (spec, templateTokens) = await SpecificationParseService.ParseSpecDocumentAsync(
                    templatePath, progress, ct);
                result.TemplateTokens = templateTokens;
                result.Specification = spec;
                var styleMap = spec.BuildStyleMap();
                // RuleCount is the number of entries in the style map built from the spec, not a
                // count of rules the paragraphs actually used.
                result.RuleCount = styleMap.Count;

                // An empty style map stops the pipeline before any paragraph analysis or output
                // writing happens.
                if (styleMap.Count == 0)
                    throw new InvalidOperationException("AI 未能从模板中提取到任何格式规则");

                progress?.Report(new FormatProgress { Message = "分析论文段落结构...", Percent = 30 });
                var (enhanced, matchTokens) = await PaperAnalysisService.AnalyzeParagraphsAsync(
                    sourcePath, spec, progress, ct);
                result.MatchTokens = matchTokens;
                result.TotalParagraphs = enhanced.Count;
                // A null MappedStyleKey counts as unmatched; for example, 40 analyzed paragraphs
                // with 3 lacking a key give MatchedParagraphs 37.
                result.MatchedParagraphs = enhanced.Count(a => a.MappedStyleKey != null);

                // The analysis results are cast to the base ParagraphAnalysis type so the same
                // list can go to the engine and into the result.
                var analyses = enhanced.Cast<ParagraphAnalysis>().ToList();
                result.Analyses = analyses;

                progress?.Report(new FormatProgress { Message = "应用格式规则...", Percent = 60 });
                // Reads sourcePath and writes outputPath, using the analyses produced above from
                // the same source file.
                await PaperFormatEngine.ApplyFormatAsync(sourcePath, outputPath, spec, analyses,
                    progress, ct);

                result.Success = true;
                result.OutputPath = outputPath;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught separately so ErrorMessage gets the cancel text instead
                // of the exception message; like the general catch, it rethrows, so the caller
                // receives the exception and not this result.
                result.Success = false;
                result.ErrorMessage = "操作已取消";
                throw;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                // Runs even on failure, so ElapsedMs covers every stage that was attempted.
                result.ElapsedMs = stopwatch.ElapsedMilliseconds;
                // Sums whichever token counts were set; if the template parse failed, both are
                // still zero.
                result.TotalTokens = result.TemplateTokens + result.MatchTokens;
            }

            // Reached only on success, because both catch blocks rethrow.
            return result;
        }

        /// <summary>
        /// 分析论文段落（仅解析，不修改）
        /// </summary>
        public async Task<AnalysisResult> AnalyzeAsync(string templatePath, string docPath,
            IProgress<FormatProgress> progress = null, CancellationToken ct = default)
        {
            // Runs the same first two stages as FormatDocumentAsync but writes nothing; with no
            // try block, any failure propagates straight to the caller, and RuleCount and elapsed
            // time are not tracked.
            var result = new AnalysisResult();

            progress?.Report(new FormatProgress { Message = "AI 解析格式模板...", Percent = 5 });
            var (spec, templateTokens) = await SpecificationParseService.ParseSpecDocumentAsync(
                templatePath, progress, ct);
            result.TemplateTokens = templateTokens;
            result.Specification = spec;

            var styleMap = spec.BuildStyleMap();
            // Same guard as the formatting pipeline: without any style rules there is nothing to
            // match paragraphs against.
            if (styleMap.Count == 0)
                throw new InvalidOperationException("AI 未能从模板文档中提取到任何格式规则，请检查模板文件内容");

            progress?.Report(new FormatProgress { Message = "分析论文段落...", Percent = 40 });
            var (enhanced, matchTokens) = await PaperAnalysisService.AnalyzeParagraphsAsync(
                docPath, spec, progress, ct);

            var analyses = enhanced.Cast<ParagraphAnalysis>().ToList();
            result.MatchTokens = matchTokens;
            result.Analyses = analyses;
            result.TotalTokens = templateTokens + matchTokens;

            return result;
        }

        /// <summary>
        /// 使用已有规范直接导出
        /// </summary>
        public async Task ExportAsync(string sourcePath, string outputPath,
            PaperFormatSpecification spec, List<ParagraphAnalysis> analyses,
            IProgress<FormatProgress> progress = null, CancellationToken ct = default)
        {
            // Skips parsing and analysis and hands the supplied spec and analyses, for example
            // from AnalyzeAsync, straight to the engine.
            await PaperFormatEngine.ApplyFormatAsync(sourcePath, outputPath, spec, analyses,
                progress, ct);
        }

        /// <summary>
        /// 验证文档是否符合格式规范
        /// </summary>
        public List<FormatViolation> ValidateDocument(string docPath,
            PaperFormatSpecification spec, List<ParagraphAnalysis> analyses)
        {
            return PaperFormatEngine.ValidateFormat(docPath, spec, analyses);
        }

        /// <summary>
        /// 保存格式规范到文件
        /// </summary>
        public void SaveSpecification(PaperFormatSpecification spec, string filePath = null)
        {
            // A null filePath is passed through unchanged, so the manager chooses where the spec
            // is stored.
            _specManager.SaveSpecification(spec, filePath);
        }

        /// <summary>
        /// 从文件加载格式规范
        /// </summary>
        public PaperFormatSpecification LoadSpecification(string filePath)
        {
            // Any exception from the manager, such as a missing or unreadable file, becomes a null
            // return, so callers must check for null rather than catch.
            try { return _specManager.LoadSpecification(filePath); }
            catch { return null; }
        }

        /// <summary>
        /// 列出已保存的规范
        /// </summary>
        public List<SpecificationInfo> ListSavedSpecifications()
        {
            return _specManager.ListAvailableSpecs();
        }

        /// <summary>
        /// 生成格式化报告
        /// </summary>
        public static string GenerateFormatReport(PaperFormatSpecification spec,
            List<ParagraphAnalysis> analyses)
        {
            // Builds a Markdown text, with '#' headings and '-' list items, from analyses that
            // have already been computed; it reads no document.
            var sb = new StringBuilder();
            var styleMap = spec.BuildStyleMap();

            sb.AppendLine("# 论文格式化报告");
            sb.AppendLine();

            int total = analyses.Count;
            // Integer division truncates the percentage shown below: 7 matched out of 9 prints
            // 77%, not 78%; zero paragraphs print 0% instead of dividing by zero.
            int matched = analyses.Count(a => a.MappedStyleKey != null);
            int unmatched = total - matched;
            // Each counter matches one MappingSource value, and the four lines printed from them
            // are indented under the unmatched line.
            int direct = analyses.Count(a => a.Source == MappingSource.DirectId);
            int nameMatch = analyses.Count(a => a.Source == MappingSource.NameMatch);
            int heuristic = analyses.Count(a => a.Source == MappingSource.Heuristic);
            int ai = analyses.Count(a => a.Source == MappingSource.AI);

            sb.AppendLine($"## 匹配统计");
            sb.AppendLine($"- 总段落数：{total}");
            sb.AppendLine($"- 已匹配：{matched} ({(total > 0 ? matched * 100 / total : 0)}%)");
            sb.AppendLine($"- 未匹配：{unmatched}");
            sb.AppendLine($"  - 内容匹配：{direct}");
            sb.AppendLine($"  - 语义匹配：{nameMatch}");
            sb.AppendLine($"  - 规则推断：{heuristic}");
            sb.AppendLine($"  - AI识别：{ai}");
            sb.AppendLine();

            sb.AppendLine($"## 规则使用统计");
            // Groups by rule name, falling back to the style key, with the most used first; empty
            // keys are excluded here, but the used-key set below excludes only null.
            foreach (var group in analyses.Where(a => !string.IsNullOrEmpty(a.MappedStyleKey))
                .GroupBy(a => a.MappedRuleName ?? a.MappedStyleKey).OrderByDescending(g => g.Count()).ToList())
            {
                sb.AppendLine($"- {group.Key}：{group.Count()} 段");
            }

            var usedKeys = analyses.Where(a => a.MappedStyleKey != null)
                .Select(a => a.MappedStyleKey).ToHashSet();
            // Lists style map entries that no paragraph was mapped to, by their DisplayName.
            var unusedRules = styleMap.Where(kv => !usedKeys.Contains(kv.Key))
                .Select(kv => kv.Value.DisplayName).ToList();
            if (unusedRules.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"### 未使用的样式");
                foreach (var r in unusedRules)
                    sb.AppendLine($"- {r}");
            }

            // Unmatched paragraphs that are empty or whitespace are skipped, so fewer than ten, or
            // none at all, may be listed even when unmatched is above zero.
            if (unmatched > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"## 未匹配段落（前10个）");
                foreach (var a in analyses.Where(a => a.MappedStyleKey == null && !string.IsNullOrWhiteSpace(a.Text)).Take(10))
                {
                    // Text over 50 characters is cut to its first 50 plus "..."; a 60-character
                    // paragraph shows 50 characters.
                    var preview = a.Text.Length > 50 ? a.Text.Substring(0, 50) + "..." : a.Text;
                    sb.AppendLine($"- 段落{a.ParagraphIndex}: {preview}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 对比原文档和格式化后文档的差异
        /// </summary>
        public static List<FormatDiff> CompareDocuments(string originalPath, string formattedPath,
            PaperFormatSpecification spec, List<ParagraphAnalysis> analyses)
        {
            var diffs = new List<FormatDiff>();
            try
            {
                // Both files are opened read-only; paragraphs are then paired purely by their
                // position among all paragraph descendants of each body.
                using var origDoc = WordprocessingDocument.Open(originalPath, false);
                using var fmtDoc = WordprocessingDocument.Open(formattedPath, false);
                var origParas = origDoc.MainDocumentPart?.Document?.Body?.Descendants<Paragraph>().ToList() ?? new List<Paragraph>();
                var fmtParas = fmtDoc.MainDocumentPart?.Document?.Body?.Descendants<Paragraph>().ToList() ?? new List<Paragraph>();
                // The loop index i is looked up as a ParagraphIndex, so analyses have to number
                // paragraphs in the same order. A duplicate ParagraphIndex makes ToDictionary
                // throw, and the catch then returns an empty list.
                var analysisMap = analyses.ToDictionary(a => a.ParagraphIndex);

                // Only the shorter paragraph count is compared; extra paragraphs in either
                // document are ignored.
                int count = Math.Min(origParas.Count, fmtParas.Count);
                for (int i = 0; i < count; i++)
                {
                    // Paragraphs with no analysis or no mapped style produce no diff.
                    if (!analysisMap.TryGetValue(i, out var ai) || string.IsNullOrEmpty(ai.MappedStyleKey))
                        continue;

                    var origPara = origParas[i];
                    var fmtPara = fmtParas[i];

                    // The preview text is cut at 40 characters plus "..."; RuleName falls back to
                    // 未知 when no rule name was recorded.
                    var diff = new FormatDiff
                    {
                        ParagraphIndex = i,
                        Text = ai.Text.Length > 40 ? ai.Text.Substring(0, 40) + "..." : ai.Text,
                        RuleName = ai.MappedRuleName ?? "(未知)"
                    };

                    // Only the first run of each paragraph is sampled, so differing formatting in
                    // later runs is not reported.
                    string origSize = GetFirstRunFontSize(origPara);
                    string fmtSize = GetFirstRunFontSize(fmtPara);
                    if (origSize != fmtSize)
                        diff.Changes.Add($"字号: {origSize ?? "未设置"} → {fmtSize ?? "未设置"}");

                    string origFont = GetFirstRunFontName(origPara);
                    string fmtFont = GetFirstRunFontName(fmtPara);
                    if (origFont != fmtFont)
                        diff.Changes.Add($"字体: {origFont ?? "未设置"} → {fmtFont ?? "未设置"}");

                    // Alignment is compared as the string form of the justification value; a
                    // missing property prints as 默认.
                    var origJc = origPara.ParagraphProperties?.Justification?.Val?.ToString();
                    var fmtJc = fmtPara.ParagraphProperties?.Justification?.Val?.ToString();
                    if (origJc != fmtJc)
                        diff.Changes.Add($"对齐: {origJc ?? "默认"} → {fmtJc ?? "默认"}");

                    // A paragraph is recorded only if at least one of size, font or alignment
                    // differs.
                    if (diff.Changes.Count > 0)
                        diffs.Add(diff);
                }
            }
            catch
            {
                // 差异对比失败不中断主流程
            }
            // When an exception ends the loop early, the diffs gathered before it are still
            // returned.
            return diffs;
        }

        /// <summary>
        /// Word stores font size in half-points: "24" becomes "12pt" and "21" becomes "10.5pt"; a
        /// value that doesn't parse as an integer is returned unchanged.
        /// </summary>
        private static string GetFirstRunFontSize(Paragraph para)
        {
            var run = para.Descendants<Run>().FirstOrDefault();
            var size = run?.RunProperties?.FontSize?.Val?.Value;
            if (size == null) return null;
            if (int.TryParse(size, out int hp))
                return $"{hp / 2.0}pt";
            return size;
        }

        /// <summary>
        /// The East Asian font takes precedence over the ASCII one; null means the first run is
        /// missing or names neither.
        /// </summary>
        private static string GetFirstRunFontName(Paragraph para)
        {
            var run = para.Descendants<Run>().FirstOrDefault();
            var fonts = run?.RunProperties?.RunFonts;
            return fonts?.EastAsia?.Value ?? fonts?.Ascii?.Value;
        }
    }

    /// <summary>
    /// Returned by AnalyzeAsync, which sets every property; TotalTokens is the sum of the template
    /// and match counts.
    /// </summary>
    public class AnalysisResult
    {
        public PaperFormatSpecification Specification { get; set; } = null!;
        public int TemplateTokens { get; set; }
        public int MatchTokens { get; set; }
        public int TotalTokens { get; set; }
        public List<ParagraphAnalysis> Analyses { get; set; } = new();
    }

    /// <summary>
    /// Filled by FormatDocumentAsync; TotalTokens and ElapsedMs are set in its finally block, and
    /// the rest only as far as the pipeline got.
    /// </summary>
    public class FormatResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = null!;
        public string OutputPath { get; set; } = null!;
        public PaperFormatSpecification Specification { get; set; } = null!;
        public List<ParagraphAnalysis> Analyses { get; set; } = null!;
        public int RuleCount { get; set; }
        public int TotalParagraphs { get; set; }
        public int MatchedParagraphs { get; set; }
        public int TemplateTokens { get; set; }
        public int MatchTokens { get; set; }
        public int TotalTokens { get; set; }
        public long ElapsedMs { get; set; }
    }

    /// <summary>
    /// 格式化差异记录（用于对比）
    /// </summary>
    public class FormatDiff
    {
        public int ParagraphIndex { get; set; }
        public string Text { get; set; } = string.Empty;
        public string RuleName { get; set; } = string.Empty;
        public List<string> Changes { get; set; } = new();

        /// <summary>
        /// Joins the changes with commas after the paragraph number and rule name, followed by the
        /// truncated text; for example "[段落3] 正文: 字号: 未设置 → 12pt | ...".
        /// </summary>
        public override string ToString()
        {
            return $"[段落{ParagraphIndex}] {RuleName}: {string.Join(", ", Changes)} | {Text}";
        }
    }

    /// <summary>
    /// 导出设置
    /// </summary>
    public class ExportSettings
    {
        /// <summary>
        /// Recomputed on each access; the folder under application data is created by Save when it
        /// is missing.
        /// </summary>
        private static string ConfigFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AcademicPaperAssistant",
                "export_settings.json");

        /// <summary>
        /// Serializes every public property as indented JSON; failures are shown in a WPF message
        /// box rather than thrown, so the caller cannot tell that the save failed.
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存设置失败：" + ex.Message, "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A missing file, a JSON literal null or a read or parse error all yield a fresh default
        /// instance; only the error case shows a warning box. Properties absent from the JSON keep
        /// their initializer values.
        /// </summary>
        public static ExportSettings Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    return JsonSerializer.Deserialize<ExportSettings>(json) ?? new ExportSettings();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("加载设置失败：" + ex.Message, "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            return new ExportSettings();
        }

        /// <summary>
        /// These values repeat the property initializers below, so a changed default has to be
        /// edited in both places.
        /// </summary>
        public void ResetToDefaults()
        {
            BodyFontName = "宋体";
            BodyFontSize = 12;
            Heading1FontName = "黑体";
            Heading1FontSize = 16;
            Heading1Bold = true;
            Heading2FontName = "黑体";
            Heading2FontSize = 14;
            Heading2Bold = true;
            Heading3FontName = "黑体";
            Heading3FontSize = 12;
            Heading3Bold = true;
            FirstLineIndent = true;
            IndentCharacters = 2;
            RemoveExtraBlankLines = true;
            LineSpacing = "Single";
            SpacingBefore = 0.5;
            SpacingAfter = 0.5;
            Heading1SpacingBefore = 2;
            Heading1SpacingAfter = 1;
            Heading2SpacingBefore = 1;
            Heading2SpacingAfter = 0.5;
            Heading3SpacingBefore = 0.5;
            Heading3SpacingAfter = 0.5;
            TableStyle = "Academic";
            TableFontName = "宋体";
            TableFontSize = 10.5;
            TableHeaderBold = true;
            TableHeaderColor = "F5F5F5";
            TableBorderColor = "999999";
            TableAlignment = "Left";
        }

        public string BodyFontName { get; set; } = "宋体";
        public double BodyFontSize { get; set; } = 12;
        public string Heading1FontName { get; set; } = "黑体";
        public double Heading1FontSize { get; set; } = 16;
        public bool Heading1Bold { get; set; } = true;
        public string Heading2FontName { get; set; } = "黑体";
        public double Heading2FontSize { get; set; } = 14;
        public bool Heading2Bold { get; set; } = true;
        public string Heading3FontName { get; set; } = "黑体";
        public double Heading3FontSize { get; set; } = 12;
        public bool Heading3Bold { get; set; } = true;
        public bool FirstLineIndent { get; set; } = true;
        public int IndentCharacters { get; set; } = 2;
        public bool RemoveExtraBlankLines { get; set; } = true;
        public string LineSpacing { get; set; } = "Single";
        public double SpacingBefore { get; set; } = 0.5;
        public double SpacingAfter { get; set; } = 0.5;
        public double Heading1SpacingBefore { get; set; } = 2;
        public double Heading1SpacingAfter { get; set; } = 1;
        public double Heading2SpacingBefore { get; set; } = 1;
        public double Heading2SpacingAfter { get; set; } = 0.5;
        public double Heading3SpacingBefore { get; set; } = 0.5;
        public double Heading3SpacingAfter { get; set; } = 0.5;
        public string TableStyle { get; set; } = "Academic";
        public string TableFontName { get; set; } = "宋体";
        public double TableFontSize { get; set; } = 10.5;
        public bool TableHeaderBold { get; set; } = true;
        /// <summary>
        /// Colors are stored as six-digit hex strings without a leading '#'.
        /// </summary>
        public string TableHeaderColor { get; set; } = "F5F5F5";
        public string TableBorderColor { get; set; } = "999999";
        public string TableAlignment { get; set; } = "Left";
    }
}
