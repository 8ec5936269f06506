using System;

namespace WPFPasterEditor
{
    public sealed class ProductCatalogSnapshot
    {
        public int Count { get; set; }
        /// <summary>
        /// Latest update time in the catalogue; with Count it lets callers detect changes.
        /// </summary>
        public DateTime MaxUpdateTime { get; set; }
    }

    public sealed class ProductCatalogConnectionResult
    {
        /// <summary>
        /// TimedOut is reported apart from Success so callers can tell a slow source from a
        /// rejected one.
        /// </summary>
        public bool Success { get; set; }
        public bool TimedOut { get; set; }
        public string Error { get; set; }
    }
}
