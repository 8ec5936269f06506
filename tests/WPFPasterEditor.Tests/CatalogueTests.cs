/*
 * Exercises the product catalogue sources end to end through ProductCatalogProviderFactory: the
 * legacy SQL provider against a database on loopback, the LiteDB product cache, and the
 * CajaExpress provider against an in-process CajaExpressStub found by UDP discovery. Each source
 * test builds a SourceProfile with Profile, asks the factory for a provider, checks
 * TestConnectionAsync first, then reads products by barcode and as a snapshot. The expected
 * counts, prices and update times come from the data those sources serve, so changing that data
 * means changing these assertions. The error tests check that failures come back as results or
 * messages, not as unexpected exceptions.
 */
using Xunit;

namespace WPFPasterEditor.Tests;

/// <summary>
/// Catalogue sources as the program builds them: ProductCatalogProviderFactory over a SourceProfile.
/// The legacy SQL tests need the MS2011 stand-in that .ci/run sets up (see README).
/// </summary>
public class CatalogueTests
{
    private static readonly ProductCatalogProviderFactory Factory = new ProductCatalogProviderFactory();

    /// <summary>
    /// Only the source type and the endpoint vary between tests; an empty endpoint is passed
    /// through unchanged to reach the blank-address error.
    /// </summary>
    private static SourceProfile Profile(ProductSourceType type, string endpoint)
        => new SourceProfile { ProfileId = "test", SourceType = type, DisplayName = endpoint, Endpoint = endpoint };

    [Fact]
    public async Task LegacySql_LoadsProductsWithUnitCategoryTiersAndImage()
    {
        var provider = Factory.Create(Profile(ProductSourceType.LegacySql2000, "127.0.0.1"));
        var connection = await provider.TestConnectionAsync(5);
        // The connection is asserted first, so a missing server fails here with its error text
        // instead of with a null reference further down.
        Assert.True(connection.Success, "MS2011 stand-in (run .ci/run): " + connection.Error);

        // GetAllProductsAsync is left out: DbHelper.GetAllProducts records its timing through
        // PerformanceDiagnostics.Record, whose body reads a WPF Dispatcher, which Linux lacks.
        var water = provider.GetByBarcode("6901234567890");
        Assert.Equal(("瓶", "饮料", 2.50m, 6), (water.Unit, water.TypeName, water.SalePrice, water.HuiCount));
        // This barcode covers the empty cases: Unit is expected as an empty string, not null, and
        // HuiPrice as 0.
        Assert.Equal(("", 0m), (provider.GetByBarcode("6900000000001").Unit, provider.GetByBarcode("6900000000001").HuiPrice));
        var snapshot = await provider.GetSnapshotAsync();
        // The snapshot is compared by row count and by the newest update time, so any extra or
        // touched row in the source breaks this line.
        Assert.Equal((3, new DateTime(2026, 3, 2, 11, 30, 0)), (snapshot.Count, snapshot.MaxUpdateTime));

        var withImage = provider.GetProductWithImageByBarcode("6901234567890");
        Assert.True(withImage.HasLanImage);
        Assert.Equal(new byte[] { 0xff, 0xd8, 0xff, 0xe0, 0x00, 0x10, 0x4a, 0x46, 0x49, 0x46, 0x00 }, withImage.ImageData);
        // Tiers are compared in order as (count, price) pairs: 3 for 6.00, then 6 for 11.00.
        Assert.Equal(new[] { (3, 6.00m), (6, 11.00m) }, withImage.PromotionTiers.Select(t => (t.Count, t.Price)));
    }

    [Fact]
    public async Task LegacySql_ConnectionTest_FailsWithMessage_WhenServerDoesNotAnswer()
    {
        // The connection test must come back unsuccessful within its timeout argument of 5 and
        // carry a message, instead of throwing.
        var result = await Factory.Create(Profile(ProductSourceType.LegacySql2000, "127.0.0.2")).TestConnectionAsync(5);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
    }

    [Fact]
    public void LiteDbCache_ReplaceFromLan_ThenReadsBack_WithTheRuntimePassword()
    {
        // SetSecrets supplies the runtime secrets, including the LiteDB password the cache opens
        // its file with; the end of the test swaps that password.
        TestEnv.SetSecrets();
        string path = Path.Combine(TestEnv.TempDir(), "SolteTiaData.db");
        var cache = new LiteDbProductService(path);
        cache.ReplaceFromLan(new List<Product>
        {
            new Product { Barcode = "A1", Name = "Agua", SalePrice = 10m, PromotionTiers = { new PromotionTier { Count = 2, Price = 18m } } },
            new Product { Barcode = "B2", Name = "Pan", SalePrice = 5m }
        });
        Assert.Equal(new[] { "A1", "B2" }, cache.GetAllProducts().Select(p => p.Barcode).OrderBy(b => b));
        Assert.Equal(18m, cache.GetProductsFast().Single(p => p.Barcode == "A1").PromotionTiers.Single().Price);

        // A later sync replaces the cache: changed prices win, products gone from the LAN go.
        cache.ReplaceFromLan(new List<Product> { new Product { Barcode = "A1", Name = "Agua", SalePrice = 12m } });
        Assert.Equal(12m, cache.GetAllProducts().Single().SalePrice);

        // A sync that fails halfway (the same new barcode twice) leaves the cache as it was.
        Assert.ThrowsAny<Exception>(() => cache.ReplaceFromLan(new List<Product> { new Product { Barcode = "C3", Name = "Sal" }, new Product { Barcode = "C3", Name = "Sal" } }));
        Assert.Equal(12m, cache.GetAllProducts().Single().SalePrice);

        TestEnv.SetSecrets(liteDbPassword: "another-password");
        // After the password changes, the same cache instance is expected to return an empty list,
        // not throw, so an unreadable cache looks empty.
        Assert.Empty(cache.GetAllProducts());
    }

    [Fact]
    public async Task CajaExpress_DiscoveredOnLoopback_ThenConnectsAndLoads()
    {
        Environment.SetEnvironmentVariable("WPFPASTER_CAJA_DISCOVERY_ADDRESS", "127.0.0.1");
        // No API port is given, so the stub picks a free one; the test reads it back from
        // stub.ApiPort.
        using var stub = new CajaExpressStub.CajaExpressStub(Path.Combine(AppContext.BaseDirectory, "products.json"));

        // Assert.Single both checks that exactly one verified host answered within the 500
        // argument and returns that host.
        var host = Assert.Single(await new CajaExpressDiscoveryService().DiscoverVerifiedAsync(500));
        // The stub sends ServerInstanceId only from its info endpoint, so a match shows that the
        // host was queried over HTTP, not just heard over UDP.
        Assert.Equal(("http://127.0.0.1:" + stub.ApiPort, stub.ServerInstanceId), (host.Endpoint, host.ServerInstanceId));

        // The cast gives access to VerifiedIdentity, which is read after the connection test
        // below.
        var provider = (CajaExpressProductCatalogProvider)Factory.Create(Profile(ProductSourceType.CajaExpress, host.Endpoint));
        Assert.True((await provider.TestConnectionAsync(5)).Success);
        Assert.Equal(stub.ServerInstanceId, provider.VerifiedIdentity.ServerInstanceId);

        var snapshot = await provider.GetSnapshotAsync();
        Assert.Equal((2, new DateTime(2026, 4, 2, 9, 30, 0)), (snapshot.Count, snapshot.MaxUpdateTime));
        var cola = provider.GetByBarcode("7501000000017");
        Assert.Equal(ProductSourceType.CajaExpress, cola.SourceType);
        // CashPrice, FamilyName, the promotion headline and the tier total all come from the
        // stub's products.json, so they change with that file.
        Assert.Equal((17.50m, "Refrescos", "3 x $50", 50.00m), (cola.CashPrice, cola.FamilyName, cola.PrimaryPromotion.Headline, cola.QuantityTiers.Single().TotalPrice));
        Assert.True(cola.HasPromotion);
    }

    [Fact]
    public async Task CajaExpress_ConnectionTest_ReportsErrors_WithoutThrowing()
    {
        Environment.SetEnvironmentVariable("WPFPASTER_CAJA_DISCOVERY_ADDRESS", "127.0.0.1");
        using var stub = new CajaExpressStub.CajaExpressStub(Path.Combine(AppContext.BaseDirectory, "products.json"));

        // The port is 1, or 2 if the stub happened to get port 1, so it always differs from the
        // API port and the connection test must fail with an error.
        var wrongPort = await Factory.Create(Profile(ProductSourceType.CajaExpress, "127.0.0.1:" + (stub.ApiPort == 1 ? 2 : 1))).TestConnectionAsync(5);
        Assert.False(wrongPort.Success);
        Assert.False(string.IsNullOrWhiteSpace(wrongPort.Error));

        // No host found and the dialog cancelled: the profile has no address.
        var blank = Factory.Create(Profile(ProductSourceType.CajaExpress, ""));
        // A blank address comes back in Error from TestConnectionAsync but is thrown as
        // CajaPresentationException by GetAllProductsAsync, and both carry the same text.
        Assert.Contains("地址为空", (await blank.TestConnectionAsync(5)).Error);
        Assert.Contains("地址为空", (await Assert.ThrowsAsync<CajaPresentationException>(() => blank.GetAllProductsAsync())).Message);

        var otherServer = Profile(ProductSourceType.CajaExpress, "127.0.0.1:" + stub.ApiPort);
        // The right server with an unexpected ExpectedServerInstanceId must be refused, because
        // the stub reports its own generated id.
        otherServer.ExpectedServerInstanceId = "another-server";
        Assert.False((await Factory.Create(otherServer).TestConnectionAsync(5)).Success);

        // Raising ApiVersion on the running stub changes its info answer at once: the provider
        // reports UNSUPPORTED_API_VERSION, and discovery drops the host but sets
        // FoundIncompatibleVersion.
        stub.ApiVersion = 2;
        var newer = await Factory.Create(Profile(ProductSourceType.CajaExpress, "127.0.0.1:" + stub.ApiPort)).TestConnectionAsync(5);
        Assert.StartsWith("UNSUPPORTED_API_VERSION", newer.Error);
        var discovery = new CajaExpressDiscoveryService();
        Assert.Empty(await discovery.DiscoverVerifiedAsync(500));
        Assert.True(discovery.FoundIncompatibleVersion);
    }
}
