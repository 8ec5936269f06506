/*
 * Holds multi-product print layout settings, defaulting to one product per page on a 1×1 grid with
 * GapMm of 5.
 */
namespace WPFPasterEditor
{
    public class MultiPrintConfig
    {
        public int ProductsPerPage { get; set; } = 1;
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public int GapMm { get; set; } = 5;
        public string CutLineStyle { get; set; } = "none";
        public bool? IsLandscape { get; set; } = null;
        public string Mode { get; set; } = "AUTO";
    }
}
