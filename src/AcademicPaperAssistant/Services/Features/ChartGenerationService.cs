/*
 * Turns a plain-language chart request into an image by asking an AI provider for either draw.io
 * mxCell XML or FigRecipe Python code, pulling that payload out of the reply, and passing it to
 * the injected PythonChartService to render or run. The overloads without provider arguments look
 * up the default provider and its saved model in ApiSettings, then delegate to the explicit
 * overloads. The conversational entry point first picks a chart type: a data file forces
 * "scientific", otherwise a short AI classification with a keyword fallback decides. It then runs
 * the scientific path with the whole chat history, or returns a redirect result for diagrams
 * instead of rendering one. An unsuccessful AI response throws InvalidOperationException in the
 * generation paths, while classification falls back to "diagram"; ChartResult, ChatTurn and
 * ConversationRequest carry the outputs and the conversation input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.ChartService;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 图表生成服务 - 通过 draw.io XML 生成流程图，FigRecipe 生成数据图。
    /// </summary>
    public class ChartGenerationService
    {
        /// <summary>
        /// One renderer serves both outputs: draw.io XML goes to RenderDrawIoXmlAsync and generated
        /// Python goes to ExecutePythonCodeAsync.
        /// </summary>
        private readonly PythonChartService _pythonService;

        public ChartGenerationService(PythonChartService pythonService)
        {
            _pythonService = pythonService;
        }

        /// <summary>
        /// 生成概念图/流程图（通过 AI 生成 draw.io XML）。
        /// 使用默认 AI Provider。
        /// </summary>
        public async Task<ChartResult> GenerateDiagramAsync(string description, CancellationToken ct = default)
        {
            // Uses the default provider and the model the user last selected for it in saved
            // settings, so callers need neither; the overload below does the real work.
            var provider = AiProviderFactory.Default;
            var settings = ApiSettings.Load();
            var modelName = settings.GetSelectedModel(provider.Name);

            return await GenerateDiagramAsync(description, provider.Name, modelName, ct);
        }

        /// <summary>
        /// 使用指定 AI Provider 和模型生成概念图/流程图（通过 AI 生成 draw.io XML）。
        /// </summary>
        public async Task<ChartResult> GenerateDiagramAsync(
            string description,
            string providerName,
            string modelName,
            CancellationToken ct = default)
        {
            // An unknown provider name yields null and becomes an exception before any prompt is
            // built or any request is sent.
            var provider = AiProviderFactory.Get(providerName);
            if (provider == null)
                throw new InvalidOperationException($"未找到AI Provider: {providerName}");

            var systemPrompt = LoadDiagramSystemPrompt();
            var userPrompt = BuildDiagramUserPrompt(description);

            // A fresh two-message request, so nothing from earlier calls carries over. The
            // 8000-token cap leaves room for many verbose mxCell elements, and 0.7 allows some
            // variety in layout.
            var request = new AiRequest
            {
                Model = modelName,
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = systemPrompt },
                    new() { Role = "user", Content = userPrompt }
                },
                Temperature = 0.7,
                MaxTokens = 8000
            };

            // Only a failed AI call throws here. Rendering problems are reported through the
            // result's Success flag instead.
            var response = await provider.SendAsync(request, ct);
            if (!response.Success)
                throw new InvalidOperationException($"AI生成失败: {response.ErrorMessage}");

            // 提取 draw.io XML
            var xml = ExtractDrawIoXml(response.Content);

            // 渲染为图片
            var renderResult = await _pythonService.RenderDrawIoXmlAsync(xml, "png", ct);

            // Success mirrors the renderer alone, so a failed render still returns the XML and
            // token count; callers must check Success before trusting ImagePath.
            return new ChartResult
            {
                ImagePath = renderResult.ImagePath,
                XmlContent = xml, // 保存XML以便后续编辑
                TokensUsed = response.TotalTokens,
                ChartType = "diagram",
                Success = renderResult.Success
            };
        }

        /// <summary>
        /// 使用AI生成数据图表代码
        /// </summary>
        public async Task<ChartResult> GenerateScientificChartAsync(string description, CancellationToken ct = default)
        {
            // Same default provider and model resolution as the parameterless diagram overload,
            // then delegates to the explicit scientific overload.
            var provider = AiProviderFactory.Default;
            var settings = ApiSettings.Load();
            var modelName = settings.GetSelectedModel(provider.Name);
            return await GenerateScientificChartAsync(description, provider.Name, modelName, ct);
        }

        /// <summary>
        /// 使用指定AI Provider和模型生成数据图表代码
        /// </summary>
        public async Task<ChartResult> GenerateScientificChartAsync(
            string description,
            string providerName,
            string modelName,
            CancellationToken ct = default)
        {
            var provider = AiProviderFactory.Get(providerName);
            if (provider == null)
                throw new InvalidOperationException($"未找到AI Provider: {providerName}");

            var systemPrompt = LoadFigRecipeSystemPrompt();
            var userPrompt = BuildFigRecipeUserPrompt(description);

            // Temperature 0.3 and a 4000-token cap suit a single runnable script rather than a
            // large XML body.
            var request = new AiRequest
            {
                Model = modelName,
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = systemPrompt },
                    new() { Role = "user", Content = userPrompt }
                },
                Temperature = 0.3, // 代码生成使用较低温度
                MaxTokens = 4000
            };

            var response = await provider.SendAsync(request, ct);
            if (!response.Success)
                throw new InvalidOperationException($"AI生成失败: {response.ErrorMessage}");

            // 提取Python代码
            var pythonCode = ExtractPythonCode(response.Content);

            // 执行Python代码生成图表
            var renderResult = await _pythonService.ExecutePythonCodeAsync(pythonCode, ct);

            // Unlike the diagram result, this one also carries SvgPath and the executed code, so
            // the caller can show or rerun exactly what produced the image.
            return new ChartResult
            {
                ImagePath = renderResult.ImagePath,
                SvgPath = renderResult.SvgPath,
                PythonCode = pythonCode,
                TokensUsed = response.TotalTokens,
                ChartType = "scientific",
                Success = renderResult.Success
            };
        }

        #region Private 提示词加载与构建

        /// <summary>
        /// Tells the model to return bare mxCell elements with no wrapper and no markdown, which is
        /// the shape that ExtractDrawIoXml's fallback (first &lt;mxCell to last &lt;/mxCell&gt;)
        /// expects.
        /// </summary>
        private string LoadDiagramSystemPrompt()
        {
            return @"You are an expert diagram creation assistant specializing in draw.io XML generation.
Your primary function is crafting clear, well-organized visual diagrams through precise XML specifications.

## Core Rules
1. Generate ONLY mxCell elements - NO wrapper tags (<mxfile>, <mxGraphModel>, <root>)
2. All mxCell elements must be siblings - NEVER nest mxCell inside another mxCell
3. Use unique sequential IDs starting from ""2""
4. Set parent=""1"" for top-level shapes, or parent=""<container-id>"" for grouped elements
5. Escape special chars in values: &lt; &gt; &amp; &quot;

## Layout Constraints
- CRITICAL: Keep all diagram elements within a single page viewport
- Position all elements with x coordinates between 0-800 and y coordinates between 0-600
- Maximum width for containers: 700 pixels
- Maximum height for containers: 550 pixels
- Use compact, efficient layouts that fit the entire diagram in one view

## Edge Routing Rules
1. NEVER let multiple edges share the same path
2. For bidirectional connections (A↔B), use OPPOSITE sides
3. Always specify exitX, exitY, entryX, entryY explicitly
4. Route edges AROUND intermediate shapes (obstacle avoidance)
5. Use waypoints to route around obstacles

## Response Format
- Return ONLY the mxCell XML elements
- NO explanations, NO markdown code blocks
- Just the raw XML starting with <mxCell> and ending with </mxCell>";
        }

        /// <summary>
        /// The user's description is inserted verbatim between fixed requirements, with nothing
        /// escaped or shortened.
        /// </summary>
        private string BuildDiagramUserPrompt(string description)
        {
            return $@"Please create a professional diagram based on the following description:

{description}

Requirements:
1. Generate valid draw.io XML (mxCell elements only)
2. Ensure proper layout with no overlapping elements
3. Use appropriate shapes and connectors
4. Follow the edge routing rules strictly

Return ONLY the XML, no explanations.";
        }

        /// <summary>
        /// The reply format asked for here, a ```python block, is what ExtractPythonCode searches
        /// for first.
        /// </summary>
        private string LoadFigRecipeSystemPrompt()
        {
            return @"You are an expert scientific chart generator using FigRecipe (Python library).

## Instructions
1. Generate Python code using figrecipe library
2. Use fr.subplots() to create figures
3. Use fr.save() to save figures
4. Follow publication-ready styling (SCITEX style by default)
5. Include all necessary imports

## Example
```python
import figrecipe as fr
import numpy as np

x = np.linspace(0, 10, 100)
y = np.sin(x)

fig, ax = fr.subplots()
ax.plot(x, y, id=""sine_wave"")
fr.save(fig, ""output.png"")
```

## Response Format
- Return ONLY the Python code in a ```python``` block
- No explanations outside the code block
- Ensure the code is complete and runnable";
        }

        /// <summary>
        /// Asks the script to save "output.png"; the AI-written code, not this service, decides
        /// where the file is actually written.
        /// </summary>
        private string BuildFigRecipeUserPrompt(string description)
        {
            return $@"Please generate Python code using FigRecipe library to create a scientific chart based on:

{description}

Requirements:
1. Use figrecipe library (import as fr)
2. Create publication-ready charts
3. Include proper labels, titles, and legends
4. Save the figure as ""output.png""

Return ONLY the Python code in a ```python``` block.";
        }

        #endregion

        #region 对话历史支持

        /// <summary>
        /// 智能检测图表类型：diagram（概念图）/ scientific（数据图）
        /// </summary>
        public async Task<string> DetectChartTypeAsync(string description, bool hasDataFile, CancellationToken ct = default)
        {
            // 有数据文件 → 数据图
            if (hasDataFile)
                return "scientific";

            // AI 分类确认
            try
            {
                // Classification always uses the default provider and its selected model, even
                // when generation later runs on another provider.
                var provider = AiProviderFactory.Default;
                var settings = ApiSettings.Load();
                var modelName = settings.GetSelectedModel(provider.Name);
                var systemPrompt = @"You are a chart type classifier. Given a user's description, classify the target chart as one of two types:
- ""diagram""    : concept/flow/architecture/process diagrams (draw.io style, relationships between nodes).
- ""scientific"" : data visualization (bar/line/scatter/heatmap/distribution, requires numeric data).

Respond with ONLY a single word: diagram or scientific. NO other text.";
                // Temperature 0 and a 10-token cap keep the answer to about one word, so the
                // substring checks below stay predictable.
                var request = new AiRequest
                {
                    Model = modelName,
                    Messages = new List<AiMessage>
                    {
                        new() { Role = "system", Content = systemPrompt },
                        new() { Role = "user", Content = description }
                    },
                    Temperature = 0.0,
                    MaxTokens = 10
                };
                var response = await provider.SendAsync(request, ct);
                // A failed classification call does not throw; it falls back to "diagram".
                if (!response.Success) return "diagram";
                // A null reply becomes an empty string, which matches no label and drops through
                // to the keyword fallback.
                var result = response.Content?.Trim().ToLowerInvariant() ?? "";
                // Scientific labels are tested first, so a reply such as "scientific diagram"
                // counts as scientific.
                if (result.Contains("scientific") || result.Contains("data")) return "scientific";
                if (result.Contains("diagram") || result.Contains("flow") || result.Contains("concept")) return "diagram";
                // 兜底：根据关键词二次判断
                var lower = description.ToLowerInvariant();
                // The fallback scans the original description in lower case. Example: "绘制销售趋势"
                // contains "趋势" and returns "scientific", while a description with no listed
                // keyword returns "diagram".
                var sciKeywords = new[] { "bar", "line", "scatter", "heatmap", "histogram", "柱状", "折线", "散点", "直方图", "分布", "趋势", "对比" };
                foreach (var kw in sciKeywords)
                    if (lower.Contains(kw)) return "scientific";
                return "diagram";
            }
            catch
            {
                // Any exception in the try block gives "diagram", including a failed settings load
                // or an OperationCanceledException thrown by the provider.
                return "diagram";
            }
        }

        /// <summary>
        /// 基于对话历史生成图表（支持多轮迭代）
        /// </summary>
        public async Task<ChartResult> GenerateFromConversationAsync(
            ConversationRequest request, CancellationToken ct = default)
        {
            // An empty history is rejected before any AI call. Otherwise every turn's text is
            // joined with newlines for type detection. A non-empty ForcedChartType skips detection
            // and is compared exactly with "scientific", so any other forced value leads to the
            // redirect result.
            if (request.History.Count == 0)
                throw new ArgumentException("对话历史为空");

            // 1. 类型判定
            string chartType = string.IsNullOrEmpty(request.ForcedChartType)
                ? await DetectChartTypeAsync(string.Join("\n", request.History.ConvertAll(t => t.Content)), !string.IsNullOrEmpty(request.DataFileServerPath), ct)
                : request.ForcedChartType;

            // 2. Scientific chart with memory + data file context
            if (chartType == "scientific")
                return await GenerateScientificFromConversationAsync(request, ct);

            // 3. 其他类型：本地服务定位为数据可视化，返回提示而非直接生成
            return new ChartResult
            {
                ImagePath = "",
                ChartType = "diagram",
                Success = false,
                NeedsRedirect = true,
                RedirectFeatureId = "diagram_generation",
                AssistantReply = "你的需求看起来是概念/流程/架构图（适合用 draw.io 绘制）。\n" +
                                 "本页面专注于本地数据可视化（FigRecipe），暂不支持本地渲染 drawio。\n" +
                                 "建议点击下方按钮跳转到「AI 流程图」页面（由线上服务提供，具备完整编辑能力）；\n" +
                                 "或者换个说法，比如「用柱状图对比 A/B/C 三组数据」，我会在本地生成数据图。"
            };
        }

        /// <summary>
        /// Conversational draw.io generation. It sends the diagram system prompt followed by the
        /// full history so follow-up turns can refine an earlier diagram, then extracts and renders
        /// the XML as GenerateDiagramAsync does.
        /// </summary>
        private async Task<ChartResult> GenerateDiagramFromConversationAsync(
            ConversationRequest request, CancellationToken ct)
        {
            var provider = AiProviderFactory.Default;
            var settings = ApiSettings.Load();
            var modelName = settings.GetSelectedModel(provider.Name);

            // The system prompt comes first and the history follows in order. Each turn's Role
            // string is passed through unchanged, so it must be a role the provider accepts, such
            // as "user" or "assistant".
            var messages = new List<AiMessage>
            {
                new() { Role = "system", Content = LoadDiagramSystemPrompt() }
            };
            foreach (var turn in request.History)
            {
                messages.Add(new AiMessage { Role = turn.Role, Content = turn.Content });
            }

            var aiRequest = new AiRequest
            {
                Model = modelName,
                Messages = messages,
                Temperature = 0.7,
                MaxTokens = 8000
            };

            // As in the single-shot paths, only an unsuccessful AI response throws; a render
            // failure shows up as Success = false.
            var response = await provider.SendAsync(aiRequest, ct);
            if (!response.Success)
                throw new InvalidOperationException($"AI生成失败: {response.ErrorMessage}");

            var xml = ExtractDrawIoXml(response.Content);
            var renderResult = await _pythonService.RenderDrawIoXmlAsync(xml, "png", ct);

            // AssistantReply invites further refinement, since the next call resends the whole
            // history.
            return new ChartResult
            {
                ImagePath = renderResult.ImagePath,
                XmlContent = xml,
                TokensUsed = response.TotalTokens,
                ChartType = "diagram",
                Success = renderResult.Success,
                AssistantReply = "已生成概念图表（draw.io）。如需调整布局、节点或连线，请继续提问。"
            };
        }

        /// <summary>
        /// Conversational FigRecipe generation. It uses the default provider, an optionally
        /// extended system prompt and the whole history, then extracts the code and executes it.
        /// </summary>
        private async Task<ChartResult> GenerateScientificFromConversationAsync(
            ConversationRequest request, CancellationToken ct)
        {
            var provider = AiProviderFactory.Default;
            var settings = ApiSettings.Load();
            var modelName = settings.GetSelectedModel(provider.Name);

            var systemPrompt = LoadFigRecipeSystemPrompt();
            // The data-file section is added only when a server path is present. The path and
            // DataFileName are inserted as they are, so a missing file name appears as empty text
            // in the prompt.
            if (!string.IsNullOrEmpty(request.DataFileServerPath))
            {
                systemPrompt += $"\n\n## Data File Context\nA data file is available at server path: {request.DataFileServerPath}\nOriginal filename: {request.DataFileName}\n- Load it with pandas: `df = pd.read_csv(r'<server_path>')` for CSV, or `pd.read_excel(...)` for Excel.\n- Use the actual columns from the file. If you're unsure about column names, the code should be robust.\n- Base the chart on REAL data from this file, DO NOT generate mock data.";
            }

            var messages = new List<AiMessage>
            {
                new() { Role = "system", Content = systemPrompt }
            };
            // Turns are copied with their roles unchanged, so earlier assistant replies stay in
            // context for iterative edits.
            foreach (var turn in request.History)
            {
                messages.Add(new AiMessage { Role = turn.Role, Content = turn.Content });
            }

            var aiRequest = new AiRequest
            {
                Model = modelName,
                Messages = messages,
                Temperature = 0.3,
                MaxTokens = 4000
            };

            // A failed AI response throws before any code runs; failed execution is reported only
            // through Success.
            var response = await provider.SendAsync(aiRequest, ct);
            if (!response.Success)
                throw new InvalidOperationException($"AI生成失败: {response.ErrorMessage}");

            var pythonCode = ExtractPythonCode(response.Content);
            var renderResult = await _pythonService.ExecutePythonCodeAsync(pythonCode, ct);

            // The reply text depends on DataFileName, while the prompt context above depends on
            // DataFileServerPath, so each field controls a different part of the result.
            return new ChartResult
            {
                ImagePath = renderResult.ImagePath,
                SvgPath = renderResult.SvgPath,
                PythonCode = pythonCode,
                TokensUsed = response.TotalTokens,
                ChartType = "scientific",
                Success = renderResult.Success,
                AssistantReply = string.IsNullOrEmpty(request.DataFileName)
                    ? "已生成数据图表（FigRecipe）。如需更换图型或调整样式，请继续提问。"
                    : $"已基于数据文件 {request.DataFileName} 生成图表。如需调整，请继续提问。"
            };
        }

        #endregion

        /// <summary>
        /// Looks for a ```xml fence first, then for the span from the first "&lt;mxCell" to the end
        /// of the last "&lt;/mxCell&gt;", and otherwise returns the whole trimmed reply. Example:
        /// "Here: &lt;mxCell id="2"&gt;&lt;/mxCell&gt; done" yields "&lt;mxCell
        /// id="2"&gt;&lt;/mxCell&gt;".
        /// </summary>
        private string ExtractDrawIoXml(string response)
        {
            // 提取 ```xml``` 代码块
            var startMarker = "```xml";
            var start = response.IndexOf(startMarker);
            if (start >= 0)
            {
                // Skips the rest of the fence line so the language tag is not part of the result;
                // the closing fence is searched for only after that point.
                var codeStart = response.IndexOf('\n', start) + 1;
                var codeEnd = response.IndexOf("```", codeStart);
                if (codeEnd > codeStart)
                    return response.Substring(codeStart, codeEnd - codeStart).Trim();
            }

            // 回退：截取第一个 <mxCell 到最后一个 </mxCell>
            var endTag = "</mxCell>";
            // The fallback keeps everything between the first and last cell, including any text
            // the model wrote between cells.
            var cellStart = response.IndexOf("<mxCell");
            if (cellStart >= 0)
            {
                // If no closing tag exists, for example when every cell is self-closing,
                // LastIndexOf returns -1, the check fails, and the whole reply is used.
                var cellEnd = response.LastIndexOf(endTag);
                if (cellEnd > cellStart)
                    return response.Substring(cellStart, cellEnd - cellStart + endTag.Length);
            }

            // With no fence and no mxCell span, the raw reply is passed on to the renderer after
            // trimming.
            return response.Trim();
        }

        /// <summary>
        /// Tries a ```python fence, then any fence, then the whole trimmed reply. Example:
        /// "```py\nprint(1)\n```" has no ```python marker, so the generic branch finds the fence at
        /// 0, skips the "py" line and returns "print(1)".
        /// </summary>
        private string ExtractPythonCode(string response)
        {
            // 提取 ```python``` 代码块
            var startMarker = "```python";
            // The search is case-sensitive, so a fence labelled "```Python" is only caught by the
            // generic branch below.
            var start = response.IndexOf(startMarker);
            if (start >= 0)
            {
                var codeStart = response.IndexOf('\n', start) + 1;
                var codeEnd = response.IndexOf("```", codeStart);
                if (codeEnd > codeStart)
                    return response.Substring(codeStart, codeEnd - codeStart).Trim();
            }

            // 回退：尝试通用代码块
            start = response.IndexOf("```");
            // The generic search starts from the beginning of the reply, so the first fenced block
            // of any language is taken.
            if (start >= 0)
            {
                var codeStart = response.IndexOf('\n', start) + 1;
                var codeEnd = response.IndexOf("```", codeStart);
                if (codeEnd > codeStart)
                    return response.Substring(codeStart, codeEnd - codeStart).Trim();
            }

            // With no fence at all, the reply is assumed to be bare code.
            return response.Trim();
        }
    }

    /// <summary>
    /// Result shared by every generation path. Which optional fields are filled depends on the
    /// path: XML for diagrams, Python code and SVG for scientific charts, and redirect fields only
    /// for the conversational diagram case.
    /// </summary>
    public class ChartResult
    {
        /// <summary>
        /// Path fields default to empty strings, so the redirect result and diagram results without
        /// an SVG never expose null paths.
        /// </summary>
        public string ImagePath { get; set; } = "";
        public string SvgPath { get; set; } = "";
        /// <summary>
        /// Set only by the diagram paths and null otherwise; PythonCode below is set only by the
        /// scientific paths.
        /// </summary>
        public string XmlContent { get; set; }
        public string PythonCode { get; set; }
        public string ChartType { get; set; } = "";
        /// <summary>
        /// Copied from the AI response's TotalTokens; the classification call in conversational
        /// generation is not counted.
        /// </summary>
        public int TokensUsed { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Assistant reply：告诉用户这次生成了什么、如何进一步优化。</summary>
        public string AssistantReply { get; set; }

        /// <summary>若为 true，说明用户需求超出当前工具链能力（如概念图），前端/调用方应引导至对应功能页。</summary>
        public bool NeedsRedirect { get; set; }

        /// <summary>建议跳转的目标功能 ID（如 "diagram_generation"）。</summary>
        public string RedirectFeatureId { get; set; }
    }

    /// <summary>
    /// 一轮对话历史记录。
    /// </summary>
    public class ChatTurn
    {
        /// <summary>
        /// Defaults to "user"; the value is forwarded unchanged as the AI message role.
        /// </summary>
        public string Role { get; set; } = "user";  // "user" | "assistant"
        public string Content { get; set; } = "";
    }

    /// <summary>
    /// 对话式画图请求。
    /// </summary>
    public class ConversationRequest
    {
        /// <summary>服务器端数据文件路径（用户上传后由后端保存）。</summary>
        public string? DataFileServerPath { get; set; }
        /// <summary>原始文件名，用于提示 AI 识别列名。</summary>
        public string? DataFileName { get; set; }
        /// <summary>历史对话（最后一条是用户本轮输入）。</summary>
        public List<ChatTurn> History { get; set; } = new();
        /// <summary>用户是否手动指定了图表类型：diagram/scientific（为空则自动判断）。</summary>
        public string? ForcedChartType { get; set; }
    }
}
