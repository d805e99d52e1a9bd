/*
 * Code-behind for the home page, made of feature cards and buttons. Each handler passes a
 * snake_case feature key to the static FeatureNavigationService.NavigateTo, except the help card,
 * which asks the hosting MainWindow to show the help page. Construction wires the Loaded event and
 * then runs the login check at once. That check stores the user token in _userToken and, when one
 * exists, fetches the points balance on a background thread and marshals the result back through
 * the Dispatcher. Loading refreshes the UserInfo control. Many features have both a card handler
 * and a button handler passing the same key, so a key change must be made in both.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 首页 - Vercel 风格
    /// </summary>
    public partial class HomePage : UserControl
    {
        private PaperProject? _latestProject;
        /// <summary>
        /// Set by CheckLoginStatus; stays null if reading the token throws, and is null or empty
        /// when the user is not logged in.
        /// </summary>
        private string? _userToken;
        
        public HomePage()
        {
            InitializeComponent();
            // Loaded is subscribed here, so the UserInfo refresh waits until the control enters
            // the visual tree, whereas the login check on the next line runs during construction,
            // before the page has a parent window.
            Loaded += HomePage_Loaded;
            CheckLoginStatus();
        }
        
        /// <summary>
        /// 检查登录状态和积分余额
        /// </summary>
        private void CheckLoginStatus()
        {
            try
            {
                // The token is read and stored before any branch on it; an exception from this
                // call lands in the outer catch, which treats the user as logged out.
                var token = BackendApiClient.GetUserToken();
                _userToken = token;

                // A null token and an empty token both count as logged out.
                if (!string.IsNullOrEmpty(token))
                {
                    // 已登录
                    UpdateLoginStatusUI(true);
                    
                    // 异步获取积分余额（不阻塞 UI）
                    _ = Task.Run(async () =>
                    {
                        // This lambda runs on a thread-pool thread, so the constructor returns
                        // without waiting for the balance; the task is discarded, so errors must
                        // be caught inside it, as the catch below does.
                        try
                        {
                            // TotalPoints is the only field of the returned balance that is used.
                            var balance = await PointsService.GetBalanceAsync();
                            // UpdatePointsDisplay touches the control, so it is marshalled back to
                            // the UI thread with Dispatcher.Invoke, which blocks this worker until
                            // the UI thread has run it. If the balance request fails, the catch
                            // shows 0 points instead, so a failure and a zero balance look the
                            // same.
                            Dispatcher.Invoke(() => UpdatePointsDisplay(balance.TotalPoints));
                        }
                        catch (Exception ex)
                        {
                            // 获取积分失败不影响首页显示
                            Dispatcher.Invoke(() => UpdatePointsDisplay(0));
                        }
                    });
                }
                else
                {
                    // 未登录
                    UpdateLoginStatusUI(false);
                }
            }
            catch (Exception ex)
            {
                // 检查登录状态失败不影响首页显示
                UpdateLoginStatusUI(false);
            }
        }
        
        /// <summary>
        /// 更新登录状态 UI（已移除，由 MainWindow 右上角统一管理）
        /// </summary>
        private void UpdateLoginStatusUI(bool isLoggedIn)
        {
            // 登录功能已移到主窗口右上角，首页不再显示 UserStatusPanel
            var mainWindow = Window.GetWindow(this) as MainWindow;
        }
        
        /// <summary>
        /// 更新积分显示（已移除，由 MainWindow 右上角统一管理）
        /// </summary>
        private void UpdatePointsDisplay(int points)
        {
            // 积分功能已移到主窗口右上角
            var mainWindow = Window.GetWindow(this) as MainWindow;
        }
        
        /// <summary>
        /// Event handlers must return void, hence async void; UserInfo is the XAML-named element,
        /// checked for null before its display refresh is awaited.
        /// </summary>
        private async void HomePage_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载用户信息（无项目记录）
            if (UserInfo != null) await UserInfo.UpdateUserInfoDisplay();
        }

        // 功能卡片点击
        private void MarkdownCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Card handlers take MouseButtonEventArgs because they are wired to mouse-button
            // events, while GoTo handlers take RoutedEventArgs from Click; both kinds only forward
            // a key to FeatureNavigationService.
            FeatureNavigationService.NavigateTo("markdown_to_word");
        }
        
        private void ReviewCard_Click(object sender, MouseButtonEventArgs e)
        {
            // paper_review is also reached from ReviewDetail_Click and GoToPaperReview_Click; all
            // three must keep the same key.
            FeatureNavigationService.NavigateTo("paper_review");
        }
        
        // ==================== 首页新增功能卡片事件 ====================
        
        private void TopicDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("ai_topic_selection");
        }
        
        private void MyTopics_Click(object sender, MouseButtonEventArgs e)
        {
            // my_topics is also used by MyTopicsCard_Click further down.
            FeatureNavigationService.NavigateTo("my_topics");
        }
        
        private void DiagramCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("diagram_generation");
        }
        
        private void CitationSearchCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("citation_search");
        }
        
        private void HelpCard_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other handlers this one bypasses FeatureNavigationService: it finds the
            // window hosting this control, and the null-conditional call on the next line does
            // nothing when that window is missing or is not a MainWindow.
            var mainWindow = Window.GetWindow(this) as MainWindow;
            mainWindow?.ShowHelpPage();
        }
        
        private void GoToTopicSelection_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("ai_topic_selection");
        }
        
        private void GoToDiagramGeneration_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("diagram_generation");
        }
        
        private void GoToAiHumanizer_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("ai_humanizer");
        }
        
        private void AiHumanizerCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("ai_humanizer");
        }
        
        private void ReviewDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("paper_review");
        }
        
        private void GoToPaperReview_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("paper_review");
        }
        
        private void WordTranslationCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("word_translation");
        }
        
        private void GoToWordTranslation_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("word_translation");
        }
        
        private void WordFormatCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("word_format");
        }
        
        private void GoToWordFormat_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("word_format");
        }
        
        private void AcademicReviewCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("academic_review");
        }
        
        private void GoToAcademicReview_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("academic_review");
        }
        
        // MD转Word功能卡片事件
        private void MarkdownDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("markdown_to_word");
        }
        
        private void GoToMarkdownExport_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("markdown_to_word");
        }
        
        // 线上制图功能卡片事件
        private void DiagramDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("diagram_generation");
        }
        
        // 本地智能制图功能卡片事件
        private void LocalChartDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("local_chart_generation");
        }
        
        private void GoToLocalChartGeneration_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("local_chart_generation");
        }
        
        // 公式生成功能卡片事件
        private void MathFormulaCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("math_formula");
        }
        
        private void GoToMathFormula_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("math_formula");
        }
        
        // 表格识别转换功能卡片事件
        private void TableConverterCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The key is table_convert, not table_converter; FeatureNavigationService matches the
            // key, which is not derived from the handler name.
            FeatureNavigationService.NavigateTo("table_convert");
        }
        
        private void GoToTableConverter_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("table_convert");
        }
        
        // 智能查引用-文献检索 - 导航到CitationSearchPage
        private void GoToCitationSearch_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("citation_search");
        }
        
        // 一键核查引用 - 导航到CitationVerifyPage
        private void CitationVerifyCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("citation_verify");
        }
        
        private void GoToCitationVerify_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("citation_verify");
        }
        
        // 智能查引用-插入参考文献 - 导航到IntelligentCitationPage
        private void IntelligentCitationCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The feature group comes first in the key, as in citation_search and citation_verify,
            // which are separate features with their own keys.
            FeatureNavigationService.NavigateTo("citation_intelligent");
        }

        private void GoToIntelligentCitation_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("citation_intelligent");
        }

        // 我的选题 - 导航到MyTopicsPage
        private void MyTopicsCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("my_topics");
        }
        
        // MCP 服务卡片事件
        private void McpServerCard_Click(object sender, MouseButtonEventArgs e)
        {
            // mcp_server and python_service below go through the same NavigateTo call as the paper
            // tools, with no other handling here.
            FeatureNavigationService.NavigateTo("mcp_server");
        }

        private void GoToMcpServer_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("mcp_server");
        }

        // 指标服务卡片事件
        private void PythonServiceCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateTo("python_service");
        }

        private void GoToPythonService_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateTo("python_service");
        }
    }
}
