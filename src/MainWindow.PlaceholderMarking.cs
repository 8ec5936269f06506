/*
 * Turns an HTML poster template into one filled page, in two stages. The marking helpers add
 * attributes such as data-editable, data-index, data-transform-key and data-layout-id to product
 * image tags, to elements that wrap product placeholders, and to shop-wide elements (fecha,
 * address, horarios, phone) found by placeholder or by class/id name.
 * GenerateTemplateDrivenMultiHtmlV2CoreAsync starts from GetMarkedIndexedTemplate's output and
 * resolves an image for each slot. It then fills or clears each 1-based slot and swaps the global
 * placeholders for text taken from the window's controls. Last, it injects a file base tag so that
 * relative resources resolve.
 */
using System;

using System.Collections.Generic;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using System.Windows;

namespace WPFPasterEditor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null or empty input is returned unchanged. The order of steps matters. Every product
        /// marker adds an attribute only when it is missing. So the first matching call wins, and
        /// MarkLayoutIdentifiedElements runs last so that it skips anything already marked here,
        /// because it ignores tags that carry data-editable.
        /// </summary>
        private string MarkLoopTemplatePlaceholders(string html, int index)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            html = EnsureLegacyProductImageAttributes(html);
            html = MarkGlobalPosterElements(html);

            // Matches an img whose src is exactly {{imageUrl}} in either quote style, with spaces
            // allowed inside the braces. Example with index 2: <img src="{{ imageUrl }}"
            // class="a"> becomes <img src="{{ imageUrl }}" class="a" data-editable="image"
            // data-index="2" data-transform-key="image">.
            html = Regex.Replace(
                html,
                @"<img\b(?<attrs>[^>]*?\bsrc\s*=\s*[""']\s*\{\{\s*imageUrl\s*\}\}\s*[""'][^>]*)>",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    if (!Regex.IsMatch(attrs, @"\bdata-editable\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += @" data-editable=""image""";
                    }
                    if (!Regex.IsMatch(attrs, @"\bdata-index\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += $@" data-index=""{index}""";
                    }
                    if (!Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += @" data-transform-key=""image""";
                    }
                    return "<img" + attrs + ">";
                },
                RegexOptions.IgnoreCase);

            // Several placeholder names share one transform key, so an element already marked
            // under one alias keeps its attributes. The pattern needs the closing braces right
            // after the name. So "spec" does not match {{specification}}, and "price" does not
            // match {{salePrice}}.
            html = MarkLoopElement(html, "productName", "productName", index);
            html = MarkLoopElement(html, "category", "category", index);
            html = MarkLoopElement(html, "categoryName", "category", index);
            html = MarkLoopElement(html, "productCategory", "category", index);
            html = MarkLoopElement(html, "specificationDisplay", "specification", index);
            html = MarkLoopElement(html, "specification", "specification", index);
            html = MarkLoopElement(html, "productSpec", "specification", index);
            html = MarkLoopElement(html, "spec", "specification", index);
            html = MarkLoopElement(html, "originalPrice", "originalPrice", index);
            html = MarkLoopElement(html, "origPrice", "originalPrice", index);
            html = MarkLoopElement(html, "salePrice", "price", index);
            html = MarkLoopElement(html, "price", "price", index);
            html = MarkLoopElement(html, "huiPrice", "huiPrice", index);
            html = MarkLoopElement(html, "SingleSaveAmount", "SingleSaveAmount", index);
            html = MarkLoopElement(html, "SalePriceSinImpuesto", "SalePriceSinImpuesto", index);
            html = MarkLayoutIdentifiedElements(html);

            return html;
        }

        /// <summary>
        /// Scans every opening tag. It leaves img tags and tags that already have data-editable
        /// alone. It gives each remaining tag that has a quoted data-layout-id a poster-element
        /// marker keyed by that id. Example: &lt;div data-layout-id="badge1"&gt; gains
        /// data-editable="poster-element" data-transform-key="layout:badge1". A null input is
        /// treated as empty. If the 200 ms match timeout is exceeded, Regex throws
        /// RegexMatchTimeoutException.
        /// </summary>
        private static string MarkLayoutIdentifiedElements(string html)
        {
            return Regex.Replace(
                html ?? "",
                @"<(?<tag>[A-Za-z][\w:-]*)(?<attrs>[^>]*)>",
                match =>
                {
                    string tag = match.Groups["tag"].Value;
                    string attrs = match.Groups["attrs"].Value;
                    if (string.Equals(tag, "img", StringComparison.OrdinalIgnoreCase) ||
                        Regex.IsMatch(attrs, @"\bdata-editable\s*=", RegexOptions.IgnoreCase))
                    {
                        return match.Value;
                    }

                    // The backreference needs the same quote on both sides. The id itself cannot
                    // contain a quote character.
                    var layoutId = Regex.Match(attrs, @"\bdata-layout-id\s*=\s*([""'])(?<id>[^""']+)\1", RegexOptions.IgnoreCase);
                    if (!layoutId.Success)
                    {
                        return match.Value;
                    }

                    attrs += " data-editable=\"poster-element\" data-transform-key=\"layout:" + layoutId.Groups["id"].Value + "\"";
                    return "<" + tag + attrs + ">";
                },
                RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Matches an element whose content is plain text, with no child tags because of [^&lt;],
        /// containing {{placeholderName}} and closed by the same tag name. So with nested markup
        /// only the innermost text element is marked. The name is placed into the pattern as is.
        /// Example with index 3: &lt;span&gt;$ {{ salePrice }}&lt;/span&gt; under key price gains
        /// data-editable="poster-element" data-index="3" data-transform-key="price"
        /// data-layout-id="price3", and its content is kept.
        /// </summary>
        private string MarkLoopElement(string html, string placeholderName, string transformKey, int index)
        {
            string pattern = @"<(?<tag>[a-zA-Z][\w:-]*)(?<attrs>[^>]*)>(?<content>[^<]*?\{\{\s*" + placeholderName +
                             @"\s*\}\}[^<]*?)</\k<tag>>";
            return Regex.Replace(
                html,
                pattern,
                match =>
                {
                    string tag = match.Groups["tag"].Value;
                    string attrs = match.Groups["attrs"].Value;
                    string content = match.Groups["content"].Value;
                    if (!Regex.IsMatch(attrs, @"\bdata-editable\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += @" data-editable=""poster-element""";
                    }
                    if (!Regex.IsMatch(attrs, @"\bdata-index\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += $@" data-index=""{index}""";
                    }
                    if (!Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += @" data-transform-key=""" + transformKey + @"""";
                    }
                    if (!Regex.IsMatch(attrs, @"\bdata-layout-id\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs += $@" data-layout-id=""{transformKey}{index}""";
                    }

                    return "<" + tag + attrs + ">" + content + "</" + tag + ">";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The first four calls mark elements that contain the placeholder. The last three also
        /// mark elements named by class or id even when the placeholder is already gone. fecha gets
        /// only the placeholder pass.
        /// </summary>
        private string MarkGlobalPosterElements(string html)
        {
            html = MarkGlobalPosterElement(html, "fecha");
            html = MarkGlobalPosterElement(html, "address");
            html = MarkGlobalPosterElement(html, "horarios");
            html = MarkGlobalPosterElement(html, "phone");
            html = MarkNamedGlobalPosterElement(html, "address");
            html = MarkNamedGlobalPosterElement(html, "horarios");
            html = MarkNamedGlobalPosterElement(html, "phone");
            return html;
        }

        /// <summary>
        /// The content may hold nested tags, so a match can start at an outer ancestor. If that
        /// ancestor's attributes do not identify the key, its opening tag is kept and the search
        /// runs again on its content plus closing tag. This descends until an element whose class,
        /// id or transform key names the key. Unlike the loop markers, it overwrites existing
        /// data-editable and data-transform-key values.
        /// </summary>
        private string MarkGlobalPosterElement(string html, string transformKey)
        {
            string pattern = @"<(?<tag>[a-zA-Z][\w:-]*)(?<attrs>[^>]*)>(?<content>(?:(?!</\k<tag>>)[\s\S])*?\{\{\s*" +
                             transformKey + @"\s*\}\}[\s\S]*?)</\k<tag>>";

            return Regex.Replace(
                html,
                pattern,
                match =>
                {
                    string tag = match.Groups["tag"].Value;
                    string attrs = match.Groups["attrs"].Value;
                    string content = match.Groups["content"].Value;

                    if (!IsLikelySpecificGlobalElement(attrs, transformKey))
                    {
                        // The content group starts right after the opening tag's '>'. So this
                        // difference is the opening tag's length. Example: a match at 100 with
                        // content at 118 keeps the 18-character <div class="wrap">.
                        int openLength = match.Groups["content"].Index - match.Index;
                        return match.Value.Substring(0, openLength) + MarkGlobalPosterElement(match.Value.Substring(openLength), transformKey);
                    }

                    if (Regex.IsMatch(attrs, @"\bdata-editable\s*=", RegexOptions.IgnoreCase))
                    {
                        // Any existing quoted value is replaced, for example data-editable="text"
                        // becomes data-editable="poster-element".
                        attrs = Regex.Replace(attrs, @"\bdata-editable\s*=\s*([""'])(?<value>.*?)\1", @"data-editable=""poster-element""", RegexOptions.IgnoreCase);
                    }
                    else
                    {
                        attrs += @" data-editable=""poster-element""";
                    }

                    if (Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", RegexOptions.IgnoreCase))
                    {
                        attrs = Regex.Replace(attrs, @"\bdata-transform-key\s*=\s*([""'])(?<value>.*?)\1", @"data-transform-key=""" + transformKey + @"""", RegexOptions.IgnoreCase);
                    }
                    else
                    {
                        attrs += @" data-transform-key=""" + transformKey + @"""";
                    }

                    return "<" + tag + attrs + ">" + content + "</" + tag + ">";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Marks elements by name alone, with no placeholder needed. It uses the same
        /// keep-the-opening-tag-and-recurse descent as MarkGlobalPosterElement. Content cannot run
        /// past the first closing tag of the same name, so a match stops there. Empty html or a
        /// blank key returns the input unchanged.
        /// </summary>
        private string MarkNamedGlobalPosterElement(string html, string transformKey)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(transformKey))
            {
                return html;
            }

            string pattern = @"<(?<tag>[a-zA-Z][\w:-]*)(?<attrs>[^>]*)>(?<content>(?:(?!</\k<tag>>)[\s\S])*?)</\k<tag>>";
            return Regex.Replace(
                html,
                pattern,
                match =>
                {
                    string tag = match.Groups["tag"].Value;
                    string attrs = match.Groups["attrs"].Value;
                    string content = match.Groups["content"].Value;

                    if (!IsLikelySpecificGlobalElement(attrs, transformKey))
                    {
                        int openLength = match.Groups["content"].Index - match.Index;
                        return match.Value.Substring(0, openLength) + MarkNamedGlobalPosterElement(match.Value.Substring(openLength), transformKey);
                    }

                    attrs = EnsurePosterElementAttributes(attrs, transformKey);
                    return "<" + tag + attrs + ">" + content + "</" + tag + ">";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Forces data-editable to poster-element and data-transform-key to the given key. An
        /// existing quoted value is rewritten in place, and a missing one is appended. This gives
        /// each element one key and no duplicate attribute.
        /// </summary>
        private static string EnsurePosterElementAttributes(string attrs, string transformKey)
        {
            if (Regex.IsMatch(attrs, @"\bdata-editable\s*=", RegexOptions.IgnoreCase))
            {
                attrs = Regex.Replace(attrs, @"\bdata-editable\s*=\s*([""'])(?<value>.*?)\1", @"data-editable=""poster-element""", RegexOptions.IgnoreCase);
            }
            else
            {
                attrs += @" data-editable=""poster-element""";
            }

            if (Regex.IsMatch(attrs, @"\bdata-transform-key\s*=", RegexOptions.IgnoreCase))
            {
                attrs = Regex.Replace(attrs, @"\bdata-transform-key\s*=\s*([""'])(?<value>.*?)\1", @"data-transform-key=""" + transformKey + @"""", RegexOptions.IgnoreCase);
            }
            else
            {
                attrs += @" data-transform-key=""" + transformKey + @"""";
            }

            return attrs;
        }

        /// <summary>
        /// Decides whether an element stands for a global key. The answer is true when it already
        /// carries exactly that data-transform-key, or when a class or id token matches the key or
        /// one of its aliases. Empty attributes or a blank key give false.
        /// </summary>
        private static bool IsLikelySpecificGlobalElement(string attrs, string transformKey)
        {
            if (string.IsNullOrWhiteSpace(attrs) || string.IsNullOrWhiteSpace(transformKey))
            {
                return false;
            }

            if (Regex.IsMatch(attrs, @"\bdata-transform-key\s*=\s*([""'])" + Regex.Escape(transformKey) + @"\1", RegexOptions.IgnoreCase))
            {
                return true;
            }

            string namePattern = transformKey;
            if (string.Equals(transformKey, "businessHours", StringComparison.OrdinalIgnoreCase))
            {
                namePattern = "businessHours|hours";
            }
            else if (string.Equals(transformKey, "horarios", StringComparison.OrdinalIgnoreCase))
            {
                namePattern = "horarios|businessHours|hours";
            }
            else if (string.Equals(transformKey, "fecha", StringComparison.OrdinalIgnoreCase))
            {
                namePattern = "fecha|date|valid";
            }

            // The name must sit right after the opening quote or after whitespace, '-' or '_'. It
            // must end at whitespace, '-', '_' or the closing quote. So class="store-phone big"
            // and id="fecha_box" match, but class="telephone" does not match phone.
            string pattern = @"\b(?:class|id)\s*=\s*([""'])(?:(?!\1).)*((?<=[""'])|\s|-|_)(" +
                             namePattern + @")(\s|-|_|(?=\1))(?:(?!\1).)*\1";
            return Regex.IsMatch(attrs, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Placeholders are filled first. Then any element named horarios gets its whole content
        /// overwritten with the current business hours, so sample text in the template is replaced
        /// by what the user typed.
        /// </summary>
        private string ApplyGlobalElementContentFallbacks(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            html = ApplyBusinessHoursPlaceholders(html);
            html = ReplaceNamedGlobalElementContent(html, "horarios", GetBusinessHoursHtml());
            return html;
        }

        private string ApplyBusinessHoursPlaceholders(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            string replacement = GetBusinessHoursHtml();
            // \d* also catches numbered forms such as {{horarios2}}. IgnoreCase and \s* accept
            // spacing and case variants that the exact Replace calls in the render method miss.
            html = Regex.Replace(html, @"\{\{\s*horarios\d*\s*\}\}", replacement, RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"\{\{\s*businessHours\d*\s*\}\}", replacement, RegexOptions.IgnoreCase);
            return html;
        }

        /// <summary>
        /// The lookahead only narrows which opening tags are tried. IsLikelySpecificGlobalElement
        /// makes the real decision, and an element that fails it is returned whole, without
        /// searching its children. On success all content, child tags included, becomes
        /// replacementHtml, and the element's editable attributes are forced.
        /// </summary>
        private string ReplaceNamedGlobalElementContent(string html, string transformKey, string replacementHtml)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(transformKey))
            {
                return html;
            }

            string namePattern = GetGlobalElementNamePattern(transformKey);
            string pattern = @"<(?<tag>[a-zA-Z][\w:-]*)(?<attrs>(?=[^>]*(?:data-transform-key|class|id)\s*=\s*([""'])(?:(?!\2).)*(?:" +
                             namePattern + @")(?:(?!\2).)*\2)[^>]*)>(?<content>(?:(?!</\k<tag>>)[\s\S])*?)</\k<tag>>";

            return Regex.Replace(
                html,
                pattern,
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    if (!IsLikelySpecificGlobalElement(attrs, transformKey))
                    {
                        return match.Value;
                    }

                    string tag = match.Groups["tag"].Value;
                    attrs = EnsurePosterElementAttributes(attrs, transformKey);
                    return "<" + tag + attrs + ">" + replacementHtml + "</" + tag + ">";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Holds the same alias table that IsLikelySpecificGlobalElement uses. Any other key is
        /// escaped so that it matches literally. A null key gives an empty pattern.
        /// </summary>
        private static string GetGlobalElementNamePattern(string transformKey)
        {
            if (string.Equals(transformKey, "businessHours", StringComparison.OrdinalIgnoreCase))
            {
                return "businessHours|hours";
            }
            if (string.Equals(transformKey, "horarios", StringComparison.OrdinalIgnoreCase))
            {
                return "horarios|businessHours|hours";
            }
            if (string.Equals(transformKey, "fecha", StringComparison.OrdinalIgnoreCase))
            {
                return "fecha|date|valid";
            }

            return Regex.Escape(transformKey ?? "");
        }

        // 新版本：模板驱动生成（第一次渲染阶段）
        private string GenerateTemplateDrivenMultiHtml_V2(string htmlTemplate, List<CartItem> products, MultiPrintConfig config)
        {
            // The callback is null, so the core method reaches no await and completes
            // synchronously. Blocking on its result therefore does not wait on any continuation.
            return GenerateTemplateDrivenMultiHtmlV2CoreAsync(htmlTemplate, products, config, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The callback receives (slots filled so far, total products), and the total is never
        /// below 1.
        /// </summary>
        private Task<string> GenerateTemplateDrivenMultiHtmlV2Async(string htmlTemplate, List<CartItem> products, MultiPrintConfig config, Func<int, int, Task> productRenderedAsync)
        {
            return GenerateTemplateDrivenMultiHtmlV2CoreAsync(htmlTemplate, products, config, productRenderedAsync);
        }

        /// <summary>
        /// Only config.ProductsPerPage slots are filled. Products past that count are ignored, and
        /// slots past the product count are cleared. Steps run as marking, image resolution,
        /// per-slot replacement, unindexed and global fields, and base tag.
        /// </summary>
        private async Task<string> GenerateTemplateDrivenMultiHtmlV2CoreAsync(string htmlTemplate, List<CartItem> products, MultiPrintConfig config, Func<int, int, Task> productRenderedAsync)
        {
            // 1. 基础 HTML
            string pageHtml = GetMarkedIndexedTemplate(htmlTemplate);

            int pageSize = config.ProductsPerPage;
            int productCount = products?.Count ?? 0;
            if (productRenderedAsync != null)
            {
                // An initial 0-of-N report comes before any work. Math.Max keeps the total
                // nonzero, so an empty list reports (0, 1).
                await productRenderedAsync(0, Math.Max(1, productCount));
            }

            // 2. 预处理图片到临时文件 (耗时操作)
            string[] imageFiles = new string[pageSize];
            // For each slot the image source is chosen in this order: the cached temp file for the
            // item's key, image bytes saved to a temp file, a Base64 string, the product's
            // ImageUrl, then "". A slot with no item or a null Product keeps "".
            for (int i = 0; i < pageSize; i++)
            {
                imageFiles[i] = "";
                if (i < products.Count)
                {
                    var item = products[i];
                    var p = item.Product;
                    if (p != null)
                    {
                        string cacheKey = GetImageTempCacheKey(item);
                        string cachedFile;
                        // The cache field may be null. In that case every image is loaded from its
                        // data without caching.
                        if (_imageTempFileCache != null && _imageTempFileCache.TryGetValue(cacheKey, out cachedFile))
                        {
                            imageFiles[i] = cachedFile;
                        }
                        else
                        {
                            var imgBytes = item.GetEffectiveImageData(GetActiveConnectionString());
                            if (imgBytes != null && imgBytes.Length > 0)
                            {
                                imageFiles[i] = SaveImageToTempFile(imgBytes, cacheKey);
                            }
                            // 回退：如果没有二进制数据，尝试使用 Base64
                            if (string.IsNullOrEmpty(imageFiles[i]))
                            {
                                var imgBase64 = item.GetEffectiveImageBase64(GetActiveConnectionString());
                                if (!string.IsNullOrEmpty(imgBase64))
                                {
                                    imageFiles[i] = imgBase64;
                                }
                                else
                                {
                                    // 最终回退：远程URL
                                    imageFiles[i] = p.ImageUrl ?? "";
                                }
                            }
                        }
                    }
                }
            }

            // 3. 字符串替换 (快速操作)
            for (int i = 0; i < pageSize; i++)
            {
                // Placeholders are numbered from 1, so array slot 0 fills index 1. For 3 products
                // the callback gets (1, 3), (2, 3), (3, 3).
                int idx = i + 1; // 1-based
                if (i < products.Count)
                {
                    var item = products[i];
                    pageHtml = ReplaceProductFields(pageHtml, item, idx, imageFiles[i]);
                    if (productRenderedAsync != null)
                    {
                        await productRenderedAsync(i + 1, Math.Max(1, productCount));
                    }
                }
                else
                {
                    // 如果这一位对应的 slot 没有商品（例如当前只有 2 个商品，但模板其实是 6/9 排版），
                    // 则把这一位对应的所有字段清空，避免残留模板默认值
                    pageHtml = ClearProductFields(pageHtml, idx);
                }
            }

            // Placeholders without an index take their values from the first product.
            if (products != null && products.Count > 0)
            {
                pageHtml = TemplateFieldCatalog.ReplaceUnindexedPresentationPlaceholders(
                    pageHtml,
                    products[0]?.Product,
                    FormatPrice);
            }

            // 4. 替换全局字段
            pageHtml = FechaTextFormatter.ReplacePlaceholder(pageHtml, GetFechaText(null));
            // These Replace calls are exact and case-sensitive. Spaced, cased or numbered variants
            // are caught by ApplyBusinessHoursPlaceholders just after. A hidden supermarket,
            // address or phone field becomes "".
            pageHtml = pageHtml.Replace("{{supermarket}}", GetSupermarketText());
            pageHtml = pageHtml.Replace("{{address}}", GetAddressText());
            pageHtml = pageHtml.Replace("{{horarios}}", GetBusinessHoursHtml());
            pageHtml = pageHtml.Replace("{{businessHours}}", GetBusinessHoursHtml());
            pageHtml = pageHtml.Replace("{{phone}}", GetPhoneText());
            pageHtml = pageHtml.Replace("{{cashPanelTitle}}", GetCashPanelTitleHtml());
            pageHtml = pageHtml.Replace("{{cardPanelTitle}}", GetCardPanelTitleHtml());
            pageHtml = ApplyBusinessHoursPlaceholders(pageHtml);
            pageHtml = ApplyGlobalElementContentFallbacks(pageHtml);
            pageHtml = ApplyTemplateCustomTextPlaceholders(pageHtml);

            // 显式注入 BaseUrl 以支持相对路径资源 (图片等)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
            string baseTag = "<base href=\"file:///" + baseDir + "\" />";
            if (pageHtml.Contains("<head>"))
            {
                pageHtml = pageHtml.Replace("<head>", "<head>" + baseTag);
            }
            else
            {
                pageHtml = baseTag + pageHtml;
            }

            return pageHtml;
        }

        // === 新增：用于构建模板驱动渲染字段的统一入口 ===
        private Dictionary<string, string> GetRenderFields(object data)
        {
            // Gathers the same global values as the render method, keyed by placeholder name. The
            // data object is only used for the date range and the specification text.
            var fields = new Dictionary<string, string>();
            fields["supermarket"] = GetSupermarketText();
            fields["fecha"] = GetFechaText(data);
            fields["phone"] = GetPhoneText();
            fields["address"] = GetAddressText();
            fields["horarios"] = GetBusinessHoursHtml();
            fields["businessHours"] = GetBusinessHoursHtml();
            fields["SpecificationDisplay"] = GetSpecificationText(data);
            return fields;
        }

        private string GetSupermarketText()
        {
            // IsChecked is nullable, so an indeterminate checkbox counts as unchecked and yields
            // "".
            if (!ShowSupermarketCheckBox.IsChecked.GetValueOrDefault())
            {
                return "";
            }

            return supermarketTb.Text ?? "";
        }

        private string GetPhoneText()
        {
            if (!ShowPhoneCheckBox.IsChecked.GetValueOrDefault())
            {
                return "";
            }

            return phoneTb.Text ?? "";
        }

        private string GetCashPanelTitleHtml()
        {
            // A blank or whitespace title falls back to the default. Line breaks become <br>, so
            // the default shows on two lines.
            return ToTemplateMultilineHtml(cashPanelTitleTb?.Text, "EFECTIVO\r\nTransferencias");
        }

        private string GetCardPanelTitleHtml()
        {
            return ToTemplateMultilineHtml(cardPanelTitleTb?.Text, "Tarjetas");
        }

        private string ToTemplateMultilineHtml(string text, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                text = fallback;
            }

            // The text is encoded before the line breaks become <br>, so the user's text cannot
            // add markup while the breaks still survive. For example, "A<B\nC" becomes
            // "A&lt;B<br>C".
            text = System.Net.WebUtility.HtmlEncode(text);
            // \r\n is replaced first so that a Windows break gives one <br> rather than two.
            return text
                .Replace("\r\n", "<br>")
                .Replace("\n", "<br>")
                .Replace("\r", "<br>");
        }

        private string GetAddressText()
        {
            if (!ShowAddressCheckBox.IsChecked.GetValueOrDefault())
            {
                return "";
            }

            return addressTb.Text ?? "";
        }

        private string GetBusinessHoursHtml()
        {
            // This field has no visibility checkbox. A null control gives "". The text is encoded
            // before the breaks become <br>, with \r\n handled first as in
            // ToTemplateMultilineHtml.
            return System.Net.WebUtility.HtmlEncode(businessHoursTb?.Text ?? "")
                .Replace("\r\n", "<br>")
                .Replace("\n", "<br>")
                .Replace("\r", "<br>");
        }

        private string GetSpecificationText(object data)
        {
            if (!ShowSpecificationCheckBox.IsChecked.GetValueOrDefault())
            {
                return "";
            }

            // data must expose specificationDisplay. Dynamic binding fails at run time when that
            // member is absent.
            return ((dynamic)data).specificationDisplay?.ToString() ?? "";
        }

        private string GetFechaText(object data)
        {
            // In DateRange mode, startDate and endDate are read from data first. If either is
            // empty, both come from the date pickers. For example, data with only startDate still
            // uses the pickers for both dates. Other modes pass empty dates. The checkbox counts
            // only when it is true.
            FechaMode mode = GetSelectedFechaMode();
            string start = "";
            string end = "";

            if (mode == FechaMode.DateRange && data != null)
            {
                start = ReadObjectProperty(data, "startDate");
                end = ReadObjectProperty(data, "endDate");
            }

            if (mode == FechaMode.DateRange && (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end)))
            {
                // In a custom .NET format, "/" prints the current culture's date separator, so the
                // output may use '-' or '.' instead.
                start = startDate?.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
                end = endDate?.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
            }

            return FechaTextFormatter.Format(
                mode,
                ShowFechaCheckBox?.IsChecked == true,
                start,
                end,
                FechaCustomTextBox?.Text ?? "");
        }

        /// <summary>
        /// Looks up a public property by its exact name through reflection. A missing property or a
        /// null value gives "". Any exception, for example from the getter, is caught and also
        /// gives "".
        /// </summary>
        private string ReadObjectProperty(object data, string propertyName)
        {
            try
            {
                return data.GetType().GetProperty(propertyName)?.GetValue(data)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
