/*
 * A plain data record for a product. It is persisted through LiteDB, so the computed display
 * properties carry BsonIgnore and are derived on every read. Prices appear as base values,
 * optional manual overrides from the cart, and promotion data. The promotion getters read
 * PromotionTiers, QuantityTiers and PrimaryPromotion. The collections start out empty, so those
 * getters can count them without null checks unless a caller sets them to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace WPFPasterEditor
{
    /// <summary>
    /// A catalogue product, as every source (legacy SQL, LiteDB cache, Prinoro, Caja Express)
    /// delivers it and as the cart and the templates read it.
    /// </summary>
    public class Product
    {
        public string Barcode { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
        public string Spec { get; set; }
        public string Unit { get; set; }
        public string ClassCode { get; set; }
        public string TypeName { get; set; }
        public string SourceProductId { get; set; }
        public string FamilyId { get; set; }
        public string FamilyName { get; set; }
        public ProductSourceType SourceType { get; set; }

        public decimal SalePrice { get; set; }
        public decimal LastPrice { get; set; }
        public decimal HuiPrice { get; set; }
        public decimal OldPrice { get; set; }
        public decimal? CashPrice { get; set; }
        public int HuiCount { get; set; }

        // 手动改价（购物车编辑），null 表示未改
        public decimal? ManualOriginalPrice { get; set; }
        /// <summary>
        /// Each manual override stays null until the cart edits it, which keeps "not edited" apart
        /// from an explicit zero.
        /// </summary>
        public decimal? ManualSalePrice { get; set; }
        public decimal? ManualHuiPrice { get; set; }
        public int? ManualHuiCount { get; set; }

        public PromotionPresentation PrimaryPromotion { get; set; }
        public List<PromotionPresentation> AdditionalPromotions { get; set; } = new List<PromotionPresentation>();
        public List<QuantityTier> QuantityTiers { get; set; } = new List<QuantityTier>();
        public List<PromotionTier> PromotionTiers { get; set; } = new List<PromotionTier>();
        public bool HasPromotion { get; set; }

        public DateTime GUpdateTime { get; set; }

        public bool HasImage { get; set; }
        public bool HasLanImage { get; set; }
        public bool HasLocalImage { get; set; }
        public bool ImageDetectionAttempted { get; set; }
        /// <summary>true = 局域网图片, false = 本地图片, null = 自动</summary>
        public bool? SelectedImageSource { get; set; }
        public byte[] ImageData { get; set; }
        public string ImageMimeType { get; set; }
        public string ImageBase64 { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// A scale of 1.0 means the image is shown unscaled.
        /// </summary>
        public double ImageScale { get; set; } = 1.0;
        public double ImageX { get; set; }
        public double ImageY { get; set; }
        /// <summary>
        /// Holds image transforms by key, in addition to the single ImageScale/ImageX/ImageY set.
        /// </summary>
        public Dictionary<string, ImageTransform> ImageTransforms { get; set; } = new Dictionary<string, ImageTransform>();

        /// <summary>
        /// 旧模板的 MDSALECOUNT/MDSALEMONEY 梯度：局域网赠送优惠优先，否则取数量规则（件数、总价）。
        /// </summary>
        [BsonIgnore]
        public IReadOnlyList<PromotionTier> LegacyTemplateTiers
        {
            get
            {
                // LAN tiers win whenever any exist, and they are returned as they are, without
                // filtering or sorting.
                if (PromotionTiers != null && PromotionTiers.Count > 0)
                    return PromotionTiers;
                // Example: quantity tiers {Quantity 3, Total 10, Sort 2}, {0, 5, 1} and {2, 7, 0}
                // give [2 for 7, 3 for 10], because the zero-quantity row drops out and the rest
                // sort by SortOrder. A new list is built on every read.
                return (QuantityTiers ?? new List<QuantityTier>())
                    .Where(t => t.Quantity > 0 && t.TotalPrice > 0)
                    .OrderBy(t => t.SortOrder)
                    .Select(t => new PromotionTier { Count = t.Quantity, Price = t.TotalPrice })
                    .ToList();
            }
        }

        /// <summary>规格：纯数字规格（Prinoro 的 spec_value）带上单位，例如 500 + g = "500g"。</summary>
        [BsonIgnore]
        public string SpecDisplay
        {
            get
            {
                string spec = (Spec ?? "").Trim();
                // Examples: " 500 " with unit "g" gives "500g". "500ml" is not a number and is
                // returned trimmed, without the unit. NumberStyles.Number also accepts "1,000", so
                // that value takes the unit too.
                return spec.Length > 0 && decimal.TryParse(spec, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? spec + (Unit ?? "").Trim()
                    : spec;
            }
        }

        [BsonIgnore]
        public string SpecificationDisplay => SpecDisplay;

        /// <summary>
        /// Shows ✅ if any one of the three image flags is set.
        /// </summary>
        [BsonIgnore]
        public string ImageStatusDisplay => HasImage || HasLanImage || HasLocalImage ? "✅" : "❌";

        [BsonIgnore]
        public string LanImageStatusDisplay => HasLanImage ? "✅" : "❌";

        [BsonIgnore]
        public string LocalImageStatusDisplay => HasLocalImage ? "✅" : "❌";

        /// <summary>
        /// Reading LegacyTemplateTiers here can build a new list each time the status is displayed.
        /// </summary>
        [BsonIgnore]
        public string PromotionStatusDisplay => HasPromotion || LegacyTemplateTiers.Count > 0 || PrimaryPromotion != null ? "✅" : "—";

        [BsonIgnore]
        public string PromotionDisplay
        {
            get
            {
                // A non-blank headline on the primary promotion takes precedence over any tiers.
                if (PrimaryPromotion != null && !string.IsNullOrWhiteSpace(PrimaryPromotion.Headline))
                    return PrimaryPromotion.Headline;
                var tiers = LegacyTemplateTiers;
                // Example: tiers 2 for 7 and 3 for 10 give "2件 = $7 / 3件 = $10". N0 rounds the
                // price to whole units, with group separators from the current culture.
                return tiers.Count == 0 ? "无" : string.Join(" / ", tiers.Select(t => $"{t.Count}件 = ${t.Price:N0}"));
            }
        }
    }

    /// <summary>赠送优惠梯度：Count 件合计 Price。</summary>
    public class PromotionTier
    {
        public int Count { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>数量促销规则（Caja Express 的 PromotionPresentation.Rules 与 Product.QuantityTiers）。</summary>
    public class QuantityTier
    {
        public string RuleId { get; set; }
        /// <summary>
        /// LegacyTemplateTiers reads Quantity and TotalPrice, and leaves out rows where either one
        /// is not positive.
        /// </summary>
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public string RuleKind { get; set; }
        public int MinQuantity { get; set; }
        public string BenefitKind { get; set; }
        public string AppliesTo { get; set; }
        public decimal BenefitValue { get; set; }
        public int BenefitQuantity { get; set; }
        /// <summary>
        /// Sets the order of the tiers that LegacyTemplateTiers builds.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
