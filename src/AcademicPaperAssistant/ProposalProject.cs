/*
 * Holds a proposal project in memory: a string GUID as Id, local-time timestamps set at creation,
 * the current step, optional template and export info, content settings, and generated and edited
 * text. The static manager keeps the open project and the project list.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant;

/// <summary>
/// 开题报告项目（ProjectManager 存入 SQLite 表 ProposalProjects）
/// </summary>
public class ProposalProject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? TopicId { get; set; }
    public string? TopicTitle { get; set; }
    public DateTime CreatedTime { get; set; } = DateTime.Now;
    public DateTime LastModifiedTime { get; set; } = DateTime.Now;
    public int CurrentStep { get; set; }
    public TemplateInfo? Template { get; set; }
    public List<ContentConfigItem> ContentConfigs { get; set; } = new();
    public string? GeneratedContent { get; set; }
    public string? EditedContent { get; set; }
    public ExportInfo? Export { get; set; }
}

/// <summary>开题报告所用模板（以 JSON 保存）</summary>
public class TemplateInfo
{
}

/// <summary>开题报告内容配置项（以 JSON 保存）</summary>
public class ContentConfigItem
{
}

/// <summary>开题报告导出信息（以 JSON 保存）</summary>
public class ExportInfo
{
}

/// <summary>
/// 当前打开的开题报告项目及项目列表（内存中）
/// </summary>
public static class ProposalProjectManager
{
    public static ProposalProject? CurrentProject { get; set; }

    /// <summary>
    /// The property is getter-only, so the list object itself is fixed while callers add or remove
    /// its items.
    /// </summary>
    public static List<ProposalProject> Projects { get; } = new();
}
