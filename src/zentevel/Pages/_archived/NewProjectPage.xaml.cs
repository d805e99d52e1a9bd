/*
 * A WPF user control whose click handlers each hand a fixed window key to
 * WindowManager.OpenToolWindow, so this page only routes clicks and keeps no state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// New Project Page - Select writing stage
    /// </summary>
    public partial class NewProjectPage : UserControl
    {
        public NewProjectPage()
        {
            // InitializeComponent loads the XAML markup and wires the handlers below to their
            // elements, so it must run before the controls are used.
            InitializeComponent();
        }

        private async void StartTopic_Click(object sender, MouseButtonEventArgs e)
        {
            // 打开选题工具窗口
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("Topic", "");
        }

        private async void StartProposal_Click(object sender, MouseButtonEventArgs e)
        {
            // 打开开题工具窗口
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("Proposal", "");
        }

        private async void StartPaper_Click(object sender, MouseButtonEventArgs e)
        {
            // 打开写作工具窗口
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("Outline", "");
        }

        private void ViewProjects_Click(object sender, RoutedEventArgs e)
        {
            // 打开项目列表窗口
            var window = Window.GetWindow(this);
            // Only this entry passes a non-empty title string; the three stage entries pass an
            // empty one.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("ProjectList", "我的项目");
        }
    }
}
