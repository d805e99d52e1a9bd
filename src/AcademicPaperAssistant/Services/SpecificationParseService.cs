/*
 * Turns a school's format-requirement document into a PaperFormatSpecification by sending its text
 * to the default AI provider, and also reads, writes and describes such specifications.
 * ParseSpecDocumentAsync extracts the document text, builds a prompt from the schema and the
 * StyleKeys list, and passes the model's reply to DeserializeTemplateFromJson, the same reader
 * used for saved files. DetectMissingFonts compares the font names in the expanded style map
 * against family names read directly from font files, which are scanned once per process through
 * InstalledFonts. GenerateSpecMarkdown renders the expanded style map plus the page, caption and
 * header settings as Markdown.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 格式规范解析服务：AI 解析学校格式文档（.docx/.pdf）为规范；模板 JSON 导入导出；缺失字体检测；规范说明 Markdown
    /// </summary>
    public static class SpecificationParseService
    {
        /// <summary>规范 / 模板 JSON 的读写选项（PascalCase，中文不转义）</summary>
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            IgnoreReadOnlyProperties = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// This is sent as the system message; even so, the reply is later trimmed to its outermost
        /// braces in case extra text comes with it.
        /// </summary>
        private const string SystemPrompt = "你是高校学位论文格式规范解析专家。请从学校的论文格式要求文档中提取排版规则，严格只输出一个 JSON 对象，不要任何解释文字。";

        /// <summary>
        /// This schema is embedded in the prompt, and 字体 stands for the font object defined on its
        /// last line. The prompt tells the model to omit anything the document does not state, so
        /// those items keep the model classes' defaults.
        /// </summary>
        private const string SpecSchema = @"{
  ""Name"": ""规范名称（如 XX大学本科毕业论文格式规范）"", ""Category"": ""本科/硕士/博士"", ""Version"": ""版本或年份"",
  ""PageLayout"": { ""PaperSize"": ""A4"", ""MarginTop"": 25.4, ""MarginBottom"": 25.4, ""MarginLeft"": 31.8, ""MarginRight"": 31.8, ""HeaderDistance"": 15, ""FooterDistance"": 17.5, ""GutterWidth"": 0 },
  ""Fonts"": { ""BodyText"": 字体, ""Heading1"": 字体, ""Heading2"": 字体, ""Heading3"": 字体, ""KeywordLabel"": 字体, ""KeywordContent"": 字体, ""KeywordLabelEn"": 字体, ""KeywordContentEn"": 字体 },
  ""Paragraphs"": { ""BodyLineSpacingType"": ""Single/Double/Multiple/Exact/AtLeast"", ""BodyLineSpacingValue"": 1.5, ""BodyFirstLineIndent"": 2,
    ""ChapterTitleSpacingBefore"": 0, ""ChapterTitleSpacingAfter"": 0, ""SectionTitleSpacingBefore"": 0, ""SectionTitleSpacingAfter"": 0, ""SubSectionTitleSpacingBefore"": 0, ""SubSectionTitleSpacingAfter"": 0 },
  ""Styles"": { ""样式键"": { ""Font"": 字体, ""LineSpacingType"": ""Multiple"", ""LineSpacingValue"": 1.5, ""SpacingBefore"": 0, ""SpacingAfter"": 0, ""FirstLineIndentChars"": 0, ""PageBreakBefore"": false } },
  ""FigureTable"": { ""FigureCaptionPosition"": ""Below"", ""TableCaptionPosition"": ""Above"", ""TableStyle"": ""ThreeLine"" },
  ""HeaderFooter"": { ""EnableHeader"": true, ""DifferentOddEven"": false, ""OddPageHeader"": ""页眉文字"", ""EvenPageHeader"": ""页眉文字"", ""PageNumberPosition"": ""Bottom-Center"" }
}
字体 = { ""FontName"": ""中文字体"", ""FontNameWestern"": ""Times New Roman"", ""FontSize"": 磅值, ""FontSizeName"": ""小四"", ""Bold"": false, ""Italic"": false, ""Alignment"": ""Left/Center/Right/Justify"" }";

        /// <summary>
        /// 读取学校格式文档的文本，由 AI 解析为格式规范，返回规范与消耗的 token
        /// </summary>
        public static async Task<(PaperFormatSpecification Spec, int Tokens)> ParseSpecDocumentAsync(
            string templatePath, IProgress<FormatProgress>? progress, CancellationToken ct)
        {
            progress?.Report(new FormatProgress { Message = "读取格式模板文档...", Percent = 10 });
            // Extraction runs on a worker thread; the token can only stop it from starting, not
            // interrupt ExtractFullText once it is running.
            var text = await Task.Run(() => WordDocumentOperationService.ExtractFullText(templatePath), ct);
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("模板文档中没有可识别的文字");

            // Each key is sent as key:display-name on its own line, so the model can name only
            // keys the StyleKeys table knows.
            var styleKeys = string.Join("\n", StyleKeys.AllEntries.Select(e => $"{e.Key}:{e.DisplayName}"));
            var userPrompt = "请把下面的论文格式要求整理为如下结构的 JSON（字号为磅值，边距与页眉页脚距离为毫米，段前段后为磅，首行缩进为字符数；" +
                             "文档未规定的项省略；Fonts 之外的元素（摘要标题、参考文献、图表题注、致谢等）写入 Styles，样式键只能取自样式键列表）：\n" +
                             SpecSchema + "\n\n【样式键列表】\n" + styleKeys + "\n\n【格式要求文档】\n" + text;

            // The model name comes from settings loaded fresh on every call, looked up by this
            // provider's name.
            var provider = AiProviderFactory.Default;
            // The low temperature keeps the extraction close to deterministic. MaxTokens caps the
            // reply, and a reply cut off at that cap would usually fail the parse below.
            var request = new AiRequest
            {
                Model = ApiSettings.Load().GetSelectedModel(provider.Name),
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = SystemPrompt },
                    new() { Role = "user", Content = userPrompt }
                },
                Temperature = 0.1,
                MaxTokens = 8000
            };

            progress?.Report(new FormatProgress { Message = "AI 正在解析格式规范...", Percent = 30 });
            var response = await provider.SendAsync(request, ct);
            // A failed call surfaces the provider's error text; no retry is made here.
            if (!response.Success)
                throw new InvalidOperationException($"AI 解析失败: {response.ErrorMessage}");

            var content = response.Content ?? "";
            // The JSON is cut from the first '{' to the last '}', which strips any prose or code
            // fence around it, so "```json {...} ```" becomes "{...}". With no braces, or with '}'
            // before '{', spec stays null.
            int start = content.IndexOf('{'), end = content.LastIndexOf('}');
            var spec = start >= 0 && end > start ? DeserializeTemplateFromJson(content[start..(end + 1)])?.Specification : null;
            if (spec == null)
                throw new InvalidOperationException("AI 返回的格式规范无法解析，请重试");
            // A missing name falls back to the document's file name, so "rules.docx" gives
            // "rules".
            if (string.IsNullOrWhiteSpace(spec.Name))
                spec.Name = Path.GetFileNameWithoutExtension(templatePath);

            progress?.Report(new FormatProgress { Message = "格式规范解析完成", Percent = 100 });
            // TotalTokens is returned alongside the specification so the caller can account for
            // usage.
            return (spec, response.TotalTokens);
        }

        /// <summary>
        /// 读取模板 JSON：FormatTemplateExport，或裸 PaperFormatSpecification（包装为导出格式）；无效时返回 null
        /// </summary>
        public static FormatTemplateExport? DeserializeTemplateFromJson(string json)
        {
            try
            {
                // The text is parsed first so the root can be inspected; a root that is an array,
                // a string or null returns null instead of throwing.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // The wrapper is recognised by a top-level "Specification" property in any letter
                // case. Any other object is treated as a bare specification and wrapped, which is
                // how AI replies are accepted.
                bool isExport = doc.RootElement.EnumerateObject()
                    .Any(p => p.Name.Equals(nameof(FormatTemplateExport.Specification), StringComparison.OrdinalIgnoreCase));
                if (isExport)
                    return doc.RootElement.Deserialize<FormatTemplateExport>(JsonOptions);
                var spec = doc.RootElement.Deserialize<PaperFormatSpecification>(JsonOptions);
                return spec == null ? null : new FormatTemplateExport { Specification = spec };
            }
            catch (JsonException)
            {
                // Only JSON errors are absorbed here; callers such as LoadSpecification turn the
                // null into their own error.
                return null;
            }
        }

        public static string SerializeTemplateToJson(FormatTemplateExport export)
            => JsonSerializer.Serialize(export, JsonOptions);

        // 常用中文字体的中英文名（字体文件中通常两者都有，这里用于结果显示与只含一种名字的字体）
        private static readonly (string Chinese, string English)[] FontAliases =
        {
            ("宋体", "SimSun"), ("黑体", "SimHei"), ("楷体", "KaiTi"), ("仿宋", "FangSong"),
            ("楷体_GB2312", "KaiTi_GB2312"), ("仿宋_GB2312", "FangSong_GB2312"), ("微软雅黑", "Microsoft YaHei")
        };

        /// <summary>
        /// Font scanning is deferred to the first DetectMissingFonts call and done once per
        /// process; the default Lazy mode lets only one thread run LoadInstalledFonts.
        /// </summary>
        private static readonly Lazy<HashSet<string>> InstalledFonts = new(LoadInstalledFonts);

        /// <summary>
        /// 规范用到、但本机未安装的字体：(规范中的字体名, 中文名, 英文名)。
        /// 读取系统与用户字体目录中字体文件的字体族名（不依赖 WPF / GDI+）；读不到任何字体时不作判断，返回空
        /// </summary>
        public static List<(string Id, string Chinese, string English)> DetectMissingFonts(PaperFormatSpecification spec)
        {
            var result = new List<(string Id, string Chinese, string English)>();
            var installed = InstalledFonts.Value;
            // An empty set means no font file could be read, and then every font would look
            // missing, so nothing is reported.
            if (installed.Count == 0) return result;

            // The Chinese and Western names of every expanded style are gathered, blanks are
            // dropped, and duplicates are removed ignoring case, so "SimSun" and "simsun" are
            // checked once.
            var names = spec.BuildStyleMap().Values
                .SelectMany(s => new[] { s.Font.FontName, s.Font.FontNameWestern })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                // A name matches an alias by exact Chinese text or by English text ignoring case.
                // For example, "simsun" hits ("宋体", "SimSun") and counts as installed if either
                // name was read from a font file.
                var alias = FontAliases.FirstOrDefault(a => a.Chinese == name || a.English.Equals(name, StringComparison.OrdinalIgnoreCase));
                // On no match FirstOrDefault gives a tuple of nulls, so a name outside the table
                // is checked under itself in both slots.
                var (chinese, english) = alias.Chinese != null ? alias : (name, name);
                // Id keeps the name exactly as the specification wrote it, while the pair supplies
                // both display forms.
                if (!installed.Contains(chinese) && !installed.Contains(english))
                    result.Add((name, chinese, english));
            }
            return result;
        }

        private static HashSet<string> LoadInstalledFonts()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The list covers the Windows system and per-user font folders and common Linux system
            // and home font folders. GetFolderPath returns an empty string where a folder does not
            // apply, and the filter below drops it.
            var dirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
                "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts")
            };
            // Distinct avoids scanning the same folder twice, and subfolders are included.
            foreach (var dir in dirs.Where(d => d.Length > 0 && Directory.Exists(d)).Distinct())
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // The extension test ignores case; only TrueType, OpenType and collection
                    // files are parsed.
                    if (Path.GetExtension(file).ToLowerInvariant() is not (".ttf" or ".otf" or ".ttc")) continue;
                    try { ReadFamilyNames(file, names); } catch { /* 损坏或不支持的字体文件 */ }
                }
            }
            return names;
        }

        /// <summary>读取 TrueType/OpenType（含 .ttc 集合）name 表中的字体族名（nameID 1/16，各语言，如 SimSun 与 宋体）</summary>
        private static void ReadFamilyNames(string file, HashSet<string> names)
        {
            using var fs = File.OpenRead(file);
            using var br = new BinaryReader(fs);
            // Font files store integers big-endian, so raw bytes are converted here instead of
            // using BinaryReader's little-endian readers.
            uint U32() => BinaryPrimitives.ReadUInt32BigEndian(br.ReadBytes(4));
            int U16() => BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));

            // A single font sits at offset 0; a collection replaces this list with the offset of
            // each member font.
            var fontOffsets = new List<long> { 0 };
            if (U32() == 0x74746366) // "ttcf"
            {
                // This skips the collection version; next comes the font count, followed by one
                // 32-bit offset per font.
                U32();
                int count = (int)U32();
                fontOffsets = Enumerable.Range(0, count).Select(_ => (long)U32()).ToList();
            }
            foreach (var fontOffset in fontOffsets)
            {
                // In each font's offset table, numTables follows the 4-byte version, and the table
                // records start 12 bytes in, 16 bytes each (tag, checksum, offset, length).
                fs.Position = fontOffset + 4;
                int numTables = U16();
                for (int t = 0; t < numTables; t++)
                {
                    fs.Position = fontOffset + 12 + t * 16;
                    if (U32() != 0x6E616D65) continue; // "name"
                    // This skips the checksum; the next field is the name table's offset from the
                    // start of the file.
                    U32();
                    long table = U32();
                    // The name table's format field is skipped; next come the record count and the
                    // offset of the string storage, and the 12-byte records start at byte 6.
                    fs.Position = table + 2;
                    int records = U16(), stringsAt = U16();
                    for (int i = 0; i < records; i++)
                    {
                        fs.Position = table + 6 + i * 12;
                        // Each record holds platform, encoding, language, name ID, length and
                        // offset. Encoding and language are skipped, so names in every language
                        // are added.
                        int platform = U16(); U16(); U16();
                        int nameId = U16(), length = U16(), offset = U16();
                        // Only platforms 0 and 3 are kept, whose strings are UTF-16 big-endian,
                        // and only name IDs 1 and 16, the family and typographic family names.
                        if (platform is not (0 or 3) || nameId is not (1 or 16)) continue;
                        fs.Position = table + stringsAt + offset;
                        names.Add(Encoding.BigEndianUnicode.GetString(br.ReadBytes(length)));
                    }
                    // Only one name table is read per font.
                    break;
                }
            }
        }

        /// <summary>
        /// 规范说明 Markdown（页面设置、各样式的字体字号与段落、图表与页眉页脚）
        /// </summary>
        public static string GenerateSpecMarkdown(PaperFormatSpecification spec)
        {
            var sb = new StringBuilder();
            var pl = spec.PageLayout;
            sb.AppendLine($"# {spec.Name}");
            sb.AppendLine();
            sb.AppendLine($"类别：{spec.Category ?? "未知"} ｜ 版本：{spec.Version ?? "—"}");
            sb.AppendLine();
            sb.AppendLine("## 页面设置");
            sb.AppendLine();
            sb.AppendLine($"- 纸张：**{pl.PaperSize}**");
            // The gutter is mentioned only when it is positive, so the default 0 leaves it out.
            sb.AppendLine($"- 页边距：上 {pl.MarginTop}mm，下 {pl.MarginBottom}mm，左 {pl.MarginLeft}mm，右 {pl.MarginRight}mm" +
                          (pl.GutterWidth > 0 ? $"，装订线 {pl.GutterWidth}mm" : ""));
            sb.AppendLine($"- 页眉距边界 {pl.HeaderDistance}mm，页脚距边界 {pl.FooterDistance}mm");
            sb.AppendLine();
            sb.AppendLine("## 段落样式");
            sb.AppendLine();
            sb.AppendLine("| 样式 | 中文字体 | 西文字体 | 字号 | 加粗 | 对齐 | 行距 | 段前/段后 | 首行缩进 |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
            // Rows come from the expanded style map, so only styles the specification defines
            // appear.
            foreach (var s in spec.BuildStyleMap().Values)
            {
                var f = s.Font;
                // A named size shows both forms, such as "小四（12pt）"; without a name only "12pt"
                // appears.
                var size = string.IsNullOrEmpty(f.FontSizeName) ? $"{f.FontSize}pt" : $"{f.FontSizeName}（{f.FontSize}pt）";
                sb.AppendLine($"| {s.DisplayName} | {f.FontName} | {f.FontNameWestern} | {size} | {(f.Bold ? "是" : "否")} | " +
                              $"{AlignmentName(f.Alignment)} | {LineSpacingName(s)} | {s.SpacingBefore}pt / {s.SpacingAfter}pt | {s.FirstLineIndentChars}字符 |");
            }
            sb.AppendLine();
            sb.AppendLine("## 图表与页眉页脚");
            sb.AppendLine();
            var ft = spec.FigureTable;
            var hf = spec.HeaderFooter;
            // Only the exact value "Above" puts figure captions above, and only "Below" puts table
            // captions below; any other value, null included, shows the other position.
            sb.AppendLine($"- 图题位置：{(ft.FigureCaptionPosition == "Above" ? "图上方" : "图下方")}；表题位置：{(ft.TableCaptionPosition == "Below" ? "表下方" : "表上方")}");
            if (!string.IsNullOrEmpty(ft.TableStyle)) sb.AppendLine($"- 表格样式：{ft.TableStyle}");
            // Header texts appear only when headers are enabled, and the odd/even note is added
            // when DifferentOddEven is set.
            sb.AppendLine(hf.EnableHeader
                ? $"- 页眉：奇数页「{hf.OddPageHeader}」，偶数页「{hf.EvenPageHeader}」{(hf.DifferentOddEven ? "（奇偶页不同）" : "")}"
                : "- 页眉：无");
            sb.AppendLine($"- 页码位置：{hf.PageNumberPosition}");
            return sb.ToString();
        }

        /// <summary>
        /// Matching ignores case; null or an unknown value shows "—".
        /// </summary>
        private static string AlignmentName(string? alignment) => alignment?.ToLowerInvariant() switch
        {
            "center" => "居中",
            "right" => "右对齐",
            "justify" => "两端对齐",
            "left" => "左对齐",
            _ => "—"
        };

        /// <summary>
        /// Exact and AtLeast values are in points. "Multiple" and any unlisted type, null included,
        /// show the value as a line multiple, so 1.5 gives "1.5 倍".
        /// </summary>
        private static string LineSpacingName(ResolvedParagraphStyle s) => s.LineSpacingType switch
        {
            "Single" => "单倍",
            "Double" => "双倍",
            "Exact" => $"固定值 {s.LineSpacingValue}pt",
            "AtLeast" => $"最小值 {s.LineSpacingValue}pt",
            _ => $"{s.LineSpacingValue} 倍"
        };
    }
}
