/*
 * Serializable shapes of a saved template layout. A header identifies the template by id, file,
 * family and fingerprint. Three lists follow, holding element positions, media positions and
 * custom text values. Because the lists start empty, a JSON file that omits one of them
 * deserializes with an empty collection rather than null.
 */
using System;
using System.Collections.Generic;

namespace WPFPasterEditor
{
    /// <summary>
    /// 模板布局记忆，以 System.Text.Json 存为 TemplateLayoutMemory/&lt;模板&gt;.&lt;hash&gt;.layout.json。
    /// </summary>
    public sealed class TemplateLayoutMemory
    {
        /// <summary>
        /// Stored so that readers can tell which layout format a file was written with.
        /// </summary>
        public int Version { get; set; }
        public string TemplateId { get; set; }
        public string TemplateFile { get; set; }
        public string TemplateFamily { get; set; }
        public string SourceCompatibility { get; set; }
        /// <summary>
        /// Records which template content the saved positions belong to.
        /// </summary>
        public string TemplateFingerprint { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int PageSize { get; set; }
        public List<TemplateLayoutElementMemory> Elements { get; set; } = new List<TemplateLayoutElementMemory>();
        public List<TemplateLayoutMediaMemory> Media { get; set; } = new List<TemplateLayoutMediaMemory>();
        public List<TemplateCustomTextMemory> TextFields { get; set; } = new List<TemplateCustomTextMemory>();
    }

    public sealed class TemplateLayoutElementMemory
    {
        public string LayoutId { get; set; }
        public string Key { get; set; }
        public string Selector { get; set; }
        public int Index { get; set; }
        public int Ordinal { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Scale, X, Y and Z together store an element's saved position and stacking order.
        /// </summary>
        public double Scale { get; set; }
        public int Z { get; set; }
        /// <summary>
        /// null means no font size was stored, which is distinct from a size of 0.
        /// </summary>
        public double? FontPt { get; set; }
    }

    public sealed class TemplateLayoutMediaMemory
    {
        public string Key { get; set; }
        public string BaseKey { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Scale { get; set; }
        /// <summary>
        /// The media entry's saved stacking order; X, Y and Scale hold its position and size.
        /// </summary>
        public int Z { get; set; }
    }

    public sealed class TemplateCustomTextMemory
    {
        public string Key { get; set; }
        /// <summary>
        /// The saved text for the custom field named by Key.
        /// </summary>
        public string Value { get; set; }
    }
}
