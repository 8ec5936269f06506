/*
 * Tests the product image path from end to end, with every input built from the same synthetic
 * red-ellipse PNG. The first test runs that PNG through the pipeline and the cache managers. It
 * checks the transparent WebP cutout, cache hits, rewrites, manual overrides, statistics and
 * size-limit cleanup. The second test runs the replace service against a loopback server and a
 * scratch image database, checking stored bytes, the write and upload counters, and refusal of
 * bytes that are not an image. It sets a static database path and an environment variable, which
 * its finally block puts back.
 */
using ImageMagick;
using ImageMagick.Drawing;
using WPFPasterEditor.ImagePipeline;
using Xunit;

namespace WPFPasterEditor.Tests;

public class ImageTests
{
    /// <summary>
    /// Keeps only the most recent report, so the counts can be read once the batch has finished.
    /// </summary>
    private sealed class LastProgress : IProgress<ImageBatchProgress>
    {
        public ImageBatchProgress Last;
        public void Report(ImageBatchProgress value) => Last = value;
    }

    /// <summary>A red ellipse on a white background, as a product photo.</summary>
    private static byte[] ProductPhotoPng()
    {
        using var image = new MagickImage(MagickColors.White, 400, 400);
        // The ellipse is centred at (200,200) with radii 100 and 80 over the full 0 to 360 sweep,
        // so the image centre is red and the corner (0,0) stays white background.
        new Drawables().FillColor(MagickColors.Red).Ellipse(200, 200, 100, 80, 0, 360).Draw(image);
        return image.ToByteArray(MagickFormat.Png);
    }

    [Fact]
    public async Task ProductPhoto_IsCutOutToTransparent_Cached_CountedAndCleanedUp()
    {
        string root = TestEnv.TempDir();
        // This cache root is reused later by a second manager, which cleans out the files this
        // pipeline writes.
        var cache = new ProductImageCacheManager(root, ProductImageCacheManager.DefaultMaxCacheBytes, new ProductImageMemoryCache());
        var pipeline = new ProductImagePipeline(cache, new ProductImageProcessor(), 1, false);
        var request = new ProductImageRequest { Barcode = "7501000111", Origin = ProductImageOrigin.LocalLiteDb };
        byte[] png = ProductPhotoPng();

        // The loader returns the same PNG for any request, so a first request can only come back
        // freshly processed, not as a cache hit.
        var result = (await pipeline.PrepareAsync(new[] { request }, _ => png, null, CancellationToken.None)).Single();
        Assert.Equal(ProductImageState.Processed, result.State);
        Assert.False(result.CacheHit);
        using (var cutout = new MagickImage(result.CacheFilePath))
        {
            Assert.Equal(MagickFormat.WebP, cutout.Format);
            using var pixels = cutout.GetPixels();
            // The corner lies on the white background, which the cutout turns fully transparent
            // (alpha 0). The centre keeps the opaque red of the ellipse: alpha 255, red above 200
            // and green below 60.
            Assert.Equal(0, pixels.GetPixel(0, 0).ToColor().A);
            var centre = pixels.GetPixel((int)cutout.Width / 2, (int)cutout.Height / 2).ToColor();
            Assert.Equal(255, centre.A);
            Assert.True(centre.R > 200 && centre.G < 60);
        }

        // A grayscale photo (one gray channel) is cut out as well.
        using var gray = new MagickImage(png);
        gray.Grayscale();
        var grayRequest = new ProductImageRequest { Barcode = "7501000222", Origin = ProductImageOrigin.LocalLiteDb };
        var grayResult = (await pipeline.PrepareAsync(new[] { grayRequest }, _ => gray.ToByteArray(MagickFormat.Png), null, CancellationToken.None)).Single();
        Assert.Equal(ProductImageState.Processed, grayResult.State);

        // The loader throws if it is called, so this passes only when the repeated barcode and
        // origin are served from the file the first call wrote.
        var again = (await pipeline.PrepareAsync(new[] { request }, _ => throw new InvalidOperationException("not read on a hit"), null, CancellationToken.None)).Single();
        Assert.True(again.CacheHit);
        Assert.Equal(result.CacheFilePath, again.CacheFilePath);

        // A rewrite too big for the memory cache is read back, not the smaller bytes held before it.
        byte[] bigger = File.ReadAllBytes(result.CacheFilePath);
        var memoryTight = new ProductImageCacheManager(TestEnv.TempDir(), ProductImageCacheManager.DefaultMaxCacheBytes, new ProductImageMemoryCache(8, bigger.Length * 2));
        string key = ProductImageCacheManager.BuildCacheKey("7501000333", ProductImageOrigin.LocalLiteDb, false);
        using (var dot = new MagickImage(MagickColors.Red, 1, 1))
            memoryTight.WriteCacheFile(key, 1, dot.ToByteArray(MagickFormat.WebP));
        // Both writes use the same key and the same second argument, so this one replaces the
        // one-pixel WebP, and the read must return the newer bytes.
        memoryTight.WriteCacheFile(key, 1, bigger);
        Assert.True(memoryTight.TryReadBytes(key, 1, out byte[] readBack));
        Assert.Equal(bigger, readBack);

        // A manual replacement wins over the cutout and counts once among the cache hits.
        cache.WriteManualFile(ProductImageCacheManager.BuildCacheKey(request.Barcode, request.Origin, false), bigger);
        var progress = new LastProgress();
        // The loader still returns the PNG, so a Manual state shows that the stored replacement is
        // taken instead of a fresh cutout.
        var manual = (await pipeline.PrepareAsync(new[] { request }, _ => png, progress, CancellationToken.None)).Single();
        Assert.Equal(ProductImageState.Manual, manual.State);
        Assert.Equal(1, progress.Last.CacheHits);

        var stats = pipeline.GetCacheStatistics();
        Assert.True(stats.FileCount >= 1);
        // The first cutout file is still on disk here, so the total must be at least its length.
        Assert.True(stats.TotalBytes >= new FileInfo(result.CacheFilePath).Length);

        // This manager shares the root but has a 1-byte limit, so any non-empty file is over the
        // limit and EnforceLimit must delete every file the statistics counted.
        var tight = new ProductImageCacheManager(root, 1, new ProductImageMemoryCache());
        var cleanup = tight.EnforceLimit();
        Assert.Equal(stats.FileCount, cleanup.RemovedFiles);
        Assert.False(File.Exists(result.CacheFilePath));
        Assert.Equal(0, tight.GetStatistics(1).FileCount);
    }

    [Fact]
    public async Task ReplacedImage_IsStoredAsWebp_UploadIsAllowed_BadBytesAreRefused()
    {
        TestEnv.SetSecrets();
        // The database path and the counters are reset so that the asserted counts come from this
        // test alone.
        ProductImageRepository.DatabasePathOverride = Path.Combine(TestEnv.TempDir(), "images.db");
        ProductImageCloudSync.ResetCounters();
        ProductImageRepository.ResetWriteCounter();
        using var backend = new LoopbackServer();
        // This route is the upload path for the trimmed barcode, answered with an empty JSON
        // object.
        backend.Serve("/storage/v1/object/product-images/7501000222.webp", "{}");
        Environment.SetEnvironmentVariable("WPFPASTER_API_URL", backend.Url);
        try
        {
            // The barcode has surrounding spaces, while the read and the served path use the
            // trimmed form, so the service has to trim it.
            await ProductImageReplaceService.ReplaceFromBytesAsync(" 7501000222 ", ProductPhotoPng());

            byte[] stored = ProductImageRepository.ReadImageBytes("7501000222");
            Assert.NotNull(stored);
            using (var image = new MagickImage(stored))
            {
                Assert.Equal(MagickFormat.WebP, image.Format);
                // The width stays at the source's 400 pixels, so the format is converted without
                // resizing this image.
                Assert.Equal(400u, image.Width);
            }
            // One local write, one sync attempt, none blocked and one upload.
            Assert.Equal(1, ProductImageRepository.LocalWriteCount);
            Assert.Equal(1, ProductImageCloudSync.AttemptCount);
            Assert.Equal(0, ProductImageCloudSync.BlockedCount);
            Assert.Equal(1, ProductImageCloudSync.UploadCount);

            // Five arbitrary bytes do not decode as an image, so the service throws and stores
            // nothing for that barcode.
            await Assert.ThrowsAsync<ImageProcessException>(() =>
                ProductImageReplaceService.ReplaceFromBytesAsync("7501000333", new byte[] { 1, 2, 3, 4, 5 }));
            Assert.Null(ProductImageRepository.ReadImageBytes("7501000333"));
        }
        finally
        {
            // These restore the static state and the environment for other tests.
            Environment.SetEnvironmentVariable("WPFPASTER_API_URL", null);
            ProductImageRepository.DatabasePathOverride = null;
            ProductImageRepository.ResetWriteCounter();
        }
    }
}
