/*
 * Lets the user choose one of four AI providers and whether the API key comes from the platform or
 * is their own, then test, save and apply that choice while the app runs. On Loaded, the stored
 * ApiSettings are read into the single _settings object that every handler edits. The radio
 * handlers write into it and call RefreshProviderUI or RefreshKeySourceUI, which restyle the
 * cards, show or hide field groups, reload the key box and recompute whether Test is enabled. Test
 * builds a provider from the current inputs and sends a tiny request. Save copies every input into
 * _settings, persists it, then rebuilds the global provider registry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant;

public partial class ApiSettingsPage : UserControl
{
    /// <summary>
    /// Stays null until LoadSettings runs, which is why the change handlers return early when it is
    /// null.
    /// </summary>
    private ApiSettings _settings = null!;

    public ApiSettingsPage()
    {
        InitializeComponent();
        // Settings are re-read whenever the page is loaded, so unsaved edits are discarded when
        // the page is shown again.
        Loaded += (s, e) => LoadSettings();
        // Typing a key re-evaluates Test, because in own-key mode an empty key disables it.
        ApiKeyBox.PasswordChanged += (s, e) => UpdateTestButton();
    }

    #region 初始化

    private void LoadSettings()
    {
        _settings = ApiSettings.Load();

        // 1. Provider 类型
        DsProviderRadio.IsChecked = _settings.DefaultProvider == "DeepSeek";
        OaProviderRadio.IsChecked = _settings.DefaultProvider == "OpenAI";
        AzProviderRadio.IsChecked = _settings.DefaultProvider == "AzureOpenAI";
        // If DefaultProvider matches none of the four strings, no provider radio is checked.
        // RefreshProviderUI then shows the 自定义接口 title with the custom fields hidden, and
        // GetCurrentKeyFromSettings returns CustomApiKey.
        CuProviderRadio.IsChecked = _settings.DefaultProvider == "CustomOpenAI";

        // 2. Key 来源
        PlatformKeyRadio.IsChecked = _settings.KeySource == "platform";
        // Any other KeySource value leaves both options unchecked, and RefreshKeySourceUI then
        // styles the page as platform mode.
        UserKeyRadio.IsChecked = _settings.KeySource == "user";

        // 3. API Key（合并显示）
        ApiKeyBox.Password = GetCurrentKeyFromSettings();

        // 4. 各 Provider 配置字段
        AzureEndpointBox.Text = _settings.AzureEndpoint;
        // Fields for every provider are filled, even hidden ones, so switching provider keeps the
        // values of the others.
        AzureDeploymentBox.Text = _settings.AzureDeployment;
        AzureVersionBox.Text = _settings.AzureApiVersion;
        CustomApiUrlBox.Text = _settings.CustomApiUrl;
        CustomModelBox.Text = _settings.CustomModelName;
        CustomApiKeyBox.Password = _settings.CustomApiKey;

        // 5. 刷新所有动态 UI
        RefreshProviderUI();
        // Runs after RefreshProviderUI because that call may force UserKeyRadio on for a
        // non-DeepSeek provider, and the key-source styling must reflect the final state.
        RefreshKeySourceUI();
    }

    #endregion

    #region Provider 卡片事件

    /// <summary>
    /// Clicking anywhere on a provider card checks that card's radio button.
    /// </summary>
    private void DsCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => DsProviderRadio.IsChecked = true;
    private void OaCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => OaProviderRadio.IsChecked = true;
    private void AzCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => AzProviderRadio.IsChecked = true;
    private void CuCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => CuProviderRadio.IsChecked = true;

    /// <summary>
    /// Updates DefaultProvider only in memory; nothing is written to disk until Save_Click.
    /// </summary>
    private void Provider_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;

        if (DsProviderRadio.IsChecked == true)
            _settings.DefaultProvider = "DeepSeek";
        else if (OaProviderRadio.IsChecked == true)
            _settings.DefaultProvider = "OpenAI";
        else if (AzProviderRadio.IsChecked == true)
            _settings.DefaultProvider = "AzureOpenAI";
        else if (CuProviderRadio.IsChecked == true)
            _settings.DefaultProvider = "CustomOpenAI";

        RefreshProviderUI();
    }

    /// <summary>
    /// 刷新 Provider 相关 UI 显示/隐藏
    /// </summary>
    private void RefreshProviderUI()
    {
        // Flags are read from the radios, not from _settings, so the UI follows whatever is
        // currently checked.
        var isDs = DsProviderRadio.IsChecked == true;
        var isOa = OaProviderRadio.IsChecked == true;
        var isAz = AzProviderRadio.IsChecked == true;
        var isCu = CuProviderRadio.IsChecked == true;

        // 高亮当前选中的 Provider 卡片
        HighlightCard(DsCard, isDs);
        HighlightCard(OaCard, isOa);
        HighlightCard(AzCard, isAz);
        HighlightCard(CuCard, isCu);

        // 更新 Provider 头部信息
        string providerName = isDs ? "DeepSeek" : isOa ? "OpenAI" : isAz ? "Azure OpenAI" : "自定义接口";
        SectionProviderName.Text = providerName;
        // Receives the display name, so "Azure OpenAI" and "自定义接口" hide the model section;
        // "DeepSeek" and "OpenAI" are the same in display and setting form.
        RefreshModelComboBox(providerName);
        SectionProviderHint.Text = isDs
            ? "支持平台 Key（登录获取）或自有 Key · 性价比高，中文场景首选"
            : isOa
            ? "仅支持自有 Key · 综合能力最强，GPT-4o 支持多模态"
            : isAz
            ? "仅支持自有 Key · 企业级安全合规，需先在 Azure 部署模型"
            : "仅支持自有 Key · 兼容 Groq / Together / Ollama / vLLM 等 OpenAI 接口";

        // 平台 Key 选项：仅 DeepSeek 可用
        PlatformKeyInfoText.Text = isDs
            ? "使用平台下发的 DeepSeek API Key，登录后自动获取。消耗平台积分。"
            : $"{providerName} 不支持平台 Key，请配置自有 Key。";
        // The platform option exists only for DeepSeek; the next step moves other providers off
        // it.
        PlatformOpt.Visibility = isDs ? Visibility.Visible : Visibility.Collapsed;

        // 如果非 DeepSeek 且平台 Key 被选中，强制切换到自有 Key
        if (!isDs && PlatformKeyRadio.IsChecked == true)
            UserKeyRadio.IsChecked = true;

        // Azure / Custom 特有字段
        AzureFields.Visibility = isAz ? Visibility.Visible : Visibility.Collapsed;
        // The custom provider takes its key from CustomApiKeyBox inside CustomFields, so the
        // shared key area stays hidden for it in either key mode.
        CustomFields.Visibility = isCu ? Visibility.Visible : Visibility.Collapsed;

        // 自有 Key 输入区：当选择自有Key 且 Provider 不是 Custom 时显示 API Key 输入框
        UserKeyFields.Visibility = isCu ? Visibility.Collapsed :
            UserKeyRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // API Key 输入框标签
        UserKeyFieldLabel.Text = isDs ? "DeepSeek API Key"
            : isOa ? "OpenAI API Key"
            : isAz ? "Azure OpenAI API Key"
            : "API Key（可选，部分服务无需 Key）";

        // 加载当前 Key
        ApiKeyBox.Password = GetCurrentKeyFromSettings();

        // The key box was just reloaded from _settings, so text typed but not saved for the
        // previous provider is dropped. The button state is then computed from the reloaded key.
        UpdateTestButton();
    }

    /// <summary>
    /// 高亮/取消高亮卡片
    /// </summary>
    private static void HighlightCard(Border card, bool selected)
    {
        // Selected cards get a 2px accent border and tinted background; unselected ones get 1px
        // grey on white. New brushes are created on each call.
        card.BorderBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(selected ? "#5B5FED" : "#E5E7EB"));
        card.BorderThickness = new Thickness(selected ? 2 : 1);
        card.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(selected ? "#F8FAFF" : "#FFFFFF"));
    }

    #endregion

    #region 模型选择

    /// <summary>
    /// 为当前 Provider 刷新模型下拉列表（仅 DeepSeek / OpenAI 显示模型选择）
    /// </summary>
    private void RefreshModelComboBox(string providerName)
    {
        // Only DeepSeek and OpenAI offer a model list; any other name hides the section and
        // returns.
        bool showModel = providerName == "DeepSeek" || providerName == "OpenAI";
        ModelSelectionSection.Visibility = showModel ? Visibility.Visible : Visibility.Collapsed;

        if (!showModel) return;

        // The default arms here and below are not reached, because every other name returned
        // above.
        string[] models = providerName switch
        {
            "DeepSeek" => ["deepseek-v4-flash", "deepseek-v4-pro"],
            "OpenAI" => ["gpt-5.5", "gpt-5.5-pro", "gpt-5.4", "gpt-5.4-mini", "gpt-5.4-nano",
                         "gpt-4.1", "gpt-4.1-mini", "gpt-4o", "gpt-4o-mini", "o4-mini", "o3-mini"],
            _ => Array.Empty<string>()
        };

        // 恢复已选模型
        string currentModel = providerName switch
        {
            "DeepSeek" => _settings.DeepSeekModel,
            "OpenAI" => _settings.OpenAiModel,
            _ => models[0]
        };

        // The handler is detached while the list is replaced. Otherwise the fallback selection of
        // index 0 would be written into _settings as if the user had chosen it.
        ModelComboBox.SelectionChanged -= ModelComboBox_SelectionChanged;
        ModelComboBox.ItemsSource = models;
        // Example: a stored OpenAiModel of "gpt-4o" gives idx 7. A stored value not in the list
        // gives -1, so the first entry is shown but the setting stays unchanged until the user
        // picks.
        int idx = Array.IndexOf(models, currentModel);
        ModelComboBox.SelectedIndex = idx >= 0 ? idx : 0;
        ModelHint.Text = providerName == "DeepSeek"
            ? "V4 Flash 适合日常任务 · V4 Pro 适合复杂分析"
            : "GPT-5.5 最新旗舰 · GPT-5.4-mini 高性价比 · o4-mini 推理增强";
        ModelComboBox.SelectionChanged += ModelComboBox_SelectionChanged;
    }

    /// <summary>
    /// 用户切换模型时即时保存
    /// </summary>
    private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is not a string while the list is empty or being replaced; those events are
        // ignored.
        if (_settings == null || ModelComboBox.SelectedItem is not string model) return;

        bool isDs = DsProviderRadio.IsChecked == true;
        bool isOa = OaProviderRadio.IsChecked == true;

        // Azure and custom keep their model in their own text fields, so only these two settings
        // are written here, in memory only.
        if (isDs) _settings.DeepSeekModel = model;
        else if (isOa) _settings.OpenAiModel = model;
    }

    #endregion

    #region Key 来源切换

    /// <summary>
    /// Clicking the option panel checks its radio button.
    /// </summary>
    private void PlatformOption_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => PlatformKeyRadio.IsChecked = true;
    private void UserOption_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => UserKeyRadio.IsChecked = true;

    /// <summary>
    /// Anything other than the own-key radio being checked is stored as "platform".
    /// </summary>
    private void KeySource_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        _settings.KeySource = UserKeyRadio.IsChecked == true ? "user" : "platform";
        RefreshKeySourceUI();
    }

    /// <summary>
    /// 刷新 Key 来源 UI
    /// </summary>
    private void RefreshKeySourceUI()
    {
        // The active option gets a tinted fill with no border; the inactive one is white with a
        // 1px grey border.
        var isUser = UserKeyRadio.IsChecked == true;

        // 高亮选项
        PlatformOpt.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(isUser ? "#FFFFFF" : "#E0E3FF"));
        PlatformOpt.BorderBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(isUser ? "#D1D5DB" : "#C7D2FE"));
        PlatformOpt.BorderThickness = new Thickness(isUser ? 1 : 0);

        UserOpt.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(isUser ? "#E0E3FF" : "#FFFFFF"));
        UserOpt.BorderBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(isUser ? "#C7D2FE" : "#D1D5DB"));
        UserOpt.BorderThickness = new Thickness(isUser ? 0 : 1);

        // 显示/隐藏对应区域
        PlatformKeyInfo.Visibility = isUser ? Visibility.Collapsed : Visibility.Visible;
        bool isCu = CuProviderRadio.IsChecked == true;
        // Same rule as in RefreshProviderUI, since either method can run last and both set
        // UserKeyFields.
        UserKeyFields.Visibility = !isUser || isCu ? Visibility.Collapsed : Visibility.Visible;

        // In platform mode the key box is left as it is.
        if (isUser)
            ApiKeyBox.Password = GetCurrentKeyFromSettings();

        UpdateTestButton();
    }

    /// <summary>
    /// Example: own-key mode with DeepSeek and an empty box disables Test; the custom provider
    /// enables it even with no key. In platform mode only DeepSeek can be tested, and only when
    /// AiProviderFactory.IsConfigured is true.
    /// </summary>
    private void UpdateTestButton()
    {
        // 根据当前状态判断是否可以测试
        if (UserKeyRadio.IsChecked == true)
        {
            // 自定义接口的 Key 可为空
            TestBtn.IsEnabled = CuProviderRadio.IsChecked == true || !string.IsNullOrWhiteSpace(ApiKeyBox.Password);
        }
        else if (DsProviderRadio.IsChecked == true)
        {
            TestBtn.IsEnabled = AiProviderFactory.IsConfigured;
        }
        else
        {
            TestBtn.IsEnabled = false;
        }
    }

    #endregion

    #region 测试连接

    /// <summary>
    /// async void event handler, so every failure is caught here and shown in the status bar
    /// instead of escaping.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        TestBtn.IsEnabled = false;
        TestBtn.Content = "⏳ 测试中...";
        ShowStatus("info", "正在测试连接...");

        try
        {
            IAiProvider? testProvider = null;

            // Own-key mode tests a newly built provider from the unsaved inputs, leaving the
            // registered providers untouched.
            if (UserKeyRadio.IsChecked == true)
            {
                bool isCu = CuProviderRadio.IsChecked == true;
                string testKey = isCu ? CustomApiKeyBox.Password : ApiKeyBox.Password;
                // An empty key is allowed only for the custom provider; early returns still pass
                // through finally, which restores the button.
                if (string.IsNullOrWhiteSpace(testKey) && !isCu)
                { ShowStatus("warn", "请先输入 API Key"); return; }

                // With no DeepSeek, OpenAI or Azure radio checked, the chain falls to the custom
                // provider.
                testProvider = DsProviderRadio.IsChecked == true
                    ? new DeepSeekProvider(testKey)
                    : OaProviderRadio.IsChecked == true
                    ? new OpenAiProvider(testKey)
                    : AzProviderRadio.IsChecked == true
                    ? new AzureOpenAiProvider(AzureEndpointBox.Text, testKey, AzureDeploymentBox.Text, AzureVersionBox.Text)
                    : new CustomOpenAiProvider(CustomApiUrlBox.Text, testKey, CustomModelBox.Text);
            }
            else
            {
                // Platform mode tests the registered default, which may be null and is checked
                // next.
                testProvider = AiProviderFactory.Default;
            }

            if (testProvider == null) { ShowStatus("warn", "无法创建测试连接"); return; }

            // Uses the provider's first SupportedModels entry rather than the model picked in the
            // combo box. MaxTokens 10 keeps the request small.
            var testReq = new AiRequest
            {
                Model = testProvider.SupportedModels[0],
                Messages = new List<AiMessage>
                {
                    new() { Role = "user", Content = "Reply with just 'OK'." }
                },
                MaxTokens = 10
            };

            var response = await testProvider.SendAsync(testReq);

            if (response.Success)
                ShowStatus("success", $"连接成功！消耗 {response.TotalTokens} tokens。可以正常使用。");
            else
                ShowStatus("error", "连接失败: " + response.ErrorMessage);
        }
        catch (Exception ex)
        {
            ShowStatus("error", "测试异常: " + ex.Message);
        }
        finally
        {
            // The button is re-enabled, then UpdateTestButton immediately recomputes it, so it
            // ends enabled only when the current inputs allow a test.
            TestBtn.IsEnabled = true;
            TestBtn.Content = "⚡ 测试连接";
            UpdateTestButton();
        }
    }

    #endregion

    #region 保存

    /// <summary>
    /// Writes every input into _settings, persists, then applies. The order matters: the saved file
    /// is kept even if applying to the runtime fails.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Provider 类型
            _settings.DefaultProvider =
                DsProviderRadio.IsChecked == true ? "DeepSeek" :
                OaProviderRadio.IsChecked == true ? "OpenAI" :
                AzProviderRadio.IsChecked == true ? "AzureOpenAI" :
                "CustomOpenAI";

            // Key 来源
            _settings.KeySource = UserKeyRadio.IsChecked == true ? "user" : "platform";

            // 各 Provider Key（从统一输入框写入对应字段）
            if (DsProviderRadio.IsChecked == true)
                _settings.DeepSeekApiKey = ApiKeyBox.Password;
            else if (OaProviderRadio.IsChecked == true)
                _settings.OpenAiApiKey = ApiKeyBox.Password;
            else if (AzProviderRadio.IsChecked == true)
                _settings.AzureApiKey = ApiKeyBox.Password;
            else
                _settings.CustomApiKey = ApiKeyBox.Password;

            // 其他字段
            _settings.AzureEndpoint = AzureEndpointBox.Text;
            _settings.AzureDeployment = AzureDeploymentBox.Text;
            _settings.AzureApiVersion = AzureVersionBox.Text;
            _settings.CustomApiUrl = CustomApiUrlBox.Text;
            _settings.CustomModelName = CustomModelBox.Text;
            // For the custom provider, the value written from ApiKeyBox above is replaced here, so
            // CustomApiKeyBox always determines CustomApiKey.
            _settings.CustomApiKey = CustomApiKeyBox.Password;

            // Persisted before ApplyProviderSettings, whose own failures are swallowed.
            _settings.Save();

            // 立即应用 Provider 设置到运行时
            await ApplyProviderSettings();

            ShowStatus("success", "设置已保存。Provider 配置已即时生效。");

            // Read after applying so the message shows what was just saved.
            string keySource = _settings.IsUserKey ? "自有 Key" : "平台 Key";
            string provider = _settings.DefaultProvider;

            MessageBox.Show(
                $"设置已保存！\n\n" +
                $"当前 Provider：{provider}\n" +
                $"Key 来源：{keySource}\n\n" +
                $"配置已即时生效，无需重启应用。",
                "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowStatus("error", "保存失败: " + ex.Message); }
    }

    /// <summary>
    /// 即时应用 Provider 配置到运行时 AI 提供者
    /// </summary>
    private async Task ApplyProviderSettings()
    {
        try
        {
            // 根据用户选择的 Key 来源即时切换全局 AI Provider
            if (_settings.IsUserKey)
            {
                // The registry is cleared before the key check. An empty key for DeepSeek, OpenAI
                // or Azure therefore leaves no provider registered at all.
                AiProviderFactory.Clear();
                // 自定义接口的 Key 在 CustomApiKeyBox 中，可为空（与启动时的注册一致）
                bool isCu = _settings.DefaultProvider == "CustomOpenAI";
                string key = isCu ? CustomApiKeyBox.Password : ApiKeyBox.Password;
                if (string.IsNullOrWhiteSpace(key) && !isCu) return;

                // Exactly one provider is registered, matching DefaultProvider, and it is marked
                // as the default. The inputs are read from the boxes, which were just copied into
                // _settings.
                if (_settings.DefaultProvider == "DeepSeek")
                    AiProviderFactory.Register(new DeepSeekProvider(key), isDefault: true);
                else if (_settings.DefaultProvider == "OpenAI")
                    AiProviderFactory.Register(new OpenAiProvider(key), isDefault: true);
                else if (_settings.DefaultProvider == "AzureOpenAI")
                    AiProviderFactory.Register(new AzureOpenAiProvider(
                        AzureEndpointBox.Text, key, AzureDeploymentBox.Text, AzureVersionBox.Text),
                        isDefault: true);
                else if (_settings.DefaultProvider == "CustomOpenAI")
                    AiProviderFactory.Register(new CustomOpenAiProvider(
                        CustomApiUrlBox.Text, key, CustomModelBox.Text),
                        isDefault: true);
            }
            else
            {
                // 平台 Key 模式：与启动时相同，改用平台下发的 Key
                AiProviderFactory.Clear();
                // Platform providers are registered asynchronously. The saved provider becomes the
                // default only if registration succeeded and that name is registered; otherwise
                // the default set by registration stays.
                if (await App.RegisterPlatformProviders() && AiProviderFactory.IsRegistered(_settings.DefaultProvider))
                    AiProviderFactory.SetDefault(_settings.DefaultProvider);
            }
        }
        catch (Exception)
        {
            // 配置应用失败不阻塞保存流程
        }
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 从设置中读取当前 Provider 对应的 API Key
    /// </summary>
    private string GetCurrentKeyFromSettings()
    {
        // Follows the checked radio, not _settings.DefaultProvider. With nothing checked, it falls
        // through to the custom key.
        if (DsProviderRadio.IsChecked == true)
            return _settings.DeepSeekApiKey;
        if (OaProviderRadio.IsChecked == true)
            return _settings.OpenAiApiKey;
        if (AzProviderRadio.IsChecked == true)
            return _settings.AzureApiKey;
        return _settings.CustomApiKey;
    }

    /// <summary>
    /// Any type other than success, error or warn gets the info icon and blue colours.
    /// </summary>
    private void ShowStatus(string type, string message)
    {
        StatusBar.Visibility = Visibility.Visible;
        // Each case gives an icon, a text colour and a background colour; the text colour is also
        // used for the icon.
        var (icon, fg, bg) = type switch
        {
            "success" => ("✓", "#065F46", "#ECFDF5"),
            "error" => ("✗", "#991B1B", "#FEF2F2"),
            "warn" => ("⚠", "#92400E", "#FFFBEB"),
            _ => ("ℹ", "#1E40AF", "#EFF6FF")
        };
        StatusIcon.Text = icon;
        StatusText.Text = message;
        StatusBar.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(bg));
        StatusText.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(fg));
        StatusIcon.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(fg));
    }

    /// <summary>
    /// Leaves through WindowManager without saving, so in-memory changes to _settings are dropped
    /// and reloaded from storage on the next visit.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        WindowManager.GoBack(this);
    }

    #endregion
}
