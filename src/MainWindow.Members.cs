/*
 * Connects the selected product-catalog source to the main window's UI. The active provider is
 * resolved from the selected source profile on each call. CreateDatabaseSourceState bundles the
 * current Prinoro mode with a load state that points back at this window. Freshly loaded product
 * lists go to a result object (LAN, Prinoro or Caja Express), and that object's Apply method binds
 * them. The LAN sync path wraps the same kind of state in a LanMergeResult and runs its image
 * detection on a thread-pool task. Two small sealed generic holders at the end carry poster media
 * entries and indexed items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 增量预览的结果：不适用时走整页渲染；无变化或已打补丁时页面已是最新。
        /// </summary>
        private enum IncrementalPreviewUpdateResult
        {
            NotApplicable,
            NoChanges,
            Applied
        }

        /// <summary>
        /// 重复商品对话框的选择；直接关闭对话框时保持默认值 Cancel。
        /// </summary>
        private enum DuplicateChoice
        {
            Cancel,
            Skip,
            AddAgain
        }

        /// <summary>
        /// 打印列表标签页显示已选商品数和打印总张数。
        /// </summary>
        private void UpdateBatchStatus()
        {
            // The tab header can be null, and in that case nothing is updated and the cart is not
            // read.
            if (PrintTabItem == null) return;
            List<CartItem> selected = CartItemCollection.GetSelected(_cart);
            // Example: with 5 cart items, of which 2 are selected with PrintCount 3 and 1, the
            // header reads 打印列表 (2/5，共 4 张).
            PrintTabItem.Header = $"打印列表 ({selected.Count}/{_cart.Count}，共 {selected.Sum(x => x.PrintCount)} 张)";
        }

        /// <summary>当前所选数据源的商品目录。</summary>
        private IProductCatalogProvider GetActiveProductCatalogProvider()
        {
            // The factory is asked on every call with whatever profile is selected at that moment,
            // so callers see a profile change at their next call.
            return _productCatalogProviderFactory.Create(_sourceProfileStore.GetSelectedProfile());
        }

        /// <summary>当前数据源的局域网图片连接串；逸辰数据库与 Caja Express 没有，返回 null。</summary>
        private string GetActiveConnectionString()
        {
            return GetActiveProductCatalogProvider().LegacyImageConnectionString;
        }

        /// <summary>逸辰数据库模式下，商品按钮显示逸辰数据库。</summary>
        private void UpdatePrinoroProductButton()
        {
            // All three conditions must hold; otherwise the button keeps the content it already
            // has.
            if (DatabaseButton != null && _isServerMode && _isPrinoroDatabaseMode)
            {
                DatabaseButton.Content = PrinoroProductService.ServerDisplayName;
            }
        }

        /// <summary>
        /// The Prinoro mode is copied from the field at call time. The nested load state links back
        /// to this window with the fallback reason and the load generation, which is 0 when none is
        /// given.
        /// </summary>
        private DatabaseSourceState CreateDatabaseSourceState(string fallbackReason, LiteDbProductService liteService = null, string cleanServer = null, int loadGeneration = 0)
        {
            return new DatabaseSourceState
            {
                isPrinoro = _isPrinoroDatabaseMode,
                liteService = liteService,
                cleanServer = cleanServer,
                loadState = new DatabaseLoadState { window = this, fallbackReason = fallbackReason, loadGeneration = loadGeneration }
            };
        }

        private void SetDatabaseModeLabels(bool isPrinoro, string server, string fallbackReason)
        {
            DatabaseSourceState sourceState = CreateDatabaseSourceState(fallbackReason, cleanServer: server);
            // Overrides the value CreateDatabaseSourceState copied from _isPrinoroDatabaseMode, so
            // the labels follow the caller's mode rather than the field.
            sourceState.isPrinoro = isPrinoro;
            sourceState.ShowLoadingStatus();
        }

        /// <summary>
        /// 绑定刚加载的商品目录：局域网目录、逸辰数据库或 Caja Express（由 SetDatabaseModeLabels 记下的模式区分）。
        /// </summary>
        private void BindLoadedProductCatalog(List<Product> products, bool isLanCatalog, string fallbackReason)
        {
            DatabaseSourceState sourceState = CreateDatabaseSourceState(fallbackReason);
            // The LAN flag takes precedence over the Prinoro flag; the list reaches the Caja
            // Express path only when both are false.
            if (isLanCatalog)
                new LanProductsResult { lanProducts = products, sourceState = sourceState }.ApplyLanProducts();
            else if (_isPrinoroDatabaseMode)
                new PrinoroProductsResult { products = products, sourceState = sourceState }.ApplyProducts();
            else
                new CajaProductsResult { products = products, sourceState = sourceState }.ApplyProducts();
        }

        /// <summary>绑定 LiteDB 本地缓存的局域网目录，maxTime 是它的最新更新时间。</summary>
        private void BindLoadedProductCatalog(List<Product> products, DateTime maxTime, bool isLanCatalog, string fallbackReason)
        {
            // Binds through LanMergeResult carrying maxTime; unlike SyncFromLanAsync, this path
            // sets no LAN connection string, LiteDB service or load generation.
            new LanMergeResult
            {
                maxTime = maxTime,
                lanResult = new LanProductsResult { products = products, sourceState = CreateDatabaseSourceState(fallbackReason) }
            }.ApplyProducts();
        }

        /// <summary>
        /// 从局域网同步缓存商品的图片与促销状态（DetectImagesBackground），进度按本次加载的代号回报。
        /// </summary>
        private Task SyncFromLanAsync(DateTime maxTime, int localCount, string connStr, LiteDbProductService liteService, List<Product> products, string server, int loadGeneration)
        {
            // Unlike the bind paths, this state carries the LiteDB service and server name
            // alongside the load generation, and its fallback reason is null.
            var merge = new LanMergeResult
            {
                maxTime = maxTime,
                lanConn = connStr,
                lanResult = new LanProductsResult { products = products, sourceState = CreateDatabaseSourceState(null, liteService, server, loadGeneration) }
            };
            // StartImageDetection runs on a pool thread, and the returned task completes only when
            // it finishes, so an awaiting caller waits for the whole detection.
            return Task.Run(merge.StartImageDetection);
        }

        /// <summary>海报媒体的运行时条目（key, baseKey, source, x, y, scale, z）。</summary>
        private sealed class PosterMediaEntry<TKey, TBaseKey, TSource, TX, TY, TScale, TZ>
        {
            /// <summary>
            /// Immutable: all seven values are fixed at construction, each with its own type
            /// parameter.
            /// </summary>
            public PosterMediaEntry(TKey key, TBaseKey baseKey, TSource source, TX x, TY y, TScale scale, TZ z)
            {
                this.key = key;
                this.baseKey = baseKey;
                this.source = source;
                this.x = x;
                this.y = y;
                this.scale = scale;
                this.z = z;
            }

            public TKey key { get; }
            public TBaseKey baseKey { get; }
            public TSource source { get; }
            public TX x { get; }
            public TY y { get; }
            public TScale scale { get; }
            public TZ z { get; }
        }

        /// <summary>带序号的条目（item, index）。</summary>
        private sealed class IndexedItem<TItem, TIndex>
        {
            /// <summary>
            /// Immutable pair, set once at construction.
            /// </summary>
            public IndexedItem(TItem item, TIndex index)
            {
                this.item = item;
                this.index = index;
            }

            public TItem item { get; }
            public TIndex index { get; }
        }
    }
}
