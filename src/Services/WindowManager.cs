/*
 * Opens and tracks standalone WPF windows that each host one page built from PageFactories, and
 * brings a registered main window to the front. OpenToolWindow adds each new window to a shared
 * list, and the window removes itself from that list when it closes. CloseAllToolWindows and
 * GetToolWindows work on that list. ShowHomeWindow does nothing until RegisterMainWindow has been
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AcademicPaperAssistant.Services;

public static class WindowManager
{
    /// <summary>
    /// Tracks only windows opened by OpenToolWindow.
    /// </summary>
    private static readonly List<Window> _toolWindows = new();
    private static MainWindow? _mainWindow;

    public static void RegisterMainWindow(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// Keys match ignoring case, so "citationverify" finds the same factory as "CitationVerify";
    /// "Topic" and "TopicSelection" both build a TopicSelectionPage. Each call creates a new page,
    /// so windows never share a page instance.
    /// </summary>
    public static readonly Dictionary<string, Func<UserControl>> PageFactories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Home"] = () => new HomePage(),
        ["Help"] = () => new HelpPage(),
        ["TopicList"] = () => new TopicListPage(),
        ["TopicSelection"] = () => new TopicSelectionPage(),
        ["Topic"] = () => new TopicSelectionPage(),
        ["PaperReview"] = () => new PaperReviewPage(),
        ["AcademicPaperReview"] = () => new AcademicPaperReviewPage(),
        ["MarkdownExport"] = () => new MarkdownExportPage(),
        ["DiagramGeneration"] = () => new DiagramGenerationPage(),
        ["LocalChartGeneration"] = () => new LocalChartGenerationPage(),
        ["MathFormula"] = () => new MathFormulaPage(),
        ["TableConverter"] = () => new TableConverterPage(),
        ["CitationSearch"] = () => new CitationSearchPage(),
        ["CitationVerify"] = () => new CitationVerifyPage(),
        ["IntelligentCitation"] = () => new IntelligentCitationPage(),
        ["WordTranslation"] = () => new WordTranslationPage(),
        ["WordFormat"] = () => new WordFormatPage(),
        ["AiHumanizer"] = () => new AiHumanizerPage(),
        ["McpServer"] = () => new McpServerPage(),
        ["PythonService"] = () => new PythonServicePage(),
        ["ApiSettings"] = () => new ApiSettingsPage()
    };

    /// <summary>
    /// 打开工具窗口
    /// </summary>
    /// <param name="pageName">页面名称</param>
    /// <param name="title">窗口标题</param>
    public static void OpenToolWindow(string pageName, string title)
    {
        // An unknown page name returns without opening anything and without telling the caller.
        if (!PageFactories.TryGetValue(pageName, out var factory)) return;

        var page = factory();
        var window = new Window
        {
            Title = $"zentevel - {title}",
            Width = 1200,
            Height = 800,
            MinWidth = 800,
            MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = page
        };

        // The handler is attached before Show so the list entry is removed however the window
        // closes.
        window.Closed += (_, _) => _toolWindows.Remove(window);
        _toolWindows.Add(window);
        window.Show();
        // Activation is queued at background priority so it runs after showing the window has been
        // processed, bringing the new window to the front.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            window.Activate();
            window.Focus();
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// 打开首页窗口
    /// </summary>
    public static void ShowHomeWindow()
    {
        if (_mainWindow == null)
        {
            return;
        }

        _mainWindow.ShowHomePage();

        // A hidden or minimized main window is shown and restored first, so Activate has a visible
        // window to bring forward.
        if (_mainWindow.Visibility != Visibility.Visible || _mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
        _mainWindow.Focus();
    }

    /// <summary>
    /// 关闭所有工具窗口
    /// </summary>
    public static void CloseAllToolWindows()
    {
        // Iterates over a copy because each Close raises Closed, which removes the window from
        // _toolWindows during the loop. Exceptions from one window are swallowed so the rest still
        // close, and Clear then drops any window whose close failed.
        foreach (var window in _toolWindows.ToArray())
        {
            try { window.Close(); } catch { }
        }
        _toolWindows.Clear();
    }

    /// <summary>
    /// 回到首页
    /// </summary>
    /// <param name="page">当前页面</param>
    public static void GoBack(UserControl page)
    {
        // Closes whatever window hosts the page, which can include the main window; a page not in
        // any window gets null and nothing happens.
        var window = Window.GetWindow(page);
        window?.Close();
    }

    /// <summary>
    /// 获取当前打开的工具窗口
    /// </summary>
    /// <returns>工具窗口列表</returns>
    public static IReadOnlyList<Window> GetToolWindows() => _toolWindows.AsReadOnly();
}
