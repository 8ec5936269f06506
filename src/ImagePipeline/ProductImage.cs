/*
 * Enumerates product image processing states and image origins; unset values read Unprocessed and
 * Auto.
 */
namespace WPFPasterEditor.ImagePipeline
{
    public enum ProductImageState
    {
        Unprocessed,
        Processing,
        Processed,
        Failed,
        Manual,
        UseOriginal,
        AutoFailed
    }

    public enum ProductImageOrigin
    {
        Auto = 0,
        LocalLiteDb = 1,
        Lan = 2
    }
}
