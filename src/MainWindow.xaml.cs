/*
 * Runs the main editing window: it keeps a cart of items, drops stale preview output whenever the
 * cart or its items change, and sets up an embedded WebView2 browser once the member session is
 * confirmed. Cart collection changes add or remove per-item property handlers by comparing the
 * cart with a tracking set. Item and formatting changes increase a preview state version and clear
 * the last rendered HTML, then schedule a delayed refresh. The Loaded handler runs startup in a
 * fixed order: session check, WebView2 setup, handler wiring, settings and data loading, then
 * cloud notices and timers. Cloud notices are fetched remotely, filtered by time window, target
 * version and user type, sorted, capped at eight, and cached as JSON, falling back to that cache
 * or to defaults.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using SkiaSharp;
using WPFPasterEditor.Core;
using Image = System.Windows.Controls.Image;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        private const double MaxProductImageScale = 8.0;
        private double _currentImageScale = 1.0;
        /// <summary>
        /// Starts true. While true, cart and item changes still invalidate the render cache but do
        /// not schedule a preview refresh.
        /// </summary>
        private bool _isInitializing = true; // 初始化标志
        /// <summary>
        /// Set only in MainWindow_Loaded, after the CoreWebView2 exists, its message and
        /// context-menu handlers are attached and the date settings are loaded.
        /// </summary>
        private bool _isWebViewReady = false;
        /// <summary>
        /// Like _isInitializing, this blocks refresh scheduling in both cart change handlers
        /// without stopping cache invalidation.
        /// </summary>
        private bool _suppressPreviewUpdate = false;
        private bool _isUpdatingPreview = false;
        private bool _suppressNavigation = false;
        private bool _templateJustLoaded = false;      // 刚加载模板时跳过 PropertyChanged 的预览刷新
        /// <summary>
        /// Static, so one print WebView2 and its host window are shared by every MainWindow
        /// instance in the process.
        /// </summary>
        private static Microsoft.Web.WebView2.Wpf.WebView2 _sharedPrintWebView = null;
        private static Window _sharedPrintWindow = null;
        private string _previewTempHtmlFile;
        private DispatcherTimer _previewRefreshTimer;
        private bool _previewUpdatePending;
        private bool _previewSnapshotValid;
        private bool _pendingPreviewEditingInjection;
        private TemplateLayoutMemory _currentTemplateLayoutMemory;
        private bool _isPropertiesPanelVisible = false;
        private bool _isApplicationClosing = false;
        private List<Product> _productCache = null;
        private DateTime _maxUpdateTime = DateTime.MinValue;
        private DateTime _lastLoadTime = DateTime.MinValue;
        private int _databaseLoadGeneration = 0;
        private int _activeDatabaseLoads = 0;
        /// <summary>
        /// Increased atomically by InvalidatePreviewRenderCache, so each invalidation produces a
        /// new value.
        /// </summary>
        private int _previewStateVersion = 0;
        /// <summary>
        /// Read in MainWindow_Loaded. If it is set and the preview tab is selected, one forced full
        /// render is scheduled and the flag is cleared.
        /// </summary>
        private bool _previewRefreshRequested = false;
        /// <summary>
        /// Guards the first-paint milestone so it is recorded once, even if ContentRendered fires
        /// again.
        /// </summary>
        private bool _firstPaintRecorded = false;
        private ProductSelectorWindow _activeProductSelectorWindow;
        #region 成员变量
        private ObservableCollection<CartItem> _cart = new ObservableCollection<CartItem>();
        /// <summary>
        /// Mirrors exactly which cart items have CartItem_PropertyChanged attached.
        /// Cart_CollectionChanged compares against it, so an item is never subscribed twice and
        /// removed items are unhooked.
        /// </summary>
        private readonly HashSet<CartItem> _subscribedCartItems = new HashSet<CartItem>();
        private Point _dragStartPoint;
        private CartItem _draggedItem;
        private string _currentCleanTemplate = "";
        private string _currentTemplateFileName = "";
        private List<string> _allTemplateFiles = new List<string>();
        /// <summary>
        /// Per-item entries are removed when SelectedImageSource changes. The whole map is cleared
        /// only when InvalidatePreviewRenderCache is called with clearImageCache true.
        /// </summary>
        private Dictionary<string, string> _imageTempFileCache = new Dictionary<string, string>();
        /// <summary>
        /// Ordinal comparer, so keys that differ only by letter case are separate entries.
        /// </summary>
        private readonly Dictionary<string, string> _barcodeImageCache = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _lastMarkedTemplateSource = "";
        private string _lastMarkedTemplateHtml = "";
        private DateTime _currentTemplateLastWriteTimeUtc = DateTime.MinValue;
        private long _currentTemplateFileLength = -1;
        private List<CartItem> _currentPreviewItems = new List<CartItem>();
        private int _currentPreviewPageSize = 1;
        private string _lastPreviewHtml = "";
        private readonly List<string> _previewItemFingerprints = new List<string>();
        private readonly List<string> _previewImageFingerprints = new List<string>();
        private readonly HashSet<CartItem> _forcedIncrementalPreviewItems = new HashSet<CartItem>();
        private string _previewGlobalSignature = "";
        // 最近一次响应海报图右键菜单的时间和键。部分 WebView2 场景会把
        // 同一次右击投递两次 ContextMenuRequested；菜单本身弹出后，
        // 两次消息之间的间隔会变大，因此这里用短窗口合并同一次请求。
        private DateTime _lastPosterImageContextMenuAt = DateTime.MinValue;
        private string _lastPosterImageContextMenuKey = "";
        // 记录预览用的字体大小
        private double _addressFontPt = double.NaN;
        // 上一次的模板文件名
        private string _lastSelectedTemplateFileName = "";
        /// <summary>
        /// Case-insensitive keys, so names that differ only by case refer to the same media item.
        /// </summary>
        private readonly Dictionary<string, PosterMediaItem> _posterMediaItems =
            new Dictionary<string, PosterMediaItem>(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastCartImageStatusRefresh = DateTime.MinValue;
        private GridLength _propertiesPanelWidth = new GridLength(300);
        private string _lastPreviewValidationSignature = "";
        private SessionInfo _currentSession;
        private DispatcherTimer _sessionCheckTimer;
        private DispatcherTimer _cloudNoticesTimer;
        private SupabaseClient _supabaseClient;
        private bool _isServerMode = true;
        private bool _isPrinoroDatabaseMode = true;
        private readonly SourceProfileStore _sourceProfileStore = new SourceProfileStore();
        private readonly IProductCatalogProviderFactory _productCatalogProviderFactory = new ProductCatalogProviderFactory();
        private ObservableCollection<CloudNotice> _cloudNotices = new ObservableCollection<CloudNotice>();
        private bool _isCloudNoticesPanelVisible = true;
        private GridLength _cloudNoticesPanelWidth = new GridLength(320);
        #endregion

        /// <summary>
        /// Subscribes to a static CartItem event, which would keep this window reachable, so
        /// MainWindow_Closed removes that handler again.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _cart.CollectionChanged += Cart_CollectionChanged;
            CartItem.StaticPropertyChanged += CartItem_StaticPropertyChanged;
            ContentRendered += MainWindow_ContentRendered;
            Closed += MainWindow_Closed;
        }


        /// <summary>
        /// The flag makes the first-paint milestone a one-time record, because ContentRendered can
        /// be raised more than once.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (_firstPaintRecorded)
            {
                return;
            }

            _firstPaintRecorded = true;
            PerformanceDiagnostics.RecordProcessMilestone("startup.main_window.first_paint", Dispatcher, "cartCount=0");
        }

        /// <summary>
        /// Detaches the static ShowDecimal listener and stops the refresh timer before the
        /// diagnostics are flushed.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            CartItem.StaticPropertyChanged -= CartItem_StaticPropertyChanged;
            _previewRefreshTimer?.Stop();
            _previewRefreshTimer = null;
            PerformanceDiagnostics.RecordRuntimeSnapshot("runtime.main_window.closed");
            PerformanceDiagnostics.Flush(500);
        }

        /// <summary>
        /// Only ShowDecimal changes matter here. Because the event is static and may be raised from
        /// another thread, the refresh is marshalled to the dispatcher.
        /// </summary>
        private void CartItem_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(CartItem.ShowDecimal), StringComparison.Ordinal))
            {
                return;
            }

            // Makes every item re-raise its formatted values, rebuilds the print list, invalidates
            // the preview and schedules a refresh after 220 ms.
            void refreshDisplayedItems()
            {
                foreach (var item in _cart)
                {
                    item?.NotifyFormattingChanged();
                }

                PrintItemsControl?.Items?.Refresh();
                InvalidatePreviewRenderCache(clearImageCache: false, invalidateSnapshot: true);
                SchedulePreviewUpdate(delayMs: 220);
            }

            if (Dispatcher.CheckAccess())
            {
                refreshDisplayedItems();
            }
            else
            {
                // BeginInvoke queues the work without blocking the thread that raised the event.
                Dispatcher.BeginInvoke((Action)refreshDisplayedItems);
            }
        }

        /// <summary>
        /// Compares the current cart with the subscribed set instead of reading e.NewItems and
        /// e.OldItems, so a Reset works too. Example: subscribed {A,B} and cart {A,C} unhooks B,
        /// hooks C and leaves A alone.
        /// </summary>
        private void Cart_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var currentItems = new HashSet<CartItem>(_cart);
            // ToList takes a copy first, because the loop removes entries from
            // _subscribedCartItems while going through them.
            foreach (var item in _subscribedCartItems.Where(item => !currentItems.Contains(item)).ToList())
            {
                item.PropertyChanged -= CartItem_PropertyChanged;
                _subscribedCartItems.Remove(item);
            }
            foreach (var item in currentItems.Where(item => !_subscribedCartItems.Contains(item)))
            {
                item.PropertyChanged += CartItem_PropertyChanged;
                _subscribedCartItems.Add(item);
            }
            // Invalidation runs even during initialization or suppression, so a later render
            // cannot reuse HTML built from the old cart.
            InvalidatePreviewRenderCache(clearImageCache: false, invalidateSnapshot: true);
            if (!_suppressPreviewUpdate && !_isInitializing)
                SchedulePreviewUpdate(delayMs: 220);
            PerformanceDiagnostics.Record(
                "cart.collection_changed",
                0,
                Dispatcher,
                $"action={e.Action} count={_cart.Count}");
        }

        private void CartItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 序号来自 _cart 的索引。排序、打印剔重和批处理全部发生在内置合并
            // 之后，因此这里不得重新编号。
            if (string.Equals(e.PropertyName, nameof(CartItem.SerialNumber), StringComparison.Ordinal))
                return;
            // A new image choice must produce a new temp file, so this item's cached path is
            // dropped.
            if (string.Equals(e.PropertyName, nameof(CartItem.SelectedImageSource), StringComparison.Ordinal) &&
                sender is CartItem changedCartItem)
            {
                _imageTempFileCache?.Remove(GetImageTempCacheKey(changedCartItem));
            }
            InvalidatePreviewRenderCache(clearImageCache: false, invalidateSnapshot: true);
            if (string.Equals(e.PropertyName, nameof(CartItem.IsSelected), StringComparison.Ordinal))
            {
                // Selection changes update the batch status on every tab. Only the preview refresh
                // below depends on the selected tab.
                UpdateBatchStatus();
                PerformanceDiagnostics.Record("cart.selection_changed",
                    0,
                    Dispatcher,
                    $"selected={((sender as CartItem)?.IsSelected == true ? "true" : "false")} count={_cart.Count}");
            }

            if (!_suppressPreviewUpdate && !_isInitializing)
            {
                // Refreshes are scheduled only while the preview tab is visible. On other tabs the
                // cache is already invalidated, so the next render rebuilds.
                if (MainTabControl?.SelectedItem == PreviewTabItem)
                    SchedulePreviewUpdate(delayMs: 220);
            }
        }

        /// <summary>
        /// Clearing _lastPreviewHtml stops any same-HTML shortcut from skipping the next render.
        /// The version bump lets work started earlier detect that its state is out of date.
        /// </summary>
        private void InvalidatePreviewRenderCache(bool clearImageCache = false, bool invalidateSnapshot = true)
        {
            Interlocked.Increment(ref _previewStateVersion);
            _lastPreviewHtml = string.Empty;
            if (invalidateSnapshot) _previewSnapshotValid = false;
            if (clearImageCache) _imageTempFileCache?.Clear();
        }

        // 购物车内容发生变化后，WebView2 里缓存的上一份 HTML 必须立即失效。
        // 否则预览区可能继续显示旧帖子，即使主界面左下角已经显示了新的本次累计数量。
        private void InvalidatePreviewForCartChange(bool clearImageCache = false)
        {
            InvalidatePreviewRenderCache(clearImageCache: clearImageCache, invalidateSnapshot: true);
            // Emptying both lists means the next render treats no item as already shown and
            // rebuilds every card.
            _currentPreviewItems.Clear();
            _forcedIncrementalPreviewItems.Clear();
        }
        /// <summary>
        /// An async void event handler, so every startup failure is caught here and shown in a
        /// message box instead of escaping.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowState = WindowState.Maximized;
                _currentSession = App.CurrentSession;
                // EnsureAuthorizedSession has already shut down the application when it returns
                // false, so the handler just stops.
                if (!EnsureAuthorizedSession()) return;
                if (!await ConfirmCloudSessionOnStartupAsync()) return;

                var webViewInitializationWatch = Stopwatch.StartNew();
                // The cache folder sits under the application base directory. CreateDirectory does
                // nothing if the folder already exists.
                string userDataFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Cache");
                System.IO.Directory.CreateDirectory(userDataFolder);
                // The environment must be created before EnsureCoreWebView2Async, otherwise the
                // custom user data folder would not be used.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await webView.EnsureCoreWebView2Async(env);
                webViewInitializationWatch.Stop();
                PerformanceDiagnostics.Record("webview2.initialize", webViewInitializationWatch.ElapsedMilliseconds, Dispatcher, "success=true");

                webView.NavigateToString("\r\n        <html><body style='font-family:Arial;text-align:center;margin-top:180px;color:#666;'>\r\n            <h1>welronia[会员版]</h1>\r\n            <h1>客服微信号:wxid_example</h1>\r\n\r\n        </body></html>");

                // These handlers can only be attached now, because CoreWebView2 is null until
                // EnsureCoreWebView2Async completes.
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;

                startDate.SelectedDate = DateTime.Today;
                endDate.SelectedDate = DateTime.Today;
                LoadFechaSettings();
                _isWebViewReady = true;

                // Covers a preview refresh asked for while WebView2 was still starting, now that
                // _isWebViewReady is true.
                if (_previewRefreshRequested && MainTabControl?.SelectedItem == PreviewTabItem)
                {
                    _previewRefreshRequested = false;
                    SchedulePreviewUpdate(30, forceFullRender: true);
                }

                LoadShopInfo();
                LoadServerConfig();
                // LoadProductsAsync is not awaited, so product loading runs while the templates
                // load.
                LoadProductsAsync();
                await LoadTemplatesAsync();

                // The print list is bound only after the templates finish loading.
                PrintItemsControl.ItemsSource = _cart;
                UpdateBatchStatus();
                WPFPasterEditor.Core.ImageDatabaseVersionService.Changed += ImageDatabaseVersionService_Changed;
                // A second Closed subscription, used only to detach the static database-version
                // handler so the window is not kept alive.
                Closed += (s, args) =>
                {
                    WPFPasterEditor.Core.ImageDatabaseVersionService.Changed -= ImageDatabaseVersionService_Changed;
                };
                RefreshImageDbVersionDisplay();
                // The default context menu is turned off because CoreWebView2_ContextMenuRequested
                // handles right-clicks. Built-in zoom is off because the script below provides its
                // own zoom.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.ZoomFactor = 1;
                // Runs in each document created after this call and installs itself once per
                // document. Ctrl or Meta plus wheel changes the zoom by 0.06 per notch, limited to
                // 0.35–2.5; three notches up from 1 give 1.18. The value is stored as a data
                // attribute and a CSS variable. Listening in the capture phase with passive:false
                // is what lets preventDefault stop the browser's own zoom.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function(){
  if (window.__posterPreviewZoomWheelInstalled) return;
  window.__posterPreviewZoomWheelInstalled = true;

  function setPreviewZoom(value) {
    if (!document.documentElement) return;
    const zoom = Math.max(0.35, Math.min(2.5, value));
    document.documentElement.dataset.posterPreviewZoom = String(zoom);
    document.documentElement.style.setProperty('--poster-preview-zoom', zoom);
  }

  function handlePreviewZoom(ev) {
    if (!document.documentElement) return;
    if (!ev.ctrlKey && !ev.metaKey) return;
    ev.preventDefault();
    ev.stopImmediatePropagation();
    const current = parseFloat(document.documentElement.dataset.posterPreviewZoom || '1') || 1;
    setPreviewZoom(current + (ev.deltaY < 0 ? 0.06 : -0.06));
    return false;
  }
  setPreviewZoom(1);
  window.addEventListener('wheel', handlePreviewZoom, { capture:true, passive:false });
  document.addEventListener('wheel', handlePreviewZoom, { capture:true, passive:false });
})();");
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(GetProductImageWheelCompatibilityScript());
                // Called without await, so the update check does not hold up the rest of startup.
                CheckUpdateSilentAsync();
                MainTabControl.SelectedItem = PrintTabItem;

                _supabaseClient = new SupabaseClient();
                CloudNoticesItemsControl.ItemsSource = _cloudNotices;
                // Shows cached or default notices first, then starts the remote refresh without
                // awaiting it, so the panel is never empty while the request is pending.
                LoadCachedOrDefaultCloudNotices();
                _ = RefreshCloudNoticesAsync(false);
                StartCloudNoticesTimer();
                PosterUsageTracker.FlushPendingInBackground();
                UpdateUserInfoDisplay();
                StartSessionCheckTimer();
            }
            catch (Exception ex)
            {
                MessageBox.Show("初始化失败：" + ex.ToString());
            }
        }

        /// <summary>
        /// Requires a session with a user id, hardware id, login token and an expiry that has not
        /// passed. On failure it warns, shuts down and returns false. On success it passes the
        /// session to CurrentSessionManager and keeps that manager's existing AccessToken.
        /// </summary>
        private bool EnsureAuthorizedSession()
        {
            if (_currentSession == null ||
                string.IsNullOrWhiteSpace(_currentSession.UserId) ||
                string.IsNullOrWhiteSpace(_currentSession.HardwareId) ||
                string.IsNullOrWhiteSpace(_currentSession.LoginToken) ||
                !_currentSession.ExpireAt.HasValue ||
                _currentSession.IsExpired)
            {
                MessageBox.Show("未检测到有效会员登录。程序将退出，请重新登录后使用。", "会员验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return false;
            }

            CurrentSessionManager.SetSession(
                _currentSession.UserId,
                _currentSession.Email,
                _currentSession.HardwareId,
                _currentSession.LoginToken,
                CurrentSessionManager.AccessToken);
            return true;
        }

        /// <summary>
        /// Completes at once with true, so this startup step never stops loading.
        /// </summary>
        private Task<bool> ConfirmCloudSessionOnStartupAsync()
        {
            return Task.FromResult(true);
        }

        private void StartCloudNoticesTimer()
        {
            // The old timer is stopped before being replaced, so two timers can never fetch
            // notices at the same time.
            _cloudNoticesTimer?.Stop();
            _cloudNoticesTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(30)
            };
            // RefreshCloudNoticesAsync catches its own exceptions, so an async Tick lambda cannot
            // throw into the dispatcher.
            _cloudNoticesTimer.Tick += async (s, e) => await RefreshCloudNoticesAsync(false);
            _cloudNoticesTimer.Start();
        }

        private async void RefreshCloudNoticesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshCloudNoticesAsync(true);
        }

        private void ToggleCloudNoticesButton_Click(object sender, RoutedEventArgs e)
        {
            SetCloudNoticesPanelVisible(!_isCloudNoticesPanelVisible);
        }

        private void SetCloudNoticesPanelVisible(bool isVisible)
        {
            // The flag is stored even when the controls are not yet available, so later code sees
            // the requested state.
            _isCloudNoticesPanelVisible = isVisible;

            if (CloudNoticesColumn == null || CloudNoticesPanel == null || ShowCloudNoticesButton == null)
                return;

            if (isVisible)
            {
                CloudNoticesColumn.MinWidth = 260;
                // Restores the width saved when the panel was hidden, or 320 if no positive width
                // was saved.
                CloudNoticesColumn.Width = _cloudNoticesPanelWidth.Value > 0
                    ? _cloudNoticesPanelWidth
                    : new GridLength(320);
                CloudNoticesPanel.Visibility = Visibility.Visible;
                ShowCloudNoticesButton.Visibility = Visibility.Collapsed;
                if (webView != null)
                    webView.Margin = new Thickness(0, 0, 10, 0);
            }
            else
            {
                // Saves only a positive width, so hiding twice cannot overwrite the saved width
                // with 0.
                if (CloudNoticesColumn.Width.Value > 0)
                    _cloudNoticesPanelWidth = CloudNoticesColumn.Width;

                CloudNoticesPanel.Visibility = Visibility.Collapsed;
                CloudNoticesColumn.MinWidth = 0;
                CloudNoticesColumn.Width = new GridLength(0);
                ShowCloudNoticesButton.Visibility = Visibility.Visible;
                if (webView != null)
                    webView.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// showStatus only decides whether the "checking" message appears. Every path still ends by
        /// setting a final status.
        /// </summary>
        private async Task RefreshCloudNoticesAsync(bool showStatus)
        {
            try
            {
                if (showStatus)
                    SetCloudNoticesStatus("正在检查云端信息...");

                if (_supabaseClient == null)
                    _supabaseClient = new SupabaseClient();

                var remoteNotices = await _supabaseClient.GetAppNoticesAsync();
                var visibleNotices = FilterCloudNotices(remoteNotices);

                // When nothing passes the filter, the notices on screen and the cache file stay as
                // they are. Defaults appear only if the panel is empty.
                if (visibleNotices.Count == 0)
                {
                    if (_cloudNotices.Count == 0)
                        ApplyCloudNotices(GetDefaultCloudNotices());

                    SetCloudNoticesStatus("暂无新的云端信息");
                    return;
                }

                ApplyCloudNotices(visibleNotices);
                SaveCloudNoticesCache(visibleNotices);
                SetCloudNoticesStatus($"已更新 {DateTime.Now:MM-dd HH:mm}");
            }
            catch (Exception)
            {
                // On any failure the notices already shown are kept. The cache or defaults are
                // loaded only when the panel is empty.
                if (_cloudNotices.Count == 0)
                    LoadCachedOrDefaultCloudNotices();

                SetCloudNoticesStatus("云端信息暂时无法更新，已显示本地缓存");
            }
        }

        /// <summary>
        /// A null list gives an empty result. Order is SortOrder ascending, then the newest of
        /// UpdatedAt or CreatedAt, with undated notices last among equal sort orders. Only the
        /// first eight are kept.
        /// </summary>
        private List<CloudNotice> FilterCloudNotices(List<CloudNotice> notices)
        {
            var now = DateTime.UtcNow;
            var appVersion = GetCurrentAppVersion();
            var userType = GetCurrentUserType();

            return (notices ?? new List<CloudNotice>())
                .Where(n => n != null && n.IsActive)
                .Where(n => IsNoticeTimeVisible(n, now))
                .Where(n => IsNoticeTargetVersionVisible(n.TargetVersion, appVersion))
                .Where(n => IsNoticeTargetUserVisible(n.TargetUserType, userType))
                .OrderBy(n => n.SortOrder)
                .ThenByDescending(n => n.UpdatedAt ?? n.CreatedAt ?? DateTime.MinValue)
                .Take(8)
                .ToList();
        }

        /// <summary>
        /// A missing start or end leaves that side open, and both ends are inclusive. Unspecified
        /// times are treated as UTC by ToUtc.
        /// </summary>
        private bool IsNoticeTimeVisible(CloudNotice notice, DateTime utcNow)
        {
            var start = ToUtc(notice.StartAt);
            var end = ToUtc(notice.EndAt);
            return (!start.HasValue || start.Value <= utcNow) && (!end.HasValue || end.Value >= utcNow);
        }

        /// <summary>
        /// Targets are split on comma, semicolon or pipe and compared case-insensitively as exact
        /// strings, with no range comparison. Example: "3.1; 3.2" with current "3.2" is visible,
        /// and "*" matches every version.
        /// </summary>
        private bool IsNoticeTargetVersionVisible(string targetVersion, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(targetVersion))
                return true;

            var parts = targetVersion
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToList();

            if (parts.Count == 0)
                return true;

            return parts.Any(x => x == "*" || string.Equals(x, currentVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parts are lowercased to match the lowercase values from GetCurrentUserType. "all" makes
        /// a notice visible to every user type.
        /// </summary>
        private bool IsNoticeTargetUserVisible(string targetUserType, string currentUserType)
        {
            if (string.IsNullOrWhiteSpace(targetUserType))
                return true;

            var parts = targetUserType
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant())
                .ToList();

            if (parts.Count == 0)
                return true;

            return parts.Contains("all") || parts.Contains(currentUserType);
        }

        private string GetCurrentUserType()
        {
            // An unexpired session whose email contains "admin" anywhere, in any letter case,
            // counts as admin. Any other unexpired session counts as member.
            if (_currentSession != null && !_currentSession.IsExpired && !string.IsNullOrWhiteSpace(_currentSession.Email) && _currentSession.Email.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0)
                return "admin";

            if (_currentSession != null && !_currentSession.IsExpired)
                return "member";

            return "free";
        }

        private string GetCurrentAppVersion()
        {
            // Any exception or a blank App value falls back to the fixed version string below.
            try
            {
                var local = WPFPasterEditor.Core.VersionManager.Load();
                if (!string.IsNullOrWhiteSpace(local?.App))
                    return local.App.Trim();
            }
            catch
            {
            }

            return "3.26.0630";
        }

        private DateTime? ToUtc(DateTime? dt)
        {
            if (!dt.HasValue)
                return null;

            if (dt.Value.Kind == DateTimeKind.Utc)
                return dt.Value;

            if (dt.Value.Kind == DateTimeKind.Local)
                return dt.Value.ToUniversalTime();

            // An Unspecified kind is relabelled as UTC without shifting the clock value.
            return DateTime.SpecifyKind(dt.Value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Clears and refills the same ObservableCollection instance, so the ItemsControl bound to
        /// it in MainWindow_Loaded stays attached.
        /// </summary>
        private void ApplyCloudNotices(List<CloudNotice> notices)
        {
            _cloudNotices.Clear();
            foreach (var notice in notices)
                _cloudNotices.Add(notice);
        }

        private void LoadCachedOrDefaultCloudNotices()
        {
            try
            {
                var cachePath = GetCloudNoticesCachePath();
                if (File.Exists(cachePath))
                {
                    var json = File.ReadAllText(cachePath);
                    var cached = JsonConvert.DeserializeObject<List<CloudNotice>>(json);
                    // Cached notices are filtered again, so notices that have expired since
                    // caching are dropped. If none remain, or reading fails, the defaults are
                    // shown.
                    var visible = FilterCloudNotices(cached);
                    if (visible.Count > 0)
                    {
                        ApplyCloudNotices(visible);
                        SetCloudNoticesStatus("已显示上次缓存的云端信息");
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            ApplyCloudNotices(GetDefaultCloudNotices());
            SetCloudNoticesStatus("显示本地默认提示");
        }

        private void SaveCloudNoticesCache(List<CloudNotice> notices)
        {
            // Write failures are ignored, so a failed cache save never affects the notices already
            // shown.
            try
            {
                var cachePath = GetCloudNoticesCachePath();
                var dir = Path.GetDirectoryName(cachePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonConvert.SerializeObject(notices, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(cachePath, json);
            }
            catch (Exception)
            {
            }
        }

        private string GetCloudNoticesCachePath()
        {
            // The cache sits in the per-user local application data folder, so each Windows user
            // has a separate file.
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDir, "WPFPasterEditor", "app_notices_cache.json");
        }
    }
}
