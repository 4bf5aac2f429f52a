/*
 * Holds a serializable snapshot of every conversion option, stored as the values of the name-keyed
 * presets dictionary. FromViewModel copies the current MainViewModel state into a new instance.
 * ApplyToViewModel writes that state back onto a view model. On the way back, zero, empty or
 * unknown values are replaced with defaults, so an incomplete or older preset still yields usable
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ImageMagick;

namespace SimpleImageConverter
{
    public class AppSettings
    {
        // 出力形式
        public OutputFormat SelectedFormat { get; set; }

        // 画質
        public int AvifWebpQuality { get; set; }
        public int AvifSpeed { get; set; }
        public bool AvifWebpLossless { get; set; }
        public int WebpMethod { get; set; }
        public int JpegQuality { get; set; }
        public int PngCompressLevel { get; set; }
        /// <summary>
        /// When this is null, ApplyToViewModel leaves the view model's current sizes unchanged.
        /// </summary>
        public Dictionary<int, bool>? IcoSizes { get; set; }
        public bool TargetFileSizeEnabled { get; set; }
        /// <summary>
        /// The initializer applies when the key is absent from the JSON. ApplyToViewModel also
        /// turns zero or negative values into 500.
        /// </summary>
        public int TargetFileSizeKB { get; set; } = 500;

        // リサイズ
        public bool ResizeEnabled { get; set; }
        /// <summary>
        /// Stores the enum by member name instead of number, for both reading and writing.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ResizeType SelectedResizeType { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public PixelSizeMode SelectedPixelMode { get; set; }
        /// <summary>
        /// The empty default covers absent keys. An explicit JSON null still produces null, which
        /// ApplyToViewModel maps back to "".
        /// </summary>
        public string ResizeWidth { get; set; } = "";
        public string ResizeHeight { get; set; } = "";
        public int ResizePercent { get; set; } = 50;
        /// <summary>
        /// Absent keys keep "16:9". An empty or null value is also mapped to "16:9" when the preset
        /// is applied.
        /// </summary>
        public string SelectedAspectRatio { get; set; } = "16:9";

        // 透かし
        public bool WmEnabled { get; set; }
        public bool WmIsTextType { get; set; }
        public string? WmText { get; set; }
        /// <summary>
        /// Stored as a plain name. ApplyToViewModel resolves it against the installed fonts.
        /// </summary>
        public string? WmFontFamilyName { get; set; }
        public int WmFontSize { get; set; }
        public string? WmColor { get; set; }
        public string? WmImagePath { get; set; }
        public int WmOpacity { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Gravity WmPosition { get; set; }
        public int WmPadding { get; set; }

        // 保存オプション
        public bool PreserveExif { get; set; }
        public bool RemoveGps { get; set; }
        public bool RemoveAllExif { get; set; }
        /// <summary>
        /// The silent conversion in App uses only the same-folder and subfolder flags plus
        /// CustomOutputDirectory to choose the output folder.
        /// </summary>
        public bool OutputToSameFolder { get; set; }
        public bool OutputToSubfolder { get; set; }
        public bool OutputToCustomFolder { get; set; }
        public string? CustomOutputDirectory { get; set; }
        public string? FilenameSuffix { get; set; }
        public bool DebugMode { get; set; }

        // PDF
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public PdfPageMode SelectedPdfPageMode { get; set; }
        /// <summary>
        /// A value of 0 or less becomes page 1 when applied. An empty page range becomes "1-3".
        /// </summary>
        public int PdfSinglePage { get; set; }
        public string? PdfPageRange { get; set; }

        // MainViewModelからプリセットを作成
        public static AppSettings FromViewModel(MainViewModel vm)
        {
            // Every property is copied one to one with no checks. Defaults are applied only in the
            // opposite direction.
            return new AppSettings
            {
                SelectedFormat = vm.SelectedFormat,
                AvifWebpQuality = vm.AvifWebpQuality,
                AvifSpeed = vm.AvifSpeed,
                AvifWebpLossless = vm.AvifWebpLossless,
                WebpMethod = vm.WebpMethod,
                JpegQuality = vm.JpegQuality,
                PngCompressLevel = vm.PngCompressLevel,
                IcoSizes = vm.IcoSizes,
                TargetFileSizeEnabled = vm.TargetFileSizeEnabled,
                TargetFileSizeKB = vm.TargetFileSizeKB,
                ResizeEnabled = vm.ResizeEnabled,
                SelectedResizeType = vm.SelectedResizeType,
                SelectedPixelMode = vm.SelectedPixelMode,
                ResizeWidth = vm.ResizeWidth,
                ResizeHeight = vm.ResizeHeight,
                ResizePercent = vm.ResizePercent,
                SelectedAspectRatio = vm.SelectedAspectRatio,
                WmEnabled = vm.WmEnabled,
                WmIsTextType = vm.WmIsTextType,
                WmText = vm.WmText,
                WmFontFamilyName = vm.WmFontFamilyName,
                WmFontSize = vm.WmFontSize,
                WmColor = vm.WmColor,
                WmImagePath = vm.WmImagePath,
                WmOpacity = vm.WmOpacity,
                WmPosition = vm.WmPosition,
                WmPadding = vm.WmPadding,
                PreserveExif = vm.PreserveExif,
                RemoveGps = vm.RemoveGps,
                RemoveAllExif = vm.RemoveAllExif,
                OutputToSameFolder = vm.OutputToSameFolder,
                OutputToSubfolder = vm.OutputToSubfolder,
                OutputToCustomFolder = vm.OutputToCustomFolder,
                CustomOutputDirectory = vm.CustomOutputDirectory,
                FilenameSuffix = vm.FilenameSuffix,
                DebugMode = vm.DebugMode,
                SelectedPdfPageMode = vm.SelectedPdfPageMode,
                PdfSinglePage = vm.PdfSinglePage,
                PdfPageRange = vm.PdfPageRange
            };
        }

        // プリセットをMainViewModelに適用
        public void ApplyToViewModel(MainViewModel vm)
        {
            // Properties are assigned in declaration order. Range fallbacks exist only for the
            // target size, resize percent, aspect ratio, font and PDF pages.
            vm.SelectedFormat = SelectedFormat;
            vm.AvifWebpQuality = AvifWebpQuality;
            vm.AvifSpeed = AvifSpeed;
            vm.AvifWebpLossless = AvifWebpLossless;
            vm.WebpMethod = WebpMethod;
            vm.JpegQuality = JpegQuality;
            vm.PngCompressLevel = PngCompressLevel;
            if (IcoSizes != null)
            {
                vm.IcoSizes = IcoSizes;
            }
            vm.TargetFileSizeEnabled = TargetFileSizeEnabled;
            // For example, a TargetFileSizeKB of 0 or -1 becomes 500. Positive values pass through
            // unchanged.
            vm.TargetFileSizeKB = TargetFileSizeKB > 0 ? TargetFileSizeKB : 500;
            vm.ResizeEnabled = ResizeEnabled;
            vm.SelectedResizeType = SelectedResizeType;
            vm.SelectedPixelMode = SelectedPixelMode;
            vm.ResizeWidth = ResizeWidth ?? "";
            vm.ResizeHeight = ResizeHeight ?? "";
            vm.ResizePercent = ResizePercent > 0 ? ResizePercent : 50;
            vm.SelectedAspectRatio = string.IsNullOrEmpty(SelectedAspectRatio) ? "16:9" : SelectedAspectRatio;
            vm.WmEnabled = WmEnabled;
            vm.WmIsTextType = WmIsTextType;
            // Text, colour and image path are copied even when null.
            vm.WmText = WmText;
            // The font name is matched case-insensitively and replaced by the installed spelling,
            // so "meiryo" becomes "Meiryo" if that font is present. A null or unknown name falls
            // back to the first system font, or to null if the list is empty.
            vm.WmFontFamilyName = vm.SystemFontNames.FirstOrDefault(name => name.Equals(WmFontFamilyName, StringComparison.OrdinalIgnoreCase)) 
                ?? vm.SystemFontNames.FirstOrDefault();
            vm.WmFontSize = WmFontSize;
            vm.WmColor = WmColor;
            vm.WmImagePath = WmImagePath;
            vm.WmOpacity = WmOpacity;
            vm.WmPosition = WmPosition;
            vm.WmPadding = WmPadding;
            vm.PreserveExif = PreserveExif;
            vm.RemoveGps = RemoveGps;
            vm.RemoveAllExif = RemoveAllExif;
            vm.OutputToSameFolder = OutputToSameFolder;
            vm.OutputToSubfolder = OutputToSubfolder;
            vm.OutputToCustomFolder = OutputToCustomFolder;
            vm.CustomOutputDirectory = CustomOutputDirectory;
            vm.FilenameSuffix = FilenameSuffix;
            vm.DebugMode = DebugMode;
            vm.SelectedPdfPageMode = SelectedPdfPageMode;
            vm.PdfSinglePage = PdfSinglePage > 0 ? PdfSinglePage : 1;
            vm.PdfPageRange = string.IsNullOrEmpty(PdfPageRange) ? "1-3" : PdfPageRange;
        }
    }
}
