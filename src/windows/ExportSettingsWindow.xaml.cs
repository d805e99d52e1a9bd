/*
 * A dialog that binds a freshly loaded ExportSettings object and writes it to disk only on OK.
 * Reset restores defaults in that same object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// Markdown 导出设置：编辑 ExportSettings（正文、标题、段落、表格），确定时保存
    /// </summary>
    public partial class ExportSettingsWindow : Window
    {
        private readonly ExportSettings _settings = ExportSettings.Load();

        public ExportSettingsWindow()
        {
            InitializeComponent();
            DataContext = _settings;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _settings.ResetToDefaults();
            // Clearing and then reassigning DataContext forces every binding to re-read, since
            // assigning the same object again would not refresh them.
            DataContext = null;
            DataContext = _settings;
        }

        /// <summary>
        /// Closing with false discards the edits, which existed only in this window's in-memory
        /// copy.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // 按回车确定时，先提交当前输入框的内容
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            _settings.Save();
            DialogResult = true;
        }
    }
}
