using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// 纯.NET Prompt 模板加载器
    /// 
    /// - YAML/JSON 模板加载（System.Text.Json / YamlDotNet）
    /// - Jinja2 风格变量替换（纯 C# 实现，无 Python 依赖）
    /// - 模板发现与列表管理
    /// 
    /// 支持 .yaml / .yml / .json 格式模板。
    /// </summary>
    public class PromptLoader
    {
        private readonly string _templatesDirectory;

        /// <summary>
        /// 模板目录路径
        /// </summary>
        public string TemplatesDirectory => _templatesDirectory;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="templatesDirectory">模板目录路径，为空则使用默认路径</param>
        public PromptLoader(string? templatesDirectory = null)
        {
            // Only null selects the default path. An empty string is used as given, which makes
            // template paths relative.
            _templatesDirectory = templatesDirectory ?? GetDefaultTemplatesPath();
        }

        /// <summary>
        /// 从文件加载模板
        /// </summary>
        public PromptTemplate LoadTemplate(string templateName)
        {
            var yamlPath = Path.Combine(_templatesDirectory, $"{templateName}.yaml");
            var ymlPath = Path.Combine(_templatesDirectory, $"{templateName}.yml");
            var jsonPath = Path.Combine(_templatesDirectory, $"{templateName}.json");

            string? filePath;
            bool isYaml = false;

            // If several formats exist for one name, the precedence is .yaml, then .yml, then
            // .json.
            if (File.Exists(yamlPath)) { filePath = yamlPath; isYaml = true; }
            else if (File.Exists(ymlPath)) { filePath = ymlPath; isYaml = true; }
            else if (File.Exists(jsonPath)) { filePath = jsonPath; }
            else throw new FileNotFoundException($"Prompt 模板文件不存在: {templateName} (支持 .yaml/.yml/.json)");

            try
            {
                if (isYaml)
                    return LoadYamlTemplate(filePath);
                else
                    return LoadJsonTemplate(filePath);
            }
            catch (Exception ex) when (ex is not FileNotFoundException)
            {
                // Read and parse errors are wrapped with the path. FileNotFoundException, for
                // example from a file removed after the existence check, passes through unchanged.
                throw new InvalidDataException($"模板文件解析失败: {filePath}, 错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从 YAML 文件加载模板
        /// </summary>
        private PromptTemplate LoadYamlTemplate(string filePath)
        {
            var yamlContent = File.ReadAllText(filePath);
            // YAML keys are read in camelCase, so they match the JSON names such as maxTokens and
            // responseFormat.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            var template = deserializer.Deserialize<PromptTemplate>(yamlContent);
            if (template == null)
                throw new InvalidDataException($"YAML模板文件格式错误: {filePath}");

            return template;
        }

        /// <summary>
        /// 从 JSON 文件加载模板
        /// </summary>
        private PromptTemplate LoadJsonTemplate(string filePath)
        {
            var jsonContent = File.ReadAllText(filePath);
            // Matching is case-sensitive against JsonPropertyName, so a key like "MaxTokens" is
            // ignored and the default stays. A literal null document gives null and is rejected
            // below.
            var template = JsonSerializer.Deserialize<PromptTemplate>(jsonContent);

            if (template == null)
                throw new InvalidDataException($"JSON模板文件格式错误: {filePath}");

            return template;
        }

        /// <summary>
        /// 渲染模板，将变量填入消息内容
        /// </summary>
        public AiRequest Render(PromptTemplate template,
                                Dictionary<string, string> variables,
                                string? overrideModel = null)
        {
            // Temperature, MaxTokens and ResponseFormat always come from the template. Only the
            // model can be overridden.
            var request = new AiRequest
            {
                Model = overrideModel ?? template.Model,
                Temperature = template.Temperature,
                MaxTokens = template.MaxTokens,
                ResponseFormat = template.ResponseFormat
            };

            // 准备变量
            var renderVars = new Dictionary<string, object>();
            foreach (var kv in variables)
            {
                // Null values become empty strings, so they render as nothing and count as false
                // in if blocks.
                renderVars[kv.Key] = kv.Value ?? "";
            }

            foreach (var msg in template.Messages)
            {
                // One dictionary is shared by all messages. A loop removes its item name
                // afterwards, so a caller variable with that name is missing from later messages.
                var rendered = Jinja2Renderer.Render(msg.Content, renderVars);
                request.Messages.Add(new AiMessage
                {
                    Role = msg.Role,
                    Content = rendered
                });
            }

            return request;
        }

        /// <summary>
        /// 加载并渲染模板（一步完成）
        /// </summary>
        public AiRequest LoadAndRender(string templateName,
                                       Dictionary<string, string> variables,
                                       string? overrideModel = null)
        {
            var template = LoadTemplate(templateName);
            // 【统一配置】未指定时使用 API 设置中选定的模型（与 PromptService、计费一致），忽略模板中的 model
            return Render(template, variables, overrideModel ?? ApiSettings.Load().GetSelectedModel());
        }

        /// <summary>
        /// 获取默认模板目录路径
        /// </summary>
        private string GetDefaultTemplatesPath()
        {
            // Probe order is the base directory, then the current directory, then three levels
            // above the base directory. If none exists, the base-directory path is returned anyway
            // and LoadTemplate throws FileNotFoundException.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var defaultDir = Path.Combine(baseDir, "Prompts", "templates");
            var templatesDir = defaultDir;

            if (Directory.Exists(templatesDir))
                return templatesDir;

            // 尝试从当前目录
            templatesDir = Path.Combine(Directory.GetCurrentDirectory(), "Prompts", "templates");
            if (Directory.Exists(templatesDir))
                return templatesDir;

            // 尝试从项目根目录
            var projectDir = Path.Combine(baseDir, "..", "..", "..", "Prompts", "templates");
            if (Directory.Exists(projectDir))
                return projectDir;

            return defaultDir;
        }

        /// <summary>
        /// 检查模板是否存在（支持 .yaml/.yml/.json）
        /// </summary>
        public bool TemplateExists(string templateName)
        {
            var yamlPath = Path.Combine(_templatesDirectory, $"{templateName}.yaml");
            var ymlPath = Path.Combine(_templatesDirectory, $"{templateName}.yml");
            var jsonPath = Path.Combine(_templatesDirectory, $"{templateName}.json");

            return File.Exists(yamlPath) || File.Exists(ymlPath) || File.Exists(jsonPath);
        }

        /// <summary>
        /// 获取所有可用模板名称（.yaml/.yml/.json）
        /// </summary>
        public List<string> GetAvailableTemplates()
        {
            // A missing directory yields an empty list instead of an exception.
            if (!Directory.Exists(_templatesDirectory))
                return new List<string>();

            // The set removes names that exist in several formats, and the comparison is
            // case-sensitive. The list order is not defined.
            var set = new HashSet<string>();
            foreach (var f in Directory.GetFiles(_templatesDirectory, "*.yaml"))
                set.Add(Path.GetFileNameWithoutExtension(f));
            foreach (var f in Directory.GetFiles(_templatesDirectory, "*.yml"))
                set.Add(Path.GetFileNameWithoutExtension(f));
            foreach (var f in Directory.GetFiles(_templatesDirectory, "*.json"))
                set.Add(Path.GetFileNameWithoutExtension(f));

            return new List<string>(set);
        }
    }
}
