/*
 * Static facade for the main window's image menu. Each member forwards one per-barcode call to
 * ProductImageServices and keeps no state of its own.
 */
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    /// <summary>
    /// 主窗口图片菜单用的按条码处理状态（使用原图、自动抠图失败版本）与透明缓存操作；
    /// 逻辑在 ProductImageServices.State 与 .Cache 中。
    /// </summary>
    public static class LocalImageStateService
    {
        public static void Flush() => ProductImageServices.FlushState();

        /// <summary>
        /// Both out values come straight from the State store's lookup for this barcode.
        /// </summary>
        public static void GetState(string barcode, out bool useOriginal, out int autoRejectedVersion) =>
            ProductImageServices.State.GetState(barcode, out useOriginal, out autoRejectedVersion);

        public static void RestoreOriginal(string barcode) => ProductImageServices.RestoreOriginal(barcode);

        public static void EnableAutomaticProcessing(string barcode) => ProductImageServices.EnableAutomaticProcessing(barcode);

        public static void ClearProcessingResults(string barcode) => ProductImageServices.ClearProcessingResults(barcode);
    }
}
