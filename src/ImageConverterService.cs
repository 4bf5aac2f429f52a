/*
 * Converts image and PDF files with Magick.NET by running each image through ProcessImage
 * (metadata removal, then resize, then watermark) and then encoding it to the format selected in
 * the MainViewModel settings. ConvertImageToFileAsync routes each input: PDFs are rendered page by
 * page, ICO output is built as a multi-size collection, and other inputs are either encoded
 * directly or passed through a quality search toward a target file size. GeneratePreviewAsync runs
 * the same processing in memory on a PNG intermediate. It measures the encoded size and decodes
 * the result back for display. Settings are only read here, never assigned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using PDFtoImage;

namespace SimpleImageConverter
{
    public class ImageConverterService
    {
        /// <summary>
        /// Steps run in a fixed order: metadata first, then resize, then watermark, so the
        /// watermark is composited onto the final-sized image and its size and padding are not
        /// scaled by the resize.
        /// </summary>
        private void ProcessImage(MagickImage image, MainViewModel settings)
        {
            if (settings.RemoveAllExif)
            {
                image.Strip();
            }
            else if (image.GetExifProfile() is { } p && settings.RemoveGps)
            {
                // Only these three GPS tags are removed from the EXIF profile, and the edited
                // profile is then set back on the image.
                p.RemoveValue(ExifTag.GPSVersionID);
                p.RemoveValue(ExifTag.GPSLatitude);
                p.RemoveValue(ExifTag.GPSLongitude);
                image.SetProfile(p);
            }

            // ICO output skips this resize because both ICO paths force every frame to fixed
            // square sizes afterwards.
            if (settings.ResizeEnabled && settings.SelectedFormat != OutputFormat.ICO)
            {
                ApplyResize(image, settings);
            }

            if (settings.WmEnabled)
            {
                ApplyWatermark(image, settings);
            }
        }

        /// <summary>
        /// Pixel mode reads width and height from text, Percent scales uniformly, and AspectRatio
        /// crops a centred region instead of scaling.
        /// </summary>
        private void ApplyResize(MagickImage image, MainViewModel settings)
        {
            switch (settings.SelectedResizeType)
            {
                case ResizeType.Pixel:
                    // A failed parse leaves 0, so empty, non-numeric or negative text fails the
                    // later > 0 checks and skips the resize.
                    int.TryParse(settings.ResizeWidth, out int w);
                    int.TryParse(settings.ResizeHeight, out int h);

                    switch (settings.SelectedPixelMode)
                    {
                        case PixelSizeMode.FitWidth:
                            if (w > 0)
                            {
                                // A height of 0 lets ImageMagick derive the height from the aspect
                                // ratio; for example, 4000x3000 with width 800 becomes 800x600.
                                var g = new MagickGeometry((uint)w, 0) { IgnoreAspectRatio = false };
                                image.Resize(g);
                            }
                            break;
                        case PixelSizeMode.FitHeight:
                            if (h > 0)
                            {
                                var g = new MagickGeometry(0, (uint)h) { IgnoreAspectRatio = false };
                                image.Resize(g);
                            }
                            break;
                        case PixelSizeMode.Custom:
                            if (w > 0 && h > 0)
                            {
                                // Both sides are forced, so the image is stretched when the
                                // requested ratio differs from the source.
                                var g = new MagickGeometry((uint)w, (uint)h) { IgnoreAspectRatio = true };
                                image.Resize(g);
                            }
                            break;
                    }
                    break;

                case ResizeType.Percent:
                    // A value of 100 would leave the size unchanged, and non-positive values are
                    // not usable, so both are skipped.
                    if (settings.ResizePercent > 0 && settings.ResizePercent != 100)
                    {
                        image.Resize(new Percentage(settings.ResizePercent));
                    }
                    break;

                case ResizeType.AspectRatio:
                    // The ratio text is expected as "W:H"; anything that does not parse to two
                    // positive numbers leaves the image uncropped.
                    var parts = settings.SelectedAspectRatio.Split(':');
                    if (parts.Length == 2 && double.TryParse(parts[0], out double rw) && double.TryParse(parts[1], out double rh) && rw > 0 && rh > 0)
                    {
                        double targetAr = rw / rh;
                        double currentAr = (double)image.Width / image.Height;

                        uint cropW = image.Width;
                        uint cropH = image.Height;

                        // A source wider than the target keeps full height and trims width;
                        // otherwise it keeps full width and trims height. For example, 4000x3000
                        // at 16:9 gives 1.333 < 1.778, so cropH = round(4000 / 1.778) = 2250.
                        if (currentAr > targetAr)
                        {
                            cropW = (uint)Math.Round(image.Height * targetAr);
                        }
                        else
                        {
                            cropH = (uint)Math.Round(image.Width / targetAr);
                        }

                        // Half the trimmed amount is used as the offset so the crop is centred; in
                        // the 4000x3000 example, X = 0 and Y = (3000 - 2250) / 2 = 375.
                        var g = new MagickGeometry(cropW, cropH) { X = (int)(image.Width - cropW) / 2, Y = (int)(image.Height - cropH) / 2 };
                        image.Crop(g);
                        // Crop leaves a page offset on the virtual canvas; ResetPage clears it so
                        // the output does not carry the crop origin.
                        image.ResetPage();
                    }
                    break;
            }
        }

        /// <summary>
        /// The watermark is rendered from text or loaded from a file. When neither source applies
        /// (empty text, missing file), wm stays empty and the size check skips compositing.
        /// </summary>
        private void ApplyWatermark(MagickImage image, MainViewModel settings)
        {
            using var wm = new MagickImage();

            if (settings.WmIsTextType && !string.IsNullOrEmpty(settings.WmText))
            {
                // A null color falls back to black and a leading '#' is dropped, so "#FF0000"
                // becomes "FF0000"; any length other than 6 or 8 hex digits also falls back to
                // black.
                string hex = (settings.WmColor ?? "000000").Trim().TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8)
                {
                    hex = "000000";
                }
                var readSettings = new MagickReadSettings
                {
                    Font = settings.WmFontFamilyName, // Family.Name（表示名ではなく実物）
                    FontPointsize = Math.Max(10, settings.WmFontSize),
                    FillColor = new MagickColor("#" + hex),
                    BackgroundColor = MagickColors.Transparent,
                    TextGravity = Gravity.Center
                };

                // The caption: prefix makes ImageMagick render the text itself as an image using
                // the font, size, colours and gravity from readSettings.
                wm.Read($"caption:{settings.WmText}", readSettings);
            }
            else if (!settings.WmIsTextType && File.Exists(settings.WmImagePath))
            {
                wm.Read(settings.WmImagePath);
            }

            if (wm.Width > 0 && wm.Height > 0)
            {
                // Opacity is clamped to 0-100 and then scales the alpha, which an image without
                // one (JPEG, BMP) first gets as opaque. For example, 50 halves the alpha of each
                // pixel.
                wm.Alpha(AlphaAction.Set);
                wm.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, Math.Clamp(settings.WmOpacity, 0, 100) / 100.0);
                // The gravity sets the anchor and the padding offsets inward from it by the same
                // amount on both axes.
                image.Composite(wm, settings.WmPosition, settings.WmPadding, settings.WmPadding, CompositeOperator.Over);
            }
        }

        // 単一ファイルからディスクに直接書き出すメソッド（高速化のためストリームを使わない）
        public async Task ConvertImageToFileAsync(string inputPath, string outputPath, MainViewModel settings, CancellationToken ct)
        {
            // Cancellation is checked before any file is opened.
            ct.ThrowIfCancellationRequested();

            // The lowercase extension check makes ".PDF" match too, and PDFs are routed first, so
            // a PDF with ICO selected is written per page through SetSaveOptions rather than as a
            // multi-size icon.
            if (Path.GetExtension(inputPath).ToLower() == ".pdf")
            {
                await ConvertPdfPagesAsync(inputPath, outputPath, settings, ct);
            }
            else if (settings.SelectedFormat == OutputFormat.ICO)
            {
                await ConvertToIcoFileAsync(inputPath, outputPath, settings, ct);
            }
            else
            {
                using var image = new MagickImage(inputPath);
                ProcessImage(image, settings);

                // Checked again after the processing work and before the encoding begins.
                ct.ThrowIfCancellationRequested();

                // ターゲットサイズ指定がある場合（AVIF, WebP, JPEG）
                if (settings.TargetFileSizeEnabled && (settings.SelectedFormat == OutputFormat.AVIF || settings.SelectedFormat == OutputFormat.WebP || settings.SelectedFormat == OutputFormat.JPEG))
                {
                    // Only these three lossy formats support the target-size search; any other
                    // format ignores the target size.
                    await OptimizeQualityForTargetSizeAsync(image, outputPath, settings, ct);
                }
                else
                {
                    SetSaveOptions(image, settings);
                    await image.WriteAsync(outputPath, ct);
                }
            }
        }

        // バイナリサーチ等による品質の最適化
        private async Task OptimizeQualityForTargetSizeAsync(MagickImage image, string outputPath, MainViewModel settings, CancellationToken ct)
        {
            // Converts the KB setting to bytes; for example, 200 KB gives 204800.
            long targetBytes = settings.TargetFileSizeKB * 1024L;
            // Binary search over quality 5..95: a pass that fits keeps its bytes and moves up, and
            // a pass that is too large moves down. Because low only rises after a fit, bestBytes
            // always holds the highest fitting quality tried. If every pass is too large, the six
            // mids are 50, 27, 15, 9, 6, 5.
            int low = 5;
            int high = 95;
            byte[]? bestBytes = null;

            // 6回程度の試行で最適値を探す
            for (int iter = 0; iter < 6; iter++)
            {
                ct.ThrowIfCancellationRequested();

                int mid = (low + high) / 2;
                // Each pass encodes a clone, so the original image keeps its settings for the
                // fallback write below.
                using var clone = (MagickImage)image.Clone();
                ApplyFormatWithQuality(clone, settings.SelectedFormat, mid, settings);

                using var ms = new MemoryStream();
                await clone.WriteAsync(ms, ct);

                if (ms.Length <= targetBytes)
                {
                    bestBytes = ms.ToArray();
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            if (bestBytes != null)
            {
                await File.WriteAllBytesAsync(outputPath, bestBytes, ct);
            }
            else
            {
                // No quality that was tried fit the target, so the image is written at the fixed
                // quality from SetSaveOptions, and the file may exceed the target.
                SetSaveOptions(image, settings);
                await image.WriteAsync(outputPath, ct);
            }
        }

        /// <summary>
        /// Unlike SetSaveOptions, this method does not set the WebP lossless define; formats other
        /// than these three leave the image unchanged.
        /// </summary>
        private void ApplyFormatWithQuality(MagickImage image, OutputFormat format, int quality, MainViewModel settings)
        {
            switch (format)
            {
                case OutputFormat.AVIF:
                    image.Format = MagickFormat.Avif;
                    image.Quality = (uint)quality;
                    break;
                case OutputFormat.WebP:
                    image.Format = MagickFormat.WebP;
                    image.Quality = (uint)quality;
                    image.Settings.SetDefine("webp:method", settings.WebpMethod.ToString());
                    break;
                case OutputFormat.JPEG:
                    image.Format = MagickFormat.Jpeg;
                    image.Quality = (uint)quality;
                    break;
            }
        }

        private async Task ConvertToIcoFileAsync(string inputPath, string outputPath, MainViewModel settings, CancellationToken ct)
        {
            using var collection = new MagickImageCollection();
            // Takes the entries whose value is true, in ascending size order, and falls back to a
            // single 32-pixel frame when none are selected.
            var sizes = settings.IcoSizes.Where(kv => kv.Value).Select(kv => kv.Key).OrderBy(k => k).ToList();
            if (sizes.Count == 0) sizes.Add(32);

            foreach (int size in sizes)
            {
                ct.ThrowIfCancellationRequested();
                // Each frame re-reads the source and processes it again at full size before the
                // square resize, which ignores the aspect ratio and so stretches non-square
                // inputs.
                var src = new MagickImage(inputPath);
                ProcessImage(src, settings);
                src.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
                src.Format = MagickFormat.Icon;
                collection.Add(src);
            }

            // All frames are written together as one multi-frame icon file.
            await collection.WriteAsync(outputPath, ct);
        }

        private async Task ConvertPdfPagesAsync(string inputPath, string outputPath, MainViewModel settings, CancellationToken ct)
        {
            using var fs = File.OpenRead(inputPath);
            // The stream is left open so it can be reused; it is rewound after counting and after
            // every page so each render reads the PDF from the start.
            int totalPages = Conversion.GetPageCount(fs, leaveOpen: true);
            fs.Position = 0;

            // Indices are zero-based page numbers chosen by GetPageIndices.
            var indices = GetPageIndices(settings, totalPages).ToList();

            foreach (int i in indices)
            {
                ct.ThrowIfCancellationRequested();

                using var ms = new MemoryStream();
                // Each page is rendered to PNG in memory at 400 DPI and then decoded by Magick.NET
                // for the shared processing and encoding.
                Conversion.SavePng(ms, fs, i, leaveOpen: true, options: new RenderOptions(Dpi: 400));
                ms.Position = 0;

                using var image = new MagickImage(ms);
                ProcessImage(image, settings);
                SetSaveOptions(image, settings);

                // With more than one page, each file gets a one-based suffix; for example, out.jpg
                // and index 2 give out_p3.jpg beside it. A single page keeps outputPath unchanged.
                string finalOut = indices.Count > 1
                    ? Path.Combine(Path.GetDirectoryName(outputPath)!, $"{Path.GetFileNameWithoutExtension(outputPath)}_p{i + 1}{Path.GetExtension(outputPath)}")
                    : outputPath;

                await image.WriteAsync(finalOut, ct);
                fs.Position = 0;
            }
        }

        // --- 画面表示用のプレビュー専用メソッド ---
        public async Task<PreviewResult> GeneratePreviewAsync(string inputPath, long rawFileSize, MainViewModel settings)
        {
            // The work runs on the thread pool and takes no cancellation token. A PDF previews
            // only its first page, at 150 DPI rather than the 400 DPI used for conversion, so its
            // preview dimensions differ from the written files.
            return await Task.Run(() =>
            {
                var result = new PreviewResult
                {
                    OriginalFileSizeBytes = rawFileSize
                };

                using var baseStream = new MemoryStream();

                // 展開（PNG等の中間画像）
                if (Path.GetExtension(inputPath).ToLower() == ".pdf")
                {
                    using var fs = File.OpenRead(inputPath);
                    Conversion.SavePng(baseStream, fs, 0, leaveOpen: true, options: new RenderOptions(Dpi: 150));
                }
                else
                {
                    using var img = new MagickImage(inputPath);
                    img.Write(baseStream, MagickFormat.Png);
                }

                // 表示用 オリジナル
                result.DisplayOriginalBytes = baseStream.ToArray();
                // The original dimensions come from the PNG intermediate, so for a PDF they
                // reflect the 150 DPI render.
                using (var tempOrig = new MagickImage(result.DisplayOriginalBytes))
                {
                    result.OriginalWidth = (int)tempOrig.Width;
                    result.OriginalHeight = (int)tempOrig.Height;
                }

                // 画像処理
                baseStream.Position = 0;
                // The processed image is decoded from the same rewound intermediate, so it starts
                // from the pixels shown as the original.
                using var processedImage = new MagickImage(baseStream);
                ProcessImage(processedImage, settings);

                result.ProcessedWidth = (int)processedImage.Width;
                result.ProcessedHeight = (int)processedImage.Height;

                // 保存フォーマット変換と重みの計測
                using var saveData = new MemoryStream();
                if (settings.SelectedFormat == OutputFormat.ICO)
                {
                    using var ico = new MagickImageCollection();
                    // Frames are clones of the already processed image, resized to each selected
                    // square size, with 32 as the default; this list is not sorted, unlike the
                    // file path.
                    var sizes = settings.IcoSizes.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
                    if (sizes.Count == 0) sizes.Add(32);

                    foreach (int size in sizes)
                    {
                        var img = processedImage.Clone();
                        img.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
                        img.Format = MagickFormat.Icon;
                        ico.Add(img);
                    }
                    ico.Write(saveData);
                }
                else
                {
                    using var clone = (MagickImage)processedImage.Clone();
                    SetSaveOptions(clone, settings);
                    clone.Write(saveData);
                }

                // The estimate uses the fixed quality from SetSaveOptions; the target-size search
                // is not applied to the preview.
                result.EstimatedOutputSizeBytes = saveData.Length;

                saveData.Position = 0;
                // The encoded output is decoded again, so the preview shows compression artifacts,
                // and it is then written as PNG for display.
                // An ICO stream has no signature that the decoder detects, so its format is named.
                using var displayResult = settings.SelectedFormat == OutputFormat.ICO ? new MagickImage(saveData, MagickFormat.Icon) : new MagickImage(saveData);
                using var pngForDisplay = new MemoryStream();
                displayResult.Write(pngForDisplay, MagickFormat.Png);
                result.DisplayProcessedBytes = pngForDisplay.ToArray();

                return result;
            });
        }

        // ページ範囲
        private IEnumerable<int> GetPageIndices(MainViewModel settings, int totalPages)
        {
            // User page numbers are one-based and the returned indices are zero-based.
            if (settings.SelectedPdfPageMode == PdfPageMode.All)
            {
                return Enumerable.Range(0, totalPages);
            }
            else if (settings.SelectedPdfPageMode == PdfPageMode.Single)
            {
                // Out-of-range pages are clamped; on a 10-page PDF, page 0 maps to index 0 and
                // page 99 maps to index 9.
                return new[] { Math.Clamp(settings.PdfSinglePage - 1, 0, totalPages - 1) };
            }
            else if (settings.SelectedPdfPageMode == PdfPageMode.Range)
            {
                // A range such as "3-5" yields indices 2, 3 and 4. Reversed or malformed text
                // falls through to the first page only.
                var parts = settings.PdfPageRange.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0], out int s) && int.TryParse(parts[1], out int e))
                {
                    int start = Math.Clamp(s - 1, 0, totalPages - 1);
                    int end = Math.Clamp(e - 1, 0, totalPages - 1);
                    if (start <= end) return Enumerable.Range(start, end - start + 1);
                }
            }

            return new[] { 0 };
        }

        private void SetSaveOptions(MagickImage image, MainViewModel settings)
        {
            // Quality comes from the settings instead of a search. PNG only sets the compression
            // level, while GIF and ICO only set the format.
            switch (settings.SelectedFormat)
            {
                case OutputFormat.AVIF:
                    image.Format = MagickFormat.Avif;
                    image.Quality = (uint)settings.AvifWebpQuality;
                    break;
                case OutputFormat.WebP:
                    image.Format = MagickFormat.WebP;
                    image.Quality = (uint)settings.AvifWebpQuality;
                    image.Settings.SetDefine("webp:method", settings.WebpMethod.ToString());
                    image.Settings.SetDefine("webp:lossless", settings.AvifWebpLossless ? "true" : "false");
                    break;
                case OutputFormat.JPEG:
                    image.Format = MagickFormat.Jpeg;
                    image.Quality = (uint)settings.JpegQuality;
                    break;
                case OutputFormat.PNG:
                    image.Format = MagickFormat.Png;
                    image.Settings.SetDefine("png:compression-level", settings.PngCompressLevel.ToString());
                    break;
                case OutputFormat.GIF:
                    image.Format = MagickFormat.Gif;
                    break;
                case OutputFormat.ICO:
                    image.Format = MagickFormat.Icon;
                    break;
            }
        }
    }
}
