/*
 * Checks that settings saved as a named preset survive a JSON round trip through AppSettings and
 * still drive a conversion, and that zero or empty stored values give way to defaults when the
 * preset is applied.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageMagick;

namespace SimpleImageConverter.Tests;

public class PresetTests
{
    /// <summary>
    /// The enum converter writes enum values as names such as "WebP" rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    [Fact]
    public async Task A_preset_saved_and_read_back_as_json_drives_a_conversion()
    {
        var saved = TestSettings.Create();
        saved.SelectedFormat = OutputFormat.WebP;
        saved.ResizeEnabled = true;
        saved.SelectedResizeType = ResizeType.Pixel;
        saved.SelectedPixelMode = PixelSizeMode.FitWidth;
        saved.ResizeWidth = "100";
        var json = JsonSerializer.Serialize(new Dictionary<string, AppSettings> { ["小さいWebP"] = AppSettings.FromViewModel(saved) }, Options);

        var vm = TestSettings.Create();
        // Applying to a fresh view model shows that the preset alone produces the FitWidth result:
        // 400x300 becomes 100x75.
        JsonSerializer.Deserialize<Dictionary<string, AppSettings>>(json, Options)!["小さいWebP"].ApplyToViewModel(vm);
        var dir = TestSettings.NewFolder();
        var output = Path.Combine(dir, "out.webp");
        await new ImageConverterService().ConvertImageToFileAsync(TestSettings.Photo(dir), output, vm, CancellationToken.None);

        using var result = new MagickImage(output);
        Assert.Equal(MagickFormat.WebP, result.Format);
        Assert.Equal((100u, 75u), (result.Width, result.Height));
    }

    [Fact]
    public void Zero_or_empty_values_in_a_preset_fall_back_to_the_defaults()
    {
        // Each of the four values is zero or empty, and the properties left out of the JSON are
        // not checked.
        var json = """{"p":{"TargetFileSizeKB":0,"ResizePercent":0,"PdfSinglePage":0,"PdfPageRange":""}}""";
        var vm = TestSettings.Create();
        vm.TargetFileSizeKB = 80;
        vm.ResizePercent = 10;
        vm.PdfSinglePage = 4;
        vm.PdfPageRange = "2-5";

        JsonSerializer.Deserialize<Dictionary<string, AppSettings>>(json, Options)!["p"].ApplyToViewModel(vm);

        // The earlier 80, 10, 4 and "2-5" are all replaced by defaults rather than kept: 500 KB,
        // 50%, page 1 and range "1-3".
        Assert.Equal((500, 50, 1, "1-3"), (vm.TargetFileSizeKB, vm.ResizePercent, vm.PdfSinglePage, vm.PdfPageRange));
    }
}
