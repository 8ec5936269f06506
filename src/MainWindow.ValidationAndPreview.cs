/*
 * Checks the selected cart items before printing or previewing for a missing image, a missing
 * price and, optionally, a blurry or small image, and turns the findings into a grouped warning
 * dialog. It also drives the live poster preview in WebView2. UpdatePreview uses the busy and
 * suppress flags plus a snapshot of _previewStateVersion to drop stale renders and queue a rerun
 * through SchedulePreviewUpdate. It loads and saves the date-label mode and text through
 * AppConfig, and each change schedules a debounced preview refresh. Per-template layout memory is
 * read from JSON files whose names come from the template file name and its hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Xps;
using System.Text.RegularExpressions;
using ImageMagick;
using System.Windows.Xps.Packaging;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Shell;
using System.Windows.Media.Animation;


namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
/// <summary>
/// Returns null for a null state; otherwise builds two lines of text: completed over total, then
/// the counts of cache hits, newly processed, in-progress and failed images.
/// </summary>
private static string FormatImageBatchProgress(WPFPasterEditor.ImagePipeline.ImageBatchProgress state)
{
    if (state == null) return null;
    var text = new StringBuilder();
        text.Append("已完成：").Append(state.Completed).Append(" / ").Append(state.Total);
        text.Append('\n');
        text.Append("缓存命中 ").Append(state.CacheHits);
        text.Append(" · 新处理 ").Append(state.Processed);
        text.Append(" · 处理中 ").Append(state.InProgress);
        text.Append(" · 失败 ").Append(state.Failed);
    return text.ToString();
}
/// <summary>
/// Shows progress only while the preview tab is selected, or when the tab control does not exist.
/// Awaiting an empty operation at Render priority lets the overlay repaint before the caller starts
/// its next long step.
/// </summary>
private async Task UpdatePreviewProgressAsync(string text, double progress)
{
    if (MainTabControl != null && MainTabControl.SelectedItem != PreviewTabItem) return;
    ShowPreviewProgress(text, progress);
    await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
}
/// <summary>
/// Runs from UpdatePreview's finally block, so the overlay is collapsed and the WebView shown again
/// even after an early return or an exception.
/// </summary>
private void HidePreviewProgress()
{
    if (PreviewProgressOverlay != null)
        PreviewProgressOverlay.Visibility = Visibility.Collapsed;
    if (webView != null)
        webView.Visibility = Visibility.Visible;
}
/// <summary>
/// Validation covers only the cart items that are currently selected.
/// </summary>
private List<CartItem> GetItemsForPosterValidation()
        {
            return CartItemCollection.GetSelected(_cart);
        }
        /// <summary>
        /// Returns true when the caller may proceed. With suppressDuplicate, an issue set identical
        /// to the last one shown returns true without a dialog. For example, a refresh that sees
        /// the same "no-image:123" issue twice warns only the first time.
        /// </summary>
        private bool ShowPosterValidationPrompt(
            string actionName,
            List<CartItem> items,
            bool askToContinue,
            bool suppressDuplicate,
            bool checkBlur)
        {
            var issues = BuildPosterValidationIssues(items, checkBlur);
            if (issues.Count == 0)
            {
                if (suppressDuplicate)
                {
                    // Clearing the remembered signature means the same issues appearing again
                    // later are reported again instead of being treated as already seen.
                    _lastPreviewValidationSignature = string.Empty;
                }
                return true;
            }

            // The signature follows item order, e.g. "no-image:123|no-price:123", so the same
            // issues in a different order count as a new set.
            var signature = string.Join("|", issues.Select(x => x.Key));
            if (suppressDuplicate && string.Equals(signature, _lastPreviewValidationSignature, StringComparison.Ordinal))
            {
                return true;
            }
            if (suppressDuplicate)
            {
                _lastPreviewValidationSignature = signature;
            }

            var message = BuildPosterValidationMessage(actionName, issues);
            // Without a question the dialog is informational only, and the method returns true
            // once it is dismissed.
            if (!askToContinue)
            {
                MessageBox.Show(message, actionName + "检查提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            // Only a Yes answer continues. The question always asks about continuing to print,
            // whatever actionName is.
            return MessageBox.Show(
                message + "\n\n是否继续打印？",
                actionName + "检查提示",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Items with a null Product are skipped. Each remaining item can add up to three issues:
        /// image, price and blur. Keys carry the barcode, so two items with the same barcode
        /// produce equal keys.
        /// </summary>
        private List<PosterValidationIssue> BuildPosterValidationIssues(List<CartItem> items, bool checkBlur)
        {
            var issues = new List<PosterValidationIssue>();
            if (items == null || items.Count == 0)
            {
                return issues;
            }

            // The connection string is read once and reused for every image lookup in this pass.
            var connStr = GetActiveConnectionString();
            // The case-insensitive set limits blur analysis to the first item for each barcode.
            // Items with a blank barcode are never blur-checked.
            var blurChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items.Where(x => x?.Product != null))
            {
                var barcode = item.Product.Barcode ?? "";
                // The name falls back to the barcode. For example, name "Milk" with barcode "123"
                // becomes "Milk (123)", and a blank barcode leaves just the name.
                var displayName = string.IsNullOrWhiteSpace(item.Product.Name) ? barcode : item.Product.Name;
                var productDisplay = string.IsNullOrWhiteSpace(barcode) ? displayName : displayName + " (" + barcode + ")";

                if (!HasUsablePosterImage(item, connStr))
                {
                    issues.Add(new PosterValidationIssue("no-image:" + barcode, "无图片", productDisplay));
                }

                // Flagged only when all three prices are zero or negative; any one positive price
                // is enough to pass.
                if (item.SalePrice <= 0m && item.HuiPrice <= 0m && item.OriginalPrice <= 0m)
                {
                    issues.Add(new PosterValidationIssue("no-price:" + barcode, "无价格", productDisplay));
                }

                if (checkBlur && !string.IsNullOrWhiteSpace(barcode) && blurChecked.Add(barcode))
                {
                    // The bytes are decoded here just for the quality check; an empty result gives
                    // an empty warning and adds no issue.
                    var imageData = GetPosterImageBytesForValidation(item, connStr);
                    var blurWarning = AnalyzePosterImageQuality(imageData);
                    if (!string.IsNullOrWhiteSpace(blurWarning))
                    {
                        issues.Add(new PosterValidationIssue("blur:" + barcode, "图片疑似模糊", productDisplay + " - " + blurWarning));
                    }
                }
            }

            return issues;
        }
        /// <summary>
        /// Cheap checks come first: an image URL, base64 text or any of the three image flags
        /// counts as usable. Only when none of these is set are the image bytes actually loaded.
        /// </summary>
        private bool HasUsablePosterImage(CartItem item, string connStr)
        {
            if (item?.Product == null) return false;
            if (!string.IsNullOrWhiteSpace(item.Product.ImageUrl)) return true;
            if (!string.IsNullOrWhiteSpace(item.Product.ImageBase64)) return true;
            if (item.Product.HasImage || item.Product.HasLocalImage || item.Product.HasLanImage) return true;
            var imageData = GetPosterImageBytesForValidation(item, connStr);
            if (imageData != null && imageData.Length > 0) return true;
            return false;
        }
        /// <summary>
        /// Tries the item's effective image data first, then a data URI in ImageBase64, decoding
        /// the text after its first comma. Base64 without the "data:image" prefix is ignored. Any
        /// exception, such as malformed base64, yields null.
        /// </summary>
        private byte[] GetPosterImageBytesForValidation(CartItem item, string connStr)
        {
            try
            {
                var imageData = item.GetEffectiveImageData(connStr);
                if (imageData != null && imageData.Length > 0) return imageData;
                var base64 = item.Product?.ImageBase64;
                if (!string.IsNullOrWhiteSpace(base64) && base64.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = base64.IndexOf(',');
                    if (idx >= 0) return Convert.FromBase64String(base64.Substring(idx + 1));
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// An empty string means no warning, and that includes images that cannot be decoded,
        /// because the catch swallows the error.
        /// </summary>
        private string AnalyzePosterImageQuality(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) return "";
            try
            {
                using (var ms = new MemoryStream(imageData))
                using (var bitmap = new System.Drawing.Bitmap(ms))
                {
                    // Below 220 px in either dimension the size is reported and the sharpness test
                    // is skipped. For example, 200x500 gives "分辨率偏低 200x500".
                    if (bitmap.Width < 220 || bitmap.Height < 220)
                    {
                        return string.Format("分辨率偏低 {0}x{1}", bitmap.Width, bitmap.Height);
                    }

                    var laplacianVariance = CalculateLaplacianVariance(bitmap);
                    // A variance of exactly 0, from a flat sample or from no samples at all, is
                    // not flagged; only values strictly between 0 and 18 are.
                    if (laplacianVariance > 0 && laplacianVariance < 18)
                    {
                        return "清晰度偏低";
                    }
                }
            }
            catch
            {
            }
            return "";
        }
        /// <summary>
        /// Samples a centred window of at most 360x360 on a 3-pixel grid and applies a 4-neighbour
        /// Laplacian with a spacing of 3 pixels. The loop bounds keep every neighbour inside the
        /// window, so GetPixel stays in range. For example, a 1000x800 image gives startX 320 and
        /// startY 220, and y runs from 223 while it is below 577.
        /// </summary>
        private double CalculateLaplacianVariance(System.Drawing.Bitmap bitmap)
        {
            var width = Math.Min(bitmap.Width, 360);
            var height = Math.Min(bitmap.Height, 360);
            var startX = Math.Max(0, (bitmap.Width - width) / 2);
            var startY = Math.Max(0, (bitmap.Height - height) / 2);
            var step = 3;
            var values = new List<double>();
            for (var y = startY + step; y < startY + height - step; y += step)
            {
                for (var x = startX + step; x < startX + width - step; x += step)
                {
                    // Four times the centre minus the four neighbours is 0 on a uniform area;
                    // edges give large positive or negative values, which raises the variance.
                    var center = GetGray(bitmap.GetPixel(x, y)) * 4d;
                    var neighbors = GetGray(bitmap.GetPixel(x - step, y))
                                  + GetGray(bitmap.GetPixel(x + step, y))
                                  + GetGray(bitmap.GetPixel(x, y - step))
                                  + GetGray(bitmap.GetPixel(x, y + step));
                    values.Add(center - neighbors);
                }
            }

            if (values.Count == 0) return 0;
            var avg = values.Average();
            // Population variance, divided by Count; a blurred image gives responses near the mean
            // and so a low value.
            var variance = values.Sum(v => Math.Pow(v - avg, 2)) / values.Count;
            return variance;
        }
        private double GetGray(System.Drawing.Color color)
        {
            // Luma weights that sum to 1, so the result stays within 0–255.
            return color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
        }
        /// <summary>
        /// GroupBy keeps the order in which issue types first appear. Each group lists at most six
        /// entries plus a remainder line. For example, nine no-image issues list six and then "还有 3
        /// 个...". Trim removes the trailing blank line.
        /// </summary>
        private string BuildPosterValidationMessage(string actionName, List<PosterValidationIssue> issues)
        {
            var sb = new StringBuilder();
            sb.AppendLine(actionName + "前发现以下问题：");
            sb.AppendLine();

            var groups = issues.GroupBy(x => x.Type);
            foreach (var group in groups)
            {
                sb.AppendLine(group.Key + "：");
                foreach (var item in group.Take(6))
                {
                    sb.AppendLine(" - " + item.Display);
                }
                if (group.Count() > 6)
                {
                    sb.AppendLine(" - 还有 " + (group.Count() - 6).ToString() + " 个...");
                }
                sb.AppendLine();
            }

            sb.AppendLine("建议先修正后再打印，避免浪费纸张和墨水。");
            return sb.ToString().Trim();
        }
        /// <summary>
        /// With nothing selected, or no Tag, the tag is null, and FechaTextFormatter.ParseMode
        /// decides the resulting mode.
        /// </summary>
        private FechaMode GetSelectedFechaMode()
        {
            var tag = (FechaModeComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            return FechaTextFormatter.ParseMode(tag);
        }

        /// <summary>
        /// Matches the item whose Tag equals the enum name, ignoring case. If no item matches, the
        /// current selection is left unchanged.
        /// </summary>
        private void SelectFechaMode(FechaMode mode)
        {
            if (FechaModeComboBox == null) return;
            var modeName = mode.ToString();
            var item = FechaModeComboBox.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(candidate => string.Equals(candidate.Tag?.ToString(), modeName, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                FechaModeComboBox.SelectedItem = item;
            }
        }

        /// <summary>
        /// The date-range panel shows only for DateRange and the custom text box only for
        /// CustomText. The mode selector is enabled only while the show checkbox is checked.
        /// </summary>
        private void UpdateFechaEditorVisibility()
        {
            var mode = GetSelectedFechaMode();
            if (FechaDateRangePanel != null)
            {
                FechaDateRangePanel.Visibility = mode == FechaMode.DateRange ? Visibility.Visible : Visibility.Collapsed;
            }
            if (FechaCustomTextBox != null)
            {
                FechaCustomTextBox.Visibility = mode == FechaMode.CustomText ? Visibility.Visible : Visibility.Collapsed;
            }
            if (FechaModeComboBox != null)
            {
                FechaModeComboBox.IsEnabled = ShowFechaCheckBox?.IsChecked == true;
            }
        }

        /// <summary>
        /// If loading fails, falls back to DateRange and the default custom text. Setting the
        /// selection and the text can raise the change handlers, which save only while
        /// _isInitializing is false.
        /// </summary>
        private void LoadFechaSettings()
        {
            try
            {
                var config = AppConfig.Load();
                SelectFechaMode(FechaTextFormatter.ParseMode(config.PosterFechaMode));
                FechaCustomTextBox.Text = config.PosterFechaCustomText ?? "OFERTA ESPECIAL";
            }
            catch (Exception)
            {
                SelectFechaMode(FechaMode.DateRange);
                FechaCustomTextBox.Text = "OFERTA ESPECIAL";
            }
            UpdateFechaEditorVisibility();
        }

        /// <summary>
        /// Loads the whole config, changes the two date-label fields and saves it back, so other
        /// settings are kept. Save failures are ignored.
        /// </summary>
        private void SaveFechaSettings()
        {
            try
            {
                var config = AppConfig.Load();
                config.PosterFechaMode = GetSelectedFechaMode().ToString();
                config.PosterFechaCustomText = FechaCustomTextBox?.Text ?? "";
                AppConfig.Save(config);
            }
            catch (Exception)
            {
                // ignore persistence failures
            }
        }

        /// <summary>
        /// Visibility is updated before saving, and the preview refresh is scheduled last.
        /// </summary>
        private void FechaModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFechaEditorVisibility();
            if (!_isInitializing) SaveFechaSettings();
            AnyFieldChanged(sender, e);
        }

        private void FechaCustomTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitializing) SaveFechaSettings();
            AnyFieldChanged(sender, e);
        }

        /// <summary>
        /// Toggling the checkbox refreshes visibility and the preview but does not itself persist
        /// the date-label settings.
        /// </summary>
        private void ShowFechaCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateFechaEditorVisibility();
            AnyFieldChanged(sender, e);
        }
        // 通用字段变更事件（任何输入改变时触发预览更新）
        private void AnyFieldChanged(object sender, RoutedEventArgs e)
        {
            // Schedules a 700 ms refresh. It is skipped while a render is running, because
            // UpdatePreview sets both _suppressPreviewUpdate and _isUpdatingPreview for its whole
            // duration.
            if (_isWebViewReady && !_suppressPreviewUpdate && !_isUpdatingPreview)
            {
                SchedulePreviewUpdate(700, true);
            }
        }


        /// <summary>
        /// Empties every product and store input and resets both dates to null.
        /// </summary>
        private void ClearAllPanelFields()
        {
            supermarketTb.Clear();
            specificationTb.Clear();
            productNameTb.Clear();
            originalPriceTb.Clear();
            salePriceTb.Clear();
            addressTb.Clear();
            businessHoursTb.Clear();
            phoneTb.Clear();
            imageUrlTb.Clear();
            barcodeTb.Clear();  // 可选：清空条码输入框
            startDate.SelectedDate = null;
            endDate.SelectedDate = null;
            barcodeTb.Clear();
            huiPriceContTb.Clear();
            huiPriceTb.Clear();
        }

       /// <summary>
       /// Entry point for a full preview refresh, run on the UI thread. A call made while a render
       /// is in progress only sets _previewUpdatePending, and the finally block reschedules it.
       /// After each long await the version snapshot is compared again; if it changed, the result
       /// is discarded and another render is queued.
       /// </summary>
       private async void UpdatePreview()
{
    if (_isApplicationClosing || _suppressPreviewUpdate) return;

    if (!_isWebViewReady || webView?.CoreWebView2 == null)
    {
       // Records that a refresh is owed until the WebView is ready.
       _previewRefreshRequested = true;
       return;
    }

    if (_isUpdatingPreview)
    {
        _previewUpdatePending = true;
        return;
    }

    _isUpdatingPreview = true;
    // Suppressing updates here stops field-change events raised during the render from scheduling
    // another render.
    _suppressPreviewUpdate = true;
    _suppressNavigation = true;

    // The version is read once; any later mismatch means the inputs changed while this render was
    // running.
    int renderVersion = Volatile.Read(ref _previewStateVersion);
    var renderWatch = Stopwatch.StartNew();
    int htmlLength = 0;
    bool latestStateRendered = false;
    try
    {
        bool isSelectedTemplateAlreadyLoaded = IsSelectedTemplateLoadedForPreview();
        bool hasWorkingTemplate = !string.IsNullOrWhiteSpace(_currentCleanTemplate);

        // 选择器或模板上下文已经变化时，旧编辑 HTML 只能作为渲染缓存，
        // 不能再作为新模板/新商品的上下文基础。
        if (!isSelectedTemplateAlreadyLoaded)
        {
            // A different template is selected but a working template exists. Clearing the cached
            // HTML and the snapshot forces the full render below instead of treating old output as
            // current.
            if (hasWorkingTemplate)
            {
                _lastPreviewHtml = string.Empty;
                _previewSnapshotValid = false;
            }
            else
            {
                // With no working template, the selected one is loaded first; if that fails the
                // method returns, and the finally block still cleans up.
                await UpdatePreviewProgressAsync("正在准备实时预览...", 8);
                await UpdatePreviewProgressAsync("正在读取海报模板...", 16);
                if (!LoadSelectedTemplateForPreview())
                {
                    return;
                }
            }
        }

        // 已加载模板或当前工作模板参与渲染前，先收集用户当前对工作模板的
        // 编辑。这样防抖刷新、模板往返切换和增量刷新都会复用这份单份上下文。
        if (isSelectedTemplateAlreadyLoaded || hasWorkingTemplate)
        {
            // Live style and store-name edits are folded into the working template before the
            // incremental attempt, so later renders keep them.
            await SyncPreviewStyleEditsToCurrentTemplateAsync();
            await SyncTemplateElementStyleEditsFromPreviewAsync();
            var incrementalResult = await TryApplyIncrementalPreviewUpdateAsync();
            // Any result other than NotApplicable means the incremental path handled this refresh,
            // so the full render is skipped.
            if (incrementalResult != IncrementalPreviewUpdateResult.NotApplicable)
            {
                latestStateRendered = renderVersion == Volatile.Read(ref _previewStateVersion);
                return;
            }
        }

        // Stops before the expensive full render if the app is closing or the inputs changed
        // during the sync steps.
        if (_isApplicationClosing || renderVersion != Volatile.Read(ref _previewStateVersion))
        {
            _previewUpdatePending = true;
            return;
        }

        await UpdatePreviewProgressAsync("正在准备实时预览...", 24);
        await UpdatePreviewProgressAsync("正在准备商品图片...", 30);
        // 使用当前工作模板（可能已被编辑）重新渲染
        var renderedHtml = await BuildFullPosterPreviewHtmlAsync(true);
        htmlLength = renderedHtml?.Length ?? 0;
        if (_isApplicationClosing || renderVersion != Volatile.Read(ref _previewStateVersion))
        {
            _previewUpdatePending = true;
            return;
        }
        // Identical HTML skips writing and navigating; only the snapshot is refreshed.
        if (string.Equals(renderedHtml, _lastPreviewHtml, StringComparison.Ordinal))
        {
            CapturePreviewSnapshot();
            await UpdatePreviewProgressAsync("实时预览已是最新", 100);
            latestStateRendered = true;
            return;
        }

        await UpdatePreviewProgressAsync("正在写入预览内容...", 86);

        // 写入临时 HTML 并导航到它
        string previewUri = SavePreviewHtmlToTempFile(renderedHtml);
        // Set before navigating and cleared only once editing is enabled or an exception occurs,
        // so it stays true when navigation does not complete.
        _pendingPreviewEditingInjection = true;
        await UpdatePreviewProgressAsync("正在加载实时预览...", 90);
        var navigationWatch = Stopwatch.StartNew();
        bool navigationCompleted = await NavigatePreviewHtmlAsync(previewUri);
        navigationWatch.Stop();
        PerformanceDiagnostics.Record(
            "webview2.preview_navigation",
            navigationWatch.ElapsedMilliseconds,
            Dispatcher,
            "completed=" + (navigationCompleted ? "true" : "false") + " htmlChars=" + htmlLength);
        if (_isApplicationClosing || renderVersion != Volatile.Read(ref _previewStateVersion))
        {
            _previewUpdatePending = true;
            return;
        }

        // The cache is updated only after navigation, and only if the render is still current.
        _lastPreviewHtml = renderedHtml; // 更新缓存
        CapturePreviewSnapshot();
        if (navigationCompleted)
        {
            await UpdatePreviewProgressAsync("正在启用预览编辑...", 96);
            await EnablePosterPreviewEditingAsync();
            _pendingPreviewEditingInjection = false;
        }
        await UpdatePreviewProgressAsync("实时预览加载完成", 100);
        // A short pause keeps the 100% state visible before the finally block hides the overlay.
        await Task.Delay(80);
        latestStateRendered = renderVersion == Volatile.Read(ref _previewStateVersion);
    }
    catch (Exception ex)
    {
        _pendingPreviewEditingInjection = false;
        System.Diagnostics.Debug.WriteLine("UpdatePreview error: " + ex);
    }
    finally
    {
        HidePreviewProgress();
        _suppressPreviewUpdate = false;
        _suppressNavigation = false;
        _isUpdatingPreview = false;
        // Checked even after an exception or an early return, so edits made during the render are
        // never dropped.
        if (renderVersion != Volatile.Read(ref _previewStateVersion))
        {
            _previewUpdatePending = true;
        }
        renderWatch.Stop();
        PerformanceDiagnostics.Record(
            "preview.render.total",
            renderWatch.ElapsedMilliseconds,
            Dispatcher,
            "version=" + renderVersion + " latest=" + (latestStateRendered ? "true" : "false")
            + " htmlChars=" + htmlLength);
        // The pending rerun uses a short 80 ms delay rather than the 700 ms typing debounce.
        if (_previewUpdatePending && !_isApplicationClosing)
        {
            _previewUpdatePending = false;
            SchedulePreviewUpdate(80, true);
        }
    }
}

        /// <summary>
        /// Copies the live page's style elements back into the working template by position: the
        /// nth template style block is replaced by the nth live one. The screen-only preview style
        /// is excluded by its id. If the page has fewer blocks than the template, nothing changes;
        /// extra live blocks are ignored. Failures are ignored.
        /// </summary>
        private async Task SyncPreviewStyleEditsToCurrentTemplateAsync()
        {
            if (webView?.CoreWebView2 == null || string.IsNullOrEmpty(_currentCleanTemplate))
            {
                return;
            }

            var templateStyleCount = Regex.Matches(
                _currentCleanTemplate,
                @"<style[^>]*>[\s\S]*?</style>",
                RegexOptions.IgnoreCase).Count;
            if (templateStyleCount == 0)
            {
                return;
            }

            try
            {
                const string styleScript = @"
(function(){
  return Array.from(document.querySelectorAll('style'))
    .filter(function(style){
      return style.id !== 'poster-preview-screen-style';
    })
    .map(function(style){
      return style.outerHTML;
    });
})();";

                // ExecuteScriptAsync returns the script result as JSON, and a null result comes
                // back as the text "null".
                var json = await webView.CoreWebView2.ExecuteScriptAsync(styleScript);
                if (string.IsNullOrWhiteSpace(json) || json == "null")
                {
                    return;
                }

                var liveStyles = JsonSerializer.Deserialize<List<string>>(json);
                if (liveStyles == null || liveStyles.Count < templateStyleCount)
                {
                    return;
                }

                int styleIndex = 0;
                _currentCleanTemplate = Regex.Replace(
                    _currentCleanTemplate,
                    @"<style[^>]*>[\s\S]*?</style>",
                    _ => liveStyles[styleIndex++],
                    RegexOptions.IgnoreCase);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the store-name element's computed left, top and font size. Pixels are converted to
        /// millimetres at 96/25.4 ≈ 3.78 px per mm, and font size to points at ×0.75; for example,
        /// 378 px gives 100 mm and 16 px gives 12 pt. Missing keys become NaN or an empty selector
        /// before SaveTemplateElementStyle is called.
        /// </summary>
        private async Task SyncTemplateElementStyleEditsFromPreviewAsync()
        {
            if (webView?.CoreWebView2 == null || string.IsNullOrEmpty(_currentCleanTemplate))
            {
                return;
            }

            try
            {
                const string positionScript = @"
(function(){
  const el = document.querySelector('[data-editable=""store-name""], .store-name, .brand-title.store');
  if (!el) return null;
  const selector = el.getAttribute('data-editable') === 'store-name'
    ? '[data-editable=""store-name""]'
    : (el.classList && el.classList.contains('store-name') ? '.store-name' : '.brand-title.store');
  const pxPerMm = 96 / 25.4;
  const cs = window.getComputedStyle(el);
  const leftPx = parseFloat(cs.left || '0') || 0;
  const topPx = parseFloat(cs.top || '0') || 0;
  const fontPx = parseFloat(cs.fontSize || '0') || 0;
  return {
    selector: selector,
    leftMm: leftPx / pxPerMm,
    topMm: topPx / pxPerMm,
    fontPt: fontPx * 0.75
  };
})();";

                var json = await webView.CoreWebView2.ExecuteScriptAsync(positionScript);
                if (string.IsNullOrWhiteSpace(json) || json == "null")
                {
                    return;
                }

                // With object as the value type, System.Text.Json stores each value as a
                // JsonElement, which is why the GetJsonString and GetJsonDouble helpers convert
                // them.
                var values = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                if (values == null)
                {
                    return;
                }

                string selector = values.TryGetValue("selector", out var selectorValue)
                    ? GetJsonString(selectorValue)
                    : "";
                double left = values.TryGetValue("leftMm", out var leftValue)
                    ? GetJsonDouble(leftValue)
                    : double.NaN;
                double top = values.TryGetValue("topMm", out var topValue)
                    ? GetJsonDouble(topValue)
                    : double.NaN;
                double font = values.TryGetValue("fontPt", out var fontValue)
                    ? GetJsonDouble(fontValue)
                    : double.NaN;

                // 店名预览可能是来自条码库或默认连锁品牌回退，不能把这个
                // 预览时才出现的元素直接保存成模板结构，否则切换商品会串词。
                SaveTemplateElementStyle(selector, left, top, font);
            }
            catch (Exception)
            {
            }
        }


        
        /// <summary>
        /// Layout memory lives in a folder under the application's base directory.
        /// </summary>
        private static string GetTemplateLayoutMemoryDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TemplateLayoutMemory");
        }

        /// <summary>
        /// Builds a per-template file name from the sanitised base name, the first 6 bytes of the
        /// SHA-256 of the lowercased, trimmed name as 12 hex characters, and ".layout.json". Names
        /// that differ only in case map to the same file. A blank name returns an empty string.
        /// </summary>
        private static string GetTemplateLayoutMemoryPath(string templateFileName)
        {
            templateFileName = (templateFileName ?? "").Trim();
            if (String.IsNullOrWhiteSpace(templateFileName)) return "";

            var baseName = Path.GetFileNameWithoutExtension(templateFileName);
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }

            string suffix;
            using (var sha = SHA256.Create())
            {
                // BitConverter gives dash-separated hex such as "AB-CD-…"; the dashes are removed
                // and the result is lowercased.
                suffix = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(templateFileName.ToLowerInvariant())), 0, 6)
                    .Replace("-", "")
                    .ToLowerInvariant();
            }

            return Path.Combine(GetTemplateLayoutMemoryDirectory(), baseName + "." + suffix + ".layout.json");
        }

        /// <summary>
        /// Combines the template file's length and its last-write tick count as "length|ticks"; it
        /// is empty when no template file name is set.
        /// </summary>
        private string GetCurrentTemplateFingerprint()
        {
            if (String.IsNullOrWhiteSpace(_currentTemplateFileName)) return "";
            return _currentTemplateFileLength.ToString(CultureInfo.InvariantCulture)
                + "|" + _currentTemplateLastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when there is no path, the file does not exist, or reading or parsing
        /// fails. Otherwise null lists become empty lists, a blank TemplateFile is filled from the
        /// argument, and PageSize is raised to at least 1, so 0 becomes 1.
        /// </summary>
        private TemplateLayoutMemory LoadTemplateLayoutMemory(string templateFileName)
        {
            var path = GetTemplateLayoutMemoryPath(templateFileName);
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

            try
            {
                var memory = JsonSerializer.Deserialize<TemplateLayoutMemory>(File.ReadAllText(path, Encoding.UTF8));
                if (memory == null) return null;
                if (memory.Elements == null) memory.Elements = new List<TemplateLayoutElementMemory>();
                if (memory.Media == null) memory.Media = new List<TemplateLayoutMediaMemory>();
                if (memory.TextFields == null) memory.TextFields = new List<TemplateCustomTextMemory>();
                memory.TemplateFile = String.IsNullOrWhiteSpace(memory.TemplateFile) ? templateFileName : memory.TemplateFile;
                memory.PageSize = Math.Max(1, memory.PageSize);
                return memory;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
