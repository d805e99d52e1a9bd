// LLM Provider 的作业：四个 Provider 对 LLM 替身的普通与流式回复；API 设置保存后按设置注册 Provider
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// Each provider is pointed at Standin.Url. When no reply is queued, the content that comes back
/// equals the last user message, which is what the plain-reply assertions rely on.
/// </summary>
public class ProviderTests
{
    /// <summary>
    /// These names must match each provider's Name property exactly.
    /// </summary>
    public static TheoryData<string> ProviderNames => new() { "DeepSeek", "OpenAI", "AzureOpenAI", "CustomOpenAI" };

    // DeepSeek / OpenAI 经可选 URL 参数、Azure 经 endpoint、自定义接口经 Base URL 指向替身
    private static IAiProvider Create(string name) => name switch
    {
        "DeepSeek" => new DeepSeekProvider("sk-test", Standin.Url + "/v1/chat/completions"),
        "OpenAI" => new OpenAiProvider("sk-test", Standin.Url + "/v1/chat/completions"),
        "AzureOpenAI" => new AzureOpenAiProvider(Standin.Url, "az-test", "paper-gpt"),
        _ => new CustomOpenAiProvider(Standin.Url + "/v1", "", "local-model")
    };

    /// <summary>
    /// Builds a request with a system message followed by a user message; the question is always
    /// the last message.
    /// </summary>
    private static AiRequest Ask(string model, string question) => new()
    {
        Model = model,
        Messages = { new() { Role = "system", Content = "你是学术写作助手" }, new() { Role = "user", Content = question } }
    };

    [Theory, MemberData(nameof(ProviderNames))]
    public async Task Provider_RepliesPlainAndStreamed(string name)
    {
        var provider = Create(name);
        Assert.Equal(name, provider.Name);
        // Clears any queued replies so the plain request gets the question echoed back.
        await Standin.ClearRepliesAsync();

        var plain = await provider.SendAsync(Ask(provider.SupportedModels[0], "请概括本文的研究方法"));
        Assert.True(plain.Success, plain.ErrorMessage);
        // With nothing queued, the content equals the question and the finish reason is "stop".
        Assert.Equal(("请概括本文的研究方法", "stop"), (plain.Content, plain.FinishReason));
        Assert.True(plain.TotalTokens > 0);

        const string reply = "本研究采用问卷调查与半结构化访谈相结合的混合研究方法，样本量为 120。";
        // The queued reply is used by the streaming call that follows.
        await Standin.QueueReplyAsync(reply);
        var chunks = new List<string>();
        var streamed = await provider.SendStreamingAsync(Ask(provider.SupportedModels[0], "研究方法？"), chunks.Add);
        Assert.True(streamed.Success, streamed.ErrorMessage);
        // More than one chunk proves the reply really arrived in pieces, and joining them in order
        // must rebuild it exactly.
        Assert.True(chunks.Count > 1);
        Assert.Equal(reply, string.Concat(chunks));
        Assert.True(streamed.TotalTokens > 0);
    }

    [Fact]
    public async Task ApiSettings_SavedThenProvidersRegisteredFromIt()
    {
        var original = ApiSettings.Load();
        // Snapshots each registered provider with its default flag, so the factory can be rebuilt
        // as it was in finally.
        var registered = AiProviderFactory.GetAvailableProviders().Select(p => (AiProviderFactory.Get(p.Name)!, p.IsDefault)).ToList();
        try
        {
            // ApiSettingsPage：选择自定义接口、自有 Key、OpenAI 模型后保存
            var page = ApiSettings.Load();
            page.DefaultProvider = "CustomOpenAI";
            page.KeySource = "user";
            // A whitespace-only DeepSeek key counts as no key, so GetApiKey returns null for it
            // further down.
            page.DeepSeekApiKey = " ";
            page.OpenAiApiKey = "sk-own";
            page.OpenAiModel = "gpt-5.4-mini";
            page.CustomApiUrl = Standin.Url + "/v1";
            page.CustomModelName = "local-model";
            page.CustomApiKey = "";
            page.Save();

            // 下次启动：App.RegisterUserProviders（空白 Key 不注册），再 SetDefault(DefaultProvider)
            var settings = ApiSettings.Load();
            Assert.True(settings.IsUserKey);
            Assert.Null(settings.GetApiKey("DeepSeek"));
            // The no-argument GetSelectedModel follows DefaultProvider (CustomOpenAI), while the
            // named overload returns the OpenAI model.
            Assert.Equal(("local-model", "gpt-5.4-mini"), (settings.GetSelectedModel(), settings.GetSelectedModel("OpenAI")));
            AiProviderFactory.Clear();
            // OpenAI is registered as the default first; SetDefault then has to switch the default
            // to CustomOpenAI and returns true only if that name is registered.
            AiProviderFactory.Register(new OpenAiProvider(settings.GetApiKey("OpenAI")!), isDefault: true);
            AiProviderFactory.Register(new CustomOpenAiProvider(settings.CustomApiUrl, settings.CustomApiKey, settings.CustomModelName));
            Assert.True(AiProviderFactory.SetDefault(settings.DefaultProvider));

            await Standin.ClearRepliesAsync();
            var reply = await AiProviderFactory.Default.SendAsync(Ask(settings.GetSelectedModel(), "Reply with just 'OK'."));
            Assert.True(reply.Success, reply.ErrorMessage);
            // The reply echoes the question, which shows the request went through the custom
            // provider's Base URL.
            Assert.Equal("Reply with just 'OK'.", reply.Content);
        }
        finally
        {
            original.Save();
            AiProviderFactory.Clear();
            // Restores the snapshot, including which provider was the default.
            foreach (var (provider, isDefault) in registered) AiProviderFactory.Register(provider, isDefault);
        }
    }
}
