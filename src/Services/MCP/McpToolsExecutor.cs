/*
 * Gates tool execution on points. The tool's rule is looked up, a cost is worked out from the
 * token count, and the balance is checked only when that cost is above zero. Then the tool's
 * delegate runs, the cost and token count are stamped on its result, and the usage is reported.
 * The other helpers are read-only lookups over the McpConstants catalog, keyed by tool name.
 * McpResult is the common return shape: every failure before the delegate runs comes back as
 * McpResult.Fail, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.MCP;

public class PointsRule
{
    public PointsRuleType Type { get; set; }

    /// <summary>
    /// ByToken multiplies the token count by the model's multiplier, so 1000 tokens with a
    /// multiplier of 2 cost 2000. With the default tokenCount of 0 the cost is 0. Fixed and any
    /// other type always cost 0, whatever the token count.
    /// </summary>
    public int CalculateCost(int tokenCount = 0, string? modelName = null)
    {
        return Type switch
        {
            PointsRuleType.ByToken => tokenCount * ModelPricing.GetMultiplier(modelName),
            PointsRuleType.Fixed => 0,
            _ => 0
        };
    }

    /// <summary>
    /// Labels follow CalculateCost: Fixed is shown as free because it is priced at 0.
    /// </summary>
    public string GetRuleDescription()
    {
        return Type switch
        {
            PointsRuleType.ByToken => "按 Token 消耗积分",
            PointsRuleType.Fixed => "免费使用",
            _ => "未知"
        };
    }
}

public class ToolDescription
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
}

public class McpResult
{
    public bool Success { get; set; }
    public string Content { get; set; } = "";
    public object? Data { get; set; }
    public string? ErrorMessage { get; set; }
    public int TokenCount { get; set; }
    public int PointsCost { get; set; }

    /// <summary>
    /// ErrorMessage stays null on success.
    /// </summary>
    public static McpResult Ok(string content, int tokenCount = 0, int pointsCost = 0, object? data = null)
    {
        return new McpResult
        {
            Success = true,
            Content = content,
            Data = data,
            TokenCount = tokenCount,
            PointsCost = pointsCost
        };
    }

    /// <summary>
    /// Content stays empty and both counts stay 0. ExecuteWithPointsAsync only sets the counts
    /// after the delegate has run, not on its early failures.
    /// </summary>
    public static McpResult Fail(string errorMessage)
    {
        return new McpResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }
}

public class McpPointsMiddleware
{
    /// <summary>
    /// The order is fixed: rule lookup, cost, balance check, then action, then usage report. This
    /// way an unknown tool or a short balance never runs the action.
    /// </summary>
    public static async Task<McpResult> ExecuteWithPointsAsync(
        string toolName,
        int tokenCount,
        Func<Task<McpResult>> action,
        string? modelName = null)
    {
        if (!McpConstants.ToolPointsRules.TryGetValue(toolName, out var rule))
        {
            return McpResult.Fail("未知的工具: " + toolName);
        }

        int pointsCost = rule.CalculateCost(tokenCount, modelName);

        // A zero cost, which is every Fixed tool and any ByToken call with 0 tokens, skips the
        // balance lookup entirely.
        if (pointsCost > 0)
        {
            try
            {
                var balance = await PointsService.GetBalanceAsync(false);
                if (balance.TotalPoints < pointsCost)
                {
                    return McpResult.Fail($"积分不足。当前积分: {balance.TotalPoints}，需要: {pointsCost}");
                }
            }
            catch (Exception ex)
            {
                // If the balance cannot be read, the call fails without running the action.
                return McpResult.Fail("无法获取积分余额: " + ex.Message);
            }
        }

        // Exceptions thrown by the action are not caught here; they reach the caller and no usage
        // is reported.
        var result = await action();
        // Overwrites whatever the action put in these fields, for failed results as well.
        result.PointsCost = pointsCost;
        result.TokenCount = tokenCount;

        // Usage is reported whether or not result.Success is true.
        if (pointsCost > 0 || tokenCount > 0)
        {
            try
            {
                // Reports the token count when it is positive, otherwise the computed cost.
                await PointsService.ReportUsageAsync(tokenCount > 0 ? tokenCount : pointsCost, "mcp_tool", toolName, modelName);
            }
            catch (Exception)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Passes 0 tokens, so even a ByToken tool costs 0 here: no balance check and no usage report,
    /// only the unknown-tool check.
    /// </summary>
    public static async Task<McpResult> ExecuteAsync(string toolName, Func<Task<McpResult>> action)
    {
        return await ExecuteWithPointsAsync(toolName, 0, action);
    }

    public static string GetPointsRuleDescription(string toolName)
    {
        if (McpConstants.ToolPointsRules.TryGetValue(toolName, out var rule))
        {
            return rule.GetRuleDescription();
        }
        return "未知";
    }

    /// <summary>
    /// An unknown name counts as not free.
    /// </summary>
    public static bool IsToolFree(string toolName)
    {
        if (McpConstants.ToolPointsRules.TryGetValue(toolName, out var rule))
        {
            return rule.Type == PointsRuleType.Fixed;
        }
        return false;
    }

    public static ToolDescription? GetToolDescription(string toolName)
    {
        if (McpConstants.ToolDescriptions.TryGetValue(toolName, out var desc))
        {
            return desc;
        }
        return null;
    }

    /// <summary>
    /// Builds a new list on each call in the enumeration order of ToolDescriptions. Parameters
    /// refers to the same list objects held in the catalog, so editing them changes the catalog.
    /// With no rule, PointsRule is "未知" and IsFree is false, because a null Type never equals
    /// Fixed.
    /// </summary>
    public static List<ToolInfo> GetAllTools()
    {
        var tools = new List<ToolInfo>();
        foreach (var kvp in McpConstants.ToolDescriptions)
        {
            var rule = McpConstants.ToolPointsRules.TryGetValue(kvp.Key, out var r) ? r : null;
            var schema = McpConstants.ToolParameterSchemas.TryGetValue(kvp.Key, out var s) ? s : new List<ToolParameterSchema>();
            tools.Add(new ToolInfo
            {
                ToolName = kvp.Key,
                DisplayName = kvp.Value.Name,
                Description = kvp.Value.Description,
                Category = kvp.Value.Category,
                PointsRule = rule?.GetRuleDescription() ?? "未知",
                IsFree = rule?.Type == PointsRuleType.Fixed,
                Parameters = schema
            });
        }
        return tools;
    }

    private static readonly object _lockObj = new object();
}

/// <summary>
/// A flattened view of one tool that merges its description, rule text and parameter schemas.
/// </summary>
public class ToolInfo
{
    public string ToolName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string PointsRule { get; set; } = "";
    public bool IsFree { get; set; }
    public List<ToolParameterSchema> Parameters { get; set; } = new();
}
