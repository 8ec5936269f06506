/*
 * Covers three standalone pieces: text encryption in CryptoHelper, the date text built for each
 * FechaMode, and the offline product catalogue read from SQLite files that the test writes itself.
 * The catalogue part builds an official database with the full products schema and reads it
 * through the provider by barcode and as a snapshot. It then builds a second file whose table
 * lacks update_date and spec_text, to show that the service still reads that layout.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using Xunit;

namespace WPFPasterEditor.Tests;

public class CoreTests
{
    [Fact]
    public void PosterPackageText_RoundTrips_AndAWrongKeyIsRefused()
    {
        TestEnv.SetSecrets();
        string cipher = CryptoHelper.EncryptText("<html>{{productName}} 价格</html>");
        Assert.Equal("<html>{{productName}} 价格</html>", CryptoHelper.DecryptText(cipher));

        // A wrong key mostly fails on the padding; about one time in 256 the padding happens to
        // pass and the text comes back garbled, never as the template.
        TestEnv.SetSecrets();
        string wrongKeyText = null;
        // A CryptographicException leaves wrongKeyText null, which also passes the next assertion,
        // so both outcomes of a wrong key count as a refusal.
        try { wrongKeyText = CryptoHelper.DecryptText(cipher); } catch (CryptographicException) { }
        Assert.NotEqual("<html>{{productName}} 价格</html>", wrongKeyText);
    }

    [Fact]
    public void FechaText_ForEachMode()
    {
        // DateRange with the flag off gives an empty string; with it on, the end date appears in
        // the text.
        Assert.Equal("", FechaTextFormatter.Format(FechaMode.DateRange, false, "01/01", "31/01", null));
        Assert.Contains("31/01", FechaTextFormatter.Format(FechaMode.DateRange, true, "01/01", "31/01", null));
        Assert.NotEqual("", FechaTextFormatter.Format(FechaMode.UntilStockOut, true, null, null, null));
        Assert.NotEqual("", FechaTextFormatter.Format(FechaMode.TodayOnly, true, null, null, null));
        // CustomText must come back without the HTML tags and without the {{...}} placeholder
        // syntax of the input.
        string custom = FechaTextFormatter.Format(FechaMode.CustomText, true, null, null, "<b>{{x}}</b>");
        Assert.DoesNotContain("<b>", custom);
        Assert.DoesNotContain("{{", custom);
        // ParseMode maps the enum name back to its value.
        Assert.Equal(FechaMode.CustomText, FechaTextFormatter.ParseMode("CustomText"));
    }

    [Fact]
    public async Task PrinoroCatalogue_ReturnsProductsWithPriceSpecAndCategory()
    {
        string dir = TestEnv.TempDir();
        string official = Path.Combine(dir, PrinoroProductService.DatabaseFileName);
        using (var conn = new SQLiteConnection($"Data Source={official}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The schema matches the columns the service reads: spec_value with spec_unit, or
            // spec_text, give the size, and category becomes TypeName.
            cmd.CommandText = @"CREATE TABLE products (barcode TEXT PRIMARY KEY, normalized_name TEXT NOT NULL, spec_value REAL,
                spec_unit TEXT, price REAL NOT NULL DEFAULT 0, category TEXT NOT NULL DEFAULT 'sin_clasificar', source TEXT NOT NULL,
                updated_at TEXT NOT NULL, update_date TEXT, spec_text TEXT);
                INSERT INTO products VALUES ('7501000111', 'Leche entera', 1, 'L', 25.5, 'lacteos', 'OFFICIAL', '2026-01-02T03:04:05Z', NULL, NULL);
                INSERT INTO products VALUES ('7501000222', 'Arroz', NULL, NULL, 18, 'abarrotes', 'OFFICIAL', '2026-01-01T00:00:00Z', NULL, '900 g');";
            cmd.ExecuteNonQuery();
        }

        var provider = new PrinoroOfflineProductCatalogProvider(
            new SourceProfile { SourceType = ProductSourceType.PrinoroOffline },
            new PrinoroProductService(official, Path.Combine(dir, PrinoroProductService.UserDatabaseFileName)));

        var products = await provider.GetAllProductsAsync();
        Assert.Equal(2, products.Count);
        // The barcode is passed with spaces around it; the lookup is expected to trim it before
        // matching.
        var leche = provider.GetByBarcode(" 7501000111 ");
        Assert.Equal(25.5m, leche.SalePrice);
        // spec_value 1 and spec_unit L join with no space into "1L"; a row with only spec_text, as
        // checked next, shows that text unchanged.
        Assert.Equal("1L", leche.SpecificationDisplay);
        Assert.Equal("lacteos", leche.TypeName);
        Assert.Equal("900 g", provider.GetByBarcode("7501000222").SpecDisplay);
        Assert.Equal(2, (await provider.GetSnapshotAsync()).Count);

        // An older official file whose products table has no update_date is read as well.
        string olderDir = TestEnv.TempDir();
        string older = Path.Combine(olderDir, PrinoroProductService.DatabaseFileName);
        using (var conn = new SQLiteConnection($"Data Source={older}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"CREATE TABLE products (barcode TEXT PRIMARY KEY, normalized_name TEXT NOT NULL, spec_value REAL,
                spec_unit TEXT, price REAL NOT NULL DEFAULT 0, category TEXT NOT NULL DEFAULT 'sin_clasificar', source TEXT NOT NULL,
                updated_at TEXT NOT NULL);
                INSERT INTO products VALUES ('7501000333', 'Frijol', 1, 'kg', 30, 'abarrotes', 'OFFICIAL', '2025-05-05T00:00:00Z');";
            cmd.ExecuteNonQuery();
        }
        // The user database path is in a fresh folder, so only the older official file supplies
        // rows here.
        var olderService = new PrinoroProductService(older, Path.Combine(olderDir, PrinoroProductService.UserDatabaseFileName));
        Assert.Equal("7501000333", olderService.GetAllProducts().Single().Barcode);
    }
}
