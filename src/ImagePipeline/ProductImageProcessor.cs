/*
 * Removes a light, even background from a product photo and returns a trimmed, transparent WebP
 * together with quality figures and timings. Process decodes and downsizes the image. It stops
 * early when the image already has notable transparency or when its border is not a uniform light
 * colour. Otherwise it runs up to three cutout attempts at different fuzz levels and keeps the
 * best-scoring one. Each attempt flood-fills background from the border, gives back regions
 * reached only through narrow gaps, clears and softens the mask, removes specks, and grades the
 * result against subject bounds estimated beforehand. SourceAnalysis carries the background
 * colour, channel layout and untouched pixel snapshot that every attempt shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ImageMagick;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// The only instance field is the settings object. All per-image state lives in locals and in
    /// the SourceAnalysis, Candidate and CutoutStats objects created during one Process call.
    /// </summary>
    public sealed class ProductImageProcessor
    {
        public const int CurrentProcessVersion = 1;
        /// <summary>
        /// Written into the R, G and B slots of fully cleared pixels, so transparent pixels hold
        /// white colour under zero alpha.
        /// </summary>
        private const byte AlphaChannelOpaque = 255;

        private readonly ProductImageProcessorSettings _settings;

        public ProductImageProcessor()
            : this(null)
        {
        }

        public ProductImageProcessor(ProductImageProcessorSettings settings)
        {
            // A null settings argument falls back to a default-constructed settings object, so
            // _settings is never null.
            _settings = settings ?? new ProductImageProcessorSettings();
        }

        public ProductImageProcessorSettings Settings
        {
            get { return _settings; }
        }

        public int ProcessVersion
        {
            // Read from the settings object, not from CurrentProcessVersion.
            get { return _settings.ProcessVersion; }
        }

        /// <summary>
        /// Throws ArgumentException for null or empty input. Cancellation surfaces as
        /// OperationCanceledException from the checks inside the loops. Every other outcome is
        /// reported through the returned object's Verdict and Reason, and WebpBytes is set only on
        /// paths that reach Finalize.
        /// </summary>
        public ProcessedImage Process(byte[] originalBytes, CancellationToken cancellationToken)
        {
            if (originalBytes == null || originalBytes.Length == 0)
            {
                throw new ArgumentException("原始图片数据为空", "originalBytes");
            }

            Stopwatch total = Stopwatch.StartNew();
            ProcessedImage output = new ProcessedImage();
            // Starts as Failed so every early return below reports failure unless a later step
            // assigns another verdict.
            output.Verdict = ImageQualityVerdict.Failed;

            using (MagickImage original = new MagickImage(originalBytes))
            {
                output.SourceWidth = (int)original.Width;
                output.SourceHeight = (int)original.Height;
                // Measured on the total stopwatch, which was started before decoding, so this is
                // the decode time.
                output.DecodeMs = total.ElapsedMilliseconds;
                if (output.SourceWidth <= 0 || output.SourceHeight <= 0)
                {
                    output.Reason = "SOURCE:图片尺寸无效";
                    return output;
                }

                // Resizing first bounds every buffer allocated later. Converting gray to sRGB lets
                // the red, green and blue channel lookups in AnalyzeSource find a channel. Setting
                // alpha gives the snapshot an alpha slot that the cutout writes into.
                ResizeIfNeeded(original);
                if (original.ColorSpace == ColorSpace.Gray)
                {
                    original.ColorSpace = ColorSpace.sRGB;
                }
                original.Alpha(AlphaOption.Set);

                // An image that already has at least 5% near-transparent pixels skips the cutout
                // entirely. It is finalized as is, after the resize, with fuzz 0 and all ratios
                // fixed at 1.
                if (HasMeaningfulTransparency(original, cancellationToken))
                {
                    output.AlreadyTransparent = true;
                    output.Verdict = ImageQualityVerdict.Good;
                    output.Reason = "ALREADY_TRANSPARENT";
                    output.FuzzUsed = 0;
                    output.SubjectRatio = 1;
                    output.SubjectShrinkRatio = 1;
                    output.FillRatio = 1;
                    return Finalize(original, output, total);
                }

                Stopwatch analyzeWatch = Stopwatch.StartNew();
                // One analysis is shared by every attempt. The base fuzz here only decides how
                // many border pixels count as close to the background average.
                SourceAnalysis analysis = AnalyzeSource(original, _settings.BaseFuzzPercent, cancellationToken);
                analyzeWatch.Stop();
                output.AnalyzeMs = analyzeWatch.ElapsedMilliseconds;
                // A border that is not mostly one light colour returns Failed before any pixel is
                // changed, with no WebP produced.
                if (!analysis.HasUniformBackground)
                {
                    output.Reason = "NO_CLEAN_BACKGROUND:未检测到统一的浅色背景（可能已是复杂背景或已透明），未做任何破坏性处理";
                    return output;
                }

                Candidate best = null;
                try
                {
                    // When BaseFuzzPercent is zero or negative, no attempt runs, best stays null
                    // and the result is CUTOUT_FAILED.
                    double fuzz = _settings.BaseFuzzPercent;
                    bool tryFuzz = fuzz > 0;
                    for (int attempt = 0; attempt < 3 && tryFuzz; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        output.Attempts++;
                        Candidate candidate = TryCutout(original, analysis, fuzz, cancellationToken);
                        if (candidate == null)
                        {
                            break;
                        }
                        // Failed candidates score -1. Every non-failed score is above -1, because
                        // SubjectRatio lies in 0..1 and the base score therefore stays at or above
                        // -0.66. Any non-failed candidate therefore replaces a failed one, and on
                        // an equal score the earlier candidate is kept.
                        if (best == null || candidate.Score > best.Score)
                        {
                            Candidate old = best;
                            best = candidate;
                            // Only one candidate image is kept alive at a time. The replaced best,
                            // or the losing candidate in the else branch, is disposed at once.
                            old?.Image?.Dispose();
                        }
                        else
                        {
                            candidate.Image?.Dispose();
                        }
                        // A Good result ends the search. Otherwise NextFuzz picks the next fuzz
                        // from the failure reason, and a return of 0 ends the loop.
                        if (candidate.Verdict == ImageQualityVerdict.Good)
                        {
                            break;
                        }
                        fuzz = NextFuzz(candidate, fuzz);
                        tryFuzz = fuzz > 0;
                    }

                    if (best == null)
                    {
                        output.Reason = "CUTOUT_FAILED:去背景未产生有效结果";
                        return output;
                    }

                    // Metrics are copied from the best candidate even when its verdict is Failed,
                    // so the caller can see why the cutout was rejected.
                    output.FuzzUsed = best.FuzzPercent;
                    output.SubjectRatio = best.SubjectRatio;
                    output.TransparentRatio = best.TransparentRatio;
                    output.SubjectShrinkRatio = best.ShrinkRatio;
                    output.CutoutMs = best.CutoutMs;
                    output.FillRatio = best.FillRatio;
                    output.Verdict = best.Verdict;
                    output.Reason = best.Reason;
                    output.FloodMs = best.FloodMs;
                    output.RefineMs = best.RefineMs;
                    output.RestoredPixels = best.RestoredPixels;
                    output.GrownMaskPixels = best.GrownMaskPixels;
                    output.EstimatePixels = analysis.EstimatePixels;

                    // A failed best candidate yields no WebP. The finally block below still
                    // disposes its image.
                    if (best.Verdict == ImageQualityVerdict.Failed)
                    {
                        return output;
                    }

                    return Finalize(best.Image, output, total);
                }
                finally
                {
                    // Runs after Finalize has encoded best.Image, and also on every early return
                    // or exception inside the try block.
                    best?.Image?.Dispose();
                }
            }
        }

        /// <summary>
        /// Scales the long edge down to MaxLongEdge, which is never allowed below 64, and keeps the
        /// aspect ratio. For example, 4000x3000 with a limit of 2000 becomes 2000x1500. Images
        /// already within the limit are left untouched.
        /// </summary>
        private void ResizeIfNeeded(IMagickImage<byte> image)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            int maxEdge = Math.Max(64, _settings.MaxLongEdge);
            if (width <= maxEdge && height <= maxEdge)
            {
                return;
            }
            int targetWidth;
            int targetHeight;
            if (width >= height)
            {
                targetWidth = maxEdge;
                // The short side is rounded and clamped to at least 1. For example, 5000x20 with a
                // limit of 2000 gives round(20/5000*2000) = 8.
                targetHeight = Math.Max(1, (int)Math.Round(height / (double)width * maxEdge));
            }
            else
            {
                targetHeight = maxEdge;
                targetWidth = Math.Max(1, (int)Math.Round(width / (double)height * maxEdge));
            }
            image.Resize((uint)targetWidth, (uint)targetHeight);
        }

        /// <summary>
        /// Samples a frame of border pixels to find the average background colour and decide
        /// whether the background is uniform and light. It then stores the pixel snapshot, the
        /// channel offsets and the tolerances that every later step reads, and estimates the
        /// subject bounds.
        /// </summary>
        private SourceAnalysis AnalyzeSource(IMagickImage<byte> image, double fuzzPercent, CancellationToken cancellationToken)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            int total = width * height;
            SourceAnalysis analysis = new SourceAnalysis();
            int channels;
            int redIndex;
            int greenIndex;
            int blueIndex;
            int alphaIndex;
            byte[] values;
            using (IPixelCollection<byte> pixels = image.GetPixels())
            {
                channels = ChannelCount(pixels);
                values = pixels.GetValues();
                redIndex = ChannelIndex(pixels, PixelChannel.Red);
                greenIndex = ChannelIndex(pixels, PixelChannel.Green);
                blueIndex = ChannelIndex(pixels, PixelChannel.Blue);
                // An alpha index of -1 means there is no alpha slot. ApplyBackgroundMask and
                // RefineAlpha then return without changing anything.
                alphaIndex = channels >= 4 ? ChannelIndex(pixels, PixelChannel.Alpha) : -1;
            }

            // The frame is 1/50 of the short side, clamped to 2..14 pixels. For example, 1000x800
            // gives 800/50 = 16, clamped to 14, while 300x200 gives 4.
            int border = Math.Max(2, Math.Min(14, Math.Min(width, height) / 50));
            long sumR = 0;
            long sumG = 0;
            long sumB = 0;
            int borderPixels = 0;
            int lightPixels = 0;
            for (int y = 0; y < height; y++)
            {
                bool edgeY = y < border || y >= height - border;
                for (int x = 0; x < width; x++)
                {
                    // Interior pixels on non-edge rows are skipped by jumping x to the last
                    // interior column. The loop increment then lands on the first right-border
                    // column; with width 100 and border 2, x goes from 2 to 97 and then to 98.
                    if (!edgeY && x >= border && x < width - border)
                    {
                        x = width - border - 1;
                        continue;
                    }
                    int index = (y * width + x) * channels;
                    int r = values[index + redIndex];
                    int g = values[index + greenIndex];
                    int b = values[index + blueIndex];
                    sumR += r;
                    sumG += g;
                    sumB += b;
                    borderPixels++;
                    int min = Math.Min(r, Math.Min(g, b));
                    int max = Math.Max(r, Math.Max(g, b));
                    // A pixel counts as light when every channel is at least 196 and the channels
                    // differ by at most 48. For example, (230,225,210) counts, while (250,200,150)
                    // fails on its minimum.
                    if (min >= 196 && max - min <= 48)
                    {
                        lightPixels++;
                    }
                }
            }
            if (borderPixels == 0)
            {
                return analysis;
            }

            // The background colour is the plain mean of all frame pixels, so a subject that
            // touches the border pulls this mean toward its own colour.
            byte backgroundR = (byte)(sumR / borderPixels);
            byte backgroundG = (byte)(sumG / borderPixels);
            byte backgroundB = (byte)(sumB / borderPixels);
            double tolerance = FuzzToRgbTolerance(fuzzPercent);
            int borderClose = 0;
            // Distance samples are thinned to roughly 4096 or more. For example, 20000 frame
            // pixels give a step of 4 and about 5000 samples; fewer than 8192 frame pixels give a
            // step of 1, so every pixel is sampled.
            int sampleStep = Math.Max(1, borderPixels / 4096);
            List<float> distances = new List<float>(Math.Min(4096, borderPixels / Math.Max(1, sampleStep) + 1));
            int sampleIndex = 0;
            for (int y = 0; y < height; y++)
            {
                bool edgeY = y < border || y >= height - border;
                for (int x = 0; x < width; x++)
                {
                    if (!edgeY && x >= border && x < width - border)
                    {
                        x = width - border - 1;
                        continue;
                    }
                    int index = (y * width + x) * channels;
                    double distance = RgbDistance(values[index + redIndex], values[index + greenIndex], values[index + blueIndex], backgroundR, backgroundG, backgroundB);
                    if (distance <= tolerance)
                    {
                        borderClose++;
                    }
                    if (sampleIndex++ % sampleStep == 0)
                    {
                        distances.Add((float)distance);
                    }
                }
            }

            double borderDeviation = 0;
            if (distances.Count > 0)
            {
                float[] sorted = distances.ToArray();
                Array.Sort(sorted);
                // BorderDeviation is the 90th percentile of the sampled distances. With 5000
                // samples it is the sorted value at index 4500; the index is clamped so a single
                // sample still works.
                borderDeviation = sorted[(int)Math.Min(sorted.Length - 1, Math.Floor(sorted.Length * 0.9))];
            }

            analysis.BorderDeviation = borderDeviation;
            analysis.BackgroundR = backgroundR;
            analysis.BackgroundG = backgroundG;
            analysis.BackgroundB = backgroundB;
            // Snapshot is the array taken from the image before any cutout and is shared by all
            // attempts. TryCutout edits a clone, while RestoreIntrusions and the intrusion check
            // read this array as the original pixels.
            analysis.Snapshot = values;
            analysis.Channels = channels;
            analysis.RedIndex = redIndex;
            analysis.GreenIndex = greenIndex;
            analysis.BlueIndex = blueIndex;
            analysis.AlphaIndex = alphaIndex;
            analysis.EstimateTolerance = FuzzToRgbTolerance(_settings.EstimateTolerancePercent);
            analysis.EdgeStepTolerancePercent = _settings.EdgeStepTolerancePercent;
            analysis.BorderCoverage = (double)borderClose / borderPixels;
            // A uniform background needs at least 35% of frame pixels within the fuzz tolerance of
            // the mean and at least 25% of them light. For example, 40% close but only 20% light
            // fails.
            analysis.HasUniformBackground = analysis.BorderCoverage >= 0.35 && (double)lightPixels / borderPixels >= 0.25;

            EstimateSubjectBounds(analysis, width, height, total, cancellationToken);
            return analysis;
        }

        /// <summary>
        /// Estimates where the subject lies before any cutout. A row or column belongs to the
        /// subject when enough of its pixels differ from the background by more than
        /// EstimateTolerance. The bounding box of such rows and columns and its count of differing
        /// pixels later serve as the reference for the shrink and intrusion checks.
        /// </summary>
        private static void EstimateSubjectBounds(SourceAnalysis analysis, int width, int height, int total, CancellationToken cancellationToken)
        {
            byte[] values = analysis.Snapshot;
            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int alphaIndex = analysis.AlphaIndex;
            double tolerance = Math.Max(1, analysis.EstimateTolerance);

            int[] rowCounts = new int[height];
            int[] columnCounts = new int[width];
            for (int y = 0; y < height; y++)
            {
                if ((y & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int rowBase = y * width;
                int rowCount = 0;
                for (int x = 0; x < width; x++)
                {
                    int index = (rowBase + x) * channels;
                    // An alpha of 8 or below is treated as transparent here, and by the same
                    // threshold throughout the class.
                    if (alphaIndex >= 0 && values[index + alphaIndex] <= 8)
                    {
                        continue;
                    }
                    double distance = RgbDistance(values[index + redIndex], values[index + greenIndex], values[index + blueIndex], analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB);
                    if (distance > tolerance)
                    {
                        rowCount++;
                        columnCounts[x]++;
                    }
                }
                rowCounts[y] = rowCount;
            }

            // A row needs about 1% of the width, and at least 2 pixels, to count. For example,
            // width 800 needs 8 differing pixels in the row; for columns the same rule uses the
            // height.
            int minLineCount = Math.Max(2, (int)Math.Round(width * 0.01));
            int minColumnCount = Math.Max(2, (int)Math.Round(height * 0.01));
            int minY = -1;
            int maxY = -1;
            for (int y = 0; y < height; y++)
            {
                if (rowCounts[y] >= minLineCount)
                {
                    if (minY < 0) minY = y;
                    maxY = y;
                }
            }

            int minX = -1;
            int maxX = -1;
            for (int x = 0; x < width; x++)
            {
                if (columnCounts[x] >= minColumnCount)
                {
                    if (minX < 0) minX = x;
                    maxX = x;
                }
            }
            // When no row or no column qualifies, the estimate fields stay at 0.
            // HasReliableEstimate is then false because EstimatePixels is 0.
            if (minX < 0 || minY < 0)
            {
                return;
            }

            // Only pixels inside the estimated box are counted, so scattered noise outside the
            // qualifying rows and columns does not enter EstimatePixels.
            int estimatePixels = 0;
            for (int y = minY; y <= maxY; y++)
            {
                if ((y & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int rowBase = y * width;
                for (int x = minX; x <= maxX; x++)
                {
                    int index = (rowBase + x) * channels;
                    if (alphaIndex >= 0 && values[index + alphaIndex] <= 8)
                    {
                        continue;
                    }
                    double distance = RgbDistance(values[index + redIndex], values[index + greenIndex], values[index + blueIndex], analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB);
                    if (distance > tolerance)
                    {
                        estimatePixels++;
                    }
                }
            }

            analysis.EstimateMinX = minX;
            analysis.EstimateMinY = minY;
            analysis.EstimateMaxX = maxX;
            analysis.EstimateMaxY = maxY;
            analysis.EstimatePixels = estimatePixels;
            analysis.EstimateRatio = (double)estimatePixels / Math.Max(1, total);
        }

        /// <summary>
        /// Counts pixels with alpha of 8 or below and reports true at 5% or more of the image. For
        /// example, a 1000x1000 image needs 50000 such pixels.
        /// </summary>
        private bool HasMeaningfulTransparency(IMagickImage<byte> image, CancellationToken cancellationToken)
        {
            if (!image.HasAlpha)
            {
                return false;
            }
            int channels;
            byte[] values;
            int alphaIndex;
            using (IPixelCollection<byte> pixels = image.GetPixels())
            {
                channels = ChannelCount(pixels);
                if (channels < 4)
                {
                    return false;
                }
                values = pixels.GetValues();
                alphaIndex = ChannelIndex(pixels, PixelChannel.Alpha);
            }
            int width = (int)image.Width;
            int height = (int)image.Height;
            int transparent = 0;
            int total = width * height;
            for (int index = 0; index < total; index++)
            {
                // Cancellation is polled once every 65536 pixels, starting with the first pixel.
                if ((index & 65535) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (values[index * channels + alphaIndex] <= 8)
                {
                    transparent++;
                }
            }
            return total > 0 && (double)transparent / total >= 0.05;
        }

        /// <summary>
        /// Chooses the fuzz for the next attempt from the failed candidate's reason prefix.
        /// Leftover background moves up to the aggressive level. Lost or shrunk subject steps down
        /// to the gentle level, then to the very gentle level. Returning 0 makes Process stop
        /// trying.
        /// </summary>
        private double NextFuzz(Candidate failed, double usedFuzz)
        {
            string reason = failed.Reason ?? "";
            if (reason.StartsWith("BACKGROUND_REMAINS", StringComparison.OrdinalIgnoreCase))
            {
                // The 0.05 margin treats a fuzz already at or near the aggressive level as tried.
                // Such a candidate returns 0 and the loop ends instead of repeating the same fuzz.
                if (usedFuzz < _settings.AggressiveFuzzPercent - 0.05)
                {
                    return _settings.AggressiveFuzzPercent;
                }
                return 0;
            }
            if (reason.StartsWith("SUBJECT_TOO_SMALL", StringComparison.OrdinalIgnoreCase) ||
                reason.StartsWith("SUBJECT_SHRUNK", StringComparison.OrdinalIgnoreCase) ||
                reason.StartsWith("SUBJECT_INTRUSION", StringComparison.OrdinalIgnoreCase) ||
                reason.StartsWith("SUBJECT_AREA_LOST", StringComparison.OrdinalIgnoreCase))
            {
                // Steps down only while the used fuzz is above each level. If the gentle fuzz were
                // 6 and the very gentle fuzz 3, a shrink at 10 retries at 6, then at 3, then
                // stops.
                if (usedFuzz > _settings.GentleFuzzPercent + 0.05)
                {
                    return _settings.GentleFuzzPercent;
                }
                if (usedFuzz > _settings.VeryGentleFuzzPercent + 0.05)
                {
                    return _settings.VeryGentleFuzzPercent;
                }
                return 0;
            }
            // Every other reason ends the search, including SUBJECT_EMPTY and the downgrade
            // reasons FRAGMENTED and LOW_TRANSPARENCY.
            return 0;
        }

        /// <summary>
        /// Runs one full cutout at the given fuzz on a copy of the image and snapshot. It grows and
        /// applies the background mask, refines alpha, grades the result, and writes the finished
        /// pixels into the copy, which is returned inside the candidate.
        /// </summary>
        private Candidate TryCutout(IMagickImage<byte> master, SourceAnalysis analysis, double fuzzPercent, CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Candidate candidate = new Candidate();
            candidate.FuzzPercent = fuzzPercent;

            IMagickImage<byte> image = master.Clone();
            bool ok = false;
            try
            {
                int width = (int)master.Width;
                int height = (int)master.Height;
                int total = width * height;
                // The snapshot is cloned because it is shared across attempts and must stay
                // untouched for the original-pixel reads in RestoreIntrusions and RefineAlpha.
                byte[] values = (byte[])analysis.Snapshot.Clone();
                bool[] backgroundMask = new bool[total];

                Stopwatch floodWatch = Stopwatch.StartNew();
                int restoredPixels;
                int maskPixels;
                // The drift tolerance floor comes from MinDriftPercent. The base fuzz is passed so
                // that drift can scale with how far this attempt's fuzz differs from it.
                GrowBackground(values, width, height, analysis, backgroundMask, fuzzPercent, _settings.BaseFuzzPercent, FuzzToRgbTolerance(_settings.MinDriftPercent), out restoredPixels, out maskPixels, cancellationToken);
                floodWatch.Stop();
                candidate.FloodMs = floodWatch.ElapsedMilliseconds;
                candidate.RestoredPixels = restoredPixels;
                candidate.GrownMaskPixels = maskPixels;

                // Runs only after growth and intrusion restoration, so only the final mask pixels
                // are cleared.
                ApplyBackgroundMask(values, analysis, backgroundMask, cancellationToken);

                Stopwatch refineWatch = Stopwatch.StartNew();
                CutoutStats stats = RefineAlpha(values, width, height, analysis, fuzzPercent, cancellationToken);
                refineWatch.Stop();
                candidate.RefineMs = refineWatch.ElapsedMilliseconds;
                candidate.SubjectRatio = stats.SubjectRatio;
                candidate.TransparentRatio = stats.TransparentRatio;
                candidate.ShrinkRatio = stats.ShrinkRatio;
                candidate.FillRatio = stats.FillRatio;
                candidate.IntrusionRatio = stats.IntrusionRatio;
                candidate.MaxDirectionalShrink = stats.MaxDirectionalShrink;
                candidate.DirectionalTop = stats.DirectionalTop;
                candidate.DirectionalBottom = stats.DirectionalBottom;
                candidate.DirectionalLeft = stats.DirectionalLeft;
                candidate.DirectionalRight = stats.DirectionalRight;

                // Quality is judged before the pixels are written back, but the image is attached
                // whatever the verdict, so Process decides what to keep and dispose.
                EvaluateQuality(candidate, analysis);

                image.Alpha(AlphaOption.Set);
                using (IPixelCollection<byte> pixels = image.GetPixels())
                {
                    // The whole buffer is written back in one call. Its layout matches because the
                    // image is a clone of the same master the snapshot came from.
                    pixels.SetBytePixels(values);
                }
                candidate.CutoutMs = sw.ElapsedMilliseconds;
                candidate.Image = image;
                ok = true;
                return candidate;
            }
            finally
            {
                // The clone is disposed only if an exception escapes. On success, ownership passes
                // to the candidate and then to Process.
                if (!ok)
                {
                    image?.Dispose();
                }
            }
        }

        /// <summary>
        /// Flood-fills background from seeds on the image border. Each step must stay close to the
        /// background colour, close to the pixel it comes from, and close to the pixel two steps
        /// back along the same line. This stops the fill at soft edges as well as hard ones.
        /// Afterwards, RestoreIntrusions removes regions the fill reached only through narrow gaps.
        /// </summary>
        private static int GrowBackground(
            byte[] values,
            int width,
            int height,
            SourceAnalysis analysis,
            bool[] backgroundMask,
            double fuzzPercent,
            double baseFuzzPercent,
            double minDriftTolerance,
            out int restoredPixels,
            out int maskPixels,
            CancellationToken cancellationToken)
        {
            restoredPixels = 0;
            maskPixels = 0;
            // Images narrower or shorter than 3 pixels get an empty mask, so nothing is removed.
            if (width < 3 || height < 3)
            {
                return 0;
            }
            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int alphaIndex = analysis.AlphaIndex;

            double tolerance = FuzzToRgbTolerance(fuzzPercent);
            // The per-step tolerance uses the smaller of the fuzz and EdgeStepTolerancePercent,
            // with a floor of 0.8%. For example, fuzz 10 with an edge step of 3 gives 3%, about
            // 13.25 RGB units.
            double edgeTolerance = FuzzToRgbTolerance(Math.Max(0.8, Math.Min(fuzzPercent, analysis.EdgeStepTolerancePercent)));
            // Drift is 1.6 times the border noise, with a floor, scaled by fuzz over base fuzz and
            // capped at the fuzz tolerance. For example, deviation 10 gives 16; at twice the base
            // fuzz it becomes 32, unless the tolerance is lower.
            double driftTolerance = Math.Max(minDriftTolerance, analysis.BorderDeviation * 1.6);
            driftTolerance = Math.Min(tolerance, driftTolerance * (fuzzPercent / Math.Max(1, baseFuzzPercent)));
            analysis.DriftTolerance = driftTolerance;

            int total = width * height;
            int[] queue = new int[Math.Min(total, 16384)];
            int head = 0;
            int tail = 0;

            // Marks a border pixel as background when it is opaque enough and within drift of the
            // background colour, and queues it for expansion.
            bool Seed(int x, int y)
            {
                int index = y * width + x;
                if (backgroundMask[index])
                {
                    return false;
                }
                int p = index * channels;
                if (alphaIndex >= 0 && values[p + alphaIndex] <= 8)
                {
                    return false;
                }
                if (RgbDistance(values[p + redIndex], values[p + greenIndex], values[p + blueIndex], analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB) > driftTolerance)
                {
                    return false;
                }
                backgroundMask[index] = true;
                // A seed that arrives after the queue is full is still marked as background but is
                // never expanded.
                if (tail >= queue.Length)
                {
                    return true;
                }
                queue[tail++] = index;
                return true;
            }

            // Seeds are placed about 48 times along the short side. For example, 960x720 gives a
            // stride of 15 on every edge.
            int stride = Math.Max(1, Math.Min(width, height) / 48);
            for (int x = 0; x < width; x += stride)
            {
                Seed(x, 0);
                Seed(x, height - 1);
            }
            for (int y = 0; y < height; y += stride)
            {
                Seed(0, y);
                Seed(width - 1, y);
            }
            // The corners are seeded explicitly because the stride can step past the last column
            // or row.
            Seed(0, 0);
            Seed(width - 1, 0);
            Seed(0, height - 1);
            Seed(width - 1, height - 1);

            int visited = 0;
            while (head < tail)
            {
                // Cancellation is polled every 262144 dequeued pixels, starting with the very
                // first one.
                if ((visited & 262143) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int current = queue[head++];
                visited++;
                int x = current % width;
                int y = current / width;
                int p = current * channels;
                int seedR = values[p + redIndex];
                int seedG = values[p + greenIndex];
                int seedB = values[p + blueIndex];

                // Directions 0 to 3 are left, right, up and down.
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = x + (direction == 0 ? -1 : direction == 1 ? 1 : 0);
                    int ny = y + (direction == 2 ? -1 : direction == 3 ? 1 : 0);
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height)
                    {
                        continue;
                    }
                    int next = ny * width + nx;
                    if (backgroundMask[next])
                    {
                        continue;
                    }
                    int np = next * channels;
                    if (alphaIndex >= 0 && values[np + alphaIndex] <= 8)
                    {
                        continue;
                    }
                    int r = values[np + redIndex];
                    int g = values[np + greenIndex];
                    int b = values[np + blueIndex];
                    // A neighbour must be near the global background colour and also near the
                    // current pixel, so gradual shading can be followed only within the drift
                    // bound.
                    if (RgbDistance(r, g, b, analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB) > driftTolerance)
                    {
                        continue;
                    }
                    if (RgbDistance(r, g, b, seedR, seedG, seedB) > edgeTolerance)
                    {
                        continue;
                    }

                    // The pixel on the opposite side of the current one is compared with the
                    // neighbour. If it is background and differs by more than edgeTolerance, the
                    // step is refused. With a tolerance of 8 and a ramp of 5 per pixel, single
                    // steps pass, but two steps give 10 and the fill stops.
                    int cx = x - (direction == 0 ? -1 : direction == 1 ? 1 : 0);
                    int cy = y - (direction == 2 ? -1 : direction == 3 ? 1 : 0);
                    if (cx >= 0 && cx < width && cy >= 0 && cy < height)
                    {
                        int cp = (cy * width + cx) * channels;
                        if (backgroundMask[cy * width + cx] &&
                            RgbDistance(r, g, b, values[cp + redIndex], values[cp + greenIndex], values[cp + blueIndex]) > edgeTolerance)
                        {
                            continue;
                        }
                    }

                    backgroundMask[next] = true;
                    // When the queue array is full, the unread part is first moved to the front,
                    // and the array is doubled only if that frees no room. Its size is capped at
                    // the pixel count.
                    if (tail >= queue.Length)
                    {
                        int compact = tail - head;
                        Array.Copy(queue, head, queue, 0, compact);
                        head = 0;
                        tail = compact;
                        if (tail >= queue.Length)
                        {
                            int larger = Math.Min(total, queue.Length * 2);
                            // When the queue cannot grow, the mark is undone so that no pixel
                            // stays marked without being expanded.
                            if (larger <= queue.Length)
                            {
                                backgroundMask[next] = false;
                                continue;
                            }
                            int[] resized = new int[larger];
                            Array.Copy(queue, 0, resized, 0, tail);
                            queue = resized;
                        }
                    }
                    queue[tail++] = next;
                }
            }

            // Counted before RestoreIntrusions, so GrownMaskPixels reports the mask size before
            // any regions are given back.
            maskPixels = 0;
            for (int i = 0; i < backgroundMask.Length; i++)
            {
                if (backgroundMask[i])
                {
                    maskPixels++;
                }
            }
            restoredPixels = RestoreIntrusions(values, width, height, analysis, backgroundMask, cancellationToken);
            // Returns the number of dequeued pixels; TryCutout does not use this value.
            return visited;
        }

        /// <summary>
        /// Erodes the background mask by a 7x7 square and keeps the largest 8-connected eroded
        /// region. It grows that region back through the horizontally eroded mask, dilates it by 3,
        /// and unmarks every mask pixel outside the result. Mask regions linked to the main
        /// background only through gaps under about 7 pixels wide are given back to the subject.
        /// Returns the count of pixels unmarked.
        /// </summary>
        private static int RestoreIntrusions(byte[] values, int width, int height, SourceAnalysis analysis, bool[] backgroundMask, CancellationToken cancellationToken)
        {
            int total = width * height;
            // Regions smaller than 1/2000 of the image, and never fewer than 64 pixels, are
            // ignored. For example, a 1000x1000 image needs 500 eroded pixels.
            int minComponent = Math.Max(64, total / 2000);

            bool[] core = new bool[total];
            // First pass: a mask pixel stays in core only if the 3 pixels on each side in its row
            // are also in the mask.
            for (int y = 0; y < height; y++)
            {
                if ((y & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int rowBase = y * width;
                for (int x = 0; x < width; x++)
                {
                    int index = rowBase + x;
                    bool inner = backgroundMask[index];
                    if (inner)
                    {
                        // Pixels within 3 columns of either edge are excluded, which also keeps
                        // index ± radius inside the same row.
                        if (x < 3 || x >= width - 3)
                        {
                            inner = false;
                        }
                    }
                    for (int radius = 1; inner && radius <= 3; radius++)
                    {
                        inner = backgroundMask[index - radius] && backgroundMask[index + radius];
                    }
                    core[index] = inner;
                }
            }

            bool[] shrink = new bool[total];
            // Second pass applies the same test vertically to core. Together the two passes form a
            // 7x7 square erosion, so a background corridor 6 pixels wide disappears entirely.
            for (int y = 0; y < height && y < height; y++)
            {
                if ((y & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int rowBase = y * width;
                for (int x = 0; x < width; x++)
                {
                    int index = rowBase + x;
                    bool inner = core[index];
                    if (inner)
                    {
                        if (y < 3 || y >= height - 3)
                        {
                            inner = false;
                        }
                    }
                    for (int radius = 1; inner && radius <= 3; radius++)
                    {
                        inner = core[index - radius * width] && core[index + radius * width];
                    }
                    shrink[index] = inner;
                }
            }

            int coreCount = 0;
            for (int i = 0; i < total; i++)
            {
                if (shrink[i])
                {
                    coreCount++;
                }
            }
            // When too little eroded background is left, nothing is restored and the mask is kept
            // as grown.
            if (coreCount < minComponent)
            {
                return 0;
            }

            int[] queue = new int[Math.Min(total, 16384)];
            bool[] visitedComponents = new bool[total];
            int mainCount = 0;
            int mainStart = -1;
            List<int> componentPixels = new List<int>(1024);
            int labelHead = 0;
            int labelTail = 0;

            void LabelPush(int index)
            {
                if (labelTail >= queue.Length)
                {
                    int compact = labelTail - labelHead;
                    if (compact > 0)
                    {
                        Array.Copy(queue, labelHead, queue, 0, compact);
                    }
                    labelHead = 0;
                    labelTail = compact;
                    if (labelTail >= queue.Length)
                    {
                        int larger = Math.Min(total, queue.Length * 2);
                        if (larger > queue.Length)
                        {
                            int[] resized = new int[larger];
                            Array.Copy(queue, 0, resized, 0, labelTail);
                            queue = resized;
                        }
                    }
                }
                queue[labelTail++] = index;
            }

            // Labels 8-connected eroded regions and remembers the largest one by its first pixel
            // in row order. componentPixels is used only for its count.
            for (int start = 0; start < total; start++)
            {
                if (!shrink[start] || visitedComponents[start])
                {
                    continue;
                }
                labelHead = 0;
                labelTail = 0;
                LabelPush(start);
                visitedComponents[start] = true;
                componentPixels.Clear();
                while (labelHead < labelTail)
                {
                    int current = queue[labelHead++];
                    componentPixels.Add(current);
                    int x = current % width;
                    int y = current / width;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= height)
                        {
                            continue;
                        }
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }
                            int nx = x + dx;
                            if (nx < 0 || nx >= width)
                            {
                                continue;
                            }
                            int next = ny * width + nx;
                            if (!visitedComponents[next] && shrink[next])
                            {
                                visitedComponents[next] = true;
                                LabelPush(next);
                            }
                        }
                    }
                }
                if (componentPixels.Count > mainCount)
                {
                    mainCount = componentPixels.Count;
                    mainStart = start;
                }
            }

            if (mainStart < 0 || mainCount < minComponent)
            {
                return 0;
            }

            // The main region is regrown through core, the horizontal-only erosion. It therefore
            // regains connected pixels that only the vertical pass removed, while staying cut off
            // at narrow horizontal gaps.
            Array.Clear(shrink, 0, total);
            Array.Clear(visitedComponents, 0, total);
            visitedComponents[mainStart] = true;
            labelHead = 0;
            labelTail = 0;
            LabelPush(mainStart);
            while (labelHead < labelTail)
            {
                int current = queue[labelHead++];
                shrink[current] = true;
                int x = current % width;
                int y = current / width;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int ny = y + dy;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0)
                        {
                            continue;
                        }
                        int nx = x + dx;
                        if (nx < 0 || nx >= width)
                        {
                            continue;
                        }
                        int next = ny * width + nx;
                        if (!visitedComponents[next] && core[next])
                        {
                            visitedComponents[next] = true;
                            LabelPush(next);
                        }
                    }
                }
            }

            // Dilating by 3 gives back the width the 7x7 erosion took from the kept region's
            // outline.
            DilateInPlace(shrink, width, height, 3);

            int restored = 0;
            byte[] original = analysis.Snapshot;
            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int alphaIndex = analysis.AlphaIndex;
            for (int i = 0; i < total; i++)
            {
                // Only mask pixels outside the kept region are touched; their channels are copied
                // back from the snapshot and their mask bit is cleared.
                if (!backgroundMask[i] || shrink[i])
                {
                    continue;
                }
                if ((i & 262143) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int p = i * channels;
                values[p + redIndex] = original[p + redIndex];
                values[p + greenIndex] = original[p + greenIndex];
                values[p + blueIndex] = original[p + blueIndex];
                values[p + alphaIndex] = original[p + alphaIndex];
                backgroundMask[i] = false;
                restored++;
            }
            return restored;
        }

        /// <summary>
        /// Dilates a boolean mask by a square of side 2*radius+1, using one row pass and then one
        /// column pass. With radius 3, a single true pixel becomes a 7x7 block, clipped at the
        /// image edges. A radius of zero or less leaves the mask unchanged.
        /// </summary>
        private static void DilateInPlace(bool[] mask, int width, int height, int radius)
        {
            if (radius <= 0)
            {
                return;
            }
            // Each row and each column is copied before being rewritten, so every output value is
            // based on the values from before the current pass.
            bool[] copy = new bool[width];
            bool[] columnCopy = new bool[height];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(mask, y * width, copy, 0, width);
                int rowBase = y * width;
                for (int x = 0; x < width; x++)
                {
                    bool found = false;
                    int from = Math.Max(0, x - radius);
                    int to = Math.Min(width - 1, x + radius);
                    for (int i = from; i <= to; i++)
                    {
                        if (copy[i])
                        {
                            found = true;
                            break;
                        }
                    }
                    mask[rowBase + x] = found;
                }
            }
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    columnCopy[y] = mask[y * width + x];
                }
                for (int y = 0; y < height; y++)
                {
                    bool found = false;
                    int from = Math.Max(0, y - radius);
                    int to = Math.Min(height - 1, y + radius);
                    for (int i = from; i <= to; i++)
                    {
                        if (columnCopy[i])
                        {
                            found = true;
                            break;
                        }
                    }
                    mask[y * width + x] = found;
                }
            }
        }

        /// <summary>
        /// Sets every masked pixel to zero alpha and white colour. Without an alpha slot it returns
        /// and leaves the pixels unchanged.
        /// </summary>
        private static void ApplyBackgroundMask(byte[] values, SourceAnalysis analysis, bool[] backgroundMask, CancellationToken cancellationToken)
        {
            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int alphaIndex = analysis.AlphaIndex;
            if (alphaIndex < 0)
            {
                return;
            }
            for (int i = 0; i < backgroundMask.Length; i++)
            {
                if (!backgroundMask[i])
                {
                    continue;
                }
                if ((i & 262143) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int p = i * channels;
                values[p + alphaIndex] = 0;
                values[p + redIndex] = 255;
                values[p + greenIndex] = 255;
                values[p + blueIndex] = 255;
            }
        }

        /// <summary>
        /// Post-processes the cut pixels and measures the result. It records transparent and
        /// subject counts, fades opaque pixels that border transparency and still look like
        /// background, and clears small opaque islands. It then computes fill, shrink and per-side
        /// shrink against the pre-cutout estimate, and counts subject pixels that were lost deep
        /// inside the subject.
        /// </summary>
        private CutoutStats RefineAlpha(
            byte[] values,
            int width,
            int height,
            SourceAnalysis analysis,
            double fuzzPercent,
            CancellationToken cancellationToken)
        {
            int total = width * height;
            CutoutStats stats = new CutoutStats();
            if (total <= 0)
            {
                return stats;
            }

            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int alphaIndex = analysis.AlphaIndex;
            if (alphaIndex < 0)
            {
                return stats;
            }

            double tolerance = FuzzToRgbTolerance(fuzzPercent);
            // SoftEdgeMinAlpha is clamped to at least 1 and expressed as a fraction, so softened
            // pixels never drop below that floor.
            double minAlpha = Math.Max(1, _settings.SoftEdgeMinAlpha) / 255.0;

            bool[] transparentMask = new bool[total];
            int transparentCount = 0;
            int subjectCount = 0;
            int minX = width;
            int minY = height;
            int maxX = -1;
            int maxY = -1;
            for (int y = 0; y < height; y++)
            {
                if ((y & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int rowBase = y * width;
                for (int x = 0; x < width; x++)
                {
                    int index = rowBase + x;
                    int p = index * channels;
                    byte alpha = values[p + alphaIndex];
                    // Alpha 8 or below counts as transparent, but only exactly zero alpha has its
                    // colour reset to white.
                    if (alpha <= 8)
                    {
                        transparentMask[index] = true;
                        transparentCount++;
                        if (alpha == 0)
                        {
                            values[p + redIndex] = AlphaChannelOpaque;
                            values[p + greenIndex] = AlphaChannelOpaque;
                            values[p + blueIndex] = AlphaChannelOpaque;
                        }
                    }
                    else
                    {
                        subjectCount++;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            // These ratios are recomputed after despeckling whenever despeckling runs.
            stats.SubjectRatio = (double)subjectCount / total;
            stats.TransparentRatio = (double)transparentCount / total;

            // Soft edges apply only when there is both background and subject to blend between.
            if (_settings.SoftEdgeEnabled && transparentCount > 0 && subjectCount > 0)
            {
                int minNeighbors = Math.Max(1, _settings.SoftEdgeMinTransparentNeighbors);
                List<int> softIndexes = new List<int>();
                List<byte> softAlphas = new List<byte>();
                // The outermost rows and columns are skipped so that all eight neighbour offsets
                // stay inside the buffer.
                for (int y = 1; y < height - 1; y++)
                {
                    int rowBase = y * width;
                    for (int x = 1; x < width - 1; x++)
                    {
                        int index = rowBase + x;
                        if (transparentMask[index])
                        {
                            continue;
                        }
                        int transparentNeighbors = 0;
                        if (transparentMask[index - 1]) transparentNeighbors++;
                        if (transparentMask[index + 1]) transparentNeighbors++;
                        if (transparentMask[index - width]) transparentNeighbors++;
                        if (transparentMask[index + width]) transparentNeighbors++;
                        if (transparentMask[index - width - 1]) transparentNeighbors++;
                        if (transparentMask[index - width + 1]) transparentNeighbors++;
                        if (transparentMask[index + width - 1]) transparentNeighbors++;
                        if (transparentMask[index + width + 1]) transparentNeighbors++;
                        if (transparentNeighbors < minNeighbors)
                        {
                            continue;
                        }
                        int p = index * channels;
                        byte r = values[p + redIndex];
                        byte g = values[p + greenIndex];
                        byte b = values[p + blueIndex];
                        double distance = RgbDistance(r, g, b, analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB);
                        if (distance > tolerance)
                        {
                            continue;
                        }
                        // Alpha follows distance from the background. With a tolerance of 44.17
                        // and a distance of 22, coverage is 0.498 and alpha is 127. A pixel
                        // matching the background exactly gets the minimum alpha.
                        double coverage = Math.Max(minAlpha, Math.Min(1, distance / Math.Max(1, tolerance)));
                        int alpha = (int)Math.Round(255 * coverage);
                        alpha = Math.Max(_settings.SoftEdgeMinAlpha, Math.Min(255, alpha));
                        byte old = values[p + alphaIndex];
                        // An edge pixel's alpha is only ever lowered, never raised, and the new
                        // values are stored once the scan is complete.
                        if (alpha < old)
                        {
                            softIndexes.Add(p + alphaIndex);
                            softAlphas.Add((byte)alpha);
                        }
                    }
                }
                for (int i = 0; i < softIndexes.Count; i++)
                {
                    values[softIndexes[i]] = softAlphas[i];
                }
            }

            // Removes opaque islands of at most about DespeckleMaxPixels pixels that begin at a
            // pixel mostly surrounded by transparency. A limit of zero or less turns this off.
            int despeckleMax = Math.Max(0, _settings.DespeckleMaxPixels);
            if (despeckleMax > 0 && transparentCount > 0 && subjectCount > 0)
            {
                int capture = despeckleMax + 1;
                int[] queue = new int[capture];
                int[] componentIndexes = new int[capture];
                byte[] originalAlphas = new byte[capture];
                for (int index = 0; index < total; index++)
                {
                    if ((index & 131071) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    int p = index * channels;
                    byte alpha = values[p + alphaIndex];
                    if (alpha <= 8)
                    {
                        continue;
                    }
                    int x = index % width;
                    int y = index / width;
                    // A start pixel needs at least 5 of its 8 neighbours transparent. Corner
                    // pixels have only 3 neighbours and can never start an island; edge pixels
                    // need all 5.
                    if (CountTransparentNeighbors(transparentMask, width, height, x, y) < 5)
                    {
                        continue;
                    }
                    int componentCount = 0;
                    int head = 0;
                    bool overLimit = false;
                    componentIndexes[componentCount] = index;
                    originalAlphas[componentCount] = alpha;
                    componentCount++;
                    // Alpha 1 serves as a visited marker: it falls under the ≤8 test, so the fill
                    // never adds the same pixel twice.
                    values[p + alphaIndex] = 1;
                    queue[head++] = index;
                    while (head > 0)
                    {
                        int current = queue[--head];
                        int cx = current % width;
                        int cy = current / width;
                        for (int direction = 0; direction < 4; direction++)
                        {
                            int nx = cx + (direction == 0 ? -1 : direction == 1 ? 1 : 0);
                            int ny = cy + (direction == 2 ? -1 : direction == 3 ? 1 : 0);
                            if (nx < 0 || nx >= width || ny < 0 || ny >= height)
                            {
                                continue;
                            }
                            int next = ny * width + nx;
                            int np = next * channels;
                            byte nextAlpha = values[np + alphaIndex];
                            if (nextAlpha <= 8)
                            {
                                continue;
                            }
                            // The buffers hold DespeckleMaxPixels+1 entries. With a limit of 50, a
                            // 51-pixel island fits and is cleared, while a 52-pixel island
                            // overflows and is kept.
                            if (componentCount >= capture)
                            {
                                overLimit = true;
                                break;
                            }
                            componentIndexes[componentCount] = next;
                            originalAlphas[componentCount] = nextAlpha;
                            componentCount++;
                            values[np + alphaIndex] = 1;
                            queue[head++] = next;
                        }
                        if (overLimit)
                        {
                            break;
                        }
                    }
                    // An island that is too large gets its original alpha values back, so the
                    // temporary markers do not remain.
                    if (overLimit)
                    {
                        for (int i = 0; i < componentCount; i++)
                        {
                            values[componentIndexes[i] * channels + alphaIndex] = originalAlphas[i];
                        }
                        continue;
                    }

                    for (int i = 0; i < componentCount; i++)
                    {
                        int p2 = componentIndexes[i] * channels;
                        values[p2 + alphaIndex] = 0;
                        values[p2 + redIndex] = AlphaChannelOpaque;
                        values[p2 + greenIndex] = AlphaChannelOpaque;
                        values[p2 + blueIndex] = AlphaChannelOpaque;
                        // Newly cleared pixels join transparentMask, so later start pixels and the
                        // bounds below treat them as transparent.
                        transparentMask[componentIndexes[i]] = true;
                    }
                    subjectCount -= componentCount;
                    transparentCount += componentCount;
                }
                stats.SubjectRatio = (double)subjectCount / total;
                stats.TransparentRatio = (double)transparentCount / total;
            }

            // Bounds are recomputed from the final transparent mask. Softened edge pixels are not
            // in that mask and still count as subject.
            minX = width;
            minY = height;
            maxX = -1;
            maxY = -1;
            for (int y = 0; y < height; y++)
            {
                int rowBase = y * width;
                for (int x = 0; x < width; x++)
                {
                    if (transparentMask[rowBase + x])
                    {
                        continue;
                    }
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX >= minX && maxY >= minY)
            {
                int subjectWidth = maxX - minX + 1;
                int subjectHeight = maxY - minY + 1;
                // Fill is the subject count over its bounding box. For example, 12000 pixels in a
                // 200x100 box give 0.6. Without any subject, the default of 1 remains.
                stats.FillRatio = (double)subjectCount / Math.Max(1, subjectWidth * subjectHeight);
                if (analysis.HasReliableEstimate)
                {
                    int estimateWidth = analysis.EstimateMaxX - analysis.EstimateMinX + 1;
                    int estimateHeight = analysis.EstimateMaxY - analysis.EstimateMinY + 1;
                    double widthRatio = (double)subjectWidth / Math.Max(1, estimateWidth);
                    double heightRatio = (double)subjectHeight / Math.Max(1, estimateHeight);
                    // Shrink is the smaller of width and height relative to the estimate. Each
                    // side's value is how far that edge moved inward, as a fraction of the
                    // estimate's size. For example, estimate rows 100..299 and a subject starting
                    // at row 130 give a top value of 0.15.
                    stats.ShrinkRatio = Math.Min(widthRatio, heightRatio);
                    stats.DirectionalTop = (double)(minY - analysis.EstimateMinY) / Math.Max(1, estimateHeight);
                    stats.DirectionalBottom = (double)(analysis.EstimateMaxY - maxY) / Math.Max(1, estimateHeight);
                    stats.DirectionalLeft = (double)(minX - analysis.EstimateMinX) / Math.Max(1, estimateWidth);
                    stats.DirectionalRight = (double)(analysis.EstimateMaxX - maxX) / Math.Max(1, estimateWidth);
                    stats.MaxDirectionalShrink = Math.Max(Math.Max(stats.DirectionalTop, stats.DirectionalLeft), Math.Max(stats.DirectionalBottom, stats.DirectionalRight));
                }
            }

            // Counts pixels that were clearly subject in the snapshot, are now transparent, and
            // sit in a 5x5 block of subject colour. The result is a fraction of the estimated
            // subject pixels.
            if (analysis.EstimatePixels > 0)
            {
                double estimateTolerance = Math.Max(1, analysis.EstimateTolerance);
                byte[] snapshot = analysis.Snapshot;
                int intrusionPixels = 0;
                int comparablePixels = Math.Max(1, analysis.EstimatePixels);
                for (int y = 0; y < height; y++)
                {
                    if ((y & 63) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    int rowBase = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int index = rowBase + x;
                        int snapshotOffset = index * channels;
                        double snapshotDistance = RgbDistance(snapshot[snapshotOffset + redIndex], snapshot[snapshotOffset + greenIndex], snapshot[snapshotOffset + blueIndex], analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB);
                        if (snapshotDistance <= estimateTolerance)
                        {
                            continue;
                        }
                        if (values[snapshotOffset + alphaIndex] > 8)
                        {
                            continue;
                        }
                        if (!IsDeepInsideSubject(snapshot, analysis, width, height, x, y, 2, estimateTolerance))
                        {
                            continue;
                        }
                        intrusionPixels++;
                    }
                }
                stats.IntrusionRatio = (double)intrusionPixels / comparablePixels;
            }

            return stats;
        }

        /// <summary>
        /// Returns true only when the whole (2*radius+1) square around the pixel differs from the
        /// background in the snapshot. Squares clipped by the image edge fail, so pixels within
        /// radius of the border never count.
        /// </summary>
        private static bool IsDeepInsideSubject(byte[] snapshot, SourceAnalysis analysis, int width, int height, int x, int y, int radius, double estimateTolerance)
        {
            int channels = analysis.Channels;
            int redIndex = analysis.RedIndex;
            int greenIndex = analysis.GreenIndex;
            int blueIndex = analysis.BlueIndex;
            int yMin = Math.Max(0, y - radius);
            int yMax = Math.Min(height - 1, y + radius);
            int xMin = Math.Max(0, x - radius);
            int xMax = Math.Min(width - 1, x + radius);
            if (yMax - yMin < radius * 2 || xMax - xMin < radius * 2)
            {
                return false;
            }
            for (int yy = yMin; yy <= yMax; yy++)
            {
                int rowBase = yy * width;
                for (int xx = xMin; xx <= xMax; xx++)
                {
                    int p = (rowBase + xx) * channels;
                    if (RgbDistance(snapshot[p + redIndex], snapshot[p + greenIndex], snapshot[p + blueIndex], analysis.BackgroundR, analysis.BackgroundG, analysis.BackgroundB) <= estimateTolerance)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the failure checks in a fixed order, and the first one that fails sets the
        /// verdict, the reason and a score of -1. The checks are: empty subject, subject too small,
        /// subject too large, overall shrink, intrusion, then per-side shrink. Passing candidates
        /// are scored and may then be downgraded for fragmentation or low transparency.
        /// </summary>
        private void EvaluateQuality(Candidate candidate, SourceAnalysis analysis)
        {
            if (candidate.SubjectRatio <= 0)
            {
                candidate.Verdict = ImageQualityVerdict.Failed;
                candidate.Reason = "SUBJECT_EMPTY:去背景后没有剩余主体";
                candidate.Score = -1;
                return;
            }
            if (candidate.SubjectRatio < _settings.MinSubjectRatio)
            {
                candidate.Verdict = ImageQualityVerdict.Failed;
                candidate.Reason = "SUBJECT_TOO_SMALL:主体面积占比过低(" + candidate.SubjectRatio.ToString("P1") + ")";
                candidate.Score = -1;
                return;
            }
            if (candidate.SubjectRatio > _settings.MaxSubjectRatio)
            {
                candidate.Verdict = ImageQualityVerdict.Failed;
                candidate.Reason = "BACKGROUND_REMAINS:背景基本未被删除(主体占比 " + candidate.SubjectRatio.ToString("P1") + ")";
                candidate.Score = -1;
                return;
            }
            // The shrink check runs only when an estimate exists; otherwise ShrinkRatio keeps its
            // default of 1.
            if (analysis.EstimatePixels > 0 && candidate.ShrinkRatio < _settings.MinSubjectShrinkRatio)
            {
                candidate.Verdict = ImageQualityVerdict.Failed;
                candidate.Reason = "SUBJECT_SHRUNK:主体相对原图明显缩小(保留 " + candidate.ShrinkRatio.ToString("P0") + ")";
                candidate.Score = -1;
                return;
            }
            if (analysis.HasReliableEstimate && candidate.IntrusionRatio > _settings.MaxIntrusionRatio)
            {
                candidate.Verdict = ImageQualityVerdict.Failed;
                candidate.Reason = "SUBJECT_INTRUSION:去背景侵入商品主体(侵入 " + candidate.IntrusionRatio.ToString("P2") + ")";
                candidate.Score = -1;
                return;
            }
            if (analysis.HasReliableEstimate)
            {
                double limit = _settings.MaxDirectionalShrink;
                // The bottom edge has its own limit, separate from the limit used for the top,
                // left and right edges.
                double bottomLimit = _settings.MaxBottomShrink;
                if (candidate.DirectionalTop > limit)
                {
                    RejectShrink(candidate, "上方", candidate.DirectionalTop);
                    return;
                }
                if (candidate.DirectionalBottom > bottomLimit)
                {
                    RejectShrink(candidate, "下方", candidate.DirectionalBottom);
                    return;
                }
                if (candidate.DirectionalLeft > limit)
                {
                    RejectShrink(candidate, "左侧", candidate.DirectionalLeft);
                    return;
                }
                if (candidate.DirectionalRight > limit)
                {
                    RejectShrink(candidate, "右侧", candidate.DirectionalRight);
                    return;
                }
            }

            // The score peaks when the subject covers 45% of the image. For example, subject 0.45,
            // transparency 0.55 and fill 0.8 give 1 + 0.3 + 0.2 = 1.5. Subject 0.2, transparency
            // 0.8 and fill 0.5 give 1 − 0.3 + 0.3 + 0.125 = 1.125.
            double score = 1.0;
            score -= Math.Abs(candidate.SubjectRatio - 0.45) * 1.2;
            score += Math.Min(0.3, candidate.TransparentRatio);
            score += candidate.FillRatio * 0.25;
            if (candidate.SubjectRatio > 0.9)
            {
                score -= 1.0;
            }
            candidate.Score = score;

            // Downgraded candidates keep their score, so one of them can still become the best and
            // be finalized.
            if (candidate.FillRatio < 0.12 && candidate.SubjectRatio > 0.15)
            {
                candidate.Verdict = ImageQualityVerdict.Downgraded;
                candidate.Reason = "FRAGMENTED:主体疑似断裂或出现大量异常透明区域(填充率 " + candidate.FillRatio.ToString("P0") + ")";
                return;
            }
            if (candidate.TransparentRatio < 0.03)
            {
                candidate.Verdict = ImageQualityVerdict.Downgraded;
                candidate.Reason = "LOW_TRANSPARENCY:仅删除少量背景";
                return;
            }
            candidate.Verdict = ImageQualityVerdict.Good;
            // A Good verdict clears the reason, which Process copies into the output as null.
            candidate.Reason = null;
        }

        /// <summary>
        /// Shared failure for the per-side checks. It uses the SUBJECT_SHRUNK prefix that NextFuzz
        /// reacts to by lowering the fuzz.
        /// </summary>
        private static void RejectShrink(Candidate candidate, string direction, double ratio)
        {
            candidate.Verdict = ImageQualityVerdict.Failed;
            candidate.Reason = "SUBJECT_SHRUNK:" + direction + "边界相对原图估计明显收缩(" + ratio.ToString("P0") + ")";
            candidate.Score = -1;
        }

        /// <summary>
        /// Trims the transparent margin, encodes the image as WebP and decodes the bytes again to
        /// confirm they are readable. Only failures change the verdict here; a successful run keeps
        /// the verdict the caller set.
        /// </summary>
        private ProcessedImage Finalize(IMagickImage<byte> image, ProcessedImage output, Stopwatch sw)
        {
            image.BackgroundColor = MagickColors.Transparent;
            image.Alpha(AlphaOption.Set);
            // Trim removes edges that match the border colour, and ResetPage clears the page
            // offset left behind, so the reported size is the trimmed canvas.
            image.Trim();
            image.ResetPage();
            output.Width = (int)image.Width;
            output.Height = (int)image.Height;
            if (output.Width < 1 || output.Height < 1)
            {
                output.Verdict = ImageQualityVerdict.Failed;
                output.Reason = "TRIM_EMPTY:透明裁剪后没有剩余内容";
                return output;
            }

            byte[] bytes = EncodeWebp(image, output);
            output.WebpBytes = bytes;
            // Output shorter than 64 bytes is treated as an empty encode.
            if (bytes == null || bytes.Length < 64)
            {
                output.Verdict = ImageQualityVerdict.Failed;
                output.Reason = "ENCODE_EMPTY:透明 WebP 输出无效";
                return output;
            }

            // A decode exception is caught and turned into VERIFY_FAILED with its message. In that
            // case WebpBytes stays set even though the verdict is Failed.
            try
            {
                using (MagickImage verify = new MagickImage(bytes))
                {
                    if ((int)verify.Width < 1 || (int)verify.Height < 1)
                    {
                        output.Verdict = ImageQualityVerdict.Failed;
                        output.Reason = "VERIFY_FAILED:输出 WebP 无法解码";
                    }
                }
            }
            catch (Exception ex)
            {
                output.Verdict = ImageQualityVerdict.Failed;
                output.Reason = "VERIFY_FAILED:" + ex.Message;
            }

            sw.Stop();
            return output;
        }

        /// <summary>
        /// Strips metadata and sets WebP compression method 4. In lossless mode it sets the
        /// lossless define; otherwise it uses full alpha quality and a quality clamped to 1..100.
        /// </summary>
        private byte[] EncodeWebp(IMagickImage<byte> image, ProcessedImage output)
        {
            Stopwatch encodeWatch = Stopwatch.StartNew();
            image.Strip();
            image.Settings.SetDefine(MagickFormat.WebP, "method", "4");
            if (_settings.UseLosslessWebp)
            {
                image.Settings.SetDefine(MagickFormat.WebP, "lossless", "true");
            }
            else
            {
                image.Settings.SetDefine(MagickFormat.WebP, "alpha-quality", "100");
                image.Quality = (uint)Math.Max(1, Math.Min(100, _settings.WebpQuality));
            }
            byte[] bytes = image.ToByteArray(MagickFormat.WebP);
            encodeWatch.Stop();
            output.EncodeMs = encodeWatch.ElapsedMilliseconds;
            return bytes;
        }

        private static int ChannelCount(IPixelCollection<byte> pixels)
        {
            return (int)pixels.Channels;
        }

        /// <summary>
        /// Reading .Value on the returned nullable index throws InvalidOperationException when the
        /// image has no such channel.
        /// </summary>
        private static int ChannelIndex(IPixelCollection<byte> pixels, PixelChannel channel)
        {
            return (int)pixels.GetChannelIndex(channel).Value;
        }

        /// <summary>
        /// Counts transparent pixels in the 3x3 window around (x, y), clipped at the image edges,
        /// excluding the centre pixel itself.
        /// </summary>
        private static int CountTransparentNeighbors(bool[] transparentMask, int width, int height, int x, int y)
        {
            int count = 0;
            for (int neighborY = Math.Max(0, y - 1); neighborY <= Math.Min(height - 1, y + 1); neighborY++)
            {
                int rowBase = neighborY * width;
                for (int neighborX = Math.Max(0, x - 1); neighborX <= Math.Min(width - 1, x + 1); neighborX++)
                {
                    if (neighborX == x && neighborY == y)
                    {
                        continue;
                    }
                    if (transparentMask[rowBase + neighborX])
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Converts a percent of the largest RGB distance, 255·√3 ≈ 441.67, into absolute units,
        /// with a floor of 1. For example, 10% gives about 44.17.
        /// </summary>
        private static double FuzzToRgbTolerance(double fuzzPercent)
        {
            return Math.Max(1, fuzzPercent / 100.0 * 255.0 * 1.732050807568877);
        }

        private static double RgbDistance(int r1, int g1, int b1, int r2, int g2, int b2)
        {
            double dr = r1 - r2;
            double dg = g1 - g2;
            double db = b1 - b2;
            return Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        /// <summary>
        /// Per-call results of AnalyzeSource that every attempt reads. It holds the background
        /// colour, the channel layout and shared snapshot, the estimated subject box, and the
        /// tolerances derived from the settings.
        /// </summary>
        private sealed class SourceAnalysis
        {
            public bool HasUniformBackground;
            public byte BackgroundR;
            public byte BackgroundG;
            public byte BackgroundB;
            public double BorderCoverage;
            public int EstimateMinX;
            public int EstimateMinY;
            public int EstimateMaxX;
            public int EstimateMaxY;
            public int EstimatePixels;
            public double EstimateRatio;
            public byte[] Snapshot;
            public int Channels;
            public int RedIndex;
            public int GreenIndex;
            public int BlueIndex;
            public int AlphaIndex;
            public double EstimateTolerance;
            public double EdgeStepTolerancePercent;
            /// <summary>
            /// Overwritten by GrowBackground on each attempt, so it holds the drift value of the
            /// most recent attempt.
            /// </summary>
            public double DriftTolerance;
            public double BorderDeviation;

            /// <summary>
            /// True only when the subject box is non-empty and the estimate counted at least one
            /// differing pixel.
            /// </summary>
            public bool HasReliableEstimate
            {
                get
                {
                    return EstimateMaxX >= EstimateMinX && EstimateMaxY >= EstimateMinY && EstimatePixels > 0;
                }
            }
        }

        /// <summary>
        /// One cutout attempt's metrics, verdict and image. Process owns the image and disposes it
        /// unless it is kept as the best.
        /// </summary>
        private sealed class Candidate
        {
            public IMagickImage<byte> Image;
            public double FuzzPercent;
            public double SubjectRatio;
            public double TransparentRatio;
            public double ShrinkRatio;
            public double FillRatio;
            public double Score;
            public long CutoutMs;
            public long FloodMs;
            public long RefineMs;
            public double IntrusionRatio;
            public double MaxDirectionalShrink;
            public double DirectionalTop;
            public double DirectionalBottom;
            public double DirectionalLeft;
            public double DirectionalRight;
            public int RestoredPixels;
            public int GrownMaskPixels;
            public ImageQualityVerdict Verdict;
            public string Reason;
        }

        /// <summary>
        /// ShrinkRatio and FillRatio default to 1 so that, without an estimate or a subject box,
        /// the checks that read them pass.
        /// </summary>
        private sealed class CutoutStats
        {
            public double SubjectRatio;
            public double TransparentRatio;
            public double ShrinkRatio = 1;
            public double FillRatio = 1;
            public double IntrusionRatio;
            public double MaxDirectionalShrink;
            public double DirectionalTop;
            public double DirectionalBottom;
            public double DirectionalLeft;
            public double DirectionalRight;
        }
    }
}
