/*
 * Carries the data for displaying one promotion. The type has no behaviour; optional values are
 * nullable, and Rules starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace WPFPasterEditor
{
    public sealed class PromotionPresentation
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Headline { get; set; }
        public string Subtitle { get; set; }
        public string Badge { get; set; }
        /// <summary>
        /// Null means no price is set, which is distinct from a price of zero.
        /// </summary>
        public decimal? DisplayPrice { get; set; }
        public decimal? OriginalPrice { get; set; }
        public string PriceQualifier { get; set; }
        public string ConditionText { get; set; }
        public string ScopeText { get; set; }
        public DateTimeOffset? ValidFromUtc { get; set; }
        public DateTimeOffset? ValidToUtc { get; set; }
        public string RecommendedStyle { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Starts as an empty list so readers can enumerate it without a null check, unless it is
        /// assigned null.
        /// </summary>
        public List<QuantityTier> Rules { get; set; } = new List<QuantityTier>();
    }
}
