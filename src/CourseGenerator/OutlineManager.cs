/*
 * Defines the outline tree, four built-in paper templates and a static service that turns a chosen
 * template into an editable outline project kept as JSON under the local application data folder.
 * On first use the static constructor creates both storage folders, rebuilds the templates in code
 * and writes each one to its own file, then reads the project list. CreateProject deep-copies a
 * template's node tree into a new project, makes it current and saves. Edits to CurrentProject
 * reach disk only through UpdateCurrentProject, which also recomputes the word total, or through
 * another SaveProjects call. All state lives in static lists shared by every caller, and disk
 * failures are written to the console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AcademicPaperAssistant
{
    // 大纲节点类型
    public class OutlineNode
    {
        /// <summary>
        /// A fresh GUID is made on construction, but a deserialized node takes the stored Id, so
        /// copies made by DeepCopyOutline keep the Id of their template node.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();  // 唯一标识
        public string Number { get; set; } = "";                    // 编号（如：1.1、2.3.1）
        public string Title { get; set; } = "";                     // 标题
        public string Description { get; set; } = "";               // 描述
        public OutlineNodeType Type { get; set; }                   // 类型
        public int WordTarget { get; set; } = 0;                   // 目标字数
        public int WordCount { get; set; } = 0;                     // 实际字数
        public string Status { get; set; } = "draft";               // 状态（draft/completed/optimized）
        public string GeneratedContent { get; set; } = "";           // AI生成内容
        public string CustomPrompt { get; set; } = "";               // 自定义优化Prompt
        public string OutlinePrompt { get; set; } = "";              // 大纲优化Prompt
        public List<OutlineNode> Children { get; set; } = new();     // 子节点

        // 计算节点总字数
        public int GetTotalWordTarget()
        {
            // Only leaves count their own WordTarget; a node with children sums its children
            // recursively and ignores its own target. In the degree template 第3章 has 2500 and its
            // sections give 600+700+800+400 = 2500, so both agree; if the sections summed
            // differently, the section sum would win.
            int total = Children.Count > 0 ? 0 : WordTarget;
            foreach (var child in Children)
            {
                total += child.GetTotalWordTarget();
            }
            return total;
        }

        // 获取节点展示标题
        public string GetDisplayTitle()
        {
            // Unnumbered nodes such as the abstract and keyword entries show the bare title;
            // Number "1.1" with Title "研究背景与意义" gives "1.1 研究背景与意义".
            return string.IsNullOrEmpty(Number) ? Title : $"{Number} {Title}";
        }
    }

    // 大纲模板
    public class OutlineTemplate
    {
        /// <summary>
        /// Serves as the lookup key in CreateProject and as the file name in SaveTemplate, so
        /// "degree" is written to degree.json.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";          // 模板名称
        public string Icon { get; set; } = "";          // 图标
        public string Description { get; set; } = "";    // 描述
        public List<OutlineNode> Structure { get; set; } = new();  // 章节结构
    }

    // 大纲项目（与撰写项目关联）
    public class OutlineProject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string TopicId { get; set; } = "";
        public string TopicTitle { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public string TemplateName { get; set; } = "";
        public DateTime CreatedTime { get; set; } = DateTime.Now;
        public DateTime LastModifiedTime { get; set; } = DateTime.Now;
        public string Status { get; set; } = "draft";  // draft/completed/published
        /// <summary>
        /// The project's own copy of the template tree, so editing it leaves Templates unchanged.
        /// </summary>
        public List<OutlineNode> Outline { get; set; } = new();
        /// <summary>
        /// Cached sum of GetTotalWordTarget over the top-level nodes; it is set only by
        /// CreateProject and UpdateCurrentProject.
        /// </summary>
        public int TotalWordTarget { get; set; } = 0;
    }

    // 大纲管理服务
    public static class OutlineTemplateManager
    {
        // 模板存储路径
        private static readonly string TemplatesDirectory = 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AcademicPaperAssistant", "OutlineTemplates");

        // 项目存储路径
        private static readonly string ProjectsDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AcademicPaperAssistant", "OutlineProjects");

        // 内置模板
        public static List<OutlineTemplate> Templates { get; private set; } = new();

        // 大纲项目列表
        public static List<OutlineProject> Projects { get; private set; } = new();

        // 当前选中的大纲项目
        public static OutlineProject? CurrentProject { get; set; }

        /// <summary>
        /// Runs once, before the first use of any member. The folders are created first so that the
        /// template and project writes have somewhere to go. Templates are built before projects
        /// are loaded.
        /// </summary>
        static OutlineTemplateManager()
        {
            Directory.CreateDirectory(TemplatesDirectory);
            Directory.CreateDirectory(ProjectsDirectory);
            InitializeDefaultTemplates();
            LoadProjects();
        }

        // 初始化默认模板
        private static void InitializeDefaultTemplates()
        {
            // Templates is replaced wholesale from code on every run; this class never reads the
            // template files back, so editing them on disk does not change Templates.
            Templates = new List<OutlineTemplate>
            {
                CreateDegreeTemplate(),
                CreateJournalTemplate(),
                CreateReviewTemplate(),
                CreateExperimentTemplate()
            };

            // 保存模板到文件
            foreach (var template in Templates)
            {
                // Overwrites any existing file with the same Id; a failed write is logged inside
                // SaveTemplate and the loop goes on.
                SaveTemplate(template);
            }
        }

        // 创建学位论文模板
        private static OutlineTemplate CreateDegreeTemplate()
        {
            // Through GetTotalWordTarget the targets add up to 10000: 500+50+400+50 for the front
            // matter plus chapter totals 1500, 2000, 2500, 2000 and 1000, where chapters 1 to 3
            // count through their sections.
            return new OutlineTemplate
            {
                Id = "degree",
                Name = "学位论文",
                Icon = "🎓",
                Description = "标准学位论文大纲结构",
                Structure = new List<OutlineNode>
                {
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "中文摘要", Description = "概述研究目的、方法、主要结果和结论，200-500字", WordTarget = 500 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "关键词", Description = "3-5个核心关键词，用分号分隔", WordTarget = 50 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Abstract", Description = "英文摘要，与中文摘要对应，200-300词", WordTarget = 400 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Keywords", Description = "3-5个英文关键词，与中文关键词对应", WordTarget = 50 },
                    new() { Type = OutlineNodeType.Chapter, Number = "第1章", Title = "绪论", Description = "介绍研究背景、意义、国内外研究现状和论文结构", WordTarget = 1500,
                        Children = new List<OutlineNode>
                        {
                            new() { Type = OutlineNodeType.Section, Number = "1.1", Title = "研究背景与意义", WordTarget = 500 },
                            new() { Type = OutlineNodeType.Section, Number = "1.2", Title = "国内外研究现状", WordTarget = 700 },
                            new() { Type = OutlineNodeType.Section, Number = "1.3", Title = "研究内容与方法", WordTarget = 300 },
                        }
                    },
                    new() { Type = OutlineNodeType.Chapter, Number = "第2章", Title = "相关理论与技术基础", Description = "介绍研究涉及的核心理论和技术基础", WordTarget = 2000,
                        Children = new List<OutlineNode>
                        {
                            new() { Type = OutlineNodeType.Section, Number = "2.1", Title = "基础理论", WordTarget = 800 },
                            new() { Type = OutlineNodeType.Section, Number = "2.2", Title = "关键技术", WordTarget = 700 },
                            new() { Type = OutlineNodeType.Section, Number = "2.3", Title = "相关研究综述", WordTarget = 500 },
                        }
                    },
                    new() { Type = OutlineNodeType.Chapter, Number = "第3章", Title = "研究方法与实验设计", Description = "详细说明研究方法和实验设计方案", WordTarget = 2500,
                        Children = new List<OutlineNode>
                        {
                            new() { Type = OutlineNodeType.Section, Number = "3.1", Title = "研究框架设计", WordTarget = 600 },
                            new() { Type = OutlineNodeType.Section, Number = "3.2", Title = "数据采集与处理", WordTarget = 700 },
                            new() { Type = OutlineNodeType.Section, Number = "3.3", Title = "模型构建与优化", WordTarget = 800 },
                            new() { Type = OutlineNodeType.Section, Number = "3.4", Title = "实验设置与评估指标", WordTarget = 400 },
                        }
                    },
                    new() { Type = OutlineNodeType.Chapter, Number = "第4章", Title = "结果分析", Description = "展示实验结果并进行详细分析", WordTarget = 2000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "第5章", Title = "结论与展望", Description = "总结研究成果，指出不足与未来方向", WordTarget = 1000 }
                }
            };
        }

        // 创建期刊论文模板
        private static OutlineTemplate CreateJournalTemplate()
        {
            // A flat structure with no child nodes, so every entry's WordTarget counts directly;
            // the total is 9160.
            return new OutlineTemplate
            {
                Id = "journal",
                Name = "期刊论文",
                Icon = "📰",
                Description = "期刊论文标准结构",
                Structure = new List<OutlineNode>
                {
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "中文摘要", Description = "概述研究目的、方法、结果和结论，150-300字", WordTarget = 300 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "关键词", Description = "3-5个核心关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Abstract", Description = "英文摘要，150-250词", WordTarget = 300 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Keywords", Description = "3-5个英文关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "1", Title = "引言", Description = "研究背景和意义", WordTarget = 1500 },
                    new() { Type = OutlineNodeType.Chapter, Number = "2", Title = "研究方法", Description = "研究设计和方法论", WordTarget = 2000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "3", Title = "结果分析", Description = "实验结果和数据分析", WordTarget = 2500 },
                    new() { Type = OutlineNodeType.Chapter, Number = "4", Title = "讨论", Description = "结果讨论和解释", WordTarget = 1500 },
                    new() { Type = OutlineNodeType.Chapter, Number = "5", Title = "结论", Description = "研究结论和展望", WordTarget = 1000 }
                }
            };
        }

        // 创建综述论文模板
        private static OutlineTemplate CreateReviewTemplate()
        {
            // Also flat; the targets total 9310.
            return new OutlineTemplate
            {
                Id = "review",
                Name = "综述论文",
                Icon = "📚",
                Description = "文献综述论文结构",
                Structure = new List<OutlineNode>
                {
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "中文摘要", Description = "概述综述目的、方法、主要发现和结论", WordTarget = 400 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "关键词", Description = "3-5个核心关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Abstract", Description = "英文摘要", WordTarget = 350 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Keywords", Description = "3-5个英文关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "1", Title = "引言", Description = "综述背景和范围", WordTarget = 1000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "2", Title = "文献综述", Description = "国内外研究现状", WordTarget = 3000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "3", Title = "理论框架", Description = "理论基础和分析框架", WordTarget = 2000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "4", Title = "研究趋势", Description = "研究热点和趋势分析", WordTarget = 1500 },
                    new() { Type = OutlineNodeType.Chapter, Number = "5", Title = "未来展望", Description = "研究不足和发展方向", WordTarget = 1000 }
                }
            };
        }

        // 创建实验论文模板
        private static OutlineTemplate CreateExperimentTemplate()
        {
            // Flat, with six numbered chapters; the targets total 10510.
            return new OutlineTemplate
            {
                Id = "experiment",
                Name = "实验论文",
                Icon = "🔬",
                Description = "实验研究论文结构",
                Structure = new List<OutlineNode>
                {
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "中文摘要", Description = "概述实验目的、方法、结果和结论", WordTarget = 350 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "关键词", Description = "3-5个核心关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Abstract", Description = "英文摘要", WordTarget = 300 },
                    new() { Type = OutlineNodeType.Chapter, Number = "", Title = "Keywords", Description = "3-5个英文关键词", WordTarget = 30 },
                    new() { Type = OutlineNodeType.Chapter, Number = "1", Title = "引言", Description = "研究问题和意义", WordTarget = 1200 },
                    new() { Type = OutlineNodeType.Chapter, Number = "2", Title = "实验设计", Description = "实验方案和技术路线", WordTarget = 1800 },
                    new() { Type = OutlineNodeType.Chapter, Number = "3", Title = "实验方法", Description = "具体实验步骤和方法", WordTarget = 2200 },
                    new() { Type = OutlineNodeType.Chapter, Number = "4", Title = "实验结果", Description = "实验数据和结果展示", WordTarget = 2000 },
                    new() { Type = OutlineNodeType.Chapter, Number = "5", Title = "分析与讨论", Description = "结果分析和科学讨论", WordTarget = 1800 },
                    new() { Type = OutlineNodeType.Chapter, Number = "6", Title = "结论", Description = "研究结论与未来工作", WordTarget = 800 }
                }
            };
        }

        // 保存模板
        public static void SaveTemplate(OutlineTemplate template)
        {
            try
            {
                var filePath = Path.Combine(TemplatesDirectory, $"{template.Id}.json");
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                var json = JsonSerializer.Serialize(template, options);
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The failure is reported only on the console, and the caller gets no signal.
                Console.WriteLine($"保存模板失败：{ex.Message}");
            }
        }

        // 加载项目
        public static void LoadProjects()
        {
            try
            {
                var filePath = Path.Combine(ProjectsDirectory, "projects.json");
                // A missing file leaves Projects as it was, which is an empty list on first start.
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    // A JSON literal null yields an empty list, so Projects is not left null after
                    // a successful read.
                    Projects = JsonSerializer.Deserialize<List<OutlineProject>>(json) ?? new List<OutlineProject>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载项目失败：{ex.Message}");
                try
                {
                    var failedPath = Path.Combine(ProjectsDirectory, "projects.json");
                    if (File.Exists(failedPath))
                    {
                        // Copying the unreadable file to projects.json.bak, replacing any older
                        // backup, keeps its contents. This matters because Projects is reset to
                        // empty below, and the next SaveProjects would overwrite projects.json
                        // with that empty list.
                        File.Copy(failedPath, failedPath + ".bak", true);
                    }
                }
                catch (Exception backupEx)
                {
                    Console.WriteLine($"备份项目文件失败：{backupEx.Message}");
                }
                // CurrentProject is neither restored from disk nor cleared here.
                Projects = new List<OutlineProject>();
            }
        }

        // 保存项目
        public static void SaveProjects()
        {
            try
            {
                var filePath = Path.Combine(ProjectsDirectory, "projects.json");
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                // The whole list goes into one file on every save; there is no file per project.
                var json = JsonSerializer.Serialize(Projects, options);
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Swallowed like a template write failure, so callers cannot tell whether the data
                // reached disk.
                Console.WriteLine($"保存项目失败：{ex.Message}");
            }
        }

        // 创建新项目
        public static OutlineProject? CreateProject(string topicId, string topicTitle, string templateId)
        {
            // Ids match by exact, case-sensitive string equality; an unknown template id returns
            // null and creates nothing.
            var template = Templates.FirstOrDefault(t => t.Id == templateId);
            if (template == null) return null;

            var project = new OutlineProject
            {
                TopicId = topicId,
                TopicTitle = topicTitle,
                TemplateId = templateId,
                TemplateName = template.Name,
                Outline = DeepCopyOutline(template.Structure)
            };

            // 计算总字数
            project.TotalWordTarget = project.Outline.Sum(n => n.GetTotalWordTarget());

            // Adding, selecting and saving happen together; if the save fails, the project exists
            // only in memory.
            Projects.Add(project);
            CurrentProject = project;
            SaveProjects();

            return project;
        }

        // 深拷贝大纲结构
        private static List<OutlineNode> DeepCopyOutline(List<OutlineNode> source)
        {
            // The JSON round trip builds new node objects all the way down, so a project's outline
            // shares no objects with the template. Only serializable public properties are copied,
            // and the node Ids are among them.
            var json = JsonSerializer.Serialize(source);
            return JsonSerializer.Deserialize<List<OutlineNode>>(json) ?? new List<OutlineNode>();
        }

        // 更新当前项目
        public static void UpdateCurrentProject()
        {
            // With no current project there is nothing to stamp or save.
            if (CurrentProject == null) return;

            CurrentProject.LastModifiedTime = DateTime.Now;
            // Recomputed from the leaves as GetTotalWordTarget does, so the total reflects nodes
            // added or removed since creation.
            CurrentProject.TotalWordTarget = CurrentProject.Outline.Sum(n => n.GetTotalWordTarget());
            
            // 更新项目列表中的项目
            var index = Projects.FindIndex(p => p.Id == CurrentProject.Id);
            // If CurrentProject is not in the list, it is not added back, and the save below
            // writes the list without it.
            if (index >= 0)
            {
                // Usually this is the same object that is already in the list; the assignment
                // matters when CurrentProject is a different instance with a matching Id.
                Projects[index] = CurrentProject;
            }
            
            SaveProjects();
        }

        // 删除项目
        public static void DeleteProject(string projectId)
        {
            // Removes every entry with that Id; an unknown Id removes nothing, but the list is
            // still saved.
            Projects.RemoveAll(p => p.Id == projectId);
            // Clearing the selection stops later calls from working on a project that is no longer
            // in the list.
            if (CurrentProject?.Id == projectId)
            {
                CurrentProject = null;
            }
            SaveProjects();
        }
    }
}
