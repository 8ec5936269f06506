/*
 * Runs the application's startup and shutdown. On startup it removes retired built-in template
 * assets, checks whether the network is reachable and then picks a session: an automatic online
 * login from the cached session, the login window, or a cached offline session. Whichever path
 * succeeds stores the session in the static CurrentSession and IsOfflineMode properties before the
 * main window opens. Closing the main window shuts the application down. On exit it flushes
 * diagnostics, kills other processes with the same name and ends the process.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace WPFPasterEditor
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set by whichever startup path succeeds (auto-login, the login window or offline
        /// validation), always before OpenMainWindow runs.
        /// </summary>
        public static SessionInfo? CurrentSession { get; set; }
        /// <summary>
        /// True on both offline paths. Set back to false by a successful auto-login or window
        /// login.
        /// </summary>
        public static bool IsOfflineMode { get; set; }

        public App()
        {
            PerformanceDiagnostics.MarkProcessStarted();
            // The handlers are attached in the constructor so they are in place before OnStartup
            // runs. The relative file names resolve against the current working directory, not the
            // install folder.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                PerformanceDiagnostics.Record("exception.domain_unhandled", 0, Dispatcher, "type=" + (e.ExceptionObject?.GetType().Name ?? "unknown"));
                try { System.IO.File.WriteAllText("crash.log", e.ExceptionObject.ToString()); } catch { }
            };

            DispatcherUnhandledException += (s, e) =>
            {
                PerformanceDiagnostics.Record("exception.dispatcher_unhandled", 0, Dispatcher, "type=" + e.Exception.GetType().Name);
                try { System.IO.File.WriteAllText("ui_crash.log", e.Exception.ToString()); } catch { }
                // Marking the exception handled keeps the dispatcher running, so a UI exception is
                // only logged and does not end the application.
                e.Handled = true;
            };

            // This handler only records the event. It does not call SetObserved on the exception.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                PerformanceDiagnostics.Record("exception.task_unobserved", 0, Dispatcher, "type=" + e.Exception.GetType().Name);
            };
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Diagnostics are flushed before the process kill and Environment.Exit below, which
            // end the process with exit code 0.
            PerformanceDiagnostics.Flush(1000);
            // 终止所有残留的同名进程
            try
            {
                var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                var currentId = currentProcess.Id;
                var procName = currentProcess.ProcessName;
                // Every other process with this executable's name is killed. A failure to kill one
                // process is ignored and the loop moves on to the next.
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName(procName))
                {
                    if (proc.Id != currentId)
                    {
                        try { proc.Kill(); } catch { }
                    }
                }
            }
            catch { }
            // 确保完全关闭，包括可能的后台进程
            try { System.Environment.Exit(0); } catch { }
        }

        /// <summary>
        /// Because this is async void, the try/catch here is the only place that catches exceptions
        /// from StartupAsync. That includes exceptions from the network calls made during
        /// auto-login.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                var cleanup = RetiredCajaBuiltinTemplatePolicy.CleanupInstalledAssets(AppDomain.CurrentDomain.BaseDirectory);
                // update.log is written only when the cleanup actually removed something.
                // ProtectedSameNameFiles is logged but does not trigger the write.
                if (cleanup.FilesRemoved > 0 || cleanup.MetadataRemoved > 0 || cleanup.LayoutCachesRemoved > 0)
                {
                    try
                    {
                        System.IO.File.AppendAllText(
                            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log"),
                            $"[Caja 内置模板清理] files={cleanup.FilesRemoved} metadata={cleanup.MetadataRemoved} layouts={cleanup.LayoutCachesRemoved} protected={cleanup.ProtectedSameNameFiles}{Environment.NewLine}");
                    }
                    catch { }
                }
                await StartupAsync();
            }
            catch (Exception ex)
            {
                try { File.WriteAllText("startup_crash.log", ex.ToString()); } catch { }
                System.Windows.MessageBox.Show("程序启动失败：" + ex.Message + "\n\n详细信息已写入 startup_crash.log", "启动异常",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// The branch is chosen by CheckNetworkAsync. When it reports no network, the login window
        /// is never shown and only the cached offline session is tried.
        /// </summary>
        private async Task StartupAsync()
        {
            // 先检测网络
            bool hasNetwork = await CheckNetworkAsync();

            if (hasNetwork)
            {
                // 有网络：尝试自动登录
                bool autoLoginSuccess = await TryAutoLoginAsync();

                if (autoLoginSuccess)
                {
                    // 自动登录成功，直接进入主界面
                    OpenMainWindow();
                }
                else
                {
                    // 自动登录失败（未勾选记住/凭证过期），显示登录窗口
                    await ShowLoginAndStartMainAsync();
                }
            }
            else
            {
                // 无网络：尝试离线模式
                IsOfflineMode = true;
                var cachedSession = OfflineLicenseManager.LoadSession();
                var validation = OfflineLicenseManager.ValidateOffline(cachedSession);
                if (validation.IsValid)
                {
                    CurrentSession = cachedSession;
                    OpenMainWindow();
                }
                else
                {
                    System.Windows.MessageBox.Show(validation.ErrorMessage ?? "无法启动：网络不可用且离线缓存无效。\n请确保首次启动时已联网登录。", "启动失败",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                }
            }
        }

        private async Task ShowLoginAndStartMainAsync()
        {
            var loginWindow = new LoginWindow();
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();

            loginWindow.Closed += (s, args) =>
            {
                // A session counts as obtained only when DialogResult is true and the window
                // exposes a non-null Session. Any other way of closing counts as a failed login.
                if (loginWindow.DialogResult == true && loginWindow.Session != null)
                {
                    CurrentSession = loginWindow.Session;
                    IsOfflineMode = false;
                    tcs.TrySetResult(true);
                }
                else
                {
                    tcs.TrySetResult(false);
                }
            };

            // ShowDialog blocks until the window closes. The Closed handler has already set the
            // result by then, so the await below completes without waiting.
            loginWindow.ShowDialog();

            bool loginSuccess = await tcs.Task;
            if (loginSuccess)
            {
                // Open the main window through the dispatcher at Loaded priority,
                // so the login window has finished closing first.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OpenMainWindow();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // A cancelled or failed login falls back to the cached offline session even when
                // the network is available.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    TryOfflineFallback();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private async Task<bool> TryAutoLoginAsync()
        {
            var cachedSession = OfflineLicenseManager.LoadSession();
            if (cachedSession == null) return false;
            // AppId is set on the loaded object before the checks below, so it is also part of the
            // session saved at the end.
            cachedSession.AppId = "poster";
            
            // 必须是记住登录状态
            if (!cachedSession.RememberMe) return false;
            // The checks run in order and any failure means the login window is shown instead. The
            // session must exist, have RememberMe set, have an ExpireAt, not be expired and pass
            // the clock check.
            if (!cachedSession.ExpireAt.HasValue) return false;
            
            // 检查离线租约是否已过期 -> 是则要求重新联网登录
            if (cachedSession.IsExpired) return false;

            // 时钟合理性检查：系统时间不能早于 LastRunTime 5分钟以上
            if (DateTime.UtcNow < cachedSession.LastRunTime.AddMinutes(-5))
                return false;

            // 尝试在线验证 user_sessions
            var supabase = new SupabaseClient();
            // The server record replaces the cached session ID and expiry. The shop fields are
            // replaced only when the server returns a non-empty value, so cached shop details
            // survive blanks from the server.
            var dbSession = await supabase.GetUserSessionAnonAsync(cachedSession.UserId);
            
            if (dbSession == null || dbSession.IsExpired)
            {
                return false; // 会话不存在或过期
            }

            // 领取新的设备会话
            var newToken = Guid.NewGuid().ToString("N");
            cachedSession.UserSessionId = dbSession.UserSessionId;
            cachedSession.ExpireAt = dbSession.ExpireAt;
            cachedSession.HardwareId = CurrentSessionManager.HardwareId;
            cachedSession.LoginToken = newToken;
            if (!string.IsNullOrEmpty(dbSession.ShopName)) cachedSession.ShopName = dbSession.ShopName;
            if (!string.IsNullOrEmpty(dbSession.ShopAddress)) cachedSession.ShopAddress = dbSession.ShopAddress;
            if (!string.IsNullOrEmpty(dbSession.ShopPhone)) cachedSession.ShopPhone = dbSession.ShopPhone;

            var deviceName = Environment.MachineName;
            var claimResult = await supabase.ClaimDeviceSessionAsync(cachedSession, deviceName, null);
            if (!claimResult.Success)
            {
                return false; // 写入设备失败
            }
            cachedSession.DeviceSessionId = claimResult.DeviceSessionId;
            cachedSession.LastOnlineTime = DateTime.UtcNow;

            // 保存并生效
            OfflineLicenseManager.SaveSession(cachedSession);
            CurrentSession = cachedSession;
            IsOfflineMode = false;
            CurrentSessionManager.SetSession(cachedSession.UserId, cachedSession.Email, cachedSession.HardwareId, newToken, null);
            
            // 异步写入登录日志
            _ = System.Threading.Tasks.Task.Run(async () => 
            { 
                try { await supabase.InsertLoginLogAnonAsync(cachedSession.UserId, cachedSession.Email, cachedSession.HardwareId); } catch { }
            });

            return true;
        }

        private void TryOfflineFallback()
        {
            IsOfflineMode = true;
            var cachedSession = OfflineLicenseManager.LoadSession();
            var validation = OfflineLicenseManager.ValidateOffline(cachedSession);
            if (validation.IsValid)
            {
                CurrentSession = cachedSession;
                OpenMainWindow();
            }
            else
            {
                System.Windows.MessageBox.Show("登录已取消，且离线缓存不可用。程序将退出。", "提示",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
            }
        }

        private void OpenMainWindow()
        {
            var mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();

            // Closing the main window shuts down the whole application. The null check covers the
            // case where Application.Current is already gone.
            mainWindow.Closed += (s, args) =>
            {
                if (Application.Current != null)
                {
                    Application.Current.Shutdown();
                }
            };
        }

        private async static Task<bool> CheckNetworkAsync()
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // The timeout is 3000 milliseconds. Both a failed ping and a ping exception fall
                // through to the interface check.
                var reply = await ping.SendPingAsync("backend.example", 3000);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
            }
            catch { }

            // 深度检测：遍历网卡，任意一张已启用且非回环/隧道就算有网络
            try
            {
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Any interface that is Up and is neither loopback nor a tunnel counts as
                        // a network. So this can return true even when the backend host did not
                        // answer the ping.
                        if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                            nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            
            return false;
        }
    }
}
