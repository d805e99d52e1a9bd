/*
 * Runs topic generation against a queued JSON array reply and reads the two topics back as
 * TopicItem. It then stores the first topic as a memory, reads back its project context and
 * summary, and deletes the project so no context remains.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Tests;

public class TopicTests
{
    [Fact]
    public async Task GeneratedTopics_AreParsed_StoredInMemory_AndDeleted()
    {
        Standin.UseLlm();
        // Clearing first makes the array the next reply the service receives.
        await Standin.ClearRepliesAsync();
        await Standin.QueueReplyAsync("""
            [{"title":"基于迁移学习的小样本垃圾分类识别","description":"采集校园垃圾图片，比较微调与原型网络。","innovation":"小样本场景","difficulty":"中等"},
             {"title":"课堂视频中的学生专注度检测","description":"用姿态估计判断专注状态。","innovation":"应用创新","difficulty":"简单"}]
            """);

        // MCP ai_topic_selection 走与 TopicSelectionPage 相同的 topic_selection 模板；页面按不区分大小写解析为 TopicItem
        var r = await new AiTopicSelectionService().ExecuteAsync("计算机科学", "图像识别", "本科");
        Assert.True(r.Success, r.Message);
        // Round-tripping Data through JSON reads its result property without naming Data's type.
        var topics = JsonSerializer.SerializeToElement(r.Data).GetProperty("result")
            .Deserialize<List<TopicItem>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal(2, topics.Count);
        Assert.Equal("中等", topics[0].Difficulty);

        // 保存选题记忆（TopicSelectionPage）→ SQLite；读回；「我的选题」删除（TopicListPage）
        var id = Guid.NewGuid().ToString();
        await MemoryManager.SaveTopicMemoryAsync(id, topics[0].Title, topics[0].Description, "图像识别", topics[0].Difficulty);
        var context = Assert.Single(await ProjectManager.GetContextAsync(id));
        Assert.Contains(topics[0].Title, context);
        var summary = Assert.Single(await MemoryManager.GetMemorySummaryAsync(id));
        Assert.Equal("选题确定", summary.Type);

        await ProjectManager.DeleteProjectAsync(id);
        Assert.Empty(await ProjectManager.GetContextAsync(id));
    }
}
