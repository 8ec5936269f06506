/*
 * Drives the updater through one ordered scenario against a loopback server. A missing or expired
 * session is refused without any request. A signed-in check then installs templates from a zip and
 * merges a LiteDB product patch into the local database. A repeat check finds everything current,
 * and an app installer that cannot start is offered again. Every step shares the base directory's
 * files, the server routes and the environment variables, so each check depends on what the
 * earlier one installed.
 */
using System.IO.Compression;
using LiteDB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WPFPasterEditor.Tests;

public class UpdateTests
{
    /// <summary>
    /// The _id equals the barcode, so a patch document with the same barcode addresses the same
    /// record as the local one.
    /// </summary>
    private static BsonDocument ProductDoc(string barcode, string name, decimal price) =>
        new BsonDocument { ["_id"] = barcode, ["Barcode"] = barcode, ["Name"] = name, ["SalePrice"] = price };

    [Fact]
    public async Task CheckAndUpdate_InstallsTemplatesAndMergesAProductPatch_OnlyForAnAuthorizedSession()
    {
        TestEnv.SetSecrets();
        // The updater keeps a backup of local_version.json under LocalApplicationData: a scratch one here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnv.TempDir());
        string baseDir = AppContext.BaseDirectory, dbPath = Path.Combine(baseDir, "SolteTiaData.db");
        // Removes the version file, database and templates left by an earlier run, so the update
        // starts from nothing.
        foreach (var f in new[] { "local_version.json", "SolteTiaData.db" }) File.Delete(Path.Combine(baseDir, f));
        if (Directory.Exists(Path.Combine(baseDir, "Templates"))) Directory.Delete(Path.Combine(baseDir, "Templates"), true);

        using var server = new LoopbackServer();
        Environment.SetEnvironmentVariable("WPFPASTER_API_URL", server.Url);
        // The local database and the patch are both opened with the same runtime password.
        string connTail = ";Password=" + RuntimeSecrets.LiteDbPassword;
        using (var db = new LiteDatabase("Filename=" + dbPath + connTail))
            db.GetCollection("products").Insert(ProductDoc("111", "Leche", 20m));
        string patchPath = Path.Combine(TestEnv.TempDir(), "patch.db");
        using (var db = new LiteDatabase("Filename=" + patchPath + connTail))
            db.GetCollection("products").Insert(new[] { ProductDoc("111", "Leche", 25m), ProductDoc("222", "Arroz", 18m) });
        // The route is the manifest's database url plus the patch file: /db/products_8.db.
        server.Routes["/db/products_8.db"] = (200, File.ReadAllBytes(patchPath));
        using (var zipStream = new MemoryStream())
        {
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Templates_19/Oferta.html").Open()))
                w.Write("<html>{{productName}}</html>");
            // The entry sits in a Templates_19 folder, yet Oferta.html is expected directly under
            // Templates, so the top folder is dropped on install.
            server.Routes["/tpl/Templates_19.zip"] = (200, zipStream.ToArray());
        }
        // The manifest offers templates at version 19 and the database at version 8 through a
        // single patch entry, with overwrite set.
        server.Serve("/update.json", $$"""
            {"version":"19","database":{"url":"{{server.Url}}/db","version":"8","target":"SolteTiaData.db","full_version":"7",
              "patches":[{"version":"8","file":"products_8.db"}]},
             "templates":{"url":"{{server.Url}}/tpl","version":"19","file":"Templates_19.zip","overwrite":true} }
            """);
        var updater = new UpdateManager(server.Url + "/update.json");

        var expired = new SessionInfo { UserId = "u1", HardwareId = "AAAA-BBBB-CCCC", LoginToken = "t", ExpireAt = DateTime.UtcNow.AddMinutes(-1) };
        // A null session and one that expired a minute ago must both be refused before any network
        // call, as the empty request log shows.
        foreach (var session in new[] { null, expired })
        {
            var refused = await updater.CheckAndUpdateAsync(null, session);
            Assert.False(refused.TemplatesUpdated || refused.DatabaseUpdated);
        }
        Assert.Empty(server.Requests);
        // Before update.json names the database, the status line looks at the updater's default file.
        Assert.True(WPFPasterEditor.Core.ImageDatabaseVersionService.Refresh().DatabaseFileExists);
        Assert.False(Directory.Exists(Path.Combine(baseDir, "Templates")));

        var signedIn = new SessionInfo { UserId = "u1", HardwareId = "AAAA-BBBB-CCCC", LoginToken = "t", ExpireAt = DateTime.UtcNow.AddDays(30) };
        // A session valid for thirty days is accepted, and both components update.
        var result = await updater.CheckAndUpdateAsync(null, signedIn);
        Assert.Null(result.Error);
        Assert.True(result.TemplatesUpdated && result.DatabaseUpdated);
        Assert.Equal("<html>{{productName}}</html>", File.ReadAllText(Path.Combine(baseDir, "Templates", "Oferta.html")));
        var products = new LiteDbProductService().GetAllProducts().ToDictionary(p => p.Barcode);
        Assert.Equal(25m, products["111"].SalePrice);
        Assert.Equal("Arroz", products["222"].Name);
        var local = JObject.Parse(File.ReadAllText(Path.Combine(baseDir, "local_version.json")));
        // The local version file records the patch's database version 8 and the template version
        // 19.
        Assert.Equal(("8", "19"), ((string)local["Database"], (string)local["Templates"]));

        var again = await updater.CheckAndUpdateAsync(null, signedIn);
        // The local versions now match the manifest, so neither component is offered, and the
        // message reports that all components are current.
        Assert.False(again.HasDatabaseUpdate || again.HasTemplatesUpdate);
        Assert.Equal("所有组件已是最新版本", again.Message);

        // An installer that fails to start leaves the new app version on offer at the next check.
        server.Routes["/app/setup.bin"] = (200, new byte[] { 1, 2, 3 });
        // The manifest now offers only an app version, whose entry is the three-byte download.
        server.Serve("/update.json", $$"""{"version":"19","app":{"url":"{{server.Url}}/app","version":"2.0.0","entry":"setup.bin"} }""");
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", TestEnv.TempDir()); // no program here opens the installer
        try
        {
            // The first check downloads the installer and reports an error because it cannot
            // start. The second check still offers the app, so the failed start was not recorded
            // as installed.
            Assert.NotNull((await updater.CheckAndUpdateAsync(null, signedIn)).Error);
            Assert.True((await updater.CheckAndUpdateAsync(null, signedIn)).HasAppUpdate);
        }
        finally
        {
            // Puts back the original PATH, even if an assert failed.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
