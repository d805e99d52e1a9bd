/*
 * Handles sign-in. It checks that the account and password fields are filled in, then posts them
 * as JSON to the backend's user/login endpoint. On success it stores the token, the user profile
 * as JSON and, if chosen, the remembered credentials, then closes with DialogResult true.
 * PerformLogin turns every outcome into a LoginResult, so Login_Click only branches on Success.
 * Those outcomes are an HTML page, a JSON success or failure envelope, and network, parse or other
 * exceptions. Remembered credentials live in a file under local application data: SaveCredentials
 * writes it, and LoadSavedCredentials reads it back at construction through the Encrypt/Decrypt
 * pair.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 用户登录窗口
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set true only on the success path of Login_Click, just before the window closes; it
        /// stays false when the window is closed any other way.
        /// </summary>
        public bool LoginSuccess { get; private set; } = false;
        public string UserToken { get; private set; } = "";
        public UserInfo? CurrentUser { get; private set; }

        /// <summary>
        /// Path of the remember-me file, which holds the encoded account and password joined by
        /// '|'; shared by loading, saving and deleting.
        /// </summary>
        private readonly string _credentialsFilePath;

        public LoginWindow()
        {
            InitializeComponent();

            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AcademicPaperAssistant");
            // Does nothing if the folder already exists, and ensures later writes of the
            // credentials file and user_info.json don't fail on a missing directory.
            Directory.CreateDirectory(appDataDir);
            _credentialsFilePath = Path.Combine(appDataDir, "credentials.dat");

            // Must follow InitializeComponent because it fills AccountBox, PasswordBox and
            // RememberCheckBox.
            LoadSavedCredentials();
            // Pressing Enter in the password box runs the same path as the login button; passing
            // null sender and args works because Login_Click never reads them.
            PasswordBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                    Login_Click(null, null);
            };
        }

        private void LoadSavedCredentials()
        {
            // Any read or decode failure is swallowed, so a damaged file leaves the fields empty
            // instead of stopping the window from opening.
            try
            {
                if (File.Exists(_credentialsFilePath))
                {
                    // Base64 text never contains '|', so a well-formed file splits into exactly
                    // two parts; anything else is ignored. An empty account encodes to "", giving
                    // "|..." which still splits into two parts.
                    var parts = File.ReadAllText(_credentialsFilePath).Split('|');
                    if (parts.Length == 2)
                    {
                        AccountBox.Text = Decrypt(parts[0]);
                        PasswordBox.Password = Decrypt(parts[1]);
                        RememberCheckBox.IsChecked = true;
                    }
                }
            }
            catch { }
        }

        private void SaveCredentials()
        {
            try
            {
                // When checked, the file is overwritten; when unchecked, any earlier file is
                // removed. Errors are swallowed so a failed write doesn't turn a successful login
                // into a failure.
                if (RememberCheckBox.IsChecked == true)
                {
                    var encrypted = Encrypt(AccountBox.Text) + "|" + Encrypt(PasswordBox.Password);
                    File.WriteAllText(_credentialsFilePath, encrypted);
                }
                else if (File.Exists(_credentialsFilePath))
                {
                    File.Delete(_credentialsFilePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// async void because it is an event handler; the try/catch/finally keeps exceptions from
        /// escaping and always re-enables the form.
        /// </summary>
        private async void Login_Click(object? sender, RoutedEventArgs? e)
        {
            var account = AccountBox.Text.Trim();
            var password = PasswordBox.Password.Trim();

            if (string.IsNullOrEmpty(account))
            {
                ShowError("请输入账号");
                AccountBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("请输入密码");
                PasswordBox.Focus();
                return;
            }

            // Disables the inputs and the login button while the request is in flight, so a
            // further click or Enter press can't start a second login.
            ShowLoading(true);
            HideError();

            try
            {
                var result = await PerformLogin(account, password);

                if (result.Success)
                {
                    // Credentials are remembered only after the server has accepted them.
                    SaveCredentials();
                    BackendApiClient.SaveToken(result.Token);

                    // Same folder the constructor created; the file is overwritten on each
                    // successful login.
                    var userDataPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AcademicPaperAssistant",
                        "user_info.json"
                    );
                    var json = JsonSerializer.Serialize(result.UserInfo);
                    File.WriteAllText(userDataPath, json);

                    UserToken = result.Token;
                    CurrentUser = result.UserInfo;
                    LoginSuccess = true;

                    await LoggerService.LogAsync(
                        "user_login",
                        "用户登录: " + CurrentUser.Username,
                        LogLevel.Info
                    );

                    MessageBox.Show(
                        "欢迎回来，" + (CurrentUser.Nickname ?? CurrentUser.Username) + "！",
                        "登录成功",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    // Tells a caller using ShowDialog that login succeeded; the caller then reads
                    // UserToken and CurrentUser.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(result.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside PerformLogin's own handlers, such as writing
                // user_info.json or logging.
                ShowError($"登录失败：{ex.Message}");
            }
            finally
            {
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Exceptions inside its try are logged and returned as a failed LoginResult whose Message
        /// goes to ShowError; the two log calls before the try are not covered by it.
        /// </summary>
        private async Task<LoginResult> PerformLogin(string account, string password)
        {
            string loginUrl = BackendApiClient.ApiBaseUrl + "user/login";

            var requestBody = new { username = account, password = password };
            // Only this masked copy is logged; requestBody, carrying the real password, is what
            // gets posted.
            var json = System.Text.Json.JsonSerializer.Serialize(new { username = account, password = "***" });

            await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                "login_request",
                "请求URL: " + loginUrl, LogLevel.Info);
            await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                "login_request",
                "请求体: " + json, LogLevel.Info);

            try
            {
                var response = await AcademicPaperAssistant.Services.HttpClientManager.PostJsonAsync(
                    loginUrl, requestBody, null, TimeSpan.FromSeconds(30));

                var responseText = await response.Content.ReadAsStringAsync();

                await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                    "login_response",
                    $"状态码: {response.StatusCode}", LogLevel.Info);
                await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                    "login_response",
                    $"Content-Type: {response.Content.Headers.ContentType}", LogLevel.Info);
                await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                    "login_response",
                    $"响应长度: {responseText.Length} 字符", LogLevel.Info);


                // A body starting with '<' after leading whitespace is treated as an HTML page and
                // reported without trying to parse JSON. The log keeps at most 500 characters: a
                // 1200-character page logs its first 500, a 300-character page logs all 300.
                if (responseText.TrimStart().StartsWith("<"))
                {
                    await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                        "login_error",
                        $"API 返回 HTML 而非 JSON。状态码：{response.StatusCode}\n" +
                        $"响应内容：{responseText.Substring(0, Math.Min(500, responseText.Length))}", LogLevel.Info);


                    return new LoginResult
                    {
                        Success = false,
                        Message = $"服务器错误（{response.StatusCode}）：API 返回了 HTML 页面而非 JSON 数据。\n" +
                                  $"请检查：\n1. 后端服务是否正常运行\n2. API 地址是否正确：{BackendApiClient.ApiBaseUrl}\n3. 查看日志文件获取详细信息"
                    };
                }

                // Case-insensitive matching lets keys such as "code", "msg" and "data" bind to
                // Code, Msg and Data.
                var result = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(responseText, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Success needs Code 1 plus a Data element; Code 1 without Data, any other code,
                // or a null result falls through to the failure return below.
                if (result?.Code == 1)
                {
                    if (result.Data.HasValue)
                    {
                        var data = result.Data.Value;
                        // GetProperty throws when userinfo, token, id or username is missing, and
                        // GetInt32 throws when id isn't a number; both land in the general
                        // Exception handler. The four optional fields use TryGetProperty and
                        // become null when absent.
                        var userInfo = data.GetProperty("userinfo");

                        return new LoginResult
                        {
                            Success = true,
                            Token = userInfo.GetProperty("token").GetString(),
                            UserInfo = new UserInfo
                            {
                                Id = userInfo.GetProperty("id").GetInt32(),
                                Username = userInfo.GetProperty("username").GetString(),
                                Nickname = userInfo.TryGetProperty("nickname", out var nickname) ? nickname.GetString() : null,
                                Email = userInfo.TryGetProperty("email", out var email) ? email.GetString() : null,
                                Mobile = userInfo.TryGetProperty("mobile", out var mobile) ? mobile.GetString() : null,
                                Avatar = userInfo.TryGetProperty("avatar", out var avatar) ? avatar.GetString() : null
                            }
                        };
                    }
                }

                // The server's Msg is preferred; the fixed text is used only when the body parsed
                // to null or carried no Msg.
                return new LoginResult
                {
                    Success = false,
                    Message = result?.Msg ?? "登录失败，请检查账号和密码"
                };
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                await AcademicPaperAssistant.Services.LoggerService.LogErrorAsync("login_network_error", ex);
                return new LoginResult
                {
                    Success = false,
                    Message = $"网络请求失败：{ex.Message}\n\n请检查：\n1. 后端服务是否启动（{BackendApiClient.ApiBaseUrl}）\n2. 网络连接是否正常\n3. 防火墙设置"
                };
            }
            catch (System.Text.Json.JsonException ex)
            {
                await AcademicPaperAssistant.Services.LoggerService.LogErrorAsync("login_json_error", ex);
                return new LoginResult
                {
                    Success = false,
                    Message = $"JSON 解析失败：{ex.Message}\n\n这通常表示：\n1. API 返回了非 JSON 格式数据\n2. 后端服务配置错误\n3. 请查看日志文件获取详细信息"
                };
            }
            catch (Exception ex)
            {
                await AcademicPaperAssistant.Services.LoggerService.LogErrorAsync("login_unknown_error", ex);
                await AcademicPaperAssistant.Services.LoggerService.LogAsync(
                    "login_debug",
                    $"完整异常：{ex}\n\n堆栈跟踪：{ex.StackTrace}", LogLevel.Info);

                string errorMsg = ex.Message;
                // A message containing "character set" in any case first shows the full exception
                // in a box, then replaces the returned text with an encoding hint.
                if (errorMsg.Contains("character set", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        $"字符编码错误详细信息：\n\n{ex}\n\n请截图发送给开发人员。",
                        "调试信息",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    errorMsg = "字符编码错误：后端服务可能未正确配置UTF-8编码\n\n" +
                               "请检查：\n1. 后端服务配置\n2. API响应头Content-Type是否包含charset=utf-8\n3. 查看详细日志获取更多信息";
                }

                return new LoginResult
                {
                    Success = false,
                    Message = $"登录失败：{errorMsg}"
                };
            }
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "请联系管理员重置密码。",
                "忘记密码",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = "http://www.paper-portal.example/index.html#/pages/user/user";
                // UseShellExecute lets Process.Start hand a URL to the system's default handler
                // instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "无法打开注册页面：" + ex.Message,
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// The message stays visible until HideError runs when the next attempt passes the field
        /// checks.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The overlay, login button and both text inputs switch together; the remember checkbox is
        /// left enabled.
        /// </summary>
        private void ShowLoading(bool show)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.IsEnabled = !show;
            AccountBox.IsEnabled = !show;
            PasswordBox.IsEnabled = !show;
        }

        /// <summary>
        /// Encodes the text as UTF-8, XORs every byte with one fixed constant and Base64-encodes
        /// the result; null or empty input gives "". XORing twice with the same constant restores
        /// each byte, so Decrypt undoes this exactly.
        /// </summary>
        private string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var bytes = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ 0x5A);
            }
            return Convert.ToBase64String(bytes);
        }

        private string Decrypt(string encrypted)
        {
            // Returns "" for empty input or anything that isn't valid Base64 or fails to decode,
            // so LoadSavedCredentials gets blank fields instead of an exception.
            if (string.IsNullOrEmpty(encrypted)) return "";
            try
            {
                var bytes = Convert.FromBase64String(encrypted);
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte)(bytes[i] ^ 0x5A);
                }
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Result of PerformLogin: Token and UserInfo are filled only when Success is true; otherwise
    /// Message holds the text shown by ShowError.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Token { get; set; }
        public UserInfo? UserInfo { get; set; }
    }

    /// <summary>
    /// API 响应统一格式
    /// </summary>
    public class ApiResponse
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        /// <summary>
        /// Nullable so a missing or null data field deserializes to null and is rejected by the
        /// HasValue check.
        /// </summary>
        public JsonElement? Data { get; set; }
    }
}
