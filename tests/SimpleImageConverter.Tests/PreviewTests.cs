/*
 * Checks GeneratePreviewAsync: the sizes reported for the original and processed images, a
 * positive output-size estimate, and that both display images come back as PNG bytes whatever
 * output format is chosen. It covers a resized photo, a PDF input and ICO output, each built from
 * TestSettings defaults.
 */
using ImageMagick;

namespace SimpleImageConverter.Tests;

public class PreviewTests
{
    private readonly ImageConverterService _service = new();
    private readonly string _dir = TestSettings.NewFolder();

    /// <summary>
    /// Decodes display bytes and fails unless they are PNG; the caller owns and disposes the
    /// returned image.
    /// </summary>
    private static MagickImage Display(byte[] bytes)
    {
        var image = new MagickImage(bytes);
        Assert.Equal(MagickFormat.Png, image.Format);
        return image;
    }

    [Fact]
    public async Task Preview_reports_the_original_and_the_resized_result()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.WebP;
        vm.ResizeEnabled = true;
        vm.SelectedResizeType = ResizeType.Percent;
        var input = TestSettings.Photo(_dir);

        var result = await _service.GeneratePreviewAsync(input, new FileInfo(input).Length, vm);

        Assert.Equal(new FileInfo(input).Length, result.OriginalFileSizeBytes);
        // A Percent resize at the default 50% halves 400x300 to 200x150, while the original size
        // is reported unchanged.
        Assert.Equal((400, 300, 200, 150), (result.OriginalWidth, result.OriginalHeight, result.ProcessedWidth, result.ProcessedHeight));
        Assert.True(result.EstimatedOutputSizeBytes > 0);
        using var original = Display(result.DisplayOriginalBytes);
        using var processed = Display(result.DisplayProcessedBytes);
        Assert.Equal(200u, processed.Width);
    }

    [Fact]
    public async Task Preview_of_a_pdf_shows_its_first_page()
    {
        var vm = TestSettings.Create();
        var input = TestSettings.Pdf(_dir);

        var result = await _service.GeneratePreviewAsync(input, new FileInfo(input).Length, vm);

        using var original = Display(result.DisplayOriginalBytes);
        // Page 1 of the test PDF is 300x200, so wider-than-tall original and processed images show
        // that the first page was used.
        Assert.True(original.Width > original.Height);
        Assert.True(result.ProcessedWidth > result.ProcessedHeight);
    }

    [Fact]
    public async Task Preview_with_ico_chosen_estimates_the_icon_and_shows_it()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.ICO;
        var input = TestSettings.Photo(_dir);

        var result = await _service.GeneratePreviewAsync(input, new FileInfo(input).Length, vm);

        // Even with ICO chosen, the processed display bytes must still decode as PNG.
        Assert.True(result.EstimatedOutputSizeBytes > 0);
        using var processed = Display(result.DisplayProcessedBytes);
    }
}
