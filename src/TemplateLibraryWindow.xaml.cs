/*
 * Lists the .html and .tpl templates of a template directory and its user-template folder as a
 * filterable dialog whose result is SelectedTemplateFileName. On Loaded, LoadTemplatesAsync runs
 * ScanTemplateMetadata on a worker thread, which reuses a static per-file metadata cache and only
 * rereads changed files. Back on the UI thread it fills the category and grid-count pickers and
 * calls ApplyFilters, which rebuilds the visible list with a single reset. Preview thumbnails are
 * decoded lazily as each virtualized Image loads, at most four at a time, and kept in a static
 * 64-entry LRU that every window shares under one lock. Favorite, hidden and recent names persist
 * as one JSON file under local application data, read and written whole.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace WPFPasterEditor
{
    public partial class TemplateLibraryWindow : Window
    {
        /// <summary>
        /// First entry of the category picker; when it is selected, ApplyFilters and
        /// RefreshGridCountOptions skip category filtering.
        /// </summary>
        private const string AllCategories = "全部";
        /// <summary>
        /// First entry of the grid-count picker; selecting it turns grid-count filtering off.
        /// </summary>
        private const string AllGridCounts = "全部";
        /// <summary>
        /// Upper bound on ThumbnailCache entries; CacheThumbnail evicts from the tail of
        /// ThumbnailLru once the count goes past it.
        /// </summary>
        private const int MaximumCachedThumbnails = 64;
        private readonly string _templateDir;
        /// <summary>
        /// Bound to TemplateListBox and only replaced wholesale through ReplaceAll, so each filter
        /// pass raises one Reset rather than one event per item.
        /// </summary>
        private readonly BulkObservableCollection<TemplatePreviewItem> _visibleTemplates = new BulkObservableCollection<TemplatePreviewItem>();
        /// <summary>
        /// Every compatible template from the last scan, hidden ones included; it is swapped on the
        /// UI thread after the worker returns.
        /// </summary>
        private List<TemplatePreviewItem> _allTemplates = new List<TemplatePreviewItem>();
        /// <summary>
        /// Loaded once in the constructor and saved whole after each favorite or hidden toggle;
        /// RecordTemplateUse works on its own copy read from disk, so this copy's Recent list is
        /// the one from window open.
        /// </summary>
        private TemplateLibraryState _state = new TemplateLibraryState();
        /// <summary>
        /// False until the first scan finishes; the selection and text handlers return early until
        /// then, so filling the pickers during loading triggers no filtering.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set when closing goes ahead; checked after the scan's await and inside thumbnail
        /// callbacks so late work does not touch the torn-down window.
        /// </summary>
        private bool _isClosing;
        private DispatcherTimer _searchDebounceTimer;
        private readonly string _initialSelectedTemplate;
        /// <summary>
        /// Single lock for MetadataCache, ThumbnailCache and ThumbnailLru; it is taken both from
        /// the scan worker thread and from the UI thread.
        /// </summary>
        private static readonly object TemplateCacheGate = new object();
        /// <summary>
        /// Static, so parsed metadata survives across window instances; keys combine directory,
        /// source type and file name and compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, CachedTemplateMetadata> MetadataCache = new Dictionary<string, CachedTemplateMetadata>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a preview cache key to its node in ThumbnailLru, so a hit can move the node to the
        /// front without searching the list.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<CachedThumbnail>> ThumbnailCache = new Dictionary<string, LinkedListNode<CachedThumbnail>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Most recently used entries sit at First; eviction takes from Last.
        /// </summary>
        private static readonly LinkedList<CachedThumbnail> ThumbnailLru = new LinkedList<CachedThumbnail>();
        /// <summary>
        /// Limits concurrent thumbnail decodes to four across all windows.
        /// </summary>
        private static readonly SemaphoreSlim ThumbnailDecodeGate = new SemaphoreSlim(4, 4);
        /// <summary>
        /// UI-thread only: keys whose decode is in flight, so repeated Loaded events for the same
        /// preview do not start duplicate decodes.
        /// </summary>
        private readonly HashSet<string> _pendingThumbnailKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every preview Image seen in PreviewImage_Loaded, kept so Closing can detach the handler
        /// and drop each bitmap reference.
        /// </summary>
        private readonly HashSet<Image> _previewImages = new HashSet<Image>();
        /// <summary>
        /// Started at construction; ContentRendered reports the time elapsed since then.
        /// </summary>
        private readonly Stopwatch _openWatch = Stopwatch.StartNew();
        /// <summary>
        /// These counters only feed the diagnostics records written at catalog ready and on close.
        /// </summary>
        private int _metadataCacheHits;
        private int _thumbnailCacheHits;
        private int _thumbnailLoads;
        private int _previewVisualsReleased;
        private int _previewImageLoadedEvents;
        private int _previewMissingDataContext;
        private int _previewNoImageSkips;
        private int _previewAlreadyDecodedSkips;
        private int _previewClosingSkips;
        private int _previewMissingKeySkips;
        private int _thumbnailDecodeRequests;
        private int _thumbnailDecodeFailures;
        private int _filesScanned;
        private int _filesCompatible;
        private long _thumbnailDecodeMilliseconds;
        /// <summary>
        /// Never null after the constructor; its SourceType is part of the metadata cache key and
        /// decides which templates are compatible.
        /// </summary>
        private readonly TemplateFieldContext _fieldContext;

        /// <summary>
        /// Read by the caller after the dialog closes; seeded from the initial selection during
        /// load and set to the chosen item in ApplySelectedTemplate.
        /// </summary>
        public string SelectedTemplateFileName { get; private set; }

        public TemplateLibraryWindow(string templateDir, string selectedTemplate, TemplateFieldContext fieldContext = null)
        {
            InitializeComponent();
            _templateDir = templateDir;
            _fieldContext = fieldContext ?? new TemplateFieldContext();
            _initialSelectedTemplate = selectedTemplate;
            // The list is bound to the empty collection up front so later filter passes only
            // replace its contents.
            TemplateListBox.ItemsSource = _visibleTemplates;
            // State is read from disk synchronously here, so favorites and hidden names are known
            // before the background scan starts.
            _state = LoadState();
            LimitWindowHeightToScreen();
            StatusText.Text = "正在后台读取模板目录…";
            // Each keystroke restarts this timer, so ApplyFilters runs once, 160 ms after the last
            // keystroke of a burst.
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            // Scanning is deferred to Loaded so the window appears first, showing the status text
            // while the directory is read.
            Loaded += TemplateLibraryWindow_Loaded;
            ContentRendered += TemplateLibraryWindow_ContentRendered;
            Closing += TemplateLibraryWindow_Closing;
        }

        private async void TemplateLibraryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself so the scan runs once per window even if Loaded is raised again.
            Loaded -= TemplateLibraryWindow_Loaded;
            await LoadTemplatesAsync(_initialSelectedTemplate);
        }

        private void TemplateLibraryWindow_ContentRendered(object sender, EventArgs e)
        {
            // Records the time from construction to first render; no extra detail is passed.
            PerformanceDiagnostics.Record(
                "template_library.window_content_rendered",
                _openWatch.ElapsedMilliseconds,
                Dispatcher,
                null);
        }

        private void TemplateLibraryWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If an earlier Closing handler cancelled the close, the window stays fully intact;
            // teardown happens only when the close goes ahead.
            if (e.Cancel)
            {
                return;
            }
            // Set before teardown so the pending scan and any in-flight decode callback see it and
            // stop.
            _isClosing = true;
            if (_searchDebounceTimer != null)
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Tick -= SearchDebounceTimer_Tick;
                _searchDebounceTimer = null;
            }
            Loaded -= TemplateLibraryWindow_Loaded;
            ContentRendered -= TemplateLibraryWindow_ContentRendered;
            Closing -= TemplateLibraryWindow_Closing;
            // Read now because clearing ItemsSource below drops the count to zero.
            int itemCount = TemplateListBox.Items.Count;
            foreach (Image image in _previewImages)
            {
                image.Loaded -= PreviewImage_Loaded;
                // The binding is cleared before Source is nulled so each Image stops holding its
                // item's bitmap.
                BindingOperations.ClearBinding(image, Image.SourceProperty);
                image.Source = null;
                _previewVisualsReleased++;
            }
            _previewImages.Clear();
            // Reports all counters in one record; elapsed time is passed as zero because this is a
            // summary rather than a timing.
            PerformanceDiagnostics.Record(
                "template_library.thumbnail_summary",
                0,
                Dispatcher,
                "loaded=" + _thumbnailLoads +
                " cacheHits=" + _thumbnailCacheHits +
                " decodeMs=" + _thumbnailDecodeMilliseconds +
                " pending=" + _pendingThumbnailKeys.Count +
                " items=" + itemCount +
                " imagesReleased=" + _previewVisualsReleased +
                " imageLoadedEvents=" + _previewImageLoadedEvents +
                " missingDataContext=" + _previewMissingDataContext +
                " noImageSkips=" + _previewNoImageSkips +
                " alreadyDecodedSkips=" + _previewAlreadyDecodedSkips +
                " closingSkips=" + _previewClosingSkips +
                " missingKeySkips=" + _previewMissingKeySkips +
                " decodeRequests=" + _thumbnailDecodeRequests +
                " decodeFailures=" + _thumbnailDecodeFailures +
                " scannedFiles=" + _filesScanned +
                " compatibleFiles=" + _filesCompatible);
            // Dropping ItemsSource, both lists, Content and DataContext releases the items and
            // their bitmaps; the static thumbnail cache still keeps up to 64.
            TemplateListBox.ItemsSource = null;
            _visibleTemplates.Clear();
            _allTemplates.Clear();
            Content = null;
            DataContext = null;
        }

        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stops so the tick fires once per burst; the null-conditional covers the timer having
            // been nulled during closing.
            _searchDebounceTimer?.Stop();
            ApplyFilters();
        }

        private void LimitWindowHeightToScreen()
        {
            // Caps height to the work area minus 40 px, but never below MinHeight; with a 1080 px
            // work area the cap is 1040.
            double usableHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 40);
            MaxHeight = usableHeight;
            if (Height > usableHeight)
            {
                Height = usableHeight;
            }
        }

        private async Task LoadTemplatesAsync(string selectedTemplate)
        {
            // Runs on the UI thread, both on first load and after every library action; only the
            // scan itself moves to a worker.
            Stopwatch loadWatch = Stopwatch.StartNew();
            try
            {
                // Case-insensitive copies taken on the UI thread, so the worker never reads _state
                // lists that the click handlers may change meanwhile.
                var favoriteNames = new HashSet<string>(_state.Favorites, StringComparer.OrdinalIgnoreCase);
                var hiddenNames = new HashSet<string>(_state.Hidden, StringComparer.OrdinalIgnoreCase);
                var scanResult = await Task.Run(() => ScanTemplateMetadata(favoriteNames, hiddenNames));
                // The window may have closed during the scan; in that case the result is dropped
                // and no control is touched.
                if (_isClosing)
                {
                    return;
                }
                _allTemplates = scanResult.Items;
                _filesScanned = scanResult.ScannedFiles;
                _filesCompatible = scanResult.CompatibleFiles;
                _metadataCacheHits = scanResult.CacheHits;
                _thumbnailCacheHits = scanResult.ThumbnailCacheHits;
                // Distinct categories sorted with the default string ordering; they follow the
                // all-categories entry in the picker.
                var categories = _allTemplates
                    .Select(x => x.Category)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                CategoryComboBox.Items.Clear();
                CategoryComboBox.Items.Add(AllCategories);
                foreach (var category in categories)
                {
                    CategoryComboBox.Items.Add(category);
                }
                // With a selected name, the picker jumps to that template's category; if the name
                // is not among the scanned templates the lookup yields null, Contains fails below,
                // and the all-categories entry is chosen.
                string preferredCategory = !string.IsNullOrWhiteSpace(selectedTemplate)
                    ? _allTemplates.FirstOrDefault(x => string.Equals(x.FileName, selectedTemplate, StringComparison.OrdinalIgnoreCase))?.Category
                    : AllCategories;
                // On the first load _isInitialized is still false, so the selection handler does
                // nothing; on reloads it runs, and the explicit calls below repeat the work with
                // the final picker state.
                CategoryComboBox.SelectedItem = CategoryComboBox.Items.Contains(preferredCategory) ? preferredCategory : AllCategories;
                // A blank name, as after a delete, keeps the previous SelectedTemplateFileName so
                // ApplyFilters can reselect it if it is still listed.
                if (!string.IsNullOrWhiteSpace(selectedTemplate))
                {
                    SelectedTemplateFileName = selectedTemplate;
                }
                // Must be set before the two calls below, since ApplyFilters returns early while
                // it is false.
                _isInitialized = true;
                RefreshGridCountOptions();
                ApplyFilters();
                loadWatch.Stop();
                PerformanceDiagnostics.Record(
                    "template_library.catalog_ready",
                    loadWatch.ElapsedMilliseconds,
                    Dispatcher,
                    "files=" + scanResult.ScannedFiles +
                    " compatible=" + scanResult.CompatibleFiles +
                    " metadataCacheHits=" + _metadataCacheHits +
                    " thumbnailCacheHits=" + _thumbnailCacheHits);
            }
            catch (Exception ex)
            {
                // Any exception from the scan or UI update only changes the status text;
                // _isInitialized keeps its previous value.
                StatusText.Text = "模板读取失败，可关闭后重试";
                PerformanceDiagnostics.Record(
                    "template_library.catalog_failed",
                    loadWatch.ElapsedMilliseconds,
                    Dispatcher,
                    "exception=" + ex.GetType().Name);
            }
        }

        private TemplateScanResult ScanTemplateMetadata(HashSet<string> favoriteNames, HashSet<string> hiddenNames)
        {
            // Creates the template and preview directories so the GetFiles calls below do not
            // throw on a first run.
            Directory.CreateDirectory(_templateDir);
            string previewDir = Path.Combine(_templateDir, "Previews");
            Directory.CreateDirectory(previewDir);
            // Root templates are kept as bare file names; user templates get the "UserTemplates"
            // prefix, and both are later combined with _templateDir to build the full path.
            IEnumerable<string> templateFiles = Directory.GetFiles(_templateDir, "*.html").Concat(Directory.GetFiles(_templateDir, "*.tpl")).Select(path => Path.GetFileName(path));
            string assetDir = TemplateAssetLifecycle.UserTemplateDirectory(_templateDir);
            if (Directory.Exists(assetDir))
            {
                templateFiles = templateFiles.Concat(Directory.GetFiles(assetDir, "*.html")
                    .Concat(Directory.GetFiles(assetDir, "*.tpl"))
                    .Select(path => Path.Combine("UserTemplates", Path.GetFileName(path))));
            }
            // Drops empty names and names excluded by the retired-builtin policy, removes
            // case-insensitive duplicates, then sorts by current culture ignoring case.
            var files = templateFiles
                .Where(name => !string.IsNullOrEmpty(name))
                .Where(name => !RetiredCajaBuiltinTemplatePolicy.ShouldExcludeFromTemplateLibrary(Path.Combine(_templateDir, name)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            string normalizedTemplateDir = Path.GetFullPath(_templateDir);
            // A key looks like "C:\T|<SourceType>|a.html"; the same file is cached separately per
            // source type because compatibility depends on it.
            string cachePrefix = normalizedTemplateDir + "|" + _fieldContext.SourceType + "|";
            var activeCacheKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var activeThumbnailKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<TemplatePreviewItem>(files.Count);
            int cacheHits = 0;
            int thumbnailCacheHits = 0;
            foreach (string fileName in files)
            {
                string path = Path.Combine(_templateDir, fileName);
                var info = new FileInfo(path);
                // A file can vanish between listing and this check; it is skipped but still counts
                // toward ScannedFiles.
                if (!info.Exists)
                {
                    continue;
                }
                string cacheKey = cachePrefix + fileName;
                activeCacheKeys.Add(cacheKey);
                CachedTemplateMetadata cached;
                lock (TemplateCacheGate)
                {
                    MetadataCache.TryGetValue(cacheKey, out cached);
                }
                // The cached entry is reused only when both write time and length match; a change
                // in either one causes the file to be reread and parsed again.
                if (cached == null || cached.LastWriteTimeUtc != info.LastWriteTimeUtc || cached.Length != info.Length)
                {
                    // Template catalog cache: only changed files are fully parsed.
                    string templateText = ReadTemplateTextSilently(path);
                    bool compatible = TemplateCategoryResolver.IsCompatible(fileName, templateText, _fieldContext.SourceType);
                    cached = new CachedTemplateMetadata
                    {
                        FileName = fileName,
                        LastWriteTimeUtc = info.LastWriteTimeUtc,
                        Length = info.Length,
                        IsCompatible = compatible,
                        Category = TemplateCategoryResolver.ResolveCajaCategory(fileName),
                        GridCount = GetTemplateGridCount(fileName, templateText),
                        DisplayName = null
                    };
                    lock (TemplateCacheGate)
                    {
                        MetadataCache[cacheKey] = cached;
                    }
                }
                else
                {
                    cacheHits++;
                }
                // Incompatible templates stay in the cache, so they are not reparsed next time,
                // but they are not listed.
                if (!cached.IsCompatible)
                {
                    continue;
                }
                string previewPath = FindPreviewImage(fileName);
                // The key includes the image's length and write ticks, so a replaced preview file
                // yields a new key and an older cached bitmap is not reused.
                string previewKey = BuildPreviewCacheKey(previewPath);
                if (!string.IsNullOrWhiteSpace(previewKey))
                {
                    activeThumbnailKeys.Add(previewKey);
                }
                BitmapImage previewImage = null;
                // Only thumbnails already in the cache are attached here; the rest are decoded
                // lazily when their Image loads.
                if (!string.IsNullOrEmpty(previewKey) && TryGetCachedThumbnail(previewKey, out previewImage))
                {
                    thumbnailCacheHits++;
                }
                items.Add(new TemplatePreviewItem(
                    fileName,
                    cached.Category,
                    cached.GridCount,
                    previewPath,
                    previewKey,
                    previewImage,
                    favoriteNames.Contains(fileName),
                    hiddenNames.Contains(fileName),
                    _fieldContext.SourceType == ProductSourceType.CajaExpress,
                    cached.DisplayName));
            }
            lock (TemplateCacheGate)
            {
                // Removes entries under this directory and source type whose files are no longer
                // listed; entries of other directories or source types are left alone.
                foreach (string key in MetadataCache.Keys.Where(key => key.StartsWith(cachePrefix, StringComparison.OrdinalIgnoreCase) && !activeCacheKeys.Contains(key)).ToList())
                {
                    MetadataCache.Remove(key);
                }
                while (MetadataCache.Count > 3000)
                {
                    // Hard cap: keys are removed in the dictionary's enumeration order until 3000
                    // remain, whatever directory they belong to.
                    MetadataCache.Remove(MetadataCache.Keys.First());
                }
                // The trailing separator keeps a sibling folder such as "Previews2" from matching;
                // stale versions or deleted previews under this folder are then dropped from both
                // the map and the list.
                string previewDirectoryPrefix = Path.GetFullPath(previewDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var key in ThumbnailCache.Keys.Where(key => key.StartsWith(previewDirectoryPrefix, StringComparison.OrdinalIgnoreCase) && !activeThumbnailKeys.Contains(key)).ToList())
                {
                    LinkedListNode<CachedThumbnail> node;
                    if (ThumbnailCache.TryGetValue(key, out node))
                    {
                        ThumbnailLru.Remove(node);
                        ThumbnailCache.Remove(key);
                    }
                }
            }
            return new TemplateScanResult
            {
                Items = items,
                ScannedFiles = files.Count,
                CompatibleFiles = items.Count,
                CacheHits = cacheHits,
                ThumbnailCacheHits = thumbnailCacheHits
            };
        }

        /// <summary>
        /// Carries the scan output from the worker back to the UI thread; ScannedFiles counts names
        /// after filtering, CompatibleFiles counts listed items.
        /// </summary>
        private sealed class TemplateScanResult
        {
            public List<TemplatePreviewItem> Items { get; set; }
            public int ScannedFiles { get; set; }
            public int CompatibleFiles { get; set; }
            public int CacheHits { get; set; }
            public int ThumbnailCacheHits { get; set; }
        }

        /// <summary>
        /// A cached parse of one template; LastWriteTimeUtc and Length are the stamp that decides
        /// whether the entry is still valid.
        /// </summary>
        private sealed class CachedTemplateMetadata
        {
            public string FileName { get; set; }
            public DateTime LastWriteTimeUtc { get; set; }
            public long Length { get; set; }
            public bool IsCompatible { get; set; }
            public string Category { get; set; }
            public int GridCount { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// The key is stored in the node so eviction from the list tail can also remove the
        /// dictionary entry.
        /// </summary>
        private sealed class CachedThumbnail
        {
            public string Key { get; set; }
            public BitmapImage Image { get; set; }
        }

        /// <summary>
        /// ObservableCollection that can replace its whole contents while raising only the same
        /// three notifications that Clear raises.
        /// </summary>
        private sealed class BulkObservableCollection<T> : ObservableCollection<T>
        {
            public void ReplaceAll(IEnumerable<T> items)
            {
                // Guards against being called from inside a CollectionChanged handler, as the
                // built-in mutators do.
                CheckReentrancy();
                // Writing to the protected Items list bypasses the per-item Add notifications.
                Items.Clear();
                if (items != null)
                {
                    foreach (T item in items)
                    {
                        Items.Add(item);
                    }
                }
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Returns "full path|length|write ticks", for example
        /// "C:\T\Previews\a.png|2048|&lt;ticks&gt;", or an empty string for a blank path, a missing
        /// file or any I/O error.
        /// </summary>
        private static string BuildPreviewCacheKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }
            try
            {
                var info = new FileInfo(path);
                return info.Exists ? Path.GetFullPath(path) + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A hit moves the node to the front of ThumbnailLru, so anything read recently survives
        /// eviction longer.
        /// </summary>
        private static bool TryGetCachedThumbnail(string key, out BitmapImage image)
        {
            lock (TemplateCacheGate)
            {
                LinkedListNode<CachedThumbnail> node;
                if (ThumbnailCache.TryGetValue(key, out node))
                {
                    ThumbnailLru.Remove(node);
                    ThumbnailLru.AddFirst(node);
                    image = node.Value.Image;
                    return image != null;
                }
            }
            image = null;
            return false;
        }

        /// <summary>
        /// An existing key has its image replaced and moves to the front; a new key goes in at the
        /// front, and the tail is evicted while the count exceeds 64, so the 65th insert drops the
        /// least recently touched bitmap.
        /// </summary>
        private static void CacheThumbnail(string key, BitmapImage image)
        {
            if (string.IsNullOrWhiteSpace(key) || image == null)
            {
                return;
            }
            lock (TemplateCacheGate)
            {
                LinkedListNode<CachedThumbnail> existing;
                if (ThumbnailCache.TryGetValue(key, out existing))
                {
                    existing.Value.Image = image;
                    ThumbnailLru.Remove(existing);
                    ThumbnailLru.AddFirst(existing);
                    return;
                }
                var node = new LinkedListNode<CachedThumbnail>(new CachedThumbnail { Key = key, Image = image });
                ThumbnailLru.AddFirst(node);
                ThumbnailCache[key] = node;
                // Evicted bitmaps leave only the cache; items already showing them keep their own
                // reference.
                while (ThumbnailCache.Count > MaximumCachedThumbnails)
                {
                    LinkedListNode<CachedThumbnail> oldest = ThumbnailLru.Last;
                    if (oldest == null)
                    {
                        break;
                    }
                    ThumbnailLru.RemoveLast();
                    ThumbnailCache.Remove(oldest.Value.Key);
                }
            }
        }

        private void PreviewImage_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs for each preview Image as virtualization creates or reuses it; the checks below
            // decide between no work, a cache hit and a background decode.
            _previewImageLoadedEvents++;
            Image image = sender as Image;
            if (image != null)
            {
                // Every Image is recorded, even one that skips decoding, so Closing can release
                // it.
                _previewImages.Add(image);
            }
            // Only visible items are materialized by ListBox virtualization. This keeps a UI
            // thread free while avoiding synchronous GDI+/WIC work for every template preview.
            var item = image?.DataContext as TemplatePreviewItem;
            if (item == null) { _previewMissingDataContext++; return; }
            if (!item.HasPreview) { _previewNoImageSkips++; return; }
            if (item.PreviewImage != null) { _previewAlreadyDecodedSkips++; return; }
            if (_isClosing) { _previewClosingSkips++; return; }
            // The cache is checked before the key check; a blank key cannot be found because
            // CacheThumbnail never stores one.
            if (TryGetCachedThumbnail(item.PreviewCacheKey, out BitmapImage cachedImage))
            {
                _thumbnailCacheHits++;
                item.SetPreviewImage(cachedImage);
                return;
            }
            if (string.IsNullOrWhiteSpace(item.PreviewCacheKey)) { _previewMissingKeySkips++; return; }
            // Returns if a decode for this key is already running; that decode sets the image only
            // on the item that started it, and other items sharing the key get it from the cache
            // on a later Loaded.
            if (!_pendingThumbnailKeys.Add(item.PreviewCacheKey)) { return; }
            _thumbnailDecodeRequests++;
            // Key, path and item are captured now because the Image may be recycled for another
            // item before the decode ends.
            string cacheKey = item.PreviewCacheKey;
            string path = item.PreviewPath;
            var decodeWatch = Stopwatch.StartNew();
            Task.Run(async () =>
            {
                // The semaphore is awaited on the worker, not on the UI thread; release in finally
                // keeps a throwing decode from leaking a slot.
                await ThumbnailDecodeGate.WaitAsync();
                try { return TemplatePreviewItem.LoadPreviewImage(path); }
                finally { ThumbnailDecodeGate.Release(); }
            }).ContinueWith(task =>
            {
                decodeWatch.Stop();
                // Runs on a pool thread for success and failure alike; Result is read only after
                // RanToCompletion, so a faulted decode is not rethrown.
                PerformanceDiagnostics.Record(
                    "template_library.thumbnail_decode",
                    decodeWatch.ElapsedMilliseconds,
                    Dispatcher,
                    "success=" + (task.Status == TaskStatus.RanToCompletion && task.Result != null ? "true" : "false"));
                // Marshals back to the UI thread because the pending set, counters and item are
                // UI-thread state.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The pending key is removed before the closing check, so the set is emptied
                    // even for decodes that finish after close.
                    _pendingThumbnailKeys.Remove(cacheKey);
                    if (_isClosing) { return; }
                    _thumbnailDecodeMilliseconds += decodeWatch.ElapsedMilliseconds;
                    if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                    {
                        CacheThumbnail(cacheKey, task.Result);
                        // Bind the completed image to the item, not to the recycled ListBoxItem.
                        // The task captured this item's immutable cache key when decoding started.
                        item.SetPreviewImage(task.Result);
                        _thumbnailLoads++;
                    }
                    else
                    {
                        _thumbnailDecodeFailures++;
                        // A failure leaves PreviewImage null, so the already-decoded check does
                        // not stop a later Loaded from requesting the decode again.
                        item.SetPreviewImage(null);
                    }
                }));
            }, TaskScheduler.Default);
        }

        private void ApplyFilters()
        {
            // Skips until the first scan completes and every named control exists.
            if (!_isInitialized || TemplateListBox == null || SearchTextBox == null || CategoryComboBox == null || GridCountComboBox == null)
            {
                return;
            }
            string keyword = (SearchTextBox.Text ?? "").Trim();
            string category = CategoryComboBox.SelectedItem as string;
            string gridCount = GridCountComboBox.SelectedItem as string;
            string viewMode = GetSelectedViewMode();
            IEnumerable<TemplatePreviewItem> query = _allTemplates;
            // The "隐藏区" view shows only hidden templates; every other view excludes them.
            if (viewMode == "隐藏区")
            {
                query = query.Where(x => x.IsHidden);
            }
            else
            {
                query = query.Where(x => !x.IsHidden);
            }
            if (!string.IsNullOrWhiteSpace(category) && category != AllCategories)
            {
                query = query.Where(x => x.Category == category);
            }
            if (!string.IsNullOrWhiteSpace(gridCount) && gridCount != AllGridCounts)
            {
                int affectedGridCount;
                // Strips the "格" suffix, so "6格" filters to GridCount 6; if parsing fails no grid
                // filter is applied.
                if (int.TryParse(gridCount.Replace("格", ""), out affectedGridCount))
                {
                    query = query.Where(x => x.GridCount == affectedGridCount);
                }
            }
            if (viewMode == "收藏")
            {
                query = query.Where(x => x.IsFavorite);
            }
            else if (viewMode == "最近")
            {
                // Recent view keeps the order of _state.Recent, most recent first; Contains and
                // IndexOf compare names exactly.
                query = query.Where(x => _state.Recent.Contains(x.FileName))
                    .OrderBy(x => _state.Recent.IndexOf(x.FileName));
            }
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Keyword matches as a case-insensitive substring of either FileName or
                // DisplayName.
                query = query.Where(x =>
                    x.FileName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    x.DisplayName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // The query is materialized once and handed to ReplaceAll, so the list sees a single
            // reset.
            List<TemplatePreviewItem> visible = query.ToList();
            _visibleTemplates.ReplaceAll(visible);
            if (StatusText != null)
            {
                // The hidden count is over all scanned templates, regardless of the other filters.
                int hiddenCount = _allTemplates.Count(x => x.IsHidden);
                StatusText.Text = viewMode == "隐藏区"
                    ? string.Format("隐藏区 {0} 个模板", _visibleTemplates.Count)
                    : string.Format("共 {0} 个模板，已隐藏 {1} 个", _visibleTemplates.Count, hiddenCount);
            }
            // Keeps the remembered template selected if it survived the filters, otherwise selects
            // the first visible one, or nothing when the list is empty; SelectedTemplateFileName
            // itself is not changed here.
            TemplatePreviewItem selected = _visibleTemplates.FirstOrDefault(x => x.FileName == SelectedTemplateFileName)
                ?? _visibleTemplates.FirstOrDefault();
            TemplateListBox.SelectedItem = selected;
            if (selected != null)
            {
                TemplateListBox.ScrollIntoView(selected);
            }
        }

        private void RefreshGridCountOptions()
        {
            if (GridCountComboBox == null)
            {
                return;
            }
            // The previous choice is remembered so it can be restored after the list is rebuilt.
            string selected = GridCountComboBox.SelectedItem as string;
            string category = CategoryComboBox?.SelectedItem as string;
            IEnumerable<TemplatePreviewItem> query = _allTemplates;
            if (!string.IsNullOrWhiteSpace(category) && category != AllCategories)
            {
                query = query.Where(x => x.Category == category);
            }
            // Offers only the positive grid counts found in the current category, sorted
            // ascending.
            List<int> counts = query
                .Select(x => x.GridCount)
                .Where(x => x > 0)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            GridCountComboBox.Items.Clear();
            GridCountComboBox.Items.Add(AllGridCounts);
            foreach (int count in counts)
            {
                GridCountComboBox.Items.Add(count + "格");
            }
            // If "4格" was chosen and the new category has no 4-grid template, the choice falls
            // back to the all entry.
            GridCountComboBox.SelectedItem = !string.IsNullOrWhiteSpace(selected) && GridCountComboBox.Items.Contains(selected)
                ? selected
                : AllGridCounts;
        }

        private string FindPreviewImage(string templateFile)
        {
            string previewDir = Path.Combine(_templateDir, "Previews");
            string baseName = Path.GetFileNameWithoutExtension(templateFile);
            // Extensions are tried in this order and the first existing file wins; an empty string
            // means no preview.
            foreach (string ext in new[] { ".png", ".jpg", ".jpeg", ".bmp" })
            {
                // GetFileNameWithoutExtension drops any folder prefix, so "UserTemplates\x.html"
                // looks for the same preview as a root "x.html".
                string candidate = Path.Combine(previewDir, baseName + ext);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return string.Empty;
        }

        private int GetTemplateGridCount(string fileName)
        {
            // Reads the file first, then delegates to the text-based overload below.
            string html = ReadTemplateTextSilently(Path.Combine(_templateDir, fileName ?? ""));
            return GetTemplateGridCount(fileName, html);
        }

        private int GetTemplateGridCount(string fileName, string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                // An empty or unreadable template counts as one grid.
                return 1;
            }
            // A "MULTI: n WxH" marker wins, using its first number: "MULTI: 6 2x3" gives 6 and
            // "MULTI: 0 1x1" gives 1.
            var multiMatch = System.Text.RegularExpressions.Regex.Match(html, @"MULTI:\s*(\d+)\s+(\d+)x(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int savedCount;
            if (multiMatch.Success && int.TryParse(multiMatch.Groups[1].Value, out savedCount))
            {
                return Math.Max(1, savedCount);
            }
            // Catalog scans only need the highest field index, not every occurrence.
            int maxIndex = TemplateFieldCatalog.GetMaxIndexedFieldIndex(html);
            // Without a marker, the highest indexed field decides the count, floored at 1.
            return Math.Max(1, maxIndex);
        }

        /// <summary>
        /// Any failure returns an empty string, which gives a grid count of 1 and is what
        /// IsCompatible receives.
        /// </summary>
        private static string ReadTemplateTextSilently(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return string.Empty;
                }
                // .tpl files go through TemplateAssetLifecycle; everything else is read as UTF-8
                // text.
                if (path.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase))
                {
                    return DecryptTemplateTextSilently(path);
                }
                return File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string DecryptTemplateTextSilently(string path)
        {
            try
            {
                return TemplateAssetLifecycle.ReadTemplateContent(path);
            }
            catch
            {
                return string.Empty;
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            // Stop then Start restarts the full 160 ms interval.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void ViewModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            ApplyFilters();
        }

        private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            // Grid-count options are rebuilt first so ApplyFilters reads a choice that is valid
            // for the new category.
            RefreshGridCountOptions();
            ApplyFilters();
        }

        private void GridCountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            ApplyFilters();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double clicks on the title bar are ignored.
            if (e.ClickCount == 2)
            {
                return;
            }
            try
            {
                // DragMove throws if the left button is no longer pressed; that exception is
                // swallowed.
                DragMove();
            }
            catch
            {
            }
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TemplateListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ApplySelectedTemplate();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySelectedTemplate();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ApplySelectedTemplate()
        {
            // Nothing happens when no item is selected, so the dialog stays open.
            TemplatePreviewItem selected = TemplateListBox.SelectedItem as TemplatePreviewItem;
            if (selected == null)
            {
                return;
            }
            SelectedTemplateFileName = selected.FileName;
            // The use is written to disk before closing, so the next window's recent view includes
            // it.
            RecordTemplateUse(selected.FileName);
            DialogResult = true;
            Close();
        }

        private void ImportTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "模板文件|*.tpl;*.html",
                Title = "导入模板"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            // Whatever path ImportTemplate reports becomes the selection after the reload.
            RunTemplateAction("导入模板失败", () => TemplateAssetLifecycle.ImportTemplate(dlg.FileName, _templateDir, AppDomain.CurrentDomain.BaseDirectory).ImportedTemplatePath);
        }

        private void ExportTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            TemplatePreviewItem selected = TemplateListBox.SelectedItem as TemplatePreviewItem;
            if (selected == null)
            {
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "模板文件|*.tpl",
                DefaultExt = ".tpl",
                FileName = TemplateAssetLifecycle.SanitizeFileName(selected.DisplayName) + ".tpl",
                Title = "导出模板"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            RunTemplateAction("导出模板失败", () =>
            {
                // Layout memory for this file, read from the application base directory, is
                // bundled into the export.
                TemplateAssetLifecycle.ExportTemplate(Path.Combine(_templateDir, selected.FileName), dlg.FileName,
                    TemplateAssetLifecycle.ReadLayoutMemoryJson(AppDomain.CurrentDomain.BaseDirectory, selected.FileName), null);
                // Returning the same name keeps the exported template selected after the reload.
                return selected.FileName;
            });
        }

        private void CopyTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            TemplatePreviewItem selected = TemplateListBox.SelectedItem as TemplatePreviewItem;
            if (selected == null)
            {
                return;
            }
            // The name CopyToUserTemplate returns becomes the selection after the reload.
            RunTemplateAction("复制模板失败", () => TemplateAssetLifecycle.CopyToUserTemplate(_templateDir, selected.FileName, AppDomain.CurrentDomain.BaseDirectory));
        }

        private void DeleteTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            TemplatePreviewItem selected = TemplateListBox.SelectedItem as TemplatePreviewItem;
            if (selected == null ||
                MessageBox.Show($"确定删除模板 {selected.DisplayName}？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            RunTemplateAction("删除模板失败", () =>
            {
                TemplateAssetLifecycle.DeleteUserTemplate(_templateDir, selected.FileName, AppDomain.CurrentDomain.BaseDirectory);
                // Returning null keeps the current SelectedTemplateFileName, so the selection
                // moves to the first visible item once the deleted one is gone.
                return null;
            });
        }

        /// <summary>
        /// Runs one library action; its error (a refused delete included) is shown as a message,
        /// otherwise the list is read again with the returned template selected.
        /// </summary>
        private async void RunTemplateAction(string failureText, Func<string> action)
        {
            string selectedTemplate;
            try
            {
                // The action runs synchronously on the UI thread, file I/O included.
                selectedTemplate = action();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{failureText}：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Only a successful action reloads; errors during the reload are caught inside
            // LoadTemplatesAsync.
            await LoadTemplatesAsync(selectedTemplate);
        }

        private void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;
            // The button's DataContext is the template item it belongs to.
            TemplatePreviewItem item = button?.DataContext as TemplatePreviewItem;
            if (item == null)
            {
                return;
            }
            item.IsFavorite = !item.IsFavorite;
            if (item.IsFavorite)
            {
                // The Contains check keeps the name from being stored twice.
                if (!_state.Favorites.Contains(item.FileName))
                {
                    _state.Favorites.Add(item.FileName);
                }
            }
            else
            {
                _state.Favorites.Remove(item.FileName);
            }
            // The whole state is saved, then the filters are reapplied, so the favorites view
            // drops an item at once.
            SaveState(_state);
            ApplyFilters();
        }

        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;
            TemplatePreviewItem item = button?.DataContext as TemplatePreviewItem;
            if (item == null)
            {
                return;
            }
            // Hiding moves the item between the hidden view and all the others once ApplyFilters
            // runs.
            item.IsHidden = !item.IsHidden;
            if (item.IsHidden)
            {
                if (!_state.Hidden.Contains(item.FileName))
                {
                    _state.Hidden.Add(item.FileName);
                }
            }
            else
            {
                _state.Hidden.Remove(item.FileName);
            }
            SaveState(_state);
            ApplyFilters();
        }

        /// <summary>
        /// Static: reads the state fresh from disk, moves the name to the front and keeps at most
        /// 12; a name at index 5 moves to 0, and a 13th distinct name drops the oldest.
        /// </summary>
        public static void RecordTemplateUse(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }
            TemplateLibraryState state = LoadState();
            state.Recent.Remove(fileName);
            state.Recent.Insert(0, fileName);
            while (state.Recent.Count > 12)
            {
                state.Recent.RemoveAt(state.Recent.Count - 1);
            }
            SaveState(state);
        }

        /// <summary>
        /// Reads the state file on every call and matches the name exactly, as List.Contains does.
        /// </summary>
        public static bool IsTemplateHidden(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }
            TemplateLibraryState state = LoadState();
            return state.Hidden.Contains(fileName);
        }

        public static HashSet<string> GetHiddenTemplateNames()
        {
            TemplateLibraryState state = LoadState();
            // The returned set uses the default comparer, so lookups are case-sensitive.
            return new HashSet<string>(state.Hidden ?? new List<string>());
        }

        private string GetSelectedViewMode()
        {
            // The view mode is the Content text of the selected ComboBoxItem, defaulting to "全部"
            // when nothing is selected.
            return (ViewModeComboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "全部";
        }

        private static TemplateLibraryState LoadState()
        {
            try
            {
                string path = GetStatePath();
                // A missing file, or any read or parse error, yields a fresh empty state.
                if (!File.Exists(path))
                {
                    return new TemplateLibraryState();
                }
                TemplateLibraryState state = JsonConvert.DeserializeObject<TemplateLibraryState>(File.ReadAllText(path));
                return NormalizeState(state);
            }
            catch
            {
                return new TemplateLibraryState();
            }
        }

        /// <summary>
        /// Replaces a null state or null lists with empty ones, so callers can use all three lists
        /// directly.
        /// </summary>
        private static TemplateLibraryState NormalizeState(TemplateLibraryState state)
        {
            if (state == null)
            {
                state = new TemplateLibraryState();
            }
            if (state.Favorites == null)
            {
                state.Favorites = new List<string>();
            }
            if (state.Recent == null)
            {
                state.Recent = new List<string>();
            }
            if (state.Hidden == null)
            {
                state.Hidden = new List<string>();
            }
            return state;
        }

        /// <summary>
        /// Creates the folder if needed and rewrites the whole file; errors are swallowed, leaving
        /// the change only in memory.
        /// </summary>
        private static void SaveState(TemplateLibraryState state)
        {
            try
            {
                string path = GetStatePath();
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(NormalizeState(state), Formatting.Indented));
            }
            catch
            {
            }
        }

        private static string GetStatePath()
        {
            // One state file per user, under local application data, shared by every window.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "WPFPasterEditor", "template_library_state.json");
        }

    }
}
