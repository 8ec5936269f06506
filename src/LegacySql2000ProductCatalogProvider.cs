/*
 * Adapts the synchronous DbHelper database routines to the catalog provider interface. Every call
 * uses one connection string that is resolved once from the profile. The async members push the
 * blocking database work onto the thread pool, while the barcode lookups block the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    public sealed class LegacySql2000ProductCatalogProvider : IProductCatalogProvider
    {
        public LegacySql2000ProductCatalogProvider(SourceProfile profile)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            // Uses the first non-null value among Endpoint, NodeCode and DisplayName. An empty
            // string is non-null, so it still wins over the later fields.
            LegacyImageConnectionString = DbHelper.GetConnectionString(profile.Endpoint ?? profile.NodeCode ?? profile.DisplayName);
        }

        public SourceProfile Profile { get; }
        public bool SupportsLanCatalogCache => true;
        public string LegacyImageConnectionString { get; }

        public async Task<IReadOnlyList<Product>> GetAllProductsAsync()
            => await Task.Run(() => DbHelper.GetAllProducts(LegacyImageConnectionString));

        public Product GetByBarcode(string barcode)
            => DbHelper.GetProductByBarcode(barcode, LegacyImageConnectionString);

        public Product GetProductWithImageByBarcode(string barcode)
            => DbHelper.GetProductWithImageByBarcode(barcode, LegacyImageConnectionString);

        public async Task<ProductCatalogSnapshot> GetSnapshotAsync()
            => await Task.Run(() =>
            {
                // Count and newest update time come from two separate DbHelper calls inside one
                // background task.
                return new ProductCatalogSnapshot
                {
                    Count = DbHelper.GetProductCount(LegacyImageConnectionString),
                    MaxUpdateTime = DbHelper.GetMaxUpdateTime(LegacyImageConnectionString)
                };
            });

        public async Task<ProductCatalogConnectionResult> TestConnectionAsync(int timeoutSeconds)
        {
            var result = await DbHelper.TestConnectionAsync(
                LegacyImageConnectionString,
                timeoutSeconds);
            // Copies only the three status fields into the interface's own result type.
            return new ProductCatalogConnectionResult
            {
                Success = result.Success,
                TimedOut = result.TimedOut,
                Error = result.Error
            };
        }
    }
}
