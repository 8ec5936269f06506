/*
 * Builds a modal registration window tied to a device ID, and assembles print-ready HTML that
 * places several product posters on one printed page. For printing, each cart item's product and
 * promotion fields are gathered into an anonymous object, rendered through the template with
 * RenderPosterHtml, and only the body of the result is wrapped in a grid slot; unused slots are
 * padded with hidden divs so the grid keeps its shape. ParsePaperSize and ParseMultiPrintConfig
 * read paper size, orientation, grid, gap, cut-line and mode directives from template text, and
 * the template-driven generator turns that config into grid CSS and cut lines. A separate chain
 * rewrites an editing template so indexed placeholders such as {{productName1}} gain id,
 * data-index and related attributes plus comment markers around the text. GetMarkedIndexedTemplate
 * keeps the last rewritten template in two fields, reused only when the source text is exactly the
 * same.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.AccessControl;
using AppSecurity = System.Security.AccessControl;
using LiteDB;
using WelraVo.Core;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        #region 核心注册验证
        // 注册验证弹窗
        private void ShowRegistrationDialog()
        {
            // The device ID is read once and captured by both click handlers, so the license is
            // checked against the same ID the user sees and copies.
            string deviceId = HardwareIdGenerator.GetDeviceId();
            // Owner is required for CenterOwner to place the dialog over this window;
            // ShowInTaskbar false keeps it from appearing as a separate app.
            System.Windows.Window regWin = new System.Windows.Window
            {
                Title = "程序注册 - 逸辰海报编辑器",
                Width = 400,
                Height = 250,
                Owner = this,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            // Four rows, one per control; each control's row comes from Grid.SetRow, not from the
            // order it is added to Children.
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid { Margin = new Thickness(10) };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            System.Windows.Controls.TextBox txtDeviceId = new System.Windows.Controls.TextBox { Text = deviceId, IsReadOnly = true, Margin = new Thickness(0, 5, 0, 5) };
            System.Windows.Controls.Grid.SetRow(txtDeviceId, 0);

            System.Windows.Controls.Button btnCopyId = new System.Windows.Controls.Button { Content = "复制设备ID", Margin = new Thickness(0, 5, 0, 5) };
            // Copies the captured deviceId value rather than reading the read-only text box.
            btnCopyId.Click += (s, e) => { System.Windows.Clipboard.SetText(deviceId); System.Windows.MessageBox.Show("已复制！"); };
            System.Windows.Controls.Grid.SetRow(btnCopyId, 1);

            System.Windows.Controls.TextBox tbLicense = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 5, 0, 5) };
            System.Windows.Controls.Grid.SetRow(tbLicense, 2);

            System.Windows.Controls.Button btnRegister = new System.Windows.Controls.Button { Content = "注册", Height = 30 };
            btnRegister.Click += (s, e) =>
            {
                // Trimming lets a pasted code with stray spaces or line breaks still validate.
                string inputLicense = tbLicense.Text.Trim();
                if (LicenseValidator.ValidateLicense(deviceId, inputLicense))
                {
                    // The accepted code is saved as license.key in the application's base
                    // directory. If the write throws, the lines below do not run and the dialog
                    // stays open.
                    File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.key"), inputLicense);
                    System.Windows.MessageBox.Show("注册成功！");
                    // Setting DialogResult to true is the only path that makes ShowDialog return
                    // true.
                    regWin.DialogResult = true;
                    regWin.Close();
                }
                else
                {
                    // A wrong code only shows a message; the dialog stays open so the user can try
                    // again.
                    System.Windows.MessageBox.Show("注册码错误！");
                }
            };
            System.Windows.Controls.Grid.SetRow(btnRegister, 3);

            grid.Children.Add(txtDeviceId);
            grid.Children.Add(btnCopyId);
            grid.Children.Add(tbLicense);
            grid.Children.Add(btnRegister);

            regWin.Content = grid;
            // ShowDialog blocks until the dialog closes. Closing it any way other than a
            // successful registration yields false or null, and then the main window is closed
            // too.
            if (regWin.ShowDialog() != true)
            {
                this.Close();
            }
        }
        #endregion

        #region 打印核心
        /// <summary>
        /// Builds a single print-page div holding every item in pageItems. The grid is 2 by 2 when
        /// productsPerPage is 4 and 1 by 1 otherwise; for example, 4 per page with 3 items gives 3
        /// rendered slots and 1 hidden filler.
        /// </summary>
        private string GenerateMultiPagePrintHtml(string templateHtml, List<CartItem> pageItems, int productsPerPage, bool isLandscape)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"zh-CN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <title>批量海报 - 多商品模式</title>");
            // The template's extracted styles and scripts come before the style block below, so
            // rules of equal specificity added here win in the cascade.
            sb.AppendLine(ExtractStylesAndScripts(templateHtml));
            sb.AppendLine("    <style>");
            // Only orientation varies here; the page size is always A4 in this method.
            sb.AppendLine("@page { size: A4 " + (isLandscape ? "landscape" : "portrait") + "; margin: 0; }");
            sb.AppendLine("        html, body { margin:0; padding:0; background:white; height:100%; }");
            sb.AppendLine("        .print-page {");
            sb.AppendLine("            margin: 0;");
            sb.AppendLine("            background: white;");
            sb.AppendLine("            page-break-after: always;");
            sb.AppendLine("            display: grid;");
            // Example: productsPerPage 4 yields repeat(2, 1fr) for both columns and rows; any
            // other value yields repeat(1, 1fr).
            sb.AppendLine("            grid-template-columns: repeat(" + (productsPerPage == 4 ? 2 : 1) + ", 1fr);");
            sb.AppendLine("            grid-template-rows: repeat(" + (productsPerPage == 4 ? 2 : 1) + ", 1fr);");
            sb.AppendLine("            gap: 8px;");
            sb.AppendLine("            padding: 10px;");
            // 100vh with border-box keeps the padding inside one page height, and page-break-after
            // starts whatever follows on a new sheet.
            sb.AppendLine("            height: 100vh;");
            sb.AppendLine("            box-sizing: border-box;");
            sb.AppendLine("        }");
            sb.AppendLine("        .product-slot {");
            sb.AppendLine("            border: 3px solid #E31837;");
            sb.AppendLine("            border-radius: 12px;");
            sb.AppendLine("            overflow: hidden;");
            sb.AppendLine("            position: relative;");
            sb.AppendLine("        }");
            // !important lets these sizes override the template's own .poster size so each poster
            // fills its slot.
            sb.AppendLine("        .product-slot .poster {");
            sb.AppendLine("            width: 100% !important;");
            sb.AppendLine("            height: 100% !important;");
            sb.AppendLine("            box-sizing: border-box;");
            sb.AppendLine("        }");
            sb.AppendLine("    </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"print-page\">");

            // A null product is skipped without a slot, while the filler loop below counts
            // pageItems.Count; with 4 per page and 4 items of which one is null, 3 slots are drawn
            // and no filler.
            foreach (var item in pageItems)
            {
                var p = item.Product;
                if (p == null) continue;
                // Store-level text is fetched again for each item and is the same for every slot.
                string supermarket = GetSupermarketText();
                string specificationDisplay = GetSpecificationDisplayText(p);
                string productName = p.Name ?? "";
                // The same category name is exposed under three names, so a template using any of
                // them is filled.
                string productCategory = GetProductCategoryName(p);
                string productCategoryName = GetProductCategoryName(p);
                string productCategoryAlt = GetProductCategoryName(p);
                // preco is the formatted LastPrice string, while precoOriginal carries the raw
                // decimal, so templates can use either form.
                string preco = FormatPrice(p.LastPrice);
                decimal precoOriginal = p.LastPrice;
                decimal precoCartao = p.SalePrice;
                decimal precoHui = p.HuiPrice;
                // The sale price is turned into a string with the invariant culture, so
                // CalculateQuantitative always sees a dot as the decimal separator whatever the
                // machine's culture.
                string precoTabloide = CalculateQuantitative(p.SpecificationDisplay ?? "", p.SalePrice.ToString(CultureInfo.InvariantCulture));
                string endereco = GetAddressText();
                string telefone = GetPhoneText();
                // The image is resolved per item through the currently active connection string.
                string imgBase64 = item.GetEffectiveImageBase64(GetActiveConnectionString());
                string imgScale = p.ImageScale.ToString(CultureInfo.InvariantCulture);
                string imgX = p.ImageX.ToString(CultureInfo.InvariantCulture);
                string imgY = p.ImageY.ToString(CultureInfo.InvariantCulture);
                // Dates come from the window's date pickers as dd/MM/yyyy and are empty when no
                // date is selected.
                string dateStart = startDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                string dateEnd = endDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                string barcode = p.Barcode ?? "";
                string huiCount = p.HuiCount.ToString();
                string huiPrice = FormatPrice(p.HuiPrice);
                var currentProduct = p;
                // Names of properties given without an explicit name are taken from the local
                // variables, so renaming a local changes the field name passed to
                // RenderPosterHtml.
                var posterData = new
                {
                    supermarket, specificationDisplay, productName, productCategory,
                    productCategoryName, productCategoryAlt, preco, precoOriginal,
                    precoCartao, precoHui, precoTabloide, endereco, telefone,
                    imgBase64, imgScale, imgX, imgY, dateStart, dateEnd, barcode,
                    huiCount, huiPrice,
                    hasLanImage = (bool?)p.HasLanImage,
                    hasLocalImage = (bool?)p.HasLocalImage,
                    sourceLabel = item.IsLanSelected ? "局域网" : (item.IsLocalSelected ? "本地库" : ""),
                    promo1 = item.PromotionTier1Text,
                    promo2 = item.PromotionTier2Text,
                    mdSaleCount1 = item.MDSALECOUNT1,
                    mdSaleCount2 = item.MDSALECOUNT2,
                    mdSaleCount3 = item.MDSALECOUNT3,
                    mdSaleCount4 = item.MDSALECOUNT4,
                    mdSaleCount5 = item.MDSALECOUNT5,
                    mdSaleCount6 = item.MDSALECOUNT6,
                    mdSaleMoney1 = item.MDSALEMONEY1,
                    mdSaleMoney2 = item.MDSALEMONEY2,
                    mdSaleMoney3 = item.MDSALEMONEY3,
                    mdSaleMoney4 = item.MDSALEMONEY4,
                    mdSaleMoney5 = item.MDSALEMONEY5,
                    mdSaleMoney6 = item.MDSALEMONEY6,
                    formattedMdSaleMoney1 = item.FormattedMDSALEMONEY1,
                    formattedMdSaleMoney2 = item.FormattedMDSALEMONEY2,
                    formattedMdSaleMoney3 = item.FormattedMDSALEMONEY3,
                    formattedMdSaleMoney4 = item.FormattedMDSALEMONEY4,
                    formattedMdSaleMoney5 = item.FormattedMDSALEMONEY5,
                    formattedMdSaleMoney6 = item.FormattedMDSALEMONEY6,
                    hasQuantityPromotion = item.HasQuantityPromotion,
                    quantityPromotionHtml = item.QuantityPromotionHtml,
                    productData = currentProduct
                };
                // Each poster is rendered as a full page and then cut down to its body, so no html
                // or head elements end up nested inside a slot.
                string posterHtml = RenderPosterHtml(templateHtml, posterData);
                string bodyContent = ExtractPosterBodyContent(posterHtml);
                sb.AppendLine("<div class=\"product-slot\">");
                sb.AppendLine(bodyContent);
                sb.AppendLine("</div>");
            }
            // Pads up to productsPerPage with invisible slots so rendered posters keep their grid
            // positions; when there are more items than productsPerPage, the loop does not run.
            for (int i = pageItems.Count; i < productsPerPage; i++)
                sb.AppendLine("<div class=\"product-slot\" style=\"visibility:hidden;\"></div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }
        #endregion

        #region 多商品循环打印核心方法（含纸张方向、自动/模板模式）
        // 提取纸张大小和方向
        private (string size, bool isLandscape) ParsePaperSize(string html)
        {
            // Empty or whitespace-only input defaults to A4 portrait.
            if (string.IsNullOrWhiteSpace(html))
                return ("A4", false);

            // The upper-cased copy is used for the keyword checks below; the regex calls instead
            // read the original text case-insensitively.
            string htmlUpper = html.ToUpper();
            // Looks for a size keyword followed, after optional colons or whitespace, directly by
            // A1 to A4. Example: "PAGE SIZE: A2" fails at PAGE because S follows the space, then
            // matches at SIZE, giving A2; "纸张：A3" gives A3.
            var sizeMatch = System.Text.RegularExpressions.Regex.Match(html, @"(?:SIZE|PAPER|PAGE|DIMENSION|纸张|尺寸)[:：\s]*?(A[1-4])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string size = "A4";
            if (sizeMatch.Success)
            {
                // Upper-cased so a lower-case hint like "a3" is returned as A3.
                size = sizeMatch.Groups[1].Value.ToUpper();
            }
            else
            {
                // This fallback takes the first of A1 to A4 in the upper-cased HTML, in that order,
                // that no Latin letter or digit touches. Text that only embeds "A1", such as a
                // colour code or class name, is not taken as a size hint; "A4纸" still is.
                string[] sizes = { "A1", "A2", "A3", "A4" };
                foreach (var s in sizes)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(htmlUpper, @"(?<![A-Z0-9])" + s + @"(?![A-Z0-9])"))
                    {
                        size = s;
                        break;
                    }
                }
            }

            bool isLandscape = false;
            // Landscape keywords are checked first, so text containing both landscape and portrait
            // words counts as landscape; the portrait branch only confirms the default.
            if (htmlUpper.Contains("LANDSCAPE") || htmlUpper.Contains("横版") || htmlUpper.Contains("横向"))
                isLandscape = true;
            else if (htmlUpper.Contains("PORTRAIT") || htmlUpper.Contains("竖版") || htmlUpper.Contains("竖向"))
                isLandscape = false;

            // An @page rule overrides both earlier results. The size must appear inside the same
            // braces, and orientation changes only if it follows the size: "@page { size: A3
            // landscape }" gives A3 and true, while "@page { size: A3 }" keeps the keyword-based
            // orientation.
            var pageRuleMatch = System.Text.RegularExpressions.Regex.Match(html, @"@page\s*\{[^}]*?size\s*:\s*(A[1-4])\s*(landscape|portrait)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (pageRuleMatch.Success)
            {
                size = pageRuleMatch.Groups[1].Value.ToUpper();
                if (pageRuleMatch.Groups[2].Success)
                    isLandscape = pageRuleMatch.Groups[2].Value.ToLower() == "landscape";
            }

            return (size, isLandscape);
        }

        // 提取多图片打印配置（MULTI指令）
        private MultiPrintConfig ParseMultiPrintConfig(string html)
        {
            // Every directive that is not found keeps the value MultiPrintConfig starts with.
            var config = new MultiPrintConfig();
            if (string.IsNullOrWhiteSpace(html)) return config;

            // Example: "MULTI: 4 2x2" sets 4 products per page in 2 columns and 2 rows. The digit
            // groups go through int.Parse, which throws OverflowException for a number beyond int
            // range.
            var multiMatch = System.Text.RegularExpressions.Regex.Match(html, @"MULTI:\s*(\d+)\s+(\d+)x(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (multiMatch.Success)
            {
                // ProductsPerPage is kept separate from Columns and Rows. With "MULTI: 6 2x2" six
                // slots are emitted into a two-row template, and CSS grid places the extra slots
                // in implicit rows.
                config.ProductsPerPage = int.Parse(multiMatch.Groups[1].Value);
                config.Columns = int.Parse(multiMatch.Groups[2].Value);
                config.Rows = int.Parse(multiMatch.Groups[3].Value);
            }

            // Each directive is searched on its own over the whole text, and only its first
            // occurrence counts.
            var oriMatch = System.Text.RegularExpressions.Regex.Match(html, @"ORIENTATION:\s*(landscape|portrait)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (oriMatch.Success)
                config.IsLandscape = (oriMatch.Groups[1].Value.ToLower() == "landscape");

            var gapMatch = System.Text.RegularExpressions.Regex.Match(html, @"GAP:\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (gapMatch.Success)
                config.GapMm = int.Parse(gapMatch.Groups[1].Value);

            // Lower-cased so the generator's comparisons with "none" and "dashed" match whatever
            // case the template used.
            var cutMatch = System.Text.RegularExpressions.Regex.Match(html, @"CUTLINE:\s*(none|dashed|solid)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (cutMatch.Success)
                config.CutLineStyle = cutMatch.Groups[1].Value.ToLower();

            // Upper-cased so callers can compare the mode with "AUTO" or "TEMPLATE" directly.
            var modeMatch = System.Text.RegularExpressions.Regex.Match(html, @"MODE:\s*(AUTO|TEMPLATE)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (modeMatch.Success)
                config.Mode = modeMatch.Groups[1].Value.ToUpper();

            return config;
        }

        // 模板驱动方式：每个产品独立套模板
        private string GenerateTemplateDrivenMultiHtml(string templateHtml,
            List<CartItem> pageItems, MultiPrintConfig config, bool isLandscape)
        {
            // With a null callback the core never reaches an await, so its task is already
            // complete and GetResult returns without blocking.
            return GenerateTemplateDrivenMultiHtmlCoreAsync(
                templateHtml, pageItems, config, isLandscape, null)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// The callback receives the number of products processed so far and the total, and it is
        /// awaited before work continues.
        /// </summary>
        private Task<string> GenerateTemplateDrivenMultiHtmlAsync(
            string templateHtml, List<CartItem> pageItems,
            MultiPrintConfig config, bool isLandscape,
            Func<int, int, Task> productRenderedAsync)
        {
            return GenerateTemplateDrivenMultiHtmlCoreAsync(
                templateHtml, pageItems, config, isLandscape, productRenderedAsync);
        }

        private async Task<string> GenerateTemplateDrivenMultiHtmlCoreAsync(
            string templateHtml, List<CartItem> pageItems,
            MultiPrintConfig config, bool isLandscape,
            Func<int, int, Task> productRenderedAsync)
        {
            var sb = new StringBuilder();
            // A null list counts as zero products for progress reporting.
            int productCount = pageItems?.Count ?? 0;
            // Progress starts at zero before any markup is built. The total is clamped to at least
            // 1, so a receiver dividing by it never sees zero.
            if (productRenderedAsync != null)
                await productRenderedAsync(0, Math.Max(1, productCount));
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"zh-CN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <title>多商品海报打印</title>");
            sb.AppendLine(ExtractStylesAndScripts(templateHtml));
            sb.AppendLine("    <style>");
            // A default A4 @page rule is added only when the template has none, so a template's
            // own page size and orientation win.
            if (!System.Text.RegularExpressions.Regex.IsMatch(templateHtml, @"@page\s*{", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                sb.AppendLine("@page { size: A4 " + (isLandscape ? "landscape" : "portrait") + "; margin: 0; }");
            }
            sb.AppendLine("        html, body { margin:0; padding:0; background:white; }");
            sb.AppendLine("        .multi-container {");
            sb.AppendLine("            display: grid;");
            // Columns and rows come from the MULTI directive and the gap from GAP in millimetres;
            // for example, GapMm 5 yields "gap: 5mm".
            sb.AppendLine("            grid-template-columns: repeat(" + config.Columns + ", 1fr);");
            sb.AppendLine("            grid-template-rows: repeat(" + config.Rows + ", 1fr);");
            sb.AppendLine("            gap: " + config.GapMm + "mm;");
            sb.AppendLine("            padding: 15px;");
            sb.AppendLine("            height: 100vh;");
            sb.AppendLine("            box-sizing: border-box;");
            // position: relative makes the container the anchor for the absolutely positioned cut
            // lines added below.
            sb.AppendLine("            position: relative;");
            sb.AppendLine("        }");
            sb.AppendLine("    </style>");
            string assetBaseDir = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
            sb.AppendLine("<base href=\"file:///" + assetBaseDir + "\" />");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"multi-container\">");

            // Any style other than "dashed" is drawn solid. Lines go between cells only: 3 columns
            // give vertical lines at 1/3 and 2/3 of the width.
            if (config.CutLineStyle != "none")
            {
                string lineStyle = (config.CutLineStyle == "dashed") ? "dashed" : "solid";
                for (int i = 1; i < config.Columns; i++)
                {
                    // Example: i = 1 with 3 columns gives about 33.33, used as the left percentage
                    // of a full-height line.
                    double x = (double)i / config.Columns * 100;
                    sb.AppendLine(string.Format(@"<div style='position:absolute;top:0;bottom:0;left:{0}%;border-left:1px {1} black;pointer-events:none;'></div>", x, lineStyle));
                }
                for (int i = 1; i < config.Rows; i++)
                {
                    double y = (double)i / config.Rows * 100;
                    sb.AppendLine(string.Format(@"<div style='position:absolute;left:0;right:0;top:{0}%;border-top:1px {1} black;pointer-events:none;'></div>", y, lineStyle));
                }
            }

            // Exactly ProductsPerPage slots are considered. Items beyond that count are not
            // rendered, and positions past the end of the list become hidden slots.
            for (int i = 0; i < config.ProductsPerPage; i++)
            {
                if (i < pageItems.Count)
                {
                    var item = pageItems[i];
                    var p = item.Product;
                    // A null product still advances the progress count so it can reach the total,
                    // but it leaves no slot, so the following products move up one grid cell.
                    if (p == null)
                    {
                        if (productRenderedAsync != null)
                            await productRenderedAsync(i + 1, Math.Max(1, productCount));
                        continue;
                    }

                    // A cached temp-file entry is used when one exists for this item. Otherwise
                    // the image is resolved from the active connection, and either result is
                    // passed to the template as imgBase64.
                    string cacheKey = GetImageTempCacheKey(item);
                    string proxyUrl = "";
                    if (_imageTempFileCache == null || !_imageTempFileCache.TryGetValue(cacheKey, out proxyUrl))
                    {
                        proxyUrl = item.GetEffectiveImageBase64(GetActiveConnectionString());
                    }

                    string supermarket = GetSupermarketText();
                    string specificationDisplay = GetSpecificationDisplayText(p);
                    string productName = p.Name ?? "";
                    string productCategory = GetProductCategoryName(p);
                    string productCategoryName = GetProductCategoryName(p);
                    string productCategoryAlt = GetProductCategoryName(p);
                    // Unlike GenerateMultiPagePrintHtml, preco is the raw LastPrice decimal here
                    // rather than a FormatPrice string, so a template gets a different price
                    // format in the two paths.
                    decimal preco = p.LastPrice;
                    decimal salePrice = p.SalePrice;
                    decimal huiPrice = p.HuiPrice;
                    decimal precoOriginal = p.LastPrice;
                    decimal precoCartao = p.SalePrice;
                    decimal precoHui = p.HuiPrice;
                    string precoTabloide = CalculateQuantitative(
                        p.SpecificationDisplay ?? "",
                        p.SalePrice.ToString(CultureInfo.InvariantCulture));
                    // A second quantitative value is computed from the hui price in the same way
                    // as from the sale price, again with invariant-culture formatting.
                    string precoTabloideHui = CalculateQuantitative(
                        p.SpecificationDisplay ?? "",
                        p.HuiPrice.ToString(CultureInfo.InvariantCulture));
                    string endereco = GetAddressText();
                    string telefone = GetPhoneText();
                    string imgBase64 = proxyUrl;
                    string imgScale = p.ImageScale.ToString(CultureInfo.InvariantCulture);
                    string imgX = p.ImageX.ToString(CultureInfo.InvariantCulture);
                    string imgY = p.ImageY.ToString(CultureInfo.InvariantCulture);
                    string dateStart = startDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                    string dateEnd = endDate.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                    string barcode = p.Barcode ?? "";
                    string huiCount = p.HuiCount.ToString();
                    var currentProduct = p;
                    var posterData = new
                    {
                        supermarket = supermarket,
                        specificationDisplay = specificationDisplay,
                        productName = productName,
                        productCategory = productCategory,
                        productCategoryName = productCategoryName,
                        productCategoryAlt = productCategoryAlt,
                        preco = preco,
                        salePrice = salePrice,
                        huiPrice = huiPrice,
                        precoOriginal = precoOriginal,
                        precoCartao = precoCartao,
                        precoHui = precoHui,
                        precoTabloide = precoTabloide,
                        precoTabloideHui = precoTabloideHui,
                        endereco = endereco,
                        telefone = telefone,
                        imgBase64 = imgBase64,
                        imgScale = imgScale,
                        imgX = imgX,
                        imgY = imgY,
                        dateStart = dateStart,
                        dateEnd = dateEnd,
                        barcode = barcode,
                        huiCount = huiCount,
                        hasLanImage = (bool?)p.HasLanImage,
                        hasLocalImage = (bool?)p.HasLocalImage,
                        sourceLabel = item.IsLanSelected ? "局域网" : (item.IsLocalSelected ? "本地库" : ""),
                        promo1 = item.PromotionTier1Text,
                        promo2 = item.PromotionTier2Text,
                        mdSaleCount1 = item.MDSALECOUNT1,
                        mdSaleCount2 = item.MDSALECOUNT2,
                        mdSaleCount3 = item.MDSALECOUNT3,
                        mdSaleCount4 = item.MDSALECOUNT4,
                        mdSaleCount5 = item.MDSALECOUNT5,
                        mdSaleCount6 = item.MDSALECOUNT6,
                        mdSaleMoney1 = item.MDSALEMONEY1,
                        mdSaleMoney2 = item.MDSALEMONEY2,
                        mdSaleMoney3 = item.MDSALEMONEY3,
                        mdSaleMoney4 = item.MDSALEMONEY4,
                        mdSaleMoney5 = item.MDSALEMONEY5,
                        mdSaleMoney6 = item.MDSALEMONEY6,
                        formattedMdSaleMoney1 = item.FormattedMDSALEMONEY1,
                        formattedMdSaleMoney2 = item.FormattedMDSALEMONEY2,
                        formattedMdSaleMoney3 = item.FormattedMDSALEMONEY3,
                        formattedMdSaleMoney4 = item.FormattedMDSALEMONEY4,
                        formattedMdSaleMoney5 = item.FormattedMDSALEMONEY5,
                        formattedMdSaleMoney6 = item.FormattedMDSALEMONEY6,
                        hasQuantityPromotion = item.HasQuantityPromotion,
                        quantityPromotionHtml = item.QuantityPromotionHtml,
                        productData = currentProduct
                    };

                    // 给模板中的占位符标记实际产品索引（第 1~N 号商品）
                    string templateWithIndex = MarkLoopTemplatePlaceholders(templateHtml, i + 1);
                    // Each product renders its own copy of the template marked with its 1-based
                    // slot number, and only the body of the result is kept in the slot.
                    string posterHtml = RenderPosterHtml(templateWithIndex, posterData);
                    string bodyContent = ExtractPosterBodyContent(posterHtml);
                    sb.AppendLine("<div class=\"slot\">");
                    sb.AppendLine(bodyContent);
                    sb.AppendLine("</div>");
                    // Progress is reported after each rendered product, with the same clamped
                    // total used at the start.
                    if (productRenderedAsync != null)
                        await productRenderedAsync(i + 1, Math.Max(1, productCount));
                }
                else
                {
                    // A hidden slot keeps the grid cell occupied so the cut lines and the other
                    // slots stay aligned.
                    sb.AppendLine("<div class=\"slot\" style=\"visibility:hidden;\"></div>");
                }
            }
            sb.AppendLine("</div>");
            sb.AppendLine("</body></html>");

            string result = sb.ToString();
            // Store-wide placeholders are replaced once over the whole assembled document after
            // all slots are rendered, so they are filled in every slot and in the shared head.
            result = FechaTextFormatter.ReplacePlaceholder(result, GetFechaText(null));
            // Replace is ordinal and case-sensitive; {{horarios}} and {{businessHours}} both
            // receive the same business-hours HTML.
            result = result.Replace("{{supermarket}}", GetSupermarketText())
                           .Replace("{{address}}", GetAddressText())
                           .Replace("{{horarios}}", GetBusinessHoursHtml())
                           .Replace("{{businessHours}}", GetBusinessHoursHtml())
                           .Replace("{{phone}}", GetPhoneText())
                          .Replace("{{cashPanelTitle}}", GetCashPanelTitleHtml())
                          .Replace("{{cardPanelTitle}}", GetCardPanelTitleHtml());
            // The three Apply passes run last, over text that already has every direct placeholder
            // replaced.
            result = ApplyBusinessHoursPlaceholders(result);
            result = ApplyGlobalElementContentFallbacks(result);
            result = ApplyTemplateCustomTextPlaceholders(result);
            return result;
        }

        /// <summary>
        /// Prepares a template for editing: legacy image attributes and global elements are handled
        /// first, then indexed image, barcode and text placeholders are tagged, and finally
        /// placeholder text is wrapped in preview markers.
        /// </summary>
        private string MarkIndexedTemplatePlaceholders(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            html = EnsureLegacyProductImageAttributes(html);
            html = MarkGlobalPosterElements(html);
            // Example: <img src="{{imageUrl2}}"> gains id="productImage2", data-editable="image",
            // data-index="2", data-transform-key="image", data-layout-id="image2" and
            // data-preview-field="imageUrl". Each attribute is added only when absent, so values
            // written by the author are kept.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"<img\b(?<attrs>[^>]*?\bsrc\s*=\s*[""']\s*\{\{\s*imageUrl(?<index>\d+)\s*\}\}\s*[""'][^>]*)>",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    string idx = match.Groups["index"].Value;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bid\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " id=\"productImage" + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-editable\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-editable=\"image\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-index\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-index=\"" + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-transform-key=\"image\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-layout-id\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-layout-id=\"image" + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-preview-field\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-preview-field=\"imageUrl\"";
                    return "<img" + attrs + ">";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Barcode images receive only an index and a preview field; id, data-editable and the
            // layout attributes are left as the author wrote them.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"<img\b(?<attrs>[^>]*?\bsrc\s*=\s*[""']\s*\{\{\s*barcode(?<index>\d+)\s*\}\}\s*[""'][^>]*)>",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    string idx = match.Groups["index"].Value;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-index\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-index=\"" + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-preview-field\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-preview-field=\"barcode\"";
                    return "<img" + attrs + ">";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Digits must follow the placeholder name directly, so the "category" pass does not
            // touch {{categoryName1}} and "spec" does not touch {{specification1}}. Once an
            // element has an id, later passes add no second one.
            html = MarkIndexedElement(html, "productName", "productName");
            html = MarkIndexedElement(html, "category", "category");
            html = MarkIndexedElement(html, "categoryName", "category");
            html = MarkIndexedElement(html, "productCategory", "category");
            html = MarkIndexedElement(html, "specificationDisplay", "specification");
            html = MarkIndexedElement(html, "specification", "specification");
            html = MarkIndexedElement(html, "productSpec", "specification");
            html = MarkIndexedElement(html, "spec", "specification");
            html = MarkIndexedElement(html, "originalPrice", "originalPrice");
            html = MarkIndexedElement(html, "origPrice", "originalPrice");
            html = MarkIndexedElement(html, "salePrice", "price");
            html = MarkIndexedElement(html, "price", "price");
            html = MarkIndexedElement(html, "huiPrice", "huiPrice");
            html = MarkLayoutIdentifiedElements(html);
            return WrapIndexedPreviewTextPlaceholders(html);
        }

        /// <summary>
        /// Returns the cached rewrite only when the source is exactly equal (ordinal) and the
        /// cached output is non-empty. A null source is stored as an empty string, so a later null
        /// does not match it and is rewritten again.
        /// </summary>
        private string GetMarkedIndexedTemplate(string html)
        {
            if (string.Equals(html, _lastMarkedTemplateSource, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(_lastMarkedTemplateHtml))
            {
                return _lastMarkedTemplateHtml;
            }

            _lastMarkedTemplateSource = html ?? "";
            _lastMarkedTemplateHtml = MarkIndexedTemplatePlaceholders(html);
            return _lastMarkedTemplateHtml;
        }

        /// <summary>
        /// Only elements whose content is plain text with no child tags and whose closing tag
        /// matches the opening one are marked. Example: &lt;span&gt;{{price1}} €&lt;/span&gt; with
        /// transform key "price" gains id="price1", data-editable="poster-element", data-index="1",
        /// data-transform-key="price" and data-layout-id="price1".
        /// </summary>
        private string MarkIndexedElement(string html, string placeholderName, string transformKey)
        {
            string pattern = @"<(?<tag>[a-zA-Z][\w:-]*)(?<attrs>[^>]*)>(?<content>[^<]*?\{\{\s*"
                + placeholderName + @"(?<index>\d+)\s*\}\}[^<]*?)</\k<tag>>";
            return System.Text.RegularExpressions.Regex.Replace(
                html,
                pattern,
                match =>
                {
                    string tag = match.Groups["tag"].Value;
                    string attrs = match.Groups["attrs"].Value;
                    string content = match.Groups["content"].Value;
                    string idx = match.Groups["index"].Value;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bid\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " id=\"" + transformKey + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-editable\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-editable=\"poster-element\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-index\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-index=\"" + idx + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-transform-key=\"" + transformKey + "\"";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(attrs, @"\bdata-layout-id\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        attrs += " data-layout-id=\"" + transformKey + idx + "\"";
                    return "<" + tag + attrs + ">" + content + "</" + tag + ">";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The input is tokenised into script blocks, style blocks, comments, tags and text runs;
        /// only text runs are searched, so placeholders inside attributes or scripts are never
        /// wrapped.
        /// </summary>
        private string WrapIndexedPreviewTextPlaceholders(string html)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                html,
                @"<script\b[\s\S]*?</script>|<style\b[\s\S]*?</style>|<!--[\s\S]*?-->|<[^>]+>|(?<text>[^<]+)",
                match =>
                {
                    // Non-text tokens are returned unchanged.
                    if (!match.Groups["text"].Success) return match.Value;
                    return IndexedPlaceholderRegex.Replace(match.Value, placeholder =>
                    {
                        string name = placeholder.Groups["key"].Value;
                        // Longer field names are tried first, so when one listed name is a prefix
                        // of another, the longer one claims the placeholder.
                        foreach (string fieldName in IndexedProductFieldNames.OrderByDescending(x => x.Length))
                        {
                            if (!name.StartsWith(fieldName, StringComparison.OrdinalIgnoreCase)) continue;
                            // The rest of the key must be a positive integer with no sign or
                            // spaces. If "price" is a listed field, {{price2}} is wrapped in
                            // preview-field:price:2 start and end comments, while {{price0}} is
                            // left as it is.
                            if (!int.TryParse(name.Substring(fieldName.Length),
                                NumberStyles.None, CultureInfo.InvariantCulture, out int idx) || idx <= 0) continue;
                            return "<!--preview-field:" + fieldName + ":" + idx + ":start-->"
                                + placeholder.Value
                                + "<!--preview-field:" + fieldName + ":" + idx + ":end-->";
                        }
                        return placeholder.Value;
                    });
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        #endregion
    }
}
