/*
 * Runs a keyword literature search, shows each hit as a clickable card, and lets the user preview,
 * copy, collect and export formatted citations. A search starts only after the access check, then
 * calls CitationSearchService.MultiSourceSearchAsync and keeps the returned list in _allResults;
 * sorting re-renders from that list without searching again. Clicking a card sets _selectedResult
 * and _selectedCard, and the preview is rebuilt from the selection whenever the citation-format
 * radio changes. Collected entries live in _collectList, which drives the numbered collect panel
 * and the export file, and every entry is formatted with the format selected at export time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

public partial class CitationSearchPage : UserControl
{
    /// <summary>
    /// Holds the last completed search in the order the service returned it; ApplySort sorts a new
    /// list, so this one stays unsorted, and each new search replaces it.
    /// </summary>
    private List<CitationResult> _allResults = new();
    /// <summary>
    /// Its order is the numbering shown in the collect panel and in the exported file; entries are
    /// unique by exact title.
    /// </summary>
    private readonly List<CitationResult> _collectList = new();
    /// <summary>
    /// Null until a card is clicked, and again after ClearResultsUI runs at the start of each
    /// search.
    /// </summary>
    private CitationResult?          _selectedResult;
    /// <summary>
    /// Each search replaces this; cancelling the old source lets an earlier search that finishes
    /// late see its own token cancelled and leave the newer search's UI untouched.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept so that only the previously highlighted card has its border reset when another card is
    /// clicked.
    /// </summary>
    private Border?                  _selectedCard;

    public CitationSearchPage() => InitializeComponent();

    /// <summary>
    /// 私有方法 BackButton_Click。
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        WindowManager.GoBack(this);
    }

    /// <summary>
    /// 私有方法 SearchBox_TextChanged。
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace counts as text here, so typing only spaces hides the placeholder even though
        // the search would ignore it.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 私有方法 SearchBox_KeyDown。
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter takes the same path as the button, including the access check.
        if (e.Key == Key.Enter)
            SearchButton_Click(sender, e);
    }

    /// <summary>
    /// 私有方法 SearchButton_Click。
    /// </summary>
    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // When the access check returns false, nothing changes on the page; otherwise the search
        // is started without awaiting it, so the handler returns right away.
        if (!AccessControlHelper.Check(FeatureKey.CitationSearch)) return;
        DoSearchAsync();
    }

    /// <summary>
    /// 私有方法 DoSearchAsync。
    /// </summary>
    private async Task DoSearchAsync()
    {
        // Empty or whitespace-only input returns before any state changes, so the previous results
        // and selection stay on screen.
        string keywords = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(keywords)) return;

        // Cancelling before replacing matters: an earlier call still holds its own token and
        // checks it after its await.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Maps the combo index to topK: index 0 gives 3, index 1 gives 5, and any other index,
        // including -1 for no selection, gives 10.
        int topK = TopKCombo.SelectedIndex switch { 0 => 3, 1 => 5, _ => 10 };

        SetLoadingState(true);
        // Also drops the selection and puts the prompt text back into the preview, which
        // CopyCitation_Click relies on.
        ClearResultsUI();
        StatusText.Text = $"正在同步检索 8 大数据源（OpenAlex · arXiv · CrossRef · Semantic Scholar · CORE · EuropePMC · PubMed · DBLP），关键词：{keywords}";

        try
        {
            var results = await CitationSearchService.MultiSourceSearchAsync(keywords, topK: topK);
            // If a newer search started during the await, this token is cancelled, so this call
            // returns without overwriting the newer results; the finally block still runs.
            if (token.IsCancellationRequested) return;

            // The unsorted list is kept so that SortCombo_SelectionChanged can re-sort from it.
            _allResults = results;
            RenderResults(ApplySort(_allResults));
            // The time shown is the clock time when the search finished, formatted as HH:mm:ss.
            StatusText.Text = $"检索完成：共 {results.Count} 条结果（8源聚合）  ·  耗时 {DateTime.Now:HH:mm:ss}";
        }
        catch (OperationCanceledException) { StatusText.Text = "检索已取消"; }
        catch (Exception ex)               { StatusText.Text = $"检索失败：{ex.Message}"; }
        finally
        {
            // A superseded search leaves the loading state alone, because the newer search still
            // owns the button and badge.
            if (!token.IsCancellationRequested)
                SetLoadingState(false);
        }
    }

    // ══════════════════════════ render results ═════════════════════════
    /// <summary>
    /// 私有方法 RenderResults。
    /// </summary>
    private void RenderResults(List<CitationResult> results)
    {
        // Rebuilds the panel from scratch; it is called after each search and on every sort
        // change.
        ResultsPanel.Children.Clear();
        ResultCountText.Text = $"共 {results.Count} 条结果";

        // An empty list shows a centred message in place of cards and returns early.
        if (results.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
            empty.Children.Add(new TextBlock { Text = "😶", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
            empty.Children.Add(new TextBlock { Text = "未找到相关文献，请换个关键词试试", FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
            ResultsPanel.Children.Add(empty);
            return;
        }

        foreach (var item in results)
            ResultsPanel.Children.Add(CreateResultCard(item));
    }

    /// <summary>
    /// 私有方法 CreateResultCard。
    /// </summary>
    private Border CreateResultCard(CitationResult item)
    {
        // The source string must match exactly, e.g. "Europe PMC" with a space; any other source
        // gets the grey fallback badge showing its raw text.
        var (badgeBg, badgeFg, badgeText) = item.Source switch
        {
            "OpenAlex"        => ("#EEF2FF", "#4F46E5", "OpenAlex"),
            "arXiv"           => ("#FFF7ED", "#EA580C", "arXiv"),
            "CrossRef"        => ("#F0FDF4", "#16A34A", "CrossRef"),
            "Semantic Scholar" => ("#F5F3FF", "#7C3AED", "Semantic Scholar"),
            "CORE"            => ("#FFF1F2", "#E11D48", "CORE"),
            "Europe PMC"      => ("#F0FDFA", "#0D9488", "Europe PMC"),
            "PubMed"          => ("#FEF9C3", "#A16207", "PubMed"),
            "DBLP"            => ("#EFF6FF", "#2563EB", "DBLP"),
            _                  => ("#F9FAFB", "#6B7280", item.Source)
        };

        // This grey border brush is the same colour SelectResult restores on deselection, because
        // selection changes only BorderBrush.
        var card = new Border
        {
            Background      = Brushes.White,
            CornerRadius    = new CornerRadius(10),
            Margin          = new Thickness(14, 4, 14, 4),
            Padding         = new Thickness(16, 14, 16, 14),
            Cursor          = Cursors.Hand,
            BorderThickness = new Thickness(1),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            Effect          = new DropShadowEffect
            {
                Color = Color.FromRgb(208, 216, 232), Direction = 270,
                ShadowDepth = 1, BlurRadius = 6, Opacity = 0.1
            }
        };

        var panel = new StackPanel();

        // 徽章行
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var badge = new Border
        {
            Background   = new SolidColorBrush(HexToColor(badgeBg)),
            CornerRadius = new CornerRadius(4),
            Padding      = new Thickness(7, 2, 7, 2),
            Margin       = new Thickness(0, 0, 8, 0)
        };
        badge.Child = new TextBlock { Text = badgeText, FontSize = 11, Foreground = new SolidColorBrush(HexToColor(badgeFg)) };
        headerRow.Children.Add(badge);

        // The year is optional and is left out when empty.
        if (!string.IsNullOrEmpty(item.Year))
            headerRow.Children.Add(new TextBlock { Text = item.Year, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });

        // The citation-count badge appears only for counts above zero.
        if (item.CitedByCount > 0)
        {
            var citeBadge = new Border
            {
                Background   = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                CornerRadius = new CornerRadius(4),
                Padding      = new Thickness(6, 2, 6, 2)
            };
            citeBadge.Child = new TextBlock { Text = $"被引 {item.CitedByCount}", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)) };
            headerRow.Children.Add(citeBadge);
        }

        panel.Children.Add(headerRow);

        // 标题
        panel.Children.Add(new TextBlock
        {
            Text         = item.Title,
            FontSize     = 14,
            FontWeight   = FontWeights.SemiBold,
            Foreground   = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 5)
        });

        // 作者 + 期刊
        string authorStr = item.Authors.Count > 0
            ? string.Join("; ", item.Authors.Take(3)) + (item.Authors.Count > 3 ? " 等" : "")
            : "未知作者";
        // The author line shows at most three authors joined by "; ", plus a marker when there are
        // more; for example, five authors show the first three followed by " 等", and no authors
        // show a placeholder. The journal is printed as-is, even when empty.
        panel.Children.Add(new TextBlock
        {
            Text         = $"{authorStr}  |  {item.Journal}",
            FontSize     = 12,
            Foreground   = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 6)
        });

        // 摘要
        if (!string.IsNullOrEmpty(item.Abstract))
        {
            // Truncates by UTF-16 length; for example, a 300-character abstract shows its first
            // 120 characters followed by an ellipsis.
            string abs = item.Abstract.Length > 120 ? item.Abstract[..120] + "…" : item.Abstract;
            panel.Children.Add(new TextBlock
            {
                Text         = abs,
                FontSize     = 12,
                Foreground   = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 4)
            });
        }

        // DOI
        if (!string.IsNullOrEmpty(item.Doi))
        {
            panel.Children.Add(new TextBlock
            {
                Text         = $"DOI: {item.Doi}",
                FontSize     = 11,
                Foreground   = new SolidColorBrush(Color.FromRgb(99, 102, 241)),
                TextWrapping = TextWrapping.Wrap
            });
        }

        card.Child = panel;
        // The lambda captures this item and card, so a click selects exactly this pair.
        card.MouseLeftButtonDown += (s, e) => SelectResult(item, card);
        return card;
    }

    /// <summary>
    /// 私有方法 SelectResult。
    /// </summary>
    private void SelectResult(CitationResult item, Border card)
    {
        // Only the last highlighted card is reset, so at most one card carries the highlight
        // colour.
        if (_selectedCard != null)
            _selectedCard.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235));

        _selectedCard        = card;
        card.BorderBrush     = new SolidColorBrush(Color.FromRgb(99, 102, 241));
        _selectedResult      = item;
        UpdateCitationPreview();
    }

    /// <summary>
    /// 私有方法 UpdateCitationPreview。
    /// </summary>
    private void UpdateCitationPreview()
    {
        // With no selection, the preview keeps its prompt text.
        if (_selectedResult == null) return;
        CitationPreview.Text = GetFormattedCitation(_selectedResult);
    }

    /// <summary>
    /// 私有方法 GetFormattedCitation。
    /// </summary>
    private string GetFormattedCitation(CitationResult item)
    {
        // The first checked radio wins; when none is checked, GB/T is used.
        if (GBTRadio.IsChecked == true) return item.ToGBT();
        if (APARadio.IsChecked == true) return item.ToAPA();
        if (MLARadio.IsChecked == true) return item.ToMLA();
        return item.ToGBT();
    }

    /// <summary>
    /// 私有方法 CiteFormat_Checked。
    /// </summary>
    private void CiteFormat_Checked(object sender, RoutedEventArgs e)
    {
        // Fires on each format change, so the preview always matches the current radio; it does
        // nothing before a card is selected.
        UpdateCitationPreview();
    }

    /// <summary>
    /// 私有方法 CopyCitation_Click。
    /// </summary>
    private void CopyCitation_Click(object sender, RoutedEventArgs e)
    {
        var text = CitationPreview.Text;
        // The unselected state is detected by the "点击" prefix of the prompt text that
        // ClearResultsUI sets.
        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("点击"))
        {
            MessageBox.Show("请先在左侧点击选择一条文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        bool copied = false;
        const int maxRetries = 3;
        int delay = 100;

        // Makes up to three attempts because another process may hold the clipboard; it waits 100
        // ms after the first failure and 200 ms after the second, not at all after the third, and
        // Thread.Sleep blocks this thread while waiting. Only COMException and
        // ThreadStateException are retried; other exceptions propagate.
        for (int i = 0; i < maxRetries && !copied; i++)
        {
            try
            {
                Clipboard.SetText(text);
                copied = true;
            }
            catch (Exception ex) when (ex is COMException || ex is ThreadStateException)
            {
                if (i < maxRetries - 1)
                {
                    Thread.Sleep(delay);
                    delay *= 2;
                }
            }
        }

        if (copied)
        {
            StatusText.Text = "已复制引用格式到剪贴板";
        }
        else
        {
            // After all attempts fail, the citation text is included in the message so the user
            // can copy it by hand.
            MessageBox.Show(
                $"复制失败，剪贴板可能被其他程序占用。\n\n请关闭其他程序后重试，或手动复制:\n{text}",
                "剪贴板访问失败",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// 私有方法 AddToCollect_Click。
    /// </summary>
    private void AddToCollect_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedResult == null)
        {
            MessageBox.Show("请先在左侧点击选择一条文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // 去重
        if (_collectList.Any(r => r.Title == _selectedResult.Title))
        {
            // A result counts as already collected when any entry has an identical title, so the
            // same paper from two sources is kept only once.
            StatusText.Text = "该文献已在收藏列表中";
            return;
        }
        _collectList.Add(_selectedResult);
        RefreshCollectPanel();
        // Shows at most the first 30 characters of the title; the ellipsis is appended even when
        // the title is shorter.
        StatusText.Text = $"已加入收藏：{_selectedResult.Title[..Math.Min(30, _selectedResult.Title.Length)]}…";
    }

    /// <summary>
    /// 私有方法 RefreshCollectPanel。
    /// </summary>
    private void RefreshCollectPanel()
    {
        // The panel is rebuilt entirely, so the numbers and captured indices always match the
        // current list positions.
        CollectPanel.Children.Clear();
        CollectCountText.Text = $"收藏列表（{_collectList.Count}）";
        for (int i = 0; i < _collectList.Count; i++)
        {
            var item = _collectList[i];
            // 每条收藏：序号 + 标题 + 删除按钮
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Titles longer than 28 characters are cut to 28 plus an ellipsis.
            var titleText = new TextBlock
            {
                Text         = $"{i + 1}. {(item.Title.Length > 28 ? item.Title[..28] + "…" : item.Title)}",
                FontSize     = 11,
                Foreground   = new SolidColorBrush(Color.FromRgb(22, 101, 52)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleText, 0);

            var removeBtn = new Button
            {
                Content      = "✕",
                FontSize     = 10,
                Background   = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor       = Cursors.Hand,
                Foreground   = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                Padding      = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The for-loop variable is shared across iterations, so a per-iteration copy is
            // needed; each removal calls RefreshCollectPanel, which rebuilds every button with
            // fresh indices before another click can use a stale one.
            int idx = i; // 闭包捕获
            removeBtn.Click += (s, e) =>
            {
                _collectList.RemoveAt(idx);
                RefreshCollectPanel();
            };
            Grid.SetColumn(removeBtn, 1);

            row.Children.Add(titleText);
            row.Children.Add(removeBtn);
            CollectPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// 私有方法 ClearCollect_Click。
    /// </summary>
    private void ClearCollect_Click(object sender, RoutedEventArgs e)
    {
        // Empties only the collect list; the search results and the selection stay.
        _collectList.Clear();
        RefreshCollectPanel();
        StatusText.Text = "已清空收藏列表";
    }

    /// <summary>
    /// 私有方法 ExportCollect_Click。
    /// </summary>
    private void ExportCollect_Click(object sender, RoutedEventArgs e)
    {
        if (_collectList.Count == 0)
        {
            MessageBox.Show("收藏列表为空", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The heading label follows the same radio checks that GetFormattedCitation uses for the
        // entries.
        string format = GBTRadio.IsChecked == true ? "GBT" : APARadio.IsChecked == true ? "APA" : "MLA";
        var sb = new StringBuilder();
        sb.AppendLine($"参考文献（{format} 格式）");
        sb.AppendLine(new string('─', 50));
        for (int i = 0; i < _collectList.Count; i++)
        {
            // Entries are numbered from 1 and separated by a blank line, each formatted with the
            // current radio choice rather than the choice at the time it was collected.
            sb.AppendLine($"[{i + 1}] {GetFormattedCitation(_collectList[i])}");
            sb.AppendLine();
        }
        // The default file name carries today's date; both filters receive the same plain-text
        // content.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title    = "导出参考文献列表",
            Filter   = "文本文件(*.txt)|*.txt|Markdown(*.md)|*.md",
            FileName = $"参考文献_{DateTime.Now:yyyyMMdd}"
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                // Written as UTF-8; any write failure is shown in a message box and the collect
                // list is kept.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                StatusText.Text = $"已导出到：{dlg.FileName}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// 私有方法 SortCombo_SelectionChanged。
    /// </summary>
    private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // There is nothing to re-render before the first search or after a search with no results.
        if (_allResults.Count == 0) return;
        RenderResults(ApplySort(_allResults));
    }

    /// <summary>
    /// 私有方法 ApplySort。
    /// </summary>
    private List<CitationResult> ApplySort(List<CitationResult> source)
    {
        // The null-conditional treats a combo that does not exist yet as index 0. Index 1 sorts
        // Year as a string in descending order, so "2023" comes before "2019" and empty years come
        // last; index 2 sorts by source name; any other index sorts by citation count in
        // descending order. Ties keep the service's order because OrderBy is stable.
        return (SortCombo?.SelectedIndex ?? 0) switch
        {
            1 => source.OrderByDescending(r => r.Year).ToList(),
            2 => source.OrderBy(r => r.Source).ToList(),
            _ => source.OrderByDescending(r => r.CitedByCount).ToList()
        };
    }

    /// <summary>
    /// 私有方法 SetLoadingState。
    /// </summary>
    private void SetLoadingState(bool loading)
    {
        // The button, its text and icon, and the badge always switch together, so no mixed state
        // appears.
        SearchButton.IsEnabled      = !loading;
        SearchBtnText.Text          = loading ? "检索中…" : "开始检索";
        SearchBtnIcon.Text          = loading ? "⏳" : "🔍";
        LoadingBadge.Visibility     = loading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 私有方法 ClearResultsUI。
    /// </summary>
    private void ClearResultsUI()
    {
        // Clears the list object that _allResults points to at that moment, before DoSearchAsync
        // assigns the new results.
        ResultsPanel.Children.Clear();
        _allResults.Clear();
        _selectedResult   = null;
        _selectedCard     = null;
        ResultCountText.Text = "共 0 条结果";
        // This exact prompt begins with "点击", the prefix CopyCitation_Click checks for.
        CitationPreview.Text = "点击左侧文献条目，在此预览格式化引用";
    }

    /// <summary>
    /// 私有方法 HexToColor。
    /// </summary>
    private static Color HexToColor(string hex)
    {
        // Expects "#RRGGBB" or "RRGGBB"; for example, "#EEF2FF" is split into EE, F2 and FF and
        // parsed as base-16 bytes. Strings shorter than six hex digits throw.
        hex = hex.TrimStart('#');
        return Color.FromRgb(
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }
}
