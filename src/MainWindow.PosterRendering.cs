/*
 * Fills poster HTML templates with product data and builds barcode images for them.
 * RenderPosterHtml takes the template body, tags old-style product images with editor attributes,
 * and then hands the markup to ApplyDataToTemplate and ApplyTemplateCustomTextPlaceholders.
 * ApplyPromotionFields and ApplyDisplaySwitches rewrite {{...}} placeholders in a string passed by
 * ref. GenerateBarcodeBase64 encodes EAN-13 when NormalizeEan13 can produce one and Code 128
 * otherwise, and it caches the PNG data URI under the trimmed text. CheckRegistration checks a
 * license.key file beside the executable against the device ID.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Runtime.CompilerServices;
using System.Windows.Markup;
using WelraVo.Core;
using static WPFPasterEditor.MainWindow;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// 应用买赠促销字段
        /// </summary>
        private void ApplyPromotionFields(ref string html, dynamic data)
        {
            // If an exception occurs, html keeps the replacements made so far, because each
            // Replace assigns back to the ref parameter.
            try
            {
                // Only slots 1 through 6 are filled, so placeholders with other indices stay in
                // the markup.
                for (int i = 1; i <= 6; i++)
                {
                    // 原始折扣
                    string countKey = $"{{{{MDSALECOUNT{i}}}}}";
                    // Doubled braces in an interpolated string produce literal braces, so for i =
                    // 2 the keys are {{MDSALECOUNT2}} and {{MDSALEMONEY2}}.
                    string discountKey = $"{{{{MDSALEMONEY{i}}}}}";

                    // Both values start empty, so a failed lookup replaces its placeholder with
                    // nothing.
                    string countValue = "";
                    string discountValue = "";

                    // The property lookup is by exact name, such as mdSaleCount3, and a missing
                    // property yields an empty string.
                    try { countValue = GetDynamicProp(data, $"mdSaleCount{i}") ?? ""; } catch { }
                    // The placeholder is MDSALEMONEYn, but its value comes from the
                    // formattedMdSaleMoneyn property. The template gets the display string, such
                    // as "$5.00", rather than the raw number.
                    try { discountValue = GetDynamicProp(data, $"formattedMdSaleMoney{i}") ?? ""; } catch { }

                    // 如果数值为0，则替换为空字符串
                    if (countValue == "0") countValue = "";
                    // Only the exact strings "$0" and "$0.00" are blanked, so "0.00" or "$0.0"
                    // would still be shown.
                    if (discountValue == "$0" || discountValue == "$0.00") discountValue = "";

                    // 替换原始折扣字段
                    html = html.Replace(countKey, countValue);
                    // string.Replace is ordinal and case-sensitive, so {{mdsalemoney1}} is not
                    // matched.
                    html = html.Replace(discountKey, discountValue);
                }

                // 添加折扣文本替换支持
                html = html.Replace("{{hasQuantityPromotion}}", GetDynamicProp(data, "hasQuantityPromotion") ?? "false");
                // The value is inserted as its ToString text, so a bool property gives True or
                // False.
                html = html.Replace("{{QuantityPromotionHtml}}", GetDynamicProp(data, "quantityPromotionHtml") ?? "");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 安全获取动态对象属性值
        /// </summary>
        private static string GetDynamicProp(dynamic obj, string name)
        {
            // Reflection works on the runtime type, so anonymous objects work; a null object, a
            // missing property or a null value all give an empty string.
            object val = obj?.GetType()?.GetProperty(name)?.GetValue(obj, null);
            if (val == null) return "";
            // Non-string values go through ToString, so numbers follow the current culture's
            // formatting.
            return val?.ToString() ?? "";
        }

        private static Product GetPresentationProduct(object data)
        {
            // Returns null when there is no productData property or its value is not a Product.
            return data?.GetType()?.GetProperty("productData")?.GetValue(data, null) as Product;
        }

        /// <summary>
        /// 根据复选框状态调整HTML显示
        /// </summary>
        /// <param name="html">原始HTML</param>
        private void ApplyDisplaySwitches(ref string html)
        {
            try
            {
                // Comparing with true treats a null checkbox or an indeterminate state as
                // unchecked, so those fields are removed.
                bool showQty = ShowQuantitativeCheckBox?.IsChecked == true;
                bool showPriceNoTax = ShowSinImpuestoCheckBox?.IsChecked == true;
                bool showDate = ShowFechaCheckBox?.IsChecked == true;

                // 定义需要处理的占位符列表
                List<string> placeholdersToRemove = new List<string>();

                // 根据复选框状态决定是否包含每个字段
                if (!showQty)
                {
                    // 数量相关字段
                    placeholdersToRemove.Add(@"\{\{quantitative\d*\}\}");
                    // The \d* suffix matches both the bare and the numbered forms, e.g.
                    // {{quantitative}}, {{quantitative3}} and {{CTquantitative2}}.
                    placeholdersToRemove.Add(@"\{\{CTquantitative\d*\}\}");
                }

                // Five placeholder spellings are removed together when the pre-tax price is
                // hidden.
                if (!showPriceNoTax)
                {
                    // 不含税价格字段（新增三个别名）
                    placeholdersToRemove.Add(@"\{\{SalePriceSinImpuesto\d*\}\}");
                    placeholdersToRemove.Add(@"\{\{HuiPriceSinImpuesto\d*\}\}");
                    placeholdersToRemove.Add(@"\{\{SinImpuesto\d*\}\}");
                    placeholdersToRemove.Add(@"\{\{SalePriceNoTax\d*\}\}");
                    placeholdersToRemove.Add(@"\{\{HuiPriceNoTax\d*\}\}");
                }

                // The date switch removes only {{fecha}} and its numbered variants.
                if (!showDate)
                {
                    // 日期字段
                    placeholdersToRemove.Add(@"\{\{fecha\d*\}\}");
                }

                // 逐个移除不需要显示的占位符
                foreach (string placeholder in placeholdersToRemove)
                {
                    // IgnoreCase means {{FECHA1}} or {{Quantitative}} are removed as well.
                    html = System.Text.RegularExpressions.Regex.Replace(html, placeholder, "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 渲染海报模板，业务字段交给共享解析器处理。
        /// </summary>
        private string RenderPosterHtml(string templateHtml, dynamic data)
        {
            // Image attributes must be patched before ApplyDataToTemplate runs, because the patch
            // looks for a literal {{imageUrl}} in src, and that placeholder is gone once data has
            // been applied.
            string bodyContent = EnsureLegacyProductImageAttributes(ExtractPosterBodyContent(templateHtml));
            // Custom text placeholders are applied last, to markup that already holds the product
            // data.
            return ApplyTemplateCustomTextPlaceholders(ApplyDataToTemplate(bodyContent, data));
        }

        /// <summary>
        /// 兼容旧海报模板：为 src 引用 imageUrl 占位符的商品图片
        /// 补齐 data-editable="image" 等识别属性。
        /// </summary>
        private static string EnsureLegacyProductImageAttributes(string html)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Each <img ...> tag is rewritten in turn; attrs captures everything between "<img"
            // and the first ">".
            return Regex.Replace(
                html,
                "<img\\b(?<attrs>[^>]*)>",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    // src must hold only a quoted {{imageUrl}} or {{imageUrlN}}, with optional
                    // spaces; the back-reference requires the closing quote to match the opening
                    // one.
                    Match imageSource = Regex.Match(
                        attrs,
                        "\\bsrc\\s*=\\s*(?<quote>[\"'])\\s*\\{\\{\\s*imageUrl(?<index>\\d*)\\s*\\}\\}\\s*\\k<quote>",
                        RegexOptions.IgnoreCase);

                    if (!imageSource.Success)
                    {
                        // Images whose src is anything else are returned unchanged.
                        return match.Value;
                    }

                    // Upserting replaces an existing value too, so data-editable="text" becomes
                    // "image".
                    attrs = UpsertProductImageAttribute(attrs, "data-editable", "image");
                    attrs = UpsertProductImageAttribute(attrs, "data-transform-key", "image");
                    attrs = UpsertProductImageAttribute(attrs, "data-preview-field", "imageUrl");

                    // A bare {{imageUrl}} gives an empty index and no data-index attribute;
                    // {{imageUrl2}} gives data-index="2".
                    string imageIndex = imageSource.Groups["index"].Value;
                    if (!string.IsNullOrEmpty(imageIndex))
                    {
                        attrs = UpsertProductImageAttribute(attrs, "data-index", imageIndex);
                    }

                    // The tag is rebuilt from the updated attributes.
                    return "<img" + attrs + ">";
                },
                RegexOptions.IgnoreCase);
        }

        private static string UpsertProductImageAttribute(string attrs, string name, string value)
        {
            // The lookbehind stops the name from matching inside a longer attribute such as
            // xdata-index or svg:data-index, and \1 closes the value on the same quote character.
            string pattern = "(?<![\\w:-])" + Regex.Escape(name) + "\\s*=\\s*([\"']).*?\\1";
            if (Regex.IsMatch(attrs, pattern, RegexOptions.IgnoreCase))
            {
                // Every occurrence is rewritten with a double-quoted value.
                return Regex.Replace(attrs, pattern, name + "=\"" + value + "\"", RegexOptions.IgnoreCase);
            }

            // When the attribute is missing, it is appended after a space.
            return attrs + " " + name + "=\"" + value + "\"";
        }

        /// <summary>
        /// 生成条形码图片的base64数据。
        /// barcode 可以是任意纯数字（条形码或货号）：
        ///   · 形态 1（12 位）· 形态 2（13 位）→ EAN-13，第 13 位校验码按模 10 重算并替换
        ///   · 任意其他长度 / 含字母 → Code 128 自由串
        /// </summary>
        private string GenerateBarcodeBase64(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return "";

            // The trimmed text is the cache key, so " 123 " and "123" share an entry.
            string rawKey = barcode.Trim();

            // 命中缓存直接返回（含可能的"失败空字符串"占位，避免反复重试出错的条码）
            if (_barcodeImageCache.TryGetValue(rawKey, out var cached))
                return cached;

            // Non-digits are stripped first. An input without letters, such as one with hyphens, that
            // leaves exactly 12 or 13 digits is therefore encoded as EAN-13 from those digits alone,
            // and the rest of the text is dropped.
            string ean13 = NormalizeEan13(rawKey);
            // The writer returns raw pixel data rather than a bitmap, which is converted below.
            var writer = new ZXing.BarcodeWriterPixelData
            {
                // EAN-13 走 ZXing 自己的 EAN-13 编码（保证校验码 + 模块长度精准），
                // 否则按 Code 128 任意字符安全编码
                Format = ean13 != null ? ZXing.BarcodeFormat.EAN_13 : ZXing.BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 300,
                    Height = 80,
                    Margin = 2,
                    PureBarcode = false
                }
            };

            // NormalizeEan13 已经把 12 位自动收尾为 13 位（带正确校验码），
            // 这一行直接面向 13 位 ID 编码。
            string inputForEncoding = ean13 ?? rawKey;
            // Stays empty, and is cached as empty, if encoding or drawing fails.
            string resultBase64 = "";

            try
            {
                // Write throws for text the chosen format cannot encode, and the catch then
                // records an empty string.
                ZXing.Rendering.PixelData pixelData = writer.Write(inputForEncoding);
                // A 32-bit format matches the four bytes per pixel in PixelData.
                using (var bitmap = new System.Drawing.Bitmap(pixelData.Width, pixelData.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                {
                    var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, pixelData.Width, pixelData.Height),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                    try
                    {
                        // With 32-bit pixels the row stride is width × 4, so a single contiguous
                        // copy fills the whole bitmap.
                        System.Runtime.InteropServices.Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
                    }
                    finally
                    {
                        // Unlocking in finally releases the bits even when the copy throws.
                        bitmap.UnlockBits(bitmapData);
                    }

                    using (var stream = new System.IO.MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        // The data URI form can be placed directly in an img src.
                        resultBase64 = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                    }
                }
            }
            catch
            {
                resultBase64 = "";
            }

            // Successes and failures are both cached, so the same text is never encoded twice.
            _barcodeImageCache[rawKey] = resultBase64;
            return resultBase64;
        }

        /// <summary>
        /// 把条码文本归一化为合法的 EAN-13 13 位数字 + 校验码。
        /// 支持两种输入形态：
        ///   · 12 位（前 12 位为 ID，计算校验码后直接拼接）
        ///   · 13 位（前 12 位为 ID + 第 13 位校验码 → 用正确算法重算并替换）
        /// 其他长度 / 含非数字 → 返回 null，让调用方走 Code 128。
        /// </summary>
        private static string NormalizeEan13(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return null;

            // Any letter sends the text to Code 128 before digits are filtered.
            if (barcode.Any(char.IsLetter))
                return null;

            // 过滤掉非数字字符（剔除连字符、空格等脏数据）
            string digits = new string(barcode.Where(char.IsDigit).ToArray());
            // Example: 400638133393 gets check digit 1 and becomes 4006381333931.
            if (digits.Length == 12)
            {
                int correctCheck = CalculateEan13CheckDigit(digits);
                return digits + correctCheck;
            }

            if (digits.Length == 13)
            {
                int correctCheck = CalculateEan13CheckDigit(digits.Substring(0, 12));
                // A correct check digit returns the 13 digits unchanged.
                if (int.TryParse(digits[12].ToString(), out int legacyCheck) && correctCheck == legacyCheck)
                {
                    return digits; // 已经是合法 EAN-13
                }
                // A wrong check digit is replaced, e.g. 4006381333930 becomes 4006381333931.
                return digits.Substring(0, 12) + correctCheck; // 校验码算错了 → 用正确的覆盖
            }
            // Other lengths, such as 8 or 14 digits, return null, and the caller then encodes the
            // raw trimmed text as Code 128.
            return null;
        }

        /// <summary>
        /// EAN-13 校验码算法（ISO/IEC 15420）。
        /// 前 12 位编号从左起：奇数位 ×1、偶数位 ×3，求和后取 (10 - sum % 10) % 10。
        /// </summary>
        private static int CalculateEan13CheckDigit(string first12Digits)
        {
            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                // Subtracting '0' turns an ASCII digit character into 0–9.
                int digit = first12Digits[i] - '0';
                // Worked example for 400638133393: even indices 4+0+3+1+3+9 = 20, odd indices
                // (0+6+8+3+3+3)×3 = 69, so the sum is 89.
                sum += digit * (i % 2 == 0 ? 1 : 3);
            }
            // For a sum of 89 this gives (10 − 9) % 10 = 1; the outer % 10 turns a sum that is
            // already a multiple of 10 into 0 rather than 10.
            return (10 - sum % 10) % 10;
        }

        /// <summary>
        /// 检查注册状态：读取程序目录下的授权文件，并按本机设备标识校验。
        /// </summary>
        private bool CheckRegistration()
        {
            // Any exception, including a failure to read the device ID or the file, counts as not
            // registered.
            try
            {
                string deviceId = HardwareIdGenerator.GetDeviceId();
                // The file is looked up in the application base directory, not the current working
                // directory.
                string licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.key");
                if (!File.Exists(licenseFilePath))
                {
                    return false;
                }

                // Trimming drops surrounding whitespace and trailing newlines before the key is
                // validated.
                string licenseKey = File.ReadAllText(licenseFilePath).Trim();
                return LicenseValidator.ValidateLicense(deviceId, licenseKey);
            }
            catch
            {
                return false;
            }
        }


    }
}
