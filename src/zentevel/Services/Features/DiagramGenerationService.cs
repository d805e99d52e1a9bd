/*
 * Turns a text description into a chart by adding a chart-type hint to it and passing the prompt
 * to the scientific chart generator. If an output path is given, the image is copied there.
 * Success details, failures and caught exceptions all come back as a ServiceResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AcademicPaperAssistant.Services.ChartService;

namespace AcademicPaperAssistant.Services.Features
{
    public class DiagramGenerationService : IFeatureService
    {
        public string FeatureId => "diagram_generation";

        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                // Parameters are positional: description, chart type, output path. Missing or null
                // entries fall back to empty, "scientific" and null.
                var description = parameters.Length > 0 ? parameters[0]?.ToString() ?? "" : "";
                // parameters[1] = 图表类型(type)
                var type = parameters.Length > 1 ? parameters[1]?.ToString() ?? "scientific" : "scientific";
                var outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : null;

                if (string.IsNullOrWhiteSpace(description))
                    return ServiceResult.Fail("图表描述不能为空");

                var typeHint = GetTypeHint(type);
                // For example, type "Bar" lowercases to "bar", so the prompt starts with "[图表类型:
                // 柱状图 (bar chart)]", then a newline and the description.
                var prompt = $"[图表类型: {typeHint}]\n{description}";

                var chartService = new ChartGenerationService(PythonChartService.Instance);
                var result = await chartService.GenerateScientificChartAsync(prompt);

                if (result.Success)
                {
                    // 指定了输出路径时，把图片从图表服务的临时目录复制过去
                    if (!string.IsNullOrWhiteSpace(outputPath))
                    {
                        // If the copy throws, the catch reports a failure even though the chart
                        // was already generated.
                        File.Copy(result.ImagePath, outputPath, overwrite: true);
                        // Repointing ImagePath makes imageUrl report the caller's path, while
                        // svgUrl still points to the generator's own file.
                        result.ImagePath = outputPath;
                    }
                    return ServiceResult.Ok("图表生成成功", new
                    {
                        diagramType = type,
                        description = description,
                        imageUrl = result.ImagePath,
                        svgUrl = result.SvgPath,
                        pythonCode = result.PythonCode,
                        tokensUsed = result.TokensUsed,
                        engine = "scientific"
                    });
                }

                return ServiceResult.Fail("图表生成失败，请检查 Python 图表服务是否运行");
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail($"图表生成失败: {ex.Message}", ex);
            }
        }

        private static string GetTypeHint(string type)
        {
            // An unrecognised type is passed through unchanged and becomes the hint text.
            return type.ToLower() switch
            {
                "pie" => "饼图 (pie chart)",
                "bar" => "柱状图 (bar chart)",
                "line" => "折线图 (line chart)",
                "scatter" => "散点图 (scatter plot)",
                "histogram" => "直方图 (histogram)",
                "heatmap" => "热力图 (heatmap)",
                "flowchart" => "流程图风格的数据图表",
                "scientific" => "科学数据图表",
                _ => type
            };
        }
    }
}
