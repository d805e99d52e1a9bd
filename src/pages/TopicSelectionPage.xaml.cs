/*
 * Turns the user's keywords, background text, discipline, difficulty and clicked innovation tags
 * into an AI prompt. It streams the model's reply on a worker thread, cuts the JSON array out of
 * the text and shows the topics in a bound list. Checked topics can be appended to a static list
 * that is written to a JSON file under LocalApplicationData. That list is loaded in the
 * constructor, and writing is refused if an unreadable file could not be backed up. Guests are
 * gated by a counter file that grows only after a generation yields topics. A small school
 * template data class closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 选题选择页面 - 根据用户输入的关键词、学科等条件使用AI生成选题
    /// </summary>
    public partial class TopicSelectionPage : UserControl
    {
        // 访客模式：最多可使用次数
        private const int GuestMaxTopicCount = 1;

        // 选中的创新方向列表
        private readonly List<string> _selectedInnovations = new();
        
        // AI生成的选题列表
        private readonly System.Collections.ObjectModel.ObservableCollection<TopicItem> _topics = new();
        // 选中的选题列表
        private readonly List<TopicItem> _selectedTopics = new();

        // 全局当前选题 - 用于与论文创作页面同步
        public static SavedTopicItem? CurrentTopic { get; set; }

        /// <summary>
        /// 初始化选题选择页面
        /// </summary>
        public TopicSelectionPage()
        {
            // InitializeComponent must run first because it creates TopicsList and every other
            // named control used below.
            InitializeComponent();
            
            // Binding the ObservableCollection once means later Add and Clear calls on _topics
            // refresh the list without reassigning ItemsSource; saved topics are loaded right
            // after this.
            TopicsList.ItemsSource = _topics;
            
            // 加载保存的选题
            LoadSavedTopics();
        }

        /// <summary>
        /// 返回首页按钮点击事件
        /// </summary>
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        /// <summary>
        /// 创新方向标签点击事件 - 切换选中状态(可多选)
        /// </summary>
        private void InnovationTag_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            
            // The Tag's string form is the key kept in _selectedInnovations, so a tag is never
            // added twice, and the list keeps click order, which is the order BuildAiRequest joins
            // them in.
            var tag = btn.Tag.ToString()!;
            if (_selectedInnovations.Contains(tag))
            {
                _selectedInnovations.Remove(tag);
                // These unselected colours are the same ones Reset_Click restores.
                btn.Background = HexBrush("#E3F2FD");
                btn.Foreground = HexBrush("#2962FF");
            }
            else
            {
                _selectedInnovations.Add(tag);
                btn.Background = HexBrush("#2962FF");
                btn.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// 生成选题按钮点击事件
        /// </summary>
        private async void GenerateTopics_Click(object sender, RoutedEventArgs e)
        {
            // API配置完整性预检 - 未配置时阻断用户操作
            if (!AiProviderFactory.IsConfigured)
            {
                // Returns before the guest check, so an unconfigured provider neither shows the
                // guest dialog nor touches the page.
                ShowError("系统配置错误，无法获取API配置。\n\n请联系管理员。");
                return;
            }

            // The guest dialog comes before input validation, so a guest may confirm and then
            // still be stopped by a missing keyword or discipline.
            if (!CheckGuestAccess()) return;
            if (!ValidateInputs()) return;

            // ShowLoading clears _topics, so each generation replaces the earlier results instead
            // of adding to them.
            ShowLoading();

            try
            {
                // Built here on the UI thread because it reads text boxes and combo boxes, which
                // the Task.Run worker below must not touch.
                var request = BuildAiRequest();
                (string response, int totalTokens) = await Task.Run(() => CallDeepSeekAPIStreaming(request));
                // After the await this runs on the UI thread again; a parse failure shows its own
                // message and returns an empty list, which leads to the else branch.
                var generatedTopics = ParseStreamingResponse(response);

                HideLoading();

                if (generatedTopics.Count > 0)
                {
                    foreach (var topic in generatedTopics)
                        _topics.Add(topic);

                    // ShowLoading collapsed the list, so it is shown again only when there is
                    // something in it.
                    TopicsList.Visibility = Visibility.Visible;
                    TopicsPanel.Visibility = Visibility.Visible;
                    TopicCountText.Text = $"共 {_topics.Count} 个选题";

                    // 增加访客模式使用计数
                    if (!LoginHelper.IsUserLoggedIn())
                    {
                        // The guest counter grows only after a run that produced topics, so a
                        // failed or empty run does not use up the single guest attempt.
                        IncrementTopicUsageCount();
                    }

                    // 显示生成结果
                    await Task.Delay(100); // 等待UI更新
                    // The short delay lets layout take in the new items before the panel is
                    // scrolled into view.
                    TopicsPanel.BringIntoView();

                    // AI生成成功，上报积分消耗
                    await ReportPointsUsage(totalTokens, generatedTopics.Count);
                }
                else
                {
                    MessageBox.Show("未能生成选题，请检查网络连接或重试", "提示", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // Hides the panel that ShowLoading made visible, so an empty result leaves no
                    // blank area.
                    TopicsPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Also reached when BuildAiRequest or the streaming call throws; ReportPointsUsage
                // catches its own errors, so it does not end up here.
                HideLoading();
                // Restores the list visibility that ShowLoading collapsed, while the enclosing
                // panel is hidden.
                TopicsList.Visibility = Visibility.Visible;
                TopicsPanel.Visibility = Visibility.Collapsed;

                MessageBox.Show(GetDetailedError(ex), "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Logged-in users always pass. With GuestMaxTopicCount = 1, a guest with count 0 gets a
        /// Yes/No prompt, and Yes lets the run go ahead. After one successful run the count is 1,
        /// and every later click is blocked with an offer to log in.
        /// </summary>
        private bool CheckGuestAccess()
        {
            if (LoginHelper.IsUserLoggedIn()) return true;

            var usageCount = GetTopicUsageCount();
            if (usageCount >= GuestMaxTopicCount)
            {
                var loginResult = MessageBox.Show(
                    $"访客模式最多可使用 {GuestMaxTopicCount} 次。\n\n" +
                    "您已用完所有次数，请注册登录以无限使用。\n\n" +
                    "是否前往登录？",
                    "使用限制", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (loginResult == MessageBoxResult.Yes)
                {
                    var loginWindow = new LoginWindow();
                    // ShowDialog blocks until the login window closes, but its result is ignored:
                    // the method still returns false, so the user must click Generate again.
                    loginWindow.ShowDialog();
                }

                return false;
            }

            var result = MessageBox.Show(
                $"访客模式只能使用 {GuestMaxTopicCount} 次AI选题功能。\n\n" +
                "注册登录后可无限使用。\n\n" +
                "是否继续？",
                "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);

            return result == MessageBoxResult.Yes;
        }

        private bool ValidateInputs()
        {
            // Only the keyword box and the discipline box are required; background and difficulty
            // may be left at their defaults.
            if (string.IsNullOrWhiteSpace(KeywordsTextBox.Text))
            {
                ShowWarn("请输入研究方向或关键词");
                return false;
            }
            // Index 0 counts as no discipline chosen; Reset_Click puts both combo boxes back to
            // it.
            if (DisciplineComboBox.SelectedIndex == 0)
            {
                ShowWarn("请选择学科领域");
                return false;
            }
            return true;
        }

        private void ShowLoading()
        {
            TopicsPanel.Visibility = Visibility.Visible;
            LoadingPanel.Visibility = Visibility.Visible;
            TopicsList.Visibility = Visibility.Collapsed;
            _topics.Clear();
        }

        private void HideLoading()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }

        private AiRequest BuildAiRequest()
        {
            // If the selected item is not a ComboBoxItem or has no content, the variable becomes
            // an empty string through the ?? below.
            var discipline = (DisciplineComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
            var difficulty = (DifficultyComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // Selected tags are joined with the Chinese enumeration comma, for example ["A", "B"]
            // gives "A、B", and with no tags selected the fixed text "不限" is sent.
            var innovation = _selectedInnovations.Count > 0
                ? string.Join("、", _selectedInnovations)
                : "不限";

            var promptLoader = new PromptLoader();
            var variables = new Dictionary<string, string>
            {
                ["keywords"] = KeywordsTextBox.Text,
                ["background"] = BackgroundTextBox.Text,
                ["discipline"] = discipline ?? "",
                ["difficulty"] = difficulty ?? "",
                ["innovations"] = innovation
            };
            // The dictionary keys are the variable names handed to LoadAndRender together with the
            // template name "topic_selection".
            return promptLoader.LoadAndRender("topic_selection", variables);
        }

        /// <summary>
        /// Each streamed chunk is appended to a local StringBuilder by the callback, and the whole
        /// reply is returned trimmed, together with the TotalTokens value of the finished response.
        /// The callback touches no controls, so running it on the Task.Run thread stays off the UI.
        /// </summary>
        private static async Task<(string response, int totalTokens)> CallDeepSeekAPIStreaming(AiRequest request)
        {
            var resultBuilder = new StringBuilder();
            var response = await AiProviderFactory.Default.SendStreamingAsync(request, chunk =>
            {
                resultBuilder.Append(chunk);
            });

            return (resultBuilder.ToString().Trim(), response.TotalTokens);
        }

        private static List<TopicItem> ParseStreamingResponse(string content)
        {
            try
            {
                // Keeps only the span from the first '[' to the last ']', so prose or code fences
                // around the array are dropped; for example "Here:\n[{...}]\nDone" becomes
                // "[{...}]".
                int jsonStart = content.IndexOf('[');
                int jsonEnd = content.LastIndexOf(']');

                if (jsonStart < 0 || jsonEnd < 0)
                {
                    return new List<TopicItem>();
                }

                // If the last ']' comes before the first '[', the computed length is negative,
                // Substring throws and the catch below reports it.
                string jsonString = content.Substring(jsonStart, jsonEnd - jsonStart + 1);

                // Case-insensitive matching lets lower-case keys such as "title" fill the
                // TopicItem properties.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // A bare JSON null deserializes to null and is turned into an empty list.
                return JsonSerializer.Deserialize<List<TopicItem>>(jsonString, options) ?? new List<TopicItem>();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解析API响应时出错：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return new List<TopicItem>();
            }
        }

        private static async Task ReportPointsUsage(int totalTokens, int topicCount)
        {
            // A zero or negative token count means there is nothing to report, so no settings are
            // loaded and no call is made.
            if (totalTokens <= 0) return;
            try
            {
                var model = AcademicPaperAssistant.Models.ApiSettings.Load().GetSelectedModel();
                var reportResult = await AcademicPaperAssistant.Services.PointsService.ReportUsageAsync(
                    totalTokens,
                    "ai_topic_generation",
                    $"生成{topicCount}个选题",
                    model);
                // The Success flag is read and discarded, so a rejected report changes nothing for
                // the user.
                _ = reportResult.Success;
            }
            catch (Exception)
            {
                // 上报失败不影响AI生成结果
            }
        }

        /// <summary>
        /// Checks the exception Message text only, not its type, in this order: API key or missing
        /// configuration, then network words, then parse words, then a generic text that shows the
        /// raw message.
        /// </summary>
        private static string GetDetailedError(Exception ex)
        {
            var message = ex.Message;

            // IsConfigured is checked again here, so any error raised while the provider is
            // unconfigured gets the API key explanation.
            if (message.Contains("API Key") || !AiProviderFactory.IsConfigured)
            {
                // Login state picks between the two explanations: log in, or ask the
                // administrator.
                var isLoggedIn = LoginHelper.IsUserLoggedIn();

                if (!isLoggedIn)
                {
                    return "生成选题时 API Key未配置\n\n" +
                           "原因：您未登录系统\n" +
                           "解决方案：请先登录账户，系统会自动获取API Key配置";
                }
                else
                {
                    return "生成选题时 API Key未配置\n\n" +
                           "原因：系统管理员未配置DeepSeek API Key\n" +
                           "解决方案：请联系系统管理员配置API Key后重试";
                }
            }
            else if (message.Contains("HttpRequestException") || message.Contains("timeout") || message.Contains("连接") || message.Contains("网络"))
            {
                // Reached when the message contains "HttpRequestException", "timeout", "连接" or
                // "网络"; the raw message is added after the cause line.
                return $"生成选题时网络错误\n\n" +
                       $"原因：无法连接到API服务\n" +
                       $"错误详情：{message}\n\n" +
                       $"请检查网络连接后重试";
            }
            else if (message.Contains("JsonException") || message.Contains("解析"))
            {
                // Reached when the message contains "JsonException" or "解析"; the raw message is
                // included the same way.
                return $"生成选题时响应格式错误\n\n" +
                       $"原因：API返回的数据无法解析\n" +
                       $"错误详情：{message}\n\n" +
                       $"请稍后重试";
            }
            else
            {
                return $"生成选题时出错\n\n" +
                       $"错误详情：{message}";
            }
        }

        /// <summary>
        /// 选题复选框状态变更事件 - 实时更新已选择选题面板
        /// </summary>
        private void TopicCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // The CheckBox Tag must hold the TopicItem itself; other senders or tags are ignored.
            if (sender is CheckBox cb && cb.Tag is TopicItem topic)
            {
                if (cb.IsChecked == true)
                {
                    // The Contains check keeps a topic from being listed twice when the checked
                    // event fires again.
                    if (!_selectedTopics.Contains(topic))
                        _selectedTopics.Add(topic);
                }
                else
                {
                    _selectedTopics.Remove(topic);
                }
                
                // The whole panel is rebuilt after every change, so it always mirrors
                // _selectedTopics in check order.
                UpdateSelectedTopicsPanel();
            }
        }

        /// <summary>
        /// 更新已选择选题面板 - 显示勾选的选题标题
        /// </summary>
        private void UpdateSelectedTopicsPanel()
        {
            // Children are cleared first; without this every change would stack duplicate cards.
            SelectedTopicsPanel.Children.Clear();

            if (_selectedTopics.Count == 0)
            {
                ResultPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ResultPanel.Visibility = Visibility.Visible;

            foreach (var topic in _selectedTopics)
            {
                // Each card shows only the title; description, innovation and difficulty are not
                // shown here.
                var topicBorder = new Border
                {
                    Background = HexBrush("#E8F5E9"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 12),
                    BorderBrush = HexBrush("#4CAF50"),
                    BorderThickness = new Thickness(1)
                };

                var content = new StackPanel();
                
                content.Children.Add(new TextBlock
                {
                    Text = topic.Title,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = HexBrush("#2E7D32")
                });
                
                topicBorder.Child = content;
                SelectedTopicsPanel.Children.Add(topicBorder);
            }
        }

        /// <summary>
        /// 保存选题按钮点击事件 - 保存勾选的选题到持久化存储
        /// </summary>
        private async void SaveTopics_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs at least one checked topic; nothing is written otherwise.
            if (_selectedTopics.Count == 0)
            {
                ShowWarn("请至少选择一个选题");
                return;
            }

            // 增量保存：只添加新选题，保留旧选题
            int newCount = 0;
            // Stays null when every checked topic was already saved, which skips the CurrentTopic
            // and memory steps below.
            SavedTopicItem? firstNewTopic = null;
            foreach (var topic in _selectedTopics)
            {
                // 根据选题标题判断是否已存在
                bool exists = SavedTopics.Any(t => t.Title == topic.Title);
                // Duplicates are judged by exact Title equality, so a topic whose title is already
                // saved is skipped even if its description differs.
                if (!exists)
                {
                    // Each new entry gets a fresh Guid string as Id and the local time as
                    // SavedTime.
                    var newTopic = new SavedTopicItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = topic.Title,
                        Description = topic.Description,
                        Innovation = topic.Innovation,
                        Difficulty = topic.Difficulty,
                        SavedTime = DateTime.Now
                    };
                    // The entry goes into the static in-memory list before the file write, so it
                    // stays in memory even if SaveTopicsToFile refuses or fails.
                    SavedTopics.Add(newTopic);
                    firstNewTopic = newTopic;
                    newCount++;
                }
            }

            // 设置全局当前选题为最后一个新保存的选题（用于与论文创作页面同步）
            if (firstNewTopic != null)
            {
                CurrentTopic = firstNewTopic;
            }

            // All checked topics were duplicates, so the file is left as it is.
            if (newCount == 0)
            {
                ShowWarn("选中的选题均已保存");
                return;
            }

            // 持久化到文件
            SaveTopicsToFile();

            // 保存选题记忆
            if (firstNewTopic != null)
            {
                // Memory is stored for one topic only, and it uses the keyword box as it reads
                // now, which may differ from the text used to generate.
                await MemoryManager.SaveTopicMemoryAsync(
                    firstNewTopic.Id,
                    firstNewTopic.Title,
                    firstNewTopic.Description,
                    KeywordsTextBox.Text,
                    firstNewTopic.Difficulty);
            }

            // The total counts every saved topic, old and new.
            MessageBox.Show($"成功保存 {newCount} 个新选题！\n" +
                           $"总计已保存 {SavedTopics.Count} 个选题。", 
                           "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 重置按钮点击事件
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Inputs go back to empty text and the index-0 combo entries that ValidateInputs
            // rejects.
            KeywordsTextBox.Text = "";
            BackgroundTextBox.Text = "";
            DisciplineComboBox.SelectedIndex = 0;
            DifficultyComboBox.SelectedIndex = 0;
            _selectedInnovations.Clear();
            _topics.Clear();
            // The selected-topic cards are not removed here; collapsing ResultPanel hides them
            // until the next checkbox change rebuilds the panel.
            _selectedTopics.Clear();
            
            TopicsPanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Collapsed;
            
            // 重置创新方向按钮样式
            foreach (Button btn in InnovationPanel.Children)
            {
                // The foreach casts each child to Button, so any other kind of child in
                // InnovationPanel would throw InvalidCastException.
                btn.Background = HexBrush("#E3F2FD");
                btn.Foreground = HexBrush("#2962FF");
            }
        }

        /// <summary>
        /// 持久化文件路径
        /// </summary>
        private static readonly string SavedTopicsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "saved_topics.json");

        /// <summary>
        /// 已保存的选题列表(静态属性) - 在论文创作页面使用
        /// </summary>
        public static List<SavedTopicItem> SavedTopics { get; private set; } = new();

        // 选题文件读取失败且未能备份时为 true，此时不写入文件以免覆盖原有数据
        private static bool _savedTopicsLoadFailed;

        /// <summary>
        /// 从文件加载已保存的选题
        /// </summary>
        private static void LoadSavedTopics()
        {
            // Cleared on every load, so a later successful refresh allows writing again.
            _savedTopicsLoadFailed = false;
            try
            {
                // A missing file, or a file holding JSON null, leaves SavedTopics as it was: empty
                // at startup, or the earlier contents on a refresh.
                if (File.Exists(SavedTopicsFilePath))
                {
                    var json = File.ReadAllText(SavedTopicsFilePath, Encoding.UTF8);
                    // Default options are case-sensitive; this matches the property names that
                    // SaveTopicsToFile writes with default naming.
                    var loaded = JsonSerializer.Deserialize<List<SavedTopicItem>>(json);
                    if (loaded != null)
                    {
                        // Replaces the list instance, so code still holding the old reference
                        // keeps seeing the old list.
                        SavedTopics = loaded;
                    }
                }
            }
            catch (Exception)
            {
                // 文件无法读取：先备份原文件，备份失败才禁止写入
                try { File.Copy(SavedTopicsFilePath, SavedTopicsFilePath + ".bak", overwrite: true); }
                catch { _savedTopicsLoadFailed = true; }
            }
        }
        /// <summary>
        /// 重新加载已保存的选题(其他页面修改选题后调用)
        /// </summary>
        public static void RefreshSavedTopics()
        {
            // Unwritten in-memory additions are replaced by whatever the file holds.
            LoadSavedTopics();
        }

        /// <summary>
        /// 保存选题到持久化文件
        /// </summary>
        private static void SaveTopicsToFile()
        {
            // Set only when loading failed and the .bak copy also failed; writing now would
            // overwrite the unreadable original.
            if (_savedTopicsLoadFailed)
            {
                MessageBox.Show("已保存的选题文件无法读取，为避免覆盖原有数据，本次未写入文件。", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                var dir = Path.GetDirectoryName(SavedTopicsFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    // CreateDirectory does nothing if the folder exists, so it is safe to call on
                    // every save.
                    Directory.CreateDirectory(dir);
                }
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                var json = JsonSerializer.Serialize(SavedTopics, options);
                // The whole list is rewritten on each save, not appended.
                File.WriteAllText(SavedTopicsFilePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存选题到文件失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 访客模式使用计数文件路径
        /// </summary>
        private static readonly string TopicUsageCountFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "topic_generation_count.txt");

        /// <summary>
        /// 获取访客模式选题使用次数
        /// </summary>
        private int GetTopicUsageCount()
        {
            // A missing file, a read error or text that is not an integer all count as 0 uses; for
            // example a file containing "abc" gives 0.
            try
            {
                if (File.Exists(TopicUsageCountFile))
                {
                    var content = File.ReadAllText(TopicUsageCountFile);
                    return int.TryParse(content, out int count) ? count : 0;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// 增加访客模式选题使用计数
        /// </summary>
        private void IncrementTopicUsageCount()
        {
            try
            {
                var dir = Path.GetDirectoryName(TopicUsageCountFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // This is a read, add one and write back; if the write fails the error is
                // swallowed and the count stays the same.
                var newCount = GetTopicUsageCount() + 1;
                File.WriteAllText(TopicUsageCountFile, newCount.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 创建十六进制颜色的画刷辅助方法
        /// </summary>
        private static SolidColorBrush HexBrush(string hex) =>
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Same caption and warning icon for every validation message.
        /// </summary>
        private static void ShowWarn(string msg) =>
            MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Same caption and error icon as the other error dialogs in this page.
        /// </summary>
        private static void ShowError(string msg) =>
            MessageBox.Show(msg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// 学校模板信息
    /// </summary>
    public class SchoolTemplateInfo
    {
        public int Id { get; set; }
        public string DisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
        public string? FilePath { get; set; }
        /// <summary>
        /// True when FilePath is neither null nor empty; for example FilePath "" gives false and
        /// "a.docx" gives true.
        /// </summary>
        public bool IsLocal => !string.IsNullOrEmpty(FilePath);
    }
}
