/*
 * Fills poster templates with store-level fields and per-product values, computes unit-price and
 * discount text, inlines local images as data URIs, and previews batches in WebView2. For each
 * product slot, ReplaceProductFields checks whether the template has that slot's barcode
 * placeholder. It then gets a case-insensitive value dictionary from
 * BuildProductPreviewFieldValues, which reads the display checkboxes, and passes it to
 * TemplateFieldCatalog. ClearProductFields blanks slots that have no product. Price text follows
 * DecimalSwitch, both through FormatPrice and through the static CartItem.ShowDecimal flag set
 * when the switch changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LiteDB;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0169


namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces store-level placeholders in the html passed by ref. If any step throws, the
        /// exception is swallowed and html keeps whatever replacements were already made.
        /// </summary>
        private void ApplyRenderFields(ref string html, dynamic data)
        {
            try
            {
                // horarios and businessHours both receive the same business-hours HTML, so either
                // placeholder name works in templates.
                var fields = new Dictionary<string, string?>
                {
                    ["supermarket"] = GetSupermarketText(),
                    ["fecha"] = GetFechaText(data),
                    ["phone"] = GetPhoneText(),
                    ["address"] = GetAddressText(),
                    ["horarios"] = GetBusinessHoursHtml(),
                    ["businessHours"] = GetBusinessHoursHtml(),
                    ["SpecificationDisplay"] = GetSpecificationText(data),
                    ["cashPanelTitle"] = GetCashPanelTitleHtml(),
                    ["cardPanelTitle"] = GetCardPanelTitleHtml()
                };

                foreach (var field in fields)
                {
                    string key = field.Key;
                    string fieldValue = field.Value ?? "";
                    // Numbered variants match as well: for key "phone" the pattern matches
                    // {{phone}}, {{PHONE}} and {{phone3}}. No spaces are allowed inside the
                    // braces.
                    string fieldPattern = @"\{\{" + Regex.Escape(key) + @"\d*\}\}";
                    // The evaluator overload inserts the fecha text verbatim. The string overload
                    // used for the other keys treats $ sequences in the value as substitution
                    // tokens.
                    html = string.Equals(key, "fecha", StringComparison.OrdinalIgnoreCase)
                        ? Regex.Replace(html, fieldPattern, _ => fieldValue, RegexOptions.IgnoreCase)
                        : Regex.Replace(html, fieldPattern, fieldValue, RegexOptions.IgnoreCase);
                }
                html = ApplyGlobalElementContentFallbacks(html);
            }
            catch (Exception ex) 
            { 
            }
        }

        /// <summary>
        /// Returns price per base unit (1LT, 1KG or 1UN). It returns an empty string if either
        /// input is blank, a number does not parse, the unit is unknown, or the base quantity is
        /// not positive.
        /// </summary>
        private string CalculateQuantitative(string specification, string priceStr)
        {
            if (string.IsNullOrWhiteSpace(specification) || string.IsNullOrWhiteSpace(priceStr)) return "";

            // 清洗价格字符串（保留数字和小数点）
            string numericPrice = Regex.Replace(priceStr, @"[^\d.,]", "").Replace(",", ".");
            // Letters and symbols are stripped and commas become dots, so "$3,50" becomes "3.50"
            // and parses as 3.50 with the invariant culture.
            if (!decimal.TryParse(numericPrice, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal priceValue))
                return "";

            // 匹配规格数字 + 单位
            Match match = Regex.Match(specification, @"([\d]+(?:[.,]\d+)?)\s*([a-zA-ZñÑ]+)", RegexOptions.IgnoreCase);
            // Only the first number-unit pair counts, so "500 ml x 6" yields 500 and ML.
            if (!match.Success) return "";

            // 解析规格数值
            if (!decimal.TryParse(match.Groups[1].Value.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal specValue))
                return "";

            // 标准化单位
            string unit = match.Groups[2].Value.Trim().ToUpperInvariant();
            // The unit is uppercased before the switch, so "Ml", "ml" and "ML" all match.
            // Milli-units are divided by 1000 to get litres or kilograms.
            decimal baseValue = 1m;
            string baseUnit = "";

            // ✅ 使用 switch 匹配，必须确保 case 里面有内容
            switch (unit)
            {
                // 体积单位 -> 转 1L
                case "ML":
                case "CC":
                case "MIL":
                case "MLS":
                case "MLT":
                case "CM3":
                    baseValue = specValue / 1000m;
                    baseUnit = "1LT";
                    break;
                
                case "LT":
                case "LTS":
                case "LTR":
                case "LITRO":
                case "LITROS":
                case "L":
                    baseValue = specValue;
                    baseUnit = "1LT";
                    break;

                // 重量单位 -> 转 1KG
                case "GR":
                case "GRS":
                case "GRA":
                case "GRAMO":
                case "GRAMOS":
                case "G":
                    baseValue = specValue / 1000m;
                    baseUnit = "1KG";
                    break;

                case "KG":
                case "KGS":
                case "KILOS":
                case "KILO":
                    baseValue = specValue;
                    baseUnit = "1KG";
                    break;

                // 个体单位 -> 转 1UN
                case "UN":
                case "UND":
                case "UNI":
                case "UNIDAD":
                case "UNID":
                case "UNIDADES":
                case "U":
                    baseValue = specValue;
                    baseUnit = "1UN";
                    break;

                default:
                    return "";
            }

            // Guards the division below, for example when the specification reads "0 kg".
            if (baseValue <= 0) return "";
            // Worked example: price 2.50 with "500ml" gives base 0.5, and 2.50 / 0.5 = 5, so the
            // result is "x 1LT $: 5.00". The {1:0.00} format uses the current culture's decimal
            // separator.
            decimal quantitative = priceValue / baseValue;

            return string.IsNullOrEmpty(baseUnit) ? "" : string.Format("x {0} $: {1:0.00}", baseUnit, quantitative);
        }
        /// <summary>
        /// Returns an empty string when the file is missing. Otherwise the data URI is always
        /// labelled image/jpg, whatever the file's real format.
        /// </summary>
        private string ImageToBase64(string path)
        {
            if (!File.Exists(path)) return "";
            byte[] bytes = File.ReadAllBytes(path);
            string base64 = Convert.ToBase64String(bytes);
            return "data:image/jpg;base64," + base64;
        }

        /// <summary>
        /// 将 HTML 中的本地图片路径 (如 /images/xxx.jpg) 转换为 Base64 格式
        /// </summary>
        /// <param name="html">原始 HTML 内容</param>
        /// <returns>图片路径替换为 Base64 后的 HTML</returns>
        private string ConvertLocalImagesToBase64(string html)
        {
            // Null or empty HTML is returned unchanged.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Each <img> tag with a quoted src is handled on its own. Any failure, or a missing
            // file, leaves that tag exactly as it was.
            return Regex.Replace(html, @"<img[^>]+src=[""']([^""']+)[""'][^>]*>", match =>
            {
                string imgTag = match.Value;
                string src = match.Groups[1].Value;

                // 跳过 http/https 开头的远程图片和已有的 Base64 图片
                if (src.StartsWith("http") || src.StartsWith("data:"))
                {
                    return imgTag;
                }

                // The leading slash is trimmed because Path.Combine would drop the base directory
                // if the second part were rooted.
                try
                {
                    // 将网站根路径转换为本地文件路径
                    // 例如: /images/ap_imgs/AB-XTXTSPJ.jpg -> PasterEditor/images/ap_imgs/AB-XTXTSPJ.jpg
                    string localPath = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        src.TrimStart('/').Replace("/", "\\")
                    );

                    // 检查文件是否存在
                    if (!File.Exists(localPath))
                    {
                        return imgTag;
                    }

                    // 读取文件并转换为 Base64
                    byte[] imageBytes = File.ReadAllBytes(localPath);
                    string base64 = Convert.ToBase64String(imageBytes);
                    
                    // 根据扩展名确定 MIME 类型
                    string ext = Path.GetExtension(localPath).ToLower();
                    // Any extension not listed, or no extension, falls back to image/jpeg.
                    string mimeType = ext switch
                    {
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        ".bmp" => "image/bmp",
                        ".webp" => "image/webp",
                        ".avif" => "image/avif",
                        _ => "image/jpeg"
                    };

                    // 构建 data URI 并替换原始路径
                    string dataUri = $"data:{mimeType};base64,{base64}";
                    // string.Replace swaps every occurrence of the src text inside the tag, not
                    // only the src attribute.
                    return imgTag.Replace(src, dataUri);
                }
                catch
                {
                    // 使用原始路径，不中断程序
                    return imgTag;
                }
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 替换商品数据字段 - 直接使用 {{ }} 格式
        /// </summary>
        private string ReplaceProductFields(string html, CartItem item, int index, string preparedImageUrl)
        {
            // Without a product the template is left untouched, so its placeholders for this slot
            // stay in place.
            if (item?.Product == null || string.IsNullOrEmpty(html))
            {
                return html;
            }

            // The barcode image is generated only when the template has this slot's placeholder,
            // with inner spaces allowed. For index 2, "{{ barcode2 }}" matches.
            bool includeBarcodeImage = Regex.IsMatch(
                html,
                @"\{\{\s*barcode" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"\s*\}\}",
                RegexOptions.IgnoreCase);
            var replacements = BuildProductPreviewFieldValues(item, preparedImageUrl, includeBarcodeImage);
            // Data fields are filled first; presentation placeholders for the same index are then
            // resolved with FormatPrice.
            string replacedHtml = TemplateFieldCatalog.ReplaceIndexedProductValues(html, index, replacements);
            return TemplateFieldCatalog.ReplaceIndexedPresentationPlaceholders(replacedHtml, item.Product, index, FormatPrice);
        }

        /// <summary>
        /// Builds a case-insensitive map from field name to display text, with several aliases per
        /// value. Checkbox states are read at call time, and a null checkbox counts as unchecked.
        /// </summary>
        private Dictionary<string, string> BuildProductPreviewFieldValues(CartItem item, string preparedImageUrl, bool includeBarcodeImage = true)
        {
            if (item?.Product == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var product = item.Product;
            var priceValues = TemplatePriceValues.From(product);
            decimal origPrice = priceValues.OriginalPrice;
            decimal salePrice = priceValues.SalePrice;
            decimal huiPrice = priceValues.HuiPrice;
            int huiCount = priceValues.HuiCount;
            decimal discount = priceValues.SingleDiscount;
            decimal bulkDiscount = priceValues.BulkDiscount;
            decimal saveAmount = priceValues.SingleSaveAmount;
            decimal bulkSaveAmount = priceValues.BulkSaveAmount;
            decimal salePriceSinImpuesto = priceValues.SalePriceSinImpuesto;
            decimal huiPriceSinImpuesto = priceValues.HuiPriceSinImpuesto;
            decimal salePriceTotal = priceValues.SalePriceTotal;
            decimal huiPriceTotal = priceValues.HuiPriceTotal;
            
            // A CajaExpress product with no positive original price gets a blank original price
            // instead of "0".
            string origPriceStr = product.SourceType == ProductSourceType.CajaExpress && origPrice <= 0 ? "" : FormatPrice(origPrice);
            bool isQuantitative = ShowQuantitativeCheckBox?.IsChecked == true;
            bool useSinImpuesto = ShowSinImpuestoCheckBox?.IsChecked == true;
            bool useFecha = ShowFechaCheckBox?.IsChecked == true;
            string specificationDisplay = GetSpecificationDisplayText(product);

            // Prices are passed as invariant-culture strings so that CalculateQuantitative's
            // dot-based parsing reads them correctly. The raw SpecificationDisplay is used, not
            // the display text computed above.
            string quantitativeValue = isQuantitative
                ? CalculateQuantitative(product.SpecificationDisplay ?? "", salePrice.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : "";
            string ctQuantitativeValue = isQuantitative
                ? CalculateQuantitative(product.SpecificationDisplay ?? "", huiPrice.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : "";

            // A null barcode is passed as an empty string. The image is skipped entirely when
            // includeBarcodeImage is false.
            string barcodeBase64 = includeBarcodeImage
                ? GenerateBarcodeBase64(product.Barcode ?? "")
                : "";

            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["productName"] = product.Name ?? "",
                ["category"] = GetProductCategoryName(product),
                ["categoryName"] = GetProductCategoryName(product),
                ["productCategory"] = GetProductCategoryName(product),
                ["specificationDisplay"] = specificationDisplay,
                ["specification"] = specificationDisplay,
                ["productSpec"] = specificationDisplay,
                ["spec"] = specificationDisplay,
                ["origPrice"] = origPriceStr,
                ["originalPrice"] = origPriceStr,
                ["salePrice"] = FormatPrice(salePrice),
                ["price"] = FormatPrice(salePrice),
                ["huiPrice"] = FormatPrice(huiPrice),
                ["huiCount"] = huiCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["barcodeText"] = product.Barcode ?? "",
                ["barcode"] = barcodeBase64,
                ["imgScale"] = product.ImageScale.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["imgX"] = product.ImageX.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["imgY"] = product.ImageY.ToString(System.Globalization.CultureInfo.InvariantCulture),

                ["SalePriceTotal"] = FormatPrice(salePriceTotal),
                ["HuiPriceTotal"] = FormatPrice(huiPriceTotal),
                ["SingleDiscount"] = discount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["BulkDiscount"] = bulkDiscount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["SingleSaveAmount"] = FormatPrice(saveAmount),
                ["BulkSaveAmount"] = FormatPrice(bulkSaveAmount),
                ["descuento"] = discount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["quantitative"] = quantitativeValue,
                ["CTquantitative"] = ctQuantitativeValue,

                ["SalePriceSinImpuesto"] = useSinImpuesto ? salePriceSinImpuesto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
                ["SinImpuesto"] = useSinImpuesto ? salePriceSinImpuesto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
                ["HuiPriceSinImpuesto"] = useSinImpuesto ? huiPriceSinImpuesto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
                ["SalePriceNoTax"] = useSinImpuesto ? salePriceSinImpuesto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
                ["HuiPriceNoTax"] = useSinImpuesto ? huiPriceSinImpuesto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",

                ["fecha"] = useFecha ? GetFechaText(product) : "",

                ["imageUrl"] = preparedImageUrl ?? "",
                ["HasLanImage"] = product.HasLanImage ? "✓" : "✗",
                ["HasLocalImage"] = product.HasLocalImage ? "✓" : "✗",
                ["ImageSource"] = item.IsLanSelected ? "局域网" : (item.IsLocalSelected ? "本地库" : ""),
                ["PromoTier1Count"] = item.PromotionTier1Text,
                ["PromoTier2Count"] = item.PromotionTier2Text,
                ["hasQuantityPromotion"] = item.HasQuantityPromotion,
                ["QuantityPromotionHtml"] = item.QuantityPromotionHtml
            };
            // The catalog adds its own presentation values to the same map after the entries
            // above.
            TemplateFieldCatalog.AddPresentationFieldValues(replacements, product, FormatPrice);

            // Index 0 of these arrays corresponds to tier 1; the loop below reads them with
            // tierIndex - 1.
            int[] tierCounts =
            {
                item.MDSALECOUNT1,
                item.MDSALECOUNT2,
                item.MDSALECOUNT3,
                item.MDSALECOUNT4,
                item.MDSALECOUNT5,
                item.MDSALECOUNT6
            };
            decimal[] tierMoney =
            {
                item.MDSALEMONEY1,
                item.MDSALEMONEY2,
                item.MDSALEMONEY3,
                item.MDSALEMONEY4,
                item.MDSALEMONEY5,
                item.MDSALEMONEY6
            };

            for (int tierIndex = 1; tierIndex <= 6; tierIndex++)
            {
                int tierCount = tierCounts[tierIndex - 1];
                decimal tierAmount = tierMoney[tierIndex - 1];
                // A tier with a zero count or amount becomes blank text. Money uses N2 or N0 with
                // the current culture: 12.75 shows as "$12.75", or as "$13" when decimals are off.
                string countText = tierCount > 0 ? tierCount.ToString() : "";
                string moneyText = tierAmount > 0
                    ? (CartItem.ShowDecimal ? $"${tierAmount:N2}" : $"${tierAmount:N0}")
                    : "";

                // These keys end with an underscore, e.g. tier 3 gives "MDSALECOUNT3_" and
                // "MDSALEMONEY3_".
                replacements[$"MDSALECOUNT{tierIndex}_"] = countText;
                replacements[$"MDSALEMONEY{tierIndex}_"] = moneyText;
            }

            return replacements;
        }

        /// <summary>
        /// Blanks every placeholder for an unused slot. For index 4, "productName4" becomes an
        /// empty string.
        /// </summary>
        private string ClearProductFields(string html, int index)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            string indexText = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var replacements = IndexedProductFieldNames.ToDictionary(
                name => name + indexText,
                _ => "",
                StringComparer.OrdinalIgnoreCase);

            // The image transform fields get neutral values (scale 1, offset 0) instead of blanks,
            // so the template still receives numbers there.
            replacements["imgScale" + indexText] = "1";
            replacements["imgX" + indexText] = "0";
            replacements["imgY" + indexText] = "0";

            // Placeholders whose key is not in the map, such as another slot's fields, keep their
            // original text.
            return IndexedPlaceholderRegex.Replace(html, match =>
            {
                return replacements.TryGetValue(match.Groups["key"].Value, out string replacement)
                    ? replacement
                    : match.Value;
            });
        }

        /// <summary>
        /// 计算促销信息（简化版）
        /// </summary>

        private string CalculateDescuento(CartItem item)
        {
            // Returns a whole-number discount percentage as text. If a hui price exists, it
            // compares retail with hui; otherwise it compares original with retail. For retail 10
            // and hui 8: (10 - 8) / 10 * 100 = 20. Math.Round on decimal rounds midpoints to even,
            // and zero or negative results give "0".
            try
            {
                decimal retail = item.SalePrice;
                decimal original = item.OriginalPrice;
                decimal hui = item.Product?.HuiPrice ?? 0;
                decimal result = 0;

                if (hui > 0)
                {
                    result = retail > 0 ? Math.Round((retail - hui) / retail * 100) : 0;
                }
                else
                {
                    result = original > 0 ? Math.Round((original - retail) / original * 100) : 0;
                }

                return result <= 0 ? "0" : result.ToString("0");
            }
            catch
            {
                // Any exception, such as a null item, returns an empty string instead of a
                // percentage.
                return "";
            }
        }




        #region 批量打印










        private async Task PreviewBatchAsync(string templateHtml, List<CartItem> items,
                                    MultiPrintConfig config, bool isLandscape)
        {
            // Returns without doing anything when there is no WebView control.
            if (webView == null) return;

            string html;
            // A mode of "TEMPLATE" in any letter case selects the V2 generator, which does not
            // take isLandscape.
            if (config.Mode != null && config.Mode.ToUpper() == "TEMPLATE")
                html = GenerateTemplateDrivenMultiHtml_V2(templateHtml, items, config);
            else
                html = GenerateTemplateDrivenMultiHtml(templateHtml, items, config, isLandscape);

            // CoreWebView2 is only usable after this initialization completes, so it must be
            // awaited before NavigateToString.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.NavigateToString(html);
        }


        #endregion





        /// <summary>
        /// During startup this event can fire before the controls exist, so the handler returns
        /// early.
        /// </summary>
        private void DecimalSwitch_Changed(object sender, RoutedEventArgs e)
        {
            // 启动时这两个控件可能还未初始化，添加安全检查
            if (DecimalSwitch == null || PrintItemsControl == null)
                return;

            // CartItem.ShowDecimal is static, so the new setting applies to every cart item.
            bool showDecimal = DecimalSwitch.IsChecked == true;

            // 更新静态变量
            CartItem.ShowDecimal = showDecimal;
        }
        /// <summary>
        /// Reads DecimalSwitch directly and formats with the invariant culture: 3.456 becomes
        /// "3.46" with decimals on, or "3" with them off.
        /// </summary>
        private string FormatPrice(decimal price)
        {
            if (DecimalSwitch.IsChecked == true)
            {
                return price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            return price.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
