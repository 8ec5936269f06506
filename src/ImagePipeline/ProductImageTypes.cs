/*
 * Holds the processor's tunable values and carries each processed image back to the pipeline. The
 * pipeline decides the outcome from Verdict, Reason and WebpBytes, and copies sizes, fuzz, subject
 * ratio and encode time into its result.
 */
using System.Drawing.Imaging;
using ImageMagick;

namespace WPFPasterEditor.ImagePipeline
{
    public sealed class ProductImageProcessorSettings
    {
        public int ProcessVersion = 1;

        public int MaxLongEdge = 1000;

        public double BaseFuzzPercent = 12;
        public double AggressiveFuzzPercent = 17;
        public double GentleFuzzPercent = 8;
        public double VeryGentleFuzzPercent = 5;
        public double EdgeStepTolerancePercent = 2.2;
        public double EstimateTolerancePercent = 3.0;
        public double MinDriftPercent = 2.6;

        public double MaxDirectionalShrink = 0.12;
        public double MaxBottomShrink = 0.20;
        public double MaxIntrusionRatio = 0.004;

        public double MinBoundsAreaRatio = 0.55;
        public double MinSubjectRatio = 0.02;
        public double MaxSubjectRatio = 0.94;
        public double MinSubjectShrinkRatio = 0.60;

        public bool UseLosslessWebp = true;
        public int WebpQuality = 92;

        public int DespeckleMaxPixels = 12;
        public bool SoftEdgeEnabled = true;
        public int SoftEdgeMinTransparentNeighbors = 3;
        public int SoftEdgeMinAlpha = 60;
    }

    public sealed class ProcessedImage
    {
        /// <summary>
        /// When null, the pipeline treats the image as failed even if Verdict is not Failed.
        /// </summary>
        public byte[] WebpBytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public int SourceWidth { get; set; }
        public int SourceHeight { get; set; }
        public double FuzzUsed { get; set; }
        public double SubjectRatio { get; set; }
        public double TransparentRatio { get; set; }
        public double SubjectShrinkRatio { get; set; }
        public double FillRatio { get; set; }
        public double IntrusionRatio { get; set; }
        public double MaxDirectionalShrink { get; set; }
        public int RestoredPixels { get; set; }
        public int GrownMaskPixels { get; set; }
        public int EstimatePixels { get; set; }
        /// <summary>
        /// Failed ends the item as a failure; Downgraded still succeeds, but the pipeline keeps
        /// Reason on the result.
        /// </summary>
        public ImageQualityVerdict Verdict { get; set; }
        /// <summary>
        /// Its prefix decides whether a failure is recorded per version, for example
        /// NO_CLEAN_BACKGROUND or SUBJECT_*.
        /// </summary>
        public string Reason { get; set; }
        public int Attempts { get; set; }
        public bool AlreadyTransparent { get; set; }

        public long DecodeMs { get; set; }
        public long AnalyzeMs { get; set; }
        public long FloodMs { get; set; }
        public long RefineMs { get; set; }
        public long CutoutMs { get; set; }
        /// <summary>
        /// The pipeline adds this to the report's WebpEncodeMs and copies it to the result.
        /// </summary>
        public long EncodeMs { get; set; }
    }
}
