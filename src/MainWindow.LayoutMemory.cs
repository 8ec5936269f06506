/*
 * Keeps a per-template memory of layout edits made in the poster preview and replays it later. The
 * two Sync methods run scripts in the WebView2 preview that read each element's translate, scale,
 * z-index and font from inline style or data attributes, then pass those values to per-element
 * transform stores. SaveTemplateLayoutMemory filters the snapshots, adds product image transforms,
 * media transforms and custom text fields, and writes a single JSON file for the template. Only
 * after that write succeeds does the written object become _currentTemplateLayoutMemory. The
 * read-side methods turn that object back into snapshots for HTML rewriting, media transforms and
 * {{customText:key}} placeholders, so the JSON file and the in-memory copy have to stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the complete memory object from three sources: the given text snapshots, the live
        /// product image transforms, and the live media items. It falls back to the previous
        /// in-memory copy for image entries, media and text fields, then overwrites the template's
        /// file with the result.
        /// </summary>
        private void SaveTemplateLayoutMemory(
            string templateFileName,
            List<PosterElementStyleSnapshot> snapshots,
            int pageSize)
        {
            // A blank template name or a null list writes nothing and leaves the in-memory copy
            // unchanged.
            if (string.IsNullOrWhiteSpace(templateFileName) || snapshots == null)
            {
                return;
            }

            // Collapses duplicates on LayoutId, Key, Index and Ordinal, compared
            // case-insensitively, and keeps the last snapshot in each group. For example, two
            // snapshots for key "price" with index 3, ordinal -1 and a null layout id both map to
            // "|price|3|-1", and only the later one is stored. FontPt is saved only when the
            // snapshot carries an inline font.
            var elements = snapshots
                .Where(ShouldPersistTemplateLayoutSnapshot)
                .GroupBy(s => (s.LayoutId ?? "") + "|" + (s.Key ?? "") + "|" + s.Index.ToString(CultureInfo.InvariantCulture) + "|" + s.Ordinal.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .Select(s => new TemplateLayoutElementMemory
                {
                    LayoutId = s.LayoutId ?? "",
                    Key = s.Key ?? "",
                    Selector = s.Selector ?? "",
                    Index = s.Index,
                    Ordinal = s.Ordinal,
                    X = s.X,
                    Y = s.Y,
                    Scale = s.Scale,
                    Z = s.Z,
                    FontPt = s.HasInlineFont && !double.IsNaN(s.FontPt) && s.FontPt > 0 ? s.FontPt : (double?)null
                })
                .ToList();

            // 商品图片的变换不在 SyncPreviewPosterElementTransformsAsync 的扫描范围内（它只处理文本元素），
            // 所以单独从 _currentPreviewItems[i].Product.ImageTransforms 里收集出来，
            // 以 Index=i+1、ordinal=-1 作为每个商品自己的键。
            for (int i = 0; i < _currentPreviewItems.Count; i++)
            {
                // Null preview items, and items without a product, are skipped.
                var product = _currentPreviewItems[i]?.Product;
                if (product == null) continue;

                // The transform stored under "image" takes precedence. If the dictionary is null
                // or has no such entry, the product's own ImageX, ImageY and ImageScale are used,
                // and z falls back to 20.
                ImageTransform transform = null;
                product.ImageTransforms?.TryGetValue("image", out transform);

                var scale = transform?.Scale ?? product.ImageScale;
                var x = transform?.X ?? product.ImageX;
                var y = transform?.Y ?? product.ImageY;
                var z = transform?.Z ?? 20;

                // Images with no offset and a scale within 0.001 of 1 are not recorded here. For
                // example, x=0, y=0 and scale=1.0004 is skipped. Because nothing is added for that
                // index, the merge loop below can still carry over an entry saved earlier for the
                // same index.
                if (!(Math.Abs(x) > 0.001 || Math.Abs(y) > 0.001 || Math.Abs(scale - 1.0) > 0.001))
                {
                    continue;
                }

                // Product image entries are keyed by the 1-based position in _currentPreviewItems.
                // The first product is Index 1.
                var productIndex = i + 1;
                // Scale is sanitized only after the change test, so that test sees the raw value.
                scale = SanitizeProductImageScaleValue(scale);
                // Removes any "image" entry for this index that came from the snapshots, so each
                // product index keeps exactly one image entry: the live one.
                elements.RemoveAll(e => e != null
                    && string.Equals(e.Key, "image", StringComparison.OrdinalIgnoreCase)
                    && e.Index == productIndex);
                // LayoutId is left at its default, and Ordinal is -1, the same as the per-product
                // rows produced by the preview script.
                elements.Add(new TemplateLayoutElementMemory
                {
                    Key = "image",
                    Selector = "",
                    Index = productIndex,
                    Ordinal = -1,
                    X = x,
                    Y = y,
                    Scale = scale,
                    Z = z
                });
            }

            // 当前内存里已有、但上面没有重新收集到的 image 项原样合并进来，避免覆盖文件时丢失。
            if (_currentTemplateLayoutMemory?.Elements != null)
            {
                // Only "image" entries are merged back from the previous memory. Any other old
                // element that is missing from the new snapshots is dropped from the file.
                foreach (var saved in _currentTemplateLayoutMemory.Elements)
                {
                    if (saved == null || !string.Equals(saved.Key, "image", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // An index already filled by a live image transform wins over the saved entry.
                    if (elements.Any(e => e != null
                        && string.Equals(e.Key, "image", StringComparison.OrdinalIgnoreCase)
                        && e.Index == saved.Index))
                    {
                        continue;
                    }

                    // The saved object itself is reused, not a copy.
                    elements.Add(saved);
                }
            }

            // Media entries come from every registered item that has a key and a transform.
            // BaseKey falls back to Key when it is null.
            var media = _posterMediaItems.Values
                .Where(item => item != null && item.Transform != null && !string.IsNullOrWhiteSpace(item.Key))
                .Select(item => new TemplateLayoutMediaMemory
                {
                    Key = item.Key,
                    BaseKey = item.BaseKey ?? item.Key,
                    X = item.Transform.X,
                    Y = item.Transform.Y,
                    Scale = item.Transform.Scale,
                    Z = item.Transform.Z
                })
                .ToList();

            // 预览里没有图片项时，保留当前内存里已有的图片记录，避免覆盖文件时把它们抹掉。
            if (media.Count == 0 && _currentTemplateLayoutMemory?.Media != null)
            {
                // The old media list is kept only when no live media exists at all. As soon as one
                // live item exists, old entries for items that are no longer registered are
                // dropped.
                media = _currentTemplateLayoutMemory.Media.ToList();
            }

            // 自定义文字由 SaveTemplateCustomText 直接写入内存；覆盖文件时必须把它带上，否则会丢。
            var textFields = _currentTemplateLayoutMemory?.TextFields != null
                ? _currentTemplateLayoutMemory.TextFields.ToList()
                : new List<TemplateCustomTextMemory>();

            // Template metadata is read from the Templates folder under the application base
            // directory, using the same file name.
            var metadata = TemplateAssetLifecycle.LoadMetadata(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", templateFileName));
            // PageSize is clamped to at least 1, so 0 or a negative value is stored as 1.
            // UpdatedAt is local time.
            var memory = new TemplateLayoutMemory
            {
                Version = 2,
                TemplateId = metadata.TemplateId,
                TemplateFile = templateFileName,
                TemplateFamily = metadata.TemplateFamily,
                SourceCompatibility = metadata.SourceCompatibility,
                TemplateFingerprint = GetCurrentTemplateFingerprint(),
                UpdatedAt = DateTime.Now,
                PageSize = Math.Max(1, pageSize),
                Elements = elements,
                Media = media,
                TextFields = textFields
            };

            // Any failure during directory creation, serialization or writing is swallowed. In
            // that case the in-memory copy still reflects the last successful save.
            try
            {
                Directory.CreateDirectory(GetTemplateLayoutMemoryDirectory());
                var path = GetTemplateLayoutMemoryPath(templateFileName);
                var json = System.Text.Json.JsonSerializer.Serialize(memory, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json, Encoding.UTF8);
                // The in-memory copy is replaced only after the file write succeeds.
                _currentTemplateLayoutMemory = memory;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps only keyed snapshots that differ from the neutral layout or that carry an explicit
        /// font size.
        /// </summary>
        private static bool ShouldPersistTemplateLayoutSnapshot(PosterElementStyleSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Key))
            {
                return false;
            }

            // A tolerance of 0.001 treats tiny drift as no change. For example, X=0.0005, Y=0 and
            // Scale=1 with no inline font returns false.
            var hasVisualChange = Math.Abs(snapshot.X) > 0.001
                || Math.Abs(snapshot.Y) > 0.001
                || Math.Abs(snapshot.Scale - 1.0) > 0.001;
            // The NaN test is needed because snapshots without a font use NaN rather than 0.
            var hasInlineTextChange = snapshot.HasInlineFont && !double.IsNaN(snapshot.FontPt) && snapshot.FontPt > 0;
            return hasVisualChange || hasInlineTextChange;
        }

        /// <summary>
        /// Records one custom text value and immediately re-saves the whole memory file, so the new
        /// text is persisted together with the existing layout.
        /// </summary>
        private void SaveTemplateCustomText(string key, string value)
        {
            key = (key ?? "").Trim();
            // Does nothing unless a template is open and the trimmed key is non-empty.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(_currentTemplateFileName))
            {
                return;
            }

            if (_currentTemplateLayoutMemory == null)
            {
                // The memory is lazily loaded from disk. If no file exists, a fresh object is
                // created that carries the current fingerprint and page size.
                _currentTemplateLayoutMemory = LoadTemplateLayoutMemory(_currentTemplateFileName) ?? new TemplateLayoutMemory
                {
                    TemplateFile = _currentTemplateFileName,
                    TemplateFingerprint = GetCurrentTemplateFingerprint(),
                    PageSize = Math.Max(1, _currentPreviewPageSize)
                };
            }

            if (_currentTemplateLayoutMemory.TextFields == null)
            {
                _currentTemplateLayoutMemory.TextFields = new List<TemplateCustomTextMemory>();
            }

            // Keys match case-insensitively. An existing entry is updated in place, and a missing
            // one is appended, so this method never adds a second entry for the same key.
            var existing = _currentTemplateLayoutMemory.TextFields
                .FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new TemplateCustomTextMemory { Key = key };
                _currentTemplateLayoutMemory.TextFields.Add(existing);
            }
            // A null value is stored as an empty string.
            existing.Value = value ?? "";

            // The snapshots are rebuilt from the stored elements, not read from the live preview,
            // so the re-save writes back the stored text layout unchanged. The ?? guard is needed
            // because the helper returns null when there are no stored elements.
            var snapshots = GetCurrentTemplateLayoutSnapshots() ?? new List<PosterElementStyleSnapshot>();
            SaveTemplateLayoutMemory(_currentTemplateFileName, snapshots, Math.Max(1, _currentPreviewPageSize));
        }

        /// <summary>
        /// Looks up saved text by its trimmed key, case-insensitively, taking the last match. A
        /// saved empty string still wins over the default. Only when there is no match does the
        /// default apply, and a null default becomes "".
        /// </summary>
        private string GetTemplateCustomTextValue(string key, string defaultValue)
        {
            key = (key ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(key) && _currentTemplateLayoutMemory?.TextFields != null)
            {
                var saved = _currentTemplateLayoutMemory.TextFields
                    .LastOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                if (saved != null)
                {
                    return saved.Value ?? "";
                }
            }

            return defaultValue ?? "";
        }

        /// <summary>
        /// Replaces {{customText:key}} or {{text:key|default}} placeholders with editable spans
        /// holding the saved or default text.
        /// </summary>
        private string ApplyTemplateCustomTextPlaceholders(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Script blocks, style blocks and HTML comments are matched as whole alternatives and
            // returned unchanged, so placeholders inside them are left alone. The key must start
            // with a letter. The default is everything after "|" up to optional spaces before
            // "}}", and it cannot span lines. For example, "{{ text: title | Hello }}" gives key
            // "title" and the default " Hello" with its leading space.
            return Regex.Replace(
                html,
                @"<script\b[\s\S]*?</script>|<style\b[\s\S]*?</style>|<!--[\s\S]*?-->|(?<placeholder>\{\{\s*(?:customText|text)\s*:\s*(?<key>[A-Za-z][A-Za-z0-9_.-]*)\s*(?:\|(?<default>.*?))?\s*\}\})",
                match =>
                {
                    // Only the placeholder alternative sets this group. Protected blocks fall
                    // through here verbatim.
                    if (!match.Groups["placeholder"].Success)
                    {
                        return match.Value;
                    }

                    var key = match.Groups["key"].Value;
                    var defaultValue = match.Groups["default"].Success ? match.Groups["default"].Value : "";
                    // Both the text and the key are HTML-encoded before insertion, so saved values
                    // cannot inject markup into the page.
                    var value = System.Net.WebUtility.HtmlEncode(GetTemplateCustomTextValue(key, defaultValue));
                    var encodedKey = System.Net.WebUtility.HtmlEncode(key);
                    return "<span data-editable-text=\"true\" data-custom-text-key=\"" + encodedKey + "\">" + value + "</span>";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Converts the stored elements back into snapshots. It returns null, not an empty list,
        /// when there is no memory or no elements. Entries without a key are skipped, and a stored
        /// scale of 0 or less becomes 1.
        /// </summary>
        private List<PosterElementStyleSnapshot> GetCurrentTemplateLayoutSnapshots()
        {
            var memory = _currentTemplateLayoutMemory;
            if (memory == null || memory.Elements == null || memory.Elements.Count == 0)
            {
                return null;
            }

            return memory.Elements
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Key))
                .Select(e => new PosterElementStyleSnapshot
                {
                    LayoutId = e.LayoutId,
                    Key = e.Key,
                    Selector = e.Selector,
                    Index = e.Index,
                    Ordinal = e.Ordinal,
                    X = e.X,
                    Y = e.Y,
                    Scale = e.Scale <= 0 ? 1.0 : e.Scale,
                    Z = e.Z,
                    FontPt = e.FontPt ?? double.NaN,
                    HasInlineFont = e.FontPt.HasValue && e.FontPt.Value > 0
                })
                .ToList();
        }

        /// <summary>
        /// Rewrites the HTML with the stored layout as it would appear at the given page size. If
        /// nothing is stored, the HTML is returned unchanged.
        /// </summary>
        private string ApplyTemplateLayoutMemoryToHtml(string html, int pageSize)
        {
            var snapshots = GetCurrentTemplateLayoutSnapshots();
            if (snapshots == null || snapshots.Count == 0)
            {
                return html;
            }

            // The shared page-size field is swapped for the duration of the call so the snapshot
            // applier sees pageSize. The finally block restores the original value even if the
            // applier throws.
            var originalPageSize = _currentPreviewPageSize;
            _currentPreviewPageSize = Math.Max(1, pageSize);
            try
            {
                return ApplyPreviewPosterElementSnapshotsToHtml(html, snapshots);
            }
            finally
            {
                _currentPreviewPageSize = originalPageSize;
            }
        }

        /// <summary>
        /// Restores a registered media item's transform from the saved media list. It does nothing
        /// if the key is blank, no media is saved, or the item is not registered.
        /// </summary>
        private void ApplySavedPosterMediaMemoryToItem(string key)
        {
            if (string.IsNullOrWhiteSpace(key)
                || _currentTemplateLayoutMemory?.Media == null
                || !_posterMediaItems.TryGetValue(key, out var item))
            {
                return;
            }

            // Matches on the item's own key. An item whose BaseKey is "freeImage" also accepts an
            // entry keyed "freeImage". The last match in list order wins.
            var saved = _currentTemplateLayoutMemory.Media
                .LastOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase)
                    || (string.Equals(item.BaseKey, "freeImage", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(m.Key, item.BaseKey, StringComparison.OrdinalIgnoreCase)));
            if (saved == null)
            {
                return;
            }

            // The item's transform is replaced, not merged. A saved scale of 0 or less becomes 1.
            item.Transform = new ImageTransform
            {
                X = saved.X,
                Y = saved.Y,
                Scale = saved.Scale <= 0 ? 1.0 : saved.Scale,
                Z = saved.Z
            };
        }

        /// <summary>
        /// Reads the current position, scale, z-index and font of every editable text element in
        /// the preview. It pushes each one into the global or per-product transform store and
        /// returns the same rows as snapshots for saving.
        /// </summary>
        private async Task<List<PosterElementStyleSnapshot>> SyncPreviewPosterElementTransformsAsync()
        {
            var snapshots = new List<PosterElementStyleSnapshot>();
            // Returns an empty list when there is no initialized WebView or no loaded template.
            if (webView?.CoreWebView2 == null || string.IsNullOrEmpty(_currentCleanTemplate))
            {
                return snapshots;
            }

            try
            {
                // The script makes three passes. First, for each global key it emits every edited
                // copy, or the first copy if none were edited; a key that has only one copy is
                // always emitted. Second, it emits elements whose key starts with "layout:" and
                // that have a layout id. Third, it emits product text candidates, skipping nested
                // editables and removing duplicates by key and index. The page size is embedded
                // using the invariant culture.
                var script = @"
(function(){
  const globalKeys = ['fecha', 'address', 'phone', 'horarios', 'businessHours'];
  const productKeys = ['productName', 'category', 'specification', 'specificationDisplay', 'productSpec', 'spec', 'price', 'salePrice', 'originalPrice', 'origPrice', 'huiPrice'];
  const previewPageSize = " + Math.Max(1, _currentPreviewPageSize).ToString(CultureInfo.InvariantCulture) + @";

  function parseTransform(el) {
    const t = el.style.transform || '';
    const tm = t.match(/translate\((-?\d+(?:\.\d+)?)px,\s*(-?\d+(?:\.\d+)?)px\)/);
    const sm = t.match(/scale\((-?\d+(?:\.\d+)?)\)/);
    return {
      x: tm ? parseFloat(tm[1]) : (parseFloat(el.dataset.editX || '0') || 0),
      y: tm ? parseFloat(tm[2]) : (parseFloat(el.dataset.editY || '0') || 0),
      scale: sm ? parseFloat(sm[1]) : (parseFloat(el.dataset.editScale || '1') || 1)
    };
  }

  function getElementKey(el) {
    const explicit = el.getAttribute('data-transform-key');
    if (explicit) return explicit;
    const id = el.id || '';
    if (/^(productName|prodName|name)\d*$/i.test(id)) return 'productName';
    if (/^(category|categoryName|productCategory)\d*$/i.test(id)) return 'category';
    if (/^(specificationDisplay|specification|spec|productSpec)\d*$/i.test(id)) return 'specification';
    if (/^(originalPrice|origPrice|oldPrice|lastPrice)\d*$/i.test(id)) return 'originalPrice';
    if (/^(salePrice|newPrice|price)\d*$/i.test(id)) return 'price';
    if (/^(huiPrice|bulkPrice|promoPrice)\d*$/i.test(id)) return 'huiPrice';
    const cls = el.className || '';
    const classText = typeof cls === 'string' ? cls : (cls.baseVal || '');
    if (/(^|\s)(product-name|prod-name)(\s|$)/i.test(classText)) return 'productName';
    if (/(^|\s)(category|category-name|product-category|prod-category)(\s|$)/i.test(classText)) return 'category';
    if (/(^|\s)(specification|specification-display|product-spec|prod-spec|spec)(\s|$)/i.test(classText)) return 'specification';
    if (/(^|\s)(original-price|orig-price|old-price|last-price)(\s|$)/i.test(classText)) return 'originalPrice';
    if (/(^|\s)(hui-price|bulk-price|promo-price)(\s|$)/i.test(classText)) return 'huiPrice';
    if (/(^|\s)(price|prod-price|price-value|sale-price|new-price)(\s|$)/i.test(classText)) return 'price';
    return '';
  }

  function isProductKey(key) {
    return productKeys.indexOf(key) >= 0;
  }

  function isPageContainer(el) {
    if (!el) return false;
    const cls = el.className || '';
    const classText = typeof cls === 'string' ? cls : (cls.baseVal || '');
    if (/(^|\s)(print-page|poster|page|sheet|footer|container|content|row|barcode)(\s|$)/i.test(classText)) return true;
    return false;
  }

  function getIndex(el) {
    const raw = (el.id || el.getAttribute('data-field') || '').match(/(\d+)$/);
    const pages = Array.from(document.querySelectorAll('.print-page'));
    const page = el.closest('.print-page');
    const pageIndex = page ? Math.max(0, pages.indexOf(page)) : 0;
    let localIndex = raw ? parseInt(raw[1], 10) : (parseInt(el.dataset.index || '1', 10) || 1);
    return pageIndex * previewPageSize + localIndex;
  }

  function toRow(el, key, index, selector, ordinal) {
    const state = parseTransform(el);
    const z = parseInt(el.dataset.editZ || el.style.zIndex || (isProductKey(key) ? '120' : '20'), 10);
    const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
    const explicitFontPt = parseFloat(el.dataset.editFontPt || '');
    return {
      layoutId: el.getAttribute('data-layout-id') || '',
      key: key,
      selector: selector,
      index: index || 0,
      x: state.x,
      y: state.y,
      scale: state.scale,
      z: Number.isFinite(z) ? z : (isProductKey(key) ? 120 : 20),
      fontPt: Number.isFinite(explicitFontPt) && explicitFontPt > 0
        ? explicitFontPt
        : (fontPx > 0 ? fontPx * 0.75 : null),
      hasInlineFont: (Number.isFinite(explicitFontPt) && explicitFontPt > 0) || !!(el.style && el.style.fontSize),
      ordinal: Number.isFinite(ordinal) ? ordinal : -1
    };
  }

  const rows = [];
  globalKeys.forEach(function(key){
    const elements = Array.from(document.querySelectorAll('[data-editable=""poster-element""][data-transform-key=""' + key + '""]'));
    let pushed = false;
    elements.forEach(function(el, ordinal){
      const edited = !!(el.dataset.editFontPt || el.dataset.editX || el.dataset.editY || el.dataset.editScale || el.style.transform || el.style.fontSize);
      if (!edited && elements.length > 1) return;
      rows.push(toRow(el, key, 0, '[data-editable=""poster-element""][data-transform-key=""' + key + '""]', ordinal));
      pushed = true;
    });
    if (!pushed && elements.length > 0) {
      rows.push(toRow(elements[0], key, 0, '[data-editable=""poster-element""][data-transform-key=""' + key + '""]', 0));
    }
  });

  Array.from(document.querySelectorAll('[data-editable=""poster-element""][data-transform-key^=""layout:""]')).forEach(function(el){
    const key = el.getAttribute('data-transform-key') || '';
    const id = el.getAttribute('data-layout-id') || '';
    if (key && id) rows.push(toRow(el, key, 0, '[data-layout-id=""' + id + '""]', 0));
  });

  const seen = new Set();
  const candidates = Array.from(document.querySelectorAll('.product-name, .prod-name, .category, .category-name, .product-category, .prod-category, .specification, .specification-display, .product-spec, .prod-spec, .spec, .price, .prod-price, .price-value, .sale-price, .new-price, .original-price, .orig-price, .old-price, .last-price, .hui-price, .bulk-price, .promo-price, [id^=""productName""], [id^=""prodName""], [id^=""category""], [id^=""categoryName""], [id^=""productCategory""], [id^=""specificationDisplay""], [id^=""specification""], [id^=""productSpec""], [id^=""spec""], [id^=""salePrice""], [id^=""price""], [id^=""originalPrice""], [id^=""origPrice""], [id^=""huiPrice""], [data-transform-key=""category""], [data-editable=""poster-element""][data-index]'));
  candidates.forEach(function(el){
    if (isPageContainer(el)) return;
    const parentEditable = el.parentElement ? el.parentElement.closest('[data-editable=""poster-element""]') : null;
    if (parentEditable && parentEditable !== el) return;
    const key = getElementKey(el);
    if (!isProductKey(key)) return;
    const index = getIndex(el);
    if (!index) return;
    const dedupeKey = key + ':' + index;
    if (seen.has(dedupeKey)) return;
    seen.add(dedupeKey);
    const selector = el.id
      ? '#' + el.id
      : '[data-editable=""poster-element""][data-transform-key=""' + key.replace(/""/g, '\\""') + '""][data-index=""' + String(index) + '""]';
    rows.push(toRow(el, key, index, selector, -1));
  });
  return rows;
})();";

                // getIndex in the script adds pages times page size. For example, id "price3" on
                // the second print-page with page size 4 gives 1*4+3=7. fontPt is the computed px
                // size times 0.75, and z defaults to 120 for product keys and 20 otherwise.
                var raw = await webView.CoreWebView2.ExecuteScriptAsync(script);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    return snapshots;
                }

                // The script's return value arrives as JSON text. Each row becomes a dictionary
                // whose values the Json helpers then read.
                var rows = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(raw);
                if (rows == null)
                {
                    return snapshots;
                }

                foreach (var row in rows)
                {
                    var key = row.TryGetValue("key", out var keyObj) ? GetJsonString(keyObj) : "";
                    var layoutId = row.TryGetValue("layoutId", out var layoutIdObj) ? GetJsonString(layoutIdObj) : "";
                    // If a row has no selector, one is built from the key.
                    var selector = row.TryGetValue("selector", out var selectorObj) ? GetJsonString(selectorObj) : BuildPosterElementSelector(key);
                    // Numeric JSON values are truncated to int for index, z and ordinal.
                    var index = row.TryGetValue("index", out var indexObj) ? (int)GetJsonDouble(indexObj) : 0;
                    var x = row.TryGetValue("x", out var xObj) ? GetJsonDouble(xObj) : 0;
                    var y = row.TryGetValue("y", out var yObj) ? GetJsonDouble(yObj) : 0;
                    var scale = row.TryGetValue("scale", out var scaleObj) ? GetJsonDouble(scaleObj) : 1;
                    var z = row.TryGetValue("z", out var zObj) ? (int)GetJsonDouble(zObj) : 20;
                    var fontPt = row.TryGetValue("fontPt", out var fontObj) ? GetJsonDouble(fontObj) : double.NaN;
                    var hasInlineFont = row.TryGetValue("hasInlineFont", out var inlineObj) && GetJsonBool(inlineObj);
                    var ordinal = row.TryGetValue("ordinal", out var ordinalObj) ? (int)GetJsonDouble(ordinalObj) : -1;
                    var snapshot = new PosterElementStyleSnapshot
                    {
                        LayoutId = layoutId,
                        Key = key,
                        Selector = selector,
                        Index = index,
                        X = x,
                        Y = y,
                        Scale = scale,
                        Z = z,
                        FontPt = fontPt,
                        HasInlineFont = hasInlineFont,
                        Ordinal = ordinal
                    };
                    // The snapshot is added before the store call. Rows already processed
                    // therefore remain in the result if a later row throws.
                    snapshots.Add(snapshot);

                    // Global keys are stored by selector, while product keys are stored by index.
                    // The font is passed only when it was set inline; otherwise NaN is passed.
                    if (IsGlobalPosterElementKey(key))
                    {
                        SaveGlobalPosterElementTransform(selector, key, scale, x, y, z, hasInlineFont ? fontPt : double.NaN);
                    }
                    else
                    {
                        SavePosterElementTransform(index, key, scale, x, y, z, selector, hasInlineFont ? fontPt : double.NaN);
                    }
                }
            }
            catch
            {
            }

            // This line is also reached after any swallowed exception. In that case the list holds
            // only the rows processed before the failure.
            return snapshots;
        }

        /// <summary>
        /// Reads the translate, scale and z of every poster-media element in the preview and stores
        /// them by media key.
        /// </summary>
        private async Task SyncPreviewPosterMediaTransformsAsync()
        {
            // Skipped when no media items are registered, which also avoids an unnecessary script
            // call.
            if (webView?.CoreWebView2 == null || _posterMediaItems.Count == 0)
            {
                return;
            }

            try
            {
                // A missing or unparsable z-index falls back to 90. Transform values come from
                // inline style first, then from the edit data attributes.
                const string script = @"
(function(){
  return Array.from(document.querySelectorAll('[data-editable=""poster-media""][data-media-key]')).map(function(el){
    const t = el.style.transform || '';
    const tm = t.match(/translate\((-?\d+(?:\.\d+)?)px,\s*(-?\d+(?:\.\d+)?)px\)/);
    const sm = t.match(/scale\((-?\d+(?:\.\d+)?)\)/);
    const z = parseInt(el.dataset.editZ || el.style.zIndex || '90', 10);
    return {
      key: el.getAttribute('data-media-key') || '',
      x: tm ? parseFloat(tm[1]) : (parseFloat(el.dataset.editX || '0') || 0),
      y: tm ? parseFloat(tm[2]) : (parseFloat(el.dataset.editY || '0') || 0),
      scale: sm ? parseFloat(sm[1]) : (parseFloat(el.dataset.editScale || '1') || 1),
      z: Number.isFinite(z) ? z : 90
    };
  });
})();";

                var raw = await webView.CoreWebView2.ExecuteScriptAsync(script);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    return;
                }

                var rows = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(raw);
                if (rows == null)
                {
                    return;
                }

                // Only the first row for each media key is applied, compared case-insensitively.
                // Later duplicates are ignored.
                var synced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in rows)
                {
                    var key = row.TryGetValue("key", out var keyObj) ? GetJsonString(keyObj) : "";
                    if (string.IsNullOrWhiteSpace(key) || !synced.Add(key))
                    {
                        continue;
                    }

                    var x = row.TryGetValue("x", out var xObj) ? GetJsonDouble(xObj) : 0;
                    var y = row.TryGetValue("y", out var yObj) ? GetJsonDouble(yObj) : 0;
                    var scale = row.TryGetValue("scale", out var scaleObj) ? GetJsonDouble(scaleObj) : 1;
                    var z = row.TryGetValue("z", out var zObj) ? (int)GetJsonDouble(zObj) : 90;
                    SavePosterMediaTransform(key, scale, x, y, z);
                }
            }
            catch
            {
            }
        }
    }
}
