/*
 * Shows the saved paper projects as a list and handles the open, delete and rename actions for
 * each row. Each PaperProject from ProjectManager is wrapped in a ProjectViewModel, and the list
 * is bound by assigning ProjectsList.ItemsSource. Every row button carries its view model in Tag,
 * so the handlers work out which project was clicked from the sender. After a delete or a
 * successful rename, LoadProjects runs again so the list shows the stored data. Failures are
 * reported in message boxes and are not rethrown.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 项目列表页 - 首页
    /// </summary>
    public partial class ProjectListPage : UserControl
    {
        public ProjectListPage()
        {
            // InitializeComponent must run first because LoadProjects writes to ProjectsList,
            // which it creates. LoadProjects is async void, so the constructor returns before the
            // list is filled.
            InitializeComponent();
            LoadProjects();
        }

        /// <summary>
        /// 加载项目列表
        /// </summary>
        private async void LoadProjects()
        {
            try
            {
                // Each load builds a new list and replaces ItemsSource, so the whole view is
                // redrawn. Any exception from the fetch is caught below and shown to the user.
                var projects = await ProjectManager.GetAllProjectsAsync();
                var viewModels = projects.Select(p => new ProjectViewModel(p)).ToList();
                ProjectsList.ItemsSource = viewModels;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载项目列表失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 新建项目
        /// </summary>
        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.OpenToolWindow("NewProject", "新建项目");
        }

        /// <summary>
        /// 继续项目
        /// </summary>
        private async void ContinueProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                // A click from anything other than a Button whose Tag holds a ProjectViewModel
                // ends here with no message.
                var vm = button?.Tag as ProjectViewModel;
                if (vm == null) return;

                // The project is looked up again by Id. A null result, meaning nothing is stored
                // under that Id, shows a retry warning instead of opening the topic selection
                // window.
                var project = await ProjectManager.GetProjectByIdAsync(vm.Id);
                if (project != null)
                {
                    WindowManager.OpenToolWindow("TopicSelection", "AI智能选题");
                }
                else
                {
                    MessageBox.Show("项目加载失败，请重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"继续项目失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 删除项目
        /// </summary>
        private async void DeleteProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                var vm = button?.Tag as ProjectViewModel;
                if (vm == null) return;

                // Only an explicit Yes deletes the project. No, or closing the box, leaves
                // everything as it is.
                var result = MessageBox.Show($"确定要删除项目《{vm.Title}》吗？此操作不可撤销。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    await ProjectManager.DeleteProjectAsync(vm.Id);
                    // LoadProjects is not awaited, so the list refreshes in the background and
                    // handles its own errors.
                    LoadProjects();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除项目失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 重命名项目
        /// </summary>
        private async void RenameProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                var vm = button?.Tag as ProjectViewModel;
                if (vm == null) return;

                // 创建简单输入对话框
                var dialog = new Window
                {
                    Title = "重命名项目",
                    Width = 400,
                    Height = 180,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow
                };

                // The rename dialog is built entirely in code: a label, a text box, and an
                // OK/Cancel row stacked vertically.
                var stackPanel = new StackPanel
                {
                    Margin = new Thickness(20)
                };

                var label = new TextBlock
                {
                    Text = "请输入新的项目名称：",
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                stackPanel.Children.Add(label);

                // The text box starts with the current title, so pressing OK without editing saves
                // the same name again.
                var textBox = new TextBox
                {
                    Text = vm.Title,
                    FontSize = 14,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 20)
                };
                stackPanel.Children.Add(textBox);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right
                };

                var okButton = new Button
                {
                    Content = "确定",
                    Width = 80,
                    Height = 32,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                okButton.Click += async (s, args) =>
                {
                    // The input is trimmed first, so a name of only spaces counts as empty and is
                    // rejected. The dialog stays open so the user can correct it.
                    string newTitle = textBox.Text.Trim();
                    if (string.IsNullOrEmpty(newTitle))
                    {
                        MessageBox.Show("项目名称不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    try
                    {
                        // The full project is loaded by Id and only its Title and LastUpdateTime
                        // change, so its other stored fields are kept. If the Id no longer
                        // resolves, nothing happens and the dialog stays open.
                        var project = await ProjectManager.GetProjectByIdAsync(vm.Id);
                        if (project != null)
                        {
                            project.Title = newTitle;
                            project.LastUpdateTime = DateTime.Now;
                            await ProjectManager.SaveProjectAsync(project);
                            // The dialog is closed before the list reloads and the success message
                            // appears.
                            dialog.Close();
                            LoadProjects();
                            MessageBox.Show("重命名成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"重命名项目失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                var cancelButton = new Button
                {
                    Content = "取消",
                    Width = 80,
                    Height = 32
                };
                // Cancel closes the dialog without saving anything.
                cancelButton.Click += (s, args) => dialog.Close();

                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                stackPanel.Children.Add(buttonPanel);

                dialog.Content = stackPanel;
                // ShowDialog blocks until either button closes the window. Save errors are caught
                // inside the OK handler, not by the catch below.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"重命名项目失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// 项目视图模型
    /// </summary>
    public class ProjectViewModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Discipline { get; set; }
        public string Status { get; set; }
        public DateTime LastUpdateTime { get; set; }

        /// <summary>
        /// Maps a status code to its display label, for example "Writing" → "生成中". An unrecognised
        /// code is shown as it is, and a null status shows the "未知" placeholder.
        /// </summary>
        public string StatusText
        {
            get
            {
                return Status switch
                {
                    "New" => "新建项目",
                    "Created" => "选题完成",
                    "OutlineConfig" => "大纲配置",
                    "OutlineEditing" => "大纲编辑",
                    "OutlineConfirmed" => "大纲已定",
                    "OutlineDone" => "大纲已定",  // 兼容旧数据
                    "Writing" => "生成中",
                    "Completed" => "已完成",
                    _ => Status ?? "未知"
                };
            }
        }

        public string StatusColor
        {
            get
            {
                // Returns a hex color string for each status. Unknown and null statuses get the
                // same color as "New".
                return Status switch
                {
                    "New" => "#9CA3AF",
                    "Created" => "#3B82F6",
                    "OutlineConfig" => "#6366F1",
                    "OutlineEditing" => "#8B5CF6",
                    "OutlineConfirmed" => "#10B981",
                    "OutlineDone" => "#10B981",  // 兼容旧数据
                    "Writing" => "#F59E0B",
                    "Completed" => "#059669",
                    _ => "#9CA3AF"
                };
            }
        }

        /// <summary>
        /// The constructor copies the five display fields from the project. A null p throws on the
        /// first access.
        /// </summary>
        public ProjectViewModel(PaperProject p)
        {
            Id = p.Id;
            Title = p.Title;
            Discipline = p.Discipline;
            Status = p.Status;
            LastUpdateTime = p.LastUpdateTime;
        }
    }
}
