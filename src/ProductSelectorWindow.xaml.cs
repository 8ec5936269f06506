/*
 * Shows a product catalog in a grid where the user filters, checks rows and passes the chosen
 * products to listeners through events. Catalog data comes from the constructor cache, from
 * UpdateProductCatalog, or from CheckAndRefreshDataAsync. Each catalog replacement increments
 * _catalogGeneration, so an async row build that finishes after a newer catalog has arrived drops
 * its result. Catalog builds do their filtering on pool threads and apply the rows on the UI
 * thread, while the filter controls re-filter synchronously. Image-status detection runs in the
 * background and refreshes the grid, and the column layout is saved through AppConfig when columns
 * are reordered and when the window closes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using ZXing;
using ZXing.Common;

namespace WPFPasterEditor
{
    public partial class ProductSelectorWindow : Window
    {
        /// <summary>
        /// Full catalog. It is replaced as a whole rather than edited, and background work receives
        /// a ToList copy of it.
        /// </summary>
        private List<Product> _allProducts;
        /// <summary>
        /// Product set that the dropdown and date filters narrow. Null means the full catalog is
        /// used. ExecuteSearch, ApplyFilter, barcode scans and catalog builds set it.
        /// </summary>
        private List<Product> _searchResults;
        /// <summary>
        /// Raised with one product on a row double-click, just before the window closes.
        /// </summary>
        public event Action<Product> OnProductAdded;
        /// <summary>
        /// Raised with the checked products by the add button. The window then stays open and
        /// resets.
        /// </summary>
        public event Action<List<Product>> OnProductsAdded;
        /// <summary>
        /// Raised after CheckAndRefreshDataAsync loads a newer catalog, with that catalog and its
        /// newest update time.
        /// </summary>
        public event Action<List<Product>, DateTime> OnCacheUpdated;
        /// <summary>
        /// Rows bound to the grid. Each rebuild creates new ProductRow objects, so check states are
        /// lost unless they are copied across, as the barcode scan handler does.
        /// </summary>
        private List<ProductRow> _filteredRows;
        /// <summary>
        /// Products collected by successive barcode scans, in scan order. _accumulatedBarcodes
        /// holds their trimmed barcodes so the same barcode is added only once, ignoring case.
        /// </summary>
        private readonly List<Product> _accumulatedProducts = new List<Product>();
        private readonly HashSet<string> _accumulatedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Newest GUpdateTime known for the current catalog. CheckAndRefreshDataAsync compares it
        /// with the provider snapshot.
        /// </summary>
        private DateTime _maxUpdateTime;
        private readonly IProductCatalogProvider _provider;
        /// <summary>
        /// Taken once from the provider and passed to every image-detection call.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// While true, the dropdown and date change handlers do nothing. Code that sets several
        /// selections sets this first, so the grid is not re-filtered once per change.
        /// </summary>
        private bool _suppressFilter = false;
        private readonly bool _deferInitialRefresh;
        /// <summary>
        /// Catalog version counter. It is incremented with Interlocked on each replacement and read
        /// with Volatile; async work captures it and discards its result when the counter has moved
        /// on.
        /// </summary>
        private int _catalogGeneration;
        private readonly System.Diagnostics.Stopwatch _windowOpenWatch =
            System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Keeps the scan handler from running again while it is still handling a scan.
        /// </summary>
        private volatile bool _isProcessingScan;

        /// <summary>
        /// Drag-select state. _isReadyToDrag is set on a row press, _isDragging once the pointer
        /// passes the system drag threshold, and both are cleared on button release.
        /// </summary>
        private bool _isReadyToDrag = false;
        private bool _isDragging = false;
        private Point _dragStartPosInCanvas;
        private Point _lastMousePosInDg;
        private bool _isRestoringColumnLayout;
        private bool _isClosing;

        /// <summary>
        /// Trimmed barcodes of realised rows waiting for image detection. The set and
        /// _detectionBatchScheduled are only touched under a lock on this set, because both the UI
        /// thread and a pool-thread continuation use them.
        /// </summary>
        private readonly HashSet<string> _pendingDetectionBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _detectionBatchScheduled;
        /// <summary>
        /// Rows realised within this many milliseconds of the first queued one go into the same
        /// detection batch.
        /// </summary>
        private const int DetectionBatchDelayMs = 250;

        public ProductSelectorWindow(
            List<Product> initialCache,
            DateTime maxUpdateTime,
            IProductCatalogProvider provider,
            bool deferInitialRefresh = false)
        {
            // A null cache becomes an empty list. A null provider throws, because the connection
            // string and refresh logic depend on it.
            InitializeComponent();
            _allProducts = initialCache ?? new List<Product>();
            _maxUpdateTime = maxUpdateTime;
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _deferInitialRefresh = deferInitialRefresh;
            _connectionString = _provider.LegacyImageConnectionString;
            // When the owner loads the catalog later, the status line shows a loading message
            // until UpdateProductCatalog or SetCatalogLoadError replaces it.
            if (_deferInitialRefresh)
            {
                StatusText.Text = "商品数据正在后台加载…";
            }

            // Mouse move and release are handled at window level, together with the mouse capture
            // taken on press, so a drag selection keeps working when the pointer leaves the grid.
            this.PreviewMouseMove += Window_PreviewMouseMove;
            this.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            ContentRendered += (sender, args) => PerformanceDiagnostics.Record(
                "database_window.content_rendered",
                _windowOpenWatch.ElapsedMilliseconds,
                Dispatcher,
                "rows=" + (_allProducts?.Count ?? 0));
        }

        /// <summary>
        /// Restores the saved columns, then builds rows from a snapshot of the catalog. If
        /// UpdateProductCatalog bumps the generation during the build, the build's result is
        /// discarded and the loop builds again from the newer catalog. It exits once a build
        /// finishes with the generation unchanged, or when the window is closing. After that it
        /// starts image detection, records timing and, unless the refresh is deferred, checks the
        /// provider for newer data.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var loadWatch = System.Diagnostics.Stopwatch.StartNew();
            RestoreProductGridColumnLayout();
            List<Product> productsSnapshot;
            while (!_isClosing)
            {
                var generation = Volatile.Read(ref _catalogGeneration);
                productsSnapshot = _allProducts?.ToList() ?? new List<Product>();
                await BuildAndApplyCatalogRowsAsync(productsSnapshot, generation);
                // An unchanged generation means the rows just applied match _allProducts, so the
                // loop can stop.
                if (generation == Volatile.Read(ref _catalogGeneration))
                {
                    break;
                }
            }

            if (_isClosing)
            {
                return;
            }

            StartLazyImageDetection();
            loadWatch.Stop();
            PerformanceDiagnostics.Record(
                "database_window.initial_rows_ready",
                loadWatch.ElapsedMilliseconds,
                Dispatcher,
                $"rows={_filteredRows?.Count ?? 0} sourceRows={_allProducts?.Count ?? 0} filter=background");

            if (_deferInitialRefresh)
            {
                StatusText.Text = "商品数据正在后台加载…";
                return;
            }

            // Skipped in deferred mode, because the owner will push data through
            // UpdateProductCatalog instead.
            await CheckAndRefreshDataAsync();
        }

        /// <summary>
        /// Rebuilds dropdown lists and grid rows for a catalog snapshot in two background stages.
        /// Control values are read on the UI thread before each Task.Run, because WPF controls
        /// cannot be read from pool threads. After each await the result is dropped if the window
        /// is closing or a newer generation exists, so a stale build never overwrites a newer one.
        /// </summary>
        private async Task BuildAndApplyCatalogRowsAsync(
            List<Product> products,
            int generation)
        {
            string currentCategory = CategoryFilter.SelectedItem?.ToString();
            // The selected spec is normalised the same way as the spec list entries, so a previous
            // selection such as "2.50" matches the list entry "2.5".
            string currentSpec = SpecFilter.SelectedItem == null ? null : FormatSpecForDropdown(SpecFilter.SelectedItem.ToString());
            string currentUnit = UnitFilter.SelectedItem?.ToString();

            ProductDropdownOptions options = await Task.Run(() =>
                BuildDropdownOptions(products, currentCategory, currentSpec, currentUnit));

            if (_isClosing || generation != Volatile.Read(ref _catalogGeneration))
            {
                return;
            }

            // Options must be applied before the filters below are read. Specs or units missing
            // from the new lists lose their selection, and then they no longer filter the rows.
            ApplyDropdownOptions(options);

            string barcodeFilter = BarcodeFilter.Text?.Trim() ?? "";
            string nameFilter = NameFilter.Text?.Trim() ?? "";
            string categoryFilter = CategoryFilter.SelectedItem?.ToString();
            string specFilter = SpecFilter.SelectedItem?.ToString();
            string unitFilter = UnitFilter.SelectedItem?.ToString();
            DateTime? dateFilter = DateFilter.SelectedDate;

            List<ProductRow> rows = await Task.Run(() =>
                BuildFilteredRows(products, barcodeFilter, nameFilter, categoryFilter, specFilter, unitFilter, dateFilter));

            if (_isClosing || generation != Volatile.Read(ref _catalogGeneration))
            {
                return;
            }

            // The text-filtered result becomes the base set, so a later dropdown change narrows
            // these rows rather than the whole catalog.
            _searchResults = rows.Select(row => row.Product).ToList();
            _filteredRows = rows;
            ProductGrid.ItemsSource = _filteredRows;
            UpdateSelectionStatus();
            SelectAllCheckBox.IsChecked = false;
        }

        /// <summary>
        /// Can be called from any thread; calls off the UI thread are re-posted to the dispatcher.
        /// The generation is incremented even before the window has loaded, so a Window_Loaded
        /// build in progress sees the change and builds again from the new list.
        /// </summary>
        public void UpdateProductCatalog(List<Product> products, DateTime maxUpdateTime)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    UpdateProductCatalog(products, maxUpdateTime)));
                return;
            }

            _allProducts = products ?? new List<Product>();
            _maxUpdateTime = maxUpdateTime;
            var generation = Interlocked.Increment(ref _catalogGeneration);
            // Before load, Window_Loaded will pick up the new _allProducts itself.
            if (!IsLoaded || _isClosing)
            {
                return;
            }

            StatusText.Text = "正在显示商品数据…";
            // Fire-and-forget. UpdateProductCatalogRowsAsync catches its own exceptions.
            _ = UpdateProductCatalogRowsAsync(generation, _allProducts.ToList());
        }

        /// <summary>
        /// Marshals to the UI thread like UpdateProductCatalog. A blank message falls back to a
        /// generic failure text.
        /// </summary>
        public void SetCatalogLoadError(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetCatalogLoadError(message)));
                return;
            }

            if (!_isClosing)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(message) ? "商品数据加载失败，可关闭后重试" : message;
            }
        }

        /// <summary>
        /// Builds rows for one catalog update. Success and failure messages are shown only if this
        /// update is still the newest and the window is open, so an old failing build cannot
        /// overwrite the status of a newer one.
        /// </summary>
        private async Task UpdateProductCatalogRowsAsync(int generation, List<Product> products)
        {
            try
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                await BuildAndApplyCatalogRowsAsync(products, generation);
                if (_isClosing || generation != Volatile.Read(ref _catalogGeneration))
                {
                    return;
                }

                StartLazyImageDetection();
                StatusText.Text = "商品数据已就绪";
                watch.Stop();
                PerformanceDiagnostics.Record(
                    "database_window.catalog_updated",
                    watch.ElapsedMilliseconds,
                    Dispatcher,
                    $"rows={_filteredRows?.Count ?? 0} sourceRows={products.Count}");
            }
            catch (Exception)
            {
                if (!_isClosing && generation == Volatile.Read(ref _catalogGeneration))
                {
                    StatusText.Text = "商品加载失败，可关闭后重试";
                }
            }
        }

        /// <summary>
        /// Setting _isClosing lets every pending async path stop before it touches controls after
        /// its next await.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _isClosing = true;
            SaveProductGridColumnLayout();
        }

        /// <summary>
        /// F1 jumps to the barcode box and F2 to the name box, selecting the existing text so the
        /// next input replaces it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                BarcodeFilter.Focus();
                BarcodeFilter.SelectAll();
                return;
            }

            if (e.Key == Key.F2)
            {
                e.Handled = true;
                NameFilter.Focus();
                NameFilter.SelectAll();
            }
        }

        /// <summary>
        /// Watermarks hide on focus and reappear on blur or text change only when the box is empty.
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender == BarcodeFilter) BarcodeWatermark.Visibility = Visibility.Collapsed;
            else if (sender == NameFilter) NameWatermark.Visibility = Visibility.Collapsed;
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender == BarcodeFilter) UpdateBarcodeWatermark();
            else if (sender == NameFilter) UpdateNameWatermark();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == BarcodeFilter) UpdateBarcodeWatermark();
            else if (sender == NameFilter) UpdateNameWatermark();
        }

        private void UpdateBarcodeWatermark()
        {
            BarcodeWatermark.Visibility = string.IsNullOrEmpty(BarcodeFilter.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateNameWatermark()
        {
            NameWatermark.Visibility = string.IsNullOrEmpty(NameFilter.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs only for providers that support the LAN cache. It fetches a lightweight snapshot
        /// and reloads the full list only when the snapshot reports a newer non-minimum update time
        /// or more rows than the cache. For example, with a cache of 100 rows up to 10:00, a
        /// snapshot of 100 rows up to 10:05 reloads, but 99 rows up to 10:00 does not. Any
        /// exception, from the snapshot or the reload, leaves the current data showing with a
        /// connection-failure message.
        /// </summary>
        private async Task CheckAndRefreshDataAsync()
        {
            if (!_provider.SupportsLanCatalogCache)
            {
                StatusText.Text = "显示当前本地数据";
                return;
            }

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var snapshot = await _provider.GetSnapshotAsync();
                if (_isClosing)
                {
                    return;
                }

                DateTime dbMaxTime = snapshot.MaxUpdateTime;
                int dbCount = snapshot.Count;
                int cacheCount = _allProducts?.Count ?? 0;

                // DateTime.MinValue counts as "no timestamp", so only the row count can trigger a
                // reload in that case.
                if ((dbMaxTime > _maxUpdateTime && dbMaxTime != DateTime.MinValue) || dbCount > cacheCount)
                {
                    StatusText.Text = "正在更新数据...";
                    var products = (await _provider.GetAllProductsAsync()).ToList();
                    if (_isClosing)
                    {
                        return;
                    }
                    // An empty reload is ignored, which keeps the existing cache instead of
                    // blanking the grid.
                    if (products != null && products.Count > 0)
                    {
                        _allProducts = products;
                        // The stored time comes from the loaded rows themselves, not from the
                        // snapshot.
                        _maxUpdateTime = products.Max(p => p.GUpdateTime);
                        // Incrementing the generation invalidates any catalog build still running
                        // from UpdateProductCatalog.
                        var generation = Interlocked.Increment(ref _catalogGeneration);
                        await BuildAndApplyCatalogRowsAsync(_allProducts.ToList(), generation);
                        OnCacheUpdated?.Invoke(_allProducts, _maxUpdateTime);
                        // Updates that finish within 200 ms clear the status line; slower ones
                        // report the new row count.
                        if (sw.ElapsedMilliseconds < 200)
                        {
                            StatusText.Text = "";
                        }
                        else
                        {
                            StatusText.Text = $"数据已更新 ({_allProducts.Count} 条)";
                        }
                    }
                }

                // Image caches are cleared on every successful check, whether or not data was
                // reloaded, and detection then runs again over the current rows.
                DbHelper.ClearImageCaches();
                if (!_isClosing)
                {
                    StartLazyImageDetection();
                }
            }
            catch (Exception)
            {
                StatusText.Text = "连接失败，显示缓存数据";
            }
        }

        private void PopulateDropdownsFromAllProducts()
        {
            PopulateDropdownsFrom(_allProducts);
        }

        private void PopulateDropdownsFromSearchResults()
        {
            PopulateDropdownsFrom(_searchResults ?? _allProducts);
        }

        /// <summary>
        /// Synchronous UI-thread version of the background dropdown build. An empty or null source
        /// leaves the dropdowns as they are.
        /// </summary>
        private void PopulateDropdownsFrom(List<Product> source)
        {
            if (source == null || source.Count == 0) return;
            string currentCategory = CategoryFilter.SelectedItem?.ToString();
            string currentSpec = FormatSpecForDropdown(SpecFilter.SelectedItem?.ToString());
            string currentUnit = UnitFilter.SelectedItem?.ToString();

            ApplyDropdownOptions(BuildDropdownOptions(source, currentCategory, currentSpec, currentUnit));
        }

        /// <summary>
        /// Static and free of control access, so it can run inside Task.Run. Specs are normalised,
        /// deduplicated and sorted with numbers ascending before non-numeric text. For example,
        /// "10", "abc" and "2" become "2", "10", "abc". Non-numeric entries compare equal and keep
        /// their source order, because OrderBy is stable. Categories are deduplicated and sorted
        /// ignoring case.
        /// </summary>
        private static ProductDropdownOptions BuildDropdownOptions(
            List<Product> source,
            string currentCategory,
            string currentSpec,
            string currentUnit)
        {
            source = source ?? new List<Product>();
            var specList = source
                .Where(p => !string.IsNullOrWhiteSpace(p.Spec))
                .Select(p => FormatSpecForDropdown(p.Spec.Trim()))
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .OrderBy(s => TryParseDecimal(s), new DecimalThenStringComparer())
                .ToList();

            var unitList = source
                .Where(p => !string.IsNullOrWhiteSpace(p.Unit))
                .Select(p => p.Unit.Trim())
                .Distinct()
                .OrderBy(u => u)
                .ToList();

            var categories = source
                .Select(GetCategoryDisplay)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // A selected category missing from the new source is put at the top, so the selection
            // survives and keeps filtering instead of being dropped.
            if (!string.IsNullOrWhiteSpace(currentCategory)
                && !categories.Any(c => string.Equals(c, currentCategory, StringComparison.CurrentCultureIgnoreCase)))
            {
                categories.Insert(0, currentCategory);
            }

            return new ProductDropdownOptions
            {
                Categories = categories,
                Specs = specList,
                Units = unitList,
                SelectedCategory = currentCategory,
                SelectedSpec = currentSpec,
                SelectedUnit = currentUnit,
            };
        }

        /// <summary>
        /// Clears each ItemsSource before setting the new list so the combo boxes rebind even to
        /// equal lists. Previous selections are restored only if they are present: categories are
        /// matched ignoring case, specs and units exactly. _suppressFilter stops these selection
        /// changes from re-filtering the grid.
        /// </summary>
        private void ApplyDropdownOptions(ProductDropdownOptions options)
        {
            if (options == null) return;

            _suppressFilter = true;
            CategoryFilter.ItemsSource = null;
            SpecFilter.ItemsSource = null;
            UnitFilter.ItemsSource = null;
            CategoryFilter.ItemsSource = options.Categories;
            SpecFilter.ItemsSource = options.Specs;
            UnitFilter.ItemsSource = options.Units;

            if (options.SelectedCategory != null)
            {
                CategoryFilter.SelectedItem = options.Categories.FirstOrDefault(c =>
                    string.Equals(c, options.SelectedCategory, StringComparison.CurrentCultureIgnoreCase));
            }
            if (options.SelectedSpec != null && options.Specs.Contains(options.SelectedSpec))
            {
                SpecFilter.SelectedItem = options.SelectedSpec;
            }
            if (options.SelectedUnit != null && options.Units.Contains(options.SelectedUnit))
            {
                UnitFilter.SelectedItem = options.SelectedUnit;
            }
            _suppressFilter = false;
        }

        /// <summary>
        /// Static filter used by background catalog builds. Barcode and name match as
        /// case-insensitive substrings; category matches the displayed category exactly; spec
        /// matches after normalisation; unit matches after trimming; date matches the calendar day
        /// of GUpdateTime. Results run newest first, then by name ignoring case, which is the same
        /// order ApplyFilter and ApplyInMemoryFilter use.
        /// </summary>
        private static List<ProductRow> BuildFilteredRows(
            List<Product> source,
            string barcodeText,
            string nameText,
            string category,
            string spec,
            string unit,
            DateTime? date)
        {
            IEnumerable<Product> query = source ?? new List<Product>();

            if (!string.IsNullOrWhiteSpace(barcodeText))
            {
                query = query.Where(product => product?.Barcode != null &&
                    product.Barcode.IndexOf(barcodeText, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!string.IsNullOrWhiteSpace(nameText))
            {
                query = query.Where(product => product?.Name != null &&
                    product.Name.IndexOf(nameText, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!string.IsNullOrWhiteSpace(category))
            {
                query = query.Where(product => GetCategoryDisplay(product) == category);
            }

            if (!string.IsNullOrWhiteSpace(spec))
            {
                query = query.Where(product =>
                    product?.Spec != null && FormatSpecForDropdown(product.Spec) == spec);
            }

            if (!string.IsNullOrWhiteSpace(unit))
            {
                query = query.Where(product => product?.Unit != null && product.Unit.Trim() == unit);
            }

            if (date.HasValue)
            {
                query = query.Where(product => product.GUpdateTime.Date == date.Value.Date);
            }

            return query
                .OrderByDescending(product => product.GUpdateTime)
                .ThenBy(product => product.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(product => new ProductRow { Product = product })
                .ToList();
        }

        /// <summary>
        /// Falls back from TypeName to ClassCode to a fixed label, so every product gets a
        /// non-blank category and the fallback label appears in the dropdown when any product lacks
        /// both.
        /// </summary>
        private static string GetCategoryDisplay(Product product)
        {
            if (!string.IsNullOrWhiteSpace(product?.TypeName)) return product.TypeName.Trim();
            if (!string.IsNullOrWhiteSpace(product?.ClassCode)) return product.ClassCode.Trim();
            return "未分类";
        }

        /// <summary>
        /// Numeric specs are parsed with the current culture and re-printed without trailing zeros,
        /// for example "2.50" becomes "2.5" and "003" becomes "3". Text that does not parse is
        /// returned unchanged, and blank input gives null.
        /// </summary>
        private static string FormatSpecForDropdown(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (decimal.TryParse(raw, out var num))
            {
                return num.ToString("0.#############################");
            }
            return raw;
        }

        /// <summary>
        /// Numbers sort ascending and all come before nulls. Two nulls compare equal, so
        /// non-numeric specs keep their incoming order.
        /// </summary>
        private class DecimalThenStringComparer : IComparer<decimal?>
        {
            public int Compare(decimal? x, decimal? y)
            {
                if (x.HasValue && y.HasValue) return x.Value.CompareTo(y.Value);
                if (x.HasValue) return -1;
                if (y.HasValue) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Carries the built lists and the previous selections from the pool thread back to the UI
        /// thread.
        /// </summary>
        private sealed class ProductDropdownOptions
        {
            public List<string> Categories { get; set; }
            public List<string> Specs { get; set; }
            public List<string> Units { get; set; }
            public string SelectedCategory { get; set; }
            public string SelectedSpec { get; set; }
            public string SelectedUnit { get; set; }
        }

        private static decimal? TryParseDecimal(string s)
        {
            if (decimal.TryParse(s, out var num)) return num;
            return null;
        }

        #region Filtering

        /// <summary>
        /// Runs the text search: clears the scan accumulation and filters the full catalog by
        /// barcode and name substrings into _searchResults. It then empties both text boxes,
        /// rebuilds the dropdowns from just the results and applies the dropdown filters. For
        /// example, searching "milk" may leave 12 products, and the category list then shows only
        /// their categories.
        /// </summary>
        private void ExecuteSearch()
        {
            _accumulatedProducts.Clear();
            _accumulatedBarcodes.Clear();

            if (_allProducts == null)
            {
                _searchResults = new List<Product>();
                _filteredRows = new List<ProductRow>();
                ProductGrid.ItemsSource = _filteredRows;
                UpdateSelectionStatus();
                return;
            }

            string barcodeText = BarcodeFilter.Text?.Trim();
            string nameText = NameFilter.Text?.Trim();
            IEnumerable<Product> searchQuery = _allProducts.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(barcodeText))
            {
                searchQuery = searchQuery.Where(p => p.Barcode != null &&
                    p.Barcode.IndexOf(barcodeText, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(nameText))
            {
                searchQuery = searchQuery.Where(p => p.Name != null &&
                    p.Name.IndexOf(nameText, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            _searchResults = searchQuery.ToList();
            // The boxes are cleared after the query has materialised, so the search still applies
            // while the next search starts from an empty box.
            BarcodeFilter.Text = "";
            NameFilter.Text = "";
            PopulateDropdownsFromSearchResults();
            ApplyInMemoryFilter();
        }

        /// <summary>
        /// Applies only the dropdown and date filters, over _searchResults or else the full
        /// catalog. The text boxes are ignored here, which lets a dropdown change narrow the last
        /// search or scan set. New rows start unchecked.
        /// </summary>
        private void ApplyInMemoryFilter()
        {
            var source = _searchResults ?? _allProducts;
            if (source == null)
            {
                _filteredRows = new List<ProductRow>();
                ProductGrid.ItemsSource = _filteredRows;
                UpdateSelectionStatus();
                return;
            }

            IEnumerable<Product> query = source.AsEnumerable();

            if (CategoryFilter.SelectedItem != null)
            {
                string category = CategoryFilter.SelectedItem.ToString();
                query = query.Where(p => GetCategoryDisplay(p) == category);
            }

            if (SpecFilter.SelectedItem != null)
            {
                string spec = SpecFilter.SelectedItem.ToString();
                query = query.Where(p => p.Spec != null && FormatSpecForDropdown(p.Spec) == spec);
            }

            if (UnitFilter.SelectedItem != null)
            {
                string unit = UnitFilter.SelectedItem.ToString();
                query = query.Where(p => p.Unit != null && p.Unit.Trim() == unit);
            }

            if (DateFilter.SelectedDate != null)
            {
                DateTime date = DateFilter.SelectedDate.Value.Date;
                query = query.Where(p => p.GUpdateTime.Date == date);
            }

            _filteredRows = query
                .OrderByDescending(p => p.GUpdateTime)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new ProductRow { Product = p })
                .ToList();

            ProductGrid.ItemsSource = _filteredRows;
            UpdateSelectionStatus();
            SelectAllCheckBox.IsChecked = false;
            StartLazyImageDetection();
        }

        /// <summary>
        /// Applies every filter, including the text boxes, over the full catalog in one pass. The
        /// sorted products are stored as _searchResults, so later dropdown changes narrow this set.
        /// </summary>
        private void ApplyFilter()
        {
            if (_allProducts == null)
            {
                _filteredRows = new List<ProductRow>();
                ProductGrid.ItemsSource = _filteredRows;
                UpdateSelectionStatus();
                return;
            }

            IEnumerable<Product> query = _allProducts.AsEnumerable();

            string barcodeText = BarcodeFilter.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(barcodeText))
            {
                query = query.Where(p => p.Barcode != null &&
                    p.Barcode.IndexOf(barcodeText, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            string nameText = NameFilter.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(nameText))
            {
                query = query.Where(p => p.Name != null &&
                    p.Name.IndexOf(nameText, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (CategoryFilter.SelectedItem != null)
            {
                string category = CategoryFilter.SelectedItem.ToString();
                query = query.Where(p => GetCategoryDisplay(p) == category);
            }

            if (SpecFilter.SelectedItem != null)
            {
                string spec = SpecFilter.SelectedItem.ToString();
                query = query.Where(p => p.Spec != null && FormatSpecForDropdown(p.Spec) == spec);
            }

            if (UnitFilter.SelectedItem != null)
            {
                string unit = UnitFilter.SelectedItem.ToString();
                query = query.Where(p => p.Unit != null && p.Unit.Trim() == unit);
            }

            if (DateFilter.SelectedDate != null)
            {
                DateTime date = DateFilter.SelectedDate.Value.Date;
                query = query.Where(p => p.GUpdateTime.Date == date);
            }

            _searchResults = query.OrderByDescending(p => p.GUpdateTime)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _filteredRows = _searchResults
                .Select(p => new ProductRow { Product = p })
                .ToList();

            ProductGrid.ItemsSource = _filteredRows;
            UpdateSelectionStatus();
            SelectAllCheckBox.IsChecked = false;
            StartLazyImageDetection();
        }

        /// <summary>
        /// Counts over the rows bound to the grid, not over the whole catalog.
        /// </summary>
        private void UpdateSelectionStatus()
        {
            int total = _filteredRows?.Count ?? 0;
            int selected = _filteredRows?.Count(r => r.IsSelected) ?? 0;
            SelectionStatus.Text = $"共 {total} 条商品，已选择 {selected} 条";
        }

        /// <summary>
        /// Takes up to the first 300 products of the current rows, in grid order, that have a
        /// barcode, and runs image detection for them on a pool thread. Each call starts its own
        /// task; nothing cancels earlier ones. On success it refreshes the grid and clears the
        /// status line. All exceptions, including those in the UI update, are discarded.
        /// </summary>
        private void StartLazyImageDetection()
        {
            if (_filteredRows == null || _filteredRows.Count == 0) return;

            List<Product> productsToCheck = _filteredRows
                .Select(r => r.Product)
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Barcode))
                .Distinct()
                .ToList();

            if (productsToCheck.Count == 0) return;

            const int maxImageDetectionItems = 300;
            if (productsToCheck.Count > maxImageDetectionItems)
            {
                productsToCheck = productsToCheck.Take(maxImageDetectionItems).ToList();
            }

            string connStr = _connectionString;

            Task.Run(() =>
            {
                try
                {
                    DbHelper.DetectImageStatusForRows(productsToCheck, connStr);

                    // Invoke blocks the pool thread until the grid refresh has run on the UI
                    // thread.
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            ProductGrid.Items.Refresh();
                            StatusText.Text = "";
                        }
                        catch
                        {
                        }
                    });
                }
                catch (Exception)
                {
                }
            });
        }

        #endregion

        #region Scan Search

        /// <summary>
        /// Queues image detection as rows are realised while the user scrolls. The first queued
        /// barcode schedules a 250 ms timer, and barcodes queued before it fires join the same
        /// batch. The set deduplicates them, and products already marked ImageDetectionAttempted
        /// are skipped. When the timer fires, the batch is rebuilt from the rows present at that
        /// moment, the set and the flag are reset, and detection and a grid refresh follow outside
        /// the lock.
        /// </summary>
        private void ProductGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            var row = e.Row.Item as ProductRow;
            if (row?.Product == null) return;

            string barcode = row.Product.Barcode?.Trim();
            if (string.IsNullOrEmpty(barcode)) return;

            if (row.Product.ImageDetectionAttempted)
            {
                return;
            }

            lock (_pendingDetectionBarcodes)
            {
                if (!_pendingDetectionBarcodes.Add(barcode)) return;

                if (!_detectionBatchScheduled)
                {
                    _detectionBatchScheduled = true;
                    Task.Delay(DetectionBatchDelayMs).ContinueWith(_ =>
                    {
                        List<Product> batch = null;
                        lock (_pendingDetectionBarcodes)
                        {
                            if (_pendingDetectionBarcodes.Count > 0)
                            {
                                // Matching against _filteredRows at fire time drops products no
                                // longer shown and includes every row that shares a queued
                                // barcode.
                                batch = _filteredRows?.Select(r => r.Product)
                                    .Where(p => p != null && _pendingDetectionBarcodes.Contains(p.Barcode?.Trim()))
                                    .ToList();
                            }
                            // Resetting the set and the flag under the lock lets rows realised
                            // after this point start a fresh batch.
                            _pendingDetectionBarcodes.Clear();
                            _detectionBatchScheduled = false;
                        }

                        if (batch != null && batch.Count > 0)
                        {
                            try
                            {
                                DbHelper.DetectImageStatusForRows(batch, _connectionString);

                                Dispatcher.Invoke(() =>
                                {
                                    try { ProductGrid.Items.Refresh(); }
                                    catch { }
                                });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }, TaskScheduler.Default);
                }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Keeps the maximise button's glyph and tooltip in step with the window state, whichever
        /// way the state changed.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                MaximizeRestoreButton.Content = "\uE923";
                MaximizeRestoreButton.ToolTip = "还原";
            }
            else
            {
                MaximizeRestoreButton.Content = "\uE922";
                MaximizeRestoreButton.ToolTip = "最大化";
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSearch();
        }

        private void NameFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) ExecuteSearch();
        }

        /// <summary>
        /// Handles Enter in the barcode box as a scan. The trimmed code is matched exactly,
        /// ignoring case, against the full catalog, and new matches are added to the scan
        /// accumulation. The grid then shows only accumulated products, all checked. An unknown
        /// code shows a message, and a repeated code only scrolls to its row. Because the grid is
        /// rebuilt with new row objects, earlier check states are saved by barcode first and
        /// restored afterwards.
        /// </summary>
        private void BarcodeFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so the Enter does not also reach the text box or window.
            e.Handled = true;

            if (_isProcessingScan) return;

            string barcode = BarcodeFilter.Text?.Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return;

            _isProcessingScan = true;
            try
            {
                // Clearing first means the next scanned code starts in an empty box.
                BarcodeFilter.Text = "";
                UpdateBarcodeWatermark();

                // With no catalog, ApplyFilter shows an empty grid.
                if (_allProducts == null || _allProducts.Count == 0)
                {
                    ApplyFilter();
                    return;
                }

                // Only the scanned code is trimmed, so "ABC123" matches a product barcode "abc123"
                // but not "abc123 " with a trailing space.
                var results = _allProducts.Where(p =>
                    p.Barcode != null &&
                    string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)).ToList();

                if (results.Count == 0)
                {
                    MessageBox.Show($"未找到条码为 \"{barcode}\" 的商品", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    BarcodeFilter.Focus();
                    return;
                }

                int addedCount = 0;
                foreach (var product in results)
                {
                    string pb = product.Barcode?.Trim();
                    if (string.IsNullOrEmpty(pb)) continue;
                    // HashSet.Add returns false for a barcode already collected, so rescanning the
                    // same item never duplicates it.
                    if (_accumulatedBarcodes.Add(pb))
                    {
                        _accumulatedProducts.Add(product);
                        addedCount++;
                    }
                }

                if (addedCount == 0)
                {
                    // Already accumulated — just scroll to the row
                    var existingRow = _filteredRows?.FirstOrDefault(r =>
                        string.Equals(r.Product?.Barcode?.Trim(), barcode, StringComparison.OrdinalIgnoreCase));
                    if (existingRow != null)
                        ProductGrid.ScrollIntoView(existingRow);
                    UpdateSelectionStatus();
                    BarcodeFilter.Focus();
                    return;
                }

                // The first row wins for each barcode. Rows without a barcode are not tracked.
                var selectionSnapshot = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                if (_filteredRows != null)
                {
                    foreach (var row in _filteredRows)
                    {
                        string rb = row.Product?.Barcode?.Trim();
                        if (!string.IsNullOrEmpty(rb) && !selectionSnapshot.ContainsKey(rb))
                            selectionSnapshot[rb] = row.IsSelected;
                    }
                }

                // The rebuild replaces every ProductRow, so the checks below are set on the new
                // rows.
                RebuildAccumulatedView();

                if (_filteredRows != null)
                {
                    foreach (var row in _filteredRows)
                    {
                        string pb = row.Product?.Barcode?.Trim();
                        if (string.IsNullOrEmpty(pb)) continue;
                        if (_accumulatedBarcodes.Contains(pb))
                        {
                            row.IsSelected = true;
                        }
                        else if (selectionSnapshot.TryGetValue(pb, out bool wasSelected))
                        {
                            row.IsSelected = wasSelected;
                        }
                    }
                }

                ProductGrid.Items.Refresh();
                UpdateSelectionStatus();
                SyncSelectAllCheckBox();

                // Scrolls to the last row in sort order that matches the scan, so the new item
                // comes into view.
                var newRow = _filteredRows?.LastOrDefault(r =>
                    results.Any(p => string.Equals(p.Barcode, r.Product?.Barcode, StringComparison.OrdinalIgnoreCase)));
                if (newRow != null)
                    ProductGrid.ScrollIntoView(newRow);
            }
            finally
            {
                _isProcessingScan = false;
                BarcodeFilter.Focus();
            }
        }

        /// <summary>
        /// Takes a copy so that ClearAllSelections and ClearAccumulatedState, which call Clear on
        /// _searchResults, do not also empty the accumulation list.
        /// </summary>
        private void RebuildAccumulatedView()
        {
            _searchResults = new List<Product>(_accumulatedProducts);
            PopulateDropdownsFromSearchResults();
            ApplyInMemoryFilter();
        }

        /// <summary>
        /// Empties the grid and every filter and clears the scan accumulation, leaving no rows
        /// rather than the full catalog. DateFilter is cleared after _suppressFilter is reset, so
        /// if a date was set its handler runs ApplyInMemoryFilter. With _searchResults already
        /// null, that fills the grid from the full catalog.
        /// </summary>
        private void ClearAccumulatedState()
        {
            _accumulatedProducts.Clear();
            _accumulatedBarcodes.Clear();
            _searchResults?.Clear();
            _searchResults = null;

            if (_filteredRows != null)
            {
                foreach (var row in _filteredRows)
                    row.IsSelected = false;
            }

            _filteredRows = new List<ProductRow>();
            ProductGrid.ItemsSource = _filteredRows;

            _suppressFilter = true;
            CategoryFilter.SelectedItem = null;
            SpecFilter.SelectedItem = null;
            UnitFilter.SelectedItem = null;
            _suppressFilter = false;

            DateFilter.SelectedDate = null;
            BarcodeFilter.Text = "";
            NameFilter.Text = "";
            UpdateBarcodeWatermark();
            UpdateNameWatermark();
            UpdateSelectionStatus();
            SelectAllCheckBox.IsChecked = false;
            ProductGrid.Items.Refresh();
            BarcodeFilter.Focus();
        }

        /// <summary>
        /// Returns to the unfiltered catalog and drops the scan accumulation. Dropdowns are cleared
        /// while suppressed. Clearing the date may run ApplyInMemoryFilter once, but ApplyFilter
        /// runs last and decides the rows shown.
        /// </summary>
        private void ResetFiltersAndShowAll()
        {
            _accumulatedProducts.Clear();
            _accumulatedBarcodes.Clear();
            BarcodeFilter.Text = "";
            NameFilter.Text = "";
            _suppressFilter = true;
            CategoryFilter.SelectedItem = null;
            SpecFilter.SelectedItem = null;
            UnitFilter.SelectedItem = null;
            _suppressFilter = false;
            DateFilter.SelectedDate = null;
            _searchResults = null;
            PopulateDropdownsFromAllProducts();
            ApplyFilter();
            BarcodeFilter.Focus();
        }

        /// <summary>
        /// Each dropdown and the date picker re-filter in memory unless a programmatic update is
        /// running.
        /// </summary>
        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilter) return;
            ApplyInMemoryFilter();
        }

        private void SpecFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilter) return;
            ApplyInMemoryFilter();
        }

        private void UnitFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilter) return;
            ApplyInMemoryFilter();
        }

        private void DateFilter_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilter) return;
            ApplyInMemoryFilter();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            ResetFiltersAndShowAll();
        }

        /// <summary>
        /// A double-click adds only the clicked product and closes the window; checked rows are not
        /// passed on.
        /// </summary>
        private void ProductGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is Visual originalSource)) return;

            DataGridRow row = FindParentOfType<DataGridRow>(originalSource);
            if (row == null) return;
            if (row.Item is ProductRow pr)
            {
                OnProductAdded?.Invoke(pr.Product);
                Close();
            }
        }

        #region Drag Selection

        /// <summary>
        /// Starts a possible drag selection when a row body is pressed. Presses on headers,
        /// scrollbars, thumbs, checkboxes or buttons are left alone so those controls work
        /// normally. Without Ctrl every row is unchecked first, so a plain click ends with only the
        /// clicked row checked after the toggle on release. With Ctrl the existing checks stay, and
        /// the click toggles that one row.
        /// </summary>
        private void ProductGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is Visual originalSource)) return;

            DataGridRow row = FindParentOfType<DataGridRow>(originalSource);
            if (row == null) return;

            if (IsClickOnGridChrome(originalSource) || IsClickOnCheckBox(originalSource) || IsClickOnButton(originalSource))
                return;

            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                for (int i = 0; i < ProductGrid.Items.Count; i++)
                {
                    if (ProductGrid.Items[i] is ProductRow pr)
                        pr.IsSelected = false;
                }
                ProductGrid.Items.Refresh();
                UpdateSelectionStatus();
            }

            _isReadyToDrag = true;
            _isDragging = false;

            _lastMousePosInDg = e.GetPosition(ProductGrid);

            _dragStartPosInCanvas = e.GetPosition(SelectionCanvas);
            SelectionRect.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionRect, _dragStartPosInCanvas.X);
            Canvas.SetTop(SelectionRect, _dragStartPosInCanvas.Y);
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;
            // SubTree capture keeps move and release events coming to this window while the
            // pointer is outside the grid.
            Mouse.Capture(this, CaptureMode.SubTree);
        }

        /// <summary>
        /// Until the pointer moves past the system drag distance, this only watches. Once dragging,
        /// it redraws the rectangle and hit-tests points along the segment from the previous
        /// position, so a fast move does not skip rows. Steps are zero up to 15 px; above that they
        /// are distance/15 + 1, capped at 8. For example, 50 px gives 4 steps (5 points, t = 0 to
        /// 1) and 200 px gives 8 steps (9 points). Dragging only checks rows, never unchecks them.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isReadyToDrag) return;

            if (_isDragging)
            {
                UpdateDragRect(e);
                e.Handled = true;

                Point currentMousePosInDg = e.GetPosition(ProductGrid);

                double dist = Math.Sqrt(Math.Pow(currentMousePosInDg.X - _lastMousePosInDg.X, 2) +
                                        Math.Pow(currentMousePosInDg.Y - _lastMousePosInDg.Y, 2));
                int steps = dist > 15.0 ? Math.Min((int)(dist / 15.0) + 1, 8) : 0;

                for (int i = 0; i <= steps; i++)
                {
                    double t = steps == 0 ? 1.0 : (double)i / steps;
                    double x = _lastMousePosInDg.X + (currentMousePosInDg.X - _lastMousePosInDg.X) * t;
                    double y = _lastMousePosInDg.Y + (currentMousePosInDg.Y - _lastMousePosInDg.Y) * t;

                    HitTestResult hit = VisualTreeHelper.HitTest(ProductGrid, new Point(x, y));
                    if (hit?.VisualHit != null)
                    {
                        var row = FindParentOfType<DataGridRow>(hit.VisualHit)?.DataContext as ProductRow;
                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                    }
                }

                // Becomes the start of the next segment. The first segment after the drag starts
                // begins at the press point, so the row that was pressed is included.
                _lastMousePosInDg = currentMousePosInDg;
            }
            else
            {
                Point startPos = _dragStartPosInCanvas;
                Point currentPos = e.GetPosition(SelectionCanvas);
                if (Math.Abs(currentPos.X - startPos.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(currentPos.Y - startPos.Y) >= SystemParameters.MinimumVerticalDragDistance)
                {
                    _isDragging = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends the gesture and releases the capture. After a drag it hides the rectangle and
        /// refreshes the grid and counts. Without a drag it toggles the row under the pointer.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isReadyToDrag) return;

            _isReadyToDrag = false;
            Mouse.Capture(null);

            if (_isDragging)
            {
                _isDragging = false;
                SelectionRect.Visibility = Visibility.Collapsed;
                ProductGrid.Items.Refresh();
                UpdateSelectionStatus();
                SyncSelectAllCheckBox();
            }
            else
            {
                // A simple single click (without dragging). Toggle selection.
                if (!(e.OriginalSource is Visual originalSource)) return;
                
                DataGridRow row = FindParentOfType<DataGridRow>(originalSource);
                if (row != null && row.Item is ProductRow pr)
                {
                    pr.IsSelected = !pr.IsSelected;
                    ProductGrid.Items.Refresh();
                    UpdateSelectionStatus();
                    SyncSelectAllCheckBox();
                }
            }
        }

        /// <summary>
        /// Normalises the two corners so dragging in any direction gives a positive size, then
        /// clamps at the canvas's left and top edges. For example, a start of (30,40) and a current
        /// point of (-10,60) gives left -10 and width 40, which becomes left 0 and width 30.
        /// </summary>
        private void UpdateDragRect(MouseEventArgs e)
        {
            Point currentPos = e.GetPosition(SelectionCanvas);

            double left = Math.Min(_dragStartPosInCanvas.X, currentPos.X);
            double top = Math.Min(_dragStartPosInCanvas.Y, currentPos.Y);
            double width = Math.Abs(currentPos.X - _dragStartPosInCanvas.X);
            double height = Math.Abs(currentPos.Y - _dragStartPosInCanvas.Y);

            if (left < 0) { width += left; left = 0; }
            if (top < 0) { height += top; top = 0; }

            Canvas.SetLeft(SelectionRect, left);
            Canvas.SetTop(SelectionRect, top);
            SelectionRect.Width = Math.Max(0, width);
            SelectionRect.Height = Math.Max(0, height);
        }

        #endregion

        #region Column Layout

        /// <summary>
        /// Saves right after a user reorder. Any reorder event raised while the layout is being
        /// restored is ignored, so a half-applied layout is never saved.
        /// </summary>
        private void ProductGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            if (_isRestoringColumnLayout) return;
            SaveProductGridColumnLayout();
        }

        /// <summary>
        /// Applies saved widths first, accepting only values from MinWidth up to, but not
        /// including, 2000. Display indices are then set in ascending saved order and clamped to
        /// the column range. Ascending order keeps columns already placed at lower indices from
        /// being shifted by later moves. Saved keys with no matching column are skipped, and any
        /// exception leaves whatever part of the layout has already been applied.
        /// </summary>
        private void RestoreProductGridColumnLayout()
        {
            var layouts = AppConfig.Load().ProductSelectorColumnLayouts;
            if (layouts == null || layouts.Count == 0) return;

            _isRestoringColumnLayout = true;
            try
            {
                foreach (var layout in layouts)
                {
                    if (layout == null || string.IsNullOrWhiteSpace(layout.Key)) continue;
                    var column = ProductGrid.Columns.FirstOrDefault(c => GetColumnLayoutKey(c) == layout.Key);
                    if (column != null && layout.Width >= column.MinWidth && layout.Width < 2000)
                    {
                        column.Width = new DataGridLength(layout.Width);
                    }
                }

                foreach (var layout in layouts.OrderBy(l => l.DisplayIndex))
                {
                    if (layout == null || string.IsNullOrWhiteSpace(layout.Key)) continue;
                    var column = ProductGrid.Columns.FirstOrDefault(c => GetColumnLayoutKey(c) == layout.Key);
                    if (column == null) continue;
                    int displayIndex = Math.Max(0, Math.Min(layout.DisplayIndex, ProductGrid.Columns.Count - 1));
                    if (column.DisplayIndex != displayIndex) column.DisplayIndex = displayIndex;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isRestoringColumnLayout = false;
            }
        }

        /// <summary>
        /// Loads the config, replaces only the column layout list and saves it again. ActualWidth
        /// is used once the column has rendered, otherwise the declared width. Entries with no key
        /// or no width are dropped, and failures are discarded.
        /// </summary>
        private void SaveProductGridColumnLayout()
        {
            try
            {
                var config = AppConfig.Load();
                config.ProductSelectorColumnLayouts = ProductGrid.Columns.Select(c => new ProductSelectorColumnLayout
                {
                    Key = GetColumnLayoutKey(c),
                    DisplayIndex = c.DisplayIndex,
                    Width = c.ActualWidth > 0 ? c.ActualWidth : c.Width.DisplayValue,
                }).Where(l => !string.IsNullOrWhiteSpace(l.Key) && l.Width > 0).ToList();
                AppConfig.Save(config);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the trimmed header text. A headerless column is keyed by its position in the
        /// Columns collection, which DisplayIndex changes do not affect, so the key stays stable
        /// when the user reorders columns. Index 0 gets a fixed selector key.
        /// </summary>
        private string GetColumnLayoutKey(DataGridColumn column)
        {
            string header = column?.Header?.ToString();
            if (!string.IsNullOrWhiteSpace(header)) return header.Trim();
            int index = ProductGrid.Columns.IndexOf(column);
            return index == 0 ? "__selector" : $"__column_{index}";
        }

        #endregion

        /// <summary>
        /// Sets the header checkbox to three states: true when all rows are checked, false when
        /// none are, and null for a mix. For example, 1 of 3 checked gives null. An empty grid
        /// gives false.
        /// </summary>
        private void SyncSelectAllCheckBox()
        {
            if (_filteredRows == null || _filteredRows.Count == 0)
            {
                SelectAllCheckBox.IsChecked = false;
                return;
            }
            bool allSelected = _filteredRows.All(r => r.IsSelected);
            bool noneSelected = _filteredRows.All(r => !r.IsSelected);
            SelectAllCheckBox.IsChecked = allSelected ? true : noneSelected ? false : (bool?)null;
        }

        /// <summary>
        /// Each of these walks up the visual tree from the clicked element and stops at the
        /// enclosing row, so only controls inside that row count.
        /// </summary>
        private static bool IsClickOnCheckBox(DependencyObject element)
        {
            while (element != null)
            {
                if (element is CheckBox) return true;
                if (element is DataGridRow) return false;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        private static bool IsClickOnButton(DependencyObject element)
        {
            while (element != null)
            {
                if (element is Button) return true;
                if (element is DataGridRow) return false;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        /// <summary>
        /// Thumbs include both scrollbar thumbs and column-resize grips, so resizing a column does
        /// not start a selection.
        /// </summary>
        private static bool IsClickOnGridChrome(DependencyObject element)
        {
            while (element != null)
            {
                if (element is System.Windows.Controls.Primitives.DataGridColumnHeader ||
                    element is System.Windows.Controls.Primitives.ScrollBar ||
                    element is System.Windows.Controls.Primitives.Thumb)
                    return true;
                if (element is DataGridRow) return false;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        /// <summary>
        /// Starts from the parent, so the element itself is never returned even when it is of type
        /// T. Returns null at the top of the tree.
        /// </summary>
        private static T FindParentOfType<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Runs when a row checkbox changes. It uses the same three-state rule as
        /// SyncSelectAllCheckBox, but leaves the header unchanged when there are no rows.
        /// </summary>
        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectionStatus();
            if (_filteredRows != null && _filteredRows.Count > 0)
            {
                bool allSelected = _filteredRows.All(r => r.IsSelected);
                bool noneSelected = _filteredRows.All(r => !r.IsSelected);
                SelectAllCheckBox.IsChecked = allSelected ? true : noneSelected ? false : (bool?)null;
            }
        }

        /// <summary>
        /// Only an explicit true checks every row; false or null unchecks them all. Only the rows
        /// currently shown are affected.
        /// </summary>
        private void SelectAllCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_filteredRows == null || _filteredRows.Count == 0) return;
            bool isChecked = SelectAllCheckBox.IsChecked == true;
            foreach (var row in _filteredRows)
                row.IsSelected = isChecked;
            ProductGrid.Items.Refresh();
            UpdateSelectionStatus();
        }

        /// <summary>
        /// Passes the checked products in grid order. The window then resets to the full catalog
        /// with the scan accumulation cleared, so the next scans start fresh.
        /// </summary>
        private void AddSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = _filteredRows?.Where(r => r.IsSelected).Select(r => r.Product).ToList();
            if (selected == null || selected.Count == 0)
            {
                MessageBox.Show("请先勾选要添加的商品", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            OnProductsAdded?.Invoke(selected);
            
            ResetFiltersAndShowAll();
        }

        /// <summary>
        /// Besides unchecking rows, it resets SelectedImageSource on every catalog product and
        /// drops the search set, so later filters work on the full catalog.
        /// </summary>
        private void ClearAllSelections()
        {
            if (_filteredRows != null)
            {
                foreach (var row in _filteredRows)
                {
                    row.IsSelected = false;
                }
            }
            if (_allProducts != null)
            {
                foreach (var p in _allProducts)
                {
                    p.SelectedImageSource = null;
                }
            }
            _searchResults?.Clear();
            _searchResults = null;
            ProductGrid.Items.Refresh();
            UpdateSelectionStatus();
            SelectAllCheckBox.IsChecked = false;
        }

        private void CloseButton2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Local Image Button

        /// <summary>
        /// Opens a modal image window for the clicked row's product. When it reports a processed
        /// barcode, the handler checks again for a local image and sets HasImage to the OR of the
        /// LAN and local flags. It updates every shown row with that barcode, ignoring case,
        /// because separate product objects can share a barcode. Dispatcher.Invoke lets the
        /// callback work whichever thread raises it, and any exception is discarded.
        /// </summary>
        private void LocalImageColumn_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;

            object dc = btn.DataContext;
            if (!(dc is ProductRow row) || row.Product == null) return;

            string barcode = row.Product.Barcode?.Trim();
            if (string.IsNullOrEmpty(barcode)) return;

            var addWin = new AddImageWindow(barcode, row.Product.Name, row.Product.SpecDisplay, row.Product.Unit)
            {
                Owner = this
            };
            addWin.OnImageProcessed += (processedBarcode) =>
            {
                try
                {
                    bool hasLocal = DbHelper.CheckLocalImageExists(processedBarcode);
                    row.Product.HasLocalImage = hasLocal;
                    row.Product.HasImage = row.Product.HasLanImage || row.Product.HasLocalImage;

                    Dispatcher.Invoke(() =>
                    {
                        if (_filteredRows != null)
                        {
                            foreach (var r in _filteredRows)
                            {
                                if (string.Equals(r.Product?.Barcode?.Trim(), processedBarcode, StringComparison.OrdinalIgnoreCase))
                                {
                                    r.Product.HasLocalImage = hasLocal;
                                    r.Product.HasImage = r.Product.HasLanImage || r.Product.HasLocalImage;
                                }
                            }
                            ProductGrid.Items.Refresh();
                        }
                        StatusText.Text = $"条码 {processedBarcode} 图片已保存到本地";
                    });
                }
                catch (Exception)
                {
                }
            };
            addWin.ShowDialog();
        }

        #endregion
    }
}
