/*
 * Checks watermark placement and opacity by comparing the converted image's pixels with a known
 * input. The text test finds the farthest changed pixel to measure the padding from the southeast
 * corner. The image test reads the blended centre colour of a plain white input.
 */
using ImageMagick;

namespace SimpleImageConverter.Tests;

public class WatermarkTests
{
    private readonly ImageConverterService _service = new();
    private readonly string _dir = TestSettings.NewFolder();

    [Fact]
    public async Task Text_watermark_keeps_its_padding_from_the_corner()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.PNG;
        vm.WmEnabled = true;
        vm.WmColor = "000000";
        vm.WmOpacity = 100;
        vm.WmPosition = Gravity.Southeast;
        vm.WmPadding = 20;
        var input = TestSettings.Photo(_dir);
        var output = Path.Combine(_dir, "out.png");

        await _service.ConvertImageToFileAsync(input, output, vm, CancellationToken.None);

        using var before = new MagickImage(input);
        using var after = new MagickImage(output);
        // RGB byte arrays hold three bytes per pixel, row by row, so byte i belongs to pixel i/3,
        // at column pixel%400 and row pixel/400 of the 400-px-wide photo.
        var a = before.GetPixels().ToByteArray(PixelMapping.RGB)!;
        var b = after.GetPixels().ToByteArray(PixelMapping.RGB)!;
        // The changed pixels end inside the 20 px padding, and no more than 15 px short of it.
        int maxX = -1, maxY = -1;
        for (int i = 0; i < a.Length; i++)
        {
            // Only bytes that differ from the input count; maxX and maxY stay -1 if nothing
            // changed, which fails both range checks.
            if (a[i] == b[i]) continue;
            int pixel = i / 3;
            maxX = Math.Max(maxX, pixel % 400);
            maxY = Math.Max(maxY, pixel / 400);
        }
        // For the 400x300 photo, x must be 365 to 379 and y 265 to 279.
        Assert.InRange(maxX, 400 - 20 - 15, 400 - 20 - 1);
        Assert.InRange(maxY, 300 - 20 - 15, 300 - 20 - 1);
    }

    [Fact]
    public async Task Opacity_applies_to_a_watermark_image_without_alpha()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.PNG;
        vm.WmEnabled = true;
        vm.WmIsTextType = false;
        vm.WmPosition = Gravity.Center;
        vm.WmImagePath = Path.Combine(_dir, "logo.jpg");
        // A black JPEG logo has no alpha channel, so any see-through effect must come from
        // WmOpacity.
        using (var logo = new MagickImage(MagickColors.Black, 60, 60)) logo.Write(vm.WmImagePath);
        var input = Path.Combine(_dir, "light.png");
        using (var light = new MagickImage(MagickColors.White, 200, 200)) light.Write(input);
        var output = Path.Combine(_dir, "out.png");

        await _service.ConvertImageToFileAsync(input, output, vm, CancellationToken.None);

        using var result = new MagickImage(output);
        var centre = result.GetPixels().GetPixel(100, 100).ToColor()!;
        // Black over white at the default 50% opacity gives red near 128; the range 100 to 155
        // allows for blending and rounding.
        Assert.InRange(centre.R, 100, 155);
    }
}
