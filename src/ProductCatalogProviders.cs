/*
 * Defines the product source kinds and the contract each catalog source implements. Bulk loads,
 * snapshots and connection tests are asynchronous, while barcode lookups are synchronous. A
 * factory builds one provider per SourceProfile.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    /// <summary>
    /// Unknown is zero, so an unset source type reads Unknown.
    /// </summary>
    public enum ProductSourceType
    {
        Unknown,
        LegacySql2000,
        PrinoroOffline,
        CajaExpress
    }

    public interface IProductCatalogProvider
    {
        SourceProfile Profile { get; }
        bool SupportsLanCatalogCache { get; }
        string LegacyImageConnectionString { get; }
        Task<IReadOnlyList<Product>> GetAllProductsAsync();
        Product GetByBarcode(string barcode);
        Product GetProductWithImageByBarcode(string barcode);
        Task<ProductCatalogSnapshot> GetSnapshotAsync();
        Task<ProductCatalogConnectionResult> TestConnectionAsync(int timeoutSeconds);
    }

    public interface IProductCatalogProviderFactory
    {
        IProductCatalogProvider Create(SourceProfile profile);
    }
}
