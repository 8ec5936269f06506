/*
 * Derives, in one pass and from one Product, every price number a template can show, and exposes
 * them through private setters so they can't be changed afterwards.
 */
using System;

namespace WPFPasterEditor
{
    /// <summary>
    /// 一个商品在模板中用到的价格值，预览、标签和批量打印共用同一套计算：
    /// 原价取 LastPrice（同 CartItem.OriginalPrice），不含税价除以 1.21 取两位，
    /// 折扣百分比取整（两价都为正时才计算），总价为单价 × 数量。
    /// </summary>
    public sealed class TemplatePriceValues
    {
        public decimal OriginalPrice { get; private set; }
        public decimal SalePrice { get; private set; }
        public decimal HuiPrice { get; private set; }
        /// <summary>
        /// The default of 1 only survives in the empty instance returned for a null product; From
        /// copies product.HuiCount as is, so it can be 0.
        /// </summary>
        public int HuiCount { get; private set; } = 1;
        public decimal SingleDiscount { get; private set; }
        public decimal BulkDiscount { get; private set; }
        public decimal SingleSaveAmount { get; private set; }
        public decimal BulkSaveAmount { get; private set; }
        public decimal SalePriceSinImpuesto { get; private set; }
        public decimal HuiPriceSinImpuesto { get; private set; }
        public decimal SalePriceTotal { get; private set; }
        public decimal HuiPriceTotal { get; private set; }

        public static TemplatePriceValues From(Product product)
        {
            // A null product gives all-zero prices instead of throwing.
            if (product == null) return new TemplatePriceValues();

            // Example: original 10, sale 8, hui 6, count 3 gives SingleDiscount 20, BulkDiscount
            // 25, both save amounts 2, sale without tax 8 / 1.21 = 6.61, hui without tax 4.96, and
            // totals 24 and 18. Math.Round on decimals rounds halves to even, so an exact 12.5 %
            // shows as 12.
            decimal original = product.LastPrice, sale = product.SalePrice, hui = product.HuiPrice;
            int count = product.HuiCount;
            return new TemplatePriceValues
            {
                OriginalPrice = original,
                SalePrice = sale,
                HuiPrice = hui,
                HuiCount = count,
                SingleDiscount = original > 0 && sale > 0 ? Math.Round((original - sale) / original * 100m) : 0,
                BulkDiscount = sale > 0 && hui > 0 ? Math.Round((sale - hui) / sale * 100m) : 0,
                SingleSaveAmount = original - sale,
                BulkSaveAmount = sale - hui,
                SalePriceSinImpuesto = Math.Round(sale / 1.21m, 2),
                HuiPriceSinImpuesto = Math.Round(hui / 1.21m, 2),
                SalePriceTotal = sale * count,
                HuiPriceTotal = hui * count
            };
        }
    }
}
