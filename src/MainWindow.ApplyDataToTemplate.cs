/*
 * Fills an HTML label template by replacing {{...}} placeholders with values from a dynamic data
 * object and returns the finished markup. Prices come from a resolved presentation product when
 * there is one, otherwise from the data's own fields. Those decimals then feed the price, no-tax,
 * total, discount and savings placeholders. Checkboxes on the window decide whether the
 * quantity-unit and no-tax placeholders are filled. A file base href for the application folder is
 * added near the end, before the display-switch and render-field passes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using System.Drawing.Printing;
using System.Printing;
using System.Management;

using ImageMagick;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

using LiteDB;
using System.Web;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media.Animation;
using Button = System.Windows.Controls.Button;

namespace WPFPasterEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// 将字段数据应用到模板中
        /// </summary>
        private string ApplyDataToTemplate(string templateContent, dynamic data)
        {
            // Null or empty templates come back unchanged, so a null input returns null.
            if (string.IsNullOrEmpty(templateContent))
                return templateContent;

            string result = templateContent;

            // 1. 产品名称（使用调用方已转换好的格式字符串）
            result = result.Replace("{{productName}}", data.productName?.ToString() ?? "");

            // 1.1 字段分类名称（不绑定 sourceType）
            result = ReplaceCategoryPlaceholders(result,
                GetCategoryTextFromData(data));

            // 1.2 量词数
            result = result.Replace("{{huiCount}}", data.huiCount?.ToString() ?? "");

            // 2. 价格（复用 TemplatePriceValues，与演示计算保持同一套换算、降级和日期判定）
            Product presentationProduct = GetPresentationProduct(data);
            // If there is no product and nothing can be parsed, prices stay zero and the count
            // stays 1, so the totals below equal the unit prices rather than zero.
            decimal originalPrice = 0, salePrice = 0, huiPrice = 0;
            int huiCount = 1;

            if (presentationProduct != null)
            {
                // When a product is resolved, the dynamic price fields are ignored and all four
                // values come from it.
                var prices = TemplatePriceValues.From(presentationProduct);
                originalPrice = prices.OriginalPrice;
                salePrice = prices.SalePrice;
                huiPrice = prices.HuiPrice;
                huiCount = prices.HuiCount;
            }
            else
            {
                // The conversions run in order inside one try, so if salePrice fails,
                // originalPrice keeps its converted value while the later fields stay at their
                // defaults.
                try
                {
                    originalPrice = Convert.ToDecimal(data.originalPrice ?? 0);
                    salePrice = Convert.ToDecimal(data.salePrice ?? 0);
                    huiPrice = Convert.ToDecimal(data.huiPrice ?? 0);
                    huiCount = Convert.ToInt32(data.huiCount ?? 1);
                }
                catch
                {
                    // 无法解析价格时保留 0 默认值。
                }
            }

            // CajaExpress leaves the original price blank until one is set.
            string formattedOriginalPrice = presentationProduct?.SourceType == ProductSourceType.CajaExpress
                && originalPrice <= 0
                ? ""
                : FormatPrice(originalPrice);

            // Replace substitutes every occurrence, and {{price}} gets the same text as
            // {{salePrice}}.
            result = result.Replace("{{originalPrice}}", formattedOriginalPrice);
            result = result.Replace("{{salePrice}}", FormatPrice(salePrice));
            result = result.Replace("{{price}}", FormatPrice(salePrice)); // 兼容模板里的 {{price}}
            result = result.Replace("{{huiPrice}}", FormatPrice(huiPrice));

            // 3. 数值 / 量词 (根据开关决定是否显示)
            if ((ShowQuantitativeCheckBox?.IsChecked ?? false))
            {
                // 常规标签：优先使用已有的量词文本，否则按规格和销售价计算
                string quantitativeText = data.precoTabloide?.ToString()
                    ?? CalculateQuantitative(data.SpecificationDisplay?.ToString() ?? "", salePrice.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // 回馈标签：优先使用已有的量词文本，否则按规格和会员价计算
                string ctQuantitativeText = data.precoTabloideHui?.ToString()
                    ?? CalculateQuantitative(data.SpecificationDisplay?.ToString() ?? "", huiPrice.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // An existing precoTabloide value wins even if it is empty, and only null triggers
                // calculation, with the price passed in invariant form such as "2.5". When the
                // checkbox is off, this method leaves these placeholders as they are.
                result = result.Replace("{{quantitative}}", quantitativeText);
                result = result.Replace("{{CTquantitative}}", ctQuantitativeText);
            }

            // 3.1 不含税价格 (根据开关决定)
            bool showSinImpuesto = ShowSinImpuestoCheckBox?.IsChecked ?? false;
            if (showSinImpuesto)
            {
                // 税率 1.21
                decimal salePriceNoTax = Math.Round((decimal)(salePrice / 1.21m), 2);
                // Dividing by 1.21 and rounding to two places turns 12.10 into 10.00, written with
                // a dot whatever the culture.
                decimal huiPriceNoTax = Math.Round((decimal)(huiPrice / 1.21m), 2);

                result = result.Replace("{{SalePriceSinImpuesto}}", salePriceNoTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                // 增加别名映射，防止模板中使用非原变量名导致占位符泄露
                result = result.Replace("{{SinImpuesto}}", salePriceNoTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                result = result.Replace("{{HuiPriceSinImpuesto}}", huiPriceNoTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                result = result.Replace("{{SalePriceNoTax}}", salePriceNoTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                result = result.Replace("{{HuiPriceNoTax}}", huiPriceNoTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }

            // 3.2 总价 (常规价 × 量词数, 会员价 × 量词数)
            decimal salePriceTotal = salePrice * huiCount;
            // Totals multiply by the resolved count, so 2.50 × 3 gives 7.50.
            decimal huiPriceTotal = huiPrice * huiCount;

            result = result.Replace("{{SalePriceTotal}}", FormatPrice(salePriceTotal));
            result = result.Replace("{{HuiPriceTotal}}", FormatPrice(huiPriceTotal));

            // 4. 图片
            result = result.Replace("{{imageUrl}}", data.imgBase64?.ToString() ?? "");
            result = result.Replace("{{imgScale}}", data.imgScale?.ToString() ?? "1");

            // 营业时间占位符
            result = ApplyBusinessHoursPlaceholders(result);

            // 全局元素内容兜底
            result = ApplyGlobalElementContentFallbacks(result);

            // These run after the business-hours and fallback passes, so the offsets are also
            // replaced in any text those passes return. Missing offsets become "0", as a missing
            // scale becomes "1".
            result = result.Replace("{{imgX}}", data.imgX?.ToString() ?? "0");
            result = result.Replace("{{imgY}}", data.imgY?.ToString() ?? "0");

            // 5. 日期文本
            result = FechaTextFormatter.ReplacePlaceholder(result, GetFechaText(data));

            // The >0 checks keep both divisions off zero, and the percentages round to whole
            // numbers using banker's rounding. For example, original 10 and sale 8 give 20, while
            // a sale price above the original gives a negative value. Any exception is swallowed,
            // leaving the later placeholders in this block unreplaced.
            try
            {
                // 单人折扣和批量折扣
                decimal finalSingleDiscount = (originalPrice > 0 && salePrice > 0) 
                    ? Math.Round((originalPrice - salePrice) / originalPrice * 100m) : 0;
                // The same rule applies against the member price, so sale 8 and member 6 give 25.
                decimal finalBulkDiscount = (salePrice > 0 && huiPrice > 0) 
                    ? Math.Round((salePrice - huiPrice) / salePrice * 100m) : 0;
                
                // 原有的通用 descuento 占位符通常指单件折扣
                result = result.Replace("{{SingleDiscount}}", finalSingleDiscount.ToString());
                result = result.Replace("{{BulkDiscount}}", finalBulkDiscount.ToString());
                
                // 省下来的钱
                result = result.Replace("{{SingleSaveAmount}}", FormatPrice(originalPrice - salePrice));
                // Savings are not clamped, so a member price above the sale price passes a
                // negative amount to FormatPrice.
                result = result.Replace("{{BulkSaveAmount}}", FormatPrice(salePrice - huiPrice));
                
                // 兼容原有的 descuento
                result = result.Replace("{{descuento}}", finalSingleDiscount.ToString());
            }
            catch { }

            // 元素引用标志
            result = result.Replace("{{HasLanImage}}", (data.hasLanImage as bool? ?? false) ? "✓" : "✗");
            // Only a real boolean true gives the check mark, while a missing flag or a string
            // "true" gives the cross.
            result = result.Replace("{{HasLocalImage}}", (data.hasLocalImage as bool? ?? false) ? "✓" : "✗");

            // 图片源标志
            result = result.Replace("{{ImageSource}}", data.sourceLabel?.ToString() ?? "");

            result = TemplateFieldCatalog.ReplaceUnindexedPresentationPlaceholders(
                result,
                presentationProduct,
                FormatPrice);

            ApplyPromotionFields(ref result, data);

            // 条形码
            result = result.Replace("{{barcodeText}}", data.barcode?.ToString() ?? "");
            // The barcode image is generated even when the barcode text is empty.
            string barcodeBase64 = GenerateBarcodeBase64(data.barcode?.ToString() ?? "");
            result = result.Replace("{{barcode}}", barcodeBase64);

            // base href
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
            string baseTag = "<base href=\"file:///" + baseDir + "\" />";
            // Only the exact text "<head>" matches, so a head tag with attributes falls through to
            // the next branch. That branch prepends the tag to the whole document only when no
            // "<base" appears anywhere.
            if (result.Contains("<head>"))
            {
                result = result.Replace("<head>", "<head>" + baseTag);
            }
            else if (!result.Contains("<base"))
            {
                result = baseTag + result;
            }

            // Both passes modify the fully substituted markup by reference, with the base tag
            // already in place.
            ApplyDisplaySwitches(ref result);
            ApplyRenderFields(ref result, data);

            return result;
        }
    }
}
