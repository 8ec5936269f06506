/*
 * State holders behind MainWindow's product-catalog loading, image-status refresh,
 * template-library timing, duplicate-choice dialogs and batch image loading. A DatabaseLoadState
 * carries the window and a load generation number, and a DatabaseSourceState links that load to
 * the chosen source, its LiteDB service and the cleaned server address. The result and error
 * classes reach the window through that chain: each result replaces _productCache, stamps load
 * times, pushes the catalog to any open selector window and rewrites the button and status text,
 * while each error switches the window to offline mode. Image-detection progress is dropped
 * whenever its generation is no longer the window's current database load.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using WPFPasterEditor.ImagePipeline;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Printing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Media.Effects;
using SkiaSharp;
using WPoint = System.Windows.Point;




namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holder for reusable delegates: every static field is null by default until assigned, and
        /// the single Instance below lets the instance methods of this class serve as delegate
        /// targets.
        /// </summary>
        [Serializable]
        private sealed class CachedLambdas
        {
            public static Func<CloudNotice, bool> NoticeFilter;
            public static Func<CloudNotice, int> NoticePriority;
            public static Func<CloudNotice, DateTime> NoticeTime;
            public static Func<string, string> TextSelector1;
            public static Func<string, string> TextSelector2;
            public static Func<Product, bool> ProductHasTime1;
            public static Func<Product, DateTime> ProductTime1;
            public static Func<Product, bool> ProductHasTime2;
            public static Func<Product, DateTime> ProductTime2;
            public static Func<Product, bool> ProductHasTime3;
            public static Func<Product, DateTime> ProductTime3;
            public static Func<Product, bool> ProductHasTime4;
            public static Func<Product, DateTime> ProductTime4;
            public static Func<Product, bool> ProductHasTime5;
            public static Func<Product, DateTime> ProductTime5;
            public static Func<string, string> TextSelector3;
            public static Func<string, string> TextSelector4;
            public static Func<string, string> TextSelector5;
            public static Func<string, string> TextSelector6;
            public static Func<string, bool> TextFilter1;
            public static Func<string, bool> TextFilter2;
            public static Func<string, bool> TextFilter3;
            public static Func<string, bool> TextFilter4;
            public static Func<string, string> TextSelector7;
            public static Func<string, bool> TextFilter5;
            public static Action DeferredAction;
            public static Func<PosterValidationIssue, string> IssueMessage1;
            public static Func<CartItem, bool> CartItemFilter1;
            public static Func<PosterValidationIssue, string> IssueMessage2;
            public static Func<PosterElementStyleSnapshot, string> SnapshotKey;
            public static Func<IGrouping<string, PosterElementStyleSnapshot>, PosterElementStyleSnapshot> SnapshotGroupPick;
            public static Func<PosterElementStyleSnapshot, TemplateLayoutElementMemory> SnapshotToMemory;
            public static Func<PosterMediaItem, bool> MediaFilter1;
            public static Func<PosterMediaItem, TemplateLayoutMediaMemory> MediaToMemory;
            public static Func<TemplateLayoutElementMemory, bool> ElementMemoryFilter;
            public static Func<TemplateLayoutElementMemory, PosterElementStyleSnapshot> MemoryToSnapshot;
            public static Func<CartItem, bool> CartItemFilter2;
            public static Func<KeyValuePair<string, PosterMediaItem>, string> MediaEntryKey;
            public static Func<KeyValuePair<string, PosterMediaItem>, string> MediaEntrySignature;
            public static Func<IGrouping<string, int>, int> GroupCount;
            public static Func<PosterMediaItem, bool> MediaFilter2;
            public static Func<PosterMediaItem, string> MediaText1;
            public static Func<PosterMediaItem, string> MediaText2;
            public static Func<PosterMediaItem, string> MediaText3;
            public static Func<PosterMediaItem, PosterMediaEntry<string, string, string, double, double, double, int>> MediaTuple;
            public static Func<CartItem, string> CartItemKey;
            public static Func<CartItem, int> CartItemNumber1;
            public static Func<CartItem, SavedCartItemState> CartItemToState;
            public static Func<PosterMediaItem, SavedPosterMediaState> MediaToState;
            public static Func<SavedCartItemState, int> SavedStateNumber;
            public static Func<QuantityTier, QuantityTier> QuantityTierCopy;
            public static Func<PromotionTier, PromotionTier> PromotionTierCopy;
            public static Func<Product, bool> ProductHasTime6;
            public static Func<Product, DateTime> ProductTime6;
            public static Func<CartItem, int, IndexedItem<CartItem, int>> CartItemWithIndex;
            public static Func<IndexedItem<CartItem, int>, string> IndexedItemText1;
            public static Func<IndexedItem<CartItem, int>, string> IndexedItemText2;
            public static Func<IndexedItem<CartItem, int>, int> IndexedItemIndex;
            public static Func<IndexedItem<CartItem, int>, CartItem> IndexedItemValue;
            public static Func<CartItem, bool> CartItemFilter3;
            public static Func<CartItem, bool> CartItemFilter4;
            public static Func<CartItem, int> CartItemNumber2;
            public static Func<CartItem, bool> CartItemFilter5;
            public static Func<CartItem, bool> CartItemFilter6;
            public static MatchEvaluator MatchReplacer1;
            public static MatchEvaluator MatchReplacer2;
            public static MatchEvaluator MatchReplacer3;
            public static Func<string, int> TextToNumber;
            public static MatchEvaluator MatchReplacer4;
            public static MatchEvaluator MatchReplacer5;
            public static MatchEvaluator MatchReplacer6;
            public static MatchEvaluator MatchReplacer7;
            public static Func<string, string> TextSelector8;
            public static MatchEvaluator MatchReplacer8;
            public static MatchEvaluator MatchReplacer9;
            public static MatchEvaluator MatchReplacer10;
            /// <summary>
            /// One shared instance, created when the class is first used, so delegates bound to its
            /// methods all share the same target object.
            /// </summary>
            public static readonly CachedLambdas Instance = new CachedLambdas();
            public CachedLambdas() { }
            /// <summary>
            /// DateTime.MinValue is treated as "no update time"; this pair and the two pairs after
            /// it have identical bodies, filtering on the sentinel and then reading the time.
            /// </summary>
            internal bool ProductHasUpdateTime1(Product p)
            {
                return p.GUpdateTime != DateTime.MinValue;
            }
            internal DateTime ProductUpdateTime1(Product p)
            {
                return p.GUpdateTime;
            }
            internal bool ProductHasUpdateTime2(Product p)
            {
                return p.GUpdateTime != DateTime.MinValue;
            }
            internal DateTime ProductUpdateTime2(Product p)
            {
                return p.GUpdateTime;
            }
            internal bool ProductHasUpdateTime3(Product p)
            {
                return p.GUpdateTime != DateTime.MinValue;
            }
            internal DateTime ProductUpdateTime3(Product p)
            {
                return p.GUpdateTime;
            }
            /// <summary>
            /// Builds a pipe-joined key from the entry key, source and transform values, so two
            /// entries give the same text only if all six parts match. Numbers use invariant
            /// culture, so a comma-decimal locale cannot change the result. X, Y and Scale use the
            /// "R" round-trip format so distinct doubles never print alike. Example: key "a",
            /// source "p.png", X 1.5, Y 2, Scale 0.75, Z 3 gives "a|p.png|1.5|2|0.75|3". With a
            /// null Value or Transform, the missing parts become empty strings, as in
            /// "a|p.png||||".
            /// </summary>
            internal string BuildMediaSignature(KeyValuePair<string, PosterMediaItem> entry)
            {
                ImageTransform transform = entry.Value?.Transform;
                string[] parts = new string[6];
                parts[0] = entry.Key ?? "";
                parts[1] = entry.Value?.Source ?? "";
                parts[2] = transform?.X.ToString("R", CultureInfo.InvariantCulture) ?? "";
                parts[3] = transform?.Y.ToString("R", CultureInfo.InvariantCulture) ?? "";
                parts[4] = transform?.Scale.ToString("R", CultureInfo.InvariantCulture) ?? "";
                parts[5] = transform?.Z.ToString(CultureInfo.InvariantCulture) ?? "";
                return string.Join("|", parts);
            }
        }
        /// <summary>
        /// Shared by every callback of one database load; loadGeneration is compared against the
        /// window's current load so work from an older, superseded load is ignored.
        /// </summary>
        private sealed class DatabaseLoadState
        {
            public MainWindow window;
            public string fallbackReason;
            public int loadGeneration;
            public Action<int, int> imageProgressHandler;
            public DatabaseLoadState() { }
            /// <summary>
            /// Progress callback for background image detection. The generation is checked once
            /// before marshaling to skip a needless UI-thread hop, and again inside the Invoke
            /// because a newer load may have started while the call waited in the dispatcher queue.
            /// Dispatcher.Invoke blocks the reporting thread until the UI update has run.
            /// </summary>
            internal void OnImageDetectionProgress(int detected, int total)
            {
                if (!window.IsCurrentDatabaseLoad(loadGeneration))
                {
                    return;
                }
                window.Dispatcher.Invoke(delegate
                {
                    if (!window.IsCurrentDatabaseLoad(loadGeneration))
                    {
                        return;
                    }
                    // Throttles cart list refreshes: with items in the cart, a refresh happens
                    // when detection is complete or more than 700 ms have passed since the last
                    // one. Example: last refresh 500 ms ago and 10 of 50 detected skips it; at 800
                    // ms it refreshes and resets the timestamp. An empty cart never refreshes
                    // here.
                    if (window._cart.Count > 0 && (detected >= total || (DateTime.Now - window._lastCartImageStatusRefresh).TotalMilliseconds > 700.0))
                    {
                        window.PrintItemsControl?.Items?.Refresh();
                        window._lastCartImageStatusRefresh = DateTime.Now;
                    }
                    if (window.DataStatusText != null)
                    {
                        // Zero detected means only local images are known so far; any positive
                        // count shows detected/total progress.
                        window.DataStatusText.Text = ((detected <= 0) ? $"本地图片已就绪 ({total} 条)，正在检测局域网图片..." : $"图片检测中... ({detected}/{total})");
                    }
                    // On completion the progress text just written is replaced by the final ready
                    // message and the button tooltip is updated with the total.
                    if (detected >= total)
                    {
                        window.DataStatusText.Text = $"LiteDB 已就绪 ({total} 条商品)";
                        window.DatabaseButton.ToolTip = $"已加载 {total} 条商品 (LiteDB 本地库)";
                    }
                });
            }

            /// <summary>
            /// Used when LiteDB holds no products and no LAN server is configured, leaving the
            /// window in offline mode with that reason.
            /// </summary>
            internal void ReportNoDataSource()
            {
                window.SetOfflineMode("LiteDB 无数据，且未配置局域网服务器");
            }
        }
        /// <summary>
        /// Describes the source chosen for one load: whether it is the Prinoro database, the LiteDB
        /// service used for fast local reads and LAN sync, and the cleaned server address later
        /// saved to config.
        /// </summary>
        private sealed class DatabaseSourceState
        {
            public bool isPrinoro;
            public LiteDbProductService liteService;
            public string cleanServer;
            public DatabaseLoadState loadState;
            public DatabaseSourceState() { }
            /// <summary>
            /// Sets the Prinoro mode flag before UpdatePrinoroProductButton so the button reflects
            /// the new mode. The fallback reason is shown as a prefix only in Prinoro mode and only
            /// when it is not blank; otherwise a generic loading message appears.
            /// </summary>
            internal void ShowLoadingStatus()
            {
                loadState.window._isPrinoroDatabaseMode = isPrinoro;
                loadState.window.UpdatePrinoroProductButton();
                if (loadState.window.DataStatusText != null)
                {
                    loadState.window.DataStatusText.Text = ((isPrinoro && !string.IsNullOrWhiteSpace(loadState.fallbackReason)) ? (loadState.fallbackReason + "，正在加载逸辰数据库...") : "正在加载商品数据...");
                }
            }

            /// <summary>
            /// Returns whatever GetProductsFast reads from the local LiteDB store; used as the
            /// local catalog path.
            /// </summary>
            internal List<Product> LoadLiteDbProducts()
            {
                return liteService.GetProductsFast();
            }
        }
        /// <summary>
        /// Carries a finished Prinoro product list back to the window for ApplyProducts.
        /// </summary>
        private sealed class PrinoroProductsResult
        {
            public List<Product> products;
            public DatabaseSourceState sourceState;
            public PrinoroProductsResult() { }
            /// <summary>
            /// Installs the Prinoro catalog. The Any guard keeps Max from running on an empty list,
            /// where it would throw. Example: times {MinValue, T} give T, while an empty list or
            /// all MinValue gives MinValue. The cache and max time are set before
            /// UpdateProductCatalog so an open selector receives the new list, and both server and
            /// Prinoro flags are set before the button update.
            /// </summary>
            internal void ApplyProducts()
            {
                sourceState.loadState.window._productCache = products;
                sourceState.loadState.window._lastLoadTime = DateTime.Now;
                sourceState.loadState.window._maxUpdateTime = ((!products.Any((Product p) => p.GUpdateTime != DateTime.MinValue)) ? DateTime.MinValue : products.Max((Product p) => p.GUpdateTime));
                sourceState.loadState.window._activeProductSelectorWindow?.UpdateProductCatalog(sourceState.loadState.window._productCache, sourceState.loadState.window._maxUpdateTime);
                sourceState.loadState.window._isServerMode = true;
                sourceState.loadState.window._isPrinoroDatabaseMode = true;
                sourceState.loadState.window.UpdatePrinoroProductButton();
                if (sourceState.loadState.window.DatabaseButton != null)
                {
                    sourceState.loadState.window.DatabaseButton.IsEnabled = true;
                    sourceState.loadState.window.DatabaseButton.ToolTip = $"已加载 {products.Count} 条商品 (逸辰数据库)";
                }
                if (sourceState.loadState.window.DataStatusText != null)
                {
                    // A non-blank fallback reason, such as why an earlier source was skipped, is
                    // kept in front of the ready message so the user still sees it.
                    sourceState.loadState.window.DataStatusText.Text = (string.IsNullOrWhiteSpace(sourceState.loadState.fallbackReason) ? $"逸辰数据库已就绪 ({products.Count} 条商品)" : $"{sourceState.loadState.fallbackReason}；逸辰数据库已就绪 ({products.Count} 条商品)");
                }
            }
        }
        /// <summary>
        /// Wraps an exception from the Prinoro load; Report puts its message into the offline-mode
        /// reason.
        /// </summary>
        private sealed class PrinoroLoadError
        {
            public Exception ex;
            public DatabaseSourceState sourceState;
            public PrinoroLoadError() { }
            internal void Report()
            {
                sourceState.loadState.window.SetOfflineMode("逸辰数据库加载异常: " + ex.Message);
            }
        }
        /// <summary>
        /// Carries a Caja Express product list; like the Prinoro result, but it clears Prinoro mode
        /// and also resets the database button's caption.
        /// </summary>
        private sealed class CajaProductsResult
        {
            public List<Product> products;
            public DatabaseSourceState sourceState;
            public CajaProductsResult() { }
            /// <summary>
            /// Same install order as the Prinoro path: cache, load time, max update time with the
            /// empty-list guard, selector update, then mode flags before the button refresh.
            /// </summary>
            internal void ApplyProducts()
            {
                sourceState.loadState.window._productCache = products;
                sourceState.loadState.window._lastLoadTime = DateTime.Now;
                sourceState.loadState.window._maxUpdateTime = ((!products.Any((Product p) => p.GUpdateTime != DateTime.MinValue)) ? DateTime.MinValue : products.Max((Product p) => p.GUpdateTime));
                sourceState.loadState.window._activeProductSelectorWindow?.UpdateProductCatalog(sourceState.loadState.window._productCache, sourceState.loadState.window._maxUpdateTime);
                sourceState.loadState.window._isServerMode = true;
                sourceState.loadState.window._isPrinoroDatabaseMode = false;
                sourceState.loadState.window.UpdatePrinoroProductButton();
                if (sourceState.loadState.window.DatabaseButton != null)
                {
                    sourceState.loadState.window.DatabaseButton.IsEnabled = true;
                    sourceState.loadState.window.DatabaseButton.Content = "📚 数据库";
                    sourceState.loadState.window.DatabaseButton.ToolTip = "已加载 " + products.Count + " 条商品 (Caja Express)";
                }
                if (sourceState.loadState.window.DataStatusText != null)
                {
                    sourceState.loadState.window.DataStatusText.Text = "Caja Express 已就绪 (" + products.Count + " 条商品)";
                }
            }
        }
        /// <summary>
        /// Reports a failed catalog connection; it reaches the window through productsResult's
        /// source state, and a null Error falls back to a generic connection-failed text.
        /// </summary>
        private sealed class CajaConnectionFailure
        {
            public ProductCatalogConnectionResult result;
            public CajaProductsResult productsResult;
            public CajaConnectionFailure() { }
            internal void Report()
            {
                productsResult.sourceState.loadState.window.SetOfflineMode("Caja Express 数据源不可用：" + (result.Error ?? "连接失败"));
            }
        }
        /// <summary>
        /// Wraps an exception thrown while loading from Caja Express; Report shows its message as
        /// the offline reason.
        /// </summary>
        private sealed class CajaLoadError
        {
            public Exception ex;
            public DatabaseSourceState sourceState;
            public CajaLoadError() { }
            internal void Report()
            {
                sourceState.loadState.window.SetOfflineMode("Caja Express 数据源不可用：" + ex.Message);
            }
        }
        /// <summary>
        /// Holds two lists: lanProducts is the raw LAN download installed and synced here, while
        /// products is what LanMergeResult later installs with its precomputed max time.
        /// </summary>
        private sealed class LanProductsResult
        {
            public List<Product> products;
            public List<Product> lanProducts;
            public DatabaseSourceState sourceState;
            public LanProductsResult() { }
            /// <summary>
            /// Installs the LAN list right away so the catalog is usable while the LiteDB sync
            /// runs; the status text says the sync is still in progress.
            /// </summary>
            internal void ApplyLanProducts()
            {
                sourceState.loadState.window._productCache = lanProducts;
                sourceState.loadState.window._lastLoadTime = DateTime.Now;
                sourceState.loadState.window._maxUpdateTime = ((!lanProducts.Any((Product p) => p.GUpdateTime != DateTime.MinValue)) ? DateTime.MinValue : lanProducts.Max((Product p) => p.GUpdateTime));
                sourceState.loadState.window._activeProductSelectorWindow?.UpdateProductCatalog(sourceState.loadState.window._productCache, sourceState.loadState.window._maxUpdateTime);
                sourceState.loadState.window._isServerMode = true;
                sourceState.loadState.window._isPrinoroDatabaseMode = false;
                sourceState.loadState.window.UpdatePrinoroProductButton();
                if (sourceState.loadState.window.DatabaseButton != null)
                {
                    sourceState.loadState.window.DatabaseButton.IsEnabled = true;
                    sourceState.loadState.window.DatabaseButton.ToolTip = $"已加载 {lanProducts.Count} 条商品 (局域网)";
                }
                if (sourceState.loadState.window.DataStatusText != null)
                {
                    sourceState.loadState.window.DataStatusText.Text = $"已加载 {lanProducts.Count} 条 (局域网)，正在同步到 LiteDB...";
                }
            }

            /// <summary>
            /// The LAN list replaces the local LiteDB contents first, and the server address is
            /// saved to config only if that replace did not throw. Any exception from either step
            /// is swallowed, so a failed sync leaves the UI untouched.
            /// </summary>
            internal void SyncToLiteDb()
            {
                try
                {
                    sourceState.liteService.ReplaceFromLan(lanProducts);
                    AppConfig appConfig = AppConfig.Load();
                    appConfig.CachedLanServer = sourceState.cleanServer;
                    AppConfig.Save(appConfig);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Final stage of a LAN load: maxTime is supplied precomputed rather than derived here, and
        /// lanConn is the connection string handed to image detection.
        /// </summary>
        private sealed class LanMergeResult
        {
            public DateTime maxTime;
            public string lanConn;
            public LanProductsResult lanResult;
            public LanMergeResult() { }
            /// <summary>
            /// Replaces the catalog with lanResult.products and the given maxTime, then refreshes
            /// the selector, flags and button; the status text tells the user image detection comes
            /// next.
            /// </summary>
            internal void ApplyProducts()
            {
                lanResult.sourceState.loadState.window._productCache = lanResult.products;
                lanResult.sourceState.loadState.window._lastLoadTime = DateTime.Now;
                lanResult.sourceState.loadState.window._maxUpdateTime = maxTime;
                lanResult.sourceState.loadState.window._activeProductSelectorWindow?.UpdateProductCatalog(lanResult.sourceState.loadState.window._productCache, lanResult.sourceState.loadState.window._maxUpdateTime);
                lanResult.sourceState.loadState.window._isServerMode = true;
                lanResult.sourceState.loadState.window._isPrinoroDatabaseMode = false;
                lanResult.sourceState.loadState.window.UpdatePrinoroProductButton();
                if (lanResult.sourceState.loadState.window.DatabaseButton != null)
                {
                    lanResult.sourceState.loadState.window.DatabaseButton.IsEnabled = true;
                    lanResult.sourceState.loadState.window.DatabaseButton.ToolTip = $"已加载 {lanResult.products.Count} 条商品";
                }
                if (lanResult.sourceState.loadState.window.DataStatusText != null)
                {
                    lanResult.sourceState.loadState.window.DataStatusText.Text = $"已加载 {lanResult.products.Count} 条商品，正在检测图片...";
                }
            }

            /// <summary>
            /// The progress handler is created once per load state and stored via the
            /// null-coalescing assignment, so repeated calls reuse the same delegate bound to
            /// OnImageDetectionProgress and its generation check.
            /// </summary>
            internal void StartImageDetection()
            {
                lanResult.sourceState.liteService.DetectImagesBackground(lanResult.products, lanConn, lanResult.sourceState.loadState.imageProgressHandler ?? (lanResult.sourceState.loadState.imageProgressHandler = lanResult.sourceState.loadState.OnImageDetectionProgress));
            }
        }
        /// <summary>
        /// Snapshot of one progress report, applied with the same rules as OnImageDetectionProgress
        /// but without its own dispatcher hop; because it touches WPF controls, Apply has to run on
        /// the UI thread.
        /// </summary>
        private sealed class ImageDetectionProgress
        {
            public int detected;
            public int total;
            public DatabaseLoadState loadState;
            public ImageDetectionProgress() { }
            /// <summary>
            /// Returns early when the snapshot belongs to an older load, then applies the 700 ms
            /// cart refresh throttle and status text rules.
            /// </summary>
            internal void Apply()
            {
                if (!loadState.window.IsCurrentDatabaseLoad(loadState.loadGeneration))
                {
                    return;
                }
                if (loadState.window._cart.Count > 0 && (detected >= total || (DateTime.Now - loadState.window._lastCartImageStatusRefresh).TotalMilliseconds > 700.0))
                {
                    loadState.window.PrintItemsControl?.Items?.Refresh();
                    loadState.window._lastCartImageStatusRefresh = DateTime.Now;
                }
                if (loadState.window.DataStatusText != null)
                {
                    loadState.window.DataStatusText.Text = ((detected <= 0) ? $"本地图片已就绪 ({total} 条)，正在检测局域网图片..." : $"图片检测中... ({detected}/{total})");
                }
                if (detected >= total)
                {
                    loadState.window.DataStatusText.Text = $"LiteDB 已就绪 ({total} 条商品)";
                    loadState.window.DatabaseButton.ToolTip = $"已加载 {total} 条商品 (LiteDB 本地库)";
                }
            }
        }
        /// <summary>
        /// Matches keys of the form "barcode|rest" by their first segment only, trimmed and
        /// compared case-insensitively. Example: key " ABC123 |x" matches normalized "abc123".
        /// normalized itself is not trimmed here, so it must already be in trimmed form.
        /// </summary>
        private sealed class BarcodeKeyMatcher
        {
            public string normalized;
            public BarcodeKeyMatcher() { }
            internal bool Matches(string key)
            {
                return string.Equals((key ?? "").Split(new char[1]
                {
                    '|'
                }).FirstOrDefault()?.Trim() ?? "", normalized, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Carries the stopwatch started when the template library was opened, so the visible event
        /// can log how long it took to appear.
        /// </summary>
        private sealed class TemplateLibraryOpenState
        {
            public MainWindow window;
            public Stopwatch openWatch;
            public SourceProfile selectedProfile;
            public TemplateLibraryOpenState() { }
            /// <summary>
            /// Event-handler signature; records elapsed milliseconds with the source type as a tag,
            /// or "Unknown" when no profile was selected.
            /// </summary>
            internal void RecordVisible(object s, EventArgs args)
            {
                PerformanceDiagnostics.Record("template_library.visible", openWatch.ElapsedMilliseconds, window.Dispatcher, "source=" + (selectedProfile?.SourceType.ToString() ?? "Unknown"));
            }
        }
        /// <summary>
        /// Backing state for a duplicate-handling dialog: buttons are added to the buttons panel,
        /// and choice holds the option the user clicked.
        /// </summary>
        private sealed class DuplicateDialogState
        {
            public DuplicateChoice choice;
            public Window dialog;
            public StackPanel buttons;
            public DuplicateDialogState() { }
            /// <summary>
            /// Each call appends one button; primary buttons are green, others dark gray. The click
            /// handler stores the choice before setting DialogResult, so code reading choice after
            /// ShowDialog returns sees it. Setting DialogResult to true closes a window shown with
            /// ShowDialog, and WPF throws if the window was not shown that way.
            /// </summary>
            internal void AddChoiceButton(string text, DuplicateChoice c, bool isPrimary)
            {
                Button button = new Button
                {
                    Content = text,
                    Width = 75.0,
                    Height = 30.0,
                    Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
                    Background = (isPrimary ? new SolidColorBrush(Color.FromRgb(34, 197, 94)) : new SolidColorBrush(Color.FromRgb(55, 65, 81))),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0.0)
                };
                button.Click += delegate
                {
                    choice = c;
                    dialog.DialogResult = true;
                    dialog.Close();
                };
                buttons.Children.Add(button);
            }
        }
        /// <summary>
        /// Links a local-image refresh to the window and the cart item whose image the editor may
        /// need to show again.
        /// </summary>
        private sealed class ImageRefreshState
        {
            public MainWindow window;
            public CartItem cartItem;
            public ImageRefreshState() { }
            /// <summary>
            /// Clears the image caches, checks whether a local image now exists for the barcode,
            /// then applies the result on the UI thread. Dispatcher.Invoke rethrows exceptions from
            /// ApplyToCart, so those are also swallowed by the empty catch along with cache and
            /// disk errors.
            /// </summary>
            internal void RefreshLocalImage(string processedBarcode)
            {
                BarcodeRefreshState barcodeState = new BarcodeRefreshState();
                barcodeState.refreshState = this;
                barcodeState.processedBarcode = processedBarcode;
                try
                {
                    LocalImageResult localResult = new LocalImageResult();
                    localResult.barcodeState = barcodeState;
                    // Caches are cleared before the existence check so neither the check nor later
                    // image loads can reuse an answer cached before the file changed.
                    DbHelper.ClearImageCaches();
                    window.ClearImageTempCacheForBarcode(localResult.barcodeState.processedBarcode);
                    localResult.hasLocal = DbHelper.CheckLocalImageExists(localResult.barcodeState.processedBarcode);
                    window.Dispatcher.Invoke(localResult.ApplyToCart);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Per-barcode state for a refresh; MatchesBarcode trims the product barcode but not
        /// processedBarcode, so the caller must pass processedBarcode already trimmed for matches
        /// to occur.
        /// </summary>
        private sealed class BarcodeRefreshState
        {
            public string processedBarcode;
            public ImageRefreshState refreshState;
            public Func<CartItem, bool> barcodeFilter;
            public BarcodeRefreshState() { }
            internal bool MatchesBarcode(CartItem x)
            {
                return string.Equals(x.Product?.Barcode?.Trim(), processedBarcode, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Result of the local-image check, applied to cart items, the product cache and the open
        /// preview.
        /// </summary>
        private sealed class LocalImageResult
        {
            public bool hasLocal;
            public BarcodeRefreshState barcodeState;
            public LocalImageResult() { }
            /// <summary>
            /// Updates every cart item whose product barcode matches. HasImage is recomputed from
            /// the LAN and local flags, and clearing ImageUrl and ImageData drops the previously
            /// loaded image so the next render reloads it. When a local image exists, the item's
            /// SelectedImageSource becomes false; otherwise it is kept. The item's choice is then
            /// copied onto its product.
            /// </summary>
            internal void ApplyToCart()
            {
                foreach (CartItem item in barcodeState.refreshState.window._cart)
                {
                    if (string.Equals(item.Product?.Barcode?.Trim(), barcodeState.processedBarcode, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Product.HasLocalImage = hasLocal;
                        item.Product.HasImage = item.Product.HasLanImage || item.Product.HasLocalImage;
                        item.Product.ImageUrl = null;
                        item.Product.ImageData = null;
                        item.SelectedImageSource = (hasLocal ? new bool?(false) : item.SelectedImageSource);
                        item.Product.SelectedImageSource = item.SelectedImageSource;
                    }
                }
                // The cache can be null before any load has finished; matching cached products get
                // the same flag and selection update, but their ImageUrl and ImageData are left as
                // they are.
                if (barcodeState.refreshState.window._productCache != null)
                {
                    foreach (Product item2 in barcodeState.refreshState.window._productCache)
                    {
                        if (string.Equals(item2?.Barcode?.Trim(), barcodeState.processedBarcode, StringComparison.OrdinalIgnoreCase))
                        {
                            item2.HasLocalImage = hasLocal;
                            item2.HasImage = item2.HasLanImage || item2.HasLocalImage;
                            item2.SelectedImageSource = ((!hasLocal) ? item2.SelectedImageSource : new bool?(false));
                        }
                    }
                }
                // Matching items are queued for forced incremental re-rendering before the render
                // cache is invalidated, so the following list refresh redraws them with the new
                // image state.
                foreach (CartItem item3 in barcodeState.refreshState.window._cart.Where((CartItem x) => string.Equals(x.Product?.Barcode?.Trim(), barcodeState.processedBarcode, StringComparison.OrdinalIgnoreCase)))
                {
                    barcodeState.refreshState.window._forcedIncrementalPreviewItems.Add(item3);
                }
                barcodeState.refreshState.window.InvalidatePreviewRenderCache(false, true);
                barcodeState.refreshState.window.PrintItemsControl.Items.Refresh();
                barcodeState.refreshState.window.UpdateBatchStatus();
                // The editor preview is only touched when the barcode field shows the same
                // barcode. The image text comes from refreshState.cartItem rather than from the
                // matched items, and an empty result leaves imageUrlTb unchanged.
                string currentBarcode = barcodeState.refreshState.window.barcodeTb?.Text?.Trim();
                if (!string.IsNullOrEmpty(currentBarcode) && string.Equals(currentBarcode, barcodeState.processedBarcode, StringComparison.OrdinalIgnoreCase))
                {
                    string imageBase64 = barcodeState.refreshState.cartItem.GetEffectiveImageBase64(barcodeState.refreshState.window.GetActiveConnectionString());
                    if (!string.IsNullOrEmpty(imageBase64))
                    {
                        barcodeState.refreshState.window.imageUrlTb.Text = imageBase64;
                    }
                    barcodeState.refreshState.window.UpdatePreview();
                }
            }
        }
        /// <summary>
        /// Shared by one batch image load: requestItems maps each request CacheKey to its cart
        /// item, and connStr is passed to every byte load.
        /// </summary>
        private sealed class ImageBatchState
        {
            public Func<ImageBatchProgress, Task> progressAsync;
            public MainWindow window;
            public Dictionary<string, CartItem> requestItems;
            public string connStr;
            public ImageBatchState() { }
            /// <summary>
            /// The Task returned by progressAsync is not awaited, so the preview detail text is
            /// updated as soon as the callback starts, whether or not it has finished.
            /// </summary>
            internal void ReportProgress(ImageBatchProgress state)
            {
                if (progressAsync != null)
                {
                    progressAsync(state);
                }
                window.ShowPreviewProgressDetail(FormatImageBatchProgress(state));
            }
            /// <summary>
            /// An unknown CacheKey returns null instead of throwing; known keys load the original
            /// image bytes for that cart item using the shared connection string.
            /// </summary>
            internal byte[] LoadRequestBytes(ProductImageRequest request)
            {
                CartItem cartItem;
                if (!requestItems.TryGetValue(request.CacheKey, out cartItem))
                {
                    return null;
                }
                return window.LoadOriginalImageBytes(cartItem, connStr);
            }
        }
    }
}
