/*
 * Tests the cart-row input parsing of CartItem and the page layout of BatchPrintDocumentBuilder
 * without a window. The builder is given lambdas for its layout and page-size lookups and for
 * rendering, so its paging shows up as plain text.
 */
using System.Globalization;
using Xunit;

namespace WPFPasterEditor.Tests;

public class MainWindowLogicTests
{
    [Fact]
    public void CartPriceBoxes_ParseClearAndKeepManualValues()
    {
        var item = new CartItem { Product = new Product { SalePrice = 10m, HuiPrice = 8m, HuiCount = 2 } };

        // A parsed sale price is written through to the product, recorded as the manual price, and
        // shown normalised: "12.50" becomes 12.5 and displays as "12.5".
        item.SalePriceInput = "12.50";
        Assert.Equal(12.5m, item.Product.SalePrice);
        Assert.Equal(12.5m, item.Product.ManualSalePrice);
        Assert.Equal("12.5", item.SalePriceInput);

        // Text that can't be parsed leaves the previous price unchanged.
        item.SalePriceInput = "abc";
        Assert.Equal(12.5m, item.SalePrice);

        // Under a comma-decimal culture a dot-decimal price keeps its value.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        item.SalePriceInput = "13.5";
        // The culture is restored right after the set, so the assertions and later tests run under
        // the original culture.
        CultureInfo.CurrentCulture = culture;
        Assert.Equal(13.5m, item.SalePrice);
        item.SalePriceInput = "12.50";

        // Whitespace clears the bulk price to 0, and the box then shows empty text, not "0".
        item.HuiPriceInput = " ";
        Assert.Equal(0m, item.HuiPrice);
        Assert.Equal("", item.HuiPriceInput);

        // A negative count is stored as 0 and shown as empty.
        item.HuiCountInput = "-3";
        Assert.Equal(0, item.Product.ManualHuiCount);
        Assert.Equal("", item.HuiCountInput);

        item.OriginalPrice = 121m;
        Assert.Equal(121m, item.Product.OldPrice);
        // The tax-free price uses the 1.21 factor: 121 / 1.21 = 100.
        item.SalePrice = 121m;
        Assert.Equal(100m, item.SalePriceTaxFree);

        // A print count below 1 is raised to 1.
        item.PrintCount = 0;
        Assert.Equal(1, item.PrintCount);
    }

    [Fact]
    public async Task BatchDocument_ExpandsCopiesOfSelectedItemsIntoPages()
    {
        // Every template gets 3 products per page, and the render lambda joins the product count
        // of each page with "|", so the HTML shows the paging.
        var builder = new BatchPrintDocumentBuilder(
            html => new MultiPrintConfig { ProductsPerPage = 3 },
            html => ("A4", false, 210, 297),
            (html, pages, config, size, landscape) => string.Join("|", pages.Select(p => p.Count)));
        var a = new CartItem { Product = new Product { Barcode = "A" }, PrintCount = 4, IsSelected = true };
        var b = new CartItem { Product = new Product { Barcode = "B" }, PrintCount = 3, IsSelected = true };
        var c = new CartItem { Product = new Product { Barcode = "C" }, PrintCount = 2 };

        // Only a and b are selected; their 4 + 3 copies fill pages in order as a a a, a b b, b,
        // which gives "3|3|1".
        var document = await builder.BuildAsync("<html></html>", CartItemCollection.GetSelected(new List<CartItem> { a, b, c }), false, false);

        Assert.Equal("3|3|1", document.Html);
        Assert.Equal(new[] { a, a, a }, document.Pages[0]);
        Assert.Equal(new[] { b }, document.Pages[2]);

        // With no items, both flags false give no pages, but both flags true still give one page.
        Assert.Empty((await builder.BuildAsync("<html></html>", new List<CartItem>(), false, false)).Pages);
        Assert.Single((await builder.BuildAsync("<html></html>", new List<CartItem>(), true, true)).Pages);
    }
}
