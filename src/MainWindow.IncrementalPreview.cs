/*
 * Keeps a fingerprint snapshot of the last rendered poster preview so that, when only item data
 * has changed, the WebView2 page can be patched in place instead of rebuilt.
 * BuildFullPosterPreviewHtmlAsync renders the whole document and records the expanded items and
 * page size. CapturePreviewSnapshot turns those into per-item and per-image fingerprints plus a
 * global signature. IsCurrentPreviewSnapshotUnchanged and TryApplyIncrementalPreviewUpdateAsync
 * later recompute the same values and compare them by position. The poster media helpers rewrite
 * the final HTML, adding a style block, one media element per page and a runtime script.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ImageMagick;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Windows.Documents;
using System.IO.Ports;
using System.Text.Json;
using LiteDB;
using WPFPasterEditor.ImagePipeline;
namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serializes every input that affects all slots at once into one JSON string: template
        /// identity (name, last-write ticks, length), store texts, dates, option checkboxes and
        /// poster media. Any difference from the stored signature means the whole preview needs
        /// rebuilding. Controls that are null give false, "" or 0, so the signature can be built
        /// before the UI is fully loaded.
        /// </summary>
        private string BuildPreviewGlobalSignature()
        {
            // Entries are sorted by key, ignoring case, so dictionary enumeration order cannot
            // change the signature. Each entry becomes "key=source" and entries are joined with
            // ";", and a null item counts as an empty source.
            string MediaSignature()
            {
                return string.Join(";", _posterMediaItems
                    .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(entry => entry.Key + "=" + (entry.Value?.Source ?? "")));
            }

            string templateFile = _currentTemplateFileName ?? "";
            long templateTicks = _currentTemplateLastWriteTimeUtc.Ticks;
            long templateLength = _currentTemplateFileLength;
            string supermarket = GetSupermarketText();
            string address = GetAddressText();
            string businessHours = GetBusinessHoursHtml();
            string phone = GetPhoneText();
            // A missing control or an unselected date both produce 0 ticks.
            long startTicks = (startDate?.SelectedDate?.Ticks).GetValueOrDefault();
            long endTicks = (endDate?.SelectedDate?.Ticks).GetValueOrDefault();
            bool showFecha = ShowFechaCheckBox?.IsChecked == true;
            string fechaMode = GetSelectedFechaMode().ToString();
            string fechaCustom = FechaCustomTextBox?.Text ?? "";
            bool showSpecification = ShowSpecificationCheckBox?.IsChecked == true;
            bool showQuantitative = ShowQuantitativeCheckBox?.IsChecked == true;
            bool showSinImpuesto = ShowSinImpuestoCheckBox?.IsChecked == true;
            bool decimalSwitch = DecimalSwitch?.IsChecked == true;
            bool showSupermarket = ShowSupermarketCheckBox?.IsChecked == true;
            bool showAddress = ShowAddressCheckBox?.IsChecked == true;
            bool showPhone = ShowPhoneCheckBox?.IsChecked == true;
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                templateFile = templateFile,
                templateLastWriteUtcTicks = templateTicks,
                templateLength = templateLength,
                supermarket = supermarket,
                address = address,
                businessHours = businessHours,
                phone = phone,
                startDateTicks = startTicks,
                endDateTicks = endTicks,
                showFecha = showFecha,
                fechaMode = fechaMode,
                fechaCustom = fechaCustom,
                showSpecification = showSpecification,
                showQuantitative = showQuantitative,
                showSinImpuesto = showSinImpuesto,
                useSunmiDecimalSwitch = decimalSwitch,
                showSupermarket = showSupermarket,
                showAddress = showAddress,
                showPhone = showPhone,
                media = MediaSignature()
            });
        }

        /// <summary>
        /// Writes each part as length, colon, text, bar. For example "ab" becomes "2:ab|". The
        /// length prefix keeps the parts ["a|","b"] and ["a","|b"] distinct, where a plain
        /// separator would make them identical. Invariant culture keeps prices and numbers stable
        /// across locales, and null encodes the same as "" ("0:|").
        /// </summary>
        private static void AppendPreviewFingerprintPart(System.Text.StringBuilder builder, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            builder.Append(text.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(text);
            builder.Append('|');
        }

        /// <summary>
        /// Fingerprints only what decides the displayed image. That is the barcode, the chosen
        /// image source (null means auto, true means lan, false means local), the URL, the MIME
        /// type, the byte length and a sampled hash of the bytes. An item with no product gives
        /// "empty".
        /// </summary>
        private static string BuildPreviewImageFingerprint(CartItem item)
        {
            Product p = item?.Product;
            if (p == null) return "empty";

            var builder = new System.Text.StringBuilder();
            AppendPreviewFingerprintPart(builder, p.Barcode);
            AppendPreviewFingerprintPart(builder, item.SelectedImageSource is null ? "auto" : (item.SelectedImageSource == true ? "lan" : "local"));
            AppendPreviewFingerprintPart(builder, p.ImageUrl);
            AppendPreviewFingerprintPart(builder, p.ImageMimeType);
            AppendPreviewFingerprintPart(builder, p.ImageData?.Length ?? 0);
            if (p.ImageData is { Length: > 0 } bytes)
            {
                // unchecked lets the rolling hash wrap on overflow instead of throwing under
                // checked arithmetic.
                unchecked
                {
                    int sample = 17;
                    // Reads roughly 32 to 64 bytes whatever the image size. For 1000 bytes the
                    // step is 31, so indexes 0, 31, … 992 (33 samples) are read. Under 64 bytes
                    // the step is 1 and every byte is read.
                    int step = Math.Max(1, bytes.Length / 32);
                    for (int i = 0; i < bytes.Length; i += step)
                    {
                        sample = sample * 31 + bytes[i];
                    }
                    AppendPreviewFingerprintPart(builder, sample);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Fingerprints every product value the template can show, and embeds the image
        /// fingerprint. Because of that, any image change also changes the item fingerprint. Tiers
        /// are appended in list order, so reordering tiers counts as a change. A null tier list
        /// adds nothing, the same as an empty one.
        /// </summary>
        private static string BuildPreviewItemFingerprint(CartItem item)
        {
            Product p = item?.Product;
            if (p == null) return "empty";

            var builder = new System.Text.StringBuilder();
            AppendPreviewFingerprintPart(builder, p.Barcode);
            AppendPreviewFingerprintPart(builder, p.Name);
            AppendPreviewFingerprintPart(builder, p.Spec);
            AppendPreviewFingerprintPart(builder, p.Unit);
            AppendPreviewFingerprintPart(builder, p.TypeName);
            AppendPreviewFingerprintPart(builder, p.ClassCode);
            AppendPreviewFingerprintPart(builder, p.LastPrice);
            AppendPreviewFingerprintPart(builder, p.OldPrice);
            AppendPreviewFingerprintPart(builder, p.SalePrice);
            AppendPreviewFingerprintPart(builder, p.HuiPrice);
            AppendPreviewFingerprintPart(builder, p.HuiCount);
            AppendPreviewFingerprintPart(builder, p.HasLanImage);
            AppendPreviewFingerprintPart(builder, p.HasLocalImage);
            AppendPreviewFingerprintPart(builder, p.ImageScale);
            AppendPreviewFingerprintPart(builder, p.ImageX);
            AppendPreviewFingerprintPart(builder, p.ImageY);
            AppendPreviewFingerprintPart(builder, BuildPreviewImageFingerprint(item));

            foreach (var tier in p.PromotionTiers ?? new List<PromotionTier>())
            {
                AppendPreviewFingerprintPart(builder, tier.Count);
                AppendPreviewFingerprintPart(builder, tier.Price);
            }

            AppendPreviewFingerprintPart(builder, p.PrimaryPromotion?.Headline);
            AppendPreviewFingerprintPart(builder, p.PrimaryPromotion?.DisplayPrice);

            foreach (var tier in p.QuantityTiers ?? new List<QuantityTier>())
            {
                AppendPreviewFingerprintPart(builder, tier.RuleId);
                AppendPreviewFingerprintPart(builder, tier.Quantity);
                AppendPreviewFingerprintPart(builder, tier.TotalPrice);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns true only when a valid snapshot exists, no item is forced, the page size and
        /// global signature match, and every item fingerprint matches the one at the same index.
        /// The image fingerprint list is not compared here because each item fingerprint already
        /// contains it. Any exception is treated as "changed".
        /// </summary>
        private bool IsCurrentPreviewSnapshotUnchanged()
        {
            if (!_previewSnapshotValid || _forcedIncrementalPreviewItems.Count > 0) return false;

            try
            {
                // A null config falls back to defaults. ProductsPerPage is clamped to at least 1,
                // so a 0 or negative value compares as 1.
                MultiPrintConfig config = ParseMultiPrintConfig(_currentCleanTemplate) ?? new MultiPrintConfig();
                int pageSize = Math.Max(1, config.ProductsPerPage);
                if (pageSize != _currentPreviewPageSize) return false;

                string globalSignature = BuildPreviewGlobalSignature();
                if (!string.Equals(globalSignature, _previewGlobalSignature, StringComparison.Ordinal)) return false;

                // The comparison is positional: item i is checked against stored fingerprint i.
                // Inserting or removing an item therefore fails on the count or on every later
                // index.
                List<CartItem> currentItems = GetExpandedPreviewItems();
                if (currentItems.Count != _previewItemFingerprints.Count) return false;

                for (int i = 0; i < currentItems.Count; i++)
                {
                    string signature = BuildPreviewItemFingerprint(currentItems[i]);
                    if (!string.Equals(signature, _previewItemFingerprints[i], StringComparison.Ordinal))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds both fingerprint lists from _currentPreviewItems, keeping them index-aligned
        /// with it, and records the global signature. It must run after _currentPreviewItems holds
        /// the items actually shown. Forced items are cleared because the new snapshot now reflects
        /// them.
        /// </summary>
        private void CapturePreviewSnapshot()
        {
            _previewItemFingerprints.Clear();
            _previewImageFingerprints.Clear();
            foreach (CartItem item in _currentPreviewItems ?? new List<CartItem>())
            {
                _previewItemFingerprints.Add(BuildPreviewItemFingerprint(item));
                _previewImageFingerprints.Add(BuildPreviewImageFingerprint(item));
            }
            _previewGlobalSignature = BuildPreviewGlobalSignature();
            _previewSnapshotValid = true;
            _forcedIncrementalPreviewItems.Clear();
        }

        /// <summary>
        /// Returns NotApplicable whenever a full rebuild is required. That covers no snapshot, an
        /// uninitialized WebView2, a non-TEMPLATE mode, a changed page size or global signature, a
        /// changed item count, a failed patch or any exception. It returns NoChanges when nothing
        /// differs and Applied when the DOM was patched and the snapshot refreshed.
        /// </summary>
        private async Task<IncrementalPreviewUpdateResult> TryApplyIncrementalPreviewUpdateAsync()
        {
            if (!_previewSnapshotValid || webView?.CoreWebView2 == null)
            {
                return IncrementalPreviewUpdateResult.NotApplicable;
            }

            try
            {
                MultiPrintConfig config = ParseMultiPrintConfig(_currentCleanTemplate) ?? new MultiPrintConfig();
                int pageSize = Math.Max(1, config.ProductsPerPage);

                if (!string.Equals(config.Mode, "TEMPLATE", StringComparison.OrdinalIgnoreCase) ||
                    pageSize != _currentPreviewPageSize)
                {
                    return IncrementalPreviewUpdateResult.NotApplicable;
                }

                string globalSignature = BuildPreviewGlobalSignature();
                if (!string.Equals(globalSignature, _previewGlobalSignature, StringComparison.Ordinal))
                {
                    return IncrementalPreviewUpdateResult.NotApplicable;
                }

                List<CartItem> currentItems = GetExpandedPreviewItems();
                if (currentItems.Count != _previewItemFingerprints.Count ||
                    currentItems.Count != _previewImageFingerprints.Count)
                {
                    return IncrementalPreviewUpdateResult.NotApplicable;
                }

                // Two sets are tracked: items whose fields changed, and items whose image changed.
                // Items in _forcedIncrementalPreviewItems land in both sets even when their
                // fingerprints still match.
                var changedIndexes = new List<int>();
                var imageChangedIndexes = new HashSet<int>();
                for (int i = 0; i < currentItems.Count; i++)
                {
                    bool forcedChange = _forcedIncrementalPreviewItems.Contains(currentItems[i]);
                    string signature = BuildPreviewItemFingerprint(currentItems[i]);
                    string imageSignature = BuildPreviewImageFingerprint(currentItems[i]);
                    if (forcedChange || !string.Equals(signature, _previewItemFingerprints[i], StringComparison.Ordinal))
                    {
                        changedIndexes.Add(i);
                    }
                    if (forcedChange || !string.Equals(imageSignature, _previewImageFingerprints[i], StringComparison.Ordinal))
                    {
                        imageChangedIndexes.Add(i);
                    }
                }

                // With nothing changed, the DOM and snapshot are left as they are; only the forced
                // set is emptied.
                if (changedIndexes.Count == 0)
                {
                    _forcedIncrementalPreviewItems.Clear();
                    return IncrementalPreviewUpdateResult.NoChanges;
                }

                // Items whose images share a temp-cache key are prepared once, and the first index
                // of each group is kept. For example, if image changes are at indexes 2, 5 and 7
                // and indexes 2 and 7 share a key, the result is [2, 5].
                var uniqueImageIndexes = imageChangedIndexes
                    .GroupBy(i => GetImageTempCacheKey(currentItems[i]), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                bool showProgress = uniqueImageIndexes.Count > 0;
                if (showProgress)
                {
                    await UpdatePreviewProgressAsync(string.Format(CultureInfo.CurrentCulture, "正在更新商品图片（0/{0}）...", uniqueImageIndexes.Count), 20);
                }

                string connStr = GetActiveConnectionString();
                var changedImageItems = new List<CartItem>();
                foreach (int i in uniqueImageIndexes)
                {
                    CartItem item = currentItems[i];
                    string cacheKey = GetImageTempCacheKey(item);
                    // Dropping the cache entry makes PreparePosterImageTempFilesAsync produce a
                    // fresh file. The patch loop below reads the new path back through the same
                    // key, so every index sharing that key receives it.
                    _imageTempFileCache?.Remove(cacheKey);
                    changedImageItems.Add(item);
                }
                if (changedImageItems.Count > 0)
                {
                    await UpdatePreviewProgressAsync(string.Format(CultureInfo.CurrentCulture, "正在更新商品图片（0/{0}）...", uniqueImageIndexes.Count), 20);
                    await PreparePosterImageTempFilesAsync(changedImageItems, connStr, async progressState =>
                    {
                        // Image progress is mapped onto 20–70%; for example, 50% done reports 20 +
                        // 25 = 45.
                        double percent = 20 + (50 * progressState.Percent / 100d);
                        await UpdatePreviewProgressAsync(string.Format(CultureInfo.CurrentCulture, "正在更新商品图片（{0}/{1}）...", progressState.Completed, progressState.Total), percent);
                    }, CancellationToken.None);
                }

                var patches = new List<object>();
                // Detects placeholders such as "{{ barcode3 }}" in the template and passes that
                // flag on when building field values.
                bool templateUsesBarcodePlaceholder = Regex.IsMatch(
                    _currentCleanTemplate ?? "",
                    @"\{\{\s*barcode\d+\s*\}\}",
                    RegexOptions.IgnoreCase);

                foreach (int index in changedIndexes)
                {
                    CartItem item = currentItems[index];
                    string displayImagePath = "";
                    // When the cache is null the lookup is skipped and the path stays "". A
                    // missing or empty entry falls back to the product's ImageUrl, then
                    // ImageBase64.
                    _imageTempFileCache?.TryGetValue(GetImageTempCacheKey(item), out displayImagePath);
                    if (string.IsNullOrEmpty(displayImagePath))
                    {
                        displayImagePath = item.Product?.ImageUrl ?? item.Product?.ImageBase64 ?? "";
                    }

                    var fields = BuildProductPreviewFieldValues(item, displayImagePath, templateUsesBarcodePlaceholder);
                    // imageUrl is dropped when the image did not change, so the existing src is
                    // left untouched. It is also dropped when no path is available, so the page
                    // never receives a blank image.
                    if (!imageChangedIndexes.Contains(index))
                    {
                        fields.Remove("imageUrl");
                    }
                    else if (string.IsNullOrWhiteSpace(displayImagePath))
                    {
                        fields.Remove("imageUrl");
                    }

                    // Maps the flat index to slot coordinates. With pageSize 4 and index 5,
                    // globalIndex is 6, pageIndex is 1 and localIndex is 2. localIndex is 1-based
                    // within the page to match the data-index attributes in the rendered HTML.
                    patches.Add(new
                    {
                        globalIndex = index + 1,
                        pageIndex = index / pageSize,
                        localIndex = (index % pageSize) + 1,
                        fields
                    });
                }

                if (showProgress)
                {
                    await UpdatePreviewProgressAsync("正在应用局部更新...", 82);
                }

                // The serialized patch array is pasted into the script as a JavaScript literal,
                // and ExecuteScriptAsync runs that script in the page.
                string patchJson = System.Text.Json.JsonSerializer.Serialize(patches);
                // For each patch, the script picks the .print-page at pageIndex, or the whole
                // document when the page has no .print-page elements. It updates elements carrying
                // matching data-preview-field and data-index attributes. It also updates content
                // between "preview-field:name:index:start/end" comment markers, pairing starts and
                // ends first-in-first-out per key and caching the pairs per page. Images get src
                // (img) or href plus xlink:href (svg image), and comment ranges are used only when
                // no element was found. A patch touching no node is reported in missingSlots.
                string script = @"
(function(){
  const patches = " + patchJson + @";
  const pages = Array.from(document.querySelectorAll('.print-page'));
  const missingSlots = [];
  let updatedSlots = 0;
  const rangeMaps = new WeakMap();

  function getRangeMap(page) {
    if (rangeMaps.has(page)) return rangeMaps.get(page);

    const ranges = new Map();
    const starts = new Map();
    const walker = document.createTreeWalker(page, NodeFilter.SHOW_COMMENT);
    let comment;
    while ((comment = walker.nextNode())) {
      const match = /^preview-field:([^:]+):(\d+):(start|end)$/.exec((comment.nodeValue || '').trim());
      if (!match) continue;
      const key = match[1] + '|' + match[2];
      if (match[3] === 'start') {
        if (!starts.has(key)) starts.set(key, []);
        starts.get(key).push(comment);
      } else if (starts.has(key) && starts.get(key).length > 0) {
        const start = starts.get(key).shift();
        if (!ranges.has(key)) ranges.set(key, []);
        ranges.get(key).push({ start: start, end: comment });
      }
    }

    rangeMaps.set(page, ranges);
    return ranges;
  }

  function fieldRanges(page, localIndex, fieldName) {
    return getRangeMap(page).get(fieldName + '|' + String(localIndex)) || [];
  }

  function replaceRange(binding, value) {
    const range = document.createRange();
    range.setStartAfter(binding.start);
    range.setEndBefore(binding.end);
    range.deleteContents();
    range.insertNode(range.createContextualFragment(value));
  }

  function fieldTargets(page, localIndex, fieldName) {
    return Array.from(page.querySelectorAll(
      '[data-preview-field=""' + fieldName + '""][data-index=""' + String(localIndex) + '""]'));
  }

  function imageTargets(page, localIndex, fieldName) {
    let nodes = fieldTargets(page, localIndex, fieldName);
    if (fieldName === 'imageUrl' && nodes.length === 0) {
      nodes = Array.from(page.querySelectorAll(
        'img[data-editable=""image""][data-index=""' + String(localIndex) + '""], svg image[data-editable=""image""][data-index=""' + String(localIndex) + '""]'));
    }
    return nodes;
  }

  patches.forEach(function(patch) {
    const page = pages[patch.pageIndex] || (pages.length === 0 ? document : null);
    if (!page) {
      missingSlots.push(patch.globalIndex);
      return;
    }

    let touched = 0;
    Object.keys(patch.fields || {}).forEach(function(fieldName) {
      const value = patch.fields[fieldName] == null ? '' : String(patch.fields[fieldName]);
      if (fieldName === 'imageUrl' || fieldName === 'barcode') {
        if (fieldName === 'imageUrl' && value.trim() === '') return;
        const imageNodes = imageTargets(page, patch.localIndex, fieldName);
        imageNodes.forEach(function(node) {
          const tag = (node.tagName || '').toLowerCase();
          if (tag === 'img') node.setAttribute('src', value);
          else if (tag === 'image') {
            node.setAttribute('href', value);
            node.setAttributeNS('http://www.w3.org/1999/xlink', 'href', value);
          } else {
            node.innerHTML = value;
          }
          touched++;
        });
        if (imageNodes.length === 0) {
          fieldRanges(page, patch.localIndex, fieldName).forEach(function(binding) {
            replaceRange(binding, value);
            touched++;
          });
        }
        return;
      }

      fieldTargets(page, patch.localIndex, fieldName).forEach(function(node) {
        node.innerHTML = value;
        touched++;
      });
      fieldRanges(page, patch.localIndex, fieldName).forEach(function(binding) {
        replaceRange(binding, value);
        touched++;
      });
    });

    if (touched > 0) updatedSlots++;
    else missingSlots.push(patch.globalIndex);
  });

  return {
    ok: missingSlots.length === 0,
    updatedSlots: updatedSlots,
    missingSlots: missingSlots
  };
})();";

                // The script's return object arrives as JSON. Any missing slot, or an updated-slot
                // count different from the number of patched items, is reported as NotApplicable
                // so the caller can fall back to a full render.
                string raw = await webView.CoreWebView2.ExecuteScriptAsync(script);
                var result = System.Text.Json.JsonSerializer.Deserialize<IncrementalPreviewPatchResult>(raw ?? "");
                if (result == null || !result.ok || result.updatedSlots != changedIndexes.Count)
                {
                    return IncrementalPreviewUpdateResult.NotApplicable;
                }

                // After a successful patch, the current items become the preview state. The stored
                // HTML string is emptied because it no longer matches the patched DOM. The
                // snapshot is then re-captured so the next comparison starts from the patched
                // state.
                _currentPreviewItems = currentItems;
                _currentPreviewPageSize = pageSize;
                _lastPreviewHtml = string.Empty;
                CapturePreviewSnapshot();

                if (showProgress)
                {
                    await UpdatePreviewProgressAsync("商品局部更新完成", 100);
                    // A 40 ms pause follows the final status before returning.
                    await Task.Delay(40);
                }

                return IncrementalPreviewUpdateResult.Applied;
            }
            catch (Exception)
            {
                return IncrementalPreviewUpdateResult.NotApplicable;
            }
        }
        /// <summary>
        /// A new builder is created on each call, wired with this window's config parser, paper
        /// parser and synchronous and asynchronous HTML generators as delegates.
        /// </summary>
        private BatchPrintDocumentBuilder CreateBatchPrintDocumentBuilder()
        {
            return new BatchPrintDocumentBuilder(
                ParseMultiPrintConfig,
                ParsePaperSizeAndOrientation,
                GenerateFullBatchHtml,
                GenerateFullBatchHtmlAsync);
        }
        /// <summary>
        /// Builds the complete preview from the selected cart items, with at least one copy per
        /// item and an empty page when nothing is selected. Image preparation reports progress in
        /// the 30–50% band and rendering in the 50–82% band. The result feeds the page size and
        /// item list that the incremental path depends on.
        /// </summary>
        private async Task<string> BuildFullPosterPreviewHtmlAsync(bool includePreviewShell = true)
        {
            if (_imageTempFileCache == null)
            {
                // The temp-image cache is created lazily with case-insensitive keys, matching the
                // lookups done through GetImageTempCacheKey.
                _imageTempFileCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            List<CartItem> selectedItems = CartItemCollection.GetSelected(_cart);
            string connStr = GetActiveConnectionString();
            BatchPrintDocument document = await CreateBatchPrintDocumentBuilder().BuildAsync(
                _currentCleanTemplate,
                selectedItems,
                useAtLeastOneCopyForPreview: true,
                includeEmptyPage: true,
                async expandedItems =>
                {
                    await PreparePosterImageTempFilesAsync(expandedItems, connStr, async progressState =>
                    {
                        double percent = 30 + (20 * progressState.Percent / 100d);
                        await UpdatePreviewProgressAsync(
                            string.Format(CultureInfo.CurrentCulture, "正在准备商品图片（{0}/{1}）...", progressState.Completed, progressState.Total),
                            percent);
                    }, CancellationToken.None);
                },
                async (current, total) =>
                {
                    // Rendering progress is mapped onto 50–82%; for example, 5 of 10 gives 50 + 16
                    // = 66. Math.Max keeps a total of 0 from dividing by zero.
                    double percent = 50 + (32d * current / Math.Max(1, total));
                    string status = current <= 0
                        ? string.Format(CultureInfo.CurrentCulture, "商品图片准备完成，开始渲染（0/{0}）...", total)
                        : current >= total
                            ? "商品渲染完成，正在合成完整模板..."
                            : string.Format(CultureInfo.CurrentCulture, "正在渲染海报商品（{0}/{1}）...", current, total);
                    await UpdatePreviewProgressAsync(status, percent);
                });

            // These two values are what CapturePreviewSnapshot fingerprints and what the patch
            // index arithmetic divides by.
            _currentPreviewPageSize = document.PageSize;
            _currentPreviewItems = document.ExpandedItems.ToList();

            // Post-processing runs in order: address font size, then the remembered layout, then
            // poster media last, so media is injected into the final page markup. The preview
            // shell is added only on request.
            string html = ApplyAddressFontSizeToHtml(document.Html, _addressFontPt);
            html = ApplyTemplateLayoutMemoryToHtml(html, document.PageSize);

            html = ApplyPosterMediaToHtml(html);
            return includePreviewShell ? AddPreviewScreenShell(html) : html;
        }

        /// <summary>
        /// Can be applied repeatedly: earlier media style and script blocks are removed first, and
        /// an element is injected only when no element with its data-media-key exists yet.
        /// Placeholders are always replaced. Style, elements and script are added only when at
        /// least one media item has a non-blank source.
        /// </summary>
        private string ApplyPosterMediaToHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            html = RemovePosterMediaRuntimeBlocks(html);
            html = ReplacePosterMediaPlaceholders(html);

            // Items are ordered by BaseKey (or Key when BaseKey is null), then by Key, both
            // ignoring case, so injection order is stable.
            var mediaItems = _posterMediaItems.Values
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Source))
                .OrderBy(x => x.BaseKey ?? x.Key, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (mediaItems.Count == 0)
            {
                return html;
            }

            html = EnsurePosterMediaStyle(html);

            foreach (var media in mediaItems)
            {
                if (!HtmlContainsPosterMediaKey(html, media.Key))
                {
                    html = InjectPosterMediaElementIntoPages(html, media);
                }
            }

            html = InjectPosterMediaRuntimeScript(html, mediaItems);
            return html;
        }

        /// <summary>
        /// Removes every style block with id poster-media-style and every script block with id
        /// poster-media-runtime. The lazy match ends each removal at its own closing tag. A block
        /// matches only when id is the first attribute after the tag name.
        /// </summary>
        private string RemovePosterMediaRuntimeBlocks(string html)
        {
            html = Regex.Replace(
                html,
                @"<style\s+id\s*=\s*[""']poster-media-style[""'][^>]*>[\s\S]*?</style>",
                "",
                RegexOptions.IgnoreCase);

            html = Regex.Replace(
                html,
                @"<script\s+id\s*=\s*[""']poster-media-runtime[""'][^>]*>[\s\S]*?</script>",
                "",
                RegexOptions.IgnoreCase);

            return html;
        }

        /// <summary>
        /// For each placeholder mapping, the last media item whose BaseKey (or Key) equals the
        /// mapping key supplies the source. "{{ name }}" with any inner spacing is replaced
        /// everywhere with that source, or with "" when no item matches, so unresolved placeholders
        /// are blanked.
        /// </summary>
        private string ReplacePosterMediaPlaceholders(string html)
        {
            foreach (var kvp in PosterMediaPlaceholders)
            {
                var item = _posterMediaItems.Values
                    .Where(m => m != null && string.Equals(m.BaseKey ?? m.Key, kvp.Key, StringComparison.OrdinalIgnoreCase))
                    .LastOrDefault();
                string src = item?.Source ?? "";
                html = Regex.Replace(
                    html,
                    @"\{\{\s*" + Regex.Escape(kvp.Value) + @"\s*\}\}",
                    src,
                    RegexOptions.IgnoreCase);
            }

            return html;
        }

        /// <summary>
        /// The backreference \1 requires the closing quote to be the same kind as the opening
        /// quote. The key is regex-escaped so it is matched literally, ignoring case. A blank html
        /// or key returns false.
        /// </summary>
        private static bool HtmlContainsPosterMediaKey(string html, string mediaKey)
        {
            if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(mediaKey))
            {
                return false;
            }

            return Regex.IsMatch(
                html,
                @"\bdata-media-key\s*=\s*([""'])" + Regex.Escape(mediaKey) + @"\1",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The style places each media slot absolutely inside its page: storefront across the top
        /// 18%, map in the lower-right corner, banner across the bottom 13%, free image near the
        /// centre. The banner sits at z-index 70 and the others at 90.
        /// </summary>
        private string EnsurePosterMediaStyle(string html)
        {
            const string style = @"
<style id=""poster-media-style"">
  .print-page {
    position: relative;
    overflow: hidden;
  }
  .poster-media {
    position: absolute !important;
    display: block;
    object-fit: cover;
    transform-origin: center center;
    user-select: none;
    -webkit-user-drag: none;
  }
  .poster-media-storefront {
    left: 0;
    top: 0;
    width: 100%;
    height: 18%;
    z-index: 90;
  }
  .poster-media-storeMap {
    right: 4%;
    bottom: 4%;
    width: 22%;
    height: 16%;
    z-index: 90;
  }
  .poster-media-bottomBanner {
    left: 0;
    bottom: 0;
    width: 100%;
    height: 13%;
    z-index: 70;
  }
  .poster-media-freeImage {
    left: 36%;
    top: 36%;
    width: 26%;
    height: auto;
    z-index: 90;
  }
</style>";

            // Without a closing head tag the style is prepended. Otherwise it is inserted before
            // every "</head>" match, normally just one.
            if (!Regex.IsMatch(html, "</head>", RegexOptions.IgnoreCase))
            {
                return style + html;
            }

            return Regex.Replace(
                html,
                "</head>",
                style + "</head>",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Inserts the media element right after the opening tag of every div whose class list
        /// contains print-page, so each page gets its own copy. With no such div, it goes right
        /// after the body tag; with no body tag either, it is prepended. A null media item or a
        /// blank key leaves html unchanged.
        /// </summary>
        private string InjectPosterMediaElementIntoPages(string html, PosterMediaItem media)
        {
            if (media == null || string.IsNullOrWhiteSpace(media.Key))
            {
                return html;
            }

            string element = BuildPosterMediaElement(media);

            // Group 2 captures the quote that opens the class value, and \2 requires the same
            // quote to close it. Group 1 keeps the whole opening tag so "$1" can put it back ahead
            // of the element.
            string pagePattern = @"(<div\b[^>]*\bclass\s*=\s*([""'])[^""']*\bprint-page\b[^""']*\2[^>]*>)";
            if (Regex.IsMatch(html, pagePattern, RegexOptions.IgnoreCase))
            {
                return Regex.Replace(
                    html,
                    pagePattern,
                    "$1" + element,
                    RegexOptions.IgnoreCase);
            }

            if (!Regex.IsMatch(html, "<body[^>]*>", RegexOptions.IgnoreCase))
            {
                return element + html;
            }

            return Regex.Replace(
                html,
                "<body([^>]*)>",
                "<body$1>" + element,
                RegexOptions.IgnoreCase);
        }
    }
}
