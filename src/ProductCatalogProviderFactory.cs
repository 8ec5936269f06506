/*
 * Maps a source profile to its catalog provider by source type. It rejects a null or disabled
 * profile, and any unknown type, before constructing anything.
 */
using System;

namespace WPFPasterEditor
{
    public sealed class ProductCatalogProviderFactory : IProductCatalogProviderFactory
    {
        public IProductCatalogProvider Create(SourceProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            // A disabled profile throws instead of returning null, so callers never get a provider
            // for it.
            if (!profile.IsEnabled)
                throw new InvalidOperationException("商品数据源已禁用。");
            switch (profile.SourceType)
            {
                case ProductSourceType.LegacySql2000:
                    return new LegacySql2000ProductCatalogProvider(profile);
                case ProductSourceType.PrinoroOffline:
                    // Passes null as the second argument, unlike discovery, which passes its
                    // HttpClient to the Caja Express provider.
                    return new PrinoroOfflineProductCatalogProvider(profile, null);
                case ProductSourceType.CajaExpress:
                    return new CajaExpressProductCatalogProvider(profile, null);
                default:
                    throw new InvalidOperationException("商品数据源配置无效。");
            }
        }
    }
}
