/*
 * Drives a WPF page that takes a Word document or pasted text and rewrites it through the
 * humanizer services so it reads less like AI output. For a document, the flow is: parse
 * paragraphs into _parsedParagraphs, group them into _sections, score each body section, then
 * rewrite only the body sections at or above the threshold. Accepted rewrites are copied back
 * paragraph by paragraph into _parsedParagraphs, and export writes that list out. The text mode
 * works separately: it requests several rewrites at once and can ask the model to merge them. _cts
 * is shared by the full run, by single-section rewrites and by unload cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

public partial class AiHumanizerPage : UserControl
{
    /// <summary>
    /// Path chosen by the user; empty until a file is selected, and re-read from disk by both parse
    /// and humanize.
    /// </summary>
    private string _currentFilePath = string.Empty;
    private bool _inProtectedSection;
    /// <summary>
    /// Rows for the Parse tab, in document order: one heading row per section, then one row per
    /// non-blank paragraph.
    /// </summary>
    private readonly ObservableCollection<ParsedParagraphItem> _parseItems = new();
    /// <summary>
    /// Rows for the Result tab, two per section (a header row and a content row); status and score
    /// updates find them by SectionName.
    /// </summary>
    private readonly ObservableCollection<HumanizePairItem> _pairItems = new();
    private readonly ObservableCollection<IssueItem> _issueItems = new();
    /// <summary>
    /// Flat paragraph list returned by ExtractParagraphsOnly; export reads each entry's
    /// TranslatedText, so every accepted rewrite must be synced into it.
    /// </summary>
    private List<ParagraphFormatInfo>? _parsedParagraphs;
    /// <summary>
    /// Token source for the current document rewrite; it is created per run, disposed and set to
    /// null in finally, and cancelled by the Cancel button or on unload.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Sections rebuilt on every parse and again at the start of each humanize run, so any state
    /// held on older section objects is dropped.
    /// </summary>
    private List<HumanizeSection> _sections = new();

    private readonly ObservableCollection<TextVariantItem> _textVariants = new();
    /// <summary>
    /// Cancellation for the text-mode variant requests only, kept apart from _cts so the two modes
    /// do not cancel each other.
    /// </summary>
    private CancellationTokenSource? _textCts;

    /// <summary>
    /// Last selected Word-mode tab, restored when switching back from text mode.
    /// </summary>
    private string _currentTab = "Parse";

    /// <summary>
    /// Short headings containing any of these words (references, acknowledgements, appendix, in
    /// Chinese or English) count as protected.
    /// </summary>
    private static readonly string[] ProtectedSectionKeywords =
    {
        "参考文献", "参考资料", "references", "bibliography",
        "致谢", "致谢词", "acknowledgement", "acknowledgment",
        "附录", "附件", "appendix"
    };

    /// <summary>
    /// Matches numbered headings such as "2.1 ", "3.2.1. ", "一、" or "第三章"; a digit prefix must be
    /// followed by whitespace, so "2021年" does not match.
    /// </summary>
    private static readonly Regex _headingNumberRx = new(
        @"^(\d+(\.\d+)*\.?\s|[一二三四五六七八九十]+[、.．]\s*|第[一二三四五六七八九十\d]+[章节部分])",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches captions that start with a figure or table tag followed by a digit, for example
    /// "Fig. 3" or "表2".
    /// </summary>
    private static readonly Regex _captionRx = new(
        @"^(图|Fig\.|Figure|表|Table|Tab\.)\s*\d",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Two-colour zebra striping, picked by index % 2.
    /// </summary>
    private static readonly SolidColorBrush[] _altColors =
    {
        new(Colors.White),
        new(Color.FromRgb(250, 251, 252))
    };

    /// <summary>
    /// Returns true for a trimmed text of at most 15 characters that contains a protected keyword,
    /// case-insensitively. For example, "参考文献" gives true, while a 40-character sentence that
    /// mentions references gives false at the length check.
    /// </summary>
    private static bool IsProtectedSection(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var clean = text.Trim();
        if (clean.Length > 15) return false; // 长文本是正文
        foreach (var kw in ProtectedSectionKeywords)
        {
            if (clean.Contains(kw, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Classifies text as a heading or caption by three checks in order: a numbered prefix within
    /// 50 characters; a caption prefix that ParagraphAnalyzer does not treat as body text about a
    /// figure; or a line of at most 25 characters that has no sentence-ending mark and ends with a
    /// common section word.
    /// </summary>
    private static bool IsHeadingOrCaption(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var clean = text.Trim();

        // 编号标题：1. 2.1. 3.2.1 第三章 等
        if (clean.Length <= 50 && _headingNumberRx.IsMatch(clean)) return true;

        // 图题注 / 表题注
        if (_captionRx.IsMatch(clean) && !ParagraphAnalyzer.IsBodyTextAboutFigureOrTable(clean))
            return true;

        // 短标题（<= 25 字，不以句号结尾）
        if (clean.Length <= 25 && !clean.EndsWith("。") && !clean.EndsWith(".") && !clean.EndsWith("；"))
        {
            // Example: "实验结果分析" is 6 characters, has no final full stop and ends with "分析", so it
            // is treated as a heading.
            var headings = new[] { "引言", "绪论", "结论", "结语", "摘要", "概述", "总结", "分析", "研究", "综述",
                "introduction", "conclusion", "abstract", "summary" };
            foreach (var h in headings)
            {
                if (clean.EndsWith(h, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Binds the three observable collections once, so later Clear/Add calls update the lists
    /// without resetting ItemsSource.
    /// </summary>
    public AiHumanizerPage()
    {
        InitializeComponent();
        ParsedParagraphsList.ItemsSource = _parseItems;
        HumanizePairsList.ItemsSource = _pairItems;
        IssuesList.ItemsSource = _issueItems;
        // Cancels a running document rewrite when the page leaves the visual tree; the loop then
        // stops at its next ThrowIfCancellationRequested or cancelled service call.
        Unloaded += (s, e) => { if (_cts != null && !_cts.IsCancellationRequested) _cts.Cancel(); };
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // A RadioButton checked in XAML raises Checked while InitializeComponent is still running,
        // before later named panels exist, so this guard skips that first call.
        if (ParsePanel == null) return;

        var tabTag = (sender as RadioButton)?.Tag?.ToString();
        ParsePanel.Visibility = tabTag == "Parse" ? Visibility.Visible : Visibility.Collapsed;
        ResultPanel.Visibility = tabTag == "Result" ? Visibility.Visible : Visibility.Collapsed;
        IssuesPanel.Visibility = tabTag == "Issues" ? Visibility.Visible : Visibility.Collapsed;
        _currentTab = tabTag ?? "Parse";
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        WindowManager.GoBack(this);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops; marking the event handled keeps the default
        // handling from replacing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Of several dropped files, only the first one ending in .docx is loaded; the others
            // are ignored.
            var docxFile = Array.Find(files, f => f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
            if (docxFile != null) LoadFile(docxFile);
            else MessageBox.Show("请选择 .docx 格式的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DropZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectFile_Click(sender, e);
    }

    private void SelectFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
            Title = "选择要去AI化的 Word 文档"
        };
        if (dlg.ShowDialog() != true) return;
        LoadFile(dlg.FileName);
    }

    /// <summary>
    /// Resets the page for a new file: parse is enabled, humanize and export stay disabled until a
    /// parse succeeds, and earlier parse and result rows are cleared.
    /// </summary>
    private void LoadFile(string path)
    {
        _currentFilePath = path;
        var name = System.IO.Path.GetFileName(path);
        FileNameText.Text = $"📄 {name}";
        FileInfoArea.Visibility = Visibility.Visible;
        ParseDocBtn.IsEnabled = true;
        StartHumanizeBtn.IsEnabled = false;
        ExportBtn.IsEnabled = false;

        _parseItems.Clear();
        _pairItems.Clear();
        ParseEmptyHint.Visibility = Visibility.Visible;
        ResultEmptyHint.Visibility = Visibility.Visible;
        ParagraphCountText.Text = "";
        ProgressTitle.Text = "文件已选择，点击「解析文档」开始";
    }

    /// <summary>解析Word文档（独立于去AI化）</summary>
    private async void ParseDoc_Click(object sender, RoutedEventArgs e)
    {
        // The file can be removed between selection and parsing, so existence is checked again
        // here.
        if (string.IsNullOrWhiteSpace(_currentFilePath) || !File.Exists(_currentFilePath))
        {
            MessageBox.Show("请先选择有效的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ParseDocBtn.IsEnabled = false;
        ProgressTitle.Text = "正在解析文档...";
        SetProgress(0, "");

        try
        {
            // Copied to a local so the background lambda does not read the field if another file
            // is loaded meanwhile.
            var filePath = _currentFilePath;
            // Paragraph extraction runs on the thread pool; section extraction and the UI updates
            // after it continue on the UI thread.
            _parsedParagraphs = await Task.Run(() =>
                AiHumanizerService.ExtractParagraphsOnly(filePath));

            // 用 SectionHumanizerService 提取完整章节结构
            ProgressTitle.Text = "正在提取章节结构...";
            _sections = await SectionHumanizerService.ExtractSectionsAsync(filePath, _parsedParagraphs);

            // 只筛选正文节用于显示
            var bodySections = _sections.Where(s => s.IsBodyContent).ToList();

            // 刷新 UI 显示（按段落显示以便查看）
            _parseItems.Clear();
            _issueItems.Clear();
            var altBrush = new[] { new SolidColorBrush(Colors.White), new SolidColorBrush(Color.FromRgb(250, 251, 252)) };
            ProgressTitle.Text = "正在分析文档AI痕迹...";
            // Only body sections are scored; protected sections keep whatever AiScore they already
            // had, and the row label below omits the score for them.
            var sectionResults = SectionHumanizerService.AnalyzeSections(bodySections);

            int pIdx = 1;
            // Every section is listed, including protected ones, so the user can see what will be
            // skipped.
            foreach (var sec in _sections)
            {
                bool isBodyContent = sec.IsBodyContent;
                var headingText = isBodyContent ? $"§ {sec.Heading}" : $"🔒 {sec.Heading}（保护）";
                // A negative AiScore is treated as "not scored", and the score suffix is then
                // omitted.
                var aiStr = isBodyContent && sec.AiScore >= 0 ? $" AI:{sec.AiScore}/100" : "";
                _parseItems.Add(new ParsedParagraphItem
                {
                    Index = pIdx, StyleDisplay = sec.HeadingLevel > 0 ? $"H{sec.HeadingLevel}" : "—",
                    PreviewText = headingText, WordCount = $"{sec.Paragraphs.Count}段 · {sec.FullText.Length}字{aiStr}",
                    RowBackground = isBodyContent ? new SolidColorBrush(Color.FromRgb(227, 242, 253)) : new SolidColorBrush(Color.FromRgb(255, 243, 224))
                });
                pIdx++;

                foreach (var p in sec.Paragraphs)
                {
                    var t = p.Text.Trim();
                    // Blank paragraphs get no row and do not advance pIdx, which keeps the stripe
                    // alternation unbroken.
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    // Previews are cut to 120 characters plus an ellipsis; the count shows the
                    // length of the trimmed text.
                    _parseItems.Add(new ParsedParagraphItem
                    {
                        Index = pIdx,
                        StyleDisplay = "  " + FormatStyleName(p.WordStyleHint ?? p.OriginalStyleId ?? "Normal"),
                        PreviewText = t.Length > 120 ? t[..120] + "…" : t, WordCount = $"{t.Length}字",
                        RowBackground = altBrush[pIdx % 2]
                    });
                    pIdx++;
                }
            }

            // 提取问题列表
            foreach (var sec in bodySections)
            {
                // Each body section is re-analysed in full here, and every finding becomes one
                // issue row prefixed with the section heading.
                var res = AiPatternAnalyzer.Analyze(sec.FullText);
                foreach (var f in res.Findings)
                {
                    // Severity comes from the finding weight: 4 or more is severe, 2 to 3 is
                    // moderate, and anything lower is minor. For example, a weight of 3 shows
                    // orange text on a pale orange background.
                    var sev = f.Weight >= 4 ? "严重" : f.Weight >= 2 ? "一般" : "轻微";
                    _issueItems.Add(new IssueItem
                    {
                        PatternName = $"[{sec.Heading}] " + f.PatternName,
                        Severity = sev, MatchesText = string.Join("、", f.Matches.Take(3).Select(m => $"「{m}」")), Suggestion = f.Suggestion,
                        ParagraphIndex = pIdx,
                        SeverityBrush = sev == "严重" ? new SolidColorBrush(Color.FromRgb(231, 76, 60))
                            : sev == "一般" ? new SolidColorBrush(Color.FromRgb(230, 126, 34))
                                : new SolidColorBrush(Color.FromRgb(243, 156, 18)),
                        SeverityBg = sev == "严重" ? new SolidColorBrush(Color.FromRgb(255, 235, 235))
                            : sev == "一般" ? new SolidColorBrush(Color.FromRgb(255, 243, 224))
                                : new SolidColorBrush(Color.FromRgb(255, 253, 231))
                    });
                }
            }
            UpdateDocumentScoreSummary(sectionResults);

            ParseEmptyHint.Visibility = Visibility.Collapsed;
            IssuesEmptyHint.Visibility = _issueItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            // Counts only non-blank paragraphs, the same ones that received rows above.
            var totalParagraphs = _sections.Sum(s => s.Paragraphs.Count(p => !string.IsNullOrWhiteSpace(p.Text)));
            ParagraphCountText.Text = $"共 {_sections.Count} 节 · {totalParagraphs} 段 · {_issueItems.Count} 个问题";
            ProgressTitle.Text = $"解析完成，{_sections.Count} 小节，{totalParagraphs} 段";
            StartHumanizeBtn.IsEnabled = true;
            TabParse.IsChecked = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"解析失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            ProgressTitle.Text = "解析失败";
        }
        finally
        {
            ParseDocBtn.IsEnabled = true;
        }
    }

    private async void StartHumanize_Click(object sender, RoutedEventArgs e)
    {
        // Humanizing needs a completed parse, because the results are written back into
        // _parsedParagraphs.
        if (_parsedParagraphs == null || _parsedParagraphs.Count == 0)
        {
            MessageBox.Show("请先解析文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Stops silently when the access check fails; any message is left to AccessControlHelper.
        if (!AccessControlHelper.Check(FeatureKey.AiHumanizer))
            return;

        var intensity = GetSelectedIntensity();
        var style = GetSelectedStyle();
        // The slider value is truncated, so 59.8 becomes a threshold of 59.
        var aiThreshold = (int)AiThresholdSlider.Value;

        // 先识别节结构
        ProgressTitle.Text = "正在分析论文章节结构...";
        // Sections are extracted again from the file, replacing the objects built during parsing.
        _sections = await Task.Run(() => SectionHumanizerService.ExtractSectionsAsync(_currentFilePath, _parsedParagraphs));

        // 筛选正文节
        var bodySections = _sections.Where(s => s.IsBodyContent).ToList();
        var nonBodySections = _sections.Where(s => !s.IsBodyContent).ToList();

        // 逐节评估AI指数（全文分析，不分段）
        ProgressTitle.Text = "正在评估各小节 AI 指数...";
        // The threshold counts below read AiScore from the section objects after this call.
        await Task.Run(() => SectionHumanizerService.AnalyzeSections(bodySections));

        // A section scoring exactly the threshold is rewritten; for example, with a threshold of
        // 50, a score of 50 counts as high.
        int highAiCount = bodySections.Count(s => s.AiScore >= aiThreshold);
        int lowAiCount = bodySections.Count(s => s.AiScore < aiThreshold);

        var intenStr = intensity switch { HumanizeIntensity.Light => "轻度", HumanizeIntensity.Medium => "中度", HumanizeIntensity.Strong => "深度", _ => "中度" };
        if (MessageBox.Show($"改写强度：{intenStr}\n" +
            $"共识别 {_sections.Count} 个小节（正文 {bodySections.Count} 个，非正文 {nonBodySections.Count} 个）\n" +
            $"高AI小节：{highAiCount} 个（AI指数 ≥ {aiThreshold}）\n" +
            $"跳过：{nonBodySections.Count} 个非正文节 + {lowAiCount} 个低AI节\n\n确认开始？",
            "确认去AI化", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // 预估积分消耗并检查余额
        var toProcessSections = bodySections.Where(s => s.AiScore >= aiThreshold).ToList();
        // Estimate: 0.6 tokens per character of each section to rewrite, plus 500 per body
        // section. For example, sections of 1000 and 500 characters among 4 body sections give 600
        // + 300 + 2000 = 2900.
        var estimatedTokens = toProcessSections.Sum(s => (int)(s.FullText.Length * 0.6)) + bodySections.Count * 500;
        try
        {
            var currentModel = ApiSettings.Load().GetSelectedModel();
            var precheckResult = await PointsService.PreCheckPointsAsync(estimatedTokens, currentModel);
            if (!precheckResult.IsEnough)
            {
                MessageBox.Show(
                    $"积分不足，无法开始去AI化。\n\n" +
                    $"预估消耗：{precheckResult.PointsNeeded} 积分\n" +
                    $"当前余额：{precheckResult.CurrentPoints} 积分\n\n" +
                    $"请充值或减少改写段落数后重试。",
                    "积分不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception preEx)
        {
            // A failed precheck is logged and left for the user to decide, rather than blocking
            // the run.
            await AcademicPaperAssistant.Services.LoggerService.LogErrorAsync("pre_check_points_humanizer", preEx);
            if (MessageBox.Show(
                $"积分检查失败（{preEx.Message}）\n\n是否仍然继续改写？（积分将正常消耗）",
                "警告",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // Created only after every early return above, so an abandoned confirmation leaves no
        // token source behind.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // 初始化结果表格：章节级行
        _pairItems.Clear();
        int pid = 0;
        // Each section gets a header row and a content row. Pid runs 0, 1, 2, …, so for section k
        // the header row has Index 2k and the content row 2k+1.
        foreach (var sec in _sections)
        {
            bool isBody = sec.IsBodyContent;
            bool isLowAi = sec.AiScore < aiThreshold;
            // Protected sections and sections below the threshold are final from the start; only
            // high-AI body sections wait in the queue.
            var statusText = !isBody ? "已保护" : isLowAi ? $"低AI({sec.AiScore})" : "等待";
            _pairItems.Add(new HumanizePairItem
            {
                Index = pid++, SectionName = sec.Heading, IsSectionHeader = true,
                OriginalText = $"§ {sec.Heading}", TranslatedText = "",
                StatusText = statusText,
                RowBackground = isBody ? new SolidColorBrush(Color.FromRgb(227, 242, 253)) : new SolidColorBrush(Color.FromRgb(255, 243, 224)),
                AiScore = sec.AiScore
            });
            // Non-body content rows show at most 500 characters. Protected and low-AI rows copy
            // the original into the result column, so the table is complete without rewriting
            // them.
            var orig = sec.FullText.Length > 500 ? sec.FullText[..500] + "…" : sec.FullText;
            _pairItems.Add(new HumanizePairItem
            {
                Index = pid++, SectionName = sec.Heading, IsSectionHeader = false,
                OriginalText = isBody ? sec.FullText : orig,
                TranslatedText = (!isBody || isLowAi) ? sec.FullText : "",
                StatusText = statusText,
                RowBackground = _altColors[pid % 2],
                AiScore = sec.AiScore
            });
        }

        ResultEmptyHint.Visibility = Visibility.Collapsed;
        TabResult.IsChecked = true;
        StartHumanizeBtn.IsEnabled = false;
        ParseDocBtn.IsEnabled = false;
        CancelBtn.IsEnabled = true;
        ExportBtn.IsEnabled = false;

        try
        {
            // 只处理正文节 + 高AI
            var toProcess = bodySections.Where(s => s.AiScore >= aiThreshold).ToList();
            int secIdx = 0;
            // Sections are handled one at a time, in order; cancellation is checked before each
            // section starts.
            while (secIdx < toProcess.Count)
            {
                ct.ThrowIfCancellationRequested();
                var sec = toProcess[secIdx];

                // Progress counts the current section as done. For example, the third of four
                // sections shows (2+1)*100/4 = 75.
                var cp = toProcess.Count > 0
                    ? (int)((secIdx + 1) * 100.0 / toProcess.Count) : 0;
                SetProgress(cp, $"{secIdx + 1}/{toProcess.Count}");
                // Long headings are cut to 20 characters in the status line; shorter headings are
                // shown whole.
                ProgressTitle.Text = $"正在改写「{sec.Heading[..Math.Min(20, sec.Heading.Length)]}」...";

                // 标记改写中
                foreach (var item in _pairItems.Where(it => it.SectionName == sec.Heading))
                    item.StatusText = "改写中";
                // The token is passed on, so a cancel during the request can end the call early
                // and land in the OperationCanceledException handler.
                var result = await SectionHumanizerService.HumanizeSectionAsync(sec, intensity, style, ct);

                // Rows are found by heading text. If two sections share a heading, the first
                // content row is updated, while the status loops reach the rows of both.
                var pairItem = _pairItems.FirstOrDefault(it => it.SectionName == sec.Heading && !it.IsSectionHeader);

                if (result.Success)
                {
                    sec.HumanizedFullText = result.HumanizedText;
                    if (pairItem != null)
                    {
                        pairItem.TranslatedText = result.HumanizedText;

                        // 改写后反向索引
                        var mappedTexts = SectionHumanizerService.MapSectionToParagraphs(
                            result.HumanizedText, sec.Paragraphs);
                        // Mapped texts are paired with the section's paragraphs by position; this
                        // is what export later writes.
                        SyncSectionParagraphs(sec, mappedTexts);

                        // 单节重新评分
                        var reanalysis = await Task.Run(() =>
                            AiPatternAnalyzer.Analyze(result.HumanizedText));
                        sec.AiScore = reanalysis.Score;
                        foreach (var it in _pairItems.Where(it => it.SectionName == sec.Heading))
                        {
                            var prevScore = it.AiScore;
                            it.AiScore = reanalysis.Score;
                            // The drop is shown only when the score fell. For example, 78 to 41
                            // shows "完成 ↓37", and an equal or higher score shows plain "完成".
                            it.StatusText = prevScore > reanalysis.Score
                                ? $"完成 ↓{prevScore - reanalysis.Score}" : "完成";
                        }
                    }
                }
                else
                {
                    // A failed section is marked and the loop goes on with the next one; only
                    // exceptions end the run.
                    foreach (var it in _pairItems.Where(it => it.SectionName == sec.Heading))
                        it.StatusText = "失败";
                }
                secIdx++;
            }

            // Export is enabled only when the loop runs to the end; a cancelled or failed run
            // leaves it disabled.
            SetProgress(100, $"{toProcess.Count}/{toProcess.Count}");
            ProgressTitle.Text = $"去AI化完成！";
            ExportBtn.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Rows that were still waiting or in progress become cancelled; finished, failed and
            // protected rows keep their status.
            ProgressTitle.Text = "已取消";
            foreach (var it in _pairItems)
                if (it.StatusText == "等待" || it.StatusText == "改写中") it.StatusText = "已取消";
        }
        catch (Exception ex)
        {
            ProgressTitle.Text = "改写出错";
            MessageBox.Show($"改写过程出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            StartHumanizeBtn.IsEnabled = true;
            ParseDocBtn.IsEnabled = true;
            CancelBtn.IsEnabled = false;
            // Disposed and cleared so a later Cancel click or unload finds no stale source.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void CancelHumanize_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the rewrite loop observes it and resets the buttons in its
        // finally block.
        _cts?.Cancel();
        CancelBtn.IsEnabled = false;
    }

    private async void ExportDoc_Click(object sender, RoutedEventArgs e)
    {
        // Export needs only a parsed document; paragraphs that were never rewritten keep an empty
        // TranslatedText.
        if (_parsedParagraphs == null)
        {
            MessageBox.Show("请先完成去AI化", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested name adds a prefix and a timestamp to the source file name, so repeated
        // exports do not overwrite each other.
        var dlg = new SaveFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = $"[去AI化]_{System.IO.Path.GetFileNameWithoutExtension(_currentFilePath)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
            Title = "保存去AI化文档"
        };
        if (dlg.ShowDialog() != true) return;

        var outputPath = dlg.FileName;

        ExportBtn.IsEnabled = false;
        ProgressTitle.Text = "正在导出...";

        try
        {
            var progress = new Progress<(int percent, string detail)>(p =>
            {
                // Each report updates the bar, and the title switches to the done text once
                // percent reaches 100.
                Dispatcher.Invoke(() =>
                {
                    SetProgress(p.percent, p.detail);
                    ProgressTitle.Text = p.percent >= 100 ? "导出完成！" : "正在导出...";
                });
            });

            await AiHumanizerService.ExportHumanizedDocumentAsync(_currentFilePath, outputPath, _parsedParagraphs, progress);

            MessageBox.Show($"Word 文档已导出成功！\n\n文件路径：{outputPath}", "成功",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Shell execution opens the file with whatever program Windows associates with .docx.
            if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo { FileName = outputPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            ProgressTitle.Text = "导出失败";
        }
        finally
        {
            ExportBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Medium is the fallback whenever neither Light nor Strong is checked.
    /// </summary>
    private HumanizeIntensity GetSelectedIntensity()
    {
        if (IntensityLight.IsChecked == true) return HumanizeIntensity.Light;
        if (IntensityStrong.IsChecked == true) return HumanizeIntensity.Strong;
        return HumanizeIntensity.Medium;
    }

    /// <summary>
    /// Anything other than Academic counts as Colloquial.
    /// </summary>
    private HumanizeStyle GetSelectedStyle() =>
        StyleAcademic.IsChecked == true ? HumanizeStyle.Academic : HumanizeStyle.Colloquial;

    private void StyleSwitch_Checked(object sender, RoutedEventArgs e)
    {
        if (StyleAcademic == null) return;
    }

    /// <summary>将 SectionHumanizerService 返回的 mappedTexts 写回 _parsedParagraphs 对应的 TranslatedText</summary>
    private void SyncSectionParagraphs(HumanizeSection section, List<string> mappedTexts)
    {
        if (_parsedParagraphs == null) return;
        // Stops at the shorter list. If a section has 5 paragraphs and the mapping returns 4
        // texts, the fifth paragraph keeps its earlier TranslatedText.
        for (int i = 0; i < section.Paragraphs.Count && i < mappedTexts.Count; i++)
        {
            // Relies on ParagraphIndex being the paragraph's position in _parsedParagraphs;
            // indexes out of range are skipped rather than thrown on.
            var globalIdx = section.Paragraphs[i].ParagraphIndex;
            if (globalIdx >= 0 && globalIdx < _parsedParagraphs.Count)
                _parsedParagraphs[globalIdx].TranslatedText = mappedTexts[i];
        }
    }

    /// <summary>对单个节进行改写 — 使用SectionHumanizerService统一流程</summary>
    private async void SingleSectionRewrite_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the section heading, and the section is matched by that text.
        if (sender is not Button btn) return;
        var sectionName = btn.Tag?.ToString();
        if (string.IsNullOrEmpty(sectionName)) return;

        // 通过节名找节对象
        var section = _sections.FirstOrDefault(s => s.Heading == sectionName);
        // Protected sections cannot be rewritten from here.
        if (section == null || !section.IsBodyContent) return;

        btn.IsEnabled = false;

        var intensity = GetSelectedIntensity();
        var style = GetSelectedStyle();

        // 使用class级CTS
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            foreach (var it in _pairItems.Where(it => it.SectionName == sectionName)) it.StatusText = "改写中";
            var result = await SectionHumanizerService.HumanizeSectionAsync(
                section, intensity, style, ct);

            // The outcome is shown only when a content row exists; without one, the section text
            // changes but nothing is synced or rescored.
            if (result.Success)
            {
                section.HumanizedFullText = result.HumanizedText;
                var item = _pairItems.FirstOrDefault(it => it.SectionName == sectionName && !it.IsSectionHeader);
                if (item != null)
                {
                    item.TranslatedText = result.HumanizedText;

                    // 同步改写结果到 _parsedParagraphs（保持导出一致性）
                    var mappedTexts = SectionHumanizerService.MapSectionToParagraphs(
                        result.HumanizedText, section.Paragraphs);
                    SyncSectionParagraphs(section, mappedTexts);

                    // 重新评分
                    var reanalysis = await Task.Run(() =>
                        AiPatternAnalyzer.Analyze(result.HumanizedText));
                    section.AiScore = reanalysis.Score;
                    foreach (var it in _pairItems.Where(it => it.SectionName == sectionName))
                    { it.AiScore = reanalysis.Score; it.StatusText = "完成"; }
                }
            }
            else
            {
                foreach (var it in _pairItems.Where(it => it.SectionName == sectionName)) it.StatusText = "失败";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"改写失败：{ex.Message}");
        }
        finally
        {
            btn.IsEnabled = true;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>恢复单个节的原文</summary>
    private void SingleSectionRestore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        var sectionName = b.Tag?.ToString();
        if (string.IsNullOrEmpty(sectionName)) return;
        var section = _sections.FirstOrDefault(s => s.Heading == sectionName);
        if (section == null) return;
        var item = _pairItems.FirstOrDefault(it => it.SectionName == sectionName && !it.IsSectionHeader);
        if (item != null)
        {
            // The content row is reset to the section's original full text, and its status is
            // marked as restored.
            item.TranslatedText = section.FullText;
            item.StatusText = "已恢复";
        }
        // 也清除 HumanizedFullText，并清除导出用段落的改写文本（导出时保留原文）
        section.HumanizedFullText = "";
        // One empty string per paragraph clears every mapped rewrite for this section.
        SyncSectionParagraphs(section, section.Paragraphs.Select(_ => "").ToList());
    }

    /// <summary>
    /// Shared by parse, rewrite and export to drive the single progress bar and its detail line.
    /// </summary>
    private void SetProgress(int value, string detail)
    {
        HumanizeProgress.Value = value;
        ProgressDetailText.Text = detail;
    }

    /// <summary>规范Word/WPS样式ID为中文名</summary>
    private static string FormatStyleName(string styleId) => styleId switch
    {
        "Normal" or "normal" or "正文" => "正文",
        "Heading1" or "1" => "标题1",
        "Heading2" or "2" => "标题2",
        "Heading3" or "3" => "标题3",
        "Heading4" or "4" => "标题4",
        "Caption" => "题注",
        "Abstract" => "摘要",
        _ => styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ? "标题" : (styleId.Length > 8 ? styleId[..8] : styleId)
    };

    /// <summary>
    /// Writes row i of _pairItems into _parsedParagraphs[indexMap[i]], stopping at the shorter
    /// list; it requires _parsedParagraphs to be set.
    /// </summary>
    private void SyncEditsToSource(List<int> indexMap)
    {
        for (int i = 0; i < _pairItems.Count && i < indexMap.Count; i++)
        {
            _parsedParagraphs![indexMap[i]].TranslatedText = _pairItems[i].TranslatedText;
        }
    }

    /// <summary>更新文档级 AI 指数汇总面板</summary>
    private void UpdateDocumentScoreSummary(List<AiAnalysisResult> results)
    {
        // The panel is hidden when there are no results, or when every result is shorter than 10
        // words, as checked next.
        if (results == null || results.Count == 0)
        {
            DocScorePanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Results under 10 words are left out, so very short sections do not move the document
        // score.
        var withText = results.Where(r => r.WordCount >= 10).ToList();
        if (withText.Count == 0)
        {
            DocScorePanel.Visibility = Visibility.Collapsed;
            return;
        }

        // 平均分
        var weightedAvg = (int)withText.Average(r => r.Score);
        var totalMatches = withText.Sum(r => r.TotalMatches);

        // 收集所有命中模式
        var allFindings = withText.SelectMany(r => r.Findings).ToList();
        var uniquePatterns = allFindings.Select(f => f.PatternName).Distinct().Count();

        DocScoreBar.Value = weightedAvg;
        DocScoreText.Text = $"{weightedAvg}/100";
        DocScoreLevelText.Text = AiPatternAnalyzer.GetScoreLabel(weightedAvg);
        // GetScoreColor returns a colour string that ColorConverter parses, so one brush colours
        // both the bar and the label.
        var scoreBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(AiPatternAnalyzer.GetScoreColor(weightedAvg)));
        DocScoreLevelText.Foreground = scoreBrush;
        DocScoreBar.Foreground = scoreBrush;
        DocScoreMatchText.Text = $"发现 {totalMatches} 处问题，涉及 {uniquePatterns} 种模式";

        // 最主要的 3 种问题
        var topIssues = allFindings
            .GroupBy(f => f.PatternName)
            .OrderByDescending(g => g.Sum(f => f.Matches.Count * f.Weight))
            .Take(3)
            .Select(g => $"• {g.Key} ({g.Sum(f => f.Matches.Count)}处)")
            .ToList();
        // Patterns are ranked by the sum of matches × weight, but the label shows only the match
        // count. For example, 3 matches at weight 4 (12) rank above 5 matches at weight 1 (5).
        DocScoreMatchText.Text = topIssues.Count > 0
            ? string.Join("\n", topIssues) : "未发现明显问题";

        DocScorePanel.Visibility = Visibility.Visible;
    }

    /// <summary>页面卸载时释放资源</summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Cancels and disposes the shared token source; the field itself is not cleared here.
        _cts?.Cancel();
        _cts?.Dispose();
    }

    private async void SingleRewrite_Click(object sender, RoutedEventArgs e)
    {
        // Here the Tag is the row's Index, not a heading, so both header and content rows can be
        // rewritten on their own.
        if (sender is not Button btn || btn.Tag is not int idx) return;
        var pairItem = _pairItems.FirstOrDefault(p => p.Index == idx);
        if (pairItem == null) return;

        pairItem.StatusText = "改写中";
        btn.IsEnabled = false;
        try
        {
            var intensity = GetSelectedIntensity();
            var style = GetSelectedStyle();

            // Heading-like text gets the heading rewrite and is not rescored; other text is
            // analysed first so the findings can guide the rewrite.
            var isHeading = IsHeadingOrCaption(pairItem.OriginalText);
            HumanizeResult result;
            if (isHeading)
            {
                result = await AiHumanizerService.HumanizeHeadingAsync(pairItem.OriginalText);
            }
            else
            {
                // 先做 AI 分析，传给 LLM 优化提示词的起点
                var analysis = await Task.Run(() => AiPatternAnalyzer.Analyze(pairItem.OriginalText));
                // The default token means this request cannot be cancelled from the page.
                result = await AiHumanizerService.HumanizeSingleParagraphAsync(pairItem.OriginalText, intensity, style, default, analysis);
            }
            if (result.Success)
            {
                pairItem.TranslatedText = result.HumanizedText;
                if (!isHeading)
                {
                    var resultAnalysis = await Task.Run(() => AiPatternAnalyzer.Analyze(result.HumanizedText));
                    // Without a stored analysis, the old score counts as 0, so no improvement
                    // figure is shown. With one, 70 to 40 shows "完成 30".
                    var oldScore = pairItem.Analysis?.Score ?? 0;
                    var improvement = oldScore - resultAnalysis.Score;
                    pairItem.StatusText = improvement > 0 ? $"完成 {improvement}" : "完成";
                    pairItem.AiScore = resultAnalysis.Score;
                }
                else
                {
                    pairItem.StatusText = "完成";
                }
                // Only content rows are synced into the export paragraphs; a rewritten header row
                // changes the table only.
                var section = _sections.FirstOrDefault(s => s.Heading == pairItem.SectionName);
                if (section != null && !pairItem.IsSectionHeader)
                    SyncSectionParagraphs(section, SectionHumanizerService.MapSectionToParagraphs(result.HumanizedText, section.Paragraphs));
            }
            else
            {
                pairItem.StatusText = "失败";
                MessageBox.Show($"改写失败：{result.ErrorMessage}", "错误");
            }
        }
        catch (Exception ex) { pairItem.StatusText = "失败"; MessageBox.Show($"出错：{ex.Message}", "错误"); }
        finally { btn.IsEnabled = true; }
    }

    private void SingleRestore_Click(object sender, RoutedEventArgs e)
    {
        // Restores the row's original text and, for content rows, clears that section's mapped
        // rewrites so export falls back to the original.
        if (sender is not Button b || b.Tag is not int idx) return;
        var pairItem = _pairItems.FirstOrDefault(p => p.Index == idx);
        if (pairItem == null) return;
        pairItem.TranslatedText = pairItem.OriginalText;
        pairItem.StatusText = "已恢复";
        var section = _sections.FirstOrDefault(s => s.Heading == pairItem.SectionName);
        if (section != null && !pairItem.IsSectionHeader)
            SyncSectionParagraphs(section, section.Paragraphs.Select(_ => "").ToList());
    }

    // AiThresholdSlider valuechange：实时更新阈值显示
    private void AiThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AiThresholdValueText == null) return;
        int val = (int)e.NewValue;
        // Colour bands: 60 and above red, 30–59 orange, below 30 green. For example, 45 is shown
        // in orange.
        AiThresholdValueText.Text = val.ToString();
        // 颜色随阈值变化
        AiThresholdValueText.Foreground = val >= 60 ? new SolidColorBrush(Color.FromRgb(231, 76, 60))
            : val >= 30 ? new SolidColorBrush(Color.FromRgb(230, 126, 34))
            : new SolidColorBrush(Color.FromRgb(39, 174, 96));
    }

    // ====== 文本入口 ======

    private async void TextHumanize_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed before both the empty check and the analysis, so whitespace-only input is
        // rejected.
        var inputText = TextInputBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(inputText))
        {
            System.Windows.MessageBox.Show("请先输入要去AI化的文本", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (!AccessControlHelper.Check(FeatureKey.AiHumanizer)) return;

        // A new source is created for each run and disposed in finally; the Cancel button reaches
        // it through the field.
        _textCts = new CancellationTokenSource();
        var ct = _textCts.Token;

        TextHumanizeBtn.IsEnabled = false;
        TextCancelBtn.IsEnabled = true;
        TextCopyBtn.IsEnabled = false;
        _textVariants.Clear();
        TextMergeBox.Text = "";
        TextStatusText.Text = "正在生成多版本改写...";

        try
        {
            // 先做 AI 分析，传给 LLM 优化提示词
            var analysis = await Task.Run(() => AiPatternAnalyzer.Analyze(inputText));
            TextStatusText.Text = $"分析完成 AI指数:{analysis.Score}，生成变体中...";

            var style = TextStyleAcademic.IsChecked == true ? HumanizeStyle.Academic : HumanizeStyle.Colloquial;
            // Intensity falls back to Medium when neither Light nor Strong is checked.
            var intensity = TextIntensityLight.IsChecked == true ? HumanizeIntensity.Light
                : TextIntensityStrong.IsChecked == true ? HumanizeIntensity.Strong : HumanizeIntensity.Medium;
            // The slider value is truncated; a count of 0 starts no requests and ends with the "no
            // result" message.
            int count = (int)TextVariantCount.Value;

            // 生成多个变体
            var tasks = new List<Task<HumanizeResult>>();
            var labels = new List<string>();
            string styleName = style == HumanizeStyle.Academic ? "学术化" : "口语化";
            string intensityName = intensity switch { HumanizeIntensity.Strong => "深度", HumanizeIntensity.Medium => "中度", _ => "轻度" };
            // All variant requests start at once, each with the same input, settings and analysis,
            // and they run concurrently.
            for (int i = 0; i < count; i++)
            {
                tasks.Add(AiHumanizerService.HumanizeSingleParagraphAsync(inputText, intensity, style, ct, analysis));
                labels.Add($"{styleName}·{intensityName}·变体{i + 1}");
            }

            // WhenAll waits for every request; if any request throws, the exception surfaces here
            // and no variants are shown.
            var results = await Task.WhenAll(tasks.ToArray());

            // Failed variants are dropped but the others keep their original labels, so the list
            // can skip numbers, for example showing 1 and 3 without 2.
            for (int i = 0; i < results.Length; i++)
            {
                if (results[i].Success)
                {
                    var resultAnalysis = await Task.Run(() => AiPatternAnalyzer.Analyze(results[i].HumanizedText));
                    _textVariants.Add(new TextVariantItem
                    {
                        Label = labels[i],
                        Content = results[i].HumanizedText,
                        AiScore = resultAnalysis.Score
                    });
                }
            }

            TextVariantsList.ItemsSource = _textVariants;
            TextStatusText.Text = _textVariants.Count > 0
                ? $"生成 {_textVariants.Count} 个{styleName}·{intensityName}微调版本，原始AI指数 {analysis.Score}"
                : "未能生成改写结果";
            TextCopyBtn.IsEnabled = _textVariants.Count > 0;
        }
        catch (OperationCanceledException)
        {
            TextStatusText.Text = "已取消";
        }
        catch (Exception ex)
        {
            TextStatusText.Text = $"出错：{ex.Message}";
        }
        finally
        {
            TextHumanizeBtn.IsEnabled = true;
            TextCancelBtn.IsEnabled = false;
            _textCts?.Dispose();
            _textCts = null;
        }
    }

    private void TextCopyVariant_Click(object sender, RoutedEventArgs e)
    {
        // The copy button's Tag holds the variant text; an empty or missing Tag does nothing.
        if (sender is Button btn && btn.Tag is string content && !string.IsNullOrWhiteSpace(content))
        {
            System.Windows.Clipboard.SetText(content);
            TextStatusText.Text = "已复制选中版本";
        }
    }

    private void TextVariantCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TextVariantCountLabel != null)
            TextVariantCountLabel.Text = ((int)e.NewValue).ToString();
    }

    private async void TextMergeVariants_Click(object sender, RoutedEventArgs e)
    {
        // Merging needs at least one variant.
        if (_textVariants.Count == 0) return;
        if (sender is Button btn) btn.IsEnabled = false;
        try
        {
            TextMergeBox.Text = "AI 正在智能分析各版本，组合最佳表达...";

            var originalText = TextInputBox.Text?.Trim() ?? "";
            // Builds one prompt holding the original and every variant with its label and AI
            // score, followed by a request to combine them into a best version.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("原始文本：");
            sb.AppendLine(originalText);
            sb.AppendLine();
            for (int i = 0; i < _textVariants.Count; i++)
            {
                sb.AppendLine($"版本{i + 1}（{_textVariants[i].Label} AI指数:{_textVariants[i].AiScore}）：");
                sb.AppendLine(_textVariants[i].Content);
                sb.AppendLine();
            }
            sb.AppendLine("请分析以上各版本，组合成一篇最优版本。");

            var loader = new AcademicPaperAssistant.Services.Prompt.PromptLoader();
            var req = loader.LoadAndRender("humanize_merge",
                new Dictionary<string, string> { ["mergePrompt"] = sb.ToString() });
            // Raises the token budget to at least the original's character count. For example, a
            // 3000-character input with a template limit of 2000 sends 3000.
            req.MaxTokens = Math.Max(req.MaxTokens, originalText.Length);
            // A failed response or empty content leaves a fallback message in the merge box
            // instead of throwing.
            var response = await AcademicPaperAssistant.Services.AI.AiProviderFactory.Default.SendAsync(req);
            if (response.Success && !string.IsNullOrEmpty(response.Content))
            {
                TextMergeBox.Text = response.Content.Trim();
            }
            else
            {
                TextMergeBox.Text = "智能合并失败，请手动选择版本组合。";
            }
        }
        catch (Exception ex)
        {
            TextMergeBox.Text = $"合并出错：{ex.Message}";
        }
        finally
        {
            if (sender is Button mergeButton) mergeButton.IsEnabled = true;
        }
    }

    private void TextCancel_Click(object sender, RoutedEventArgs e)
    {
        // Requests cancellation of the pending variant requests; the handler's finally block
        // restores the buttons.
        _textCts?.Cancel();
        TextCancelBtn.IsEnabled = false;
    }

    private void TextCopy_Click(object sender, RoutedEventArgs e)
    {
        var text = TextMergeBox.Text;
        // The merge box takes priority, and the first variant is used only when it is blank.
        if (string.IsNullOrWhiteSpace(text))
        {
            // 没有合并内容时，取第一个变体
            text = _textVariants.FirstOrDefault()?.Content;
        }
        if (!string.IsNullOrWhiteSpace(text))
        {
            System.Windows.Clipboard.SetText(text);
            TextCopyBtn.Content = "✔ 已复制";
            // The confirmation label reverts after 1.5 s; the timer stops itself on its first
            // tick, so it fires once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) =>
            {
                TextCopyBtn.Content = "📋 复制结果";
                timer.Stop();
            };
            timer.Start();
        }
    }

    private void TextClear_Click(object sender, RoutedEventArgs e)
    {
        // Clears the input and output boxes and the status; the variant list is kept until the
        // next run.
        TextInputBox.Text = "";
        TextMergeBox.Text = "";
        TextStatusText.Text = "";
        TextCopyBtn.IsEnabled = false;
    }

    // ====== 模式切换 ======

    private void ModeTab_Checked(object? sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent before these elements are assigned, so the
        // handler waits until all of them exist.
        if (WordModePanel == null || TextModeResultPanel == null) return;
        if (ParsePanel == null || ResultPanel == null || IssuesPanel == null) return;
        if (TabParse == null || TabResult == null || TabIssues == null) return;

        // Any sender other than ModeWord is treated as text mode.
        if (sender == ModeWord)
        {
            // Word模式：显示原始UI
            TextModeInputPanel.Visibility = Visibility.Collapsed;
            TextModeResultPanel.Visibility = Visibility.Collapsed;
            WordModeContent.Visibility = Visibility.Visible;

            // 恢复标签栏
            TabParse.Visibility = Visibility.Visible;
            TabResult.Visibility = Visibility.Visible;
            // Only the remembered tab's panel is made visible here; checking its tab then runs
            // Tab_Checked, which hides the other panels.
            TabIssues.Visibility = Visibility.Visible;
            // 恢复当前标签页状态
            if (_currentTab == "Result")
            {
                ResultPanel.Visibility = Visibility.Visible;
                TabResult.IsChecked = true;
            }
            else if (_currentTab == "Issues")
            {
                IssuesPanel.Visibility = Visibility.Visible;
                TabIssues.IsChecked = true;
            }
            else
            {
                ParsePanel.Visibility = Visibility.Visible;
                TabParse.IsChecked = true;
                // Any unknown remembered tab value falls back to Parse and is stored as such.
                _currentTab = "Parse";
            }
        }
        else
        {
            // 文本模式：只显示输入区和结果区
            WordModeContent.Visibility = Visibility.Collapsed;
            // All three Word panels are hidden directly, because the hidden tab buttons no longer
            // drive them.
            ParsePanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Collapsed;
            IssuesPanel.Visibility = Visibility.Collapsed;

            // 隐藏标签栏（文本模式不需要Word段落/改写/问题标签）
            TabParse.Visibility = Visibility.Collapsed;
            TabResult.Visibility = Visibility.Collapsed;
            TabIssues.Visibility = Visibility.Collapsed;

            TextModeInputPanel.Visibility = Visibility.Visible;
            TextModeResultPanel.Visibility = Visibility.Visible;
        }
    }
}
