/*
 * Runs a full-paper pre-analysis. Paragraphs go through ParagraphAnalyzer, and its heading
 * findings are copied back onto the caller's ParagraphInfo objects. A structure summary and a
 * heading outline are then built into one prompt for the shared AI provider, and the JSON reply is
 * parsed into a FullPaperContext. AnalyzeAsync retries thrown failures with a growing delay and
 * falls back to FullPaperContext.Empty, while reply parsing never throws and gives Empty on bad
 * JSON. Two static helpers, which need no instance, map a paragraph to its chapter and fingerprint
 * the paper text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Holds no per-call state beyond the logger and analyzer, so one instance can run AnalyzeAsync
    /// repeatedly.
    /// </summary>
    public class FullPaperAnalyzer
    {
        /// <summary>
        /// Never null after construction: a missing logger becomes a no-op lambda, so every _log
        /// call below can run without checks.
        /// </summary>
        private readonly Action<string> _log;
        private readonly ParagraphAnalyzer _paragraphAnalyzer;

        public FullPaperAnalyzer(Action<string> log = null)
        {
            _log = log ?? (msg => { });
            // Receives the caller's original log argument, which may be null, not the no-op
            // replacement stored in _log.
            _paragraphAnalyzer = new ParagraphAnalyzer(log);
        }

        /// <summary>
        /// Makes retryCount + 1 attempts in all; with the default 2, attempts 0, 1 and 2 run,
        /// waiting 1000 ms after the first failure and 2000 ms after the second. Only exceptions
        /// trigger a retry: a reply that parses badly comes back as FullPaperContext.Empty without
        /// throwing and is returned at once.
        /// </summary>
        public async System.Threading.Tasks.Task<FullPaperContext> AnalyzeAsync(
            List<ParagraphInfo> paragraphs,
            int retryCount = 2)
        {
            int attempt = 0;
            while (attempt <= retryCount)
            {
                try
                {
                    _log("开始全文预分析...");

                    // 步骤1: 客户端段落分析
                    _log("步骤1: 开始段落分析...");
                    // Each analyzed entry carries an Index that points back into the paragraphs
                    // list; SyncAnalysisResults relies on it.
                    var analyzedParagraphs = _paragraphAnalyzer.AnalyzeAllParagraphs(paragraphs);
                    _log($"段落分析完成: 识别标题 {analyzedParagraphs.Count(p => p.IsHeading)} 个");

                    // 同步分析结果到 ParagraphInfo
                    SyncAnalysisResults(paragraphs, analyzedParagraphs);

                    // 步骤2: 构建结构摘要
                    _log("步骤2: 开始构建论文结构摘要...");
                    // This text becomes the 【论文结构】 block of the prompt, and its length is only
                    // logged.
                    var structureSummary = _paragraphAnalyzer.BuildPaperStructureSummary(analyzedParagraphs);
                    _log($"结构摘要构建完成: {structureSummary.Length} 字符");

                    // 步骤3: 调用 AI API
                    _log("步骤3: 开始调用API...");
                    var result = await CallAnalysisApiAsync(structureSummary, analyzedParagraphs);
                    // Caps the logged preview at 50 characters; a 30-character abstract is shown
                    // whole, so Substring never runs past the end.
                    string abstractPreview = result.Abstract.Substring(0, Math.Min(50, result.Abstract.Length));
                    _log($"预分析完成: {abstractPreview}...");
                    return result;
                }
                catch (Exception ex)
                {
                    _log($"预分析失败，重试 {attempt + 1}/{retryCount}: {ex.Message}");
                    _log($"异常堆栈: {ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        _log($"内部异常: {ex.InnerException.Message}");
                    }
                    // No delay after the last failed attempt, so the method falls straight through
                    // to the fallback.
                    if (attempt < retryCount) await System.Threading.Tasks.Task.Delay(1000 * (attempt + 1));
                }
                attempt++;
            }

            _log("预分析完全失败，使用降级模式");
            // Callers receive this shared empty context instead of an exception when every attempt
            // throws.
            return FullPaperContext.Empty;
        }

        /// <summary>
        /// Writes into the caller's ParagraphInfo objects in place. Entries whose Index is outside
        /// the list are skipped, and HeadingLevel and IsHeadingByContent are overwritten for every
        /// in-range entry, headings or not.
        /// </summary>
        private void SyncAnalysisResults(List<ParagraphInfo> paragraphs, List<EnhancedParagraphInfo> analyzedParagraphs)
        {
            foreach (var analyzed in analyzedParagraphs)
            {
                if (analyzed.Index >= 0 && analyzed.Index < paragraphs.Count)
                {
                    var para = paragraphs[analyzed.Index];
                    para.HeadingLevel = analyzed.HeadingLevel;
                    para.IsHeadingByContent = analyzed.IsHeading;

                    // 如果识别为标题，更新 ParagraphType
                    if (analyzed.IsHeading && analyzed.HeadingLevel > 0)
                    {
                        para.ParagraphType = "Heading";
                    }
                }
            }

            _log($"同步分析结果完成: 更新了 {analyzedParagraphs.Count(p => p.IsHeading)} 个标题段落");
        }

        /// <summary>
        /// Builds a compact outline of the paper: headings in full, other paragraphs cut to 80
        /// characters. The running length counts only paragraph text, not the prefixes or the
        /// ellipsis.
        /// </summary>
        private string BuildPaperSummary(List<ParagraphInfo> paragraphs)
        {
            var sb = new System.Text.StringBuilder();
            int totalChars = 0;

            foreach (var para in paragraphs)
            {
                if (_paragraphAnalyzer.IsHeadingByContent(para.Text, para.Index, paragraphs))
                {
                    sb.AppendLine($"[标题] {para.Text}");
                    totalChars += para.Text.Length;
                }
                else
                {
                    // A 100-character paragraph becomes its first 80 characters plus "…", and a
                    // 60-character one is kept whole.
                    string preview = para.Text.Length > 80
                        ? para.Text.Substring(0, 80) + "…"
                        : para.Text;
                    sb.AppendLine($"  {preview}");
                    totalChars += preview.Length;
                }

                // The limit is checked after appending, so the paragraph that crosses 15000
                // characters is still included before the omission notice.
                if (totalChars > 15000)
                {
                    sb.AppendLine($"\n[... 论文过长，后续内容已省略 ...]");
                    break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 构建标题层级摘要，让 AI 能够识别嵌套/序数/无格式标题
        /// </summary>
        private string BuildHeadingSummary(List<EnhancedParagraphInfo> analyzedParagraphs)
        {
            // Lists only paragraphs flagged as headings, indented by level, followed by per-level
            // counts for the prompt.
            var sb = new System.Text.StringBuilder();
            
            // 只输出识别为标题的段落
            var headings = analyzedParagraphs.Where(p => p.IsHeading).ToList();
            
            foreach (var heading in headings)
            {
                // Clamps levels to at least 1, so a heading with level 0 or below is printed flush
                // left as "[1级]".
                int level = Math.Max(1, heading.HeadingLevel);
                // Two spaces per level below the first: level 3 gets four spaces.
                string indent = new string(' ', (level - 1) * 2);
                // Special headings show their SpecialHeadingType in place of the level, for
                // example "[参考文献]" style markers rather than "[2级]".
                string marker = heading.IsSpecialHeading ? $"[{heading.SpecialHeadingType}]" : $"[{level}级]";
                
                sb.AppendLine($"{indent}{marker} {heading.Text}");
            }
            
            // 添加统计信息
            sb.AppendLine();
            sb.AppendLine($"【统计】共 {headings.Count} 个标题");
            sb.AppendLine($"  - 一级标题: {headings.Count(h => h.HeadingLevel == 1)} 个");
            sb.AppendLine($"  - 二级标题: {headings.Count(h => h.HeadingLevel == 2)} 个");
            // This bucket counts every level from 3 up, and a heading with level 0 is counted in
            // the total but in none of the level lines.
            sb.AppendLine($"  - 三级标题: {headings.Count(h => h.HeadingLevel >= 3)} 个");
            sb.AppendLine($"  - 特殊标题: {headings.Count(h => h.IsSpecialHeading)} 个");
            
            return sb.ToString();
        }

        /// <summary>
        /// Throws when the provider reports failure, which hands control back to the retry loop in
        /// AnalyzeAsync; a successful reply is parsed without throwing.
        /// </summary>
        private async System.Threading.Tasks.Task<FullPaperContext> CallAnalysisApiAsync(string summary, List<EnhancedParagraphInfo> analyzedParagraphs)
        {
            _log($"步骤3.1: 构建标题层级摘要...");
            // 构建标题层级摘要
            var headingSummary = BuildHeadingSummary(analyzedParagraphs);
            _log($"标题层级摘要长度: {headingSummary.Length} 字符");
            
            // Doubled braces in this interpolated verbatim string produce literal braces. The keys
            // requested here are exactly the ones ParseAnalysisResult reads.
            string prompt = $@"你是一位资深高校指导老师，正在审阅学生论文的完整初稿。
请根据以下论文结构信息，进行全文预分析。

【论文结构】
{summary}

【标题层级】
{headingSummary}

【分析要求】
1. 全文摘要：用100-150字概括论文核心内容
2. 章节列表：提取所有章节及其核心论点
3. 整体评价：评估结构合理性、逻辑连贯性、创新性
4. 跨段落问题：指出前后矛盾、重复论述、缺少过渡等问题

【输出格式】
请严格按照以下JSON格式输出，不要添加任何其他文字：
{{
  ""abstract"": ""全文摘要（100-150字）"",
  ""chapters"": [
    {{""title"": ""章节标题"", ""mainIdea"": ""核心论点""}}
  ],
  ""overallEvaluation"": ""整体评价（50-100字）"",
  ""crossParagraphIssues"": [""问题1"", ""问题2""]
}}";

            _log($"步骤3.2: Prompt长度: {prompt.Length} 字符");

            // A low temperature and a 2000-token cap bound the reply; a reply that stops
            // mid-object is what TryRepairTruncatedJson tries to close.
            var request = new AiRequest
            {
                Model = "deepseek-v4-flash",
                Temperature = 0.3,
                MaxTokens = 2000,
                Messages = new List<AiMessage>
                {
                    new AiMessage { Role = "system", Content = "你是资深高校指导老师，擅长论文整体结构分析。请严格输出JSON格式，不要包含任何解释文字。" },
                    new AiMessage { Role = "user", Content = prompt }
                }
            };

            _log($"步骤3.3: 通过 AiProviderFactory 发送API请求...");
            var response = await AiProviderFactory.Default.SendAsync(request);

            if (!response.Success)
            {
                _log($"API调用失败: {response.ErrorMessage}");
                // The message is rethrown as an exception so AnalyzeAsync counts this as a failed
                // attempt and retries.
                throw new Exception($"API调用失败: {response.ErrorMessage}");
            }

            _log($"步骤3.4: API响应成功，开始解析...");
            // A null reply is treated as empty text; it then fails to parse and the result is
            // FullPaperContext.Empty.
            string generatedText = response.Content ?? "";
            _log($"生成文本长度: {generatedText.Length} 字符");

            // 统计标题数量，验证是否正确传递
            var headings = analyzedParagraphs.Where(p => p.IsHeading).ToList();
            // These heading statistics only go to the log and do not affect the returned context.
            _log($"【标题统计】共 {headings.Count} 个标题");
            _log($"  - 一级标题: {headings.Count(h => h.HeadingLevel == 1)} 个");
            _log($"  - 二级标题: {headings.Count(h => h.HeadingLevel == 2)} 个");
            _log($"  - 三级标题: {headings.Count(h => h.HeadingLevel >= 3)} 个");
            _log($"  - 特殊标题: {headings.Count(h => h.IsSpecialHeading)} 个");
            
            // 输出一级标题列表
            var level1Headings = headings.Where(h => h.HeadingLevel == 1).ToList();
            if (level1Headings.Count > 0)
            {
                _log($"【一级标题列表】");
                foreach (var h in level1Headings)
                {
                    _log($"  {h.Text}");
                }
            }

            return ParseAnalysisResult(generatedText);
        }

        /// <summary>
        /// Extracts JSON in three stages: a ```json fence, then any fence wrapping braces, then the
        /// span from the first '{' to the last '}'. Without any of these the whole text is parsed.
        /// Any failure, including a non-string value or a non-array chapters field, is caught and
        /// yields FullPaperContext.Empty.
        /// </summary>
        private FullPaperContext ParseAnalysisResult(string jsonText)
        {
            try
            {
                // 清理JSON文本
                string cleanedJson = jsonText;

                // 尝试提取JSON块
                var match = Regex.Match(jsonText, @"```json\s*(.*?)\s*```", RegexOptions.Singleline);
                if (match.Success)
                {
                    // Singleline lets the lazy group span line breaks, and being lazy it takes the
                    // first fenced block when the reply holds several.
                    cleanedJson = match.Groups[1].Value;
                }
                else
                {
                    // 尝试匹配任何代码块
                    match = Regex.Match(jsonText, @"```\s*(\{.*?\})\s*```", RegexOptions.Singleline);
                    if (match.Success)
                    {
                        cleanedJson = match.Groups[1].Value;
                    }
                    else
                    {
                        // 尝试找到JSON对象
                        var startIdx = jsonText.IndexOf('{');
                        var endIdx = jsonText.LastIndexOf('}');
                        // Requires a closing brace after the opening one; otherwise the
                        // unextracted text goes on to repair and parsing.
                        if (startIdx >= 0 && endIdx > startIdx)
                        {
                            cleanedJson = jsonText.Substring(startIdx, endIdx - startIdx + 1);
                        }
                    }
                }

                _log($"提取的JSON长度: {cleanedJson.Length} 字符");

                // 修复截断的JSON
                cleanedJson = TryRepairTruncatedJson(cleanedJson);
                _log($"修复后JSON长度: {cleanedJson.Length} 字符");

                // The document is disposed at the end of the method, after all values have been
                // read out as strings.
                using var doc = JsonDocument.Parse(cleanedJson);
                var root = doc.RootElement;

                var result = new FullPaperContext
                {
                    Abstract = root.TryGetProperty("abstract", out var abstractProp) ? abstractProp.GetString() ?? "" : "",
                    OverallEvaluation = root.TryGetProperty("overallEvaluation", out var evalProp) ? evalProp.GetString() ?? "" : ""
                };

                if (root.TryGetProperty("chapters", out var chapters))
                {
                    foreach (var ch in chapters.EnumerateArray())
                    {
                        result.Chapters.Add(new ChapterInfo
                        {
                            Title = ch.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "" : "",
                            MainIdea = ch.TryGetProperty("mainIdea", out var ideaProp) ? ideaProp.GetString() ?? "" : ""
                        });
                    }
                }

                if (root.TryGetProperty("crossParagraphIssues", out var issues))
                {
                    foreach (var issue in issues.EnumerateArray())
                    {
                        // Null array items are stored as empty strings, so the list count matches
                        // the reply.
                        result.CrossParagraphIssues.Add(issue.GetString() ?? "");
                    }
                }

                _log($"预分析解析成功: {result.Chapters.Count} 个章节");
                return result;
            }
            catch (Exception ex)
            {
                _log($"解析预分析结果失败: {ex.Message}");
                return FullPaperContext.Empty;
            }
        }

        /// <summary>
        /// Returns valid JSON unchanged. Otherwise it counts braces and brackets outside string
        /// literals and appends the missing closers. For example, {"chapters":[{"title":"a"} has
        /// one open bracket and one open brace, gets "]}" appended, and becomes valid. If the
        /// repaired text still fails to parse, the original text is returned and the caller's parse
        /// throws.
        /// </summary>
        private string TryRepairTruncatedJson(string json)
        {
            // 尝试解析，如果失败则修复
            try
            {
                using var doc = JsonDocument.Parse(json);
                return json; // JSON有效，直接返回
            }
            catch
            {
                // JSON无效，尝试修复
            }

            var sb = new System.Text.StringBuilder(json);
            int braceCount = 0;
            int bracketCount = 0;
            bool inString = false;
            bool escape = false;

            // 统计括号
            foreach (char c in json)
            {
                // A backslash makes the following character count as plain text, so an escaped
                // quote does not toggle the in-string state.
                if (escape)
                {
                    escape = false;
                    continue;
                }

                if (c == '\\')
                {
                    escape = true;
                    continue;
                }

                if (c == '"')
                {
                    // Each unescaped quote flips the state; text that ends inside a string gets no
                    // closing quote, so its repair fails.
                    inString = !inString;
                }
                else if (!inString)
                {
                    if (c == '{') braceCount++;
                    else if (c == '}') braceCount--;
                    else if (c == '[') bracketCount++;
                    else if (c == ']') bracketCount--;
                }
            }

            // 补充缺失的闭括号
            while (bracketCount > 0)
            {
                sb.Append("]");
                bracketCount--;
            }
            // All missing ']' are appended before all missing '}', which closes arrays nested in
            // objects but not objects nested inside an array.
            while (braceCount > 0)
            {
                sb.Append("}");
                braceCount--;
            }

            // 验证修复后的JSON
            string repaired = sb.ToString();
            try
            {
                using var doc = JsonDocument.Parse(repaired);
                _log("JSON修复成功");
                return repaired;
            }
            catch
            {
                _log("JSON修复失败，返回原始JSON");
                return json;
            }
        }

        /// <summary>
        /// 给段落寻找所属章节
        /// 使用双重定位机制：
        /// 1. 先按标题层级定位最近的标题
        /// 2. 对于参考文献中的具体文献条目，额外识别是否属于参考文献章节
        /// </summary>
        public static ChapterInfo FindChapterForParagraph(List<ParagraphInfo> allParagraphs, int currentIndex)
        {
            // currentIndex must be a valid index and the paragraph's Text non-null, since Trim is
            // called on it directly.
            var currentPara = allParagraphs[currentIndex];
            string text = currentPara.Text.Trim();

            // 判断当前段落是否是参考文献相关
            if (currentPara.IsHeading)
            {
                // 标题本身是参考文献
                if (text.Contains("参考文献") || text.Contains("References") || text.Contains("REFERENCE") || text.Contains("REFERENCES"))
                {
                    // A reference heading maps to itself with a fixed description instead of the
                    // generic one below.
                    return new ChapterInfo
                    {
                        Title = text,
                        MainIdea = "参考文献章节，列出论文中引用的所有文献资料"
                    };
                }
            }

            // 检测是否是参考文献条目 [1] xxx [2] xxx
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\[\d+\]"))
            {
                // 向前搜索找到最近的 references 标题
                for (int i = currentIndex; i >= 0; i--)
                {
                    // Skips any non-reference headings between the entry and the reference
                    // heading; if none is found, the generic nearest-heading search below applies.
                    if (allParagraphs[i].IsHeading)
                    {
                        string headingText = allParagraphs[i].Text.Trim();
                        // The checks are case-sensitive; "REFERENCE" already matches any text
                        // containing "REFERENCES".
                        if (headingText.Contains("参考文献") || headingText.Contains("References") || 
                            headingText.Contains("REFERENCE") || headingText.Contains("REFERENCES"))
                        {
                            return new ChapterInfo
                            {
                                Title = headingText,
                                MainIdea = "参考文献章节，列出论文中引用的所有文献资料"
                            };
                        }
                    }
                }
            }

            // 向前搜索最近的标题（按层级）
            for (int i = currentIndex; i >= 0; i--)
            {
                // The search starts at currentIndex itself, so a heading paragraph is its own
                // chapter.
                if (allParagraphs[i].IsHeading)
                {
                    return new ChapterInfo
                    {
                        Title = allParagraphs[i].Text,
                        MainIdea = $"本章节的核心内容围绕【{allParagraphs[i].Text}】展开"
                    };
                }
            }

            // 没找到（论文开头部分）
            return new ChapterInfo
            {
                Title = "绪论/引言",
                MainIdea = "论文开头部分，介绍研究背景和意义"
            };
        }

        /// <summary>
        /// Fingerprints the paper from the first 100 characters of each paragraph joined by "|", so
        /// edits after a paragraph's 100th character do not change the hash. A null Text
        /// contributes an empty string, because the null-conditional skips the whole Substring
        /// call.
        /// </summary>
        public static string CalculatePaperHash(List<ParagraphInfo> paragraphs)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            string combined = string.Join("|", paragraphs.Select(p => p.Text?.Substring(0, Math.Min(100, p.Text.Length)) ?? ""));
            byte[] hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));
            // BitConverter gives uppercase hex pairs separated by dashes; removing the dashes
            // leaves 64 characters for a SHA-256 digest.
            string hash = BitConverter.ToString(hashBytes).Replace("-", "");
            // A 64-character digest is always longer than 16, so the first 16 hex characters, 64
            // bits of the digest, are returned.
            return hash.Length >= 16 ? hash.Substring(0, 16) : hash;
        }
    }
}
