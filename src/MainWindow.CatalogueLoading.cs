/*
 * Loads the main window's product catalogue from one of three sources and keeps the UI in step
 * with it. It also holds a silent update check, the image database version label, the properties
 * panel toggle, a key filter and the WebView2 message handler. LoadProductsAsync gives each load a
 * generation number. LoadProductsCoreAsync, the background LiteDB refresh and
 * SwitchToPrinoroDatabaseAsync compare that number with _databaseLoadGeneration and stop quietly
 * once a newer load has begun. A LAN server is served from the LiteDB cache when that cache was
 * filled from the same server and is refreshed in the background; otherwise the LAN is read and
 * the result is written to the cache. LAN failures fall back to the Prinoro source by starting a
 * new load, while Caja Express failures leave the window offline with a retry button.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFPasterEditor;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        // ==================== 云端信息栏 ====================

        /// <summary>
        /// 本地兜底信息：即使 Supabase 没配置或读取失败，信息栏也不会空白。
        /// </summary>
        private List<CloudNotice> GetDefaultCloudNotices()
        {
            // A new list is built on each call, so callers may change it freely; UpdatedAt is set
            // to the current UTC time at every call, and the two entries carry distinct Ids and
            // SortOrder values 10 and 20.
            return new List<CloudNotice>
            {
                new CloudNotice
                {
                    Id = "local-preview-tip",
                    Title = "实时预览提示",
                    Content = "左侧修改商品、价格或图片后，海报预览会自动刷新。批量打印前建议先检查每张海报是否完整。",
                    NoticeType = "tutorial",
                    FontSize = 13,
                    FontWeightText = "normal",
                    TextColor = "#D1D5DB",
                    BackgroundColor = "#0B1220",
                    SortOrder = 10,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow
                },
                new CloudNotice
                {
                    Id = "local-cloud-tip",
                    Title = "云端信息栏",
                    Content = "这里可以从 Supabase 动态展示教程、公告和小图片。软件启动时检查一次，之后每 30 分钟自动更新。",
                    NoticeType = "notice",
                    FontSize = 13,
                    FontWeightText = "normal",
                    TextColor = "#CBD5E1",
                    BackgroundColor = "#111827",
                    SortOrder = 20,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow
                }
            };
        }

        private void SetCloudNoticesStatus(string text)
        {
            // The status text block may still be null if this runs before the window's controls
            // exist; the call then does nothing.
            if (CloudNoticesStatusText != null)
                CloudNoticesStatusText.Text = text;
        }

        #region 静默更新检查

        /// <summary>
        /// 静默检查更新，有新版本静默下载解压
        /// </summary>
        private async System.Threading.Tasks.Task CheckUpdateSilentAsync()
        {
            // The Closed handler and the progress callback both capture updateWindow. Once the
            // user closes the window, the handler nulls it and sets updateWindowDismissed, so
            // later steps skip the window, and the dismissed flag also suppresses the success
            // message box.
            UpdateProgressWindow updateWindow = null;
            bool updateWindowDismissed = false;
            try
            {
                updateWindow = new UpdateProgressWindow { Owner = this, ShowInTaskbar = false };
                updateWindow.Closed += (sender, args) =>
                {
                    updateWindowDismissed = true;
                    updateWindow = null;
                };
                updateWindow.Show();
                // The Progress instance is created here on the UI thread, so its callbacks are
                // posted back to that thread and may touch the window; the IsVisible check drops
                // reports that arrive after the window was hidden or closed.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    if (updateWindow != null && updateWindow.IsVisible)
                    {
                        updateWindow.UpdateProgress(p);
                    }
                });

                var updateManager = new UpdateManager();
                var session = App.CurrentSession;
                // CheckAndUpdateAsync is started on a pool thread, so any synchronous work it does
                // before its first await does not hold the UI thread; the session is read
                // beforehand on the UI thread.
                var result = await System.Threading.Tasks.Task.Run(() => updateManager.CheckAndUpdateAsync(progress, session));

                // A reported error is logged and shown in the progress window for 2.5 seconds
                // before the window closes; no message box is raised on this path.
                if (!string.IsNullOrEmpty(result.Error))
                {
                    Log($"更新失败: {result.Error}");
                    if (updateWindow != null && updateWindow.IsVisible)
                    {
                        updateWindow.MarkFailed("更新失败：" + result.Error);
                        await System.Threading.Tasks.Task.Delay(2500);
                        updateWindow.CloseSafely();
                    }
                    return;
                }

                // This is checked after the error branch, so a failure is still logged even if the
                // user closed the window or the application is closing; a successful update then
                // ends here without any message.
                if (updateWindowDismissed || _isApplicationClosing)
                {
                    return;
                }

                // 更新了数据库或模板 → 刷新模板面板
                if (result.DatabaseUpdated || result.PrinoroDatabaseUpdated || result.TemplatesUpdated || result.ImagesUpdated || result.PrivateContentUpdated)
                {
                    if (updateWindow != null && updateWindow.IsVisible)
                    {
                        updateWindow.MarkCompleted(result.Message);
                        await System.Threading.Tasks.Task.Delay(1200);
                        updateWindow.CloseSafely();
                    }
                    // Nulling the local here means no later step in this method addresses the
                    // window after it has been closed.
                    updateWindow = null;
                    // Only a template change is applied within this session; the other kinds of
                    // update are reported in the message box, which asks for a restart.
                    if (result.TemplatesUpdated)
                    {
                        await RefreshTemplatesAsync();
                    }

                    System.Windows.MessageBox.Show(
                        $"自动更新完成！\n\n{result.Message}\n请重启程序以确保所有更新生效。",
                        "更新成功",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                else if (updateWindow != null && updateWindow.IsVisible)
                {
                    // Nothing was updated, so the window closes at once without showing a
                    // completed or failed state.
                    updateWindow.CloseSafely();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the update manager or from the template refresh end up here;
                // they are logged and shown for 2.5 seconds, and are not rethrown.
                Log($"更新总流程异常: {ex.Message}");
                if (updateWindow != null && updateWindow.IsVisible)
                {
                    updateWindow.MarkFailed("更新异常：" + ex.Message);
                    await System.Threading.Tasks.Task.Delay(2500);
                    updateWindow.CloseSafely();
                }
            }
        }

        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only, which lets WPF share it between elements and use
            // it from any thread.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Maps the version state to a colour. UpToDate gets the up-to-date brush; UpdateAvailable,
        /// NotInstalled and Updating share the attention brush; any other value falls back to the
        /// normal brush.
        /// </summary>
        private static Brush GetImageDbVersionBrush(WPFPasterEditor.Core.ImageDatabaseVersionState state)
        {
            switch (state)
            {
                case WPFPasterEditor.Core.ImageDatabaseVersionState.UpToDate:
                    return ImageDbVersionUpToDateBrush;
                case WPFPasterEditor.Core.ImageDatabaseVersionState.UpdateAvailable:
                case WPFPasterEditor.Core.ImageDatabaseVersionState.NotInstalled:
                case WPFPasterEditor.Core.ImageDatabaseVersionState.Updating:
                    return ImageDbVersionAttentionBrush;
                default:
                    return ImageDbVersionNormalBrush;
            }
        }

        /// <summary>
        /// The version service may raise this event from any thread. The refresh runs directly when
        /// the call is already on the UI thread and is otherwise queued with BeginInvoke, and it is
        /// dropped once the dispatcher or the application is shutting down.
        /// </summary>
        private void ImageDatabaseVersionService_Changed(object sender, EventArgs e)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || _isApplicationClosing)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                RefreshImageDbVersionDisplay();
                return;
            }

            dispatcher.BeginInvoke(new Action(RefreshImageDbVersionDisplay));
        }

        /// <summary>
        /// Reads ImageDatabaseVersionService.Current once, so the text, colour and tooltip all come
        /// from the same snapshot.
        /// </summary>
        private void RefreshImageDbVersionDisplay()
        {
            // Skipped while the status bar controls are not yet created; the tooltip text is
            // filled only when its own control exists.
            if (ImageDbVersionValueText == null)
            {
                return;
            }

            try
            {
                var snapshot = WPFPasterEditor.Core.ImageDatabaseVersionService.Current;
                ImageDbVersionValueText.Text = snapshot.DisplayText;
                ImageDbVersionValueText.Foreground = GetImageDbVersionBrush(snapshot.State);

                if (ImageDbVersionToolTipText != null)
                {
                    ImageDbVersionToolTipText.Text = snapshot.ToolTipText;
                }
            }
            catch (Exception)
            {
                // The status bar must never block image loading or update checks.
            }
        }
        /// <summary>
        /// Appends one line with the local timestamp to update.log in the application folder; any
        /// IO error is swallowed, so logging cannot interrupt the update flow.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log"),
                    $"[{DateTime.Now}] {msg}\n");
            }
            catch { }
        }

        #endregion

        private void LoadShopInfo()
        {
            // Missing shop fields load as empty strings rather than null, so each text box is
            // always overwritten.
            var c = ShopConfig.Load();
            supermarketTb.Text = c.supermarket ?? "";
            addressTb.Text     = c.address     ?? "";
            phoneTb.Text       = c.phone       ?? "";
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window downwards, so marking it handled here keeps these
        /// combinations from the KeyDown handlers of the window's WPF elements. The modifier tests
        /// are bit masks, so extra modifiers still match: Ctrl+Shift+S is caught by the Ctrl+S test
        /// and Ctrl+Alt+U by the Ctrl+U test.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F12 - 禁用
            if (e.Key == Key.F12)
            {
                e.Handled = true;
                return;
            }

            // Ctrl+Shift+I - 禁用 DevTools
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && e.Key == Key.I)
            {
                e.Handled = true;
                return;
            }

            // Ctrl+U - 禁用查看源代码
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.U)
            {
                e.Handled = true;
                return;
            }

            // Ctrl+S - 禁用保存
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.S)
            {
                e.Handled = true;
                return;
            }
        }

        #region 属性面板折叠/展开

        private void TogglePropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            SetPropertiesPanelVisible(!_isPropertiesPanelVisible);
        }

        private void SetPropertiesPanelVisible(bool isVisible)
        {
            // The flag is stored before the null check, so a call made before the layout controls
            // exist still records the wanted state for the next toggle.
            _isPropertiesPanelVisible = isVisible;

            if (PropertiesColumn == null || PropertiesPanel == null || PropertiesGridSplitter == null)
            {
                return;
            }

            if (isVisible)
            {
                // Restores the width remembered at the last hide, or 300 if none was saved.
                // Example: a panel dragged to 420 and then hidden reopens at 420.
                PropertiesColumn.Width = _propertiesPanelWidth.Value > 0 ? _propertiesPanelWidth : new GridLength(300);
                PropertiesPanel.Visibility = Visibility.Visible;
                PropertiesGridSplitter.Visibility = Visibility.Visible;

                if (TogglePropertiesButton != null)
                {
                    TogglePropertiesButton.Content = "隐藏属性";
                }
            }
            else
            {
                // The width is saved only when it is positive, so a second hide in a row does not
                // overwrite the remembered width with the 0 set below.
                if (PropertiesColumn.Width.Value > 0)
                {
                    _propertiesPanelWidth = PropertiesColumn.Width;
                }

                PropertiesPanel.Visibility = Visibility.Collapsed;
                PropertiesGridSplitter.Visibility = Visibility.Collapsed;
                PropertiesColumn.Width = new GridLength(0);

                if (TogglePropertiesButton != null)
                {
                    TogglePropertiesButton.Content = "显示属性";
                }
            }
        }

        #endregion

        #region 数据加载
        
        /// <summary>
        /// Opens a connection early only for providers that use the LAN catalogue cache, passing
        /// the same limit of 10 that the load path uses; both the result and any exception are
        /// ignored.
        /// </summary>
        private async System.Threading.Tasks.Task WarmUpDatabaseAsync()
        {
            try
            {
                var provider = GetActiveProductCatalogProvider();
                if (!provider.SupportsLanCatalogCache)
                {
                    return;
                }

                await provider.TestConnectionAsync(10);
            }
            catch { }
        }

        /// <summary>
        /// 异步加载商品数据 - LiteDB 快速启动版本
        /// </summary>
        private async System.Threading.Tasks.Task LoadProductsAsync(
            bool lanConnectionAlreadyVerified = false,
            string fallbackReason = null)
        {
            // Each call takes a new generation number, and any load still running with an older
            // number fails IsCurrentDatabaseLoad and stops before binding. _activeDatabaseLoads
            // counts overlapping loads; here it feeds only the diagnostics record in finally.
            int loadGeneration = System.Threading.Interlocked.Increment(ref _databaseLoadGeneration);
            System.Threading.Interlocked.Increment(ref _activeDatabaseLoads);
            System.Diagnostics.Stopwatch loadWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await LoadProductsCoreAsync(loadGeneration, lanConnectionAlreadyVerified, fallbackReason);
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is dropped, so it cannot overwrite the state
                // set by the newer load.
                if (IsCurrentDatabaseLoad(loadGeneration))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetOfflineMode("商品数据加载失败，可重新连接：" + ex.Message);
                    }));
                }
            }
            finally
            {
                // The total time is recorded for every load, whether it finished, failed or was
                // superseded, together with the number of loads still running.
                System.Threading.Interlocked.Decrement(ref _activeDatabaseLoads);
                loadWatch.Stop();
                PerformanceDiagnostics.Record(
                    "database.load.total",
                    loadWatch.ElapsedMilliseconds,
                    Dispatcher,
                    "generation=" + loadGeneration + " active=" + System.Threading.Volatile.Read(ref _activeDatabaseLoads));
            }
        }

        private async System.Threading.Tasks.Task LoadProductsCoreAsync(
            int loadGeneration,
            bool lanConnectionAlreadyVerified,
            string fallbackReason)
        {
            // The measurement scope wraps the whole method, so its time covers every branch,
            // including the awaited network reads.
            using (PerformanceDiagnostics.Measure("database.load.setup", Dispatcher, "async=true"))
            {
            var config = AppConfig.Load();
            var profile = _sourceProfileStore.GetSelectedProfile();

            if (profile.SourceType != ProductSourceType.CajaExpress && DatabaseButton != null)
            {
                DatabaseButton.Content = "📚 ②数据库";
            }

            if (profile.SourceType == ProductSourceType.CajaExpress)
            {
                // Resolving the Caja host can take time, and a newer load may have started when it
                // returns. A null profile means no host was found, which leaves the window offline
                // with a retry button.
                profile = await ResolveCajaProfileAsync(profile, loadGeneration);
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                if (profile == null)
                {
                    SetOfflineMode("未找到 Caja Express 主机。点击“重试连接”重新搜索，或在搜索窗口打开高级设置。");
                    return;
                }

                // The resolved profile is saved and counted as verified, so the Caja branch below
                // skips its own connection test.
                _sourceProfileStore.SaveSelectedProfile(profile);
                lanConnectionAlreadyVerified = true;
            }

            var provider = _productCatalogProviderFactory.Create(profile);
            // The display name comes from the saved server selection when there is one, and
            // otherwise from the profile.
            string serverDisplay = config.SelectedServer ?? profile.DisplayName ?? string.Empty;
            string connStr = provider.LegacyImageConnectionString;
            bool isPrinoro = profile.SourceType == ProductSourceType.PrinoroOffline;
            bool isSqlCatalog = profile.SourceType == ProductSourceType.CajaExpress;

            string cleanServer = CleanServerName(serverDisplay);
            // The LiteDB cache is used only when it was filled from the same server.
            // CleanServerName strips the icon prefixes on both sides and the comparison ignores
            // case, so a cached "🖥️ SHOP01" matches a selected "shop01".
            bool canUseLiteCache = provider.SupportsLanCatalogCache &&
                string.Equals(CleanServerName(config.CachedLanServer), cleanServer, StringComparison.OrdinalIgnoreCase);
            Dispatcher.Invoke(() => SetDatabaseModeLabels(isPrinoro, cleanServer, fallbackReason));

            // Prinoro path: the whole catalogue is read and bound on the UI thread if this load is
            // still current, and errors are reported through PrinoroLoadError; this branch always
            // returns and never tries another source.
            if (isPrinoro)
            {
                try
                {
                    var products = await ReadProductCatalogAsync(provider, "database.query.prinoro");
                    if (!IsCurrentDatabaseLoad(loadGeneration))
                    {
                        return;
                    }

                    // Only the binding step is timed here; ReadProductCatalogAsync records the
                    // read separately under the operation name passed to it.
                    var bindWatch = Stopwatch.StartNew();
                    Dispatcher.Invoke(() => BindLoadedProductCatalog(products, false, fallbackReason));
                    bindWatch.Stop();
                    PerformanceDiagnostics.Record(
                        "database.bind_catalog",
                        bindWatch.ElapsedMilliseconds,
                        Dispatcher,
                        "count=" + products.Count + " source=prinoro");
                }
                catch (Exception ex)
                {
                    if (IsCurrentDatabaseLoad(loadGeneration))
                    {
                        Dispatcher.Invoke(() => new PrinoroLoadError { ex = ex, sourceState = CreateDatabaseSourceState(fallbackReason) }.Report());
                    }
                }
                return;
            }

            // Caja Express path: it follows the Prinoro steps, but it saves the selected profile
            // again before reading and reports errors through CajaLoadError.
            if (isSqlCatalog)
            {
                try
                {
                    if (!lanConnectionAlreadyVerified)
                    {
                        // A failed connection test is reported and ends the load without reading
                        // any products.
                        var queryConnectionResult = await provider.TestConnectionAsync(10);
                        if (!queryConnectionResult.Success)
                        {
                            Dispatcher.Invoke(() => new CajaConnectionFailure { result = queryConnectionResult, productsResult = new CajaProductsResult { sourceState = CreateDatabaseSourceState(fallbackReason) } }.Report());
                            return;
                        }
                    }

                    _sourceProfileStore.SaveSelectedProfile(profile);
                    var products = await ReadProductCatalogAsync(provider, "database.query.caja");
                    if (!IsCurrentDatabaseLoad(loadGeneration))
                    {
                        return;
                    }

                    var bindWatch = Stopwatch.StartNew();
                    Dispatcher.Invoke(() => BindLoadedProductCatalog(products, false, fallbackReason));
                    bindWatch.Stop();
                    PerformanceDiagnostics.Record(
                        "database.bind_catalog",
                        bindWatch.ElapsedMilliseconds,
                        Dispatcher,
                        "count=" + products.Count + " source=caja");
                }
                catch (Exception ex)
                {
                    if (IsCurrentDatabaseLoad(loadGeneration))
                    {
                        Dispatcher.Invoke(() => new CajaLoadError { ex = ex, sourceState = CreateDatabaseSourceState(fallbackReason) }.Report());
                    }
                }
                return;
            }

            // Legacy LAN path: unless the caller has already verified the server, a failed
            // connection test switches to Prinoro, and the status text says whether the test timed
            // out or failed.
            if (!lanConnectionAlreadyVerified)
            {
                var lanConnectionResult = await provider.TestConnectionAsync(10);
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                if (!lanConnectionResult.Success)
                {
                    string lanStatus = lanConnectionResult.TimedOut
                        ? CleanServerName(serverDisplay) + " 连接超过 10 秒，已自动切换"
                        : CleanServerName(serverDisplay) + " 连接失败，已自动切换";
                    await SwitchToPrinoroDatabaseAsync(lanStatus, loadGeneration);
                    return;
                }
            }

            // 3. 初始化 LiteDB
            var liteService = new LiteDbProductService();

            // 4. 加载数据（优先 LiteDB 本地缓存，秒开）
            try
            {
                List<Product> products = null;

                if (canUseLiteCache)
                {
                    // The cache is read on a pool thread, and an empty cache is turned into null
                    // so the code below takes the LAN branch.
                    products = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var p = liteService.GetAllProducts();
                        if (p != null && p.Count > 0) return p;
                        return null;
                    });
                }

                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                // ✅ 如果 LiteDB 有数据，立即显示（秒开）
                if (products != null && products.Count > 0)
                {
                    // Finds the newest update time in the cache. A GUpdateTime of
                    // DateTime.MinValue counts as no time, so if every product has it, maxTime
                    // stays MinValue.
                    var maxTime = products.Any(p => p.GUpdateTime != DateTime.MinValue)
                        ? products.Max(p => p.GUpdateTime)
                        : DateTime.MinValue;

                    // The cached catalogue is shown at once, before any network work; the LAN is
                    // contacted only afterwards, by the two background steps below.
                    Dispatcher.Invoke(() => BindLoadedProductCatalog(products, maxTime, true, null));

                    // ⚠️ tempConnStr 必须在 Task.Run 之前捕获
                    string tempConnStr = connStr;

                    // 后台增量同步（不阻塞 UI）
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // SyncFromLanAsync receives the newest cached time and the cached row
                            // count and is waited on inside the pool thread; anything it throws is
                            // swallowed, so the catalogue already bound from the cache stays in
                            // place.
                            SyncFromLanAsync(maxTime, products.Count,
                                tempConnStr, liteService, _productCache,
                                cleanServer, loadGeneration).Wait();
                        }
                        catch { }
                    });

                    // Not awaited. The method returns while this compares a LAN snapshot with the
                    // cache and rebuilds the cache when they differ, and it checks the load
                    // generation itself before each step.
                    RefreshLiteDbFromLanIfNeededAsync(
                        liteService,
                        provider,
                        products,
                        maxTime,
                        tempConnStr,
                        cleanServer,
                        loadGeneration);
                    return;
                }

                // LiteDB 没数据，必须从局域网加载
                if (string.IsNullOrEmpty(connStr))
                {
                    // With no usable cache and no connection string there is nothing to read, so
                    // the no-data-source state is reported and no fallback is tried.
                    Dispatcher.Invoke(() => new DatabaseLoadState { window = this }.ReportNoDataSource());
                    return;
                }

                List<Product> lanProducts = null;
                string lanLoadError = null;
                try
                {
                    // One retry follows a 2 second pause. Only the retry's error message is kept,
                    // and it decides which status text is used below.
                    lanProducts = await ReadProductCatalogAsync(provider, "database.query.legacy");
                }
                catch
                {
                    await System.Threading.Tasks.Task.Delay(2000);
                    try
                    {
                        lanProducts = await ReadProductCatalogAsync(provider, "database.query.legacy_retry");
                    }
                    catch (Exception ex2)
                    {
                        lanLoadError = ex2.Message;
                    }
                }

                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                // An empty result and a failed read both switch to Prinoro. Example: if the first
                // read throws and the retry returns zero rows, lanLoadError is null and the status
                // says the server has no products.
                if (lanProducts == null || lanProducts.Count == 0)
                {
                    string reason = string.IsNullOrEmpty(lanLoadError)
                        ? CleanServerName(serverDisplay) + " 无商品数据，已自动切换"
                        : CleanServerName(serverDisplay) + " 数据加载失败，已自动切换";
                    await SwitchToPrinoroDatabaseAsync(reason, loadGeneration);
                    return;
                }

                // The LAN rows are bound before the cache write below starts.
                Dispatcher.Invoke(() => BindLoadedProductCatalog(lanProducts, true, fallbackReason));

                // 后台转存到 LiteDB
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The LAN rows are already bound to the UI, so a failure to store them in the
                    // cache only costs the fast start next time. SyncToLiteDb also records which
                    // server filled the cache, which the next start checks before trusting it.
                    new LanProductsResult { lanProducts = lanProducts, sourceState = CreateDatabaseSourceState(null, liteService, cleanServer) }.SyncToLiteDb();
                });
            }
            catch (Exception)
            {
                // Any other exception on the LAN path also switches to Prinoro, unless a newer
                // load has already taken over.
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                await SwitchToPrinoroDatabaseAsync(CleanServerName(serverDisplay) + " 加载异常，已自动切换", loadGeneration);
            }
            } // end using (PerformanceDiagnostics.Measure("database.load.setup"))
        }

        private async System.Threading.Tasks.Task<List<Product>> ReadProductCatalogAsync(
            IProductCatalogProvider provider,
            string operation)
        {
            // A null provider gives an empty list rather than an exception, and a null result from
            // the provider is likewise copied as an empty list.
            if (provider == null)
            {
                return new List<Product>();
            }

            var totalWatch = Stopwatch.StartNew();
            // callWatch stops as soon as GetAllProductsAsync hands back its task, so callMs
            // measures only the synchronous part of the call, while the total time also covers the
            // await and the copy.
            var callWatch = Stopwatch.StartNew();
            var productsTask = provider.GetAllProductsAsync();
            callWatch.Stop();
            var products = await productsTask;

            // Copying a very large catalog on the WPF thread can visibly freeze navigation,
            // so the O(rows) copy is performed away from the UI thread.
            var copiedProducts = await System.Threading.Tasks.Task.Run(() =>
                new List<Product>(products ?? new List<Product>()));
            totalWatch.Stop();
            PerformanceDiagnostics.Record(
                operation,
                totalWatch.ElapsedMilliseconds,
                Dispatcher,
                "count=" + copiedProducts.Count +
                " callMs=" + callWatch.ElapsedMilliseconds +
                " materialize=background");
            // The returned list is a new List built from the provider's result, so callers can
            // keep or replace it without touching the provider's own list.
            return copiedProducts;
        }

        private async System.Threading.Tasks.Task RefreshLiteDbFromLanIfNeededAsync(
            LiteDbProductService liteService,
            IProductCatalogProvider provider,
            List<Product> localProducts,
            DateTime localMaxTime,
            string lanConnectionString,
            string expectedServer,
            int loadGeneration)
        {
            if (liteService == null || string.IsNullOrEmpty(lanConnectionString))
            {
                return;
            }

            try
            {
                // The snapshot carries only the LAN row count and newest update time, so the cache
                // can be compared without reading the whole catalogue.
                var lanSnapshot = await provider.GetSnapshotAsync();
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }
                int localCount = localProducts?.Count ?? 0;

                // The cache is rebuilt when it was filled from another server, when the row counts
                // differ, or when the LAN has a newer update time. Example: 1200 cached rows
                // against 1200 LAN rows with the same newest time and server return here, while
                // 1250 LAN rows trigger a full reread.
                bool hasNewData = !string.Equals(
                        CleanServerName(AppConfig.Load().CachedLanServer),
                        expectedServer,
                        StringComparison.OrdinalIgnoreCase) ||
                    lanSnapshot.Count != localCount ||
                    lanSnapshot.MaxUpdateTime > localMaxTime;

                if (!hasNewData)
                {
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = $"本地商品 {localCount} 条，局域网 {lanSnapshot.Count} 条，正在同步...";
                    }
                });

                var lanProducts = await ReadProductCatalogAsync(provider, "database.query.refresh");
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }
                // An empty LAN read leaves both the cache and the bound catalogue untouched.
                if (lanProducts == null || lanProducts.Count == 0)
                {
                    return;
                }

                // The cache is replaced on a pool thread. If this throws, the catch below skips
                // saving CachedLanServer, so this method does not record a server whose rows
                // failed to reach the cache.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    liteService.ReplaceFromLan(lanProducts);
                });
                if (!IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }

                // Recording the server lets the next load pass the canUseLiteCache test in
                // LoadProductsCoreAsync.
                var config = AppConfig.Load();
                config.CachedLanServer = expectedServer;
                AppConfig.Save(config);

                // _productCache and _maxUpdateTime are swapped together on the UI thread, so any
                // open selector window receives the same catalogue and time as the window holds.
                Dispatcher.Invoke(() =>
                {
                    _productCache = lanProducts;
                    _lastLoadTime = DateTime.Now;
                    _maxUpdateTime = lanProducts.Any(p => p.GUpdateTime != DateTime.MinValue)
                        ? lanProducts.Max(p => p.GUpdateTime)
                        : DateTime.MinValue;

                    _activeProductSelectorWindow?.UpdateProductCatalog(_productCache, _maxUpdateTime);
                    if (DatabaseButton != null)
                        DatabaseButton.ToolTip = $"已加载 {lanProducts.Count} 条商品 (局域网已同步)";
                    if (DataStatusText != null)
                        DataStatusText.Text = $"LiteDB 已同步 ({lanProducts.Count} 条商品)";
                });
            }
            catch
            {
                // 后台刷新失败不影响当前 LiteDB 查询。
            }
        }

        private bool IsCurrentDatabaseLoad(int loadGeneration)
        {
            // Volatile.Read is used because the counter is changed with Interlocked from whichever
            // thread a load or switch runs on, and background continuations compare against it.
            return System.Threading.Volatile.Read(ref _databaseLoadGeneration) == loadGeneration;
        }

        private async System.Threading.Tasks.Task SwitchToPrinoroDatabaseAsync(string reason, int expectedLoadGeneration)
        {
            // A superseded load cannot switch sources.
            if (!IsCurrentDatabaseLoad(expectedLoadGeneration))
            {
                return;
            }

            // Raising the generation before the new load starts invalidates the failing load and
            // any background refresh tied to it; LoadProductsAsync then takes a further number of
            // its own.
            System.Threading.Interlocked.Increment(ref _databaseLoadGeneration);
            _sourceProfileStore.SelectPrinoroOffline();
            Dispatcher.Invoke(() =>
            {
                // _isInitializing is forced to true while the combo box selection changes, and the
                // earlier value is put back in finally even if the change throws.
                bool previousInit = _isInitializing;
                _isInitializing = true;
                try
                {
                    // Selects the first entry that IsPrinoroServer accepts; if no entry matches,
                    // the selection stays as it was.
                    foreach (ComboBoxItem item in serverComboBox.Items.OfType<ComboBoxItem>())
                    {
                        if (PrinoroProductService.IsPrinoroServer(item.Content?.ToString()))
                        {
                            serverComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                finally
                {
                    _isInitializing = previousInit;
                }

                _isPrinoroDatabaseMode = true;
                UpdatePrinoroProductButton();
                if (DataStatusText != null)
                {
                    DataStatusText.Text = reason + "，正在加载逸辰数据库...";
                }
            });

            // The reason goes into the new load as fallbackReason, and the connection is not
            // treated as verified.
            await LoadProductsAsync(false, reason);
        }

        private static string CleanServerName(string serverDisplay)
        {
            // Removes each icon prefix together with its trailing space and trims the result; null
            // gives an empty string. Example: "🖥️ SHOP01 " becomes "SHOP01".
            return (serverDisplay ?? "")
                .Replace("🖥️ ", "")
                .Replace("🖨️ ", "")
                .Replace("⚫ ", "")
                .Replace("🗄️ ", "")
                .Trim();
        }

        private void SetOfflineMode(string reason)
        {
            // Clearing _productCache drops the loaded catalogue, and the open selector window, if
            // any, is given the reason.
            _isServerMode = false;
            _productCache = null;
            _activeProductSelectorWindow?.SetCatalogLoadError(reason);
            UpdatePrinoroProductButton();
            if (DatabaseButton != null)
            {
                // Only a Caja Express source keeps the button enabled, labelled as a retry; for
                // other sources it is disabled with the plain label, and in both cases the reason
                // becomes its tooltip.
                bool canRetry = _sourceProfileStore.GetSelectedProfile().SourceType == ProductSourceType.CajaExpress;
                DatabaseButton.IsEnabled = canRetry;
                DatabaseButton.Content = canRetry ? "🔄 重试连接" : "📚 数据库";
                DatabaseButton.ToolTip = reason;
            }
            if (DataStatusText != null)
            {
                DataStatusText.Text = reason;
            }
        }
        #endregion

private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // System.Text.Json stores each value as a JsonElement inside the object, so every
                // read goes through GetJsonString or GetJsonDouble. Unknown types are ignored, and
                // a required key that is missing makes the indexer throw, which the outer catch
                // swallows along with the whole message.
                var message = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);

                if (message == null) return;

                if (message.TryGetValue("type", out object typeObj) && GetJsonString(typeObj) == "imageTransform")
                {
                    // scale, x and y are all required here, so a message lacking any of them is
                    // dropped.
                    double scale = GetJsonDouble(message["scale"]);
                    double x = GetJsonDouble(message["x"]);
                    double y = GetJsonDouble(message["y"]);

                    SaveImageTransform(scale, x, y);
                }
                else if (message.TryGetValue("type", out object posTypeObj)
                         && GetJsonString(posTypeObj) == "posterElementTransform")
                {
                    // Numbers arrive as doubles and are truncated to int, so an index of 2.9
                    // becomes 2; z defaults to 20 when absent.
                    int idx = (int)GetJsonDouble(message["index"]);
                    double escale = GetJsonDouble(message["scale"]);
                    double ex = GetJsonDouble(message["x"]);
                    double ey = GetJsonDouble(message["y"]);
                    int ez = message.TryGetValue("z", out object zObj) ? (int)GetJsonDouble(zObj) : 20;

                    // 可选字段：缺省时 fontPt = NaN、elementKey = "image"、selector = ""。
                    double efontPt = message.TryGetValue("fontPt", out object fontPtObj) ? GetJsonDouble(fontPtObj) : double.NaN;
                    string eElementKey = message.TryGetValue("elementKey", out object ekObj) ? GetJsonString(ekObj) : "image";
                    string eElementSelector = message.TryGetValue("selector", out object selObj) ? GetJsonString(selObj) : "";

                    SavePosterElementTransform(idx, eElementKey, escale, ex, ey, ez, eElementSelector, efontPt);
                }
                else if (message.TryGetValue("type", out object imageActionTypeObj)
                         && GetJsonString(imageActionTypeObj) == "posterImageAction")
                {
                    int actionIndex = (int)GetJsonDouble(message["index"]);
                    string action = message.TryGetValue("action", out object actionObj) ? GetJsonString(actionObj) : "";
                    string imageSource = message.TryGetValue("imageSource", out object imageObj) ? GetJsonString(imageObj) : "";
                    string actionBarcode = message.TryGetValue("barcode", out object barcodeObj) ? GetJsonString(barcodeObj) : "";
                    // The returned task is discarded, so this handler returns at once, and an
                    // exception raised after the action's first await is not seen by the catch
                    // below.
                    _ = HandlePosterImageActionAsync(actionIndex, action, imageSource, actionBarcode);
                }
                else if (message.TryGetValue("type", out object imageContextTypeObj)
                         && GetJsonString(imageContextTypeObj) == "posterImageContextMenu")
                {
                    // Every field is optional here: a missing index becomes 0 and missing strings
                    // become empty.
                    var target = new PosterImageActionTarget
                    {
                        TargetType = message.TryGetValue("targetType", out object targetTypeObj) ? GetJsonString(targetTypeObj) : "",
                        MediaKey = message.TryGetValue("mediaKey", out object mediaKeyObj) ? GetJsonString(mediaKeyObj) : "",
                        Index = message.TryGetValue("index", out object indexObj) ? (int)GetJsonDouble(indexObj) : 0,
                        Barcode = message.TryGetValue("barcode", out object cmBarcodeObj) ? GetJsonString(cmBarcodeObj) : "",
                        ImageSource = message.TryGetValue("imageSource", out object imageSourceObj) ? GetJsonString(imageSourceObj) : ""
                    };
                    ShowPosterImageActionContextMenu(target);
                }
                else if (message.TryGetValue("type", out object mediaTypeObj)
                         && GetJsonString(mediaTypeObj) == "posterMediaTransform")
                {
                    string mediaKey = message.TryGetValue("mediaKey", out object mediaKeyObj) ? GetJsonString(mediaKeyObj) : "";
                    // Defaults when absent: scale 1, x 0, y 0, z 90, and an empty media key.
                    double mediaScale = message.TryGetValue("scale", out object scaleObj) ? GetJsonDouble(scaleObj) : 1;
                    double mediaX = message.TryGetValue("x", out object xObj) ? GetJsonDouble(xObj) : 0;
                    double mediaY = message.TryGetValue("y", out object yObj) ? GetJsonDouble(yObj) : 0;
                    int mediaZ = message.TryGetValue("z", out object zObj) ? (int)GetJsonDouble(zObj) : 90;

                    SavePosterMediaTransform(mediaKey, mediaScale, mediaX, mediaY, mediaZ);
                }
                else if (message.TryGetValue("type", out object styleTypeObj)
                         && GetJsonString(styleTypeObj) == "posterTemplateElementStyle")
                {
                    string selector = message.TryGetValue("selector", out object selObj) ? GetJsonString(selObj) : "";
                    // Missing position or font values are passed as NaN rather than 0, so they
                    // stay distinguishable from a real zero.
                    double leftMm = message.TryGetValue("leftMm", out object leftObj) ? GetJsonDouble(leftObj) : double.NaN;
                    double topMm = message.TryGetValue("topMm", out object topObj) ? GetJsonDouble(topObj) : double.NaN;
                    double fontPt = message.TryGetValue("fontPt", out object fontObj) ? GetJsonDouble(fontObj) : double.NaN;

                    SaveTemplateElementStyle(selector, leftMm, topMm, fontPt);
                }
                else if (message.TryGetValue("type", out object customTextTypeObj)
                         && GetJsonString(customTextTypeObj) == "posterCustomTextEdit")
                {
                    // A missing key or value is passed on as an empty string.
                    string key = message.TryGetValue("key", out object keyObj) ? GetJsonString(keyObj) : "";
                    string value = message.TryGetValue("value", out object valueObj) ? GetJsonString(valueObj) : "";
                    SaveTemplateCustomText(key, value);
                }
            }
            catch
            {
                // 忽略消息处理失败，避免影响软件主流程。
            }
        }


    }
}
