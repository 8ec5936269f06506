/*
 * Holds the data behind the template library list: the favourite, hidden and recent name lists
 * kept between runs, and one list entry per template whose thumbnail can arrive after the entry is
 * built. LoadPreviewImage decodes a small thumbnail and freezes it, so it can be built on any
 * thread. SetPreviewImage stores a thumbnail on an entry and raises PropertyChanged for
 * PreviewImage, so a bound Image redraws. Apart from the favourite and hidden flags, every
 * property of an entry is fixed by its constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace WPFPasterEditor
{
    /// <summary>
    /// 模板库的收藏、隐藏与最近使用（%LOCALAPPDATA%/WPFPasterEditor/template_library_state.json）。
    /// </summary>
    public sealed class TemplateLibraryState
    {
        /// <summary>
        /// The three lists hold template names as strings and start empty, so a newly created state
        /// has no null lists.
        /// </summary>
        public List<string> Favorites { get; set; } = new List<string>();
        public List<string> Hidden { get; set; } = new List<string>();
        public List<string> Recent { get; set; } = new List<string>();
    }

    /// <summary>
    /// 模板库列表中的一项；缩略图在可见时才解码，解码后通过 SetPreviewImage 通知绑定。
    /// isCaja（当前数据源为 Caja Express）由窗口传入，列表项本身不需要它。
    /// </summary>
    public sealed class TemplatePreviewItem : INotifyPropertyChanged
    {
        private BitmapImage _previewImage;

        public TemplatePreviewItem(string fileName, string category, int gridCount, string previewPath, string previewCacheKey,
            BitmapImage previewImage, bool isFavorite, bool isHidden, bool isCaja, string displayName)
        {
            FileName = fileName;
            Category = category;
            GridCount = gridCount;
            PreviewPath = previewPath;
            PreviewCacheKey = previewCacheKey;
            _previewImage = previewImage;
            IsFavorite = isFavorite;
            IsHidden = isHidden;
            // A blank or whitespace displayName falls back to the file name without its extension,
            // e.g. "PrecioNormal_A.html" gives "PrecioNormal_A"; a null fileName gives an empty
            // name instead of passing null on.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(fileName ?? "") : displayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileName { get; }
        public string DisplayName { get; }
        public string Category { get; }
        public int GridCount { get; }
        public string PreviewPath { get; }
        public string PreviewCacheKey { get; }
        /// <summary>
        /// HasPreview depends only on the path, so it is true before the thumbnail is decoded and
        /// stays true if decoding fails.
        /// </summary>
        public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewPath);
        public BitmapImage PreviewImage => _previewImage;
        public bool IsFavorite { get; set; }
        public bool IsHidden { get; set; }

        /// <summary>
        /// Null is accepted and clears the thumbnail shown by bindings.
        /// </summary>
        public void SetPreviewImage(BitmapImage image)
        {
            _previewImage = image;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewImage)));
        }

        /// <summary>
        /// 在后台线程解码缩略图（宽 160，与列表中的 Image 一致），冻结后可跨线程使用；失败返回 null。
        /// </summary>
        public static BitmapImage LoadPreviewImage(string path)
        {
            // A blank path or a missing file returns null without trying to decode; read or decode
            // errors are caught below and also give null.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var image = new BitmapImage();
                using (var stream = File.OpenRead(path))
                {
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is required because the
                    // using block disposes the stream right after.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is set, so the height keeps the aspect ratio, e.g. an 800 ×
                    // 600 source decodes to 160 × 120.
                    image.DecodePixelWidth = 160;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // Freezing makes the bitmap read-only, which lets a thread other than the one that
                // built it use it.
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
