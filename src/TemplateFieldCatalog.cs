/*
 * Builds a catalogue of template placeholder fields once, then uses it both to judge templates and
 * to fill them. Every lookup goes through Find, a case-insensitive scan of that catalogue.
 * GetBaseFieldKey turns a raw placeholder such as productName3 into a catalogue or grid base name,
 * and AnalyzeCompatibility, AnalyzeTemplate and GetMaxIndexedFieldIndex all rely on it.
 * AnalyzeCompatibility sorts referenced fields by the sources declared on their descriptors, while
 * AnalyzeTemplate asks GetFieldAvailability about each field against a context and counts the
 * results. At render time ReplaceIndexedProductValues fills numbered product placeholders from a
 * caller's map, and the two presentation replacers use the values AddPresentationFieldValues
 * builds for one product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WPFPasterEditor
{
    /// <summary>
    /// 模板字段目录：为模板编辑器、运行时替换、兼容性分析提供统一数据。
    /// 纯 Core 层，不依赖 UI / WebView2 / 桥接层，也不访问 API。
    ///
    /// 边界约定：
    /// 1. 旧字符串中出现的条码文本沿用历史的 barcodeText，真正的条码图片字段名是 barcode。
    /// 2. 向后兼容字段（origPrice、specification、productSpec 等）均以别名形式保留在 IndexedFieldNames。
    /// 3. 量定字段属于档位索引，不是商品索引。
    /// 4. SalePriceSinImpuesto / SinImpuesto / HuiPriceSinImpuesto 及对应 NoTax 别名全部视为本地派生字段，
    ///    不会被判定为 unknown。
    /// </summary>
    public static class TemplateFieldCatalog
    {
        /// <summary>
        /// 模板上下文级的促销/呈现类字段名集合，用于分离商品级（索引化）与上下文级（无索引）字段。
        /// </summary>
        public static readonly string[] PresentationFieldNames = new[]
        {
            "cashPrice", "oldPrice", "familyName",
            "promotionHeadline", "promotionSubtitle", "promotionBadge",
            "promotionDisplayPrice", "promotionOriginalPrice",
            "promotionPriceQualifier", "promotionCondition", "promotionScope",
            "promotionValidFrom", "promotionValidTo",
            "promotionType", "promotionRecommendedStyle", "promotionStyle", "additionalPromotionCount"
        };

        /// <summary>
        /// 允许参与索引化运行时替换的基础字段名（含所有向后兼容别名）。
        /// </summary>
        public static readonly string[] IndexedFieldNames = new[]
        {
            "productName", "category", "categoryName", "productCategory",
            "specificationDisplay", "specification", "productSpec", "spec", "unit",
            "originalPrice", "origPrice", "salePrice", "price",
            "huiPrice", "huiCount", "barcodeText", "barcode",
            "SalePriceTotal", "HuiPriceTotal",
            "SingleDiscount", "BulkDiscount", "SingleSaveAmount", "BulkSaveAmount", "descuento",
            "quantitative", "CTquantitative",
            "SalePriceSinImpuesto", "SinImpuesto", "HuiPriceSinImpuesto",
            "SalePriceNoTax", "HuiPriceNoTax",
            "fecha", "imageUrl", "imgScale", "imgX", "imgY",
            "HasLanImage", "HasLocalImage", "ImageSource", "image",
            "PromoTier1Count", "PromoTier2Count", "hasQuantityPromotion", "QuantityPromotionHtml",
            "cashPanelTitle", "cardPanelTitle",
            "MDSALECOUNT1_", "MDSALECOUNT2_", "MDSALECOUNT3_", "MDSALECOUNT4_", "MDSALECOUNT5_", "MDSALECOUNT6_",
            "MDSALEMONEY1_", "MDSALEMONEY2_", "MDSALEMONEY3_", "MDSALEMONEY4_", "MDSALEMONEY5_", "MDSALEMONEY6_"
        }.Concat(PresentationFieldNames).ToArray();

        /// <summary>
        /// 参与 Grid 发现与标准化的关联字段名（索引化字段加上 name）。
        /// </summary>
        private static readonly string[] GridDiscoveryFieldNames = IndexedFieldNames
            .Concat(new[] { "name" })
            .ToArray();

        /// <summary>
        /// Used by FormatMoney for the fallback N2 price text and by FormatArgentinaDate for
        /// dd/MM/yyyy output, so prices without a caller formatter get es-AR separators.
        /// </summary>
        private static readonly CultureInfo ArgentinaCulture = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>
        /// Matches {{ key }} with optional spaces inside the braces. The key must start with a
        /// letter and continue with letters, digits or underscores, so {{ 1abc }} or {{
        /// product-name }} are never treated as placeholders. Every scanning method reads the named
        /// group key.
        /// </summary>
        private static readonly Regex PlaceholderRegex = new Regex(
            @"\{\{\s*(?<key>[A-Za-z][A-Za-z0-9_]*)\s*\}\}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Static fields initialise in declaration order, and BuildMetadata calls Field, which
        /// reads IndexedFieldNames. This line must therefore stay below the arrays above; placed
        /// before them, IndexedFieldNames would still be null and type initialisation would throw.
        /// </summary>
        private static readonly List<TemplateFieldDescriptor> Metadata = BuildMetadata();

        /// <summary>
        /// 获取模板所有字段的元数据副本（业务侧/测试安全获取方式）。
        /// </summary>
        public static IReadOnlyList<TemplateFieldDescriptor> GetFieldDescriptors()
        {
            // 返回浅拷贝集合以避免外部修改目录数据
            return Metadata.ToList().AsReadOnly();
        }

        /// <summary>
        /// 分析模板的整体兼容性。
        /// </summary>
        public static TemplateCompatibilityAnalysis AnalyzeCompatibility(string templateHtml)
        {
            // Each key the loop accepts goes into PlaceholderKeys and into exactly one of the
            // Caja, Legacy or Universal lists.
            var analysis = new TemplateCompatibilityAnalysis();
            // Deduplicates on the resolved base name ignoring case, so productName1, productName2
            // and PRODUCTNAME are counted once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Whitespace-only input is treated like empty input and returns Unknown before any
            // matching.
            if (string.IsNullOrWhiteSpace(templateHtml))
            {
                analysis.Kind = TemplateCompatibilityKind.Unknown;
                analysis.SourceCompatibility = "Unknown";
                analysis.Message = "模板为空，无法分析字段兼容性";
                return analysis;
            }

            foreach (Match match in PlaceholderRegex.Matches(templateHtml))
            {
                var rawKey = match.Groups["key"].Value;
                // Returns null for anything it cannot place. That includes PromotionTiers (no
                // trailing digits) and tier keys beyond the catalogue such as MDSALECOUNT7, whose
                // base MDSALECOUNT is neither catalogued nor in the grid list.
                var lookupKey = GetBaseFieldKey(rawKey);
                if (string.IsNullOrWhiteSpace(lookupKey))
                {
                    // 对未识别带索引的条目，若仍以 MDSALE 开头，则按已知识别逻辑处理
                    if (rawKey.StartsWith("MDSALE", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(rawKey, "PromotionTiers", StringComparison.OrdinalIgnoreCase))
                    {
                        // These keys bypass resolution so they can still be reported as legacy
                        // fields below. Any other unresolved placeholder is skipped without a
                        // trace in the result.
                        lookupKey = rawKey;
                    }
                    else
                    {
                        continue;
                    }
                }

                // Runs after resolution, so two spellings of the same field reach the
                // classification only once.
                if (!seen.Add(lookupKey)) continue;

                var d = Find(lookupKey);
                if (d == null)
                {
                    // 若仍无法通过基础映射找到，则判断是否为类量定或促销表字段
                    if (lookupKey.StartsWith("MDSALE", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(lookupKey, "PromotionTiers", StringComparison.OrdinalIgnoreCase))
                    {
                        // Uncatalogued MDSALE keys and PromotionTiers are recorded as legacy-only.
                        // One of them is enough to make the result LegacySpecific, or Mixed when a
                        // Caja-only field is also present.
                        analysis.PlaceholderKeys.Add(lookupKey);
                        analysis.LegacyFields.Add(lookupKey);
                        continue;
                    }
                    // 其他完全未知字段，不影响兼容性分类，但忽略
                    continue;
                }

                analysis.PlaceholderKeys.Add(lookupKey);

                // 按数据源来源分组：
                // 1. 仅由 Caja Express 提供的字段
                // 2. 不由 Caja Express 提供、但由 SQL2000 提供的字段
                var srcs = d.Sources;
                // This is true only when CajaExpress is the single declared source. legacyOrCaja
                // fields such as MDSALECOUNT1 list two sources and fall through to Universal.
                bool cajaOnly = srcs != null && srcs.Contains(ProductSourceType.CajaExpress) && srcs.Count == 1;
                // Every source array BuildMetadata assigns includes CajaExpress, so no catalogued
                // field passes this test. Only the uncatalogued keys handled above ever fill
                // LegacyFields.
                bool legacyOnly = srcs != null && !srcs.Contains(ProductSourceType.CajaExpress) && srcs.Contains(ProductSourceType.LegacySql2000);

                if (cajaOnly)
                {
                    analysis.CajaFields.Add(lookupKey);
                }
                else if (legacyOnly)
                {
                    analysis.LegacyFields.Add(lookupKey);
                }
                else
                {
                    analysis.UniversalFields.Add(lookupKey);
                }
            }

            var hasCajaSpecific = analysis.CajaFields.Count > 0;
            var hasLegacySpecific = analysis.LegacyFields.Count > 0;

            // Specific buckets are checked before the universal one, so a single specific field
            // outweighs any number of shared ones. For example, productName1 together with
            // cashPrice yields CajaExpressSpecific.
            if (hasCajaSpecific && hasLegacySpecific)
            {
                analysis.Kind = TemplateCompatibilityKind.Mixed;
                analysis.SourceCompatibility = "Mixed";
                analysis.Message = "该模板包含 Caja Express 与 Legacy 专属字段，在单一数据源下部分字段可能为空";
            }
            else if (hasCajaSpecific)
            {
                analysis.Kind = TemplateCompatibilityKind.CajaExpressSpecific;
                analysis.SourceCompatibility = "CajaExpressSpecific";
                analysis.Message = "包含 Caja Express 专属字段";
            }
            else if (hasLegacySpecific)
            {
                analysis.Kind = TemplateCompatibilityKind.LegacySpecific;
                analysis.SourceCompatibility = "LegacySpecific";
                analysis.Message = "包含 Legacy SQL2000/离线专属字段";
            }
            else if (analysis.UniversalFields.Count > 0)
            {
                analysis.Kind = TemplateCompatibilityKind.Universal;
                analysis.SourceCompatibility = "Universal";
                analysis.Message = "仅使用跨来源公共字段";
            }
            else
            {
                // Reached when placeholders exist but none resolve to a catalogued or MDSALE key,
                // for example a template that uses only {{name}} or free-form keys.
                analysis.Kind = TemplateCompatibilityKind.Unknown;
                analysis.SourceCompatibility = "Unknown";
                analysis.Message = "没有识别到模板字段";
            }

            return analysis;
        }

        /// <summary>
        /// 获取指定上下文下所有字段的可用性。
        /// </summary>
        public static IReadOnlyList<TemplateFieldAvailabilityInfo> GetFieldAvailability(TemplateFieldContext context)
        {
            var result = new List<TemplateFieldAvailabilityInfo>();
            // Walks the catalogue in BuildMetadata order, so the returned list mirrors that order.
            // Each entry repeats the key lookup inside the single-field overload.
            foreach (var d in Metadata)
            {
                result.Add(GetFieldAvailability(d.Key, context));
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// 获取指定字段在指定上下文下的可用性。
        /// </summary>
        public static TemplateFieldAvailabilityInfo GetFieldAvailability(string key, TemplateFieldContext context)
        {
            // An unknown key produces an entry whose Field is null. AnalyzeTemplate relies on that
            // null to skip the key.
            var descriptor = Find(key);
            if (descriptor == null)
            {
                return new TemplateFieldAvailabilityInfo
                {
                    Field = null,
                    Availability = TemplateFieldAvailability.Unavailable,
                    Hint = "未在字段目录中定义"
                };
            }

            // A null context is replaced with a default instance, so the reads of Product,
            // SourceType and the capability flags below do not dereference null.
            context = context ?? new TemplateFieldContext();
            var product = context.Product;
            var activeSource = context.SourceType;

            // 字段声明了来源且不含当前数据源时不可用；当前数据源为 Unknown 时不弹此提示
            if (descriptor.Sources != null && descriptor.Sources.Count > 0 && !descriptor.Sources.Contains(activeSource)
                && activeSource != ProductSourceType.Unknown)
            {
                // Runs before any field-specific rule. cashPrice under LegacySql2000 is
                // Unavailable regardless of product data, while an Unknown source skips this check
                // entirely. Pricing and promotion fields get the Caja hint. MDSALE tier fields
                // have the Promotion category but are not flagged IsPromotion, so MDSALECOUNT1
                // under PrinoroOffline gets the generic hint instead.
                return new TemplateFieldAvailabilityInfo
                {
                    Field = descriptor,
                    Availability = TemplateFieldAvailability.Unavailable,
                    Hint = (descriptor.IsPromotion || descriptor.Category == TemplateFieldCategory.Pricing)
                        ? "仅 Caja Express 数据源提供"
                        : "当前数据源不提供此字段"
                };
            }

            // 现金价：仅 Caja Express 且必须要有真实数据
            if (descriptor.Key.Equals("cashPrice", StringComparison.OrdinalIgnoreCase))
            {
                // Only a capability reported as false blocks the field. Otherwise the outcome
                // depends on whether there is a product and whether it carries a CashPrice.
                if (context.CashPriceCapability == false)
                    return Info(descriptor, TemplateFieldAvailability.Unavailable, "当前 Caja 能力未提供现金价");
                if (product == null)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "Caja Express：取决于当前商品是否提供现金价");
                if (!product.CashPrice.HasValue)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "当前商品没有现金价数据");
                // A cash price equal to SalePrice is still reported as Available, because the
                // field stays separate from salePrice and is never merged into it.
                if (product.CashPrice.Value == product.SalePrice)
                    return Info(descriptor, TemplateFieldAvailability.Available, "现金价与正常售价相同，仍保留为独立字段");
                return Info(descriptor, TemplateFieldAvailability.Available, "现金支付价格");
            }

            // 上次售价：仅 Caja Express
            if (descriptor.Key.Equals("oldPrice", StringComparison.OrdinalIgnoreCase))
            {
                // oldPrice has no capability flag. Without a product, or with an OldPrice of zero
                // or less, it is DataDependent; this matches the blanking rule in
                // AddPresentationFieldValues.
                if (product == null)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "Caja Express：可用，但可能暂无上次售价");
                if (product.OldPrice <= 0)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "暂无上次售价");
                return Info(descriptor, TemplateFieldAvailability.Available, "上一次实际 SalePrice 变更前的价格");
            }

            // 商品系列
            if (descriptor.Key.Equals("familyName", StringComparison.OrdinalIgnoreCase))
            {
                // 若上下文显式声明当前数据源无商品系列关联能力，则不可用。
                if (context.FamilyCapability == false)
                    return Info(descriptor, TemplateFieldAvailability.Unavailable, "当前 Caja 能力未提供商品系列");
                // familyName is never DataDependent. A missing product or a blank family name
                // gives Optional, because the family link is optional.
                if (product == null)
                    return Info(descriptor, TemplateFieldAvailability.Optional, "Caja Express：可选，取决于商品系列关联");
                if (string.IsNullOrWhiteSpace(product.FamilyName))
                    return Info(descriptor, TemplateFieldAvailability.Optional, "未关联商品系列");
                return Info(descriptor, TemplateFieldAvailability.Available, "商品系列名称");
            }

            // 促销相关字段：视是否有主促销对象区分 Available / DataDependent
            if (descriptor.IsPromotion)
            {
                // Every IsPromotion field needs both a product and its PrimaryPromotion before any
                // per-key refinement below applies.
                if (product == null)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "Caja Express：取决于当前商品是否有活动促销");
                if (product.PrimaryPromotion == null)
                    return Info(descriptor, TemplateFieldAvailability.DataDependent, "当前商品无活动促销，促销字段将为空");

                // 根据特定促销字段收窄可用性
                var p = product.PrimaryPromotion;
                if (descriptor.Key.Equals("promotionOriginalPrice", StringComparison.OrdinalIgnoreCase))
                {
                    // promotionOriginalPrice drops to DataDependent when the promotion has no
                    // OriginalPrice, even though the other promotion fields stay Available.
                    if (!p.OriginalPrice.HasValue)
                        return Info(descriptor, TemplateFieldAvailability.DataDependent,
                            "促销展示原价，与商品上次售价无关；当前 API 未提供该值");
                }

                if (descriptor.Key.Equals("additionalPromotionCount", StringComparison.OrdinalIgnoreCase))
                {
                    // A null or empty AdditionalPromotions list makes the count Optional, not
                    // DataDependent.
                    if (product.AdditionalPromotions == null || product.AdditionalPromotions.Count == 0)
                        return Info(descriptor, TemplateFieldAvailability.Optional, "当前商品没有附加促销");
                }

                // Promotion fields that pass the refinements above report their catalogue
                // Description as the hint.
                return Info(descriptor, TemplateFieldAvailability.Available, descriptor.Description);
            }

            // 默认情况
            return Info(descriptor, TemplateFieldAvailability.Available, descriptor.Description);
        }

        /// <summary>
        /// 获取针对指定促销类型的推荐字段集合。
        /// </summary>
        public static IReadOnlyList<TemplateFieldDescriptor> GetRecommendedPromotionFields(string promotionType)
        {
            // Null becomes empty, and matching ignores case and surrounding spaces, so "
            // quantity_tier " selects QUANTITY_TIER.
            var type = (promotionType ?? "").Trim().ToUpperInvariant();
            string[] recommendedKeys;
            switch (type)
            {
                case "QUANTITY_TIER":
                    recommendedKeys = new[] { "promotionHeadline", "promotionCondition",
                                              "promotionDisplayPrice", "promotionPriceQualifier" };
                    break;
                case "FIXED_BUNDLE":
                    recommendedKeys = new[] { "promotionHeadline", "promotionDisplayPrice",
                                              "promotionCondition", "promotionScope" };
                    break;
                case "MIX_MATCH":
                    recommendedKeys = new[] { "promotionHeadline", "promotionDisplayPrice",
                                              "promotionCondition", "promotionScope" };
                    break;
                case "NTH_FREE":
                    recommendedKeys = new[] { "promotionHeadline", "promotionCondition", "promotionScope" };
                    break;
                case "NTH_UNIT_PRICE":
                    recommendedKeys = new[] { "promotionHeadline", "promotionDisplayPrice",
                                              "promotionPriceQualifier", "promotionCondition" };
                    break;
                case "THRESHOLD_DISCOUNT":
                    recommendedKeys = new[] { "promotionHeadline", "promotionCondition", "promotionScope" };
                    break;
                default:
                    // NTH_FREE, THRESHOLD_DISCOUNT and any unlisted type, including an empty one,
                    // share these three keys.
                    recommendedKeys = new[] { "promotionHeadline", "promotionCondition", "promotionScope" };
                    break;
            }

            // Keys are mapped through the catalogue and any missing key is dropped. The
            // descriptors come back in the order listed in the chosen case.
            return recommendedKeys.Select(Find).Where(x => x != null).ToList().AsReadOnly();
        }

        /// <summary>
        /// 根据促销类型获取额外说明提示。
        /// </summary>
        public static string GetPromotionRecommendationHint(string promotionType, Product product = null)
        {
            var type = (promotionType ?? "").Trim().ToUpperInvariant();
            // Only a blank type consults the product. A non-blank type that is not listed gets the
            // generic hint whatever the product holds.
            if (string.IsNullOrWhiteSpace(type))
            {
                if (product != null && product.PrimaryPromotion != null)
                    return "当前商品有活动促销，可使用主促销字段";
                return "当前商品无活动促销";
            }

            switch (type)
            {
                case "QUANTITY_TIER":
                    return "可能主要依赖条件文本；展示价为空是正常状态";
                case "FIXED_BUNDLE":
                    return "promotionDisplayPrice 表示套餐总价，不是单件商品价";
                case "MIX_MATCH":
                    return "重点表达适用范围与可任选组合";
                case "NTH_FREE":
                    return "不建议把 promotionDisplayPrice 当作单价";
                case "NTH_UNIT_PRICE":
                    return "建议同时展示展示价、价格限定语和条件";
                case "THRESHOLD_DISCOUNT":
                    return "展示价为空是正常状态，不把折扣金额当作商品售价";
                default:
                    return "未知促销类型使用通用标题、条件和范围字段";
            }
        }

        /// <summary>
        /// 聚合分析模板兼容性提示，用于编辑器实时反馈。
        /// </summary>
        public static TemplateCompatibilityHint AnalyzeTemplate(string templateHtml, TemplateFieldContext context)
        {
            // Starts as fully available and is recomputed from the counters at the end; only the
            // empty-template return below leaves it false.
            var hint = new TemplateCompatibilityHint { IsFullyAvailable = true };
            // Unlike AnalyzeCompatibility, this guard does not catch whitespace-only text. Such a
            // template matches nothing and ends as fully usable.
            if (string.IsNullOrEmpty(templateHtml))
            {
                hint.Message = "模板尚未加载";
                hint.IsFullyAvailable = false;
                return hint;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in PlaceholderRegex.Matches(templateHtml))
            {
                var rawKey = match.Groups["key"].Value;
                var lookupKey = GetBaseFieldKey(rawKey);
                // Unlike AnalyzeCompatibility, there is no MDSALE or PromotionTiers fallback here;
                // unresolved keys are ignored.
                if (lookupKey == null) continue; // 忽略无法识别的自由占位符

                if (!seen.Add(lookupKey)) continue;

                // Grid-only names such as name or MDSALECOUNT1_ resolve but have no descriptor.
                // They come back with a null Field and are skipped by the next check.
                var info = GetFieldAvailability(lookupKey, context);
                if (info.Field == null) continue;

                // Holds canonical catalogue keys, which the promotion recommendation below
                // compares against ignoring case.
                hint.ReferencedFields.Add(lookupKey);
                // Available fields are recorded but not counted; only the three weaker levels
                // increment a counter.
                switch (info.Availability)
                {
                    case TemplateFieldAvailability.Unavailable:
                        hint.UnavailableFieldCount++;
                        break;
                    case TemplateFieldAvailability.DataDependent:
                        hint.DataDependentFieldCount++;
                        break;
                    case TemplateFieldAvailability.Optional:
                        hint.OptionalFieldCount++;
                        break;
                }
            }

            // 添加促销建议
            var promo = context?.Product?.PrimaryPromotion;
            // A promotion warning needs a known product without a PrimaryPromotion and at least
            // one promotion field in the template. With no product at all, PromotionHint stays
            // unset.
            if (promo == null && context?.Product != null &&
                hint.ReferencedFields.Any(IsPromotionField))
            {
                hint.PromotionHint = "当前商品无活动促销，促销字段将为空";
            }
            else if (promo != null)
            {
                // Collects recommended keys the template does not reference yet. For example, type
                // NTH_FREE with only promotionHeadline1 in the template leaves promotionCondition
                // and promotionScope, and the hint lists both joined by 、.
                var recFields = GetRecommendedPromotionFields(promo.Type)
                    .Select(x => x.Key)
                    .Where(x => !hint.ReferencedFields.Contains(x, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (recFields.Count > 0)
                {
                    // A null Type is shown as 未知 and gets the default three-key list through
                    // GetRecommendedPromotionFields.
                    hint.PromotionHint = $"当前 {promo.Type ?? "未知"} 促销建议使用：" + string.Join("、", recFields);
                }
                else
                {
                    // Every recommended key is already used, so the type-specific advice text is
                    // shown instead of a list.
                    hint.PromotionHint = GetPromotionRecommendationHint(promo.Type, context.Product);
                }
            }

            // Optional fields do not break full availability; any Unavailable or DataDependent
            // field does.
            hint.IsFullyAvailable = hint.UnavailableFieldCount == 0 && hint.DataDependentFieldCount == 0;
            // Only the most severe non-zero counter is reported, in the order unavailable,
            // data-dependent, optional.
            if (hint.UnavailableFieldCount > 0)
            {
                hint.Message = $"此模板包含 {hint.UnavailableFieldCount} 个当前数据源无值字段";
            }
            else if (hint.DataDependentFieldCount > 0)
            {
                hint.Message = $"此模板有 {hint.DataDependentFieldCount} 个字段可能为空（取决于当前商品）";
            }
            else if (hint.OptionalFieldCount > 0)
            {
                hint.Message = $"此模板可用；有 {hint.OptionalFieldCount} 个可选字段";
            }
            else
            {
                hint.Message = "此模板可完整使用";
            }

            return hint;
        }

        /// <summary>
        /// 提取基础字段名，能处理量定字段、无索引促销字段和带索引字段的名称。
        /// </summary>
        public static string GetBaseFieldKey(string key)
        {
            // Null, empty or blank input yields null.
            if (string.IsNullOrWhiteSpace(key)) return null;
            var normalized = key.Trim();

            // 完全匹配
            var direct = Find(normalized);
            // An exact catalogue hit returns the descriptor's own casing, so productname resolves
            // to productName.
            if (direct != null) return direct.Key;

            // 标准 Grid 发现字段（包含关联字段 name），无需带索引
            var standardGridBase = GridDiscoveryFieldNames.FirstOrDefault(
                x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
            // Grid-only names such as name, PromoTier1Count or MDSALECOUNT1_ are returned as
            // written in the list. This step also keeps PromoTier1Count from being split by the
            // digit rule below.
            if (standardGridBase != null) return standardGridBase;

            // 正则匹配带索引字段的基础名（如 productName1）
            var m = Regex.Match(normalized, @"^(?<base>[A-Za-z][A-Za-z0-9_]*?)(?<index>\d+)$");
            // The lazy base followed by a trailing digit group that must reach the end leaves all
            // final digits to the index. productName12 splits into productName and 12, and
            // MDSALECOUNT3_2 into MDSALECOUNT3_ and 2. Names without trailing digits fail here and
            // yield null.
            if (!m.Success) return null;

            var baseName = m.Groups["base"].Value;
            var found = Find(baseName);
            // A catalogued base is tried first; otherwise the grid list is checked. So name3
            // resolves to name, MDSALECOUNT3_2 to MDSALECOUNT3_, and MDSALECOUNT7 to null.
            if (found != null) return found.Key;

            // 检查基础名是否属于 Grid 发现字段
            var standardBase = GridDiscoveryFieldNames.FirstOrDefault(
                x => string.Equals(x, baseName, StringComparison.OrdinalIgnoreCase));
            return standardBase;
        }

        /// <summary>
        /// 判断字段是否为带索引字段（可识别基础名且与原名不同）。
        /// </summary>
        public static bool IsIndexedField(string key)
        {
            var baseKey = GetBaseFieldKey(key);
            // A key counts as indexed only when it resolves to a name that differs from it,
            // ignoring case. productName2 is indexed; PRODUCTNAME and MDSALECOUNT2 are not,
            // because they resolve to themselves.
            return baseKey != null && !string.Equals(baseKey, key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取模板中带索引字段的最大索引（若无则返回 0）。
        /// </summary>
        public static int GetMaxIndexedFieldIndex(string templateHtml)
        {
            // Blank templates report 0, the same as templates without numbered placeholders.
            if (string.IsNullOrWhiteSpace(templateHtml)) return 0;
            int max = 0;
            foreach (Match match in PlaceholderRegex.Matches(templateHtml))
            {
                var key = match.Groups["key"].Value;
                // Tier keys such as MDSALECOUNT4 resolve to themselves and are excluded, so tier
                // numbers never raise the product count.
                if (!IsIndexedField(key)) continue;
                var numMatch = Regex.Match(key, @"(\d+)$");
                // A run of digits too long for int fails TryParse and is skipped instead of
                // throwing.
                if (numMatch.Success && int.TryParse(numMatch.Groups[1].Value, out var index))
                {
                    // For example, productName1, salePrice3 and MDSALECOUNT6 together give 3.
                    max = Math.Max(max, index);
                }
            }
            return max;
        }

        /// <summary>
        /// 替换模板中带索引的字段值（仅处理 IndexedFieldNames 中的基础字段）。
        /// </summary>
        public static string ReplaceIndexedProductValues(string html, int productIndex, IDictionary<string, string> baseValues)
        {
            // Zero or negative indices, a null value map and empty HTML all return the input
            // unchanged.
            if (string.IsNullOrEmpty(html) || baseValues == null || productIndex <= 0)
                return html;

            // Invariant formatting keeps the suffix as plain digits that can be compared with the
            // placeholder text.
            var suffix = productIndex.ToString(CultureInfo.InvariantCulture);

            return PlaceholderRegex.Replace(html, match =>
            {
                // Placeholders are judged by their text suffix, not through GetBaseFieldKey. With
                // productIndex 1, productName11 ends in 1 but strips to productName1, which is not
                // a listed base, so it stays in place for index 11.
                var key = match.Groups["key"].Value;
                // 必须以当前索引结尾
                if (!key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return match.Value;

                // The trailing underscores on the MDSALE names in IndexedFieldNames are what let
                // tier placeholders strip to a listed base. MDSALECOUNT3_2 for product 2 strips to
                // MDSALECOUNT3_, whereas MDSALECOUNT3 for product 3 strips to MDSALECOUNT, which
                // is not listed, so it is left alone.
                var baseKey = key.Substring(0, key.Length - suffix.Length);
                // 只替换已知的带索引字段
                if (!IndexedFieldNames.Any(name => string.Equals(name, baseKey, StringComparison.OrdinalIgnoreCase)))
                    return match.Value;

                // The lookup uses the map's own comparer with the template's spelling of the base.
                // A missing entry leaves the placeholder intact for a later pass.
                if (!baseValues.TryGetValue(baseKey, out var val))
                    return match.Value;

                // The value is inserted exactly as given, so any HTML escaping must already be in
                // it. A null value clears the placeholder.
                return val ?? "";
            });
        }

        /// <summary>
        /// 替换模板中的无索引促销与呈现字段（基于 PrimaryPromotion）。
        /// </summary>
        public static string ReplaceUnindexedPresentationPlaceholders(string html, Product product, Func<decimal, string> formatPrice)
        {
            // Empty HTML is returned as is. A null or non-Caja product still clears every
            // presentation placeholder, because every key starts as empty text.
            if (string.IsNullOrEmpty(html)) return html;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddPresentationFieldValues(values, product, formatPrice);

            foreach (var kvp in values)
            {
                // The pattern allows only spaces between the exact key and the closing braces, so
                // numbered forms like promotionHeadline1 are left for the indexed variant.
                html = Regex.Replace(
                    html,
                    @"\{\{\s*" + Regex.Escape(kvp.Key) + @"\s*\}\}",
                    kvp.Value ?? "",
                    RegexOptions.IgnoreCase);
            }

            return html;
        }

        /// <summary>
        /// 替换模板中带索引的促销与呈现字段（基于 PrimaryPromotion，使用与商品数据一致的索引后缀）。
        /// 查找 promotionHeadline1 格式占位符并以当前商品的促销值替换。
        /// </summary>
        public static string ReplaceIndexedPresentationPlaceholders(string html, Product product, int index, Func<decimal, string> formatPrice)
        {
            // The index must be positive; its digits are appended directly after the escaped key
            // in each pattern.
            if (string.IsNullOrEmpty(html) || index <= 0) return html;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddPresentationFieldValues(values, product, formatPrice);

            var suffix = index.ToString(CultureInfo.InvariantCulture);
            foreach (var kvp in values)
            {
                // Index 2 matches {{ promotionHeadline2 }} but not {{ promotionHeadline12 }},
                // because the key text must follow the opening braces and spaces with nothing in
                // between.
                html = Regex.Replace(
                    html,
                    @"\{\{\s*" + Regex.Escape(kvp.Key) + suffix + @"\s*\}\}",
                    kvp.Value ?? "",
                    RegexOptions.IgnoreCase);
            }

            return html;
        }

        /// <summary>
        /// 聚合无索引展示数据的值集合。
        /// </summary>
        public static void AddPresentationFieldValues(IDictionary<string, string> fields, Product product, Func<decimal, string> formatPrice)
        {
            // A null map is ignored. Otherwise every presentation key is reset to empty text
            // first, which overwrites earlier values for those keys in the same map.
            if (fields == null) return;

            // 初始化所有展示字段为空串，避免模板原有占位符残留
            foreach (var key in PresentationFieldNames)
                fields[key] = "";

            // Null products and products from any source other than CajaExpress keep all
            // presentation values empty.
            if (product == null || product.SourceType != ProductSourceType.CajaExpress)
                return;

            // promo may be null; each promo?. read below then yields empty text.
            var promo = product.PrimaryPromotion;

            // A present CashPrice is always formatted here. The CashPriceCapability flag checked
            // by GetFieldAvailability plays no part.
            fields["cashPrice"] = product.CashPrice.HasValue
                ? FormatMoney(product.CashPrice.Value, formatPrice)
                : "";

            // An OldPrice of zero or less is blanked, matching the DataDependent rule in
            // GetFieldAvailability.
            fields["oldPrice"] = product.OldPrice > 0
                ? FormatMoney(product.OldPrice, formatPrice)
                : "";

            // Text fields are HTML-encoded, while money values come from FormatMoney without
            // encoding.
            fields["familyName"] = Encode(product.FamilyName);

            fields["promotionHeadline"] = Encode(promo?.Headline);
            fields["promotionSubtitle"] = Encode(promo?.Subtitle);
            fields["promotionBadge"] = Encode(promo?.Badge);
            // The type pattern turns a null DisplayPrice or OriginalPrice into empty text rather
            // than 0.
            fields["promotionDisplayPrice"] = promo?.DisplayPrice is decimal d1
                ? FormatMoney(d1, formatPrice)
                : "";
            fields["promotionOriginalPrice"] = promo?.OriginalPrice is decimal d2
                ? FormatMoney(d2, formatPrice)
                : "";
            fields["promotionPriceQualifier"] = Encode(promo?.PriceQualifier);
            fields["promotionCondition"] = Encode(promo?.ConditionText);
            fields["promotionScope"] = Encode(promo?.ScopeText);
            // Dates are shown as local Argentine calendar dates, not UTC dates.
            fields["promotionValidFrom"] = FormatArgentinaDate(promo?.ValidFromUtc);
            fields["promotionValidTo"] = FormatArgentinaDate(promo?.ValidToUtc);
            fields["promotionType"] = Encode(promo?.Type);
            fields["promotionRecommendedStyle"] = Encode(promo?.RecommendedStyle);
            // This alias copies the recommended-style value, which is already encoded.
            fields["promotionStyle"] = fields["promotionRecommendedStyle"];

            // 附加促销数量（仅暴露计数）
            var count = product.AdditionalPromotions?.Count ?? 0;
            // A count of zero shows as empty text, not 0, matching the Optional rule for this
            // field.
            fields["additionalPromotionCount"] = count > 0
                ? count.ToString(CultureInfo.InvariantCulture)
                : "";
        }

        /// <summary>
        /// 将 UTC 偏移时间转换为阿根廷本地日期 dd/MM/yyyy 显示格式。
        /// </summary>
        public static string FormatArgentinaDate(DateTimeOffset? value)
        {
            // A missing value yields empty text, so a promotion without validity dates leaves the
            // placeholder blank.
            if (!value.HasValue) return "";

            try
            {
                // A zone ID that the host cannot resolve or read raises one of the two exceptions
                // caught below.
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Argentina Standard Time");
                var local = TimeZoneInfo.ConvertTime(value.Value, tz);
                // An instant at 01:30 UTC falls on the previous calendar day in Argentina, so the
                // printed date is one day earlier than the UTC date.
                return local.ToString("dd/MM/yyyy", ArgentinaCulture);
            }
            catch (TimeZoneNotFoundException)
            {
                // 回退：手动按 UTC-3 计算
                var fallback = value.Value.ToOffset(TimeSpan.FromHours(-3));
                // The fixed UTC-3 fallback gives the same date as the zone whenever the zone's
                // offset is also three hours behind UTC.
                return fallback.ToString("dd/MM/yyyy", ArgentinaCulture);
            }
            catch (InvalidTimeZoneException)
            {
                var fallback = value.Value.ToOffset(TimeSpan.FromHours(-3));
                // Same fixed-offset fallback when the zone data exists but cannot be read.
                return fallback.ToString("dd/MM/yyyy", ArgentinaCulture);
            }
        }

        /// <summary>
        /// The hint falls back to the field's Description when null. Every caller passes a
        /// descriptor that Find has already returned as non-null.
        /// </summary>
        private static TemplateFieldAvailabilityInfo Info(
            TemplateFieldDescriptor field,
            TemplateFieldAvailability availability,
            string hint)
        {
            return new TemplateFieldAvailabilityInfo
            {
                Field = field,
                Availability = availability,
                Hint = hint ?? field.Description
            };
        }

        private static TemplateFieldDescriptor Find(string key)
        {
            // Linear scan ignoring case; the first match wins, so catalogue keys must stay unique
            // regardless of case.
            return Metadata.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsPromotionField(string key)
        {
            // Returns false both for unknown keys and for MDSALE tier fields, which have the
            // Promotion category but are not flagged IsPromotion.
            var d = Find(key);
            return d != null && d.IsPromotion;
        }

        private static TemplateFieldDescriptor Field(
            string key,
            string displayName,
            TemplateFieldCategory category,
            string description,
            bool legacy,
            bool promotion,
            IEnumerable<ProductSourceType> sources,
            IEnumerable<string> recommendations = null)
        {
            // IsIndexed comes only from membership in IndexedFieldNames. Sources is copied to a
            // list, so a null argument becomes an empty list, which GetFieldAvailability treats as
            // no source restriction.
            return new TemplateFieldDescriptor
            {
                Key = key,
                DisplayName = displayName,
                Category = category,
                Description = description,
                IsLegacy = legacy,
                IsPromotion = promotion,
                IsIndexed = IndexedFieldNames.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)),
                SourceBadge = GetBadge(sources),
                Sources = (sources ?? Enumerable.Empty<ProductSourceType>()).ToList(),
                RecommendedForPromotionTypes = (recommendations ?? Enumerable.Empty<string>()).ToList()
            };
        }

        private static string GetBadge(IEnumerable<ProductSourceType> sources)
        {
            var set = (sources ?? Enumerable.Empty<ProductSourceType>()).ToList();
            // Only a set with CajaExpress as its single member is badged Caja. allSources contains
            // both legacy sources and is badged Legacy/离线, while legacyOrCaja falls through to 通用.
            if (set.Contains(ProductSourceType.CajaExpress) && set.Count == 1)
                return "Caja";
            if (set.Contains(ProductSourceType.LegacySql2000) && set.Contains(ProductSourceType.PrinoroOffline))
                return "Legacy/离线";
            return "通用";
        }

        private static List<TemplateFieldDescriptor> BuildMetadata()
        {
            var fields = new List<TemplateFieldDescriptor>();
            // The set for fields that all three sources supply.
            var allSources = new[]
            {
                ProductSourceType.LegacySql2000,
                ProductSourceType.PrinoroOffline,
                ProductSourceType.CajaExpress
            };
            var cajaOnly = new[] { ProductSourceType.CajaExpress };

            // 商品基础字段
            fields.Add(Field("productName", "商品名称", TemplateFieldCategory.Product, "商品名称", false, false, allSources));
            // barcodeText is the text form kept from older templates; barcode is the image
            // placeholder.
            fields.Add(Field("barcodeText", "条码文本", TemplateFieldCategory.Product, "商品条码文本", false, false, allSources));
            fields.Add(Field("barcode", "条码图像", TemplateFieldCategory.Product, "商品条码图像占位符", false, false, allSources));
            fields.Add(Field("imageUrl", "商品图片", TemplateFieldCategory.Product, "商品图片地址或内嵌图片", false, false, allSources));
            fields.Add(Field("image", "商品图片元素", TemplateFieldCategory.Product, "商品图片元素占位符", false, false, allSources));
            fields.Add(Field("specificationDisplay", "规格", TemplateFieldCategory.Product, "规格与单位的显示文本", false, false, allSources));
            fields.Add(Field("specification", "规格（旧别名）", TemplateFieldCategory.Product, "跨来源商品规格", false, false, allSources));
            fields.Add(Field("productSpec", "规格（旧别名）", TemplateFieldCategory.Product, "跨来源商品规格", false, false, allSources));
            fields.Add(Field("spec", "规格（旧别名）", TemplateFieldCategory.Product, "跨来源商品规格", false, false, allSources));
            fields.Add(Field("unit", "单位", TemplateFieldCategory.Product, "商品单位", false, false, allSources));
            fields.Add(Field("category", "分类", TemplateFieldCategory.Classification, "商品分类", false, false, allSources));
            fields.Add(Field("categoryName", "分类名称", TemplateFieldCategory.Classification, "商品分类名称", false, false, allSources));
            fields.Add(Field("productCategory", "分类（旧别名）", TemplateFieldCategory.Classification, "跨来源商品分类", false, false, allSources));

            // Caja 呈现字段
            fields.Add(Field("familyName", "商品系列", TemplateFieldCategory.Classification, "商品系列名称；为空时不推断", false, false, cajaOnly));

            // 价格字段
            fields.Add(Field("salePrice", "正常售价", TemplateFieldCategory.Pricing, "当前正常售价", false, false, allSources));
            // Among the aliases, only price and origPrice set the legacy flag; the spec and
            // category aliases do not.
            fields.Add(Field("price", "正常售价（旧别名）", TemplateFieldCategory.Pricing, "salePrice 别名", true, false, allSources));
            // cashPrice and oldPrice are Caja-only, while originalPrice is declared for all
            // sources.
            fields.Add(Field("cashPrice", "现金价", TemplateFieldCategory.Pricing, "现金支付价格，不回退到正常售价", false, false, cajaOnly));
            fields.Add(Field("oldPrice", "上次售价", TemplateFieldCategory.Pricing, "上一次实际 SalePrice 变更前的价格", false, false, cajaOnly));
            fields.Add(Field("originalPrice", "上次售价／原价", TemplateFieldCategory.Pricing, "SQL2000 GLastPrice / Caja old_price", false, false, allSources));
            fields.Add(Field("origPrice", "原价（旧别名）", TemplateFieldCategory.Pricing, "originalPrice 别名", true, false, allSources));
            fields.Add(Field("huiPrice", "数量优惠单价", TemplateFieldCategory.Pricing, "手工值优先；SQL2000 可自动提供", false, false, allSources));
            fields.Add(Field("huiCount", "数量优惠起步数", TemplateFieldCategory.Pricing, "手工值优先；SQL2000 可自动提供", false, false, allSources));

            // 本地派生字段：明确标注为可派生，不属于未知
            foreach (var derived in new[]{
                "SingleDiscount", "SingleSaveAmount", "BulkDiscount", "BulkSaveAmount",
                "SalePriceTotal", "HuiPriceTotal",
                "SalePriceSinImpuesto", "SinImpuesto", "HuiPriceSinImpuesto",
                "SalePriceNoTax", "HuiPriceNoTax",
                "quantitative", "CTquantitative" })
            {
                // Each derived field uses its key as its display name and declares all sources, so
                // every analysis resolves it as a known field and never as unknown.
                fields.Add(Field(derived, derived, TemplateFieldCategory.Pricing,
                    "本地派生字段", false, false, allSources));
            }

            // 量定字段（1-6）
            var legacyOrCaja = new[] { ProductSourceType.LegacySql2000, ProductSourceType.CajaExpress };
            // Tier keys have no product suffix and declare legacyOrCaja sources. They therefore
            // classify as Universal and are not flagged IsPromotion, even though their category is
            // Promotion.
            for (int i = 1; i <= 6; i++)
            {
                fields.Add(Field("MDSALECOUNT" + i, "量定数量 " + i, TemplateFieldCategory.Promotion,
                    "量定档位索引，不是商品索引", false, false, legacyOrCaja));
                fields.Add(Field("MDSALEMONEY" + i, "量定总额 " + i, TemplateFieldCategory.Promotion,
                    "整组总金额", false, false, legacyOrCaja));
            }

            // 促销展示字段
            fields.Add(Field("promotionHeadline", "促销标题", TemplateFieldCategory.Promotion,
                "PrimaryPromotion 标题", false, true, cajaOnly,
                new[] { "QUANTITY_TIER", "FIXED_BUNDLE", "MIX_MATCH", "NTH_FREE", "NTH_UNIT_PRICE", "THRESHOLD_DISCOUNT" }));
            // Fields without a recommendations list get an empty RecommendedForPromotionTypes
            // list.
            fields.Add(Field("promotionSubtitle", "促销副标题", TemplateFieldCategory.Promotion,
                "PrimaryPromotion 副标题", false, true, cajaOnly));
            fields.Add(Field("promotionBadge", "促销徽标", TemplateFieldCategory.Promotion,
                "PrimaryPromotion 徽标", false, true, cajaOnly));
            fields.Add(Field("promotionDisplayPrice", "促销展示价", TemplateFieldCategory.Promotion,
                "促销展示价格，不等于商品正常售价", false, true, cajaOnly,
                new[] { "QUANTITY_TIER", "FIXED_BUNDLE", "MIX_MATCH", "NTH_UNIT_PRICE" }));
            fields.Add(Field("promotionOriginalPrice", "促销展示原价", TemplateFieldCategory.Promotion,
                "促销展示原价，与商品上次售价无关，也不是参考价", false, true, cajaOnly));
            fields.Add(Field("promotionPriceQualifier", "促销价格限定语", TemplateFieldCategory.Promotion,
                "促销展示价的限定语", false, true, cajaOnly,
                new[] { "QUANTITY_TIER", "NTH_UNIT_PRICE" }));
            fields.Add(Field("promotionCondition", "促销条件", TemplateFieldCategory.Promotion,
                "促销规则条件文本", false, true, cajaOnly,
                new[] { "QUANTITY_TIER", "FIXED_BUNDLE", "MIX_MATCH", "NTH_FREE", "NTH_UNIT_PRICE", "THRESHOLD_DISCOUNT" }));
            fields.Add(Field("promotionScope", "促销范围", TemplateFieldCategory.Promotion,
                "适用商品或可任选组合范围", false, true, cajaOnly,
                new[] { "FIXED_BUNDLE", "MIX_MATCH", "NTH_FREE", "THRESHOLD_DISCOUNT" }));
            fields.Add(Field("promotionValidFrom", "促销开始日期", TemplateFieldCategory.Promotion,
                "促销有效期开始日期（dd/MM/yyyy）", false, true, cajaOnly));
            fields.Add(Field("promotionValidTo", "促销结束日期", TemplateFieldCategory.Promotion,
                "促销有效期结束日期（dd/MM/yyyy）", false, true, cajaOnly));
            fields.Add(Field("promotionType", "促销类型", TemplateFieldCategory.Promotion,
                "API 提供的促销类型，不在本地计算", false, true, cajaOnly));
            fields.Add(Field("promotionRecommendedStyle", "推荐样式提示", TemplateFieldCategory.Promotion,
                "仅设计时提示，不自动改 CSS 或模板", false, true, cajaOnly));
            fields.Add(Field("promotionStyle", "推荐样式（别名）", TemplateFieldCategory.Promotion,
                "promotionRecommendedStyle 的兼容别名", false, true, cajaOnly));
            fields.Add(Field("additionalPromotionCount", "附加促销数量", TemplateFieldCategory.Promotion,
                "附加促销条目数量；详细多促销布局延后", false, true, cajaOnly));

            // The order of additions here is the order GetFieldAvailability(context) reports
            // fields in.
            return fields;
        }

        private static string FormatMoney(decimal value, Func<decimal, string> formatPrice)
        {
            // A caller formatter takes precedence, and a null result from it becomes empty text.
            // Without a formatter, N2 in es-AR gives two decimals with a dot thousands separator
            // and a comma decimal, so 1234.5 becomes 1.234,50.
            return formatPrice != null ? (formatPrice(value) ?? "") : value.ToString("N2", ArgentinaCulture);
        }

        private static string Encode(string value)
        {
            // HtmlEncode turns characters such as < and & into entities; null and empty input both
            // become empty text.
            return string.IsNullOrEmpty(value) ? "" : WebUtility.HtmlEncode(value);
        }
    }
}
