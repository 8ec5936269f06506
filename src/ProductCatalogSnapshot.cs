/*
 * Holds plain result objects for catalog providers: a count with the newest update time, and a
 * connection test outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WPFPasterEditor
{
    public sealed class ProductCatalogSnapshot
    {
        public int Count { get; set; }
        public DateTime MaxUpdateTime { get; set; }

        /// <summary>
        /// DateTime.MinValue means "no timestamp". An empty list, or one whose products all have
        /// MinValue, yields MinValue. A null list throws.
        /// </summary>
        public static ProductCatalogSnapshot From(IReadOnlyList<Product> products)
            => new ProductCatalogSnapshot
            {
                Count = products.Count,
                MaxUpdateTime = products.Any(p => p.GUpdateTime != DateTime.MinValue) ? products.Max(p => p.GUpdateTime) : DateTime.MinValue
            };
    }

    public sealed class ProductCatalogConnectionResult
    {
        public bool Success { get; set; }
        public bool TimedOut { get; set; }
        public string Error { get; set; }
    }
}
