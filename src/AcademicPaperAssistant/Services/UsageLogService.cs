/*
 * Sends usage records for export actions straight to the backend's logs/usage endpoint, the same
 * endpoint LoggerService uploads to, but without a local file, queue or retry. Each Record method
 * fixes the action name and formats the details, then goes through RecordUsageAsync.
 */
using AcademicPaperAssistant.Helpers;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 使用日志服务 —— 将导出操作记录上报到服务器
    /// </summary>
    public static class UsageLogService
    {
        public static async Task RecordUsageAsync(string action, string details = "")
        {
            // Nothing is sent or stored when no user is logged in, and nothing here catches errors
            // from the post.
            if (!BackendApiClient.IsLoggedIn()) return;
            var data = new { action, details };
            await BackendApiClient.PostFireAndForgetAsync("logs/usage", data);
        }

        public static async Task RecordMarkdownExportAsync(string fileName, int wordCount)
        {
            await RecordUsageAsync("markdown_export", $"导出文件: {fileName}, 字数: {wordCount}");
        }

        public static async Task RecordWordFormatExportAsync(string fileName)
        {
            await RecordUsageAsync("word_format_export", $"导出文件: {fileName}");
        }

        public static async Task RecordTableExportAsync(string details)
        {
            await RecordUsageAsync("table_export", details);
        }

        public static async Task RecordFormulaExportAsync(string details)
        {
            await RecordUsageAsync("formula_export", details);
        }

        public static async Task RecordTranslationExportAsync(string fileName, int paragraphCount)
        {
            await RecordUsageAsync("translation_export", $"文件: {fileName}, 段落数: {paragraphCount}");
        }
    }
}
