/*
 * Handles edits made in the WebView2 poster preview and writes them back to the product, media and
 * template state. A right-click is resolved by calling a page-side hit-test function, parsing its
 * JSON result into a PosterImageActionTarget and building a WPF context menu whose items call
 * RemovePosterMedia or HandlePosterImageActionAsync. Drag and scale edits land in one of three
 * places: per-product ImageTransforms, PosterMediaItem transforms, or inline CSS written into
 * _currentCleanTemplate for global elements such as address or phone. Template HTML is edited with
 * regular expressions over opening tags and CSS rule bodies, with each rewrite limited to 200 ms.
 * Switching to another template discards every template-scoped adjustment.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        // ===== Poster image context menu =====
        private async void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Without a live CoreWebView2 the event is left unhandled, so WebView2 shows its
            // default menu.
            var core = webView?.CoreWebView2;
            if (core == null) return;

            // The deferral keeps WebView2 from showing any menu until the awaited script has
            // returned and Handled has been decided; it must be completed on every path, hence the
            // finally block.
            var deferral = e.GetDeferral();
            try
            {
                // Coordinates are formatted with the invariant culture so the injected JavaScript
                // always gets a '.' decimal separator; a culture using commas would produce an
                // extra argument or a syntax error.
                string xScript = e.Location.X.ToString(CultureInfo.InvariantCulture);
                string yScript = e.Location.Y.ToString(CultureInfo.InvariantCulture);

                string script = $@"
(function(){{
  if (typeof window.__posterPreviewGetContextMenuTargetAt !== 'function') return null;
  return window.__posterPreviewGetContextMenuTargetAt({xScript}, {yScript});
}})();";

                // ExecuteScriptAsync returns the script result JSON-encoded, which is the text
                // "null" when the page has no hit-test function or nothing is under the pointer.
                string scriptResult = await core.ExecuteScriptAsync(script);
                var target = ParsePosterImageActionTarget(scriptResult);
                if (target != null)
                {
                    // Setting Handled suppresses the browser's own menu only when a poster target
                    // was found; everywhere else the default menu still appears.
                    e.Handled = true;
                    // The WPF menu is built on the dispatcher thread because the continuation
                    // after the await is not guaranteed to run there.
                    await this.Dispatcher.InvokeAsync(() => ShowPosterImageActionContextMenu(target));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Converts the JSON from the page hit-test into a target, returning null for empty, null
        /// or false results, non-object JSON, malformed JSON or a target that cannot be acted on.
        /// </summary>
        private static PosterImageActionTarget ParsePosterImageActionTarget(string scriptResult)
        {
            if (string.IsNullOrWhiteSpace(scriptResult)
                || string.Equals(scriptResult, "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scriptResult, "false", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                using (var doc = JsonDocument.Parse(scriptResult))
                {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                int index = 0;
                // A missing or non-integer index leaves index at 0, which fails the index check
                // below unless a barcode is present.
                if (root.TryGetProperty("index", out var i) && i.ValueKind == JsonValueKind.Number)
                    i.TryGetInt32(out index);

                string barcode = root.TryGetProperty("barcode", out var b) && b.ValueKind == JsonValueKind.String
                    ? b.GetString()
                    : "";
                string imageSource = root.TryGetProperty("imageSource", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString()
                    : "";
                string mediaKey = root.TryGetProperty("mediaKey", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : "";
                string targetType = root.TryGetProperty("targetType", out var tt) && tt.ValueKind == JsonValueKind.String
                    ? tt.GetString()
                    : "";

                // With no explicit type, the presence of mediaKey decides the kind:
                // {"mediaKey":"m1"} becomes posterMedia, while {"index":2} becomes productImage.
                if (string.IsNullOrWhiteSpace(targetType))
                {
                    targetType = string.IsNullOrWhiteSpace(mediaKey) ? "productImage" : "posterMedia";
                }

                // Poster media is addressed only by mediaKey; any other type needs either a
                // 1-based index of at least 1 or a non-blank barcode, so {"index":0,"barcode":""}
                // yields null.
                if (string.Equals(targetType, "posterMedia", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(mediaKey)) return null;
                }
                else if (index < 1 && string.IsNullOrWhiteSpace(barcode))
                {
                    return null;
                }

                return new PosterImageActionTarget
                {
                    Index = index,
                    Barcode = barcode ?? "",
                    ImageSource = imageSource ?? "",
                    MediaKey = mediaKey ?? "",
                    TargetType = targetType ?? ""
                };
                }
            }
            catch
            {
                return null;
            }
        }

        // The context menu event can fire twice in quick succession; the same
        // target requested again within 250 ms is ignored.
        private void ShowPosterImageActionContextMenu(PosterImageActionTarget target)
        {
            if (target == null) return;

            // All five fields go into the key, so a right-click on a different element inside the
            // 250 ms window still opens its own menu.
            string dedupKey = string.Format("{0}|{1}|{2}|{3}|{4}",
                target.TargetType, target.MediaKey, target.Index, target.Barcode, target.ImageSource);
            var now = DateTime.UtcNow;
            if (string.Equals(dedupKey, _lastPosterImageContextMenuKey, StringComparison.Ordinal)
                && (now - _lastPosterImageContextMenuAt).TotalMilliseconds < 250)
            {
                return;
            }
            // The key and time are recorded before the menu opens, so a repeated event is dropped
            // even while the first menu is still open.
            _lastPosterImageContextMenuKey = dedupKey;
            _lastPosterImageContextMenuAt = now;

            // MousePoint placement opens the menu at the cursor over the WebView rather than at a
            // fixed spot on the control.
            var menu = new ContextMenu
            {
                PlacementTarget = webView,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };

            // Poster media supports right-click deletion.
            if (string.Equals(target.TargetType, "posterMedia", StringComparison.OrdinalIgnoreCase))
            {
                // Media targets get a single delete item and none of the product image actions
                // below.
                var deleteItem = new MenuItem { Header = "删除这张素材" };
                deleteItem.Click += (s, args) => RemovePosterMedia(target.MediaKey);
                menu.Items.Add(deleteItem);
                menu.IsOpen = true;
                return;
            }

            string barcode = (target.Barcode ?? "").Trim();
            bool useOriginal = false;
            int autoRejectedVersion = 0;
            if (!string.IsNullOrWhiteSpace(barcode))
            {
                // Image processing state is read only when there is a barcode; a target known only
                // by index keeps the defaults, so restore stays enabled and no status line is
                // shown.
                LocalImageStateService.GetState(barcode, out useOriginal, out autoRejectedVersion);
            }

            var removeBgItem = new MenuItem { Header = "自动抠白底" };
            // Each item passes the same index, image source and barcode, differing only in the
            // action name given to HandlePosterImageActionAsync.
            removeBgItem.Click += async (s, args) =>
                await HandlePosterImageActionAsync(target.Index, "removeWhiteBackground", target.ImageSource, target.Barcode);

            // Restore is disabled when the state already says the original image is in use.
            var restoreItem = new MenuItem
            {
                Header = "恢复原图",
                IsEnabled = !useOriginal
            };
            restoreItem.Click += async (s, args) =>
                await HandlePosterImageActionAsync(target.Index, "restoreOriginal", target.ImageSource, target.Barcode);

            var reprocessItem = new MenuItem { Header = "重新自动处理" };
            reprocessItem.Click += async (s, args) =>
                await HandlePosterImageActionAsync(target.Index, "reprocessAutomatically", target.ImageSource, target.Barcode);

            var clearCacheItem = new MenuItem { Header = "清除图片缓存" };
            clearCacheItem.Click += async (s, args) =>
                await HandlePosterImageActionAsync(target.Index, "clearImageCache", target.ImageSource, target.Barcode);

            menu.Items.Add(removeBgItem);
            menu.Items.Add(restoreItem);
            menu.Items.Add(reprocessItem);
            menu.Items.Add(clearCacheItem);

            // A disabled status line is added when the original is forced or an automatic result
            // was rejected; the header shows the version number, e.g. "v3" when
            // autoRejectedVersion is 3.
            if (useOriginal || autoRejectedVersion > 0)
            {
                menu.Items.Add(new Separator());
                var hintItem = new MenuItem
                {
                    Header = useOriginal
                        ? "当前状态：使用原图（不自动抠图）"
                        : "当前状态：自动抠图在 v" + autoRejectedVersion + " 已判定不可靠",
                    IsEnabled = false
                };
                menu.Items.Add(hintItem);
            }

            // Restoring a legacy backup of the original is offered only when one exists.
            if (!string.IsNullOrWhiteSpace(barcode) && LegacyOriginalBackupExists(barcode))
            {
                menu.Items.Add(new Separator());
                var restoreLegacyItem = new MenuItem
                {
                    Header = "恢复旧版备份的原图（修复被旧版覆盖的图片）"
                };
                restoreLegacyItem.Click += async (s, args) =>
                    await HandlePosterImageActionAsync(target.Index, "restoreLegacyBackup", target.ImageSource, target.Barcode);
                menu.Items.Add(restoreLegacyItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Any exception from the repository is treated as "no backup", which hides the menu item
        /// rather than breaking menu construction.
        /// </summary>
        private static bool LegacyOriginalBackupExists(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return false;
            try { return ProductImageRepository.LegacyOriginalBackupExists(barcode); }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The preview is refreshed only when a media item with that key actually existed, so blank
        /// or unknown keys do nothing.
        /// </summary>
        private void RemovePosterMedia(string mediaKey)
        {
            if (string.IsNullOrWhiteSpace(mediaKey)) return;
            if (_posterMediaItems.Remove(mediaKey))
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Stores a dragged or scaled media element by key; unknown keys are ignored and nothing is
        /// re-rendered here.
        /// </summary>
        private void SavePosterMediaTransform(string mediaKey, double scale, double x, double y, int z)
        {
            if (string.IsNullOrWhiteSpace(mediaKey)) return;

            if (!_posterMediaItems.TryGetValue(mediaKey, out PosterMediaItem item))
            {
                return;
            }

            // A missing transform is first filled from the default for that key; all four fields
            // are then overwritten.
            if (item.Transform == null)
            {
                item.Transform = GetDefaultPosterMediaTransform(mediaKey);
            }

            item.Transform.Scale = scale;
            item.Transform.X = x;
            item.Transform.Y = y;
            item.Transform.Z = z;
        }

        /// <summary>
        /// JSON strings give their unquoted text and other JSON values their raw JSON text (a
        /// number 12.5 gives "12.5"); non-JSON values use ToString, and null gives "".
        /// </summary>
        private string GetJsonString(object value)
        {
            if (value is JsonElement elem)
                return elem.ValueKind == JsonValueKind.String ? elem.GetString() : elem.ToString();
            return value?.ToString() ?? "";
        }

        private double GetJsonDouble(object value)
        {
            if (value is JsonElement elem)
            {
                if (elem.ValueKind == JsonValueKind.Number && elem.TryGetDouble(out double d))
                    return d;
                if (double.TryParse(elem.ToString(), out double p))
                    return p;
            }
            return Convert.ToDouble(value);
        }

        /// <summary>
        /// Returns true only for JSON true or a string that parses as a boolean true, such as
        /// "True"; numbers, null and unparseable text are false.
        /// </summary>
        private bool GetJsonBool(object value)
        {
            if (value is JsonElement elem)
            {
                if (elem.ValueKind == JsonValueKind.True) return true;
                if (elem.ValueKind == JsonValueKind.False) return false;
                if (elem.ValueKind == JsonValueKind.String)
                    return bool.TryParse(elem.GetString(), out bool b) && b;
                return false;
            }
            return value is bool val ? val : (bool.TryParse(value?.ToString(), out bool parsed) && parsed);
        }

        /// <summary>
        /// Applies to the first cart entry whose barcode matches the trimmed text box exactly
        /// (ordinal, case-sensitive); only the scale is sanitized, while X and Y are stored as
        /// given.
        /// </summary>
        private void SaveImageTransform(double scale, double x, double y)
        {
            string barcode = barcodeTb.Text.Trim();
            var p = _cart.FirstOrDefault(c => c.Product?.Barcode == barcode);
            if (p == null) return;

            scale = SanitizeProductImageScaleValue(scale);
            p.Product.ImageScale = scale;
            p.Product.ImageX = x;
            p.Product.ImageY = y;
        }

        /// <summary>
        /// Routes a preview edit by key: global keys rewrite the template, anything else is stored
        /// on the product at the 1-based preview index, and index 0 or one past the count is
        /// ignored.
        /// </summary>
        private void SavePosterElementTransform(int index, string elementKey, double scale, double x, double y, int z, string selector, double fontPt = double.NaN)
        {
            if (IsGlobalPosterElementKey(elementKey))
            {
                SaveGlobalPosterElementTransform(selector, elementKey, scale, x, y, z, fontPt);
                return;
            }

            if (index < 1 || index > _currentPreviewItems.Count) return;

            var item = _currentPreviewItems[index - 1];
            if (item?.Product == null) return;

            if (item.Product.ImageTransforms == null)
            {
                item.Product.ImageTransforms = new Dictionary<string, ImageTransform>();
            }

            // A blank key is treated as the main product image.
            elementKey = string.IsNullOrWhiteSpace(elementKey) ? "image" : elementKey;

            // The main image is written both to the ImageScale/ImageX/ImageY fields and to the
            // "image" entry of ImageTransforms so the two stay in step.
            if (elementKey == "image")
            {
                scale = SanitizeProductImageScaleValue(scale);
                item.Product.ImageScale = scale;
                item.Product.ImageX = x;
                item.Product.ImageY = y;
                item.Product.ImageTransforms["image"] = new ImageTransform { Scale = scale, X = x, Y = y, Z = z, FontPt = fontPt };
                return;
            }

            // Other per-product elements are replaced wholesale with a new ImageTransform; nothing
            // from a previous entry is merged.
            item.Product.ImageTransforms[elementKey] = new ImageTransform { Scale = scale, X = x, Y = y, Z = z, FontPt = fontPt };
        }

        /// <summary>
        /// The first non-blank selection is only remembered; later selections clear adjustments
        /// only when the file name differs ignoring case, so reselecting the same template keeps
        /// them.
        /// </summary>
        private void HandleSelectedTemplateChanged(string selectedTemplate)
        {
            selectedTemplate = (selectedTemplate ?? "").Trim();
            if (string.IsNullOrWhiteSpace(selectedTemplate))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_lastSelectedTemplateFileName))
            {
                _lastSelectedTemplateFileName = selectedTemplate;
                return;
            }

            if (string.Equals(_lastSelectedTemplateFileName, selectedTemplate, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ClearTemplateScopedPosterAdjustments();
            _lastSelectedTemplateFileName = selectedTemplate;
        }

        /// <summary>
        /// Resets every product in the cart to scale 1 at offset 0 with no element transforms, then
        /// drops preview items, media, the layout memory and the address font, and invalidates the
        /// cached preview HTML and snapshot.
        /// </summary>
        private void ClearTemplateScopedPosterAdjustments()
        {
            foreach (var item in _cart)
            {
                var product = item?.Product;
                if (product == null)
                {
                    continue;
                }

                product.ImageScale = 1.0;
                product.ImageX = 0.0;
                product.ImageY = 0.0;
                if (product.ImageTransforms == null)
                {
                    product.ImageTransforms = new Dictionary<string, ImageTransform>();
                }
                else
                {
                    product.ImageTransforms.Clear();
                }
            }

            _currentPreviewItems.Clear();
            _posterMediaItems.Clear();
            _currentTemplateLayoutMemory = null;
            _addressFontPt = double.NaN;
            _lastPreviewHtml = string.Empty;
            _previewSnapshotValid = false;
        }

        /// <summary>
        /// Keys starting with "layout:" and the fixed names listed are shared by the whole poster,
        /// so their edits go into the template instead of a product.
        /// </summary>
        private bool IsGlobalPosterElementKey(string elementKey)
        {
            return (elementKey ?? "").StartsWith("layout:", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "fecha", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "address", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "horarios", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "businessHours", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "phone", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "cashPanelTitle", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(elementKey, "cardPanelTitle", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a global element's transform as inline CSS on its tag in _currentCleanTemplate;
        /// with no template loaded nothing is saved.
        /// </summary>
        private void SaveGlobalPosterElementTransform(string selector, string elementKey, double scale, double x, double y, int z, double fontPt = double.NaN)
        {
            if (string.IsNullOrWhiteSpace(_currentCleanTemplate))
            {
                return;
            }

            bool isAddress = string.Equals(elementKey, "address", StringComparison.OrdinalIgnoreCase);
            // The address font size is remembered only when it is positive; NaN means the font was
            // not edited.
            if (isAddress && !double.IsNaN(fontPt) && fontPt > 0)
            {
                _addressFontPt = fontPt;
            }

            // A blank selector is rebuilt from the key, e.g. "phone" becomes the
            // data-transform-key selector for "phone".
            selector = string.IsNullOrWhiteSpace(selector) ? BuildPosterElementSelector(elementKey) : selector.Trim();
            if (string.IsNullOrWhiteSpace(selector))
            {
                return;
            }

            _currentCleanTemplate = UpdatePosterElementInlineStyle(_currentCleanTemplate, selector, declarations =>
            {
                // The transform is written only when it differs from identity by more than 0.001;
                // an edit back to scale 1 at 0,0 leaves any transform already in the style
                // unchanged.
                if (Math.Abs(x) > 0.001 || Math.Abs(y) > 0.001 || Math.Abs(scale - 1.0) > 0.001)
                {
                    // Example: x 12.5, y -3 and scale 1.2 give "translate(12.5px, -3px)
                    // scale(1.2)".
                    declarations = UpsertCssDeclaration(declarations, "transform", "translate(" + FormatCssNumber(x) + "px, " + FormatCssNumber(y) + "px) scale(" + FormatCssNumber(scale) + ")");
                    declarations = UpsertCssDeclaration(declarations, "transform-origin", "center center");
                }

                // z-index is written on every save, even when the transform is skipped.
                declarations = UpsertCssDeclaration(declarations, "z-index", z.ToString(CultureInfo.InvariantCulture));

                if (!double.IsNaN(fontPt))
                {
                    declarations = UpsertCssDeclaration(declarations, "font-size", FormatCssNumber(fontPt) + "pt !important");
                }

                return declarations;
            });

            if (isAddress && !double.IsNaN(fontPt))
            {
                // For the address, the .address rule in the template's CSS is updated as well as
                // the element's inline style.
                _currentCleanTemplate = UpdateCssRuleDeclarations(_currentCleanTemplate, ".address", declarations =>
                    ApplyAddressFontDeclarations(declarations, fontPt));
            }

            // The cached preview HTML is emptied because it no longer matches the edited template.
            _lastPreviewHtml = string.Empty;
        }

        /// <summary>
        /// Only selectors naming the store name (.store-name, its data-editable form,
        /// .brand-title.store or .store) are accepted; other selectors are ignored.
        /// </summary>
        private void SaveTemplateElementStyle(string selector, double leftMm, double topMm, double fontPt)
        {
            if (string.IsNullOrWhiteSpace(_currentCleanTemplate))
            {
                return;
            }

            selector = selector?.Trim() ?? "";
            bool isClassStoreName = string.Equals(selector, ".store-name", StringComparison.OrdinalIgnoreCase);
            bool isDataStoreName = string.Equals(selector, "[data-editable=\"store-name\"]", StringComparison.OrdinalIgnoreCase);
            bool isBrandStore = string.Equals(selector, ".brand-title.store", StringComparison.OrdinalIgnoreCase) || string.Equals(selector, ".store", StringComparison.OrdinalIgnoreCase);

            if (!isClassStoreName && !isDataStoreName && !isBrandStore)
            {
                return;
            }

            // The .store-name CSS rule gets size without position, while the element's inline
            // style below also receives absolute left and top.
            if (isClassStoreName)
            {
                _currentCleanTemplate = UpdateCssRuleDeclarations(_currentCleanTemplate, ".store-name", declarations =>
                    ApplyStoreNameStyleDeclarations(declarations, leftMm, topMm, fontPt, includePosition: false));
            }

            _currentCleanTemplate = UpdateDataEditableStoreNameInlineStyle(_currentCleanTemplate, leftMm, topMm, fontPt);
            _lastPreviewHtml = string.Empty;
        }

        /// <summary>
        /// Each NaN argument leaves its property untouched, so callers can change only the font or
        /// only the position.
        /// </summary>
        private static string ApplyStoreNameStyleDeclarations(string declarations, double leftMm, double topMm, double fontPt, bool includePosition)
        {
            if (includePosition)
            {
                declarations = UpsertCssDeclaration(declarations, "position", "absolute");
            }

            if (!double.IsNaN(leftMm))
            {
                declarations = UpsertCssDeclaration(declarations, "left", FormatCssNumber(leftMm) + "mm");
            }

            if (!double.IsNaN(topMm))
            {
                declarations = UpsertCssDeclaration(declarations, "top", FormatCssNumber(topMm) + "mm");
            }

            if (!double.IsNaN(fontPt))
            {
                declarations = UpsertCssDeclaration(declarations, "font-size", FormatCssNumber(fontPt) + "pt !important");
                // Line height follows the font at 1.05 times with a 6 pt minimum: 20 pt gives 21
                // pt, while 4 pt gives 6 pt instead of 4.2.
                declarations = UpsertCssDeclaration(declarations, "line-height", FormatCssNumber(Math.Max(6.0, fontPt * 1.05)) + "pt !important");
            }

            return declarations;
        }

        /// <summary>
        /// Rewrites the style attribute of the first opening tag that IsStoreNameElementAttributes
        /// accepts; later tags pass through unchanged because of the updated flag.
        /// </summary>
        private static string UpdateDataEditableStoreNameInlineStyle(string html, double leftMm, double topMm, double fontPt)
        {
            if (string.IsNullOrEmpty(html)) return html;
            // The pattern matches opening tags only; closing tags begin with '/' and fail the
            // letter check on the tag name.
            string tagPattern = @"<(?<tag>[A-Za-z][\w:-]*)(?<attrs>[^>]*)>";
            bool updated = false;
            return System.Text.RegularExpressions.Regex.Replace(html, tagPattern, match =>
            {
                if (updated) return match.Value;
                string attrs = match.Groups["attrs"].Value;
                if (!IsStoreNameElementAttributes(attrs)) return match.Value;
                updated = true;
                string stylePattern = @"\bstyle\s*=\s*([""'])(?<style>.*?)\1";
                if (System.Text.RegularExpressions.Regex.IsMatch(attrs, stylePattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // The existing quote character is reused so the attribute stays well formed
                    // inside either quote style.
                    attrs = System.Text.RegularExpressions.Regex.Replace(attrs, stylePattern, styleMatch =>
                    {
                        string quote = styleMatch.Groups[1].Value;
                        string style = ApplyStoreNameStyleDeclarations(styleMatch.Groups["style"].Value, leftMm, topMm, fontPt, includePosition: true);
                        return "style=" + quote + style.Trim() + quote;
                    }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                else
                {
                    string style = ApplyStoreNameStyleDeclarations("", leftMm, topMm, fontPt, includePosition: true).Trim();
                    // A tag without a style attribute gets a new double-quoted one appended after
                    // its other attributes.
                    attrs += " style=\"" + style + "\"";
                }
                return "<" + match.Groups["tag"].Value + attrs + ">";
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Accepts data-editable="store-name", a class list containing the token store-name, or one
        /// containing both brand-title and store; class="brand-title store big" matches,
        /// class="store" alone does not.
        /// </summary>
        private static bool IsStoreNameElementAttributes(string attrs)
        {
            if (string.IsNullOrWhiteSpace(attrs)) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-editable\s*=\s*[""']store-name[""']", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return true;
            }
            var classMatch = System.Text.RegularExpressions.Regex.Match(attrs, @"\bclass\s*=\s*([""'])(?<value>.*?)\1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!classMatch.Success) return false;
            string classValue = classMatch.Groups["value"].Value;
            // Token matching needs whitespace or a string edge on both sides, so "store-name-x" is
            // not the token "store-name".
            return System.Text.RegularExpressions.Regex.IsMatch(classValue, @"(^|\s)store-name(\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   || (System.Text.RegularExpressions.Regex.IsMatch(classValue, @"(^|\s)brand-title(\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                       && System.Text.RegularExpressions.Regex.IsMatch(classValue, @"(^|\s)store(\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Example: "phone" gives [data-editable="poster-element"][data-transform-key="phone"].
        /// </summary>
        private static string BuildPosterElementSelector(string elementKey)
        {
            if (string.IsNullOrWhiteSpace(elementKey)) return "";
            return "[data-editable=\"poster-element\"][data-transform-key=\"" + elementKey.Trim() + "\"]";
        }

        /// <summary>
        /// Only the data-transform-key value is taken from the selector; a selector without one
        /// leaves the HTML unchanged, whatever else it contains.
        /// </summary>
        private static string UpdatePosterElementInlineStyle(string html, string selector, Func<string, string> update, bool updateAll = false)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(selector) || update == null) return html;

            var keyMatch = System.Text.RegularExpressions.Regex.Match(selector, @"data-transform-key\s*=\s*[""'](?<key>[^""']+)[""']", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!keyMatch.Success) return html;
            string rawKey = keyMatch.Groups["key"].Value;
            string escapedKey = System.Text.RegularExpressions.Regex.Escape(rawKey);
            string tagPattern = @"<(?<tag>[A-Za-z][\w:-]*)(?<attrs>[^>]*)>";
            bool updated = false;
            return System.Text.RegularExpressions.Regex.Replace(html, tagPattern, match =>
            {
                // Unless updateAll is set, only the first matching tag in document order is
                // rewritten.
                if (updated && !updateAll) return match.Value;
                string attrs = match.Groups["attrs"].Value;
                // A tag also matches when IsLikelySpecificGlobalElement accepts it for the key,
                // even without a matching data-transform-key.
                bool selectorMatches = System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-transform-key\s*=\s*[""']" + escapedKey + @"[""']", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                                       | IsLikelySpecificGlobalElement(attrs, rawKey);
                if (!selectorMatches) return match.Value;
                updated = true;
                // The matched tag's attributes go through EnsurePosterElementAttributes before the
                // style is edited.
                attrs = EnsurePosterElementAttributes(attrs, rawKey);
                string stylePattern = @"\bstyle\s*=\s*([""'])(?<style>.*?)\1";
                if (System.Text.RegularExpressions.Regex.IsMatch(attrs, stylePattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    attrs = System.Text.RegularExpressions.Regex.Replace(attrs, stylePattern, styleMatch =>
                    {
                        string quote = styleMatch.Groups[1].Value;
                        string style = update(styleMatch.Groups["style"].Value).Trim();
                        return "style=" + quote + style + quote;
                    }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                else
                {
                    string style = update("").Trim();
                    attrs += " style=\"" + style + "\"";
                }
                return "<" + match.Groups["tag"].Value + attrs + ">";
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Rewrites the body of every CSS rule whose selector text is directly followed by '{'; the
        /// non-greedy body stops at the first '}', and the output is normalized to "selector
        /// {body}".
        /// </summary>
        private static string UpdateCssRuleDeclarations(string html, string selector, Func<string, string> update)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(selector) || update == null) return html;
            // The selector is escaped, so ".address" matches only that literal text, including
            // where it ends a longer selector such as "div .address".
            string escapedSelector = System.Text.RegularExpressions.Regex.Escape(selector);
            string pattern = @"(?<selector>" + escapedSelector + @")\s*\{(?<body>[\s\S]*?)\}";
            return System.Text.RegularExpressions.Regex.Replace(html, pattern, match =>
            {
                string body = match.Groups["body"].Value;
                string updatedBody = update(body);
                return match.Groups["selector"].Value + " {" + updatedBody + "}";
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Replaces every declaration of the property that starts the text or follows ';' or a line
        /// break; otherwise appends it using the text's newline style and indent.
        /// </summary>
        private static string UpsertCssDeclaration(string declarations, string property, string value)
        {
            declarations = declarations ?? "";
            // The property must be followed by optional spaces and ':', so "transform" does not
            // match "transform-origin".
            string declarationPattern = @"(?<prefix>^|[;\r\n]\s*)" + System.Text.RegularExpressions.Regex.Escape(property) + @"\s*:\s*[^;]+;?";
            if (System.Text.RegularExpressions.Regex.IsMatch(declarations, declarationPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return System.Text.RegularExpressions.Regex.Replace(declarations, declarationPattern, match =>
                {
                    // Example: "color: red; z-index: 1" with z-index 5 gives "color: red; z-index:
                    // 5;" because the "; " before z-index is kept as prefix.
                    return match.Groups["prefix"].Value + property + ": " + value + ";";
                }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            string newline = declarations.Contains("\r\n") ? "\r\n" : "\n";
            string indent = DetectCssIndent(declarations);
            string trimmed = declarations.TrimEnd();
            // Example: appending z-index 5 to "" gives "\n    z-index: 5;\n"; inline-style callers
            // trim this to "z-index: 5;".
            return trimmed + newline + indent + property + ": " + value + ";" + newline;
        }

        /// <summary>
        /// Returns the indent of the first declaration that begins a line, or four spaces when
        /// there is none.
        /// </summary>
        private static string DetectCssIndent(string declarations)
        {
            if (string.IsNullOrEmpty(declarations)) return "    ";
            var match = System.Text.RegularExpressions.Regex.Match(declarations, @"\n(?<indent>[ \t]+)[A-Za-z-]+\s*:");
            return match.Success ? match.Groups["indent"].Value : "    ";
        }

        /// <summary>
        /// At most three decimals with invariant culture: 1.23456 gives "1.235", 2.0 gives "2" and
        /// -0.5 gives "-0.5".
        /// </summary>
        private static string FormatCssNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
