/*
 * Handles the per-product image actions requested from the web preview, and manages the template
 * catalog shown in the category and template combo boxes. An image action first resolves a cart
 * item and a barcode. It then changes that product's stored image state and refreshes the view by
 * rebuilding temp image files and patching image sources in the live WebView2 page, falling back
 * to a full preview rebuild when no node could be patched. Template loading scans the Templates
 * folder off the UI thread, derives categories from file names, and fills both combo boxes while
 * _isInitializing suppresses the category-change handler. Picking a template from the library
 * window first saves the current template's layout edits, then clears the current-template fields
 * so the next preview reloads from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Carries out one image action for a product in the preview. The product is found by
        /// barcode first, searching the visible preview items before the whole cart; only when that
        /// fails is the 1-based index into _currentPreviewItems used. A barcode supplied by the
        /// preview also wins over the product's own barcode for every later state change. Each
        /// supported action ends with RefreshPosterItemImagesAsync and a status message. An
        /// unrecognized action returns silently, and any exception raised inside the try block is
        /// shown in a message box instead of escaping.
        /// </summary>
        private async Task HandlePosterImageActionAsync(int index, string action, string previewImageSource, string barcodeFromPreview = "")
        {
            // Normalized so that a null or padded value compares equal to the trimmed product
            // barcodes below.
            barcodeFromPreview = (barcodeFromPreview ?? "").Trim();

            CartItem cartItem = null;
            if (!string.IsNullOrWhiteSpace(barcodeFromPreview))
            {
                cartItem = _currentPreviewItems.FirstOrDefault(c => string.Equals(c?.Product?.Barcode?.Trim(), barcodeFromPreview, StringComparison.OrdinalIgnoreCase))
                    ?? _cart.FirstOrDefault(c => string.Equals(c?.Product?.Barcode?.Trim(), barcodeFromPreview, StringComparison.OrdinalIgnoreCase));
            }

            if (cartItem == null)
            {
                // The index is 1-based: with three preview items, 1 to 3 are accepted, while 0 or
                // 4 show the message and stop.
                if (index < 1 || index > _currentPreviewItems.Count)
                {
                    MessageBox.Show("没有找到对应的商品图片，请刷新预览后再试。", "抠图", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                cartItem = _currentPreviewItems[index - 1];
            }

            if (cartItem?.Product == null)
            {
                MessageBox.Show("没有找到对应的商品信息，请刷新预览后再试。", "抠图", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A barcode is required because every state call below is keyed by it.
            string barcode = !string.IsNullOrWhiteSpace(barcodeFromPreview)
                ? barcodeFromPreview
                : cartItem.Product.Barcode?.Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                MessageBox.Show("当前商品没有条码，无法保存抠图结果。", "抠图", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                if (DataStatusText != null)
                {
                    DataStatusText.Text = $"已收到抠图请求：{barcode}";
                }

                // Action names are compared ignoring case, so "RemoveWhiteBackground" takes this
                // branch too.
                if (string.Equals(action, "removeWhiteBackground", StringComparison.OrdinalIgnoreCase))
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = "正在抠白底（结果写入人工缓存，不会覆盖原图）...";
                    }

                    // State is reset before any new bytes are produced: automatic processing is
                    // re-enabled and earlier results are cleared. The refresh at the end therefore
                    // reflects this run, even when its result is rejected below.
                    LocalImageStateService.EnableAutomaticProcessing(barcode);
                    LocalImageStateService.ClearProcessingResults(barcode);
                    byte[] originalImageBytes = LoadOriginalImageBytes(cartItem, GetActiveConnectionString());
                    if (originalImageBytes == null || originalImageBytes.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(previewImageSource))
                        {
                            originalImageBytes = TryReadPreviewImageBytes(previewImageSource);
                        }
                    }

                    var request = new ProductImageRequest
                    {
                        Barcode = barcode,
                        Origin = GetProductImageOrigin(cartItem),
                        IsManual = true,
                        DisplayName = cartItem.Product.Name
                    };

                    // This is the last fallback, for web sources. A data URL is decoded; an http
                    // or https address is downloaded with a 20-second timeout. A failed download
                    // leaves the bytes null and ends at the no-image message below.
                    if (originalImageBytes == null || originalImageBytes.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(previewImageSource))
                        {
                            if (previewImageSource.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                || previewImageSource.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || previewImageSource.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                            {
                                originalImageBytes = TryDecodeDataImage(previewImageSource);
                                if (originalImageBytes == null && previewImageSource.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                                        {
                                            originalImageBytes = await http.GetByteArrayAsync(previewImageSource);
                                        }
                                    }
                                    catch
                                    {
                                        originalImageBytes = null;
                                    }
                                }
                            }
                        }
                    }

                    if (originalImageBytes == null || originalImageBytes.Length == 0)
                    {
                        MessageBox.Show("当前商品没有可处理的图片。", "抠图", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The request is flagged as manual, and cancellation is not offered for this
                    // call.
                    ProductImageResult manualResult = await ImagePipeline.ProductImageServices.Pipeline.ProcessManualAsync(request, originalImageBytes, System.Threading.CancellationToken.None);
                    // A rejected result still triggers a refresh, because ClearProcessingResults
                    // has already changed this product's stored state.
                    if (!manualResult.IsUsable)
                    {
                        MessageBox.Show("自动抠图未通过质量检查，已保留原图。" + Environment.NewLine + manualResult.Reason, "抠图", MessageBoxButton.OK, MessageBoxImage.Warning);
                        if (DataStatusText != null)
                        {
                            DataStatusText.Text = "抠图未完成（原图保留）";
                        }
                        await RefreshPosterItemImagesAsync(barcode);
                        return;
                    }
                }
                else if (string.Equals(action, "restoreOriginal", StringComparison.OrdinalIgnoreCase))
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = "正在恢复原图（直接使用 LiteDB 原图，不再自动抠图）...";
                    }

                    // Switches the product back to its original image without reading any image
                    // bytes here.
                    LocalImageStateService.RestoreOriginal(barcode);
                }
                else if (string.Equals(action, "reprocessAutomatically", StringComparison.OrdinalIgnoreCase))
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = "正在重新自动抠图...";
                    }

                    // Performs the same state reset as the first step of removeWhiteBackground,
                    // but starts no processing itself; only the state changes before the refresh.
                    LocalImageStateService.EnableAutomaticProcessing(barcode);
                    LocalImageStateService.ClearProcessingResults(barcode);
                }
                else if (string.Equals(action, "clearImageCache", StringComparison.OrdinalIgnoreCase))
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = "正在清除该商品图片缓存...";
                    }

                    // Drops the stored results but leaves the automatic-processing setting as it
                    // is.
                    LocalImageStateService.ClearProcessingResults(barcode);
                }
                else if (string.Equals(action, "restoreLegacyBackup", StringComparison.OrdinalIgnoreCase))
                {
                    if (DataStatusText != null)
                    {
                        DataStatusText.Text = "正在恢复旧版备份的原图...";
                    }

                    // When no backup is found, the action ends without a refresh, since nothing
                    // was changed.
                    bool restored = await RestoreLegacyOriginalBackupAsync(barcode);
                    if (!restored)
                    {
                        MessageBox.Show("没有找到旧版备份的原图。", "恢复原图", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                else
                {
                    // Unknown actions leave the state untouched and skip the refresh and the
                    // status update.
                    return;
                }

                await RefreshPosterItemImagesAsync(barcode);

                if (DataStatusText != null)
                {
                    // This switch picks the same branch as the case-insensitive comparisons above.
                    // The default case is reached only by removeWhiteBackground, because unknown
                    // actions have already returned.
                    switch ((action ?? "").ToLowerInvariant())
                    {
                        case "restoreoriginal":
                            DataStatusText.Text = "已恢复原图（该商品不再自动抠图）";
                            break;
                        case "reprocessautomatically":
                            DataStatusText.Text = "已重新自动处理";
                            break;
                        case "clearimagecache":
                            DataStatusText.Text = "已清除该商品图片缓存";
                            break;
                        case "restorelegacybackup":
                            DataStatusText.Text = "已恢复旧版备份的原图";
                            break;
                        default:
                            DataStatusText.Text = "抠白底完成";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("图片处理失败：" + ex.Message, "图片处理", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Restores a product's original image from an older backup. The repository call runs on
        /// the thread pool, and any exception it throws counts as "not restored". Only on success
        /// are the image caches cleared and the product marked to use its original, which matches
        /// the restoreOriginal action.
        /// </summary>
        private async Task<bool> RestoreLegacyOriginalBackupAsync(string barcode)
        {
            string normalized = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            int restoredBytes = 0;
            bool restored = await Task.Run(() =>
            {
                try
                {
                    return ProductImageRepository.RestoreLegacyOriginalBackup(normalized, out restoredBytes);
                }
                catch
                {
                    return false;
                }
            });

            if (!restored)
            {
                return false;
            }

            // Caches are cleared before the state changes, so later image lookups read the
            // restored data rather than cached bytes.
            DbHelper.ClearImageCaches();
            LocalImageStateService.RestoreOriginal(normalized);
            return true;
        }

        /// <summary>
        /// Brings the preview up to date after one product's image changed. Cart items are matched
        /// by trimmed barcode, ignoring case. Their in-memory image state is reset and their temp
        /// image files are prepared again. The page's image sources are then swapped in place; when
        /// that patch updates no node, the whole preview is rebuilt with UpdatePreview. A blank
        /// barcode does nothing.
        /// </summary>
        private async Task RefreshPosterItemImagesAsync(string barcode)
        {
            string normalized = (barcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            // The list is materialized once so that the same item instances are used for
            // preparation and patching; the patch step matches items by reference.
            List<CartItem> affected = _cart.Where(x => string.Equals(x?.Product?.Barcode?.Trim(), normalized, StringComparison.OrdinalIgnoreCase)).ToList();
            ApplyLocalImageRefreshAfterEdit(normalized);
            string connectionString = GetActiveConnectionString();
            await PreparePosterImageTempFilesAsync(affected, connectionString, null, System.Threading.CancellationToken.None);
            if (await TryPatchPosterImageSourcesAsync(affected))
            {
                // The in-place patch succeeded, so the patched page is captured as the snapshot
                // instead of rendering again.
                CapturePreviewSnapshot();
                return;
            }

            UpdatePreview();
        }

        /// <summary>
        /// Updates image nodes in the live page without re-rendering it. Each item's source comes
        /// from _imageTempFileCache, and items without an entry are skipped. Each item is found in
        /// the expanded preview list by reference, and every occurrence yields a patch, so an item
        /// repeated at several positions is updated at each one. Returns true only when the script
        /// reports at least one updated node. A WebView that isn't ready, an empty list or any
        /// exception gives false, which sends the caller to a full rebuild.
        /// </summary>
        private async Task<bool> TryPatchPosterImageSourcesAsync(List<CartItem> items)
        {
            CoreWebView2 core = webView?.CoreWebView2;
            if (core == null || items == null || items.Count == 0)
            {
                return false;
            }

            try
            {
                List<CartItem> expandedItems = GetExpandedPreviewItems();
                // Clamped to at least 1 so that the division and modulo below never divide by
                // zero.
                int pageSize = Math.Max(1, _currentPreviewPageSize);
                List<object> patches = new List<object>();
                foreach (CartItem item in items)
                {
                    if (!_imageTempFileCache.TryGetValue(GetImageTempCacheKey(item), out string src) || string.IsNullOrWhiteSpace(src))
                    {
                        continue;
                    }

                    for (int expandedIndex = 0; expandedIndex < expandedItems.Count; expandedIndex++)
                    {
                        if (!ReferenceEquals(expandedItems[expandedIndex], item))
                        {
                            continue;
                        }

                        // Maps a flat position to a page: with pageSize 4, expandedIndex 9 gives
                        // pageIndex 2 and localIndex 2, which matches the 1-based data-index used
                        // on that page.
                        patches.Add(new
                        {
                            pageIndex = expandedIndex / pageSize,
                            localIndex = (expandedIndex % pageSize) + 1,
                            src
                        });
                    }
                }

                if (patches.Count == 0)
                {
                    return false;
                }

                // A JSON array is also a valid JavaScript literal, so the serialized patches are
                // embedded directly in the script text.
                string patchesJson = JsonSerializer.Serialize(patches);
                // The script treats .print-page elements as pages. When the page has none of them,
                // the whole document is searched instead; otherwise an out-of-range pageIndex
                // skips that patch. img nodes get src, SVG image nodes get both href and
                // xlink:href, and other preview fields get src. Every touched node is counted.
                string script = @"
(function(){
  const patches = " + patchesJson + @";
  const pages = Array.from(document.querySelectorAll('.print-page'));
  let updated = 0;
  patches.forEach(function(patch){
    const page = pages[patch.pageIndex] || (pages.length === 0 ? document : null);
    if (!page) return;

    page.querySelectorAll('img[data-editable=""image""][data-index=""' + String(patch.localIndex) + '""],' +
                         'svg image[data-editable=""image""][data-index=""' + String(patch.localIndex) + '""],' +
                         '[data-preview-field=""imageUrl""][data-index=""' + String(patch.localIndex) + '""]')
        .forEach(function(node){
          const tag = (node.tagName || '').toLowerCase();
          if (tag === 'img') { node.setAttribute('src', patch.src); }
          else if (tag === 'image') {
            node.setAttribute('href', patch.src);
            node.setAttributeNS('http://www.w3.org/1999/xlink', 'href', patch.src);
          } else {
            node.setAttribute('src', patch.src);
          }
          updated++;
        });
  });
  return { updated: updated };
})();";

                // ExecuteScriptAsync returns the script's result as JSON text, such as
                // {"updated":2}. A missing or non-numeric "updated" value counts as zero, which
                // makes the method return false.
                string raw = await core.ExecuteScriptAsync(script);
                using (JsonDocument doc = JsonDocument.Parse(raw ?? "{}"))
                {
                    int updated = 0;
                    if (doc.RootElement.TryGetProperty("updated", out JsonElement v) && v.ValueKind == JsonValueKind.Number)
                    {
                        v.TryGetInt32(out updated);
                    }

                    return updated > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the Base64 text after the first comma of a data URL. A string without a comma,
        /// or with invalid Base64, gives null instead of throwing.
        /// </summary>
        private static byte[] TryDecodeDataImage(string dataUrl)
        {
            try
            {
                int comma = dataUrl.IndexOf(',');
                if (comma < 0)
                {
                    return null;
                }
                return Convert.FromBase64String(dataUrl.Substring(comma + 1));
            }
            catch
            {
                return null;
            }
        }

        private static byte[] TryReadPreviewImageBytes(string imageSource)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imageSource))
                {
                    return null;
                }

                imageSource = imageSource.Trim();
                if (imageSource.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                {
                    return TryDecodeDataImage(imageSource);
                }

                if (imageSource.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    // Uri.LocalPath converts the URI to a file system path and unescapes sequences
                    // such as %20.
                    string localPath = new Uri(imageSource).LocalPath;
                    return File.Exists(localPath) ? File.ReadAllBytes(localPath) : null;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Resets one product's image information in memory after its image changed. Shared image
        /// caches and this barcode's temp-file entries are cleared. The local-image check runs
        /// once, and its result is applied to every matching cart item and cached product. The
        /// matching items are then queued for incremental rendering, and the list and batch status
        /// are refreshed.
        /// </summary>
        private void ApplyLocalImageRefreshAfterEdit(string barcode)
        {
            DbHelper.ClearImageCaches();
            ClearImageTempCacheForBarcode(barcode);
            bool hasLocalImage = DbHelper.CheckLocalImageExists(barcode);
            foreach (CartItem item in _cart)
            {
                if (string.Equals(item.Product?.Barcode?.Trim(), barcode, StringComparison.OrdinalIgnoreCase))
                {
                    item.Product.HasLocalImage = hasLocalImage;
                    // HasImage is recomputed from both sources: it is true when either a LAN image
                    // or a local image exists.
                    item.Product.HasImage = item.Product.HasLanImage || item.Product.HasLocalImage;
                    // Cleared so that the next render resolves the image again rather than reusing
                    // the old URL or bytes.
                    item.Product.ImageUrl = null;
                    item.Product.ImageData = null;
                }
            }

            if (_productCache != null)
            {
                foreach (Product product in _productCache)
                {
                    if (string.Equals(product?.Barcode?.Trim(), barcode, StringComparison.OrdinalIgnoreCase))
                    {
                        product.HasLocalImage = hasLocalImage;
                        product.HasImage = product.HasLanImage || product.HasLocalImage;
                        // When a local image now exists, SelectedImageSource is set to false;
                        // otherwise the product's current choice is kept.
                        product.SelectedImageSource = hasLocalImage ? false : product.SelectedImageSource;
                    }
                }
            }

            foreach (CartItem item in _cart.Where(x => string.Equals(x.Product?.Barcode?.Trim(), barcode, StringComparison.OrdinalIgnoreCase)))
            {
                // Only items whose barcode matches are forced into the next incremental preview
                // update.
                _forcedIncrementalPreviewItems.Add(item);
            }

            // clearImageCache is false because this barcode's temp-file entries were already
            // removed above, so other products' cached images are kept.
            InvalidatePreviewRenderCache(clearImageCache: false);
            PrintItemsControl?.Items.Refresh();
            UpdateBatchStatus();
        }

        /// <summary>
        /// Removes the temp-file cache entries for one barcode. A key matches when it equals the
        /// trimmed barcode, or starts with it followed by '|' or '@'. For barcode "123", the keys
        /// "123", "123|a" and "123@2" are removed, but "1234" stays. Keys are copied to an array
        /// first because the dictionary can't be changed while its keys are being enumerated.
        /// </summary>
        private void ClearImageTempCacheForBarcode(string barcode)
        {
            if (_imageTempFileCache == null || string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            string normalized = barcode.Trim();
            string[] keys = _imageTempFileCache.Keys
                .Where(key => key.Equals(normalized, StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(normalized + "|", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(normalized + "@", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            foreach (string key in keys)
            {
                _imageTempFileCache.Remove(key);
            }
        }

        #region 模板管理

        /// <summary>
        /// Fills the category and template combo boxes from the Templates folder. _isInitializing
        /// stays true throughout, so selection changes made here don't run the category handler.
        /// The flag is reset in finally, including on the early return for an empty folder.
        /// </summary>
        private async Task LoadTemplatesAsync()
        {
            _isInitializing = true;
            System.Diagnostics.Stopwatch scanWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                TemplateComboBox.Items.Clear();
                CategoryComboBox.Items.Clear();
                _allTemplateFiles.Clear();
                string templateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
                // The scan runs on the thread pool and creates the folder if it is missing. Hidden
                // templates are excluded by their relative path.
                List<string> relativePaths = await Task.Run(() =>
                {
                    if (!Directory.Exists(templateDir)) Directory.CreateDirectory(templateDir);
                    HashSet<string> hiddenTemplates = TemplateLibraryWindow.GetHiddenTemplateNames();
                    return EnumerateTemplateFiles(templateDir)
                        .Where(f => !hiddenTemplates.Contains(f))
                        .OrderBy(f => f)
                        .ToList();
                });

                // With no templates found, both combo boxes stay empty, _allTemplateFiles stays
                // cleared, and no timing is recorded.
                if (relativePaths.Count == 0)
                {
                    MessageBox.Show("Templates 文件夹中没有模板文件", "提示");
                    return;
                }

                _allTemplateFiles = relativePaths;
                List<string> categories = _allTemplateFiles
                    .Select(GetTemplateCategory)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();

                foreach (string c in categories)
                    CategoryComboBox.Items.Add(c);

                // The preferred default category is used when present; otherwise the first
                // category in sorted order is selected.
                const string defaultCategory = "普通";
                if (categories.Contains(defaultCategory))
                    CategoryComboBox.SelectedItem = defaultCategory;
                else if (CategoryComboBox.Items.Count > 0)
                    CategoryComboBox.SelectedIndex = 0;

                // Filtering is called explicitly because the SelectionChanged handler is
                // suppressed while _isInitializing is true.
                FilterTemplatesByCategory(CategoryComboBox.SelectedItem?.ToString());
                UpdateSelectedTemplateText();
                _lastSelectedTemplateFileName = TemplateComboBox.SelectedItem?.ToString() ?? "";
                scanWatch.Stop();
                PerformanceDiagnostics.Record("template.main_catalog.initial_scan", scanWatch.ElapsedMilliseconds, Dispatcher, "files=" + _allTemplateFiles.Count.ToString() + " uiBind=true");
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Rebuilds TemplateComboBox with the files whose derived category matches, ignoring case.
        /// The previous selection is kept if it is still listed; otherwise the first file is
        /// selected. A null or empty category, or one with no matching files, leaves the list
        /// empty, and in those cases the selected-template text is not updated.
        /// </summary>
        private void FilterTemplatesByCategory(string category)
        {
            if (string.IsNullOrEmpty(category))
            {
                TemplateComboBox.Items.Clear();
                return;
            }

            // Read before Clear, because clearing the items also drops the selection.
            var currentSelected = TemplateComboBox.SelectedItem?.ToString();

            TemplateComboBox.Items.Clear();

            var files = _allTemplateFiles
                .Where(f => string.Equals(GetTemplateCategory(f), category, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (files.Count == 0)
                return;

            foreach (var f in files)
                TemplateComboBox.Items.Add(f);

            if (!string.IsNullOrEmpty(currentSelected) && files.Contains(currentSelected))
                TemplateComboBox.SelectedItem = currentSelected;
            else
                TemplateComboBox.SelectedIndex = 0;

            UpdateSelectedTemplateText();
        }

    /// <summary>
    ///  刷新模板列表，保持当前选中状态
    /// </summary>
    private async Task RefreshTemplatesAsync()
    {
        // The previous flag value is saved and restored in finally, so a refresh that runs during
        // a load doesn't end the load's suppression early.
        bool wasInitializing = _isInitializing;
        _isInitializing = true;
        System.Diagnostics.Stopwatch scanWatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var templateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
            // A missing folder is created, and the refresh stops there, keeping the current lists
            // as they are.
            if (!Directory.Exists(templateDir))
            {
                Directory.CreateDirectory(templateDir);
                return;
            }

            // Both selections are captured before the scan so they can be restored afterwards.
            var currentCategory = CategoryComboBox.SelectedItem?.ToString();
            var currentTemplate = TemplateComboBox.SelectedItem?.ToString();

            List<string> allFiles = await Task.Run(() =>
            {
                HashSet<string> hiddenTemplates = TemplateLibraryWindow.GetHiddenTemplateNames();
            return EnumerateTemplateFiles(templateDir)
                        .Distinct()
                        .Where(f => !hiddenTemplates.Contains(f))
                        .OrderBy(x => x)
                        .ToList();
            });
            // The scan was awaited off the UI thread; if the application started closing in the
            // meantime, the combo boxes are left untouched.
            if (_isApplicationClosing)
            {
                return;
            }

            _allTemplateFiles = allFiles;

            var categories = _allTemplateFiles
                .Select(GetTemplateCategory)
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            CategoryComboBox.Items.Clear();
            foreach (var c in categories)
                CategoryComboBox.Items.Add(c);

            // Category priority: the previously selected category, then "普通", then the first in
            // sorted order.
            if (!string.IsNullOrEmpty(currentCategory) && categories.Contains(currentCategory))
                CategoryComboBox.SelectedItem = currentCategory;
            else if (categories.Contains("普通"))
                CategoryComboBox.SelectedItem = "普通";
            else if (CategoryComboBox.Items.Count > 0)
                CategoryComboBox.SelectedIndex = 0;

            var finalCategory = CategoryComboBox.SelectedItem?.ToString();
            FilterTemplatesByCategory(finalCategory);

            // The previously selected template is selected again when it still appears in the
            // filtered list.
            if (!string.IsNullOrEmpty(currentTemplate) &&
                TemplateComboBox.Items.Contains(currentTemplate))
                TemplateComboBox.SelectedItem = currentTemplate;

            UpdateSelectedTemplateText();
            // When nothing is selected, the last remembered file name is kept rather than cleared.
            _lastSelectedTemplateFileName = TemplateComboBox.SelectedItem?.ToString() ?? _lastSelectedTemplateFileName;
            scanWatch.Stop();
            PerformanceDiagnostics.Record("template.main_catalog.refresh", scanWatch.ElapsedMilliseconds, Dispatcher, "files=" + allFiles.Count.ToString() + " uiBind=true");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"刷新模板列表失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isInitializing = wasInitializing;
        }
    }

    /// <summary>
    /// Lists template files under templateDir as paths relative to it. Only .html and .tpl files
    /// are taken, searched recursively. Any path with a Previews segment is excluded, and so are
    /// files that RetiredCajaBuiltinTemplatePolicy excludes. Duplicates that differ only in case
    /// are removed and the result is sorted. A blank or missing directory gives an empty list.
    /// </summary>
    private static List<string> EnumerateTemplateFiles(string templateDir)
    {
        if (string.IsNullOrWhiteSpace(templateDir) || !Directory.Exists(templateDir))
        {
            return new List<string>();
        }

        char[] separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        // Trailing separators are trimmed so that Length + 1 skips exactly one separator: root
        // "C:\App\Templates" and file "C:\App\Templates\a.html" give "a.html".
        string normalizedRoot = templateDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return Directory.EnumerateFiles(templateDir, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase))
            .Where(path => !path.Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Any(part => string.Equals(part, "Previews", StringComparison.OrdinalIgnoreCase)))
            .Select(path => path.Substring(normalizedRoot.Length + 1))
            .Where(path => !path.EndsWith(".metadata.json", StringComparison.OrdinalIgnoreCase))
            .Where(path => !RetiredCajaBuiltinTemplatePolicy.ShouldExcludeFromTemplateLibrary(Path.Combine(templateDir, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path)
            .ToList();
    }

        /// <summary>
        /// The catalog is scanned again each time the drop-down opens, so files added on disk
        /// appear without a restart. RefreshTemplatesAsync catches its own exceptions.
        /// </summary>
        private async void TemplateComboBox_DropDownOpened(object sender, EventArgs e)
        {
            await RefreshTemplatesAsync();
        }

        /// <summary>
        /// Ignored while a load or refresh is running, because those set the selection themselves
        /// and filter explicitly.
        /// </summary>
        private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            if (CategoryComboBox.SelectedItem == null) return;
            string category = CategoryComboBox.SelectedItem.ToString();
            if (string.IsNullOrEmpty(category)) return;

            FilterTemplatesByCategory(category);
        }

        /// <summary>
        /// Opens the template library as a modal dialog. After it closes, the current template's
        /// preview edits and element transforms are synced back and its layout memory is saved,
        /// whether or not a new template was chosen. This must happen before
        /// SelectTemplateFromLibraryAsync, which clears _currentTemplateFileName. A template counts
        /// as chosen only when the dialog returns true with a non-blank file name.
        /// </summary>
        private async void TemplateLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string templateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
                SourceProfile selectedProfile = _sourceProfileStore.GetSelectedProfile();
                Product firstProduct = _cart.FirstOrDefault()?.Product;
                System.Diagnostics.Stopwatch openWatch = System.Diagnostics.Stopwatch.StartNew();
                TemplateLibraryWindow window = new TemplateLibraryWindow(
                    templateDir,
                    TemplateComboBox.SelectedItem?.ToString(),
                    TemplateFieldContext.From(selectedProfile?.SourceType ?? ProductSourceType.Unknown, firstProduct))
                {
                    Owner = this,
                    ShowInTaskbar = false
                };
                // Timed only once: the stopwatch stops at the first ContentRendered, and later
                // events return early.
                window.ContentRendered += (s, args) =>
                {
                    if (!openWatch.IsRunning)
                    {
                        return;
                    }

                    openWatch.Stop();
                    PerformanceDiagnostics.Record(
                        "template.library.open_to_contentRendered",
                        openWatch.ElapsedMilliseconds,
                        Dispatcher,
                        "files=" + (_allTemplateFiles?.Count ?? 0).ToString());
                };

                bool? result = window.ShowDialog();
                bool applied = result == true && !string.IsNullOrWhiteSpace(window.SelectedTemplateFileName);

                // Only possible when a template is loaded and the WebView is ready, since the
                // edits are read from the live page.
                if (!string.IsNullOrWhiteSpace(_currentTemplateFileName) && webView?.CoreWebView2 != null)
                {
                    await SyncPreviewStyleEditsToCurrentTemplateAsync();
                    List<PosterElementStyleSnapshot> beforeSnapshot = await SyncPreviewPosterElementTransformsAsync();
                    // The page size is clamped to at least 1, as in the patch step.
                    SaveTemplateLayoutMemory(_currentTemplateFileName, beforeSnapshot, Math.Max(1, _currentPreviewPageSize));
                }

                if (applied)
                {
                    await SelectTemplateFromLibraryAsync(window.SelectedTemplateFileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开模板库失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects a template chosen in the library in both combo boxes and makes the preview
        /// reload. The catalog is scanned again only when the file isn't already listed. Setting
        /// the category fires SelectionChanged, which filters unless _isInitializing is true; the
        /// explicit filter below covers the case where the template still isn't listed. A blank
        /// name does nothing.
        /// </summary>
        private async Task SelectTemplateFromLibraryAsync(string templateFileName)
        {
            if (string.IsNullOrWhiteSpace(templateFileName))
            {
                return;
            }

            if (_allTemplateFiles == null || !_allTemplateFiles.Contains(templateFileName))
            {
                await RefreshTemplatesAsync();
            }

            string category = GetTemplateCategory(templateFileName);
            if (!string.IsNullOrWhiteSpace(category) && CategoryComboBox.Items.Contains(category))
            {
                CategoryComboBox.SelectedItem = category;
            }

            if (!TemplateComboBox.Items.Contains(templateFileName))
            {
                FilterTemplatesByCategory(category);
            }

            if (TemplateComboBox.Items.Contains(templateFileName))
            {
                TemplateComboBox.SelectedItem = templateFileName;
            }

            HandleSelectedTemplateChanged(templateFileName);
            UpdateSelectedTemplateText();
            TemplateLibraryWindow.RecordTemplateUse(templateFileName);

            // Clearing the current-template fields and invalidating the snapshot forces the next
            // preview to load the selected template from scratch. The update is scheduled only
            // when the preview tab is showing.
            _currentCleanTemplate = string.Empty;
            _currentTemplateFileName = string.Empty;
            _currentTemplateLayoutMemory = null;
            _lastPreviewHtml = string.Empty;
            _previewSnapshotValid = false;
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                SchedulePreviewUpdate(delayMs: 10);
            }
        }

        /// <summary>
        /// Derives a template's category from its path. A UserTemplates segment anywhere in the
        /// path gives "我的模板". Otherwise the category is the text before the first underscore of the
        /// file name, so "普通_红色.html" gives "普通". With no underscore, or one at the start, the
        /// whole file name including its extension is returned, such as "Sale.html". A blank input
        /// gives an empty string.
        /// </summary>
        private static string GetTemplateCategory(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "";
            }

            string name = Path.GetFileName(fileName);

            bool isUserTemplate = fileName
                .Split(new[] { '\\', '/' })
                .Any(x => string.Equals(
                 x,
                "UserTemplates",
                StringComparison.OrdinalIgnoreCase));

            if (isUserTemplate)
            {
                return "我的模板";
            }

            int index = name.IndexOf('_');
            if (index <= 0)
            {
                return name;
            }

            return name.Substring(0, index);
        }

        /// <summary>
        /// Shows the selected template's name without its extension. When the combo box has no
        /// selection, it falls back to the current template file, or to the placeholder text when
        /// there is none.
        /// </summary>
        private void UpdateSelectedTemplateText()
        {
            if (SelectedTemplateText == null)
            {
                return;
            }

            string selectedTemplate = TemplateComboBox?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selectedTemplate))
            {
                SelectedTemplateText.Text = string.IsNullOrWhiteSpace(_currentTemplateFileName)
                    ? "未选择模板"
                    : Path.GetFileNameWithoutExtension(_currentTemplateFileName);
                return;
            }

            SelectedTemplateText.Text = Path.GetFileNameWithoutExtension(selectedTemplate);
        }

        /// <summary>
        /// Shows the progress overlay and hides the WebView behind it. A null progress makes the
        /// bar indeterminate and blanks the percentage. Values are clamped to 0 to 100 and rounded
        /// with Math.Round's default round-half-to-even, so 123.6 shows "100%", 42.5 shows "42%"
        /// and -5 shows "0%". Any detail line is cleared on each call.
        /// </summary>
        private void ShowPreviewProgress(string text, double? progress = null)
        {
            if (PreviewProgressOverlay == null) return;
            PreviewProgressText.Text = string.IsNullOrWhiteSpace(text) ? "正在生成实时预览..." : text;
            if (PreviewProgressBar != null)
            {
                PreviewProgressBar.IsIndeterminate = !progress.HasValue;
                if (progress.HasValue)
                {
                    PreviewProgressBar.Value = Math.Max(0, Math.Min(100, progress.Value));
                }
            }

            if (PreviewProgressPercentText != null)
            {
                PreviewProgressPercentText.Text = progress.HasValue
                    ? Math.Round(Math.Max(0, Math.Min(100, progress.Value))).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"
                    : "";
            }

            ShowPreviewProgressDetail(null);
            if (webView != null) webView.Visibility = Visibility.Hidden;
            PreviewProgressOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The detail line is collapsed when blank, so an empty line takes no space in the overlay.
        /// </summary>
        private void ShowPreviewProgressDetail(string detail)
        {
            if (PreviewProgressDetailText == null)
            {
                return;
            }

            PreviewProgressDetailText.Text = detail ?? "";
            PreviewProgressDetailText.Visibility = string.IsNullOrWhiteSpace(detail)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    
    #endregion
    }
}
