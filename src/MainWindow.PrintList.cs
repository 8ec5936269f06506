/*
 * Handles the print list side of the main window: edits to cart rows keep the preview and the
 * batch status in step, and checked cart items become one batch HTML document that is printed or
 * exported to PDF. Each cart or selection change drops the cached preview, recomputes the batch
 * status and queues a new preview only while the preview tab is showing.
 * BuildSelectedBatchPrintDocumentAsync validates the selection, pushes any edits made in the
 * preview into the working template, and hands the template plus an image-preparation callback to
 * a batch builder before layering layout memory, element snapshots, address font size and media
 * onto the result. Image preparation fills the shared _imageTempFileCache, keyed by barcode and
 * image source, and both the print and the PDF handlers clear that cache in a finally block once
 * the job ends.
 */
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Markup;
using Path = System.IO.Path;
using Bitmap = System.Drawing.Bitmap;
using FontFamily = System.Windows.Media.FontFamily;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A print count change alters which pages the batch will hold, so the cached preview is
        /// dropped before the status is recomputed. A new render is queued only when the preview
        /// tab is visible, so edits on the print tab do not start background renders.
        /// </summary>
        private void PrintCount_TextChanged(object sender, TextChangedEventArgs e)
        {
            InvalidatePreviewForCartChange();
            UpdateBatchStatus();
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                SchedulePreviewUpdate();
            }
        }

        private void CartPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only text boxes whose DataContext is a CartItem are handled; any other sender
            // returns before status or preview is touched.
            if (!(sender is System.Windows.Controls.TextBox tb) || !(tb.DataContext is CartItem item))
                return;

            UpdateBatchStatus();
            InvalidatePreviewForCartChange();
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                SchedulePreviewUpdate();
            }
            // When the edited row is the product loaded in the editor, its prices and count are
            // copied back into the editor fields so both views agree. The match trims the editor
            // barcode and ignores case, so " 690123 " matches "690123". The "0.##" format drops
            // trailing zeros: 12.00 becomes "12" and 12.50 becomes "12.5". The
            // SchedulePreviewUpdate inside this branch runs whichever tab is active.
            var barcode = barcodeTb?.Text?.Trim();
            if (!string.IsNullOrEmpty(barcode) && string.Equals(barcode, item.Product?.Barcode, StringComparison.OrdinalIgnoreCase))
            {
                originalPriceTb.Text = item.OriginalPrice.ToString("0.##");
                salePriceTb.Text = item.SalePrice.ToString("0.##");
                huiPriceContTb.Text = item.HuiCount.ToString();
                huiPriceTb.Text = item.HuiPrice.ToString("0.##");
                SchedulePreviewUpdate();
            }
        }

        private void CartProductName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Uses the same guard as the price handler: only CartItem-bound text boxes get
            // through.
            if (!(sender is System.Windows.Controls.TextBox tb) || !(tb.DataContext is CartItem item))
                return;

            // On a barcode match the row's BrandName, not Product.Name, is written into the
            // editor's name box.
            var barcode = barcodeTb?.Text?.Trim();
            if (!string.IsNullOrEmpty(barcode) && string.Equals(barcode, item.Product?.Barcode, StringComparison.OrdinalIgnoreCase))
            {
                productNameTb.Text = item.BrandName;
            }

            InvalidatePreviewForCartChange();
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                SchedulePreviewUpdate();
            }
        }

        private void CartEditTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Selecting everything on focus lets a typed value replace the old one.
            if (sender is System.Windows.Controls.TextBox tb)
                tb.SelectAll();
        }

        private void CartEditTextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Once the box already has keyboard focus, clicks pass through so the caret can be
            // placed normally.
            if (!(sender is System.Windows.Controls.TextBox tb) || tb.IsKeyboardFocusWithin)
                return;

            // The first click on an unfocused box is marked handled, so the default caret
            // placement cannot undo the SelectAll that follows.
            e.Handled = true;
            tb.Focus();
            tb.SelectAll();
        }
        /// <summary>
        /// Checking or unchecking a product changes the batch, so it follows the same invalidate,
        /// status and conditional-preview sequence as the count edits.
        /// </summary>
        private void ProductSelectionChanged(object sender, RoutedEventArgs e)
        {
            InvalidatePreviewForCartChange();
            UpdateBatchStatus();
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                SchedulePreviewUpdate();
            }
        }

        private void PrintTab_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateBatchStatus();
        }

        private async void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from selectors nested inside the
            // tabs, so only events raised by the tab control itself are handled.
            if (e.Source != MainTabControl)
                return;

            if (MainTabControl.SelectedItem == PreviewTabItem)
            {
                // The pending refresh timer is stopped so that an update queued earlier cannot run
                // alongside the one decided here.
                _previewRefreshTimer?.Stop();
                // If the cached preview is still valid, switching to the tab only hides the
                // progress bar. Otherwise progress moves through steps 3, 5 and 7 while templates
                // are reloaded and items are validated without asking the user to continue. The
                // preview is then scheduled with the arguments 30 and true.
                if (CanReuseCurrentPreview())
                {
                    HidePreviewProgress();
                    return;
                }

                await UpdatePreviewProgressAsync("正在准备实时预览...", 3);
                await UpdatePreviewProgressAsync("正在刷新模板列表...", 5);
                await RefreshTemplatesAsync();
                await UpdatePreviewProgressAsync("正在检查商品数据...", 7);
                ShowPosterValidationPrompt("实时预览", GetItemsForPosterValidation(), askToContinue: false, suppressDuplicate: false, checkBlur: false);
                SchedulePreviewUpdate(30, true);
            }
            else if (MainTabControl.SelectedItem == PrintTabItem)
            {
                // Leaving for the print tab hides any preview progress left on screen and
                // refreshes the batch status.
                HidePreviewProgress();
                UpdateBatchStatus();
            }
        }

        private void TemplateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo box changes made while _isInitializing is set, or that leave nothing selected,
            // are ignored.
            if (_isInitializing || TemplateComboBox?.SelectedItem == null)
                return;

            string selectedTemplate = TemplateComboBox.SelectedItem.ToString();
            HandleSelectedTemplateChanged(selectedTemplate);
            // Clearing the working template, the file name, the layout memory and the preview
            // snapshot forces the next preview or batch build to reload from the newly chosen
            // file. BuildSelectedBatchPrintDocumentAsync treats a non-empty _currentCleanTemplate
            // as the template to use, so leaving it set would keep printing the old one.
            _currentCleanTemplate = string.Empty;
            _currentTemplateFileName = string.Empty;
            _currentTemplateLayoutMemory = null;
            _lastPreviewHtml = string.Empty;
            _previewSnapshotValid = false;
            UpdateSelectedTemplateText();
            TemplateLibraryWindow.RecordTemplateUse(selectedTemplate);
            if (MainTabControl?.SelectedItem == PreviewTabItem)
            {
                // The refresh is posted to the dispatcher after a 150 ms delay and then scheduled
                // with argument 10, so the selection change finishes handling first.
                Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(150);
                    SchedulePreviewUpdate(10);
                });
            }
        }

        /// <summary>
        /// Gathers the checked cart items, validates them and produces the final batch HTML. Every
        /// abort path shows a message and returns null, and both callers treat null as a cancelled
        /// action. actionName is only used to build those messages and the validation prompt.
        /// </summary>
        private async Task<BatchPrintDocument> BuildSelectedBatchPrintDocumentAsync(string actionName)
        {
            var selectedItems = CartItemCollection.GetSelected(_cart);
            if (selectedItems.Count == 0)
            {
                // An empty selection stops the build here, before any template work is done.
                System.Windows.MessageBox.Show("请至少勾选一个商品进行" + actionName);
                return null;
            }
            if (!ShowPosterValidationPrompt(actionName, selectedItems, true, false, true))
                return null;

            // The combo selection wins, and _currentTemplateFileName is the fallback. The path
            // resolves under the Templates folder of the application base directory and is empty
            // when no name is known.
            string templateFileName = TemplateComboBox?.SelectedItem?.ToString() ?? _currentTemplateFileName;
            string templatePath = string.IsNullOrWhiteSpace(templateFileName)
                ? ""
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", templateFileName);
            // An in-memory template that was already loaded, and possibly edited, in the preview
            // takes priority over the file on disk. For that reason the file existence check below
            // applies only when no working template exists.
            bool hasWorkingTemplate = !string.IsNullOrWhiteSpace(_currentCleanTemplate);
            if (!hasWorkingTemplate && string.IsNullOrWhiteSpace(templateFileName))
            {
                System.Windows.MessageBox.Show("请先选择" + actionName + "模板");
                return null;
            }
            List<PosterElementStyleSnapshot> previewElementSnapshots = null;
            double previewAddressFontPt = double.NaN;
            if (!hasWorkingTemplate && !File.Exists(templatePath))
            {
                System.Windows.MessageBox.Show("模板文件不存在", "错误");
                return null;
            }

            // Preview edits are written back in a fixed order: style edits, element styles,
            // element transforms (their snapshots are kept so they can be reapplied to the batch
            // HTML), then media transforms. Layout memory is then saved for the template file
            // together with the current preview page size.
            if (hasWorkingTemplate)
            {
                await SyncPreviewStyleEditsToCurrentTemplateAsync();
                await SyncTemplateElementStyleEditsFromPreviewAsync();
                previewElementSnapshots = await SyncPreviewPosterElementTransformsAsync();
                await SyncPreviewPosterMediaTransformsAsync();
                if (!string.IsNullOrWhiteSpace(_currentTemplateFileName))
                    SaveTemplateLayoutMemory(_currentTemplateFileName, previewElementSnapshots, _currentPreviewPageSize);

                // The address font size comes from the live preview measurement if it is positive,
                // else from _addressFontPt if that is positive, else NaN. For example, a NaN
                // measurement with _addressFontPt at 9 gives 9, while a 0 measurement with a NaN
                // _addressFontPt gives NaN and the rewrite below is skipped.
                double measuredFontPt = await GetPreviewAddressFontPtAsync();
                previewAddressFontPt = !double.IsNaN(measuredFontPt) && measuredFontPt > 0
                    ? measuredFontPt
                    : !double.IsNaN(_addressFontPt) && _addressFontPt > 0 ? _addressFontPt : double.NaN;
                double applyFontPt = !double.IsNaN(previewAddressFontPt) && previewAddressFontPt > 0 ? previewAddressFontPt : _addressFontPt;
                if (!double.IsNaN(applyFontPt) && applyFontPt > 0)
                {
                    // The size is written twice: as an !important inline style on the address
                    // element, if a selector can be built, and into the .address CSS rule. This
                    // way the font applies whether the template styles that element inline or
                    // through its class.
                    string addressSelector = BuildPosterElementSelector("address");
                    if (!string.IsNullOrWhiteSpace(addressSelector))
                    {
                        _currentCleanTemplate = UpdatePosterElementInlineStyle(_currentCleanTemplate, addressSelector, declarations =>
                        {
                            declarations = UpsertCssDeclaration(declarations, "font-size", FormatCssNumber(applyFontPt) + "pt !important");
                            return declarations;
                        }, false);
                    }
                    _currentCleanTemplate = UpdateCssRuleDeclarations(_currentCleanTemplate, ".address",
                        declarations => ApplyAddressFontDeclarations(declarations, applyFontPt));
                }
            }

            // Source order for the template is the working template, then a .tpl file decrypted
            // through CryptoHelper, then any other file read as UTF-8 text.
            string templateHtml = hasWorkingTemplate
                ? _currentCleanTemplate
                : templateFileName.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase)
                    ? CryptoHelper.DecryptFile(templatePath)
                    : File.ReadAllText(templatePath, Encoding.UTF8);
            // Layout memory is reloaded only when none is cached or the cached one belongs to
            // another template file, compared without case. It stays null when the template file
            // is not on disk.
            if (_currentTemplateLayoutMemory == null ||
                !string.Equals(_currentTemplateLayoutMemory.TemplateFile, templateFileName, StringComparison.OrdinalIgnoreCase))
            {
                _currentTemplateLayoutMemory = File.Exists(templatePath) ? LoadTemplateLayoutMemory(templateFileName) : null;
            }
            // The connection string is read once so that every image load inside the builder
            // callback uses the same one.
            var connStr = GetActiveConnectionString();
            var document = await CreateBatchPrintDocumentBuilder().BuildAsync(
                templateHtml,
                selectedItems,
                false,
                false,
                expandedItems => PreparePrintImageTempFilesAsync(expandedItems, connStr));
            // Post-processing runs in a fixed order, with each step working on the previous
            // result: layout memory sized by the document's page size, then preview element
            // snapshots, then the address font, then poster media.
            document.Html = ApplyTemplateLayoutMemoryToHtml(document.Html, document.PageSize);
            document.Html = ApplyPreviewPosterElementSnapshotsToHtml(document.Html, previewElementSnapshots);
            document.Html = ApplyAddressFontSizeToHtml(document.Html, previewAddressFontPt);
            document.Html = ApplyPosterMediaToHtml(document.Html);
            // This check runs after the build because items can be checked while every print count
            // is zero, which leaves no expanded items.
            if (document.ExpandedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("没有需要" + actionName + "的商品（打印份数均为0）", "提示");
                return null;
            }
            return document;
        }

        private async void PrintBatchButton_Click(object sender, RoutedEventArgs e)
        {
            // The click is tracked before validation, so cancelled or failed attempts are counted
            // too.
            PosterUsageTracker.TrackPrintClick();
            try
            {
                var document = await BuildSelectedBatchPrintDocumentAsync("打印");
                if (document == null)
                    return;

                await PrintHtmlDirectAsync(document.Html, document.PaperSizeName, document.IsLandscape);
            }
            finally
            {
                // The image cache is cleared even when the build returns null or printing fails,
                // so temp image entries from one job are never reused by the next.
                // PrintHtmlDirectAsync reports its own exceptions in a message box.
                _imageTempFileCache?.Clear();
            }
        }

        private async void ExportBatchPdfButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var document = await BuildSelectedBatchPrintDocumentAsync("导出PDF");
                if (document == null)
                    return;

                // Follows the same build-then-clear pattern as printing, but without usage
                // tracking.
                await ExportBatchPdfAsync(document.Html, document.PaperSizeName, document.IsLandscape);
            }
            finally
            {
                _imageTempFileCache?.Clear();
            }
        }

        private async Task PreparePrintImageTempFilesAsync(List<CartItem> expandedItems, string connStr)
        {
            // Each batch starts from a new case-insensitive cache, so images prepared for an
            // earlier job are not reused. This path passes no progress callback and no
            // cancellation.
            _imageTempFileCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            await PreparePosterImageTempFilesAsync(expandedItems, connStr, null, CancellationToken.None);
        }

        /// <summary>
        /// Decides where each item's image comes from. An item already in the cache is skipped, and
        /// a product with an ImageUrl uses that URL directly. An item without a barcode goes to a
        /// synchronous fallback, and every other item becomes a pipeline request. The pipeline
        /// results are then mapped back into _imageTempFileCache.
        /// </summary>
        private async Task PreparePosterImageTempFilesAsync(
            List<CartItem> expandedItems,
            string connStr,
            Func<WPFPasterEditor.ImagePipeline.ImageBatchProgress, Task> progressAsync,
            CancellationToken cancellationToken)
        {
            // A cache created here is kept when the preview path calls this method without
            // PreparePrintImageTempFilesAsync having set one up first.
            if (_imageTempFileCache == null)
                _imageTempFileCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // requestItems keeps the first cart item for each request CacheKey. That item supplies
            // the image bytes, and its cache key receives the result. The added set drops later
            // items that produce the same request key.
            var requestItems = new Dictionary<string, CartItem>(StringComparer.OrdinalIgnoreCase);
            var requests = new List<WPFPasterEditor.ImagePipeline.ProductImageRequest>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fallbackItems = new List<CartItem>();
            foreach (var cartItem in expandedItems ?? new List<CartItem>())
            {
                var product = cartItem?.Product;
                if (product == null)
                    continue;

                string cacheKey = GetImageTempCacheKey(cartItem);
                if (_imageTempFileCache.ContainsKey(cacheKey))
                    continue;

                // A URL already on the product is stored as is, and no bytes are loaded for it.
                if (!string.IsNullOrWhiteSpace(product.ImageUrl))
                {
                    _imageTempFileCache[cacheKey] = product.ImageUrl;
                    continue;
                }

                string barcode = GetPosterImageBarcode(cartItem);
                if (barcode == null)
                {
                    fallbackItems.Add(cartItem);
                    continue;
                }

                var request = new WPFPasterEditor.ImagePipeline.ProductImageRequest
                {
                    Barcode = barcode,
                    Origin = GetProductImageOrigin(cartItem),
                    DisplayName = product.Name
                };

                if (added.Add(request.CacheKey))
                {
                    requests.Add(request);
                    requestItems[request.CacheKey] = cartItem;
                }
            }

            // Items without a barcode all map to an image cache key starting with "unknown", so
            // those with the same source choice share one entry. For example, two barcode-less
            // items with no source selected both use "unknown|auto", and the second one returns
            // early because the key is already present.
            foreach (var cartItem in fallbackItems)
                EnsurePreviewImageTempFileFallback(cartItem, connStr);

            if (requests.Count == 0)
                return;

            // The progress callback's task is discarded rather than awaited, so slow progress
            // reporting does not hold up the pipeline. When progressAsync is null nothing is
            // reported.
            var progress = new AsyncImageProgress(value =>
            {
                if (progressAsync != null)
                    _ = progressAsync(value);
            });
            // Image bytes are loaded lazily through a delegate that looks up the cart item for
            // each request key.
            var results = await WPFPasterEditor.ImagePipeline.ProductImageServices.Pipeline
                .PrepareAsync(requests, request => LoadOriginalImageBytes(requestItems[request.CacheKey], connStr), progress, cancellationToken);

            foreach (var result in results)
            {
                // Results that are null, have no request, or do not match a tracked item are
                // skipped, so no cache entry is written for them.
                if (result?.Request == null || !requestItems.TryGetValue(result.Request.CacheKey, out var cartItem) || cartItem?.Product == null)
                    continue;

                string cacheKey = GetImageTempCacheKey(cartItem);
                // A usable URL from the pipeline is stored first. Otherwise the original bytes
                // from the fallback are written to a temp file. If those are missing too,
                // ImageBase64, or an empty string, is stored so the key still counts as handled.
                if (result.IsUsable && !string.IsNullOrWhiteSpace(result.Url))
                {
                    _imageTempFileCache[cacheKey] = result.Url;
                    continue;
                }

                var originalBytes = result.FallbackOriginalBytes;
                if (originalBytes != null && originalBytes.Length > 0)
                {
                    SaveImageToTempFile(originalBytes, cacheKey);
                }
                else
                {
                    _imageTempFileCache[cacheKey] = cartItem.Product.ImageBase64 ?? "";
                }
            }
        }

        private byte[] LoadOriginalImageBytes(CartItem cartItem, string connStr)
        {
            var product = cartItem?.Product;
            if (product == null)
                return null;

            // The cart item's effective image data comes first. An embedded data:image string is
            // decoded only when that data is null or empty. The method can still return null.
            byte[] data = cartItem.GetEffectiveImageData(connStr);
            if ((data == null || data.Length == 0) &&
                !string.IsNullOrWhiteSpace(product.ImageBase64) &&
                product.ImageBase64.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                data = TryDecodeDataImage(product.ImageBase64);
            }

            return data;
        }

        private void EnsurePreviewImageTempFileFallback(CartItem cartItem, string connStr)
        {
            // Mirrors the main image path synchronously for a single item: an existing cache entry
            // is kept, a product URL is used directly, and otherwise bytes are loaded.
            var product = cartItem?.Product;
            if (product == null)
                return;

            string cacheKey = GetImageTempCacheKey(cartItem);
            if (_imageTempFileCache.ContainsKey(cacheKey))
                return;

            if (!string.IsNullOrWhiteSpace(product.ImageUrl))
            {
                _imageTempFileCache[cacheKey] = product.ImageUrl;
                return;
            }

            var data = cartItem.GetEffectiveImageData(connStr);
            if (data == null && !string.IsNullOrEmpty(product.ImageBase64) && product.ImageBase64.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the first comma of the data URI is Base64-decoded. A decoding
                // failure is swallowed and leaves data null, and a URI without a comma is not
                // decoded at all.
                try { int commaIndex = product.ImageBase64.IndexOf(","); if (commaIndex >= 0) data = Convert.FromBase64String(product.ImageBase64.Substring(commaIndex + 1)); } catch { }
            }

            // Bytes that are missing or empty fall through to storing ImageBase64, or an empty
            // string, so the key is marked handled either way.
            if (data != null && data.Length > 0)
            {
                SaveImageToTempFile(data, cacheKey);
            }
            else
            {
                _imageTempFileCache[cacheKey] = product.ImageBase64 ?? "";
            }
        }
        /// <summary>
        /// Builds the key as the trimmed barcode plus the image source choice, so the same product
        /// taken from different sources gets separate entries. For example, barcode " 6901 " with
        /// SelectedImageSource true gives "6901|lan", null gives "6901|auto", and a blank barcode
        /// with false gives "unknown|local".
        /// </summary>
        private static string GetImageTempCacheKey(CartItem cartItem)
        {
            string barcode = cartItem?.Product?.Barcode?.Trim();
            if (string.IsNullOrWhiteSpace(barcode))
                barcode = "unknown";

            string sourceKey = cartItem?.SelectedImageSource == true ? "lan" : cartItem?.SelectedImageSource == false ? "local" : "auto";
            return barcode + "|" + sourceKey;
        }

        /// <summary>
        /// Uses the same three-way split of SelectedImageSource as the cache key: true, false, or
        /// unset.
        /// </summary>
        private static WPFPasterEditor.ImagePipeline.ProductImageOrigin GetProductImageOrigin(CartItem cartItem)
        {
            if (cartItem?.SelectedImageSource == true)
                return WPFPasterEditor.ImagePipeline.ProductImageOrigin.Lan;
            if (cartItem?.SelectedImageSource == false)
                return WPFPasterEditor.ImagePipeline.ProductImageOrigin.LocalLiteDb;
            return WPFPasterEditor.ImagePipeline.ProductImageOrigin.Auto;
        }

        private static string GetPosterImageBarcode(CartItem cartItem)
        {
            // Returns null for a blank barcode, and that null sends the item to the fallback path
            // instead of the pipeline.
            string barcode = cartItem?.Product?.Barcode?.Trim();
            return string.IsNullOrWhiteSpace(barcode) ? null : barcode;
        }
        private (string SizeName, bool IsLandscape, double WidthMm, double HeightMm) ParsePaperSizeAndOrientation(string html)
        {
            // Empty HTML, or a size name missing from PaperSizes, falls back to A4 portrait at 210
            // by 297 mm.
            if (string.IsNullOrWhiteSpace(html))
                return ("A4", false, 210, 297);

            var (sizeName, isLandscape) = ParsePaperSize(html);
            if (!PaperSizes.TryGetValue(sizeName, out var dims))
            {
                dims = PaperSizes["A4"];
                sizeName = "A4";
            }

            // Landscape swaps the stored width and height, so A4 landscape yields 297 by 210 mm.
            double widthMm = isLandscape ? dims.h : dims.w;
            double heightMm = isLandscape ? dims.w : dims.h;
            return (sizeName, isLandscape, widthMm, heightMm);
        }
        /// <summary>
        /// Renders each printed copy separately and concatenates them into one document. The
        /// template's style and script blocks appear once in the head, and each copy's body content
        /// is wrapped in a print-page div that forces a page break after it. An item with
        /// PrintCount 3 adds three divs, and one with 0 adds none.
        /// </summary>
        private string GenerateBatchPrintHtml(string templateHtml, List<CartItem> itemsToPrint, bool isLandscape)
        {
            var sb = new StringBuilder();
            var shopConfig = ShopConfig.Load();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"zh-CN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <title>批量海报打印预览</title>");

            // The styles are copied out of the template because only the body content of each
            // rendered copy is kept below.
            sb.AppendLine(ExtractStylesAndScripts(templateHtml));

            sb.AppendLine("    <style>");
            // The @page rule is always A4, and only the orientation follows the isLandscape
            // argument.
            sb.AppendLine("@page { size: A4 " + (isLandscape ? "landscape" : "portrait") + "; margin: 0; }");
            sb.AppendLine("        html, body {");
            sb.AppendLine("            margin: 0;");
            sb.AppendLine("            padding: 0;");
            sb.AppendLine("            background: white;");
            sb.AppendLine("        }");
            sb.AppendLine("        .print-page {");
            sb.AppendLine("            margin: 0;");
            sb.AppendLine("            background: white;");
            sb.AppendLine("            page-break-after: always;");
            sb.AppendLine("            break-after: page;");
            sb.AppendLine("            overflow: hidden;");
            sb.AppendLine("        }");
            sb.AppendLine("    </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            foreach (var item in itemsToPrint)
            {
                var product = item.Product;
                if (product == null) continue;

                for (int i = 0; i < item.PrintCount; i++)
                {
                    // Each shop field uses the text box value unless it is blank, in which case
                    // the saved shop configuration supplies it.
                    string supermarketVal = string.IsNullOrWhiteSpace(supermarketTb.Text) ? shopConfig.supermarket : supermarketTb.Text;
                    string addressVal = string.IsNullOrWhiteSpace(addressTb.Text) ? shopConfig.address : addressTb.Text;
                    string phoneVal = string.IsNullOrWhiteSpace(phoneTb.Text) ? shopConfig.phone : phoneTb.Text;

                    string specVal = product.SpecificationDisplay ?? "";
                    string nameVal = product.Name ?? "";
                    string categoryVal = GetProductCategoryName(product);
                    string categoryNameVal = GetProductCategoryName(product);
                    string categoryName2Val = GetProductCategoryName(product);

                    // For one product source type, a last price at or below zero renders as an
                    // empty string instead of a formatted zero.
                    string lastPriceVal = product.SourceType == ProductSourceType.CajaExpress && product.LastPrice <= 0
                        ? ""
                        : FormatPrice(product.LastPrice);
                    string salePriceVal = FormatPrice(product.SalePrice);
                    string quantitativeVal = product.SpecificationDisplay ?? "";
                    // Prices are converted with the invariant culture, so the string handed to
                    // CalculateQuantitative always uses a dot as the decimal separator.
                    string quantitative = CalculateQuantitative(quantitativeVal, product.SalePrice.ToString(CultureInfo.InvariantCulture));
                    string huiSpecVal = product.SpecificationDisplay ?? "";
                    string huiQuantitative = CalculateQuantitative(huiSpecVal, product.HuiPrice.ToString(CultureInfo.InvariantCulture));
                    string effectiveImg = item.GetEffectiveImageBase64(GetActiveConnectionString());
                    string scaleVal = product.ImageScale.ToString(CultureInfo.InvariantCulture);
                    string xVal = product.ImageX.ToString(CultureInfo.InvariantCulture);
                    string yVal = product.ImageY.ToString(CultureInfo.InvariantCulture);
                    // Dates render as day/month/year, or as empty strings when no date is picked.
                    string startDateVal = startDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                    string endDateVal = endDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";

                    // The anonymous object is the data RenderPosterHtml fills into the template.
                    // The hui totals are raw products of price and count, not formatted strings.
                    var posterData = new
                    {
                        Supermarket = supermarketVal,
                        Address = addressVal,
                        Phone = phoneVal,
                        Specification = specVal,
                        Name = nameVal,
                        Category = categoryVal,
                        CategoryName = categoryNameVal,
                        CategoryName2 = categoryName2Val,
                        LastPrice = lastPriceVal,
                        SalePrice = salePriceVal,
                        Quantitative = quantitative,
                        HuiQuantitative = huiQuantitative,
                        Image = effectiveImg,
                        ImageScale = scaleVal,
                        ImageX = xVal,
                        ImageY = yVal,
                        StartDate = startDateVal,
                        EndDate = endDateVal,
                        Barcode = product.Barcode ?? "",
                        HuiCount = product.HuiCount.ToString(),
                        HuiPrice = FormatPrice(product.HuiPrice),
                        HuiTotalAmount = product.SalePrice * product.HuiCount,
                        HuiTotalPrice = product.HuiPrice * product.HuiCount,
                        HasLanImage = (bool?)product.HasLanImage,
                        HasLocalImage = (bool?)product.HasLocalImage,
                        SelectedImageSourceText = item.IsLanSelected ? "局域网" : (item.IsLocalSelected ? "本地库" : ""),
                        PromotionTier1Text = item.PromotionTier1Text,
                        PromotionTier2Text = item.PromotionTier2Text,
                        MDSALECOUNT1 = item.MDSALECOUNT1,
                        MDSALECOUNT2 = item.MDSALECOUNT2,
                        MDSALECOUNT3 = item.MDSALECOUNT3,
                        MDSALECOUNT4 = item.MDSALECOUNT4,
                        MDSALECOUNT5 = item.MDSALECOUNT5,
                        MDSALECOUNT6 = item.MDSALECOUNT6,
                        MDSALEMONEY1 = item.MDSALEMONEY1,
                        MDSALEMONEY2 = item.MDSALEMONEY2,
                        MDSALEMONEY3 = item.MDSALEMONEY3,
                        MDSALEMONEY4 = item.MDSALEMONEY4,
                        MDSALEMONEY5 = item.MDSALEMONEY5,
                        MDSALEMONEY6 = item.MDSALEMONEY6,
                        FormattedMDSALEMONEY1 = item.FormattedMDSALEMONEY1,
                        FormattedMDSALEMONEY2 = item.FormattedMDSALEMONEY2,
                        FormattedMDSALEMONEY3 = item.FormattedMDSALEMONEY3,
                        FormattedMDSALEMONEY4 = item.FormattedMDSALEMONEY4,
                        FormattedMDSALEMONEY5 = item.FormattedMDSALEMONEY5,
                        FormattedMDSALEMONEY6 = item.FormattedMDSALEMONEY6,
                        HasQuantityPromotion = item.HasQuantityPromotion,
                        QuantityPromotionHtml = item.QuantityPromotionHtml,
                        Product = product
                    };

                    string renderedHtml = RenderPosterHtml(templateHtml, posterData);
                    // Only the inner body of each rendered copy is kept, so the head content
                    // already collected is not repeated on every page.
                    string pageContent = ExtractPosterBodyContent(renderedHtml);
                    sb.AppendLine("<div class=\"print-page\">");
                    sb.AppendLine(pageContent);
                    sb.AppendLine("</div>");
                }
            }

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        private string ExtractStylesAndScripts(string fullHtml)
        {
            var sb = new StringBuilder();
            // The lazy patterns match each style block and each script block on its own, and they
            // are appended in that order.
            var styleMatches = Regex.Matches(fullHtml, @"<style[^>]*>[\s\S]*?</style>", RegexOptions.IgnoreCase);
            foreach (Match match in styleMatches) sb.AppendLine(match.Value);
            var scriptMatches = Regex.Matches(fullHtml, @"<script[^>]*>[\s\S]*?</script>", RegexOptions.IgnoreCase);
            // Any script block that references the fixed external barcode library path is left out
            // of the batch head.
            foreach (Match match in scriptMatches) if (!match.Value.Contains("cdn.jsdelivr.net/npm/jsbarcode")) sb.AppendLine(match.Value);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed content between the opening body tag and the last closing body tag.
        /// With no body tag the input is returned whole, and with no closing tag the content runs
        /// to the end. For example, "&lt;body class=x&gt; &lt;p&gt;A&lt;/p&gt; &lt;/body&gt;"
        /// yields "&lt;p&gt;A&lt;/p&gt;".
        /// </summary>
        private string ExtractPosterBodyContent(string fullHtml)
        {
            int bodyStart = fullHtml.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (bodyStart == -1) return fullHtml;
            int contentStart = fullHtml.IndexOf(">", bodyStart) + 1;
            int contentEnd = fullHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (contentEnd == -1) contentEnd = fullHtml.Length;
            return fullHtml.Substring(contentStart, contentEnd - contentStart).Trim();
        }
        private void AddManualButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("手动新增功能后续实现", "提示");
        }

        private bool IsLandscapeTemplate(string html)
        {
            // The checks run in priority order. The word "landscape" anywhere in the HTML wins,
            // then "portrait", then the exact 297 mm width plus 210 mm height pair. After those
            // comes a .poster rule that lists width before height in whole millimetres, so "width:
            // 300mm; height: 200mm" returns true. Equal sizes and no match return false.
            if (html.IndexOf("landscape", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (html.IndexOf("portrait", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (html.Contains("width: 297mm") && html.Contains("height: 210mm")) return true;
            var match = Regex.Match(html, @"\.poster\s*\{[^}]*width:\s*(\d+)mm[^}]*height:\s*(\d+)mm", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                int width = int.Parse(match.Groups[1].Value);
                int height = int.Parse(match.Groups[2].Value);
                return width > height;
            }
            return false;
        }
        #region PDF 导出和直接打印方法
        private async Task<string> RenderHtmlToPdfFileAsync(string html, string sizeName = "A4", bool isLandscape = false)
        {
            // The renderer is built from the shared print WebView factory and the PaperSizes
            // table, and the file path string it produces is passed back to the caller.
            var renderer = new PosterPdfRenderer(GetSharedPrintWebViewAsync, PaperSizes);
            return await renderer.RenderToPdfFileAsync(html, sizeName, isLandscape);
        }

        private async Task PrintWithWindowsPrintDialogAsync(string html, string sizeName = "A4", bool isLandscape = false)
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            // Cancelling the dialog returns without a message. The dialog only picks the printer
            // and the copy count and does no printing itself.
            if (dialog.ShowDialog() != true)
                return;

            var selectedPrinter = dialog.PrintQueue?.FullName;
            // The copy count falls back to 1 when the dialog has no print ticket.
            var copies = dialog.PrintTicket?.CopyCount ?? 1;
            if (string.IsNullOrWhiteSpace(selectedPrinter))
            {
                System.Windows.MessageBox.Show("未选择有效打印机", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var renderer = new PosterPdfRenderer(GetSharedPrintWebViewAsync, PaperSizes);
            // Printing goes through the renderer, which returns the WebView2 print status. An
            // unavailable printer gets a warning, and every other non-success status gets an error
            // message.
            var status = await renderer.PrintAsync(html, selectedPrinter, copies, sizeName, isLandscape);
            if (status == Microsoft.Web.WebView2.Core.CoreWebView2PrintStatus.PrinterUnavailable)
                System.Windows.MessageBox.Show("打印机不可用，请检查打印机连接或状态。", "打印失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (status != Microsoft.Web.WebView2.Core.CoreWebView2PrintStatus.Succeeded)
                System.Windows.MessageBox.Show("打印任务发送失败，请检查打印机设置后重试。", "打印失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async Task PrintHtmlDirectAsync(string html, string sizeName = "A4", bool isLandscape = false)
        {
            // Exceptions from the dialog or the renderer are shown in a message box here, so the
            // async void click handlers that call this method do not let them escape.
            try
            {
                await PrintWithWindowsPrintDialogAsync(html, sizeName, isLandscape);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打印失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
