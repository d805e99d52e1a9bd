using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// Jinja2 简易渲染器（C# 实现）
    /// 
    /// 支持的功能：
    /// - {{variable}} — 变量替换
    /// - {% for item in list %}...{% endfor %} — 列表迭代
    /// - {% if condition %}...{% endif %} — 简单条件
    /// 
    /// 注意：此实现仅支持项目模板中实际使用的这几种简单语法。
    /// 如需完整 Jinja2 支持，建议使用 Python 后端或引入 Scriban 等.NET 库。
    /// </summary>
    public class Jinja2Renderer
    {
        /// <summary>
        /// 渲染模板
        /// </summary>
        /// <param name="template">模板文本（图遮一部分 {{var}} 和 {% for %} 等）</param>
        /// <param name="variables">变量字典（用于 {{...}} 和 {% for %}）</param>
        /// <returns>渲染后的文本</returns>
        public static string Render(string template, Dictionary<string, object> variables)
        {
            if (string.IsNullOrEmpty(template))
                return template;

            // Loops must run first: their bodies are rendered while the loop item is in the
            // dictionary. Running if blocks first would test loop variables that do not exist yet
            // and drop those blocks.
            var result = ProcessForLoops(template, variables);
            result = ProcessIfBlocks(result, variables);
            result = ProcessVariables(result, variables);
            return result;
        }

        /// <summary>
        /// 处理 {% for item in list %}...{% endfor %} 循环
        /// </summary>
        private static string ProcessForLoops(string template, Dictionary<string, object> variables)
        {
            // 匹配 {% for X in Y %} ... {% endfor %} 块
            const string forPattern = @"\{%\s*for\s+(\w+)\s+in\s+(\w+)\s*%\}(.*?)\{%\s*endfor\s*%\}";

            // Repeats until no for tag remains. The lazy body match pairs an opening tag with the
            // first endfor, so a nested loop leaves tags for a later pass.
            while (Regex.IsMatch(template, forPattern, RegexOptions.Singleline))
            {
                template = Regex.Replace(template, forPattern, match =>
                {
                    var itemVar = match.Groups[1].Value;
                    var collectionVar = match.Groups[2].Value;
                    var body = match.Groups[3].Value;

                    if (!variables.TryGetValue(collectionVar, out var collection) || collection == null)
                        return "";

                    // A List<string> passes through covariance, but a List<int> is not
                    // IEnumerable<object>, so it renders as empty.
                    if (collection is not IEnumerable<object> enumerable)
                        return "";

                    var sb = new StringBuilder();
                    foreach (var item in enumerable)
                    {
                        // 将当前项注入变量字典
                        variables[itemVar] = item;
                        // The caller's dictionary is changed here. A variable with the same name
                        // as the loop item is overwritten and then removed, so later passes no
                        // longer see it.
                        sb.Append(ProcessVariables(ProcessIfBlocks(body, variables), variables));
                        // 移除临时变量
                        variables.Remove(itemVar);
                    }

                    return sb.ToString();
                }, RegexOptions.Singleline);
            }

            return template;
        }

        /// <summary>
        /// 处理 {% if condition %}...{% endif %} 条件块
        /// </summary>
        private static string ProcessIfBlocks(string template, Dictionary<string, object> variables)
        {
            // Nesting is not tracked: an outer if pairs with the first endif.
            const string ifPattern = @"\{%\s*if\s+(.+?)\s*%\}(.*?)\{%\s*endif\s*%\}";

            while (Regex.IsMatch(template, ifPattern, RegexOptions.Singleline))
            {
                template = Regex.Replace(template, ifPattern, match =>
                {
                    var condition = match.Groups[1].Value.Trim();
                    var body = match.Groups[2].Value;

                    if (!EvaluateCondition(condition, variables))
                        return "";

                    return body;
                }, RegexOptions.Singleline);
            }

            return template;
        }

        /// <summary>
        /// 求值简单条件表达式
        /// 支持：变量名
        /// </summary>
        private static bool EvaluateCondition(string condition, Dictionary<string, object> variables)
        {
            condition = condition.Trim();

            // 简单变量检测：{% if varname %}
            if (variables.TryGetValue(condition, out var val))
            {
                // Truthiness rules: null, false, an empty string and an empty sequence are false.
                // Any other value, including 0 or "false", is true.
                if (val == null) return false;
                if (val is bool b) return b;
                if (val is string s) return !string.IsNullOrEmpty(s);
                if (val is IEnumerable<object> e) return e.GetEnumerator().MoveNext(); // 非空集合
                return true;
            }

            // Anything other than a bare known name, such as "not x" or "a == b", evaluates to
            // false.
            return false;
        }

        /// <summary>
        /// 处理 {{variable}} 变量替换
        /// </summary>
        private static string ProcessVariables(string template, Dictionary<string, object> variables)
        {
            // No spaces are allowed inside the braces, so "{{ name }}" is not matched and stays in
            // the text.
            const string varPattern = @"\{\{(\w+)\}\}";

            return Regex.Replace(template, varPattern, match =>
            {
                var varName = match.Groups[1].Value;

                if (variables.TryGetValue(varName, out var value))
                {
                    return value?.ToString() ?? "";
                }

                // An unknown name keeps its placeholder, while a known name with a null value
                // renders as empty.
                return match.Value; // 未找到变量则保留原文
            });
        }
    }
}
