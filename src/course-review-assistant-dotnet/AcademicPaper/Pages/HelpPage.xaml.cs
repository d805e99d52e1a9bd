/*
 * Code-behind for the help page, whose buttons open the app's tools. Every handler except the back
 * button calls the static WindowManager.OpenToolWindow with a fixed PascalCase tool key and an
 * empty second argument, and the back button hands this control to WindowManager.GoBack. The page
 * keeps no state of its own, so the handlers are independent and can run in any order. Adding a
 * tool here means a new handler wired to a button in the XAML, passing the key WindowManager knows
 * that tool by.
 */
using System.Windows.Controls;
using System.Windows;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 帮助页面
    /// </summary>
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            // Builds the controls declared in the XAML and attaches the Click handlers below to
            // them by name, so a handler renamed here must also be renamed in the XAML.
            InitializeComponent();
        }
        
        /// <summary>
        /// Returns from help by passing this control to WindowManager.GoBack, which decides where
        /// to go; the page does nothing else on this click.
        /// </summary>
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // 获取主窗口并返回首页
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.GoBack(this);
        }
        
        private void GoToTopicSelection_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到AI智能选题页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // The key string alone picks the tool, so it must match a name WindowManager
            // recognises; every handler in this page passes the same empty second argument.
            WindowManager.OpenToolWindow("TopicSelection", "");
        }
        
        private void GoToMarkdownExport_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到MD转Word工具
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("MarkdownExport", "");
        }
        
        private void GoToDiagramGeneration_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到线上制图页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("DiagramGeneration", "");
        }
        
        private void GoToLocalChartGeneration_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到本地智能制图页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("LocalChartGeneration", "");
        }
        
        private void GoToCitationSearch_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到智能查引用页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("CitationSearch", "");
        }
        
        private void GoToAiHumanizer_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到AI润色降重页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("AiHumanizer", "");
        }
        
        private void GoToPaperReview_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到上传评审论文页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("PaperReview", "");
        }
        
        private void GoToCitationVerify_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到一键核查引用页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("CitationVerify", "");
        }
        
        private void GoToAcademicReview_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到AI大综述页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // The key is AcademicPaperReview rather than the AcademicReview of the handler name;
            // WindowManager matches the key, not the handler name.
            WindowManager.OpenToolWindow("AcademicPaperReview", "");
        }
        
        private void GoToWordTranslation_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到Word翻译页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("WordTranslation", "");
        }
        
        private void GoToWordFormat_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到Word排版页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("WordFormat", "");
        }

        private void GoToMathFormula_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到公式生成页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("MathFormula", "");
        }

        private void GoToTableConverter_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到表格识别转换页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("TableConverter", "");
        }

        private void GoToFormulaOptimize_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager导航到公式优化页面
            var mainWindow = Window.GetWindow(this) as MainWindow;
            WindowManager.OpenToolWindow("MathFormula", "");
        }
    }
}
