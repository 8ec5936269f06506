/*
 * Covers template assets: exporting a template with its layout memory into an encrypted .tpl
 * package and importing it back, copying a built-in template to a user template and deleting that
 * copy, and finding which placeholders a product source can fill. Memory builds one layout memory
 * with one element, one media entry and one text field, so each test can check that every part
 * survives the round trip. Files live under a scratch folder from TestEnv.TempDir, with the HTML
 * in its Templates subfolder and the layout memory found from the scratch folder and the template
 * path.
 */
using System.Text.Json;
using Xunit;

namespace WPFPasterEditor.Tests;

public class TemplateTests
{
    /// <summary>
    /// The HTML mixes the indexed fields productName1 and salePrice1 with cashPrice and
    /// promotionHeadline, which the field analysis below lists separately.
    /// </summary>
    private const string Html = "<html><div>{{productName1}}</div><b>{{salePrice1}}</b><i>{{cashPrice}}</i><p>{{promotionHeadline}}</p></html>";

    private static TemplateLayoutMemory Memory() => new TemplateLayoutMemory
    {
        Version = 2,
        TemplateFile = "PrecioNormal_A.html",
        PageSize = 4,
        Elements = { new TemplateLayoutElementMemory { Key = "salePrice", Index = 1, X = 12.5, Y = -3, Scale = 1.2, Z = 5, FontPt = 48 } },
        Media = { new TemplateLayoutMediaMemory { Key = "freeImage1", BaseKey = "freeImage", X = 4, Scale = 0.5, Z = 20 } },
        TextFields = { new TemplateCustomTextMemory { Key = "shop.title", Value = "Oferta" } }
    };

    [Fact]
    public void TemplatePackage_ExportedEncrypted_ImportsWithItsLayoutMemory()
    {
        TestEnv.SetSecrets();
        string dir = TestEnv.TempDir(), templates = Path.Combine(dir, "Templates");
        Directory.CreateDirectory(templates);
        string source = Path.Combine(templates, "PrecioNormal_A.html");
        File.WriteAllText(source, Html);
        string tpl = Path.Combine(dir, "out", "A.tpl");

        TemplateAssetLifecycle.ExportTemplate(source, tpl, JsonSerializer.Serialize(Memory()), null);
        // The package must not show a placeholder name in plain text, which checks that the HTML
        // went in encrypted.
        Assert.DoesNotContain("productName", File.ReadAllText(tpl));

        var result = TemplateAssetLifecycle.ImportTemplate(tpl, templates, dir);
        Assert.False(result.UsedLegacyHtmlOnlyFormat);
        Assert.True(result.HadLayoutMemory);
        // An imported template lands under UserTemplates, with a path relative to the Templates
        // folder.
        Assert.StartsWith("UserTemplates", result.ImportedTemplatePath);
        Assert.Equal(Html, File.ReadAllText(Path.Combine(templates, result.ImportedTemplatePath)));
        // The HTML uses cashPrice and promotionHeadline, and import is expected to mark it
        // CajaExpressSpecific.
        Assert.Equal("CajaExpressSpecific", result.Metadata.SourceCompatibility);

        var memory = JsonSerializer.Deserialize<TemplateLayoutMemory>(TemplateAssetLifecycle.ReadLayoutMemoryJson(dir, result.ImportedTemplatePath));
        // Import rewrites TemplateFile and TemplateId in the stored memory to the new path and id,
        // while the element, media and text values come through unchanged.
        Assert.Equal(result.ImportedTemplatePath, memory.TemplateFile);
        Assert.Equal(result.Metadata.TemplateId, memory.TemplateId);
        Assert.Equal(48, memory.Elements.Single().FontPt);
        Assert.Equal("freeImage", memory.Media.Single().BaseKey);
        Assert.Equal("Oferta", memory.TextFields.Single().Value);
    }

    [Fact]
    public void UserTemplate_CopiedWithLayoutMemory_ThenDeleted_BuiltInsCannotBe()
    {
        string dir = TestEnv.TempDir(), templates = Path.Combine(dir, "Templates");
        Directory.CreateDirectory(templates);
        File.WriteAllText(Path.Combine(templates, "PrecioNormal_A.html"), Html);
        // Layout memory for the built-in template is written first, so the copy has a memory to
        // take over.
        string oldMemory = TemplateAssetLifecycle.GetLayoutMemoryPath(dir, "PrecioNormal_A.html");
        Directory.CreateDirectory(Path.GetDirectoryName(oldMemory));
        File.WriteAllText(oldMemory, JsonSerializer.Serialize(Memory()));

        string copy = TemplateAssetLifecycle.CopyToUserTemplate(templates, "PrecioNormal_A.html", dir);
        string copyPath = Path.Combine(templates, copy);
        // The copy is named My_ plus the source file name, inside UserTemplates.
        Assert.Equal(Path.Combine("UserTemplates", "My_PrecioNormal_A.html"), copy);
        Assert.Equal(Html, File.ReadAllText(copyPath));
        Assert.False(TemplateAssetLifecycle.LoadMetadata(copyPath).IsBuiltIn);
        var memory = JsonSerializer.Deserialize<TemplateLayoutMemory>(TemplateAssetLifecycle.ReadLayoutMemoryJson(dir, copy));
        Assert.Equal(copy, memory.TemplateFile);
        Assert.Equal(12.5, memory.Elements.Single().X);

        // Deleting a built-in template throws; deleting the copy removes its HTML, its metadata
        // file and its layout memory, but leaves the built-in template's memory in place.
        Assert.Throws<InvalidOperationException>(() => TemplateAssetLifecycle.DeleteUserTemplate(templates, "PrecioNormal_A.html", dir));
        TemplateAssetLifecycle.DeleteUserTemplate(templates, copy, dir);
        Assert.False(File.Exists(copyPath));
        Assert.False(File.Exists(TemplateAssetLifecycle.MetadataPath(copyPath)));
        Assert.False(File.Exists(TemplateAssetLifecycle.GetLayoutMemoryPath(dir, copy)));
        Assert.True(File.Exists(oldMemory));
    }

    [Fact]
    public void FieldCatalog_NamesTheFieldsASourceCannotFill()
    {
        // With {{MDSALECOUNT1_}} added, the kind is Mixed and CajaFields lists only cashPrice and
        // promotionHeadline, in that order.
        string html = Html + "{{MDSALECOUNT1_}}";
        var analysis = TemplateFieldCatalog.AnalyzeCompatibility(html);
        Assert.Equal(TemplateCompatibilityKind.Mixed, analysis.Kind);
        Assert.Equal(new[] { "cashPrice", "promotionHeadline" }, analysis.CajaFields);

        var product = new Product { Name = "Leche", SalePrice = 10, CashPrice = 9, SourceType = ProductSourceType.CajaExpress };
        // Under the legacy-source context those two fields are unavailable, so the template is not
        // fully available and is not compatible with that source.
        var legacy = TemplateFieldContext.From(ProductSourceType.LegacySql2000, product);
        var hint = TemplateFieldCatalog.AnalyzeTemplate(html, legacy);
        Assert.False(hint.IsFullyAvailable);
        Assert.Equal(2, hint.UnavailableFieldCount);
        Assert.Equal(new[] { "cashPrice", "promotionHeadline" },
            hint.ReferencedFields.Where(k => TemplateFieldCatalog.GetFieldAvailability(k, legacy).Availability == TemplateFieldAvailability.Unavailable));
        Assert.False(TemplateCategoryResolver.IsCompatible("PrecioNormal_A.html", html, ProductSourceType.LegacySql2000));

        // Under the CajaExpress context nothing is unavailable; one field depends on product data,
        // and because this product has no active promotion the hint warns that promotion fields
        // will be empty.
        var caja = TemplateFieldCatalog.AnalyzeTemplate(html, TemplateFieldContext.From(ProductSourceType.CajaExpress, product));
        Assert.Equal(0, caja.UnavailableFieldCount);
        Assert.Equal(1, caja.DataDependentFieldCount);
        Assert.Equal("当前商品无活动促销，促销字段将为空", caja.PromotionHint);
        Assert.True(TemplateCategoryResolver.IsCompatible("PrecioNormal_A.html", html, ProductSourceType.CajaExpress));
        // The placeholder is matched by key plus index: key MDSALECOUNT1_ with index 2 matches
        // {{MDSALECOUNT1_2}} and is replaced by 3.
        Assert.Equal("<b>3</b>", TemplateFieldCatalog.ReplaceIndexedProductValues("<b>{{MDSALECOUNT1_2}}</b>", 2, new Dictionary<string, string> { ["MDSALECOUNT1_"] = "3" }));
    }
}
