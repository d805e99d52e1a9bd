/*
 * Gathers the current user profile, the points balance and the local MCP server state into small
 * result objects. The two async getters turn failure into a result value rather than an exception:
 * user info falls back to a guest or unknown record, and the balance returns zeros along with the
 * error message. GetServiceStatus reads the server singleton and the tool middleware directly and
 * has no error handling of its own.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services.MCP.Resources
{
    /// <summary>
    /// MCP Resources（资源）实现 - 为 AI 提供配置和状态信息
    /// </summary>
    public static class McpResources
    {
        /// <summary>
        /// 获取用户信息
        /// </summary>
        public static async Task<UserInfoResource> GetUserInfoAsync()
        {
            try
            {
                // The profile is a JSON file in an AcademicPaperAssistant subfolder of the
                // per-user local application data folder.
                var userInfoPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AcademicPaperAssistant", "user_info.json");

                if (File.Exists(userInfoPath))
                {
                    var content = await File.ReadAllTextAsync(userInfoPath);
                    // A file holding the JSON literal null deserializes to null and is treated
                    // like a missing file, giving the guest record; malformed JSON throws and is
                    // caught below, giving 未知 instead.
                    var userInfo = JsonSerializer.Deserialize<UserInfo>(content);
                    if (userInfo != null)
                    {
                        // A missing Username becomes 未知 and other missing strings become empty, so
                        // no string property of the result is null.
                        return new UserInfoResource
                        {
                            IsLoggedIn = true,
                            Username = userInfo.Username ?? "未知",
                            Nickname = userInfo.Nickname ?? "",
                            Email = userInfo.Email ?? "",
                            UserId = userInfo.Id.ToString()
                        };
                    }
                }

                // Guest record, returned when there is no file or the file deserialized to null.
                return new UserInfoResource
                {
                    IsLoggedIn = false,
                    Username = "游客",
                    Nickname = "游客",
                    Email = "",
                    UserId = ""
                };
            }
            catch
            {
                // Any exception, such as an unreadable file or invalid JSON, yields a logged-out
                // record labelled 未知, which distinguishes it from the 游客 guest case.
                return new UserInfoResource
                {
                    IsLoggedIn = false,
                    Username = "未知",
                    Nickname = "未知",
                    Email = "",
                    UserId = ""
                };
            }
        }

        /// <summary>
        /// 获取点数余额
        /// </summary>
        public static async Task<PointsBalanceResource> GetPointsBalanceAsync(bool forceRefresh = false)
        {
            try
            {
                // forceRefresh is passed straight through, and whether a cached balance is reused
                // is left to PointsService.
                var balance = await PointsService.GetBalanceAsync(forceRefresh);
                // The timestamp uses local time in yyyy-MM-dd HH:mm:ss form with a 24-hour clock.
                return new PointsBalanceResource
                {
                    TotalPoints = balance.TotalPoints,
                    PermanentPoints = balance.PermanentPoints,
                    MonthlyPoints = balance.MonthlyPoints,
                    PackageId = balance.PackageId,
                    PackageExpireTime = balance.PackageExpireTime,
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
            catch (Exception ex)
            {
                // On this path PackageId stays 0 and PackageExpireTime stays null; callers should
                // check Error rather than read 0 points as a real balance.
                return new PointsBalanceResource
                {
                    TotalPoints = 0,
                    PermanentPoints = 0,
                    MonthlyPoints = 0,
                    Error = ex.Message,
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
        }

        /// <summary>
        /// 获取服务状态
        /// </summary>
        public static ServiceStatusResource GetServiceStatus()
        {
            // The state is read from the shared server instance at call time.
            var server = MCP.McpServerService.Instance;
            // ServerUrl comes from the running server, but Port is the default constant, and
            // ToolsCount counts the middleware's tool list, not ToolRegistry's entries.
            return new ServiceStatusResource
            {
                ServerRunning = server.Status == MCP.ServerStatus.Running,
                ServerUrl = server.ServerUrl,
                Port = MCP.McpConstants.DefaultPort,
                Version = UpdateService.CurrentVersion,
                Uptime = server.RunningTime.ToString(@"hh\:mm\:ss"),
                ToolsCount = McpPointsMiddleware.GetAllTools().Count
            };
        }
    }

    /// <summary>
    /// Snapshot of the login profile in which every string defaults to empty.
    /// </summary>
    public class UserInfoResource
    {
        public bool IsLoggedIn { get; set; }
        public string Username { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string Email { get; set; } = "";
        public string UserId { get; set; } = "";
    }

    /// <summary>
    /// Balance snapshot in which Error is set only on the failure path and Timestamp records when
    /// the snapshot was taken.
    /// </summary>
    public class PointsBalanceResource
    {
        public int TotalPoints { get; set; }
        public int PermanentPoints { get; set; }
        public int MonthlyPoints { get; set; }
        public int PackageId { get; set; }
        public string? PackageExpireTime { get; set; }
        public string? Error { get; set; }
        public string Timestamp { get; set; } = "";
    }

    /// <summary>
    /// Server status snapshot that GetServiceStatus builds fresh on each call.
    /// </summary>
    public class ServiceStatusResource
    {
        public bool ServerRunning { get; set; }
        public string ServerUrl { get; set; } = "";
        public int Port { get; set; }
        public string Version { get; set; } = "";
        public string Uptime { get; set; } = "";
        public int ToolsCount { get; set; }
    }
}
