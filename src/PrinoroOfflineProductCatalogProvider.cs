/*
 * Serves the product catalog for an offline source by passing every read to a
 * PrinoroProductService, and reports the source as always reachable, with no LAN cache and no
 * legacy image connection. Each barcode lookup reloads the full product list from the service and
 * scans it, so results always reflect the service's current state.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    public sealed class PrinoroOfflineProductCatalogProvider : IProductCatalogProvider
    {
        private readonly PrinoroProductService _service;
        public PrinoroOfflineProductCatalogProvider(SourceProfile profile, PrinoroProductService service = null)
        {
            Profile = profile ?? throw new ArgumentNullException("profile");
            // A caller may pass its own service instance; otherwise a default one is built here.
            _service = service ?? new PrinoroProductService();
        }
        public SourceProfile Profile { get; }
        // 逸辰离线模式使用 LiteDB 图片库作为真相源。
        // 不能让历史 LAN 缓存反过来屏蔽本机真实图片状态。
        public bool SupportsLanCatalogCache { get { return false; } }
        public string LegacyImageConnectionString { get { return null; } }
        public async Task<IReadOnlyList<Product>> GetAllProductsAsync() { return await Task.Run(() => _service.GetAllProducts()); }
        /// <summary>
        /// A blank barcode returns null without calling the service; otherwise the input is trimmed
        /// and compared case-insensitively with each product's barcode, and the first match wins,
        /// e.g. ' ab12 ' finds 'AB12'.
        /// </summary>
        public Product GetByBarcode(string barcode) { return string.IsNullOrWhiteSpace(barcode) ? null : _service.GetAllProducts().FirstOrDefault(p => string.Equals(p.Barcode, barcode.Trim(), StringComparison.OrdinalIgnoreCase)); }
        public Product GetProductWithImageByBarcode(string barcode) { return GetByBarcode(barcode); }
        public async Task<ProductCatalogSnapshot> GetSnapshotAsync() { return ProductCatalogSnapshot.From(await GetAllProductsAsync()); }
        /// <summary>
        /// Reports success at once without any check; timeoutSeconds is not used.
        /// </summary>
        public Task<ProductCatalogConnectionResult> TestConnectionAsync(int timeoutSeconds) { return Task.FromResult(new ProductCatalogConnectionResult { Success = true }); }
    }
}
