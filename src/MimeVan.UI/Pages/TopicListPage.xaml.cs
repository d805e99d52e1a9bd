/*
 * Shows the user's saved paper topics as a list, newest first, and lets them view, copy or delete
 * each one. Every row button carries its SavedTopicItem in its Tag, which the click handlers read
 * back before acting. The list comes from the shared TopicSelectionPage.SavedTopics collection:
 * LoadTopics sorts a snapshot of it for display, and a delete removes the entry from that
 * collection, rewrites the JSON file, deletes the related project, then reloads the list. The
 * detail view is a modal window built entirely in code, and its copy button repeats the same
 * clipboard retry logic as the row's copy button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class TopicListPage : UserControl
    {
        public TopicListPage()
        {
            InitializeComponent();
            // The list fills once on construction; after that only a delete reloads it.
            LoadTopics();
        }

        private void LoadTopics()
        {
            // Refreshes the shared collection before the sort so the page shows its current
            // contents.
            TopicSelectionPage.RefreshSavedTopics();
            // Clears the previous binding before the new list is attached.
            TopicsList.ItemsSource = null;
            // ToList takes a snapshot, so later changes to SavedTopics stay off screen until
            // LoadTopics runs again. Topics with later SavedTime values sort to the top.
            TopicsList.ItemsSource = TopicSelectionPage.SavedTopics.OrderByDescending(t => t.SavedTime).ToList();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // The home window is shown first, and only then is this page passed to GoBack.
            WindowManager.ShowHomeWindow();
            WindowManager.GoBack(this);
        }

        private void GoToTopicSelection_Click(object sender, RoutedEventArgs e)
        {
            var currentWindow = Window.GetWindow(this);
            // Opens the topic-selection tool by key, with an empty second argument.
            WindowManager.OpenToolWindow("TopicSelection", "");
        }

        private void ViewTopic_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Rows put their topic object in the button's Tag. If the sender is not a Button, or
            // the Tag is not a SavedTopicItem, the handler does nothing.
            var topic = button?.Tag as SavedTopicItem;
            if (topic == null) return;

            // Owner is set to the window that hosts this page, so CenterOwner places the dialog
            // over it.
            var detailWindow = new Window
            {
                Title = "选题详情",
                Width = 650,
                Height = 550,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.CanResize
            };

            // The padding sits on the ScrollViewer, so it scrolls together with the content when a
            // long description overflows the 550-pixel height.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(30)
            };

            var stackPanel = new StackPanel();

            stackPanel.Children.Add(new TextBlock
            {
                Text = topic.Title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            });

            stackPanel.Children.Add(new TextBlock
            {
                Text = "选题描述",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            stackPanel.Children.Add(new TextBlock
            {
                Text = topic.Description,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24,
                Margin = new Thickness(0, 0, 0, 25)
            });

            // Innovation and difficulty each use a horizontal row: a bold label followed by a
            // rounded, tinted badge that holds the value.
            var innovationPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 15)
            };
            innovationPanel.Children.Add(new TextBlock
            {
                Text = "创新点：",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                Margin = new Thickness(0, 0, 10, 0)
            });
            var innovationBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4)
            };
            innovationBorder.Child = new TextBlock
            {
                Text = topic.Innovation,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                FontWeight = FontWeights.Medium
            };
            innovationPanel.Children.Add(innovationBorder);
            stackPanel.Children.Add(innovationPanel);

            var difficultyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 15)
            };
            difficultyPanel.Children.Add(new TextBlock
            {
                Text = "难度级别：",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                Margin = new Thickness(0, 0, 10, 0)
            });
            var difficultyBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 247, 237)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4)
            };
            difficultyBorder.Child = new TextBlock
            {
                Text = topic.Difficulty,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(234, 88, 12)),
                FontWeight = FontWeights.Medium
            };
            difficultyPanel.Children.Add(difficultyBorder);
            stackPanel.Children.Add(difficultyPanel);

            // Shows the save time with a 24-hour clock, for example 2-digit month and day followed
            // by HH:mm:ss.
            stackPanel.Children.Add(new TextBlock
            {
                Text = $"保存时间：{topic.SavedTime:yyyy-MM-dd HH:mm:ss}",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                Margin = new Thickness(0, 10, 0, 25)
            });

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var copyButton = new Button
            {
                Content = "📋 复制",
                Width = 100,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(232, 245, 233)),
                Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The closure captures this topic, so the dialog always copies the item it was opened
            // for.
            copyButton.Click += (s, ev) =>
            {
                try
                {
                    // The copied text follows a fixed layout: title line, blank line, description
                    // heading and body, blank line, then the innovation and difficulty lines.
                    var textBuilder = new System.Text.StringBuilder();
                    textBuilder.AppendLine($"选题标题：{topic.Title}");
                    textBuilder.AppendLine();
                    textBuilder.AppendLine("选题描述：");
                    textBuilder.AppendLine(topic.Description);
                    textBuilder.AppendLine();
                    textBuilder.AppendLine($"创新点：{topic.Innovation}");
                    textBuilder.AppendLine($"难度级别：{topic.Difficulty}");
                    
                    bool success = false;
                    // Clipboard.SetText throws COMException when another process holds the
                    // clipboard open, so the copy is tried up to five times.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            Clipboard.SetText(textBuilder.ToString());
                            success = true;
                            break;
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            // The sleep runs only between attempts, so a total failure waits four
                            // times 100 ms (about 400 ms) on the UI thread before the error box
                            // appears.
                            if (i < 4)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                    }
                    if (success)
                    {
                        MessageBox.Show("选题内容已复制到剪贴板！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("复制失败，请稍后重试", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions other than COMException skip the retries and come straight here
                    // with their message.
                    MessageBox.Show("复制失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            buttonsPanel.Children.Add(copyButton);

            var closeButton = new Button
            {
                Content = "关闭",
                Width = 100,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 13
            };
            // Close ends the ShowDialog call below, and control returns to the list page.
            closeButton.Click += (s, ev) => detailWindow.Close();
            buttonsPanel.Children.Add(closeButton);

            stackPanel.Children.Add(buttonsPanel);

            scrollViewer.Content = stackPanel;
            detailWindow.Content = scrollViewer;
            // ShowDialog blocks this handler until the dialog closes and keeps the owner window
            // from taking input meanwhile.
            detailWindow.ShowDialog();
        }

        private void CopyTopic_Click(object sender, RoutedEventArgs e)
        {
            // Reads the topic from the row button the same way as ViewTopic_Click, and returns
            // quietly on a mismatch.
            var button = sender as Button;
            var topic = button?.Tag as SavedTopicItem;
            if (topic == null) return;

            try
            {
                var textBuilder = new System.Text.StringBuilder();
                textBuilder.AppendLine($"选题标题：{topic.Title}");
                textBuilder.AppendLine();
                textBuilder.AppendLine("选题描述：");
                textBuilder.AppendLine(topic.Description);
                textBuilder.AppendLine();
                textBuilder.AppendLine($"创新点：{topic.Innovation}");
                textBuilder.AppendLine($"难度级别：{topic.Difficulty}");

                bool success = false;
                // Same retry rule as the dialog's copy button: five tries, with a 100 ms pause
                // after each of the first four failures.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        Clipboard.SetText(textBuilder.ToString());
                        success = true;
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        if (i < 4)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                if (success)
                {
                    MessageBox.Show("选题内容已复制到剪贴板！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("复制失败，请稍后重试", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void lets the handler await project deletion. Any exception from that await is not
        /// caught here.
        /// </summary>
        private async void DeleteTopic_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var topic = button?.Tag as SavedTopicItem;
            if (topic == null) return;

            // The prompt warns that the linked project data will be deleted too, which happens in
            // the awaited call below.
            var result = MessageBox.Show(
                $"确定要删除选题《{topic.Title}》吗？这也会同时删除关联的项目数据。",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Matches by Id, so every entry that shares the topic's Id is removed, not only
                // the clicked instance.
                TopicSelectionPage.SavedTopics.RemoveAll(t => t.Id == topic.Id);
                // The JSON file is rewritten before the project deletion is awaited. If that
                // deletion throws, the file already reflects the removal, but LoadTopics is
                // skipped and the list on screen still shows the topic.
                SaveTopicsToFile();
                
                // The topic's Id doubles as the key of its project.
                await ProjectManager.DeleteProjectAsync(topic.Id);
                
                // Reloads only after the project deletion finishes, so the list reflects the
                // completed removal.
                LoadTopics();
            }
        }

        private void SaveTopicsToFile()
        {
            try
            {
                // Data lives in an AcademicPaperAssistant folder under the user's local
                // application-data directory. This method does not create that folder, so if it is
                // missing the write throws and the catch reports it.
                var dataDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AcademicPaperAssistant");
                var filePath = System.IO.Path.Combine(dataDir, "saved_topics.json");

                var options = new System.Text.Json.JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                // The whole collection is serialized, and WriteAllText replaces the previous file
                // contents.
                var json = System.Text.Json.JsonSerializer.Serialize(TopicSelectionPage.SavedTopics, options);
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A failed save only shows an error box. The in-memory removal already made by the
                // caller stays in place.
                MessageBox.Show("保存更改失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
