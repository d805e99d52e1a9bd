/*
 * Plain argument holders: a tool name with a loose parameter map, and the markdown text, output
 * path and title for a Markdown-to-Word conversion.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.MCP
{
    public class ToolCallArgs
    {
        public string? tool { get; set; }
        public Dictionary<string, object>? parameters { get; set; }
    }

    public class MarkdownToWordArgs
    {
        public string? markdown { get; set; }
        public string? outputPath { get; set; }
        public string? title { get; set; }
    }
}
