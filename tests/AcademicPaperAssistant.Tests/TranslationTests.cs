/*
 * Checks Word translation. A five-paragraph .docx is split into paragraphs, and each non-blank one
 * is translated with a queued reply. The export must put each translation into its own paragraph
 * with that paragraph's run formatting. The second test wraps an OpenAI provider to record the
 * model sent and checks it is the one chosen in API settings.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class TranslationTests
{
    [Fact]
    public async Task Docx_IsTranslatedPerParagraph_AndExportKeepsEachParagraphsFormatting()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        var dir = Standin.NewDir();
        // FontSize values are half-points, so 32, 24 and 21 are 16pt, 12pt and 10.5pt. The last
        // paragraph holds only a PAGE field.
        var src = TestDocx.Build(Path.Combine(dir, "source.docx"),
            TestDocx.Para("研究背景", "Heading1", new W.RunProperties(new W.Bold(), new W.FontSize { Val = "32" })),
            TestDocx.Para("本文讨论小样本图像识别。", null, new W.RunProperties(new W.FontSize { Val = "24" })),
            TestDocx.Para(""),
            TestDocx.Para("实验结果表明方法有效。", null, new W.RunProperties(new W.Italic(), new W.FontSize { Val = "21" })),
            new W.Paragraph(new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.Begin }),
                new W.Run(new W.FieldCode(" PAGE ")), new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.End })));

        // 与 WordTranslationPage 相同：提取段落 → 非空段落逐段走 translation 模板 → 导出（页面并行，这里按序以对上排队的回复）
        var paragraphs = WordTranslationService.ExtractParagraphsOnly(src);
        // Four replies for the four non-blank paragraphs, in order: heading, body, italic line,
        // and the field paragraph, whose " PAGE " text is also sent.
        var replies = new[] { "Research Background", "This paper discusses few-shot image recognition.", "The experiments show the method works.", "Page" };
        foreach (var reply in replies) await Standin.QueueReplyAsync(reply);
        // Translating one paragraph at a time keeps each queued reply paired with its paragraph.
        foreach (var p in paragraphs.Where(p => !string.IsNullOrWhiteSpace(p.Text)))
        {
            var r = await WordTranslationService.TranslateSingleParagraphAsync(p.Text, "英语");
            Assert.True(r.Success, r.ErrorMessage);
            p.TranslatedText = r.TranslatedText;
        }

        var dst = Path.Combine(dir, "translated.docx");
        await WordTranslationService.ExportTranslatedDocumentAsync(src, dst, paragraphs);
        var output = TestDocx.Paragraphs(dst);
        // The empty paragraph stays empty, and the field paragraph keeps its field code rather
        // than the "Page" reply.
        Assert.Equal(new[] { replies[0], replies[1], "", replies[2], " PAGE " }, output.Select(p => p.InnerText));
        // Takes the first run of each of the first four paragraphs. Index 2 is the empty paragraph
        // and is not checked.
        var props = output.Take(4).Select(p => p.GetFirstChild<W.Run>()?.RunProperties).ToList();
        Assert.NotNull(props[0]!.Bold);
        Assert.Equal("32", props[0]!.FontSize!.Val!.Value);
        Assert.Null(props[1]!.Bold);
        Assert.Equal("24", props[1]!.FontSize!.Val!.Value);
        Assert.NotNull(props[3]!.Italic);
        Assert.Equal("21", props[3]!.FontSize!.Val!.Value);
    }

    [Fact]
    public async Task Translation_SendsModelSelectedInApiSettings_NotTemplateModel()
    {
        Standin.UseLlm();
        // ApiSettings are saved and the default provider is global, so the finally block calls
        // UseLlm to put the stub back for later tests.
        try
        {
            // API 设置：选择 OpenAI 与其模型（Provider 指向 LLM 替身，记录送出的 model）
            var settings = ApiSettings.Load();
            settings.DefaultProvider = "OpenAI";
            settings.OpenAiModel = "gpt-5.4-mini";
            settings.Save();
            // Points the real OpenAI provider at the stub's chat completions endpoint and wraps it
            // to log request models.
            var openAi = new ModelRecorder(new OpenAiProvider("sk-test", Standin.Url + "/v1/chat/completions"));
            AiProviderFactory.Register(openAi, isDefault: true);
            // With an empty queue the stub echoes the prompt, which is enough for a successful
            // reply.
            await Standin.ClearRepliesAsync();

            var r = await WordTranslationService.TranslateSingleParagraphAsync("研究背景", "英语");
            Assert.True(r.Success, r.ErrorMessage);
            Assert.Equal("gpt-5.4-mini", Assert.Single(openAi.Models));
        }
        finally
        {
            Standin.UseLlm();
        }
    }

    /// <summary>
    /// Forwards every member to the wrapped provider and records request.Model only in SendAsync;
    /// streaming calls are not logged.
    /// </summary>
    private sealed class ModelRecorder(IAiProvider inner) : IAiProvider
    {
        public List<string> Models { get; } = new();
        public string Name => inner.Name;
        public IReadOnlyList<string> SupportedModels => inner.SupportedModels;
        public bool SupportVision => inner.SupportVision;
        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default) { Models.Add(request.Model); return inner.SendAsync(request, ct); }
        public Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default) => inner.SendStreamingAsync(request, onChunk, ct);
    }
}
