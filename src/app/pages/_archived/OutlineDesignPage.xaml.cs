/*
 * Runs a three-step outline workflow: pick a topic source and a template, have an AI chat endpoint
 * write a description for each chapter, then edit the chapter tree with live Markdown previews and
 * confirm it. StartAIGeneration builds the outline from the template and passes each chapter
 * through ProcessSingleChapter to CallDeepSeekAPI or CallDeepSeekAPIStreaming, either one chapter
 * at a time or in concurrent batches. Failed calls come back as a fixed placeholder string, which
 * is replaced by a default paragraph. The page keeps one in-memory outline (currentProject) that
 * the generator, the tree and the editors all change in place. Save, confirm and generation
 * serialize it to JSON into the database record (dbProject), and LoadStep sets which step's panel
 * is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AcademicPaperAssistant.Services;
using Markdig;

namespace AcademicPaperAssistant
{
    public partial class OutlineDesignPage : UserControl
    {
        /// <summary>
        /// The node whose editor is shown in the detail panel. SelectNode sets it, and DeleteNode
        /// clears it when that same node is removed.
        /// </summary>
        private OutlineNode? selectedNode = null;
        /// <summary>
        /// The outline held in memory and edited in place by the generator, the tree buttons and
        /// the detail editors. Every preview, statistic and JSON save reads it, so replacing it (in
        /// LoadProject or StartAIGeneration) changes what all of them show.
        /// </summary>
        private OutlineProject? currentProject;
        /// <summary>
        /// The persisted project record found by id. When the lookup returns nothing it stays null,
        /// and then SaveOutline_Click does nothing and ConfirmOutline_Click only changes the
        /// in-memory status.
        /// </summary>
        private PaperProject? dbProject; // 数据库项目
        private CancellationTokenSource? _outlineCts;
        /// <summary>
        /// 1 = configuration, 2 = generation running, 3 = editing. NextStep_Click and
        /// PrevStep_Click branch on this value, and only LoadStep changes it.
        /// </summary>
        private int currentStep = 1;
        /// <summary>
        /// Passed to OutlineTemplateManager.CreateProject when generation starts.
        /// TemplateCard_Click replaces it with the Tag of the clicked card, and InitializeTemplates
        /// highlights the card matching this starting value.
        /// </summary>
        private string selectedTemplateId = "degree";

        // 大纲生成配置
        private OutlinePromptConfig promptConfig = null!;
        /// <summary>
        /// These three fields are reset at the start of every generation run. UpdateApiStats
        /// measures elapsed time from apiStartTime to estimate the time per chapter.
        /// </summary>
        private DateTime apiStartTime = DateTime.Now;
        private int currentApiCallIndex = 0;
        private int totalApiCalls = 0;

        /// <summary>
        /// The constructor only wires events and loads the prompt configuration. All data loading
        /// waits for the Loaded event, when the XAML elements and the shared project state are
        /// available.
        /// </summary>
        public OutlineDesignPage()
        {
            InitializeComponent();
            Loaded += OutlineDesignPage_Loaded;
            Unloaded += (s, e) => { if (_outlineCts != null && !_outlineCts.IsCancellationRequested) _outlineCts.Cancel(); };
            try
            {
                // If loading the saved configuration throws for any reason, the page falls back to
                // a default-constructed configuration, so generation still has a model, an
                // endpoint and prompt settings.
                promptConfig = OutlinePromptConfig.Load();
            }
            catch
            {
                promptConfig = new OutlinePromptConfig();
            }
        }

        /// <summary>
        /// Rebuilds the source combo boxes and the template highlight, then either resumes the
        /// shared outline project or prepares a new one from the current proposal.
        /// RefreshSourceData clears both lists before filling them, and WPF raises Loaded each time
        /// the page re-enters the visual tree, so repeated loads do not duplicate items.
        /// </summary>
        private async void OutlineDesignPage_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeTemplates();
            RefreshSourceData();

            // Resume path: the outline in OutlineTemplateManager.CurrentProject is matched to its
            // database record through the outline's TopicId.
            if (OutlineTemplateManager.CurrentProject != null)
            {
                currentProject = OutlineTemplateManager.CurrentProject;
                dbProject = await ProjectManager.GetProjectByIdAsync(currentProject.TopicId);
                
                // An OutlineEditing or OutlineConfirmed status opens the editor, and OutlineConfig
                // opens the configuration step. Any other status, or a missing record, leaves the
                // step as it was.
                if (dbProject != null)
                {
                    ProjectTitleHeader.Text = dbProject.Title;
                    
                    // 检查项目状态，如果已有大纲则直接进入编辑器，否则进入配置向导
                    if (dbProject.Status == "OutlineEditing" || dbProject.Status == "OutlineConfirmed")
                    {
                        LoadStep(3);
                    }
                    else if (dbProject.Status == "OutlineConfig")
                    {
                        LoadStep(1);
                    }
                }
                // This runs even when no database record was found, so the tree, statistics,
                // preview and status badge always show the resumed outline.
                LoadProject(currentProject);
            }
            else
            {
                // With no outline in progress, the proposal source (index 0) is preselected when a
                // current proposal exists, and its title is copied into the input box and the page
                // header.
                if (ProposalProjectManager.CurrentProject != null)
                {
                    // 如果没有大纲项目但有开题报告，预选开题报告
                    SourceTypeComboBox.SelectedIndex = 0;
                    // Matches the combo items by the Id of the ProposalProject held in each Tag.
                    // If nothing matches, the selection made by RefreshSourceData stays in place.
                    for (int i = 0; i < ProposalSelectComboBox.Items.Count; i++)
                    {
                        if ((ProposalSelectComboBox.Items[i] as ComboBoxItem)?.Tag is ProposalProject p && 
                            p.Id == ProposalProjectManager.CurrentProject.Id)
                        {
                            ProposalSelectComboBox.SelectedIndex = i;
                            break;
                        }
                    }
                    
                    TopicInputBox.Text = ProposalProjectManager.CurrentProject.TopicTitle;
                    // 将标题同步到工作台大标题栏
                    ProjectTitleHeader.Text = ProposalProjectManager.CurrentProject.TopicTitle;
                }

                // A new outline always starts at the configuration step, whether or not a proposal
                // was preselected.
                LoadStep(1);
            }
        }

        /// <summary>
        /// The only place that changes currentStep and the panel visibility. Back and regenerate
        /// appear only in step 3. Step 2 shows neither and leaves the main button text as it was,
        /// and NextStep_Click ignores clicks during step 2.
        /// </summary>
        private void LoadStep(int step)
        {
            currentStep = step;
            
            // 更新面板可见性
            Step1ConfigPanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Exactly one of the three step panels is visible, chosen by the step number.
            Step2GeneratePanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3EditPanel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            
            // Back and regenerate only make sense once an outline exists to edit, so they are
            // hidden in steps 1 and 2.
            PrevStepBtn.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            RegenerateBtn.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

            // 更新按钮文字
            if (step == 1) NextStepBtn.Content = "开始生成 AI 大纲";
            else if (step == 3) 
            {
                // The label switches to confirmation because in step 3 NextStep_Click calls
                // ConfirmOutline_Click.
                NextStepBtn.Content = "确认大纲并开始写作";
                // 进入编辑页时强制刷新预览
                 Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                    if (currentProject != null) UpdateMarkdownPreview();
                }));
            }

            // 更新顶部状态
            UpdateStepUI();
        }

        /// <summary>
        /// Each circle is filled purple when its number is at most currentStep. For example, step 2
        /// fills circles 1 and 2 and leaves circle 3 grey. The footer text names the current step.
        /// </summary>
        private void UpdateStepUI()
        {
            // 更新步骤指示器颜色
            Step1Circle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(currentStep >= 1 ? "#7C3AED" : "#E5E7EB"));
            Step2Circle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(currentStep >= 2 ? "#7C3AED" : "#E5E7EB"));
            Step3Circle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(currentStep >= 3 ? "#7C3AED" : "#E5E7EB"));
            
            // 更新底部状态文字
            GlobalStatusText.Text = "当前状态：" + (currentStep == 1 ? "参数配置" : (currentStep == 2 ? "AI 生成中" : "编辑与确认"));
        }

        // 处理下一步逻辑
        private async void NextStep_Click(object sender, RoutedEventArgs e)
        {
            // Step 1 checks access to the outline feature before generating, and a refused check
            // returns without changing the step. Step 3 confirms the outline. Step 2 has no
            // branch, so clicks while generation runs do nothing.
            if (currentStep == 1)
            {
                if (!AccessControlHelper.Check(FeatureKey.OutlineDesign)) return;
                await StartAIGeneration();
            }
            else if (currentStep == 3)
            {
                // Nulls are passed for sender and args, which ConfirmOutline_Click's nullable
                // parameters accept. It never reads them.
                ConfirmOutline_Click(null, null);
            }
        }

        /// <summary>
        /// Going back from the editor to configuration keeps currentProject. Only a new generation
        /// from step 1 replaces it.
        /// </summary>
        private void PrevStep_Click(object sender, RoutedEventArgs e)
        {
            if (currentStep == 3)
            {
                LoadStep(1);
            }
        }

        /// <summary>
        /// Regeneration requires the same feature access check as the first generation.
        /// </summary>
        private async void Regenerate_Click(object sender, RoutedEventArgs e)
        {
            if (!AccessControlHelper.Check(FeatureKey.OutlineDesign)) return;

            // Asks first because StartAIGeneration builds a fresh outline from the template,
            // replaces currentProject and overwrites the stored outline JSON, which drops edits
            // made in step 3.
            if (MessageBox.Show("重新生成将覆盖当前已编辑的大纲，确认继续？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await StartAIGeneration();
            }
        }

        /// <summary>
        /// Runs one full generation. It validates the title, shows step 2, loads the project
        /// memory, builds the outline from the template, fills in the chapter descriptions, records
        /// the event, stores the outline in the database record, and opens the editor. The progress
        /// bar goes 10 → 30 → per-chapter values up to 80 → 90.
        /// </summary>
        private async Task StartAIGeneration()
        {
            // Title and id are read once, up front. GetTopicId calls GetTopicTitle itself, and for
            // free-text topics it may create a new "proj_" id from the current tick count.
            var title = GetTopicTitle();
            var id = GetTopicId();
            var extraRequirements = AdditionalKeywordsBox.Text.Trim();

            // Stops before the view changes when there is no title. This covers a blank or
            // whitespace-only typed title (GetTopicTitle trims it), or an empty selection with no
            // current project to fall back on.
            if (string.IsNullOrEmpty(title))
            {
                MessageBox.Show("请先输入或选择论文题目");
                return;
            }

            // Switching to step 2 also blocks NextStep_Click, because it has no branch for step 2.
            LoadStep(2); // 切换到生成中视图
            GenProgressBar.Value = 10;
            GenLogText.Text = "开始为《" + title + "》构建大纲结构...\n";
             
            // 获取项目历史上下文 (Memory)
            var context = await MemoryManager.GetStructuredContextAsync(id, 20);
            // The memory context goes into every chapter prompt. When it is empty only the log
            // line is skipped, and generation continues the same way.
            if (!string.IsNullOrEmpty(context))
            {
                GenLogText.Text += "已加载项目历史记录...\n";
            }

            if (!string.IsNullOrEmpty(extraRequirements))
            {
                GenLogText.Text += $"附加要求：{extraRequirements}\n";
            }

            // Exceptions from template creation, generation, memory recording or the database save
            // end up in the catch below. Chapter API failures are handled inside
            // ProcessSingleChapter and the API methods, so they never reach it.
            try 
            {
                // 1. 构建基础结构
                currentProject = OutlineTemplateManager.CreateProject(id, title, selectedTemplateId);
                // currentProject is replaced before chapters are generated, so the preview refresh
                // after each chapter already shows the new outline filling in.
                GenProgressBar.Value = 30;
                // Only top-level chapters are sent to the AI. Their descriptions are replaced in
                // place on the nodes of currentProject.Outline.
                GenLogText.Text += "已匹配大纲模板，正在调用 DeepSeek 进行学术增强...\n";

                // 2. 调用 AI 为每个章节生成详细描述（带日志）
                await GenerateOutlineByAIWithLogging(title, currentProject.Outline, extraRequirements, context);
                // The last chapter sets the bar to 80, and this step moves it to 90 before saving.
                GenProgressBar.Value = 90;
                GenLogText.Text += "生成完成！正在同步到本地数据库...\n";

                // 3. 保存并记录事件
                await MemoryManager.SaveOutlineMemoryAsync(id, currentProject.TemplateName, currentProject.Outline.Count, currentProject.TotalWordTarget);
                
                // 4. 更新 dbProject
                dbProject = await ProjectManager.GetProjectByIdAsync(id);
                // The record is reloaded by the same id. If none exists, a new one is created
                // already at the Outline stage with 50% progress.
                if (dbProject == null)
                {
                    dbProject = new PaperProject { Id = id, Title = title, CurrentStage = "Outline", Status = "OutlineEditing", TotalProgress = 50 };
                }
                else
                {
                    // For an existing record the title is overwritten. The stage only moves
                    // forward from empty, Topic or Proposal, so a project already further along
                    // keeps its stage, but Status is always reset to OutlineEditing.
                    dbProject.Title = title;
                    // 如果当前阶段还在选题或开题，直接跳转到大纲，确保进度显示正确
                    if (string.IsNullOrEmpty(dbProject.CurrentStage) || 
                        dbProject.CurrentStage == "Topic" || 
                        dbProject.CurrentStage == "Proposal")
                    {
                        dbProject.CurrentStage = "Outline";
                        dbProject.TotalProgress = 50;
                    }
                    dbProject.Status = "OutlineEditing";
                }
                
                // The outline list is serialized with System.Text.Json defaults into OutlineData.
                // SaveOutline_Click and ConfirmOutline_Click write the same field in the same way.
                dbProject.OutlineData = JsonSerializer.Serialize(currentProject.Outline);
                await ProjectManager.SaveProjectAsync(dbProject);
                
                // Keeps the generation view, with its final log line and 90% bar, on screen for
                // half a second before LoadProject and LoadStep(3) switch to the editor.
                await Task.Delay(500);
                LoadProject(currentProject);
                LoadStep(3);
            }
            catch (Exception ex)
            {
                // After a failure the user returns to configuration. If the failure came after the
                // template step, currentProject already holds the new, partly described outline.
                MessageBox.Show("生成失败: " + ex.Message);
                LoadStep(1);
            }
        }

        // 生成大纲（带日志）- 支持并发
        private async Task GenerateOutlineByAIWithLogging(string title, List<OutlineNode> outline, string extraRequirements = "", string projectContext = "")
        {
            // The call count is the number of top-level chapters. Sections get no call of their
            // own.
            totalApiCalls = outline.Count;
            currentApiCallIndex = 0;
            apiStartTime = DateTime.Now;
            
            // Logs the settings that decide the mode. ConcurrentRequests above 1 selects batches,
            // and 1, 0 or a negative value selects one-at-a-time generation.
            GenLogText.Text += $"[配置] 并发数: {promptConfig.ApiConfig.ConcurrentRequests}, 流式响应: {promptConfig.ApiConfig.EnableStreaming}\n";
            GenLogText.Text += $"[配置] 模型: {promptConfig.ApiConfig.Model}, 温度: {promptConfig.ApiConfig.Temperature}\n\n";

            // 根据并发配置选择生成模式
            if (promptConfig.ApiConfig.ConcurrentRequests > 1)
            {
                // 并发模式
                await GenerateOutlineConcurrently(title, outline, extraRequirements, projectContext);
            }
            else
            {
                // 串行模式
                await GenerateOutlineSequentially(title, outline, extraRequirements, projectContext);
            }
        }

        // 串行生成
        private async Task GenerateOutlineSequentially(string title, List<OutlineNode> outline, string extraRequirements, string projectContext)
        {
            // Handles one chapter at a time in outline order, awaiting each before the next
            // starts, so log lines and progress move strictly in order.
            for (int i = 0; i < outline.Count; i++)
            {
                var chapter = outline[i];
                currentApiCallIndex = i + 1;
                await ProcessSingleChapter(title, chapter, extraRequirements, projectContext, i, outline.Count);
            }
        }

        // 并发生成
        private async Task GenerateOutlineConcurrently(string title, List<OutlineNode> outline, string extraRequirements, string projectContext)
        {
            // Example: ConcurrentRequests 3 with 7 chapters gives batches of chapters 1–3, 4–6 and
            // 7. A batch starts only after the slowest call of the previous batch finishes, so no
            // more than batchSize calls run at once.
            int batchSize = promptConfig.ApiConfig.ConcurrentRequests;
            int index = 0;

            while (index < outline.Count)
            {
                // Skip/Take yields a shorter final batch when fewer chapters remain, for example
                // one item for the seventh chapter above.
                var batch = outline.Skip(index).Take(batchSize).ToList();
                var tasks = new List<Task>();

                for (int i = 0; i < batch.Count; i++)
                {
                    // The absolute position in the outline, not the position in the batch, so log
                    // labels like [5/7] and the progress formula use the chapter's real index.
                    int chapterIndex = index + i;
                    var chapter = batch[i];
                    currentApiCallIndex = chapterIndex + 1;
                    // Each task is started without an await here, so all calls in the batch run
                    // together. Task.WhenAll below then waits for all of them.
                    tasks.Add(ProcessSingleChapter(title, chapter, extraRequirements, projectContext, chapterIndex, outline.Count));
                }

                await Task.WhenAll(tasks);
                // Advances by the full batch size. After the final short batch the index passes
                // Count and the loop ends.
                index += batchSize;
            }
        }

        // 处理单个章节
        private async Task ProcessSingleChapter(string title, OutlineNode chapter, string extraRequirements, string projectContext, int index, int total)
        {
            // Handles one chapter: logs the start, builds its prompt, calls the API in the
            // configured mode, and replaces chapter.Description with the reply or a fallback. It
            // then advances the progress bar and refreshes the preview. The chapter object is the
            // same one held in currentProject.Outline.
            var chapterStartTime = DateTime.Now;

            // UI updates go through the dispatcher so they run on the UI thread. The result lines
            // appended later carry no chapter title, so in concurrent mode their order follows
            // completion order rather than outline order.
            Dispatcher.Invoke(() => 
            {
                GenLogText.Text += $"[{index + 1}/{total}] 正在优化：{chapter.Title}...\n";
                // The statistics use this chapter's position. In concurrent mode the count jumps
                // to the end of the batch as soon as the batch starts.
                UpdateApiStats(index + 1, total);
            });

            // 构建结构化的 Prompt（使用新配置）
            var prompt = promptConfig.BuildPrompt(
                title,
                chapter.Number,
                chapter.Title,
                chapter.Description,
                chapter.WordTarget,
                extraRequirements,
                projectContext
            );

            // The prompt was built from the chapter's template description, word target, extra
            // requirements and project memory. The reply then replaces that template description.
            string? result;
            try
            {
                // The streaming callback is empty, so in both modes only the final assembled text
                // is used.
                if (promptConfig.ApiConfig.EnableStreaming)
                {
                    result = await CallDeepSeekAPIStreaming(prompt, (chunk) => { });
                }
                else
                {
                    result = await CallDeepSeekAPI(prompt);
                }

                // Measured from when this chapter started. In concurrent mode every chapter of a
                // batch starts together, so this is roughly the duration of its own call.
                var elapsed = (DateTime.Now - chapterStartTime).TotalSeconds;
                
                // A reply is accepted only when it is non-empty and not the exact placeholder both
                // API methods return on an HTTP error or exception. A stream that produced no
                // content returns "" and also gets the default paragraph, which is built from the
                // chapter title and the paper title.
                if (!string.IsNullOrEmpty(result) && result != "AI生成的描述...")
                {
                    chapter.Description = result.Trim();
                    Dispatcher.Invoke(() => GenLogText.Text += $" ✓ 完成 ({elapsed:F1}秒)\n");
                }
                else
                {
                    // API 未返回有效内容时使用默认描述
                    chapter.Description = $"本章将深入探讨{chapter.Title}的核心概念。基于《{title}》的研究背景，重点分析其在当前领域的应用现状、存在的问题以及改进策略。通过详细的论证和实验数据支持，确保章节内容的学术严谨性和逻辑连贯性。";
                    // The ⚠ marker in the log shows that the chapter got the default paragraph
                    // instead of AI text.
                    Dispatcher.Invoke(() => GenLogText.Text += $" ⚠ 使用默认描述 ({elapsed:F1}秒)\n");
                }
            }
            catch (Exception ex)
            {
                // Both API methods catch their own errors and return the placeholder, so this path
                // only covers exceptions raised elsewhere in the try. It logs the message and
                // leaves a short bracketed placeholder description.
                Dispatcher.Invoke(() => GenLogText.Text += $" ✗ 失败：{ex.Message}\n");
                chapter.Description = $"[自动生成] 关于 {chapter.Title} 的研究内容详细说明。";
            }

            // 更新进度
            Dispatcher.Invoke(() =>
            {
                // Chapters share the range from 30 to 80. With 4 chapters the values are 30 +
                // 1×12.5 = 42.5, then 55, 67.5 and 80.
                GenProgressBar.Value = 30 + (index + 1) * (50.0 / total);
                // Preview errors are swallowed so generation continues. UpdateMarkdownPreview is
                // async void, so failures after its first await are handled by its own catch, not
                // by this one.
                try { UpdateMarkdownPreview(); } catch (Exception) { /* 预览失败不影响生成 */ }
            });
        }

        // 更新API统计信息
        private void UpdateApiStats(int current, int total)
        {
            // Both text elements are null-checked before use.
            if (ApiProgressText != null)
            {
                ApiProgressText.Text = $"进度: {current}/{total}";
            }
            
            // 计算平均速度
            if (ApiSpeedText != null && current > 0)
            {
                // Example: 12 seconds after apiStartTime with current 3 of 8 gives 4.0 s per
                // chapter and an estimated 20 s remaining. The current > 0 check keeps the
                // division away from zero.
                var elapsed = (DateTime.Now - apiStartTime).TotalSeconds;
                var avgSpeed = elapsed / current;
                var remaining = avgSpeed * (total - current);
                
                ApiSpeedText.Text = $"平均速度: {avgSpeed:F1}秒/章节 | 预计剩余: {remaining:F0}秒";
            }
        }

        // 构建优化的Prompt
        private string BuildOutlinePrompt(string title, OutlineNode chapter, string extraRequirements, string projectContext)
        {
            // Forwards the chapter's number, title, current description and word target, plus the
            // extra requirements and memory context, to promptConfig.BuildPrompt in the same order
            // ProcessSingleChapter uses.
            return promptConfig.BuildPrompt(
                title,
                chapter.Number,
                chapter.Title,
                chapter.Description,
                chapter.WordTarget,
                extraRequirements,
                projectContext
            );
        }

        // 更新 Markdown 预览（使用高亮器）
        private async void UpdateMarkdownPreview(OutlineNode? highlightNode = null)
        {
            // Renders the whole outline as Markdown, converts it to HTML with Markdig and loads it
            // into the main WebView2 preview. Any exception, including one while the browser is
            // not ready yet, is swallowed and the previous content stays.
            if (currentProject == null) return;

            try
            {
                if (OutlinePreviewBrowser.CoreWebView2 == null)
                    await OutlinePreviewBrowser.EnsureCoreWebView2Async(App.WebView2Environment);
                
                var md = new System.Text.StringBuilder();
                // The extra rule is added only when a node is highlighted. The base stylesheet
                // below already has a .highlight-node rule, so both apply.
                var highlightCss = highlightNode != null ?
                    "<style>.highlight-node { background-color: #F5F3FF; border-left: 4px solid #7C3AED; padding: 10px; border-radius: 4px; }</style>" : "";

                // Structure: # topic, ## per chapter, ### per section, each followed by its
                // description or an italic placeholder. Only these two outline levels are written.
                md.AppendLine($"# {currentProject.TopicTitle}\n");

                foreach (var n in currentProject.Outline)
                {
                    // A node is highlighted by Id match. Its block is wrapped in a raw div so the
                    // class reaches the HTML output.
                    var isHighlight = highlightNode != null && highlightNode.Id == n.Id;

                    if (isHighlight) md.AppendLine("<div class=\"highlight-node\">");
                    md.AppendLine($"## {n.Number} {n.Title}");
                    // The trailing "\n" plus AppendLine's own newline leaves a blank line, so the
                    // description forms its own paragraph before the next heading.
                    md.AppendLine((string.IsNullOrEmpty(n.Description) ? "*暂无章节描述*" : n.Description) + "\n");

                    foreach (var child in n.Children)
                    {
                        var childHighlight = highlightNode != null && highlightNode.Id == child.Id;
                        if (childHighlight) md.AppendLine("<div class=\"highlight-node\">");
                        md.AppendLine($"### {child.Number} {child.Title}");
                        md.AppendLine((string.IsNullOrEmpty(child.Description) ? "*暂无小节描述*" : child.Description) + "\n");
                        if (childHighlight) md.AppendLine("</div>");
                    }

                    if (isHighlight) md.AppendLine("</div>");
                }

                // A new pipeline with Markdig's advanced extensions is built on every refresh.
                var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                var bodyHtml = Markdig.Markdown.ToHtml(md.ToString(), pipeline);

                // In this verbatim interpolated string, doubled braces are literal CSS braces, and
                // single braces insert highlightCss and bodyHtml.
                var html = $@"<!DOCTYPE html>
<html><head><meta charset='utf-8'>
<style>
    body {{ font-family: 'Microsoft YaHei', sans-serif; line-height: 1.8; padding: 30px; color: #1F2937; }}
    h1 {{ color: #111827; border-bottom: 3px solid #7C3AED; padding-bottom: 15px; margin-bottom: 30px; font-size: 1.8em; }}
    h2 {{ color: #7C3AED; margin-top: 30px; border-bottom: 1px solid #E5E7EB; padding-bottom: 8px; font-size: 1.4em; }}
    h3 {{ color: #4B5563; margin-top: 20px; font-size: 1.2em; }}
    p {{ margin-bottom: 16px; text-align: justify; }}
    .highlight-node {{ background-color: #F5F3FF; border-left: 5px solid #7C3AED; padding: 15px; border-radius: 8px; margin: 10px 0; }}
    {highlightCss}
</style></head><body>{bodyHtml}</body></html>";

                // Each refresh loads a completely new document from the string.
                OutlinePreviewBrowser.NavigateToString(html);
            }
            catch (Exception) { /* 忽略预览组件初始化前的调用错误 */ }
        }

        // 全屏预览大纲
        private void FullScreenPreview_Click(object sender, RoutedEventArgs e)
        {
            // The guard covers a missing project and an empty or null outline.
            // ShowFullOutlinePreview uses currentProject! and relies on this check.
            if (currentProject == null || currentProject.Outline == null || currentProject.Outline.Count == 0)
            {
                MessageBox.Show("暂无大纲内容可预览", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ShowFullOutlinePreview();
        }

        // 显示完整大纲预览窗口
        private void ShowFullOutlinePreview()
        {
            // 创建预览窗口
            var previewWindow = new Window
            {
                Title = $"大纲预览 - {currentProject!.TopicTitle}",
                Width = Math.Min(1200, SystemParameters.WorkArea.Width * 0.7),
                Height = Math.Min(900, SystemParameters.WorkArea.Height * 0.85),
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // The window size is capped. Width is min(1200, 70% of the work area): a 1920-wide
            // work area gives 1344, capped to 1200, while 1366 gives 956.2. This preview uses the
            // WPF WebBrowser control, hence the X-UA-Compatible IE=edge meta tag below to request
            // its newest document mode.
            var browser = new System.Windows.Controls.WebBrowser();
            previewWindow.Content = browser;

            // 生成完整的HTML内容
            try
            {
                // Unlike the side preview, this version adds a header with the current time, the
                // template name and the total word target with thousand separators, a horizontal
                // rule, and a word-target line under every chapter and section.
                var md = new System.Text.StringBuilder();
                md.AppendLine($"# {currentProject.TopicTitle}\n");
                md.AppendLine($"**生成时间**: {DateTime.Now:yyyy-MM-dd HH:mm}\n");
                md.AppendLine($"**大纲模板**: {currentProject.TemplateName}\n");
                md.AppendLine($"**总字数目标**: {currentProject.TotalWordTarget:N0} 字\n");
                md.AppendLine("---\n");

                foreach (var n in currentProject.Outline)
                {
                    md.AppendLine($"## {n.Number} {n.Title}");
                    if (!string.IsNullOrEmpty(n.Description))
                    {
                        md.AppendLine(n.Description);
                    }
                    else
                    {
                        md.AppendLine("*暂无章节描述*");
                    }
                    // The leading "\n" separates the bold word-target line from the description so
                    // they render as separate paragraphs.
                    md.AppendLine($"\n**字数目标**: {n.WordTarget} 字\n");

                    // Section headings are written only for chapters that have at least one child.
                    if (n.Children != null && n.Children.Count > 0)
                    {
                        foreach (var sub in n.Children)
                        {
                            md.AppendLine($"### {sub.Number} {sub.Title}");
                            if (!string.IsNullOrEmpty(sub.Description))
                            {
                                md.AppendLine(sub.Description);
                            }
                            else
                            {
                                md.AppendLine("*暂无小节描述*");
                            }
                            md.AppendLine($"\n**字数目标**: {sub.WordTarget} 字\n");
                        }
                    }
                    md.AppendLine();
                }

                var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                var bodyHtml = Markdig.Markdown.ToHtml(md.ToString(), pipeline);

                // h2 carries page-break-before, so each chapter starts on a new printed page. The
                // script maps Ctrl+P inside the page to the browser's print dialog.
                var html = $@"<!DOCTYPE html>
    <html>
    <head>
        <meta http-equiv='X-UA-Compatible' content='IE=edge'>
        <meta charset='utf-8'>
        <style>
            body {{ 
                font-family: 'Microsoft YaHei', -apple-system, sans-serif; 
                padding: 40px 60px; 
                line-height: 1.8; 
                color: #1F2937; 
                max-width: 1000px; 
                margin: 0 auto; 
                background-color: white;
            }}
            h1 {{ 
                color: #111827; 
                border-bottom: 4px solid #7C3AED; 
                padding-bottom: 20px; 
                margin-bottom: 30px; 
                font-size: 2.5em; 
                text-align: center;
            }}
            h2 {{ 
                color: #7C3AED; 
                margin-top: 50px; 
                border-bottom: 2px solid #E5E7EB; 
                padding-bottom: 12px; 
                font-size: 1.8em; 
                page-break-before: always;
            }}
            h3 {{ 
                color: #8B5CF6; 
                margin-top: 35px; 
                margin-left: 20px;
                font-size: 1.4em; 
            }}
            p {{ 
                margin-bottom: 18px; 
                text-align: justify; 
                font-size: 1.05em; 
                text-indent: 2em;
            }}
            strong {{ 
                color: #4B5563;
                font-weight: 600;
            }}
            em {{ 
                color: #9CA3AF;
                font-style: italic;
            }}
            hr {{
                border: none;
                border-top: 2px solid #E5E7EB;
                margin: 30px 0;
            }}
            @media print {{
                h2 {{ page-break-before: always; }}
            }}
        </style>
    </head>
    <body>
        {bodyHtml}
        <script>
            // 添加打印功能快捷键
            document.addEventListener('keydown', function(e) {{
                if (e.ctrlKey && e.key === 'p') {{
                    e.preventDefault();
                    window.print();
                }}
            }});
        </script>
    </body>
    </html>";

                // If building or loading the HTML fails, a message is shown. The window still
                // opens afterwards, without content.
                browser.NavigateToString(html);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"预览失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Modal: the call returns only after the preview window is closed.
            previewWindow.ShowDialog();
        }

        // 保存大纲
        private async void SaveOutline_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no database record. Otherwise it serializes the current
            // outline, stamps the update time and saves. dbProject is only ever set together with
            // currentProject (on load and in generation), which the null-forgiving operator relies
            // on.
            if (dbProject != null)
            {
                dbProject.OutlineData = System.Text.Json.JsonSerializer.Serialize(currentProject!.Outline);
                dbProject.LastUpdateTime = DateTime.Now;
                await ProjectManager.SaveProjectAsync(dbProject);
                MessageBox.Show("大纲已同步到项目库！");
            }
        }

        // 刷新源数据
        private void RefreshSourceData()
        {
            // Rebuilds both source lists. Each item keeps its ProposalProject or SavedTopicItem in
            // Tag, and GetTopicTitle and GetTopicId read it back from there. Any exception is
            // swallowed, so the page keeps whatever items were added before the failure.
            try
            {
                // 刷新开题报告列表
                ProposalSelectComboBox.Items.Clear();
                var proposals = ProposalProjectManager.Projects;
                if (proposals != null && proposals.Count > 0)
                {
                    foreach (var p in proposals)
                    {
                        var item = new ComboBoxItem { Content = p.TopicTitle, Tag = p };
                        ProposalSelectComboBox.Items.Add(item);
                        // 如果是当前项目，预选中
                        if (ProposalProjectManager.CurrentProject != null && p.Id == ProposalProjectManager.CurrentProject.Id)
                        {
                            // The current proposal is preselected when its Id appears in the list.
                            ProposalSelectComboBox.SelectedItem = item;
                        }
                    }
                }
                // 如果没有选中任何项，默认选第一个
                if (ProposalSelectComboBox.SelectedIndex == -1 && ProposalSelectComboBox.Items.Count > 0)
                {
                    // With no current proposal matched, the first item is selected so step 1
                    // always has a proposal when one exists.
                    ProposalSelectComboBox.SelectedIndex = 0;
                }

                // 刷新课题库列表
                TopicSelectComboBox.Items.Clear();
                // The saved topic list is loaded on demand, only when it is null or empty.
                if (TopicSelectionPage.SavedTopics == null || TopicSelectionPage.SavedTopics.Count == 0)
                {
                    TopicSelectionPage.RefreshSavedTopics();
                }
                
                var topics = TopicSelectionPage.SavedTopics;
                if (topics != null && topics.Count > 0)
                {
                    foreach (var t in topics)
                    {
                        var item = new ComboBoxItem { Content = t.Title, Tag = t };
                        TopicSelectComboBox.Items.Add(item);
                        if (TopicSelectionPage.CurrentTopic != null && t.Id == TopicSelectionPage.CurrentTopic.Id)
                        {
                            // The current saved topic is preselected by Id. Otherwise the check
                            // below falls back to the first item.
                            TopicSelectComboBox.SelectedItem = item;
                        }
                    }
                }
                if (TopicSelectComboBox.SelectedIndex == -1 && TopicSelectComboBox.Items.Count > 0)
                {
                    TopicSelectComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // 忽略下拉刷新错误
            }
        }

        // 加载项目
        private void LoadProject(OutlineProject project)
        {
            // Makes the given outline current and pushes its title into the header and the input
            // box. It then rebuilds the tree, statistics and preview, all of which read
            // currentProject set here.
            currentProject = project;
            
            // 更新工作台大标题
            if (ProjectTitleHeader != null)
            {
                ProjectTitleHeader.Text = project.TopicTitle;
            }

            // 将题目同步到输入框（备用）
            if (TopicInputBox != null)
            {
                TopicInputBox.Text = project.TopicTitle;
            }

            RenderOutlineTree();
            UpdateStatistics();
            UpdateMarkdownPreview();

            // 更新状态徽章
            if (project.Status == "confirmed" || project.Status == "OutlineConfirmed")
            {
                var textBlock = StatusBadge?.Child as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = "已确认";
                    StatusBadge!.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1FAE5"));
                    textBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
                }
            }
        }

        // 渲染大纲树
        private void RenderOutlineTree()
        {
            // Clears and rebuilds the whole tree from currentProject, so any structural change
            // (add, delete, regenerate) must call it to show up. An empty outline shows the
            // placeholder panel instead.
            if (OutlineTreePanel == null) return;
            OutlineTreePanel.Children.Clear();

            if (currentProject == null || currentProject.Outline.Count == 0)
            {
                if (EmptyOutlinePanel != null) EmptyOutlinePanel.Visibility = Visibility.Visible;
                return;
            }

            if (EmptyOutlinePanel != null) EmptyOutlinePanel.Visibility = Visibility.Collapsed;

            foreach (var chapter in currentProject.Outline)
            {
                // One card per top-level chapter. CreateChapterNode nests the section cards inside
                // it.
                var chapterNode = CreateChapterNode(chapter);
                OutlineTreePanel.Children.Add(chapterNode);
            }
        }

        // 创建章节节点
        private Border CreateChapterNode(OutlineNode node)
        {
            // Chapter card: Tag holds the node, the title is clipped at 120 px with an ellipsis,
            // and a row of action buttons sits below it. The children go into an indented panel
            // built with CreateSectionNode.
            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Tag = node
            };

            var panel = new StackPanel();

            // 标题行
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            
            var numberText = new TextBlock
            {
                Text = node.Number,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7C3AED")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            titlePanel.Children.Add(numberText);

            var titleText = new TextBlock
            {
                Text = node.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 120
            };
            titlePanel.Children.Add(titleText);

            panel.Children.Add(titlePanel);

            // 按钮区域
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };

            // AI重新生成按钮
            var aiButton = CreateSmallIconButton("✨", "#7C3AED");
            // Each action button marks its Click handled and calls the action for this node, which
            // the closure captures.
            aiButton.Click += (s, e) =>
            {
                e.Handled = true;
                GenerateChapterContent(node);
            };
            buttonPanel.Children.Add(aiButton);

            // 编辑按钮
            var editButton = CreateSmallIconButton("✏️", "#8B5CF6");
            editButton.Click += (s, e) =>
            {
                e.Handled = true;
                EditNode(node);
            };
            buttonPanel.Children.Add(editButton);

            // 删除按钮
            var deleteButton = CreateSmallIconButton("🗑️", "#EF4444");
            deleteButton.Click += (s, e) =>
            {
                e.Handled = true;
                DeleteNode(node);
            };
            buttonPanel.Children.Add(deleteButton);

            // 添加小节按钮
            if (node.Type == OutlineNodeType.Chapter)
            {
                var addSectionButton = CreateSmallIconButton("➕", "#10B981");
                addSectionButton.Click += (s, e) =>
                {
                    e.Handled = true;
                    AddSection(node);
                };
                buttonPanel.Children.Add(addSectionButton);
            }

            panel.Children.Add(buttonPanel);

            // 点击选择节点
            border.MouseLeftButtonDown += (s, e) =>
            {
                // Selects the node only when the mouse-down has not already been handled. Button
                // handles its own mouse-down, so pressing an action button does not also trigger
                // this selection.
                if (!e.Handled)
                {
                    SelectNode(node);
                }
            };
            
            // 子节点
            if (node.Children != null && node.Children.Count > 0)
            {
                var childrenPanel = new StackPanel { Margin = new Thickness(15, 6, 0, 0) };
                foreach (var child in node.Children)
                {
                    var childNode = CreateSectionNode(child);
                    childrenPanel.Children.Add(childNode);
                }
                panel.Children.Add(childrenPanel);
            }
            
            border.Child = panel;
            return border;
        }

        // 创建小图标按钮
        private Button CreateSmallIconButton(string icon, string color)
        {
            // A borderless, transparent 28×28 button whose content is the emoji icon.
            var button = new Button
            {
                Content = icon,
                Width = 28,
                Height = 28,
                FontSize = 12,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(0)
            };
            return button;
        }

        // 创建小节节点
        private Border CreateSectionNode(OutlineNode node)
        {
            // Section card: lighter and smaller than a chapter card, with the title clipped at 100
            // px. It offers only edit and delete.
            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                Tag = node
            };

            var panel = new StackPanel();
            var topPanel = new StackPanel { Orientation = Orientation.Horizontal };

            var numberText = new TextBlock
            {
                Text = node.Number,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B5CF6")),
                Margin = new Thickness(0, 0, 6, 0)
            };
            topPanel.Children.Add(numberText);

            var titleText = new TextBlock
            {
                Text = node.Title,
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#374151")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 100
            };
            topPanel.Children.Add(titleText);

            panel.Children.Add(topPanel);

            // 操作按钮
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

            var editButton = CreateSmallIconButton("✏️", "#8B5CF6");
            editButton.Click += (s, e) =>
            {
                e.Handled = true;
                EditNode(node);
            };
            buttonPanel.Children.Add(editButton);

            var deleteButton = CreateSmallIconButton("🗑️", "#EF4444");
            deleteButton.Click += (s, e) =>
            {
                e.Handled = true;
                DeleteNode(node);
            };
            buttonPanel.Children.Add(deleteButton);

            panel.Children.Add(buttonPanel);

            border.Child = panel;
            border.MouseLeftButtonDown += (s, e) =>
            {
                if (!e.Handled)
                {
                    SelectNode(node);
                }
            };
            return border;
        }

        // 创建状态徽章
        private Border CreateNodeStatusBadge(OutlineNode node, bool isSmall = false)
        {
            // Status priority: generated content gives "已生成" (green), otherwise a description
            // gives "编辑中" (blue), otherwise "未开始" (grey). isSmall shrinks the corner radius,
            // padding and font.
            string status = "未开始";
            string bgColor = "#F3F4F6";
            string textColor = "#6B7280";

            if (!string.IsNullOrEmpty(node.GeneratedContent))
            {
                status = "已生成";
                bgColor = "#D1FAE5";
                textColor = "#059669";
            }
            else if (!string.IsNullOrEmpty(node.Description))
            {
                status = "编辑中";
                bgColor = "#DBEAFE";
                textColor = "#2563EB";
            }

            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)),
                CornerRadius = new CornerRadius(isSmall ? 8 : 10),
                Padding = isSmall ? new Thickness(6, 2, 6, 2) : new Thickness(8, 3, 8, 3),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            border.Child = new TextBlock
            {
                Text = status,
                FontSize = isSmall ? 10 : 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textColor))
            };

            return border;
        }

        // 创建图标按钮
        private Button CreateIconButton(string icon, string color, int size = 32)
        {
            // A square button, 32 px by default, with a white background, a grey border and hover
            // shading.
            var button = new Button
            {
                Content = icon,
                Width = size,
                Height = size,
                FontSize = 12,
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(4, 0, 0, 0),
                Cursor = Cursors.Hand
            };

            // The template is built in code: a Border whose background, brush and thickness are
            // template-bound to the Button, with 4 px corners, around a centered ContentPresenter.
            // Because it replaces the default chrome, the Background changes on MouseEnter and
            // MouseLeave show directly.
            var style = new ControlTemplate(typeof(Button));
            var background = new FrameworkElementFactory(typeof(Border));
            background.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            background.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            background.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            background.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            background.AppendChild(contentPresenter);
            style.VisualTree = background;
            button.Template = style;

            button.MouseEnter += (s, e) => button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
            button.MouseLeave += (s, e) => button.Background = new SolidColorBrush(Colors.White);

            return button;
        }

        // 选择节点
        private void SelectNode(OutlineNode node)
        {
            // Stores the selection, retitles the middle preview using the node's display title,
            // and builds its editor.
            selectedNode = node;
            
            // 更新中间预览的标题
            if (MiddlePreviewTitle != null)
            {
                // The null branch restores the title of the full-outline preview.
                MiddlePreviewTitle.Text = node != null ? $"📋 {node.GetDisplayTitle()} - 章节详情" : "📄 大纲完整预览";
            }
            
            RenderDetailPanel(node);
        }

        // 渲染详情面板
        private async void RenderDetailPanel(OutlineNode? node)
        {
            // Builds a side-by-side editor and live preview for one node. A null node shows the
            // empty placeholder and refreshes the full outline preview instead.
            DetailPanel.Children.Clear();

            if (node == null)
            {
                EmptyDetailPanel.Visibility = Visibility.Visible;
                UpdateMarkdownPreview();
                return;
            }

            EmptyDetailPanel.Visibility = Visibility.Collapsed;

            // 创建主容器：左侧编辑区 + 右侧预览区
            var mainPanel = new Grid { Margin = new Thickness(0) };
            // Column widths: a 1-star editor, a fixed 15 px gap and a 1.2-star preview. With 430
            // px available, the remaining 415 px splits into about 188.6 and 226.4.
            mainPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) }); // 间距
            mainPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            // 左侧编辑区
            var editPanel = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20)
            };
            Grid.SetColumn(editPanel, 0);

            var editContent = new StackPanel();
            
            // 标题编辑
            editContent.Children.Add(new TextBlock
            {
                Text = "📋 章节编辑",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                Margin = new Thickness(0, 0, 0, 15)
            });

            editContent.Children.Add(new TextBlock
            {
                Text = "章节标题",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The three boxes start from the node's current values. The TextChanged handlers
            // further down write edits back into the node.
            var titleBox = new TextBox
            {
                Text = node.Title,
                Padding = new Thickness(12),
                FontSize = 14,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 15)
            };
            editContent.Children.Add(titleBox);

            // 描述编辑
            editContent.Children.Add(new TextBlock
            {
                Text = "章节描述",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var descBox = new TextBox
            {
                Text = node.Description,
                Padding = new Thickness(12),
                FontSize = 13,
                Height = 150,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 15)
            };
            editContent.Children.Add(descBox);

            // 字数目标
            editContent.Children.Add(new TextBlock
            {
                Text = "目标字数",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The word target is shown as plain integer text. Parsing back happens in its
            // TextChanged handler.
            var wordsBox = new TextBox
            {
                Text = node.WordTarget.ToString(),
                Padding = new Thickness(12),
                FontSize = 14,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 20)
            };
            editContent.Children.Add(wordsBox);

            // 按钮
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };
            
            var saveBtn = new Button
            {
                Content = "💾 保存修改",
                Padding = new Thickness(16, 10, 16, 10),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0)
            };
            buttonPanel.Children.Add(saveBtn);

            var viewFullBtn = new Button
            {
                Content = "🔍 全屏查看",
                Padding = new Thickness(16, 10, 16, 10),
                FontSize = 13
            };
            // Full screen shows the node's generated content, not its description.
            viewFullBtn.Click += (s, e) => ViewFullContent(node);
            buttonPanel.Children.Add(viewFullBtn);

            editContent.Children.Add(buttonPanel);
            editPanel.Child = editContent;
            mainPanel.Children.Add(editPanel);

            // 右侧预览区
            var previewBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            Grid.SetColumn(previewBorder, 2);

            var previewContent = new StackPanel();
            previewContent.Children.Add(new TextBlock
            {
                Text = "🔍 实时预览",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                Margin = new Thickness(15, 15, 15, 10)
            });

            // A separate WebView2 just for this panel, initialized with the shared
            // App.WebView2Environment. If initialization fails, the exception is swallowed and
            // updatePreview never navigates, because CoreWebView2 stays null.
            var previewBrowser = new Microsoft.Web.WebView2.Wpf.WebView2 { Height = 450, Margin = new Thickness(10, 0, 10, 10) };
            previewContent.Children.Add(previewBrowser);

            previewBorder.Child = previewContent;
            mainPanel.Children.Add(previewBorder);

            DetailPanel.Children.Add(mainPanel);

            // 初始化预览
            try { await previewBrowser.EnsureCoreWebView2Async(App.WebView2Environment); } catch (Exception) { }

            // Renders a single node: ## display title, the description or a placeholder, any
            // generated content under ###, then each child as #### with its description.
            Action updatePreview = () => {
                try
                {
                    var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                    var md = new System.Text.StringBuilder();
                    md.AppendLine($"## {node.GetDisplayTitle()}");
                    md.AppendLine(); // 强制标题后空行
                    if (!string.IsNullOrEmpty(node.Description))
                    {
                        md.AppendLine(node.Description);
                        md.AppendLine(); // 描述后空行
                    }
                    else
                    {
                        md.AppendLine("*暂无描述内容*");
                        md.AppendLine(); // 空行
                    }
                    
                    // 如果有生成内容，也显示
                    if (!string.IsNullOrEmpty(node.GeneratedContent))
                    {
                        md.AppendLine("### 生成内容");
                        md.AppendLine(); // 强制标题后空行
                        md.AppendLine(node.GeneratedContent);
                    }
                    
                    // 如果有小节，也显示
                    if (node.Children != null && node.Children.Count > 0)
                    {
                        md.AppendLine();
                        md.AppendLine("### 子节列表");
                        foreach (var child in node.Children)
                        {
                            md.AppendLine();
                            md.AppendLine($"#### {child.GetDisplayTitle()}");
                            if (!string.IsNullOrEmpty(child.Description))
                            {
                                md.AppendLine(child.Description);
                            }
                        }
                    }

                    var bodyHtml = Markdig.Markdown.ToHtml(md.ToString(), pipeline);
                    var html = $@"<!DOCTYPE html>
<html><head><meta charset='utf-8'>
<style>
    body {{ font-family: 'Microsoft YaHei', sans-serif; line-height: 1.8; padding: 20px; color: #1F2937; background: #fff; }}
    h2 {{ color: #7C3AED; border-bottom: 3px solid #7C3AED; padding-bottom: 10px; margin-top: 0; font-size: 20px; }}
    h3 {{ color: #8B5CF6; margin-top: 20px; font-size: 16px; }}
    h4 {{ color: #A78BFA; margin-top: 15px; font-size: 14px; }}
    p {{ margin: 10px 0; text-align: justify; font-size: 13px; }}
    em {{ color: #9CA3AF; font-style: italic; }}
    ul, ol {{ margin: 10px 0; padding-left: 20px; }}
    li {{ margin: 5px 0; font-size: 13px; }}
</style></head><body>{bodyHtml}</body></html>";

                    // Navigation only happens once the WebView2 core exists. Earlier calls are
                    // silent no-ops.
                    if (previewBrowser.CoreWebView2 != null)
                        previewBrowser.NavigateToString(html);
                }
                catch (Exception) { }
            };

            // Edits are written straight into the node, which is the same object held in
            // currentProject.Outline, so previews, statistics and JSON saves see them at once. The
            // tree card's text is not bound and changes only after the next RenderOutlineTree.
            titleBox.TextChanged += (s, e) => { node.Title = titleBox.Text; if (MiddlePreviewTitle != null) MiddlePreviewTitle.Text = $"📋 {node.GetDisplayTitle()} - 章节详情"; updatePreview(); };
            descBox.TextChanged += (s, e) => { node.Description = descBox.Text; updatePreview(); };
            // Non-integer text is ignored, and the node keeps its last parsed value. Typing "1",
            // "15", "15a" leaves 15.
            wordsBox.TextChanged += (s, e) => { if (int.TryParse(wordsBox.Text, out int w)) node.WordTarget = w; };

            // 保存按钮事件
            saveBtn.Click += (s, e) =>
            {
                // Persists through OutlineTemplateManager.UpdateCurrentProject and refreshes the
                // main preview. The database record is written by SaveOutline_Click,
                // ConfirmOutline_Click or generation.
                try
                {
                    // 保存项目
                    OutlineTemplateManager.UpdateCurrentProject();
                    
                    // 刷新预览
                    UpdateMarkdownPreview();
                    
                    MessageBox.Show("保存成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // 异步更新一次预览，确保 Description 已加载
            await Task.Delay(300);
            // The first render happens 300 ms after the panel is built. RenderDetailPanel is async
            // void, so SelectNode has already returned by then.
            updatePreview();
        }

        // AI重新生成章节内容
        private async void GenerateChapterContent(OutlineNode node)
        {
            // After confirmation, shows a progress window, waits 2 seconds and fills
            // GeneratedContent from a fixed Markdown template. The template embeds the node's
            // title, description and target word count. It then sets WordCount to the target,
            // saves through UpdateCurrentProject and rebuilds the detail panel.
            var result = MessageBox.Show(
                $"确认使用AI生成「{node.GetDisplayTitle()}」的内容？\n\n目标字数：{node.WordTarget} 字\n消耗积分：10",
                "确认生成",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // 显示进度窗口
                var progressWindow = CreateProgressWindow("⏳ AI正在生成内容...");
                // Show, not ShowDialog, so the method keeps running while the window is open. It
                // is closed once the content is set.
                progressWindow.Show();

                // 模拟AI生成过程
                await Task.Delay(2000);

                // 生成AI内容
                node.GeneratedContent = $"# {node.Title}\n\n## 概述\n\n本节主要探讨{node.Title}的相关内容，包括理论基础、方法介绍和实践应用。\n\n## 核心内容\n\n### 理论基础\n\n{node.Description}\n\n这部分内容需要深入分析相关理论框架，为后续研究奠定基础。\n\n### 研究方法\n\n采用定量与定性相结合的研究方法，通过实验验证理论假设。\n\n### 主要发现\n\n通过系统研究，得出以下结论：\n- 要点一\n- 要点二  \n- 要点三\n\n## 小结\n\n本节内容为后续研究提供了重要支撑。\n\n---\n*生成字数：约{node.WordTarget}字*";

                // 更新字数统计
                node.WordCount = node.WordTarget;

                progressWindow.Close();
                
                MessageBox.Show("内容生成成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // 保存并刷新
                OutlineTemplateManager.UpdateCurrentProject();
                // Rebuilding the panel makes the preview show the new "生成内容" section.
                RenderDetailPanel(node); // 刷新详情面板
            }
            catch (Exception ex)
            {
                MessageBox.Show($"生成失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 创建进度窗口
        private Window CreateProgressWindow(string message)
        {
            // A fixed 400×150, non-resizable, centered window with a message and a waiting hint.
            // The caller shows and closes it.
            var window = new Window
            {
                Title = "处理中",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "这可能需要1-2分钟，请耐心等待...",
                FontSize = 13,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666")),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            window.Content = panel;
            return window;
        }

        // 查看完整内容
        private void ViewFullContent(OutlineNode node)
        {
            // Size is min(1000, 60% of the work area) by min(800, 75%). The node's generated
            // content is rendered through Markdig, and any conversion or navigation error is
            // swallowed, so the modal window may open empty.
            var previewWindow = new Window
            {
                Title = node.GetDisplayTitle(),
                Width = Math.Min(1000, SystemParameters.WorkArea.Width * 0.6),
                Height = Math.Min(800, SystemParameters.WorkArea.Height * 0.75),
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            var browser = new System.Windows.Controls.WebBrowser();
            previewWindow.Content = browser;

            try
            {
                var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                var bodyHtml = Markdig.Markdown.ToHtml(node.GeneratedContent, pipeline);
                
                var html = $@"<html><head><style>
                    body {{ font-family: 'Segoe UI', sans-serif; line-height: 1.8; padding: 40px; color: #333; max-width: 800px; margin: 0 auto; }}
                    h1 {{ color: #7C3AED; border-bottom: 2px solid #7C3AED; padding-bottom: 10px; }}
                    h2 {{ color: #8B5CF6; border-bottom: 1px solid #E5E7EB; padding-bottom: 5px; margin-top: 30px; }}
                    blockquote {{ border-left: 4px solid #7C3AED; padding: 15px; color: #666; font-style: italic; background: #F9FAFB; margin: 20px 0; }}
                    table {{ border-collapse: collapse; width: 100%; margin: 20px 0; }}
                    th, td {{ border: 1px solid #E5E7EB; padding: 12px; text-align: left; }}
                    th {{ background: #F3F4F6; }}
                    p {{ margin-bottom: 16px; }}
                </style></head><body>{bodyHtml}</body></html>";
                
                browser.NavigateToString(html);
            }
            catch { }

            previewWindow.ShowDialog();
        }

        // 编辑节点
        private void EditNode(OutlineNode node)
        {
            // 直接触发选择
            SelectNode(node);
        }

        // 删除节点
        private void DeleteNode(OutlineNode node)
        {
            // Asks for confirmation, then searches the top-level chapters and each chapter's
            // direct children by Id, and removes the first match.
            var result = MessageBox.Show(
                $"确认删除「{node.GetDisplayTitle()}」？\n\n此操作不可恢复！",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
                return;

            // 从父节点中移除
            bool removed = false;
            foreach (var chapter in currentProject!.Outline)
            {
                if (chapter.Id == node.Id)
                {
                    // The list is changed inside the foreach, but break follows at once, so the
                    // enumerator is never advanced after the change. Advancing it would throw for
                    // List<T>.
                    currentProject.Outline.Remove(chapter);
                    removed = true;
                    break;
                }
                if (chapter.Children != null)
                {
                    var child = chapter.Children.FirstOrDefault(c => c.Id == node.Id);
                    if (child != null)
                    {
                        chapter.Children.Remove(child);
                        removed = true;
                        break;
                    }
                }
            }

            // On success the outline is persisted and the tree and statistics are rebuilt. The
            // Number strings of the remaining chapters are not renumbered.
            if (removed)
            {
                OutlineTemplateManager.UpdateCurrentProject();
                RenderOutlineTree();
                UpdateStatistics();
                
                // 如果删除的是当前选中的节点，清空详情
                if (selectedNode?.Id == node.Id)
                {
                    selectedNode = null;
                    DetailPanel.Children.Clear();
                    EmptyDetailPanel.Visibility = Visibility.Visible;
                    DetailPanel.Children.Add(EmptyDetailPanel);
                }
            }
        }

        // 添加小节
        private void AddSection(OutlineNode chapter)
        {
            // Numbering example: chapter "第3章" with 2 existing sections gives "3.3" and the title
            // "新增节 3". New sections target 500 words.
            var newSection = new OutlineNode
            {
                Type = OutlineNodeType.Section,
                Number = $"{chapter.Number.Replace("第", "").Replace("章", "")}.{chapter.Children.Count + 1}",
                Title = $"新增节 {chapter.Children.Count + 1}",
                Description = "",
                WordTarget = 500
            };

            // The new section is persisted immediately, then the tree and statistics are rebuilt.
            chapter.Children.Add(newSection);
            OutlineTemplateManager.UpdateCurrentProject();
            RenderOutlineTree();
            UpdateStatistics();
        }

        // 确认大纲
        private async void ConfirmOutline_Click(object? sender, RoutedEventArgs? e)
        {
            // Confirmation needs an outline. After the user agrees, it locks in two status values,
            // stores the outline JSON and publishes the outline for the writing stage.
            if (currentProject == null)
            {
                MessageBox.Show("请先生成大纲！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                "确认大纲后将进入论文写作阶段\n\n确认后大纲将被锁定，需要返回编辑时可解锁修改\n\n是否确认？",
                "确认大纲",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result == MessageBoxResult.Yes)
            {
                // The outline and the database record use different status words: "confirmed" here
                // and "OutlineConfirmed" below. LoadProject accepts either for the badge.
                currentProject.Status = "confirmed";
                
                // 更新并保存数据库项目状态
                if (dbProject != null)
                {
                    dbProject.Status = "OutlineConfirmed";
                    dbProject.CurrentStage = "Writing";
                    // The database moves to the Writing stage at 75% progress, up from the 50% set
                    // during generation.
                    dbProject.TotalProgress = 75;
                    
                    // 将大纲结构序列化为 JSON 并保存到数据库
                    dbProject.OutlineData = System.Text.Json.JsonSerializer.Serialize(currentProject.Outline);
                    
                    await ProjectManager.SaveProjectAsync(dbProject);
                }

                // Publishing the outline lets the writing tool opened next, and later page loads,
                // find it.
                OutlineTemplateManager.CurrentProject = currentProject;

                // 更新状态徽章
                var textBlock = StatusBadge?.Child as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = "已确认";
                    StatusBadge!.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1FAE5"));
                    textBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
                }

                // 提示并询问是否直接开始撰写
                var gotoWriting = MessageBox.Show(
                    "大纲已确认！\n\n是否立即进入论文编写阶段？", 
                    "成功", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Information);

                if (gotoWriting == MessageBoxResult.Yes)
                {
                    // The writing tool is opened by key only when this page is hosted inside
                    // MainWindow.
                    var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
                    if (mainWindow != null)
                    {
                        Services.WindowManager.OpenToolWindow("PaperWriting", "论文写作");
                    }
                }
            }
        }

        // 源类型切换
        private void SourceTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent before later-declared elements
            // exist, so the handler returns until all four are assigned.
            if (SourceTypeComboBox == null || ProposalSelectComboBox == null || TopicSelectComboBox == null || TopicInputBox == null)
                return;

            ProposalSelectComboBox.Visibility = Visibility.Collapsed;
            TopicSelectComboBox.Visibility = Visibility.Collapsed;
            TopicInputBox.Visibility = Visibility.Collapsed;

            // Index mapping: 0 = proposal, 1 = saved topic, 2 = free-text title. GetTopicTitle and
            // GetTopicId use the same mapping.
            if (SourceTypeComboBox.SelectedIndex == 0)
            {
                ProposalSelectComboBox.Visibility = Visibility.Visible;
            }
            else if (SourceTypeComboBox.SelectedIndex == 1)
            {
                TopicSelectComboBox.Visibility = Visibility.Visible;
            }
            else if (SourceTypeComboBox.SelectedIndex == 2)
            {
                TopicInputBox.Visibility = Visibility.Visible;
            }
        }

        // 题库选择
        private void TopicSelectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the chosen topic's title into the input box and makes it the shared current
            // topic. Items whose Tag is not a SavedTopicItem are ignored.
            var selectedItem = TopicSelectComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                var topic = selectedItem.Tag as SavedTopicItem;
                if (topic != null)
                {
                    TopicInputBox.Text = topic.Title;
                    TopicSelectionPage.CurrentTopic = topic;
                }
            }
        }

        // 模板卡片点击
        private void TemplateCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag string is the template id used by generation. Senders that are not a
            // Border, or have no Tag, are ignored.
            var border = sender as Border;
            if (border != null && border.Tag != null)
            {
                selectedTemplateId = border.Tag.ToString()!;
                HighlightSelectedTemplate(selectedTemplateId);
            }
        }

        // 高亮选中的模板
        private void HighlightSelectedTemplate(string templateId)
        {
            // Every Border in TemplateGrid whose Tag string equals the id gets the purple border
            // and background, and all others are reset. An unknown id leaves every card
            // unhighlighted.
            if (TemplateGrid == null) return;

            foreach (var child in TemplateGrid.Children)
            {
                if (child is Border border)
                {
                    var isSelected = border.Tag?.ToString() == templateId;
                    border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#7C3AED" : "#E5E7EB"));
                    border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#F5F3FF" : "#FFFFFF"));
                }
            }
        }

        // 初始化模板
        private void InitializeTemplates()
        {
            // Applies the highlight for the default template id on each load.
            HighlightSelectedTemplate(selectedTemplateId);
        }

        // 添加章节
        private void AddChapter_Click(object sender, RoutedEventArgs e)
        {
            // Appends a chapter numbered after the current count. With 3 chapters the new one is
            // "第4章", titled "新增章节 4", with a 2000-word target and an empty section list.
            if (currentProject == null)
            {
                MessageBox.Show("请先生成大纲！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var chapterCount = currentProject.Outline.Count;
            var newChapter = new OutlineNode
            {
                Type = OutlineNodeType.Chapter,
                Number = $"第{chapterCount + 1}章",
                Title = $"新增章节 {chapterCount + 1}",
                Description = "",
                WordTarget = 2000,
                Children = new List<OutlineNode>()
            };

            // The tree and statistics are rebuilt to show the new chapter.
            currentProject.Outline.Add(newChapter);
            RenderOutlineTree();
            UpdateStatistics();
        }

        // 开始写作
        private void StartWriting_Click(object sender, RoutedEventArgs e)
        {
            // Writing needs an outline. If the database status is neither OutlineConfirmed nor
            // Writing, including when there is no record, the user is asked whether to continue
            // anyway.
            if (currentProject == null)
            {
                MessageBox.Show("请先生成并确认大纲！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (dbProject?.Status != "OutlineConfirmed" && dbProject?.Status != "Writing")
            {
                var result = MessageBox.Show(
                    "大纲尚未确认，是否继续开始写作？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );
                if (result != MessageBoxResult.Yes) return;
            }

            // The outline is published before the writing tool opens, so the tool can read it.
            OutlineTemplateManager.CurrentProject = currentProject;
            // 打开论文写作工作台
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                Services.WindowManager.OpenToolWindow("PaperWriting", "论文写作");
            }
        }

        // 统计信息更新
        private void UpdateStatistics()
        {
            // Counts chapters, direct sections (a null child list counts as 0) and the sum of each
            // chapter's GetTotalWordTarget. Estimated pages assume 500 words per page, rounded up:
            // 12,300 words gives 24.6 → 25, shown in EstimatedTimeText.
            if (currentProject == null) return;

            var chapterCount = currentProject.Outline.Count;
            var sectionCount = currentProject.Outline.Sum(c => c.Children?.Count ?? 0);
            var totalWords = currentProject.Outline.Sum(c => c.GetTotalWordTarget());
            var estimatedPages = (int)Math.Ceiling(totalWords / 500.0);

            if (StatsText != null)
                StatsText.Text = $"共 {chapterCount} 章，{sectionCount} 节，目标字数: {totalWords:N0} 字";

            if (ChapterCountText != null)
                ChapterCountText.Text = chapterCount.ToString();

            if (TotalWordsText != null)
                TotalWordsText.Text = totalWords.ToString("N0");

            if (EstimatedTimeText != null)
                EstimatedTimeText.Text = estimatedPages.ToString();
        }

        // 获取题目标题
        private string? GetTopicTitle()
        {
            // Reads the title from the selected source. If the proposal or topic combo has no
            // usable item, it falls back to the current outline's title. The free-text source
            // returns the trimmed text even when empty, without that fallback.
            var sourceType = SourceTypeComboBox.SelectedIndex;
            if (sourceType == 0)
            {
                var selectedItem = ProposalSelectComboBox.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    var proposal = selectedItem.Tag as ProposalProject;
                    if (proposal != null)
                        return proposal.TopicTitle;
                }
            }
            else if (sourceType == 1)
            {
                var selectedItem = TopicSelectComboBox.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    var topic = selectedItem.Tag as SavedTopicItem;
                    if (topic != null)
                        return topic.Title;
                }
            }
            else if (sourceType == 2)
            {
                return TopicInputBox.Text.Trim();
            }
            return currentProject?.TopicTitle;
        }

        // 获取题目ID
        private string GetTopicId()
        {
            // A proposal gives its TopicId and a saved topic gives its Id. Otherwise the existing
            // record's Id is reused only when its title equals the current title. Failing that, a
            // fresh "proj_" + tick count id is made, so each such call returns a different id.
            var sourceType = SourceTypeComboBox.SelectedIndex;
            if (sourceType == 0)
            {
                var selectedItem = ProposalSelectComboBox.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    var proposal = selectedItem.Tag as ProposalProject;
                    if (proposal != null)
                        return proposal.TopicId;
                }
            }
            else if (sourceType == 1)
            {
                var selectedItem = TopicSelectComboBox.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    var topic = selectedItem.Tag as SavedTopicItem;
                    if (topic != null)
                        return topic.Id;
                }
            }
            if (dbProject != null && !string.IsNullOrEmpty(dbProject.Id) && dbProject.Title == GetTopicTitle())
                return dbProject.Id;
            return $"proj_{DateTime.Now.Ticks}";
        }

        // 打开配置窗口
        private void OpenConfig_Click(object sender, RoutedEventArgs e)
        {
            // After the configuration window closes with true, the prompt configuration is
            // reloaded so the next generation uses it. A failed reload shows the error and falls
            // back to defaults.
            var configWindow = new OutlineConfigWindow();
            if (configWindow.ShowDialog() == true)
            {
                // 配置已更新，重新加载
                try
                {
                    promptConfig = OutlinePromptConfig.Load();
                    MessageBox.Show("配置已更新！下次生成大纲时将使用新配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"加载配置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    promptConfig = new OutlinePromptConfig();
                }
            }
        }

        // AI生成大纲（旧版本，保留用于兼容）
        private Task GenerateOutlineByAI(string topicTitle, List<OutlineNode> outline)
        {
            return Task.CompletedTask;
        }

        // 调用DeepSeek API（普通模式）
        private async Task<string?> CallDeepSeekAPI(string prompt)
        {
            try
            {
                // A chat-completions style body with the configured model, a system message
                // holding the configured system prompt, the chapter prompt as the user message,
                // and temperature and token limits. Streaming is off.
                var requestBody = new
                {
                    model = promptConfig.ApiConfig.Model,
                    messages = new[]
                    {
                        new { role = "system", content = promptConfig.SystemPrompt },
                        new { role = "user", content = prompt }
                    },
                    temperature = promptConfig.ApiConfig.Temperature,
                    max_tokens = promptConfig.ApiConfig.MaxTokens,
                    stream = false
                };

                // The URL, bearer key and timeout all come from the prompt configuration.
                var response = await Services.HttpClientManager.PostJsonWithBearerAsync(
                    promptConfig.GetEffectiveApiUrl(),
                    requestBody,
                    promptConfig.GetEffectiveApiKey(),
                    TimeSpan.FromSeconds(promptConfig.ApiConfig.TimeoutSeconds)
                );

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(content);
                    // The reply is choices[0].message.content, trimmed. A missing property or an
                    // empty choices array throws into the catch, which returns the placeholder.
                    return doc.RootElement
                        .GetProperty("choices")[0]
                        .GetProperty("message")
                        .GetProperty("content")
                        .GetString()?.Trim();
                }
                else
                {
                    // On a non-success status the body is read and discarded, and the fixed
                    // placeholder is returned. ProcessSingleChapter recognizes it by exact match.
                    await response.Content.ReadAsStringAsync();
                    return "AI生成的描述...";
                }
            }
            catch (Exception)
            {
                // Any exception, including a timeout, gives the same placeholder.
                return "AI生成的描述...";
            }
        }

        // 调用DeepSeek API（流式模式）
        private async Task<string?> CallDeepSeekAPIStreaming(string prompt, Action<string>? onChunkReceived = null)
        {
            try
            {
                var requestBody = new
                {
                    model = promptConfig.ApiConfig.Model,
                    messages = new[]
                    {
                        new { role = "system", content = promptConfig.SystemPrompt },
                        new { role = "user", content = prompt }
                    },
                    temperature = promptConfig.ApiConfig.Temperature,
                    max_tokens = promptConfig.ApiConfig.MaxTokens,
                    stream = true
                };

                // For streaming, the request is built by hand so HttpClientManager.SendAsync can
                // be called with ResponseHeadersRead, which returns once the headers arrive and
                // lets the body be read as it streams in.
                var json = JsonSerializer.Serialize(requestBody);
                var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    promptConfig.GetEffectiveApiUrl()
                )
                {
                    Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
                };

                // The bearer header is added without header validation.
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + promptConfig.GetEffectiveApiKey());

                var response = await Services.HttpClientManager.SendAsync(
                    request,
                    TimeSpan.FromSeconds(promptConfig.ApiConfig.TimeoutSeconds),
                    HttpCompletionOption.ResponseHeadersRead
                );

                if (response.IsSuccessStatusCode)
                {
                    var resultBuilder = new System.Text.StringBuilder();

                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream);

                    string? line;
                    // The body is read as server-sent events, one line at a time. Blank lines and
                    // lines without the "data: " prefix are skipped, and the "[DONE]" marker ends
                    // the loop.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        if (line.StartsWith("data: "))
                        {
                            // Substring(6) removes the six-character "data: " prefix before
                            // parsing the JSON.
                            var jsonStr = line.Substring(6).Trim();
                            if (jsonStr == "[DONE]")
                                break;

                            try
                            {
                                using var doc = JsonDocument.Parse(jsonStr);
                                var root = doc.RootElement;
                                // Text arrives in choices[0].delta.content. Chunks with no content
                                // or an empty string are skipped, and the rest are appended in
                                // arrival order.
                                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                                {
                                    var delta = choices[0].GetProperty("delta");
                                    if (delta.TryGetProperty("content", out var contentElement))
                                    {
                                        var chunk = contentElement.GetString();
                                        if (!string.IsNullOrEmpty(chunk))
                                        {
                                            resultBuilder.Append(chunk);
                                            onChunkReceived?.Invoke(chunk);
                                        }
                                    }
                                }
                            }
                            catch (JsonException)
                            {
                                // 忽略无法解析的行
                            }
                        }
                    }

                    // Returns the trimmed concatenation. If no content chunk arrived this is "",
                    // which ProcessSingleChapter replaces with the default paragraph.
                    return resultBuilder.ToString().Trim();
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                    // A non-success status returns the same placeholder as the non-streaming
                    // method, so both modes share the fallback in ProcessSingleChapter.
                    return "AI生成的描述...";
                }
            }
            catch (Exception)
            {
                // Any exception during the request or while reading the stream drops the text
                // collected so far and returns the placeholder.
                return "AI生成的描述...";
            }
        }
    }
}
