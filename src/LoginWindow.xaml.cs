/*
 * Signs a user in and hands the resulting session to the caller through Session and DialogResult.
 * The click handler runs strictly in order: account login, membership lookup, device seat claim,
 * then local activation and offline save. Any failed step writes its message to StatusText and
 * stops, leaving the window open for another try. The login log is written in the background after
 * success.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace WPFPasterEditor
{
    /// <summary>
    /// 登录窗口：与 App.TryAutoLoginAsync 相同的流程（登录、查会员会话、领取设备席位、保存离线租约、写登录日志）。
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly SupabaseClient _supabase = new SupabaseClient();

        /// <summary>登录成功后的会话；DialogResult 为 true 时有值</summary>
        public SessionInfo Session { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => EmailTextBox.Focus();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;
            // The email is trimmed, but the password is used exactly as typed.
            if (email.Length == 0 || password.Length == 0)
            {
                StatusText.Text = "请输入邮箱和密码";
                return;
            }

            // Disabled during the calls so repeated clicks can't start overlapping logins; the
            // finally block re-enables it on every path.
            LoginButton.IsEnabled = false;
            StatusText.Text = "正在登录...";
            try
            {
                var auth = await _supabase.LoginAsync(email, password);
                if (!auth.Success)
                {
                    StatusText.Text = auth.Error;
                    return;
                }

                // A null session means the account has no membership for this software. An expired
                // session is refused before any seat is claimed.
                var session = await _supabase.GetUserSessionAsync(auth.UserId, auth.AccessToken);
                if (session == null)
                {
                    StatusText.Text = "该账号未开通海报软件会员";
                    return;
                }
                if (session.IsExpired)
                {
                    StatusText.Text = "会员授权已到期，请联系管理员续期";
                    return;
                }

                // 领取设备席位
                var loginToken = Guid.NewGuid().ToString("N");
                // The session is filled in before the claim because the claim sends it to the
                // server. The token is a random 32-character hex string without hyphens.
                session.AppId = CurrentSessionManager.AppId;
                session.Email = auth.Email ?? email;
                session.HardwareId = CurrentSessionManager.HardwareId;
                session.LoginToken = loginToken;
                session.RememberMe = RememberMeCheckBox.IsChecked == true;
                var claimResult = await _supabase.ClaimDeviceSessionAsync(session, Environment.MachineName, auth.AccessToken);
                if (!claimResult.Success)
                {
                    StatusText.Text = claimResult.Error;
                    return;
                }
                // Only a successful claim gives the seat id. It is stored together with the
                // current UTC time as the last online moment.
                session.DeviceSessionId = claimResult.DeviceSessionId;
                session.LastOnlineTime = DateTime.UtcNow;

                // 保存并生效（未勾选记住时也保存：自动登录不用它，离线启动仍可用）
                CurrentSessionManager.SetSession(session.UserId, session.Email, session.HardwareId, loginToken, auth.AccessToken);
                // Saved even when RememberMe is unchecked; the flag travels inside the saved
                // session.
                OfflineLicenseManager.SaveSession(session);

                // 异步写入登录日志
                _ = Task.Run(async () =>
                {
                    // Fire-and-forget: the public IP lookup and the log insert run off the UI
                    // thread, and any failure is swallowed, so logging never delays or fails a
                    // login.
                    try { await _supabase.InsertLoginLogAsync(session.UserId, session.Email, session.HardwareId, await _supabase.GetPublicIpAsync(), auth.AccessToken); } catch { }
                });

                // Set before DialogResult, which closes a window shown with ShowDialog, so the
                // caller can read Session once ShowDialog returns true.
                Session = session;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "登录失败：" + ex.Message;
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags only on single clicks, so a double click on the title bar does not start a
            // drag.
            if (e.ClickCount == 1)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
