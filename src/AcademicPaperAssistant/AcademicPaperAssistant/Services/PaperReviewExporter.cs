/*
 * Writes review results into Word files as native comments using the Open XML SDK.
 * AddCommentsToWord opens an existing file for editing and strips earlier comment markup and the
 * comments part. It then snapshots the body's top-level paragraphs and their plain text. Each
 * result flagged with issues is resolved to one of those paragraphs by FindMatchingParagraphIndex,
 * and AddCommentToParagraph anchors a comment there. CreateNewWordWithComments instead builds a
 * new file from the paragraph texts and anchors comments directly by ParagraphIndex. In both
 * paths, comment ids count up from 1 and tie each comment to its range markers and reference run.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 论文评审结果导出服务 - 使用 OpenXml 迄今直接修改 Word 文档
    /// </summary>
    public class PaperReviewExporter
    {
        /// <summary>
        /// Log sink for progress and failures; the constructor swaps a null argument for a no-op
        /// delegate, so this is never null after construction.
        /// </summary>
        private readonly Action<string>? _log;

        public PaperReviewExporter(Action<string>? log = null)
        {
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// 直接在原文中添加批注（仅保留修改意见）
        /// </summary>
        public void AddCommentsToWord(string filePath, List<ReviewResult> reviewResults,
            List<ParagraphInfo> paragraphs, string teacherName)
        {
            _log?.Invoke($"开始导出批注，总评审结果数: {reviewResults.Count}");
            _log?.Invoke($"其中有问题的结果数: {reviewResults.Count(r => r.HasIssues)}");

            // Opened as editable, so every change below is written back into the same file.
            using (var doc = WordprocessingDocument.Open(filePath, true))
            {
                var mainPart = doc.MainDocumentPart;
                // The null-forgiving operators mean a package without a main part, document or
                // body throws here rather than being skipped.
                var body = mainPart!.Document!.Body!;

                // Clearing first matters because ids restart at 1 below; leftover markers from an
                // earlier export would otherwise share ids with the new comments.
                ClearExistingComments(doc, mainPart, body);
                // A fresh, empty comments part is created and saved before any comment is
                // appended.
                var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
                commentsPart.Comments = new Comments();
                commentsPart.Comments.Save();

                // Only direct children of the body are listed, so paragraphs nested in tables are
                // not targets; every index returned by FindMatchingParagraphIndex is a position in
                // this list.
                var paraList = body.Elements<Paragraph>().ToList();
                _log?.Invoke($"文档中共有 {paraList.Count} 个段落");

                var paraTextList = new List<string>();
                foreach (var para in paraList)
                {
                    // Text is extracted without comment-reference runs so the later substring
                    // matching sees only the paragraph's own words.
                    paraTextList.Add(ExtractParagraphTextWithoutComments(para));
                }

                // The id is consumed only when a comment is actually added, so ids stay
                // consecutive even when some results fail.
                int commentId = 1;
                int successCount = 0;
                int failedCount = 0;

                foreach (var result in reviewResults.Where(r => r.HasIssues))
                {
                    try
                    {
                        int targetParaIndex = FindMatchingParagraphIndex(result, paragraphs, paraTextList);

                        // The bounds check also rejects the -1 that FindMatchingParagraphIndex
                        // returns when no strategy applies.
                        if (targetParaIndex >= 0 && targetParaIndex < paraList.Count)
                        {
                            AddCommentToParagraph(commentsPart, paraList[targetParaIndex], result, teacherName, commentId++);
                            successCount++;
                            _log?.Invoke($"[成功] 添加批注到段落 {targetParaIndex}: {result.OriginalText.Substring(0, Math.Min(30, result.OriginalText.Length))}");
                        }
                        else
                        {
                            failedCount++;
                            _log?.Invoke($"[失败] 未找到匹配的段落: {result.OriginalText.Substring(0, Math.Min(30, result.OriginalText.Length))}...");
                        }
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        _log?.Invoke($"[异常] 添加批注失败 (索引{result.ParagraphIndex}): {ex.Message}");
                    }
                }

                // The comments part is saved before the main document, which now holds the range
                // markers that refer to it.
                commentsPart.Comments.Save();
                mainPart.Document.Save();
                _log?.Invoke($"导出完成！成功: {successCount} 条，失败: {failedCount} 条");
            }
        }

        /// <summary>
        /// 清空原有批注（删除批注部件及段落中的批注标记）
        /// </summary>
        private void ClearExistingComments(WordprocessingDocument doc, MainDocumentPart mainPart, Body body)
        {
            // Any exception during clearing is only logged, so the export continues with whatever
            // markup remains.
            try
            {
                _log?.Invoke("开始清空原有批注...");

                if (mainPart.WordprocessingCommentsPart != null)
                {
                    // Deleting the part drops every existing comment body together with the part's
                    // relationship from the main part.
                    mainPart.DeletePart(mainPart.WordprocessingCommentsPart);
                    _log?.Invoke("已删除 CommentsPart");
                }

                int removedCount = 0;
                // Descendants also reaches paragraphs inside tables, unlike the body-level list
                // used for placing comments.
                foreach (var para in body.Descendants<Paragraph>().ToList())
                {
                    // Only markers that are direct children of the paragraph are examined here.
                    var rangeStarts = para.Elements<CommentRangeStart>().ToList();
                    foreach (var rs in rangeStarts)
                    {
                        rs.Remove();
                        removedCount++;
                    }

                    var rangeEnds = para.Elements<CommentRangeEnd>().ToList();
                    foreach (var re in rangeEnds)
                    {
                        re.Remove();
                        removedCount++;
                    }

                    var runs = para.Elements<Run>().ToList();
                    foreach (var run in runs)
                    {
                        // A run holding a comment reference is removed whole, including any other
                        // content in that run.
                        var hasCommentRef = run.Descendants<CommentReference>().Any();
                        if (hasCommentRef)
                        {
                            run.Remove();
                            removedCount++;
                        }
                    }
                }

                _log?.Invoke($"已清空 {removedCount} 个批注标记");
            }
            catch (Exception ex)
            {
                _log?.Invoke($"清空批注时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 多种方式查找匹配的段落索引
        /// </summary>
        private int FindMatchingParagraphIndex(ReviewResult result, List<ParagraphInfo> paragraphs, List<string> paraTextList)
        {
            // First strategy: trust the WordDocumentIndex recorded for the reviewed paragraph when
            // it falls inside the current document.
            if (result.ParagraphIndex >= 0 && result.ParagraphIndex < paragraphs.Count)
            {
                var para = paragraphs[result.ParagraphIndex];
                if (para.WordDocumentIndex >= 0 && para.WordDocumentIndex < paraTextList.Count)
                {
                    _log?.Invoke($"使用 WordDocumentIndex 定位: {para.WordDocumentIndex}");
                    return para.WordDocumentIndex;
                }
            }

            // Second strategy: search for the first 30 characters of the reviewed paragraph's
            // trimmed text, but only when it has at least 10 characters; for a 50-character
            // paragraph only its first 30 are matched, ordinally, and the first containing
            // paragraph wins.
            if (result.ParagraphIndex >= 0 && result.ParagraphIndex < paragraphs.Count)
            {
                var paraText = paragraphs[result.ParagraphIndex].Text.Trim();
                if (!string.IsNullOrWhiteSpace(paraText) && paraText.Length >= 10)
                {
                    var searchText = paraText.Substring(0, Math.Min(30, paraText.Length));
                    for (int i = 0; i < paraTextList.Count; i++)
                    {
                        if (paraTextList[i].Contains(searchText, StringComparison.Ordinal))
                        {
                            _log?.Invoke($"使用 paragraphIndex+内容匹配到段落 {i}");
                            return i;
                        }
                    }
                }
            }

            // Third strategy: the same prefix search using the result's OriginalText, trimmed
            // before and after taking up to 30 characters.
            if (!string.IsNullOrWhiteSpace(result.OriginalText))
            {
                var searchText = result.OriginalText.Trim();
                var actualSearchLen = Math.Min(30, searchText.Length);
                for (int i = 0; i < paraTextList.Count; i++)
                {
                    if (paraTextList[i].Contains(searchText.Substring(0, actualSearchLen).Trim(), StringComparison.Ordinal))
                    {
                        _log?.Invoke($"使用内容搜索匹配到段落 {i}");
                        return i;
                    }
                }
            }

            // Last resort: map the result's relative position onto the document. Example:
            // ParagraphIndex 40 of 100 paragraphs gives 0.40, and 0.40 × 250 document paragraphs
            // gives 100. A negative or too-large index is clamped to the first or last paragraph,
            // so -1 is returned only when either list is empty.
            if (paragraphs.Count > 0 && paraTextList.Count > 0)
            {
                var relativeIndex = (double)result.ParagraphIndex / paragraphs.Count;
                var estimatedDocIndex = (int)(relativeIndex * paraTextList.Count);
                estimatedDocIndex = Math.Clamp(estimatedDocIndex, 0, paraTextList.Count - 1);
                _log?.Invoke($"使用比例近似匹配: 段落 {estimatedDocIndex} (比例 {relativeIndex:F2})");
                return estimatedDocIndex;
            }

            return -1;
        }

        /// <summary>
        /// 在段落中添加批注
        /// </summary>
        private void AddCommentToParagraph(WordprocessingCommentsPart commentsPart, Paragraph para, ReviewResult result, string teacherName, int commentId)
        {
            // Comments was set by AddCommentsToWord before any call here, which the null-forgiving
            // operator relies on.
            var comments = commentsPart.Comments!;

            // Initials are the first two characters of the name, or fewer for a shorter name; an
            // empty name yields empty initials. Date is local time.
            var comment = new Comment
            {
                Id = commentId.ToString(),
                Author = teacherName,
                Initials = teacherName.Substring(0, Math.Min(2, teacherName.Length)),
                Date = DateTime.Now
            };

            // The comment body is a single paragraph of the form "[IssueType] Comment".
            var textPara = new Paragraph();
            textPara.Append(new Run(new OpenXmlElement[]
            {
                new Text($"[{result.IssueType}] {result.Comment}")
            }));

            comment.Append(textPara);
            comments.Append(comment);

            // Start, end and reference all carry the same id as the comment body; this shared id
            // is what links them to each other.
            var commentRangeStart = new CommentRangeStart { Id = commentId.ToString() };
            var commentRangeEnd = new CommentRangeEnd { Id = commentId.ToString() };
            var commentRef = new Run(new OpenXmlElement[]
            {
                new CommentReference { Id = commentId.ToString() }
            });

            // The range start goes after the paragraph properties because those must stay the
            // paragraph's first child. The end marker and reference run are appended last, so the
            // comment spans the whole paragraph.
            if (para.ParagraphProperties != null)
                para.InsertAfter(commentRangeStart, para.ParagraphProperties);
            else
                para.InsertBefore(commentRangeStart, para.FirstChild!);
            para.Append(commentRangeEnd);
            para.Append(commentRef);
        }

        /// <summary>
        /// 提取段落的纯文本（去除批注相关的 Run）
        /// </summary>
        private string ExtractParagraphTextWithoutComments(Paragraph para)
        {
            var sb = new StringBuilder();
            // Descendants also picks up runs nested in other elements such as hyperlinks, but only
            // Text elements that are direct children of a run are read.
            var runs = para.Descendants<Run>();

            foreach (var run in runs)
            {
                var hasCommentRef = run.Descendants<CommentReference>().Any();
                if (!hasCommentRef)
                {
                    var textElements = run.Elements<Text>();
                    foreach (var text in textElements)
                    {
                        sb.Append(text.Text);
                    }
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// 创建新的 Word 文档并添加批注（用于无原始文档的情况）
        /// </summary>
        public void CreateNewWordWithComments(string outputPath, List<ReviewResult> reviewResults,
            List<ParagraphInfo> paragraphs, string teacherName)
        {
            using (var doc = WordprocessingDocument.Create(outputPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var mainPart = doc.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());
                var body = mainPart.Document.Body!;

                // One paragraph is built per ParagraphInfo in list order, so ParagraphIndex can be
                // used directly as a body position below.
                foreach (var para in paragraphs)
                {
                    var p = new Paragraph(new Run(new Text(para.Text)));
                    body.Append(p);
                }

                // The comments part is created only when at least one result has issues.
                if (reviewResults.Any(r => r.HasIssues))
                {
                    var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
                    commentsPart.Comments = new Comments();

                    int commentId = 1;
                    var paraList = body.Elements<Paragraph>().ToList();

                    foreach (var result in reviewResults.Where(r => r.HasIssues))
                    {
                        // Results whose index falls outside the built paragraphs are skipped
                        // without consuming an id.
                        if (result.ParagraphIndex >= 0 && result.ParagraphIndex < paraList.Count)
                        {
                            var comment = new Comment
                            {
                                Id = commentId.ToString(),
                                Author = teacherName,
                                Initials = teacherName.Substring(0, Math.Min(2, teacherName.Length)),
                                Date = DateTime.Now
                            };

                            var textPara = new Paragraph();
                            textPara.Append(new Run(new OpenXmlElement[] { new Text($"[{result.IssueType}] {result.Comment}") }));
                            comment.Append(textPara);
                            commentsPart.Comments.Append(comment);

                            var para = paraList[result.ParagraphIndex];
                            var commentRangeStart = new CommentRangeStart { Id = commentId.ToString() };
                            // Each paragraph built above starts with its text run, so the range
                            // start lands before the text and the comment covers the whole
                            // paragraph.
                            para.InsertBefore(commentRangeStart, para.FirstChild!);
                            para.Append(new CommentRangeEnd { Id = commentId.ToString() });

                            var refRun = new Run(new OpenXmlElement[] { new CommentReference { Id = commentId.ToString() } });
                            para.Append(refRun);

                            commentId++;
                        }
                    }

                    commentsPart.Comments.Save();
                }

                mainPart.Document.Save();
            }
        }
    }
}
