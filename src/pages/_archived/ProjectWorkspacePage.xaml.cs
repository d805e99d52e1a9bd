/*
 * Hosts one PaperProject as it moves through the stages Topic → Proposal → Outline → Writing →
 * Completed. The header shows the stage name, progress and next-step button. LoadCurrentStage
 * fills a static "current" slot from the project's saved JSON: TopicSelectionPage.CurrentTopic,
 * ProposalProjectManager.CurrentProject or OutlineTemplateManager.CurrentProject. It then places
 * the matching stage page in StageFrame. SyncAndSaveCurrentStageData copies that slot back into
 * _project and saves it. It must run before the stage changes or the user leaves, or the edits
 * held in the static slot are not written to the project.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 项目工作区页面 - 单个项目的主页面
    /// </summary>
    public partial class ProjectWorkspacePage : UserControl
    {
        /// <summary>
        /// This is the project being edited. Every stage reads its data from this object and writes
        /// back into it before ProjectManager saves it.
        /// </summary>
        private PaperProject _project;

        public ProjectWorkspacePage(PaperProject project)
        {
            InitializeComponent();
            _project = project;
            UpdateProjectHeader();
            // LoadCurrentStage is async void, so for the Proposal stage the frame content may be
            // set after the constructor returns.
            LoadCurrentStage();
        }

        /// <summary>
        /// 更新项目标题和进度
        /// </summary>
        private void UpdateProjectHeader()
        {
            ProjectTitleText.Text = _project.Title;
            TotalProgressBar.Value = _project.TotalProgress;
            // The int cast drops any fraction, so a progress of 62.9 shows as "62%".
            ProgressPercentageText.Text = $"{(int)_project.TotalProgress}%";

            // 更新阶段徽章
            StageBadgeText.Text = _project.CurrentStage switch
            {
                "Topic" => "AI 智能选题",
                "Proposal" => "开题报告生成",
                "Outline" => "论文大纲设计",
                "Writing" => "论文编写阶段",
                "Completed" => "已完成",
                _ => _project.CurrentStage
            };

            // 更新下一步按钮文字
            if (_project.CurrentStage == "Completed")
            {
                // Hiding the button at Completed means NextStage_Click cannot be triggered from
                // the UI once the project is finished.
                NextStageBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                NextStageBtn.Visibility = Visibility.Visible;
                NextStageBtn.Content = _project.CurrentStage switch
                {
                    "Topic" => "进入开题报告 →",
                    "Proposal" => "进入大纲设计 →",
                    "Outline" => "进入论文编写 →",
                    "Writing" => "完成论文 →",
                    _ => "下一阶段 →"
                };
            }
        }

        /// <summary>
        /// 加载当前阶段页面
        /// </summary>
        private async void LoadCurrentStage()
        {
            // In each branch the static slot is filled before the stage page is created, so the
            // page is built after its data is in place.
            switch (_project.CurrentStage)
            {
                case "Topic":
                    // 恢复选题数据
                    if (!string.IsNullOrEmpty(_project.TopicData))
                    {
                        var topic = JsonSerializer.Deserialize<SavedTopicItem>(_project.TopicData);
                        TopicSelectionPage.CurrentTopic = topic;
                    }
                    else
                    {
                        // Clearing the slot stops a topic left over from a previously opened
                        // project from appearing in this one.
                        TopicSelectionPage.CurrentTopic = null;
                    }
                    StageFrame.Content = new TopicSelectionPage();
                    break;

                case "Proposal":
                    // 先尝试从开题报告页面的独立存储读取
                    var proposalData = await ProjectManager.GetProposalProjectByIdAsync(_project.Id);
                    if (proposalData != null)
                    {
                        ProposalProjectManager.CurrentProject = proposalData;
                    }
                    else if (!string.IsNullOrEmpty(_project.ProposalData))
                    {
                        ProposalProjectManager.CurrentProject = JsonSerializer.Deserialize<ProposalProject>(_project.ProposalData);
                    }
                    else
                    {
                        ProposalProjectManager.CurrentProject = new ProposalProject
                        {
                            Id = _project.Id,
                            TopicTitle = _project.Title
                        };
                    }
                    StageFrame.Content = new ProposalWritingPage();
                    break;

                // These three stages share the outline loading. Only "Outline" shows the design
                // page; "Writing" and "Completed" both show the writing page.
                case "Outline":
                case "Writing":
                case "Completed":
                    // 加载大纲数据到OutlineTemplateManager
                    if (!string.IsNullOrEmpty(_project.OutlineData))
                    {
                        var outline = JsonSerializer.Deserialize<List<OutlineNode>>(_project.OutlineData);
                        OutlineTemplateManager.CurrentProject = new OutlineProject
                        {
                            TopicId = _project.Id,
                            TopicTitle = _project.Title,
                            Outline = outline
                        };
                    }
                    else
                    {
                        // With no saved outline, the OutlineProject is created without an Outline,
                        // so the stage page starts from an empty outline.
                        OutlineTemplateManager.CurrentProject = new OutlineProject
                        {
                            TopicId = _project.Id,
                            TopicTitle = _project.Title
                        };
                    }
                    if (_project.CurrentStage == "Outline")
                    {
                        StageFrame.Content = new OutlineDesignPage();
                    }
                    else
                    {
                        StageFrame.Content = new PaperWritingPage();
                    }
                    break;

                default:
                    // 未知阶段，默认进入论文编写阶段
                    MessageBox.Show($"未知的项目阶段：{_project.CurrentStage}\n\n将默认进入论文编写阶段。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The default case repeats the Writing branch after telling the user that the
                    // stage name was not recognised.
                    if (!string.IsNullOrEmpty(_project.OutlineData))
                    {
                        var outline = JsonSerializer.Deserialize<List<OutlineNode>>(_project.OutlineData);
                        OutlineTemplateManager.CurrentProject = new OutlineProject
                        {
                            TopicId = _project.Id,
                            TopicTitle = _project.Title,
                            Outline = outline
                        };
                    }
                    else
                    {
                        OutlineTemplateManager.CurrentProject = new OutlineProject
                        {
                            TopicId = _project.Id,
                            TopicTitle = _project.Title
                        };
                    }
                    StageFrame.Content = new PaperWritingPage();
                    break;
            }
        }

        /// <summary>
        /// 返回按钮
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.OpenToolWindow("ProjectList", "我的项目");
        }

        /// <summary>
        /// 自动保存选题数据
        /// </summary>
        public async System.Threading.Tasks.Task AutoSaveFromTopicSelection()
        {
            // Nothing is saved unless a topic with a non-empty title exists. Difficulty is
            // overwritten only when the topic supplies a value, so a blank value keeps the stored
            // one.
            if (TopicSelectionPage.CurrentTopic != null && !string.IsNullOrEmpty(TopicSelectionPage.CurrentTopic.Title))
            {
                _project.Title = TopicSelectionPage.CurrentTopic.Title;
                _project.TopicData = JsonSerializer.Serialize(TopicSelectionPage.CurrentTopic);
                _project.LastUpdateTime = DateTime.Now;
                // 同步更新难度
                if (!string.IsNullOrEmpty(TopicSelectionPage.CurrentTopic.Difficulty))
                {
                    _project.Difficulty = TopicSelectionPage.CurrentTopic.Difficulty;
                }
                await ProjectManager.SaveProjectAsync(_project);
                UpdateProjectHeader();
            }
        }

        /// <summary>
        /// 保存并关闭 - 保存数据后返回项目列表
        /// </summary>
        private async void SaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            // The save is awaited before navigating, so the project list opens only after the
            // write has finished.
            await SyncAndSaveCurrentStageData();
            Back_Click(sender, e);
        }

        /// <summary>
        /// 下一阶段按钮
        /// </summary>
        private async void NextStage_Click(object sender, RoutedEventArgs e)
        {
            await SyncAndSaveCurrentStageData();

            // 计算下一阶段
            string nextStage = _project.CurrentStage switch
            {
                "Topic" => "Proposal",
                "Proposal" => "Outline",
                "Outline" => "Writing",
                "Writing" => "Completed",
                _ => "Completed"
            };

            // At "Completed" the next stage equals the current one, so the project was already
            // saved by the sync call and nothing else changes.
            if (nextStage != _project.CurrentStage)
            {
                _project.CurrentStage = nextStage;
                // Progress is fixed for each stage rather than accumulated. Moving to "Writing"
                // sets it to 75, whatever its earlier value was.
                _project.TotalProgress = nextStage switch
                {
                    "Proposal" => 25,
                    "Outline" => 50,
                    "Writing" => 75,
                    "Completed" => 100,
                    _ => _project.TotalProgress
                };
                // This second save stores the new stage and progress. The earlier sync saved the
                // data of the old stage.
                await ProjectManager.SaveProjectAsync(_project);

                // 更新界面并加载下一阶段
                UpdateProjectHeader();
                // The next stage is loaded again from _project's JSON fields, which the sync step
                // has just updated.
                LoadCurrentStage();
            }
        }

        /// <summary>
        /// 同步当前阶段的数据到项目并保存
        /// </summary>
        private async System.Threading.Tasks.Task SyncAndSaveCurrentStageData()
        {
            // 根据当前阶段同步数据到 _project
            switch (_project.CurrentStage)
            {
                case "Topic":
                    // 同步选题
                    if (TopicSelectionPage.CurrentTopic != null && !string.IsNullOrEmpty(TopicSelectionPage.CurrentTopic.Title))
                    {
                        _project.Title = TopicSelectionPage.CurrentTopic.Title;
                        _project.TopicData = JsonSerializer.Serialize(TopicSelectionPage.CurrentTopic);
                    }
                    break;
                case "Proposal":
                    if (ProposalProjectManager.CurrentProject != null)
                    {
                        // 同步标题
                        if (!string.IsNullOrEmpty(ProposalProjectManager.CurrentProject.TopicTitle))
                        {
                            _project.Title = ProposalProjectManager.CurrentProject.TopicTitle;
                        }
                        // The whole proposal is serialized even when its title is empty. Only the
                        // title copy is skipped in that case.
                        _project.ProposalData = JsonSerializer.Serialize(ProposalProjectManager.CurrentProject);
                    }
                    break;
                case "Outline":
                case "Writing":
                case "Completed":
                // The default shares the outline branch, matching LoadCurrentStage, which opens
                // the writing page for unknown stages.
                default:
                    if (OutlineTemplateManager.CurrentProject != null)
                    {
                        // 同步标题
                        if (!string.IsNullOrEmpty(OutlineTemplateManager.CurrentProject.TopicTitle))
                        {
                            _project.Title = OutlineTemplateManager.CurrentProject.TopicTitle;
                        }
                        // A null Outline keeps the previously stored OutlineData instead of
                        // writing "null" over it.
                        if (OutlineTemplateManager.CurrentProject.Outline != null)
                        {
                            _project.OutlineData = JsonSerializer.Serialize(OutlineTemplateManager.CurrentProject.Outline);
                        }
                    }
                    break;
            }

            // 保存项目
            _project.LastUpdateTime = DateTime.Now;
            // LastUpdateTime is stamped and the project saved even when no stage data was copied.
            await ProjectManager.SaveProjectAsync(_project);

            // 更新 UI
            UpdateProjectHeader();
        }
    }
}
