/*
 * Supports the citation-analysis page in three ways: it classifies Word paragraph text as a
 * reference-list heading or as front matter, it edits the OpenXml body (replacing paragraph text,
 * appending a fix summary, splicing citation marks into paragraph text), and it updates WPF
 * controls for tabs, filtering, statistics and loading state. InsertMarkAfterText builds a
 * character-offset table over a paragraph's runs and passes it to InsertMarkAtOffset, which splits
 * the run at that offset. The UI handlers share _report, _currentTab and _existingAnalysisDone,
 * and they re-render through RenderReport whenever a report exists.
 */
using AcademicPaperAssistant.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TextRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using TextPara = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using IOPath = System.IO.Path;
using Wpf = System.Windows;

namespace AcademicPaperAssistant
{
public partial class IntelligentCitationPage : UserControl
{
    // ════════════════════════════════════════════════════════════════
    // 参考文献段落识别（严格避免误判）
    // 只匹配"参考文献"等标题本身，不匹配目录/前言中包含该词的行
    // ════════════════════════════════════════════════════════════════
    private static bool IsRefSectionHeader(string text)
    {
        // Zero-width characters, tabs and line breaks are stripped first. Because && binds tighter
        // than ||, each StartsWith check is paired with its own length limit. For example, "参考文献："
        // has length 5, which is within 8, so it is accepted; "References:" has length 11, within
        // 15, so it is accepted too.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // 去掉所有空白和不可见字符后匹配
        string clean = System.Text.RegularExpressions.Regex.Replace(text.Trim(),
            @"[\u200b\u200c\u200d\ufeff\t\r\n]", "").Trim();
        // 排除目录条目（通常包含"……"或"..."或超长）
        if (clean.Length > 20) return false;
        if (clean.Contains("……") || clean.Contains("...") || clean.Contains("\t")) return false;
        // 精确匹配
        return clean == "参考文献" || clean == "References" || clean == "Bibliography"
            || clean.StartsWith("参考文献") && clean.Length <= 8  // "参考文献" 或 "参考文献："
            || clean.StartsWith("References") && clean.Length <= 15;
    }

    // 检查段落是否是前置内容（摘要/目录/致谢等）
    private static bool IsFrontMatterParagraph(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string clean = System.Text.RegularExpressions.Regex.Replace(text.Trim(),
            @"[\u200B\u200C\u200D\uFEFF]", "").Trim();
        // Only short lines of 60 characters or fewer are tested. The \s* between characters lets
        // spaced headings such as "摘 要" match, and the last alternative matches chapter headings
        // such as "第3章 引言". Keyword lines match only when a colon follows.
        if (clean.Length > 60) return false;
        return System.Text.RegularExpressions.Regex.IsMatch(clean,
            @"^(摘\s*要|Abstract)\s*([：:]|$)|" +
            @"^(关\s*键\s*词|Keywords?)\s*[：:]|" +
            @"^(目\s*录|Contents?|Table\s*of\s*Contents)\s*$|" +
            @"^(致\s*谢|Acknowledgements?)\s*$|" +
            @"^(符号|缩略)\s*(说明|表|对照)|" +
            @"^(引\s*言|前言|Preface)\s*$|" +
            @"^第[一二三四五六七八九十\d]+\s*章",
            RegexOptions.IgnoreCase);
    }

    // ── 替换段落全部文字
    private static void ReplaceParagraphText(TextPara para, string newText)
    {
        // Only direct child runs are removed, so runs nested inside hyperlinks or similar wrappers
        // stay. The new run gets an empty RunProperties only when the paragraph has properties,
        // and no formatting is copied into it.
        var props = para.GetFirstChild<ParagraphProperties>();
        // 删除所有 Run
        foreach (var r in para.Elements<TextRun>().ToList()) r.Remove();
        var newRun = para.AppendChild(new TextRun());
        if (props != null)
        {
            newRun.AppendChild(new RunProperties());
        }
        newRun.AppendChild(new Text(newText) { Space = SpaceProcessingModeValues.Preserve });
    }
    // ── 写入修正说明
    private static void AppendModificationNote(Body body, DocumentCitationReport report, string format)
    {
        // Everything is appended at the end of the body. FontSize is in half-points, so "20"
        // renders the heading at 10pt.
        body.AppendChild(new TextPara(new TextRun(new Text(new string('─', 40)))));
        var headerP = body.AppendChild(new TextPara());
        var headerR = headerP.AppendChild(new TextRun());
        headerR.AppendChild(new RunProperties(new Bold(), new FontSize { Val = "20" }));
        headerR.AppendChild(new Text("【引用智能修正说明】"));

        void AddLine(string t) => body.AppendChild(new TextPara(new TextRun(new Text(t))));
        AddLine($"生成时间：{report.GeneratedAt:yyyy-MM-dd HH:mm}");
        AddLine($"目标格式：{format}");
        AddLine($"✅ 已验证保留：{report.VerifiedCount} 条");
        AddLine($"⚠️ 疑似篡改已替换：{report.ReplaceCount} 条");
        AddLine($"❌ 编造内容已删除：{report.FabricatedCount} 条");
        AddLine($"🔵 需手动核查：{report.ManualCount} 条（已标注）");
        AddLine($"📌 可补充引用建议：{report.MissingCount} 处（详见报告）");
    }

    private void TabRef_Click(object sender, RoutedEventArgs e)
    {
        // The tab shows RefPanel and its ScrollViewer parent, then re-renders the report so that
        // the current filter is applied.
        _currentTab = "Ref";
        TabRefBtn.FontWeight = FontWeights.SemiBold;
        TabMissingBtn.FontWeight = FontWeights.Normal;
        RefPanel.Visibility = Wpf.Visibility.Visible;
        MissingScrollViewer.Visibility = Wpf.Visibility.Collapsed;
        if (RefPanel.Parent is ScrollViewer refScrollViewer) refScrollViewer.Visibility = Wpf.Visibility.Visible;
        if (_report != null) RenderReport(_report);
    }

    private void TabMissing_Click(object sender, RoutedEventArgs e)
    {
        _currentTab = "Missing";
        TabRefBtn.FontWeight = FontWeights.Normal;
        TabMissingBtn.FontWeight = FontWeights.SemiBold;
        // The reference scroll viewer is hidden rather than RefPanel itself, and the
        // missing-citations tab is not re-rendered here.
        if (RefPanel.Parent is ScrollViewer refScrollViewer) refScrollViewer.Visibility = Wpf.Visibility.Collapsed;
        MissingScrollViewer.Visibility = Wpf.Visibility.Visible;
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Filter changes redraw from the stored report and do nothing before an analysis exists.
        if (_report != null) RenderReport(_report);
    }

    // ════════════════════════════════════════════════════════════════
    // 过滤建议列表
    // ════════════════════════════════════════════════════════════════
    private List<CitationFixSuggestion> ApplyFilter(List<CitationFixSuggestion> src)
    {
        // Index 0, index -1 and a null FilterCombo all fall to the default arm and return the
        // source list itself, not a copy. A null VerifyResult yields a null status, so that
        // suggestion is excluded from the status filters.
        return FilterCombo?.SelectedIndex switch
        {
            1 => src.Where(s => s.RefItem.VerifyResult?.Status == VerifyStatus.Verified).ToList(),
            2 => src.Where(s => s.RefItem.VerifyResult?.Status == VerifyStatus.Suspicious).ToList(),
            3 => src.Where(s => s.RecommendedAction == CitationAction.Remove).ToList(),
            4 => src.Where(s => s.RecommendedAction == CitationAction.Replace).ToList(),
            5 => src.Where(s => s.RefItem.VerifyResult?.Status == VerifyStatus.CoverageGap).ToList(),
            6 => src.Where(s => s.IsManualReviewNeeded).ToList(),
            7 => src.Where(s => s.RelatedMarks.Count == 0).ToList(),
            _ => src
        };
    }

    private void UpdateStats(DocumentCitationReport report)
    {
        StatsPanel.Visibility = Wpf.Visibility.Visible;
        StatVerified.Text = report.VerifiedCount.ToString();
        StatSuspicious.Text = report.SuspiciousCount.ToString();
        StatFabricated.Text = report.FabricatedCount.ToString();
        // The coverage-gap count is counted from FixSuggestions rather than read from a report
        // property.
        StatCoverage.Text = report.FixSuggestions.Count(s => s.RefItem.VerifyResult?.Status == VerifyStatus.CoverageGap).ToString();
        StatMissing.Text = report.MissingCount.ToString();
    }

    private void SetLoadingState(bool loading)
    {
        // Once an existing analysis is done, the start button's enabled state is left unchanged.
        // The progress bar is reset to 0 both when loading starts and when it ends.
        if (!_existingAnalysisDone)
        {
            StartBtn.IsEnabled = !loading;
        }
        StartBtnText.Text = loading ? "分析中…" : "开始智能分析";
        StartBtnIcon.Text = loading ? "⏳" : "🔬";
        ProgressArea.Visibility = loading ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        ProgressBar.Value = 0;
    }

    private void ClearResults()
    {
        RefPanel.Children.Clear();
        EmptyState.Visibility = Wpf.Visibility.Visible;
        // Children.Clear also detaches EmptyState, so it is added back as the only child.
        RefPanel.Children.Add(EmptyState);
        MissingPanel.Children.Clear();
        TabRefCount.Text = "0"; TabMissingCount.Text = "0";
        ExportReportBtn.IsEnabled = false;
        ExportWordBtn.IsEnabled = false;
    }

    // ── 建议操作的显示文字
    private static string ActionLabel(CitationAction action)
    {
        return action switch
        {
            CitationAction.Keep => "✅ 保留",
            CitationAction.Remove => "❌ 删除",
            CitationAction.Replace => "🔄 替换",
            CitationAction.NeedManual => "🔍 手动核查",
            CitationAction.AddMissing => "📌 补充",
            _ => "❓ 未知"
        };
    }

    // ── 小标签
    private static Wpf.Controls.Border MakeBadge(string text, string bg, string foreground)
    {
        var badge = new Wpf.Controls.Border
        {
            Background = new SolidColorBrush(HexColor(bg)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 0)
        };
        badge.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = foreground == "White" ? Brushes.White : new SolidColorBrush(HexColor(foreground))
        };
        return badge;
    }

    // ── 操作切换按钮（默认选中）
    private static ToggleButton MakeActionBtn(string text, string bg, string fg)
    {
        var btn = new ToggleButton();
        btn.Content = text;
        btn.Background = new SolidColorBrush(HexColor(bg));
        btn.Foreground = fg == "White" ? Brushes.White : new SolidColorBrush(HexColor(fg));
        btn.BorderThickness = new Thickness(0);
        btn.Padding = new Thickness(10, 4, 10, 4);
        btn.FontSize = 11;
        btn.Cursor = Wpf.Input.Cursors.Hand;
        // Every action button starts checked.
        btn.IsChecked = true;
        return btn;
    }

    private static Wpf.Media.Color HexColor(string hex)
    {
        // At least six hex digits are expected after an optional '#', and only the first six are
        // read. For example, "#1E88E5" gives RGB 30, 136, 229. Shorter input throws from
        // Substring, and non-hex digits throw FormatException.
        hex = hex.TrimStart('#');
        return Wpf.Media.Color.FromRgb(
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }

    // ════════════════════════════════════════════════════════════════
    // 引用标记定位插入
    // 1. 查找 insertAfterText 在段落中的绝对位置
    // 2. 在目标位置之后插入（而非段落末尾）
    // 3. 找不到目标文本时插到段落末尾
    // ════════════════════════════════════════════════════════════════

    // ── 顺序插入：定位 insertAfterText 所在位置，在其之后插入新引用标记
    internal static bool InsertMarkAfterText(
        TextPara bodyPara,
        string insertAfterText,       // 插入位置文字（如段落中的某句话）
        string insertPosition,         // "after_author" 或其它（按句插入）
        Func<TextRun> createMarkRun)   // 创建引用 run 的工厂方法
    {
        // 1. 收集段落内所有 Run，按顺序建索引
        var allRuns = bodyPara.Descendants<TextRun>().ToList();

        // 2. 构建每个 Run 的字符偏移量表
        //    格式：(Run对象, 起始偏移, 长度)
        var runOffsets = new System.Collections.Generic.List<(TextRun Run, int Start, int Len)>();
        // Offsets count only Text element content, so tabs and breaks add no length. For example,
        // runs "Deep " and "learning" give (run0, 0, 5) and (run1, 5, 8), with fullText "Deep
        // learning". Descendants also picks up runs nested in wrappers.
        var sb = new System.Text.StringBuilder();
        foreach (var r in allRuns)
        {
            int start = sb.Length;
            var text = string.Concat(r.Elements<Text>().Select(x => x.Text));
            sb.Append(text);
            runOffsets.Add((r, start, text.Length));
        }
        string fullText = sb.ToString();

        // 3. 找 insertAfterText 在 fullText 中的位置
        int targetStart = -1, targetEnd = -1;
        if (!string.IsNullOrWhiteSpace(insertAfterText))
        {
            // Only the first case-insensitive match is used. A blank insertAfterText leaves
            // targetEnd at -1.
            int idx = fullText.IndexOf(insertAfterText, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                targetStart = idx;
                targetEnd = idx + insertAfterText.Length;
            }
        }

        // 4. 模式 after_author：在目标文本之后直接插入
        if (insertPosition == "after_author" && targetEnd >= 0)
        {
            // In after_author mode the mark goes exactly at the end of the matched text, with no
            // adjustment for punctuation.
            return InsertMarkAtOffset(bodyPara, fullText, runOffsets, targetEnd, createMarkRun);
        }

        // 5. 其它模式（默认）：在目标文本之后插入
        if (targetEnd >= 0)
        {
            int insertOffset = targetEnd;
            // 如果 insertAfterText 以句号/问号/叹号结尾，插到该标点之前
            if (insertAfterText.Length > 0 && "。！？.!?".Contains(insertAfterText[insertAfterText.Length - 1]))
                insertOffset = targetEnd - 1;
            return InsertMarkAtOffset(bodyPara, fullText, runOffsets, insertOffset, createMarkRun);
        }

        // 6. 找不到目标文本 → 降级插到段落末尾
        bodyPara.AppendChild(createMarkRun());
        // The fallback appends the mark at the end of the paragraph but returns false, so callers
        // can tell it was not positioned.
        return false;
    }

    // ── 导出时插入补充引用标注（同 InsertMarkAfterText）
    private static bool InsertCitationRun(TextPara para, string insertAfterText, string insertPosition, Func<TextRun> createRun)
        => InsertMarkAfterText(para, insertAfterText, insertPosition, createRun);

    // ── 在段落文字偏移 offset 处插入引用 run：拆分该位置所在的 run（沿用其 RunProperties）
    private static bool InsertMarkAtOffset(TextPara para, string fullText,
        System.Collections.Generic.List<(TextRun Run, int Start, int Len)> runOffsets, int offset, Func<TextRun> createMarkRun)
    {
        // Math.Clamp keeps the offset within the text length.
        offset = Math.Clamp(offset, 0, fullText.Length);
        // The strict lower bound means an offset on a run boundary picks the earlier run. For
        // example, offset 5 selects run0 with cut 5, which equals its length, so the mark follows
        // run0 without splitting it. Offset 0 matches no run.
        var hit = runOffsets.FirstOrDefault(r => r.Len > 0 && offset > r.Start && offset <= r.Start + r.Len);
        if (hit.Run == null)
        {
            // 偏移为 0：插在第一个有文字的 run 之前
            var first = runOffsets.FirstOrDefault(r => r.Len > 0).Run;
            // A paragraph with no text in any run gets no mark and returns false.
            if (first == null) return false;
            first.InsertBeforeSelf(createMarkRun());
            return true;
        }
        // The mark's formatting comes only from createMarkRun; it inherits nothing from the
        // neighbouring run.
        var mark = hit.Run.InsertAfterSelf(createMarkRun());
        int cut = offset - hit.Start;
        // A split happens only inside a run. For example, offset 7 in run1 (Start 5) gives cut 2,
        // so run1 keeps "le" and a new tail run holds "arning" after the mark.
        if (cut < hit.Len)
        {
            var text = string.Concat(hit.Run.Elements<Text>().Select(t => t.Text));
            // The run's Text elements are merged into one, so multiple Text pieces collapse before
            // the cut. Preserve keeps spaces at the cut edges.
            foreach (var t in hit.Run.Elements<Text>().ToList()) t.Remove();
            hit.Run.AppendChild(new Text(text[..cut]) { Space = SpaceProcessingModeValues.Preserve });
            var tail = new TextRun();
            // The tail clones the run's properties so that the second half keeps its formatting.
            if (hit.Run.RunProperties != null) tail.AppendChild(hit.Run.RunProperties.CloneNode(true));
            tail.AppendChild(new Text(text[cut..]) { Space = SpaceProcessingModeValues.Preserve });
            mark.InsertAfterSelf(tail);
        }
        return true;
    }
}
}
