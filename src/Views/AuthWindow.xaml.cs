/*
 * Runs a login/register dialog that signs a user in through AuthService and closes with
 * DialogResult true once a session exists. The login and register pages share one window. ShowPage
 * switches between them, and _registerMode sends the Enter key to whichever page's button is
 * showing. Both actions run through RunAuthActionAsync, which sets _busy, disables the button and
 * reports exceptions on the status bar. On success the credentials are saved or forgotten
 * according to the remember box, and UserDataService is configured with the new session before
 * closing. The constructor reads the saved credentials back to prefill the fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KuaishouUploader.Services;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Views
{
    public partial class AuthWindow : Window
    {
        private readonly AuthService _authService;
        /// <summary>
        /// Per-user file under local application data that holds the remembered username and
        /// password, encrypted with DPAPI. LoadSavedCredential reads it, and SaveCredential writes
        /// or deletes it.
        /// </summary>
        private readonly string _credentialCachePath;
        private bool _loginPwdVisible;
        private bool _regPwdVisible;
        private bool _regConfirmVisible;
        /// <summary>
        /// True while a login or register request is in flight. UpdateRegisterState keeps the
        /// register button disabled while it is set, so typing during a request cannot re-enable
        /// the button.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Guards against re-entry: ActivationCodeBox_TextChanged rewrites the box's text, which
        /// raises TextChanged again, and this flag makes that nested call return at once.
        /// </summary>
        private bool _formattingCode;
        private bool _registerMode;
        /// <summary>
        /// Null until a login succeeds, or until a cached session validates for offline entry. The
        /// caller reads it after the dialog returns.
        /// </summary>
        public AuthSession? Session => _authService.CurrentSession;

        public AuthWindow(AuthService authService)
        {
            _authService = authService;
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KuaishouUploader");
            // CreateDirectory does nothing when the folder already exists, and it lets
            // SaveCredential write the file on the very first run.
            Directory.CreateDirectory(dataDir);
            _credentialCachePath = Path.Combine(dataDir, "login_credential.dat");
            InitializeComponent();
            // Must come after InitializeComponent, because it fills the named text boxes and the
            // checkbox.
            LoadSavedCredential();
        }

        // ── 启动 / 页签 ───────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VersionText.Text = "v" + ShortVersion();
            // Called here so the activation hint and the disabled register button are in place
            // before any input. The null check at the top of UpdateRegisterState covers calls that
            // arrive before the controls exist.
            UpdateRegisterState();
            if (!string.IsNullOrWhiteSpace(LoginUsernameBox.Text)) { LoginPasswordBox.Focus(); }
            else { LoginUsernameBox.Focus(); }
        }

        private static string ShortVersion()
        {
            try { var v = Assembly.GetExecutingAssembly().GetName().Version; if (v == null) return "1.0"; return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}"; }
            catch { return "1.0"; }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter clicks the visible page's button only while that button is enabled. Enter
            // therefore cannot bypass the register checks or start a second request while _busy,
            // and otherwise the key passes through unhandled.
            if (!_registerMode && LoginButton.IsEnabled) { e.Handled = true; LoginButton_Click(LoginButton, new RoutedEventArgs()); }
            else if (_registerMode && RegisterButton.IsEnabled) { e.Handled = true; RegisterButton_Click(RegisterButton, new RoutedEventArgs()); }
        }

        private void LoginTab_Click(object sender, RoutedEventArgs e) => ShowPage(false);
        private void RegisterTab_Click(object sender, RoutedEventArgs e) => ShowPage(true);
        private void GoRegister_Click(object sender, RoutedEventArgs e) => ShowPage(true);
        private void GoLogin_Click(object sender, RoutedEventArgs e) { ShowPage(false); LoginPasswordBox.Focus(); }

        private void ShowPage(bool register)
        {
            _registerMode = register;
            LoginPage.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
            RegisterPage.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            LoginTabLine.Opacity = register ? 0 : 1;
            RegisterTabLine.Opacity = register ? 1 : 0;
            LoginTabText.Foreground = register ? Muted() : Ink();
            RegisterTabText.Foreground = register ? Ink() : Muted();
            // Switching pages drops any message left over from the other page.
            ClearStatus();
            // Re-evaluated when the register page opens, so the hint and the button match the
            // current field values.
            if (register) { UpdateRegisterState(); ActivationCodeBox.Focus(); }
            else if (!string.IsNullOrWhiteSpace(LoginUsernameBox.Text)) LoginPasswordBox.Focus();
            else LoginUsernameBox.Focus();
        }

        private static Brush Ink() => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#29304A"));
        private static Brush Muted() => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#68708A"));

        // ── 密码显隐 ──────────────────────────────────────────────

        private void LoginPwdToggle_Click(object sender, RoutedEventArgs e) { _loginPwdVisible = !_loginPwdVisible; LoginPasswordBox.PasswordChar = _loginPwdVisible ? '\0' : '●'; LoginPwdToggle.Content = _loginPwdVisible ? "隐藏" : "显示"; }
        private void RegisterPwdToggle_Click(object sender, RoutedEventArgs e) { _regPwdVisible = !_regPwdVisible; RegisterPasswordBox.PasswordChar = _regPwdVisible ? '\0' : '●'; RegisterPwdToggle.Content = _regPwdVisible ? "隐藏" : "显示"; }
        private void RegisterConfirmToggle_Click(object sender, RoutedEventArgs e) { _regConfirmVisible = !_regConfirmVisible; RegisterConfirmBox.PasswordChar = _regConfirmVisible ? '\0' : '●'; RegisterConfirmToggle.Content = _regConfirmVisible ? "隐藏" : "显示"; }

        // ── 注册校验 ──────────────────────────────────────────────

        private void ActivationCodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_formattingCode || ActivationCodeBox == null) return;
            _formattingCode = true;
            try
            {
                // Keeps only letters and digits, upper-cases them, caps them at 16 and splits them
                // into dash-joined groups of four. Pasting "ab12-cd34 ef56gh78ij" gives
                // "AB12-CD34-EF56-GH78". A short last group stays short, so "abcd12" becomes
                // "ABCD-12".
                var raw = new string(ActivationCodeBox.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                if (raw.Length > 16) raw = raw.Substring(0, 16);
                var groups = Enumerable.Range(0, (raw.Length + 3) / 4).Select(i => raw.Substring(i * 4, Math.Min(4, raw.Length - i * 4)));
                var formatted = string.Join("-", groups);
                // Writes back only when the text actually changed, and puts the caret at the end
                // so typing continues after the last character once Text has been replaced.
                if (ActivationCodeBox.Text != formatted) { ActivationCodeBox.Text = formatted; ActivationCodeBox.CaretIndex = formatted.Length; }
            }
            finally { _formattingCode = false; }
            // Runs once per user edit, after the guard is cleared, because the nested TextChanged
            // call returns before reaching it.
            UpdateRegisterState();
        }

        /// <summary>
        /// Dashes added by the formatter are not counted, so "ABCD-EFGH-IJKL-MNOP" has length 16.
        /// </summary>
        private static string RawCode(string text) => text.Replace("-", string.Empty).Trim();

        private void RegisterField_PasswordChanged(object sender, RoutedEventArgs e) => UpdateRegisterState();
        private void RegisterField_TextChanged(object sender, TextChangedEventArgs e) => UpdateRegisterState();

        private void UpdateRegisterState()
        {
            if (RegisterButton == null || ActivationCodeBox == null) return;
            var codeLen = RawCode(ActivationCodeBox.Text).Length;
            var codeOk = codeLen == 16;
            var userOk = !string.IsNullOrWhiteSpace(RegisterUsernameBox.Text);
            var pwd = RegisterPasswordBox.Password;
            var pwdOk = pwd.Length >= 6;
            // A non-empty password is required for a match, so two empty boxes do not count as
            // matching.
            var samePwd = pwd.Length > 0 && pwd == RegisterConfirmBox.Password;
            var agreed = AgreeCb.IsChecked == true;

            // The activation code has three display states: empty shows the format hint, 1–15
            // characters shows a counter such as "10 / 16" plus how many are missing, and exactly
            // 16 shows it as well-formed. Only the server checks the code itself, on register.
            if (codeLen == 0) { ActvStateText.Text = string.Empty; ActvHint.Text = "16 位激活码，输入或粘贴后自动分段并转大写"; ActvBox.BorderBrush = Brush("#F5D2BA"); ActvBox.Background = Brush("#FFF9F5"); }
            else if (!codeOk) { ActvStateText.Text = $"{codeLen} / 16"; ActvStateText.Foreground = Brush("#8A92A6"); ActvHint.Text = $"还差 {16 - codeLen} 位，激活码共 16 位"; ActvBox.BorderBrush = Brush("#F5D2BA"); ActvBox.Background = Brush("#FFF9F5"); }
            else { ActvStateText.Text = "格式正确 ✓"; ActvStateText.Foreground = Brush("#087C45"); ActvHint.Text = "格式已确认，点击「开始使用」后由服务器校验激活码"; ActvBox.BorderBrush = Brush("#BEDCCE"); ActvBox.Background = Brush("#F6FBF8"); }
            ActvHint.Foreground = Brush(codeOk ? "#087C45" : "#8A92A6");

            string hint;
            // Only the first unmet requirement is shown, in this order, so the hint is empty
            // exactly when every check passes.
            if (!codeOk) hint = "填写完整激活码后可开始";
            else if (!userOk) hint = "请设置用户名";
            else if (!pwdOk) hint = "密码至少 6 位";
            else if (!samePwd) hint = "两次输入的密码不一致";
            else if (!agreed) hint = "请先勾选用户协议";
            else hint = string.Empty;
            RegisterHint.Text = hint;
            // Uses the same checks as the hint, plus !_busy, so the button stays off during a
            // request.
            RegisterButton.IsEnabled = codeOk && userOk && pwdOk && samePwd && agreed && !_busy;
        }

        // ── 登录 / 注册动作 ───────────────────────────────────────

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAuthActionAsync(LoginButton, async () =>
            {
                var result = await _authService.LoginAsync(LoginUsernameBox.Text, LoginPasswordBox.Password);
                if (!result.Success)
                {
                    // 网络问题时允许用上次会话离线进入
                    if (result.IsNetworkError)
                    {
                        var offline = await _authService.ValidateCachedSessionAsync();
                        if (offline.Success && _authService.CurrentSession != null)
                        {
                            var u = _authService.CurrentSession.Username;
                            if (MessageBox.Show("服务器暂时无法连接，是否以上次登录的账号「" + u + "」继续进入？", "离线模式", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                // Offline entry also switches to the account's own data directory,
                                // the same as a normal login.
                                UserDataService.Configure(_authService.CurrentSession); // 离线身份也要切换
                                DialogResult = true; Close(); return;
                            }
                        }
                    }
                    SetStatus(result.Message);
                    return;
                }
                // Runs before closing. SaveCredential deletes the cache instead when the remember
                // box is unchecked.
                SaveCredential(LoginUsernameBox.Text.Trim(), LoginPasswordBox.Password);
                UserDataService.Configure(_authService.CurrentSession); // 按账号切换到该账号独立的数据目录
                DialogResult = true;
                Close();
            });
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAuthActionAsync(RegisterButton, async () =>
            {
                // Repeats the match check from UpdateRegisterState before any request is sent.
                if (RegisterPasswordBox.Password != RegisterConfirmBox.Password)
                { SetStatus("两次输入的密码不一致"); return; }
                // The activation code is passed as it appears in the box, with its dashes.
                var result = await _authService.RegisterAsync(RegisterUsernameBox.Text, RegisterPasswordBox.Password, ActivationCodeBox.Text, RegisterEmailBox.Text);
                if (!result.Success) { SetStatus(result.Message); return; }
                SetStatus("注册成功，正在登录...");
                // After registering, signs in with the same username and password so the user does
                // not have to enter them again.
                var login = await _authService.LoginAsync(RegisterUsernameBox.Text, RegisterPasswordBox.Password);
                if (!login.Success)
                {
                    // ShowPage clears the status bar, so the reason is set after it.
                    ShowPage(false);
                    SetStatus("注册成功，但自动登录失败: " + login.Message);
                    // Prefills the login page with the new username, leaving only the password to
                    // enter.
                    LoginUsernameBox.Text = RegisterUsernameBox.Text.Trim();
                    return;
                }
                SaveCredential(RegisterUsernameBox.Text.Trim(), RegisterPasswordBox.Password);
                UserDataService.Configure(_authService.CurrentSession); // 按账号切换到该账号独立的数据目录
                DialogResult = true;
                Close();
            });
        }

        private async Task RunAuthActionAsync(Button button, Func<Task> action)
        {
            // Disables the button before awaiting, and any exception from the action becomes an
            // error status instead of escaping the async void handler. In finally, the register
            // button's state is recomputed from the fields rather than simply re-enabled, so it
            // stays off if the form is incomplete.
            try { _busy = true; button.IsEnabled = false; SetStatusInfo("正在请求服务器..."); await action(); }
            catch (Exception ex) { SetStatus(ex.Message); }
            finally { _busy = false; if (button == RegisterButton) UpdateRegisterState(); else button.IsEnabled = true; }
        }

        // ── 状态条 ────────────────────────────────────────────────

        private void ClearStatus() { StatusText.Text = string.Empty; StatusBorder.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// A message containing "成功" (success) gets the success style and every other message gets
        /// the error style. This is how "注册成功，正在登录..." shows as success while the later failure
        /// message, which also contains it, does too.
        /// </summary>
        private void SetStatus(string message) => SetStatusCore(message, message.Contains("成功") ? 1 : 2);
        private void SetStatusInfo(string message) => SetStatusCore(message, 0);

        /// <summary>
        /// kind 0 is informational, 1 is success and any other value is an error. Blank text hides
        /// the bar.
        /// </summary>
        private void SetStatusCore(string message, int kind)
        {
            if (string.IsNullOrWhiteSpace(message)) { ClearStatus(); return; }
            StatusText.Text = message;
            StatusBorder.Visibility = Visibility.Visible;
            switch (kind)
            {
                case 1: StatusBorder.Background = Brush("#EAF8F2"); StatusBorder.BorderBrush = Brush("#BEDCCE"); StatusText.Foreground = Brush("#2C6E54"); StatusIcon.Foreground = Brush("#087C45"); StatusIcon.Text = "✓"; break;
                case 0: StatusBorder.Background = Brush("#E7EFF3"); StatusBorder.BorderBrush = Brush("#C9DAE2"); StatusText.Foreground = Brush("#3E6478"); StatusIcon.Foreground = Brush("#4D7286"); StatusIcon.Text = "i"; break;
                default: StatusBorder.Background = Brush("#FFF5F5"); StatusBorder.BorderBrush = Brush("#EBC5BF"); StatusText.Foreground = Brush("#9C2E22"); StatusIcon.Foreground = Brush("#E8516F"); StatusIcon.Text = "!"; break;
            }
        }

        private static SolidColorBrush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        // ── 凭据缓存（DPAPI 加密） ────────────────────────────────

        private void LoadSavedCredential()
        {
            try
            {
                if (!File.Exists(_credentialCachePath)) return;
                var encrypted = File.ReadAllBytes(_credentialCachePath);
                // Decryption succeeds only for the same Windows user. Any exception leaves the
                // fields untouched, and missing JSON keys become empty strings.
                var raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var obj = JObject.Parse(Encoding.UTF8.GetString(raw));
                var username = obj["username"]?.ToString() ?? string.Empty;
                var password = obj["password"]?.ToString() ?? string.Empty;
                LoginUsernameBox.Text = username;
                LoginPasswordBox.Password = password;
                RegisterUsernameBox.Text = username;
                // The remember box starts ticked when either a username or a password was found.
                RememberUserCb.IsChecked = !string.IsNullOrWhiteSpace(username) || !string.IsNullOrWhiteSpace(password);
            }
            catch { }
        }

        private void SaveCredential(string username, string password)
        {
            try
            {
                // An unchecked remember box deletes any earlier cache, so unticking it and signing
                // in once forgets the account.
                if (RememberUserCb.IsChecked != true) { if (File.Exists(_credentialCachePath)) File.Delete(_credentialCachePath); return; }
                // A blank username leaves any existing file unchanged.
                if (string.IsNullOrWhiteSpace(username)) return;
                // Stored as compact JSON with a local timestamp, then encrypted with DPAPI for the
                // current user, overwriting the previous file.
                var payload = new JObject { ["username"] = username, ["password"] = password ?? string.Empty, ["saved_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_credentialCachePath, encrypted);
            }
            catch { }
        }
    }
}
