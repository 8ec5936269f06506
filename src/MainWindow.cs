/*
 * Loads poster templates into the WebView2 preview, reads the rendered field values back into the
 * side panel's text boxes, saves the live page as HTML, and saves or imports whole poster projects
 * as JSON packages. Loading a template sets flags such as _suppressPreviewUpdate and
 * _templateJustLoaded and then navigates; webView_NavigationCompleted picks those flags up,
 * injects preview editing, and after a delay reads the page back and lifts the suppression. Saving
 * a package first syncs preview edits into _currentCleanTemplate. The package holds the template
 * HTML, the panel fields, the cart and the poster media, and restoring replays all of it. The
 * clone helpers make deep copies and replace NaN, infinite or non-positive scale and position
 * values, so restored data stays in usable ranges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LiteDB;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// IsChecked is a nullable bool, so both unchecked and indeterminate return an empty
        /// string; otherwise a null specification also becomes "".
        /// </summary>
        private string GetSpecificationDisplayText(string specification)
        {
            if (ShowSpecificationCheckBox.IsChecked != true)
                return "";

            return specification ?? "";
        }

        /// <summary>
        /// Does nothing until the WebView2 core exists. Otherwise it applies _currentImageScale as
        /// a CSS scale transform on the page element with id productImage.
        /// </summary>
        private async Task ApplyImageScale()
        {
            if (webView.CoreWebView2 == null) return;

            try
            {
                // The doubled braces are literal braces in the interpolated verbatim string. The
                // script returns early when the template has no productImage element, so such
                // pages are left untouched.
                string js = $@"
        (function(){{
            let img = document.getElementById('productImage');
            if(!img) return;

            img.style.transform = 'scale({_currentImageScale})';
            img.style.transformOrigin = 'center center';
            img.style.position = 'relative';
            img.style.zIndex = '5';
        }})();
        ";

                // Any script failure is swallowed by the empty catch, so scaling is best effort
                // and never reaches the user.
                await webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        /// <summary>
        /// Copies what the rendered page shows back into the panel. A single script builds an
        /// object, ExecuteScriptAsync returns it as JSON, and that JSON is read into a string
        /// dictionary. Only non-empty values overwrite a text box, so a field the template lacks
        /// keeps its current text.
        /// </summary>
        private async Task LoadPropertiesFromHtmlAsync()
        {
            if (webView.CoreWebView2 == null) return;

            // Any failure, whether a script error or a JSON shape mismatch, is ignored and leaves
            // the panel as it was.
            try
            {
                // 最简洁的 JS：直接读取元素的最终对象值
                string js = @"
            (function() {
                function g(id) {
                    let el = document.getElementById(id);
                    return el ? (el.value || el.textContent || el.innerText || '').trim() : '';
                }

                function getPrice(id) {
                    let el = document.getElementById(id);
                    if (!el) return '';
                    let text = el.textContent || '';
                    return text.replace(/[^0-9]/g, '');
                }

                return {
                    supermarket: g('supermarketDisplay'),
                    SpecificationDisplay: g('SpecificationDisplay'),
                    productName: g('productNameDisplay'),
                    originalPrice: getPrice('originalPriceDisplay'),
                    salePrice: getPrice('newPriceDisplay'),
                    huiCount: g('huiCount'),
                    huiPrice: g('huiPrice'),
                    address: g('addressDisplay'),
                    phone: g('phoneDisplay').replace(/[^0-9]/g, ''),
                    imageUrl: document.getElementById('productImage')?.src || '',
                    startDate: '',
                    endDate: '',
                    barcode: g('hiddenBarcode')   // ← 使用隐藏 span，最可靠
                };
            })();
        ";

                // The script's return value comes back JSON-encoded. A script that yields null or
                // undefined returns the literal text "null", which is why that string is tested.
                string jsonResult = await webView.CoreWebView2.ExecuteScriptAsync(js);
                if (string.IsNullOrWhiteSpace(jsonResult) || jsonResult == "null")
                    return;

                // JSON 解析忽略大小写
                var jsonOptions = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // Every property the script returns is a string (trimmed text, replace results, or
                // src || ''), which matches Dictionary<string, string>. Any other value type would
                // throw a JsonException, which the outer catch absorbs.
                var data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonResult, jsonOptions);
                // Dispatcher.Invoke runs the text box writes on the UI thread after the await. The
                // barcode is only accepted when it is exactly 13 characters long; any other length
                // leaves barcodeTb unchanged.
                if (data == null) return;

                // 在 UI 线程填充字段
                this.Dispatcher.Invoke(() =>
                {
                    // 1. 超市名
                    if (data.TryGetValue("supermarket", out string supermarket) && !string.IsNullOrEmpty(supermarket))
                        supermarketTb.Text = supermarket;

                    // 2. 规格
                    if (data.TryGetValue("SpecificationDisplay", out string spec) && !string.IsNullOrEmpty(spec))
                        specificationTb.Text = spec;

                    // 3. 商品名称
                    if (data.TryGetValue("productName", out string name) && !string.IsNullOrEmpty(name))
                        productNameTb.Text = name;

                    // 4. 原价
                    if (data.TryGetValue("originalPrice", out string original) && !string.IsNullOrEmpty(original))
                        originalPriceTb.Text = original;

                    // 5. 特价
                    if (data.TryGetValue("salePrice", out string sale) && !string.IsNullOrEmpty(sale))
                        salePriceTb.Text = sale;

                    // 6. 地址
                    if (data.TryGetValue("address", out string addr) && !string.IsNullOrEmpty(addr))
                        addressTb.Text = addr;

                    // 7. 电话
                    if (data.TryGetValue("phone", out string phone) && !string.IsNullOrEmpty(phone))
                        phoneTb.Text = phone;

                    // 8. 图片
                    if (data.TryGetValue("imageUrl", out string img) && !string.IsNullOrEmpty(img))
                        imageUrlTb.Text = img;

                    // 9. 回数
                    if (data.TryGetValue("huiCount", out string huiCount) && !string.IsNullOrEmpty(huiCount))
                        huiPriceContTb.Text = huiCount;

                    // 10. 回数价
                    if (data.TryGetValue("huiPrice", out string huiPrice) && !string.IsNullOrEmpty(huiPrice))
                        huiPriceTb.Text = huiPrice;

                    // 11. 条码（13位）
                    if (data.TryGetValue("barcode", out string barcodeVal) && !string.IsNullOrEmpty(barcodeVal) && barcodeVal.Length == 13)
                        barcodeTb.Text = barcodeVal;
                });
            }
            catch (Exception)
            {
            }
        }
        // 辅助方法：只在 data 中有对应 key 且值不为空时才赋值
        private void SetTextIfNotEmpty(TextBox tb, Dictionary<string, string> data, string key)
        {
            // Applies the same rule as each inline block above: a missing key or an empty value
            // leaves the text box unchanged.
            if (data.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
            {
                tb.Text = value;
            }
        }

        /// <summary>
        /// Opens a template chosen from disk. The panel is cleared, the text is read, and the
        /// preview state is reset. Navigation then hands control to webView_NavigationCompleted,
        /// which reads the page values back into the panel.
        /// </summary>
        private void LoadHtmlButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "海报模板|*.html;*.tpl;*.txt",
                Title = "选择海报模板"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Suppression stops the clearing below from rendering a preview. The flag
                    // stays set across the navigation and is lifted in webView_NavigationCompleted
                    // after the read-back, or here on empty content or an error.
                    _suppressPreviewUpdate = true;
                    ClearAllPanelFields();   // 先清空但不刷新

                    string cleanCode;

                    // 判断文件类型
                    if (openFileDialog.FileName.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase))
                    {
                        // A .tpl file goes through TemplateAssetLifecycle.ReadTemplateContent;
                        // .html and .txt files are read as UTF-8 text.
                        cleanCode = TemplateAssetLifecycle.ReadTemplateContent(openFileDialog.FileName);
                    }
                    else
                    {
                        // .html / .txt 直接作为明文读取
                        cleanCode = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                    }

                    // Empty content ends the load silently, without navigating, so the suppression
                    // has to be lifted here.
                    if (string.IsNullOrEmpty(cleanCode))
                    {
                        _suppressPreviewUpdate = false;
                        return;
                    }

                    // Clearing the cached preview HTML and marking the snapshot invalid makes the
                    // next preview start from the new template. _templateJustLoaded asks the
                    // navigation handler to read the page back.
                    _currentCleanTemplate = cleanCode;
                    _currentTemplateFileName = string.Empty;
                    _lastPreviewHtml = string.Empty;
                    _previewSnapshotValid = false;
                    _templateJustLoaded = true;
                    // NavigateToString raises NavigationCompleted when the page finishes, and that
                    // handler continues the load.
                    webView.NavigateToString(cleanCode);

                    MessageBox.Show("✅ 模板加载成功！\n（.tpl 已自动解密）",
                        "导入成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"加载失败: {ex.Message}",
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    // No navigation will follow a failure, so the suppression set above is lifted
                    // here.
                    _suppressPreviewUpdate = false;
                }
            }
        }

        /// <summary>
        /// Runs after every navigation, including those from NavigateToString. It performs up to
        /// four steps in order: editing injection, the one-shot skip for suppressed navigations,
        /// replaying a pending preview refresh, and reading properties back after a template load.
        /// </summary>
        private async void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // On a failed navigation none of the steps run. Any suppression or just-loaded flag
            // stays set until a later successful navigation.
            if (e.IsSuccess)
            {
                // The request flag is cleared before injecting, so an explicit request is honoured
                // once. A loaded template still triggers injection on every navigation.
                if (_pendingPreviewEditingInjection || !string.IsNullOrWhiteSpace(_currentCleanTemplate))
                {
                    _pendingPreviewEditingInjection = false;

                    try
                    {
                        // Errors from the delay or from EnablePosterPreviewEditingAsync are
                        // swallowed, and the handler goes on to the remaining steps.
                        await Task.Delay(100);
                        await EnablePosterPreviewEditingAsync();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Skips the rest of the handler once. The readiness flag and the template
                // read-back do not run, so a pending _templateJustLoaded is handled on the next
                // completed navigation.
                if (_suppressNavigation)
                {
                    _suppressNavigation = false;   // 恢复标志，允许后续正常预览
                    return;                        // 跳过本次模拟数据导航的属性读取
                }

                _isWebViewReady = true;
                // A refresh requested earlier is only replayed while the preview tab is selected.
                // On any other tab the request stays pending for a later navigation.
                if (_previewRefreshRequested)
                {
                    var item = MainTabControl?.SelectedItem;
                    if (item == PreviewTabItem)
                    {
                        _previewRefreshRequested = false;
                        SchedulePreviewUpdate(30, forceFullRender: true);
                    }
                }

                // The 300 delay gives page scripts time to fill the display elements before they
                // are read. Preview updates are re-enabled afterwards even when the read-back
                // throws.
                if (_templateJustLoaded)
                {
                    _templateJustLoaded = false;
                    try
                    {
                        await Task.Delay(300);   // 等 JS 一切稳定
                        await LoadPropertiesFromHtmlAsync();
                    }
                    catch { }
                    // LoadHtmlButton_Click left preview updates suppressed for the read-back.
                    _suppressPreviewUpdate = false;
                }
            }
        }
        /// <summary>
        /// Saves the live page, including any edits made in the preview, as a standalone HTML file.
        /// It then re-reads the page into the panel.
        /// </summary>
        private async void SaveHtmlButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "HTML文件|*.html",
                DefaultExt = ".html",
                FileName = "海报.html"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                string html = await webView.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML");
                html = Regex.Unescape(html.Trim('"'));
                File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
                MessageBox.Show("海报已成功保存！", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // ★★★ 保存完成后，回显属性 ★★★
                await Task.Delay(400);          // 等 DOM 完全就绪
                // After the file is written, the page values are read back into the panel again
                // following a 400 delay.
                await LoadPropertiesFromHtmlAsync();
            }
            catch (Exception ex)
            { MessageBox.Show("保存失败: " + ex.Message); }
        }

        /// <summary>
        /// Builds a fresh context menu on every click, anchored to the button, and wires each entry
        /// straight to an existing click handler.
        /// </summary>
        private void PosterActionsButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.PlacementTarget = PosterActionsButton;
            menu.Items.Add(CreatePosterActionMenuItem("导出图片", ExportShareImageButton_Click));
            menu.Items.Add(CreatePosterActionMenuItem("导出PDF", ExportBatchPdfButton_Click));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreatePosterActionMenuItem("保存海报", SavePosterPackageButton_Click));
            menu.Items.Add(CreatePosterActionMenuItem("导入海报", ImportPosterPackageButton_Click));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreatePosterActionMenuItem("图片缓存…", PosterImageCacheButton_Click));
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows the image cache dialog modally. Only when the dialog reports CacheChanged is the
        /// preview render cache dropped, together with its image cache and snapshot, and a full
        /// render scheduled with delay 60.
        /// </summary>
        private void PosterImageCacheButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new ImagePipeline.PosterImageCacheWindow(ImagePipeline.ProductImageServices.Pipeline)
                {
                    Owner = this
                };

                bool? result = dialog.ShowDialog();

                if (dialog.CacheChanged == true)
                {
                    InvalidatePreviewRenderCache(clearImageCache: true, invalidateSnapshot: true);
                    SchedulePreviewUpdate(60, forceFullRender: true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"打开图片缓存设置失败：{ex.Message}",
                    "图片缓存",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Wraps a header and a handler in a MenuItem for the poster action menu.
        /// </summary>
        private static MenuItem CreatePosterActionMenuItem(string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Saves the whole editable project. First the template is ensured and preview edits are
        /// synced into it, then a path is asked for, defaulting to the sanitized display name. The
        /// package is built, serialized to indented JSON and written through
        /// CryptoHelper.EncryptTextToFile.
        /// </summary>
        private async void SavePosterPackageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false result has already shown a warning, so returning here is silent.
                if (!await EnsurePosterTemplateReadyAsync("保存海报"))
                    return;

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "海报文件|*.tpl",
                    DefaultExt = ".tpl",
                    FileName = TemplateAssetLifecycle.SanitizeFileName(GetCurrentPosterDisplayName()) + ".tpl",
                    Title = "保存海报"
                };

                if (dlg.ShowDialog() != true)
                    return;

                var package = BuildSavedPosterPackage();
                var json = System.Text.Json.JsonSerializer.Serialize(
                    package,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                CryptoHelper.EncryptTextToFile(json, dlg.FileName);

                MessageBox.Show("海报已成功保存为加密 .tpl 文件。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存海报失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a project saved by SavePosterPackageButton_Click. The file text comes from
        /// CryptoHelper.DecryptFileAsync and is deserialized, and the FileType marker must match
        /// exactly. Only then is the state restored.
        /// </summary>
        private async void ImportPosterPackageButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "海报文件|*.tpl",
                Title = "导入海报"
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                var json = await CryptoHelper.DecryptFileAsync(dlg.FileName);
                // Blank content cancels the import without a message.
                if (string.IsNullOrWhiteSpace(json))
                    return;

                // System.Text.Json matches property names case-sensitively by default. A
                // JsonException here is reported separately as content that is not a poster
                // project.
                var package = System.Text.Json.JsonSerializer.Deserialize<SavedPosterPackage>(json);
                if (package == null ||
                    !string.Equals(package.FileType, "WPFPasterEditorPoster", StringComparison.Ordinal))
                {
                    MessageBox.Show("这个 .tpl 不是“保存海报”生成的文件，无法作为海报工程导入。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                RestoreSavedPosterPackage(package, dlg.FileName);
            }
            catch (System.Text.Json.JsonException)
            {
                MessageBox.Show("文件内容无法识别为海报工程，可能是普通模板 .tpl。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入海报失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns false with a warning only when no template is held and
        /// LoadSelectedTemplateForPreview also fails. With a live WebView the four sync steps are
        /// awaited one after another, so edits made in the preview land in _currentCleanTemplate
        /// before it is saved.
        /// </summary>
        private async Task<bool> EnsurePosterTemplateReadyAsync(string actionName)
        {
            if (string.IsNullOrWhiteSpace(_currentCleanTemplate) && !LoadSelectedTemplateForPreview())
            {
                MessageBox.Show("请先加载一个可编辑的海报后再" + actionName + "。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (webView?.CoreWebView2 != null && !string.IsNullOrWhiteSpace(_currentCleanTemplate))
            {
                await SyncPreviewStyleEditsToCurrentTemplateAsync();
                await SyncTemplateElementStyleEditsFromPreviewAsync();
                await SyncPreviewPosterElementTransformsAsync();
                await SyncPreviewPosterMediaTransformsAsync();
            }

            // Re-checks the template, because any of the steps above may have changed it.
            return !string.IsNullOrWhiteSpace(_currentCleanTemplate);
        }

        /// <summary>
        /// Builds a snapshot of the current project from the template, the panel fields, the date
        /// and Fecha settings, the cart and the poster media. FechaMode is stored as the enum's
        /// text name, which FechaTextFormatter.ParseMode reads back on import.
        /// </summary>
        private SavedPosterPackage BuildSavedPosterPackage()
        {
            var package = new SavedPosterPackage
            {
                TemplateHtml = _currentCleanTemplate ?? "",
                TemplateDisplayName = GetCurrentPosterDisplayName(),
                SourceTemplateFileName = TemplateComboBox?.SelectedItem?.ToString() ?? "",
                Supermarket = supermarketTb.Text,
                Specification = specificationTb.Text,
                ProductName = productNameTb.Text,
                OriginalPrice = originalPriceTb.Text,
                SalePrice = salePriceTb.Text,
                Address = addressTb.Text,
                BusinessHours = businessHoursTb.Text,
                Phone = phoneTb.Text,
                ImageUrl = imageUrlTb.Text,
                Barcode = barcodeTb.Text,
                HuiPriceCount = huiPriceContTb.Text,
                HuiPrice = huiPriceTb.Text,
                StartDate = startDate.SelectedDate,
                EndDate = endDate.SelectedDate,
                FechaMode = GetSelectedFechaMode().ToString(),
                FechaCustomText = FechaCustomTextBox?.Text ?? string.Empty,
                ShowFecha = ShowFechaCheckBox?.IsChecked == true
            };

            package.CartItems = _cart
                .OrderBy(x => x.SerialNumber)
                .Select(x => new SavedCartItemState
                {
                    Product = CloneProduct(x.Product),
                    IsSelected = x.IsSelected,
                    PrintCount = x.PrintCount,
                    SerialNumber = x.SerialNumber,
                    SelectedImageSource = x.SelectedImageSource
                })
                .ToList();

            package.PosterMediaItems = _posterMediaItems.Values
                .Select(x => new SavedPosterMediaState
                {
                    Key = x.Key,
                    BaseKey = x.BaseKey,
                    Label = x.Label,
                    Source = x.Source,
                    Transform = CloneImageTransform(x.Transform)
                })
                .ToList();

            // The cart is copied in SerialNumber order and each product goes through CloneProduct.
            // Media transforms are cloned too, so later edits do not change a package already
            // built.
            return package;
        }

        /// <summary>
        /// Replaces the whole editor state with a package. _suppressPreviewUpdate and
        /// _isInitializing keep the many field assignments from triggering previews, and the
        /// finally block clears both even if restoring throws.
        /// </summary>
        private void RestoreSavedPosterPackage(SavedPosterPackage package, string sourceFilePath)
        {
            _suppressPreviewUpdate = true;
            _isInitializing = true;

            try
            {
                ClearAllPanelFields();

                supermarketTb.Text = package.Supermarket ?? "";
                specificationTb.Text = package.Specification ?? "";
                productNameTb.Text = package.ProductName ?? "";
                originalPriceTb.Text = package.OriginalPrice ?? "";
                salePriceTb.Text = package.SalePrice ?? "";
                addressTb.Text = package.Address ?? "";
                businessHoursTb.Text = package.BusinessHours ?? "";
                phoneTb.Text = package.Phone ?? "";
                imageUrlTb.Text = package.ImageUrl ?? "";
                barcodeTb.Text = package.Barcode ?? "";
                huiPriceContTb.Text = package.HuiPriceCount ?? "";
                huiPriceTb.Text = package.HuiPrice ?? "";
                startDate.SelectedDate = package.StartDate;
                endDate.SelectedDate = package.EndDate;
                SelectFechaMode(FechaTextFormatter.ParseMode(package.FechaMode));
                // A null custom text falls back to "OFERTA ESPECIAL". ShowFecha is only applied
                // when the package carries a value; otherwise the checkbox keeps its current
                // state.
                FechaCustomTextBox.Text = package.FechaCustomText ?? "OFERTA ESPECIAL";
                if (package.ShowFecha.HasValue)
                    ShowFechaCheckBox.IsChecked = package.ShowFecha.Value;
                UpdateFechaEditorVisibility();

                // The source template is reselected only if it is still in the list; otherwise the
                // selection is cleared, so the display name falls back to the package.
                if (TemplateComboBox != null)
                {
                    var selectedTemplate = package.SourceTemplateFileName ?? "";
                    if (!string.IsNullOrWhiteSpace(selectedTemplate) && TemplateComboBox.Items.Contains(selectedTemplate))
                        TemplateComboBox.SelectedItem = selectedTemplate;
                    else
                        TemplateComboBox.SelectedIndex = -1;
                }

                _currentCleanTemplate = package.TemplateHtml ?? "";
                // Uses the stored display name, or the imported file's name without its extension,
                // for example "promo.tpl" gives "promo".
                _currentTemplateFileName = !string.IsNullOrWhiteSpace(package.TemplateDisplayName)
                    ? package.TemplateDisplayName
                    : System.IO.Path.GetFileNameWithoutExtension(sourceFilePath);
                // The file timestamp, length and layout memory are reset so they describe no
                // template file, and the preview caches are invalidated for the restored HTML.
                _currentTemplateLastWriteTimeUtc = DateTime.MinValue;
                _currentTemplateFileLength = -1;
                _currentTemplateLayoutMemory = null;
                _lastPreviewHtml = string.Empty;
                _previewSnapshotValid = false;
                _forcedIncrementalPreviewItems.Clear();
                _posterMediaItems.Clear();
                _cart.Clear();

                // Rebuilds the cart in serial order and skips null entries or entries without a
                // product. A PrintCount below 1 is raised to 1, for example 0 becomes 1.
                foreach (var item in (package.CartItems ?? new List<SavedCartItemState>()).OrderBy(x => x.SerialNumber))
                {
                    if (item?.Product == null)
                        continue;

                    var cartItem = new CartItem
                    {
                        Product = CloneProduct(item.Product),
                        IsSelected = item.IsSelected,
                        PrintCount = item.PrintCount < 1 ? 1 : item.PrintCount,
                        SerialNumber = item.SerialNumber
                    };
                    cartItem.SelectedImageSource = item.SelectedImageSource;
                    _cart.Add(cartItem);
                }

                // Entries with a blank key or a blank source are skipped. Entries are keyed by
                // Key, so with duplicate keys the last one wins.
                foreach (var media in package.PosterMediaItems ?? new List<SavedPosterMediaState>())
                {
                    if (media == null || string.IsNullOrWhiteSpace(media.Key) || string.IsNullOrWhiteSpace(media.Source))
                        continue;

                    _posterMediaItems[media.Key] = new PosterMediaItem
                    {
                        Key = media.Key,
                        BaseKey = media.BaseKey,
                        Label = media.Label,
                        Source = media.Source,
                        Transform = CloneImageTransform(media.Transform)
                    };
                }

                UpdateSelectedTemplateText();
                UpdateBatchStatus();
                PrintItemsControl?.Items.Refresh();
                // After the navigation below, the read-back then overwrites restored panel fields
                // with any non-empty page values.
                _templateJustLoaded = true;
            }
            finally
            {
                _isInitializing = false;
                _suppressPreviewUpdate = false;
            }

            // Runs after the finally block, so the flags are already cleared, but the panel, cart
            // and media have already been replaced even when the template is empty.
            if (string.IsNullOrWhiteSpace(_currentCleanTemplate))
            {
                MessageBox.Show("导入的海报没有模板内容。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Fecha settings are saved before navigating, and the navigation's completion
            // handler continues the restore.
            SaveFechaSettings();
            webView.NavigateToString(_currentCleanTemplate);
            MessageBox.Show("海报已成功导入，可以继续编辑。", "导入成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Picks the name by priority: the combo selection, then the current template file name,
        /// then the default "海报". An extension is dropped, for example "sale.html" gives "sale".
        /// </summary>
        private string GetCurrentPosterDisplayName()
        {
            var selectedTemplate = TemplateComboBox?.SelectedItem?.ToString();
            if (!string.IsNullOrWhiteSpace(selectedTemplate))
                return System.IO.Path.GetFileNameWithoutExtension(selectedTemplate);

            if (!string.IsNullOrWhiteSpace(_currentTemplateFileName))
                return System.IO.Path.GetFileNameWithoutExtension(_currentTemplateFileName);

            return "海报";
        }

        /// <summary>
        /// Makes a deep copy of a product. Tier lists are rebuilt item by item, image bytes are
        /// copied with ToArray, and null lists become empty lists. AdditionalPromotions is a new
        /// list that shares its elements. The image scale and position are sanitized on the way.
        /// </summary>
        private static Product CloneProduct(Product source)
        {
            if (source == null)
                return null;

            return new Product
            {
                Barcode = source.Barcode,
                Name = source.Name,
                Brand = source.Brand,
                Spec = source.Spec,
                ClassCode = source.ClassCode,
                TypeName = source.TypeName,
                Unit = source.Unit,
                LastPrice = source.LastPrice,
                OldPrice = source.OldPrice,
                SalePrice = source.SalePrice,
                CashPrice = source.CashPrice,
                SourceType = source.SourceType,
                SourceProductId = source.SourceProductId,
                FamilyId = source.FamilyId,
                FamilyName = source.FamilyName,
                PrimaryPromotion = source.PrimaryPromotion,
                AdditionalPromotions = source.AdditionalPromotions?.ToList() ?? new List<PromotionPresentation>(),
                HuiCount = source.HuiCount,
                HuiPrice = source.HuiPrice,
                ManualHuiCount = source.ManualHuiCount,
                ManualHuiPrice = source.ManualHuiPrice,
                ManualSalePrice = source.ManualSalePrice,
                ManualOriginalPrice = source.ManualOriginalPrice,
                QuantityTiers = source.QuantityTiers?.Select(t => new QuantityTier
                {
                    RuleId = t.RuleId,
                    Quantity = t.Quantity,
                    UnitPrice = t.UnitPrice,
                    TotalPrice = t.TotalPrice,
                    RuleKind = t.RuleKind,
                    MinQuantity = t.MinQuantity,
                    BenefitKind = t.BenefitKind,
                    AppliesTo = t.AppliesTo,
                    BenefitValue = t.BenefitValue,
                    BenefitQuantity = t.BenefitQuantity,
                    SortOrder = t.SortOrder
                }).ToList() ?? new List<QuantityTier>(),
                GUpdateTime = source.GUpdateTime,
                PromotionTiers = source.PromotionTiers?.Select(x => new PromotionTier
                {
                    Count = x.Count,
                    Price = x.Price
                }).ToList() ?? new List<PromotionTier>(),
                HasPromotion = source.HasPromotion,
                HasImage = source.HasImage,
                HasLanImage = source.HasLanImage,
                HasLocalImage = source.HasLocalImage,
                ImageDetectionAttempted = source.ImageDetectionAttempted,
                SelectedImageSource = source.SelectedImageSource,
                ImageData = source.ImageData?.ToArray(),
                ImageMimeType = source.ImageMimeType,
                ImageScale = SanitizeProductImageScaleValue(source.ImageScale),
                ImageX = SanitizeCoordinateValue(source.ImageX),
                ImageY = SanitizeCoordinateValue(source.ImageY),
                ImageTransforms = CloneImageTransforms(source.ImageTransforms),
                ImageUrl = source.ImageUrl
            };
        }

        /// <summary>
        /// The copy's keys are case-insensitive, so source keys differing only in case collapse to
        /// the last one. The "image" key, in any case, gets the product image scale cap. A null
        /// source gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, ImageTransform> CloneImageTransforms(Dictionary<string, ImageTransform> source)
        {
            var result = new Dictionary<string, ImageTransform>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
                return result;

            foreach (var item in source)
            {
                result[item.Key] = string.Equals(item.Key, "image", StringComparison.OrdinalIgnoreCase)
                    ? CloneProductImageTransform(item.Value)
                    : CloneImageTransform(item.Value);
            }

            return result;
        }

        /// <summary>
        /// A null transform becomes the default: scale 1, position 0,0, Z 20 and no font size.
        /// Otherwise each field is sanitized and Z is copied as is.
        /// </summary>
        private static ImageTransform CloneImageTransform(ImageTransform source)
        {
            if (source == null)
                return new ImageTransform { Scale = 1, X = 0, Y = 0, Z = 20, FontPt = 0 };

            return new ImageTransform
            {
                Scale = SanitizeScaleValue(source.Scale),
                X = SanitizeCoordinateValue(source.X),
                Y = SanitizeCoordinateValue(source.Y),
                Z = source.Z,
                FontPt = SanitizeFontPtValue(source.FontPt)
            };
        }

        /// <summary>
        /// Applies the general transform sanitizing first and then caps the scale at 8.
        /// </summary>
        private static ImageTransform CloneProductImageTransform(ImageTransform source)
        {
            var result = CloneImageTransform(source);
            result.Scale = SanitizeProductImageScaleValue(result.Scale);
            return result;
        }

        /// <summary>
        /// NaN, infinity and non-positive values become the neutral scale 1, for example 0 or -2
        /// becomes 1, while 0.5 is kept.
        /// </summary>
        private static double SanitizeScaleValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return 1;
            return value;
        }

        /// <summary>
        /// Same as SanitizeScaleValue but capped at 8: 12 becomes 8, -1 becomes 1, and 3.5 is kept.
        /// </summary>
        private static double SanitizeProductImageScaleValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return 1;
            return Math.Min(value, 8.0);
        }

        /// <summary>
        /// Only NaN or infinity is replaced, by 0; negative offsets are valid positions and are
        /// kept.
        /// </summary>
        private static double SanitizeCoordinateValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0;
            return value;
        }

        /// <summary>
        /// A non-positive or non-finite value becomes 0, for example -3 becomes 0.
        /// </summary>
        private static double SanitizeFontPtValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return 0;
            return value;
        }

        /// <summary>
        /// Offers the four media kinds, each with a fixed key and label, plus an entry that empties
        /// every poster media item and re-renders the preview.
        /// </summary>
        private void AddPosterMediaButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = AddPosterMediaButton
            };

            AddPosterMediaMenuItem(menu, "添加门面图", "storefront", "门面图");
            AddPosterMediaMenuItem(menu, "添加地图图", "storeMap", "地图图");
            AddPosterMediaMenuItem(menu, "添加底部长条图", "bottomBanner", "底部长条图");
            AddPosterMediaMenuItem(menu, "添加普通图片", "freeImage", "普通图片");
            menu.Items.Add(new Separator());

            var clearItem = new MenuItem { Header = "清除所有素材" };
            clearItem.Click += (s, args) =>
            {
                _posterMediaItems.Clear();
                UpdatePreview();
            };
            menu.Items.Add(clearItem);

            menu.IsOpen = true;
        }

        /// <summary>
        /// The Tag carries the key and label as a tuple, which AddPosterMediaMenuItem_Click reads
        /// back.
        /// </summary>
        private void AddPosterMediaMenuItem(ContextMenu menu, string header, string key, string label)
        {
            var item = new MenuItem { Header = header, Tag = Tuple.Create(key, label) };
            item.Click += AddPosterMediaMenuItem_Click;
            menu.Items.Add(item);
        }

        /// <summary>
        /// Ignores senders that are not menu items carrying the tuple. A blank source from the
        /// clipboard or file picker cancels silently. Otherwise the key and label go to
        /// AddOrReplacePosterMedia, and any error is shown as a warning.
        /// </summary>
        private void AddPosterMediaMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item) || !(item.Tag is Tuple<string, string> meta))
                return;

            try
            {
                string source = ReadPosterMediaSourceFromClipboardOrFile();
                if (string.IsNullOrWhiteSpace(source))
                    return;

                AddOrReplacePosterMedia(meta.Item1, meta.Item2, source);
                UpdatePreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"添加素材失败：{ex.Message}", "添加素材", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
