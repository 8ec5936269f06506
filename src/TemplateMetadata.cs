/*
 * Classifies templates by category and source compatibility, and template fields by availability
 * and grouping. The first member of each enum is its zero default, so unset values read Other,
 * Universal, Available and Product.
 */
namespace WPFPasterEditor
{
    public enum TemplateCategory
    {
        Other,
        Normal,
        ManualQuantity,
        QuantityTier,
        FixedBundle,
        MixMatch,
        NthFree,
        NthUnitPrice,
        ThresholdDiscount,
        Label,
        Flyer,
        Electronic
    }

    public enum TemplateCompatibilityKind
    {
        Universal,
        CajaExpressSpecific,
        LegacySpecific,
        Mixed,
        Unknown
    }

    public enum TemplateFieldAvailability
    {
        Available,
        Unavailable,
        Optional,
        DataDependent
    }

    public enum TemplateFieldCategory
    {
        Product,
        Pricing,
        Classification,
        Promotion,
        Legacy
    }
}
