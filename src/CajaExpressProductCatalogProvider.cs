using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    /// <summary>
    /// Catalogue provider over a Caja Express POS's presentation API. The endpoint comes from the
    /// profile; the connection test checks the API version and, when the profile names an
    /// expected server instance, that this server answers.
    /// </summary>
    public sealed class CajaExpressProductCatalogProvider : IProductCatalogProvider
    {
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        private readonly CajaExpressPresentationClient _client;

        public CajaExpressProductCatalogProvider(SourceProfile profile, HttpClient httpClient)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            // A blank endpoint (no host found, dialog cancelled) leaves no client: the connection
            // test and loads report it. A malformed one throws here (UriFormatException).
            _client = string.IsNullOrWhiteSpace(profile.Endpoint)
                ? null
                : new CajaExpressPresentationClient(
                    CajaExpressPresentationClient.NormalizeBaseUri(profile.Endpoint),
                    httpClient ?? SharedHttpClient);
        }

        private CajaExpressPresentationClient Client
            => _client ?? throw new CajaPresentationException("Caja Express 地址为空。");

        public SourceProfile Profile { get; }
        // The POS is the live source; its products are not kept in the LAN LiteDB cache.
        public bool SupportsLanCatalogCache => false;
        public string LegacyImageConnectionString => null;
        /// <summary>Set by a successful connection test when the server names its instance.</summary>
        public CajaServerIdentity VerifiedIdentity { get; private set; }

        public async Task<IReadOnlyList<Product>> GetAllProductsAsync()
        {
            var products = await Client.GetProductsAsync(CancellationToken.None).ConfigureAwait(false)
                           ?? new List<Product>();
            foreach (var p in products)
            {
                p.SourceType = ProductSourceType.CajaExpress;
                p.QuantityTiers = p.QuantityTiers ?? new List<QuantityTier>();
                p.HasPromotion = p.PrimaryPromotion != null || p.QuantityTiers.Count > 0;
            }
            return products;
        }

        /// <summary>
        /// Loads the whole catalogue for each lookup, as the offline provider does; a blank barcode
        /// returns null.
        /// </summary>
        public Product GetByBarcode(string barcode)
            => string.IsNullOrWhiteSpace(barcode)
                ? null
                : GetAllProductsAsync().GetAwaiter().GetResult()
                    .FirstOrDefault(p => string.Equals(p.Barcode, barcode.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Caja products carry their image as ImageUrl, so this is GetByBarcode.</summary>
        public Product GetProductWithImageByBarcode(string barcode) => GetByBarcode(barcode);

        public async Task<ProductCatalogSnapshot> GetSnapshotAsync()
            => ProductCatalogSnapshot.From(await GetAllProductsAsync().ConfigureAwait(false));

        public async Task<ProductCatalogConnectionResult> TestConnectionAsync(int timeoutSeconds)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                try
                {
                    var info = await Client.GetServerInfoAsync(timeout.Token).ConfigureAwait(false);
                    if (info == null || info.ApiVersion != CajaExpressPresentationClient.SupportedApiVersion)
                        return Failed("UNSUPPORTED_API_VERSION: 服务器 API 版本 " + info?.ApiVersion + "，本程序支持 " + CajaExpressPresentationClient.SupportedApiVersion);
                    if (!string.IsNullOrWhiteSpace(Profile.ExpectedServerInstanceId)
                        && !string.Equals(Profile.ExpectedServerInstanceId, info.ServerInstanceId, StringComparison.OrdinalIgnoreCase))
                        return Failed("SERVER_INSTANCE_MISMATCH: 该地址上的 Caja Express 不是已绑定的主机。");
                    if (!string.IsNullOrWhiteSpace(info.ServerInstanceId))
                        VerifiedIdentity = info;
                    return new ProductCatalogConnectionResult { Success = true };
                }
                catch (OperationCanceledException)
                {
                    return new ProductCatalogConnectionResult
                    {
                        TimedOut = true,
                        Error = string.Format("连接超过 {0} 秒未响应", timeoutSeconds)
                    };
                }
                catch (CajaPresentationException ex)
                {
                    return Failed(ex.Message);
                }
            }
        }

        private static ProductCatalogConnectionResult Failed(string error)
            => new ProductCatalogConnectionResult { Success = false, Error = error };
    }
}
