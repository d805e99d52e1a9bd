/*
 * Edits an OutlinePromptConfig. LoadConfig copies its API settings and prompt texts into the
 * controls, and SaveConfig_Click copies them back with numeric fields clamped, calls Save and
 * closes with DialogResult true. Reset replaces the in-memory config with a new default instance
 * and refreshes the controls without touching the file, so defaults persist only after saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 大纲配置编辑窗口
    /// </summary>
    public partial class OutlineConfigWindow : Window
    {
        /// <summary>
        /// Working copy shared by load, save and reset; assigned by LoadConfig in the constructor
        /// before any handler can run.
        /// </summary>
        private OutlinePromptConfig config;
        
        public OutlineConfigWindow()
        {
            InitializeComponent();
            LoadConfig();
            
            // 绑定滑块值变化事件
            ConcurrentSlider.ValueChanged += (s, e) =>
            {
                // Slider values are doubles and the cast truncates, so 3.7 shows as 3, matching
                // what SaveConfig_Click stores.
                ConcurrentValueText.Text = ((int)ConcurrentSlider.Value).ToString();
            };
        }
        
        /// <summary>
        /// 加载配置到UI
        /// </summary>
        private void LoadConfig(bool fromFile = true)
        {
            // With fromFile false the current config field is reused as is, so it must already be
            // set; reset relies on this.
            if (fromFile)
                config = OutlinePromptConfig.Load();
            
            // API配置
            ApiUrlBox.Text = config.ApiConfig.ApiUrl;
            ApiKeyBox.Text = config.ApiConfig.ApiKey;
            ModelBox.Text = config.ApiConfig.Model;
            TemperatureBox.Text = config.ApiConfig.Temperature.ToString();
            MaxTokensBox.Text = config.ApiConfig.MaxTokens.ToString();
            TimeoutBox.Text = config.ApiConfig.TimeoutSeconds.ToString();
            EnableStreamingCheck.IsChecked = config.ApiConfig.EnableStreaming;
            ConcurrentSlider.Value = config.ApiConfig.ConcurrentRequests;
            // Set explicitly because LoadConfig first runs before the ValueChanged handler is
            // attached.
            ConcurrentValueText.Text = config.ApiConfig.ConcurrentRequests.ToString();
            
            // 提示词配置
            SystemPromptBox.Text = config.SystemPrompt;
            PromptTemplateBox.Text = config.OutlineOptimizationTemplate;
        }
        
        /// <summary>
        /// 保存配置按钮点击
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Any exception, including from Save, is shown and the window stays open with the
            // edits in place.
            try
            {
                // 保存API配置
                config.ApiConfig.ApiUrl = ApiUrlBox.Text.Trim();
                config.ApiConfig.ApiKey = ApiKeyBox.Text.Trim();
                config.ApiConfig.Model = ModelBox.Text.Trim();
                
                // Unparseable text keeps the previous value; parsed values are clamped to 0–2, so
                // 3.5 becomes 2 and -1 becomes 0.
                if (double.TryParse(TemperatureBox.Text, out double temp))
                    config.ApiConfig.Temperature = Math.Max(0, Math.Min(2, temp));
                
                // Clamped to 100–4000: 50 becomes 100, 9000 becomes 4000.
                if (int.TryParse(MaxTokensBox.Text, out int tokens))
                    config.ApiConfig.MaxTokens = Math.Max(100, Math.Min(4000, tokens));
                
                // Clamped to 10–300 seconds: 5 becomes 10, 600 becomes 300.
                if (int.TryParse(TimeoutBox.Text, out int timeout))
                    config.ApiConfig.TimeoutSeconds = Math.Max(10, Math.Min(300, timeout));
                
                // An indeterminate checkbox (null) counts as enabled.
                config.ApiConfig.EnableStreaming = EnableStreamingCheck.IsChecked ?? true;
                config.ApiConfig.ConcurrentRequests = (int)ConcurrentSlider.Value;
                
                // 保存提示词配置
                config.SystemPrompt = SystemPromptBox.Text.Trim();
                config.OutlineOptimizationTemplate = PromptTemplateBox.Text.Trim();
                
                // 保存到文件
                config.Save();
                
                MessageBox.Show("配置已保存！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 恢复默认配置
        /// </summary>
        private void ResetToDefault_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "确认恢复默认配置？\n\n当前配置将被覆盖，此操作不可撤销。",
                "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                // Only memory changes here; the stored file keeps its old settings until the user
                // saves.
                config = new OutlinePromptConfig();
                LoadConfig(false);
                MessageBox.Show("已恢复默认配置，请点击保存按钮应用更改。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
