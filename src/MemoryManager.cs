/*
 * Records and reads back a per-project history of work steps. All storage goes through
 * ProjectManager. Each write goes through AddMemoryAsync, which stamps the text with the local
 * time and a Chinese type label before storing it. The readers fetch stored strings through
 * ProjectManager.GetContextAsync and do one of three things: wrap them as a text block with a
 * header and trailing instructions, split them back into time, type and content with
 * ParseMemoryItem, or filter them by an enum name. The Save helpers only format bullet-point text
 * for one event type and forward it to AddMemoryAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AcademicPaperAssistant
{
    public static class MemoryManager
    {
        /// <summary>
        /// Stored with each entry as its enum name, while the text written into the entry carries
        /// the Chinese label from ToChinese.
        /// </summary>
        public enum MemoryType
        {
            ProjectCreated,
            TopicSelected,
            OutlineGenerated,
            ProposalGenerated,
            ChapterCompleted,
            ReferenceAdded,
            LiteratureImported,
            UserEdit,
            System
        }

        /// <summary>
        /// Any exception from formatting or storage is caught and discarded, so callers get a
        /// completed task whether or not the entry was saved.
        /// </summary>
        public static async Task AddMemoryAsync(string projectId, MemoryType type, string content)
        {
            try
            {
                string structuredContent = BuildStructuredMemory(type, content);
                await ProjectManager.AddMemoryAsync(projectId, type.ToString(), structuredContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Produces "[yyyy-MM-dd HH:mm:ss] [label] content" in local time with a 24-hour clock,
        /// which is exactly the shape ParseMemoryItem's regexes expect; changing the format here
        /// breaks parsing of new entries.
        /// </summary>
        private static string BuildStructuredMemory(MemoryType type, string content)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string typeName = type.ToChinese();
            return $"[{timestamp}] [{typeName}] {content}";
        }

        public static async Task<string> GetStructuredContextAsync(string projectId, int limit = 20)
        {
            var memories = await ProjectManager.GetContextAsync(projectId, limit);
            // A null or empty history yields an empty string rather than a header with no entries.
            if (memories == null || memories.Count == 0)
                return "";

            var sb = new StringBuilder();
            sb.AppendLine("=== 项目历史记录 ===");
            sb.AppendLine("以下是该项目的历史信息，请保持内容一致性和连贯性：");
            sb.AppendLine();

            foreach (var memory in memories)
            {
                // Entries are written as stored, so multi-line contents from the Save helpers keep
                // their embedded line breaks.
                sb.AppendLine(memory);
            }

            sb.AppendLine();
            sb.AppendLine("=== 生成要求 ===");
            sb.AppendLine("请根据以上项目历史，确保当前工作与之前内容保持一致。");
            sb.AppendLine("如果涉及引用，请使用项目中已记录的文献和资料。");

            return sb.ToString();
        }

        public static async Task<List<MemorySummary>> GetMemorySummaryAsync(string projectId, int limit = 10)
        {
            var memories = await ProjectManager.GetContextAsync(projectId, limit);
            var summaries = new List<MemorySummary>();

            // Entries that ParseMemoryItem cannot split are skipped, so the result may hold fewer
            // items than were fetched.
            foreach (var memory in memories)
            {
                var parsed = ParseMemoryItem(memory);
                if (parsed.HasValue)
                {
                    var (time, type, content) = parsed.Value;
                    summaries.Add(new MemorySummary
                    {
                        Type = type,
                        Content = content,
                        Time = time,
                        DisplayText = memory
                    });
                }
            }

            return summaries;
        }

        /// <summary>
        /// For "[T] [章节完成] 章节已完成：..." this returns (T, "章节完成", "章节已完成：..."). The time pattern is
        /// searched anywhere in the string, and the type is the first bracketed text after it; the
        /// lazy match stops at the first closing bracket. Null input makes Regex.Match throw, which
        /// the catch turns into null.
        /// </summary>
        private static (string time, string type, string content)? ParseMemoryItem(string item)
        {
            try
            {
                var timeMatch = System.Text.RegularExpressions.Regex.Match(item, @"\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\]");
                if (!timeMatch.Success) return null;

                var remaining = item.Substring(timeMatch.Index + timeMatch.Length).Trim();
                var typeMatch = System.Text.RegularExpressions.Regex.Match(remaining, @"\[(.*?)\]");

                if (!typeMatch.Success) return null;

                var type = typeMatch.Groups[1].Value;
                // Everything after the type bracket, trimmed, becomes the content, including any
                // further brackets and line breaks.
                var content = remaining.Substring(typeMatch.Index + typeMatch.Length).Trim();

                return (timeMatch.Groups[1].Value, type, content);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<List<string>> GetMemoryByTypeAsync(string projectId, MemoryType type, int limit = 5)
        {
            // Reads up to 100 entries and keeps the first `limit` whose text contains the enum
            // name in brackets, such as "[TopicSelected]".
            var allMemories = await ProjectManager.GetContextAsync(projectId, 100);
            return allMemories.Where(m => m.Contains($"[{type.ToString()}]")).Take(limit).ToList();
        }

        public static void ClearMemory(string projectId)
        {
        }

        public static async Task SaveTopicMemoryAsync(string projectId, string topicTitle, string description, string keywords, string difficulty)
        {
            string content = $"选题已确定：\n" +
                            $"• 题目：{topicTitle}\n" +
                            $"• 描述：{description}\n" +
                            $"• 关键词：{keywords}\n" +
                            $"• 难度：{difficulty}";
            await AddMemoryAsync(projectId, MemoryType.TopicSelected, content);
        }

        public static async Task SaveOutlineMemoryAsync(string projectId, string templateName, int chapterCount, int totalWords)
        {
            string content = $"大纲已生成：\n" +
                            $"• 模板：{templateName}\n" +
                            $"• 章节数：{chapterCount}\n" +
                            $"• 目标字数：{totalWords:N0}";
            await AddMemoryAsync(projectId, MemoryType.OutlineGenerated, content);
        }

        public static async Task SaveChapterMemoryAsync(string projectId, string chapterTitle, int wordCount, string summary)
        {
            string content = $"章节已完成：\n" +
                            $"• 标题：{chapterTitle}\n" +
                            $"• 字数：约{wordCount}字\n" +
                            $"• 摘要：{summary}";
            await AddMemoryAsync(projectId, MemoryType.ChapterCompleted, content);
        }

        public static async Task SaveLiteratureMemoryAsync(string projectId, string title, string category, string keywords)
        {
            string content = $"文献已导入：\n" +
                            $"• 标题：{title}\n" +
                            $"• 分类：{category}\n" +
                            $"• 关键词：{keywords}";
            await AddMemoryAsync(projectId, MemoryType.LiteratureImported, content);
        }

        public static async Task SaveReferenceMemoryAsync(string projectId, string chapterTitle, string referenceTitle)
        {
            string content = $"已添加引用：\n" +
                            $"• 章节：{chapterTitle}\n" +
                            $"• 文献：{referenceTitle}";
            await AddMemoryAsync(projectId, MemoryType.ReferenceAdded, content);
        }
    }

    /// <summary>
    /// Holds one parsed history entry. DisplayText keeps the full stored string, and the other
    /// three hold its parsed parts.
    /// </summary>
    public class MemorySummary
    {
        public string Type { get; set; }
        public string Content { get; set; }
        public string Time { get; set; }
        public string DisplayText { get; set; }
    }

    public static class MemoryTypeExtensions
    {
        /// <summary>
        /// Unlisted values, such as an integer cast to the enum, fall back to the enum's own name.
        /// </summary>
        public static string ToChinese(this MemoryManager.MemoryType type)
        {
            return type switch
            {
                MemoryManager.MemoryType.ProjectCreated => "项目创建",
                MemoryManager.MemoryType.TopicSelected => "选题确定",
                MemoryManager.MemoryType.OutlineGenerated => "大纲生成",
                MemoryManager.MemoryType.ProposalGenerated => "开题报告",
                MemoryManager.MemoryType.ChapterCompleted => "章节完成",
                MemoryManager.MemoryType.ReferenceAdded => "添加引用",
                MemoryManager.MemoryType.LiteratureImported => "文献导入",
                MemoryManager.MemoryType.UserEdit => "用户编辑",
                MemoryManager.MemoryType.System => "系统信息",
                _ => type.ToString()
            };
        }
    }
}
