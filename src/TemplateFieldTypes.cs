/*
 * Data shapes for analysing template fields: a field descriptor, the context a check runs in, a
 * per-field availability result, and two whole-template summaries. The only logic is the From
 * factory. List properties start empty, so readers can enumerate them without null checks unless
 * something assigns null.
 */
using System.Collections.Generic;

namespace WPFPasterEditor
{
    /// <summary>
    /// 字段目录中的一个模板字段（见 TemplateFieldCatalog.BuildMetadata）。
    /// </summary>
    public sealed class TemplateFieldDescriptor
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public TemplateFieldCategory Category { get; set; }
        public string Description { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsPromotion { get; set; }
        public bool IsIndexed { get; set; }
        public string SourceBadge { get; set; }
        /// <summary>
        /// Lists the product sources this field is defined for; it starts empty.
        /// </summary>
        public List<ProductSourceType> Sources { get; set; } = new List<ProductSourceType>();
        public List<string> RecommendedForPromotionTypes { get; set; } = new List<string>();
    }

    /// <summary>
    /// 字段可用性判断的上下文：当前数据源与（可选的）当前商品。能力为 null 表示未声明。
    /// </summary>
    public sealed class TemplateFieldContext
    {
        public Product Product { get; set; }
        public ProductSourceType SourceType { get; set; }
        /// <summary>
        /// null means the capability was not declared, which is distinct from false.
        /// </summary>
        public bool? CashPriceCapability { get; set; }
        public bool? FamilyCapability { get; set; }

        public static TemplateFieldContext From(ProductSourceType sourceType, Product product)
        {
            // Leaves both capabilities null; the product may also be null when no product is
            // selected.
            return new TemplateFieldContext { SourceType = sourceType, Product = product };
        }
    }

    public sealed class TemplateFieldAvailabilityInfo
    {
        public TemplateFieldDescriptor Field { get; set; }
        public TemplateFieldAvailability Availability { get; set; }
        public string Hint { get; set; }
    }

    /// <summary>
    /// 模板整体的数据源兼容性（TemplateFieldCatalog.AnalyzeCompatibility 的结果）。
    /// </summary>
    public sealed class TemplateCompatibilityAnalysis
    {
        /// <summary>
        /// Starts as Unknown, and the string form below starts as "Unknown" to match, until an
        /// analysis sets both.
        /// </summary>
        public TemplateCompatibilityKind Kind { get; set; } = TemplateCompatibilityKind.Unknown;
        public string SourceCompatibility { get; set; } = "Unknown";
        public string Message { get; set; }
        /// <summary>
        /// The placeholder keys found in the template, together with their split into Caja-only,
        /// legacy and universal fields.
        /// </summary>
        public List<string> PlaceholderKeys { get; set; } = new List<string>();
        public List<string> CajaFields { get; set; } = new List<string>();
        public List<string> LegacyFields { get; set; } = new List<string>();
        public List<string> UniversalFields { get; set; } = new List<string>();
    }

    /// <summary>
    /// 模板在某个上下文下的字段可用性汇总（TemplateFieldCatalog.AnalyzeTemplate 的结果）。
    /// </summary>
    public sealed class TemplateCompatibilityHint
    {
        public bool IsFullyAvailable { get; set; }
        public string Message { get; set; }
        public string PromotionHint { get; set; }
        public List<string> ReferencedFields { get; set; } = new List<string>();
        /// <summary>
        /// Counts of referenced fields by availability class; together with IsFullyAvailable they
        /// summarise ReferencedFields.
        /// </summary>
        public int UnavailableFieldCount { get; set; }
        public int DataDependentFieldCount { get; set; }
        public int OptionalFieldCount { get; set; }
    }
}
