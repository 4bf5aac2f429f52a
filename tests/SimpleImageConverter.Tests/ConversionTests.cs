/*
 * Exercises ImageConverterService.ConvertImageToFileAsync end to end: real files are written into
 * a temporary folder and read back with Magick.NET to check format, pixel size, file size, ICO
 * frames, EXIF tags and cancellation. Each test starts from the defaults of TestSettings.Create
 * and changes only the view-model properties it is about. The photo source is 400x300 unless a
 * test asks for another size, and every expected size below is worked out from that.
 */
using ImageMagick;

namespace SimpleImageConverter.Tests;

public class ConversionTests
{
    private readonly ImageConverterService _service = new();
    /// <summary>
    /// The initializer runs once per instance, and xUnit makes a new instance for each test case,
    /// so each case writes into its own folder and fixed names like out.png cannot collide.
    /// </summary>
    private readonly string _dir = TestSettings.NewFolder();

    /// <summary>
    /// ResizeEnabled stays false from the uninitialized view model, so the output must keep the
    /// 400x300 source size; ICO is covered by the frame test instead.
    /// </summary>
    [Theory]
    [InlineData(OutputFormat.AVIF, MagickFormat.Avif)]
    [InlineData(OutputFormat.WebP, MagickFormat.WebP)]
    [InlineData(OutputFormat.JPEG, MagickFormat.Jpeg)]
    [InlineData(OutputFormat.PNG, MagickFormat.Png)]
    [InlineData(OutputFormat.GIF, MagickFormat.Gif)]
    public async Task Converts_a_photo_to_each_format_at_the_same_size(OutputFormat format, MagickFormat expected)
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = format;
        // The extension is the lower-cased enum name; for example, JPEG gives out.jpeg.
        var output = Path.Combine(_dir, "out." + format.ToString().ToLower());

        await _service.ConvertImageToFileAsync(TestSettings.Photo(_dir), output, vm, CancellationToken.None);

        using var result = new MagickImage(output);
        Assert.Equal(expected, result.Format);
        Assert.Equal((400u, 300u), (result.Width, result.Height));
    }

    /// <summary>
    /// From 400x300: FitWidth 200 keeps 4:3 and gives 200x150. FitHeight 150 gives 200 wide. Custom
    /// forces 100x100. An unparsable width "abc" leaves 400x300. Percent at 25 gives 100x75.
    /// AspectRatio with the default 16:9 keeps width 400 and crops the height to 400*9/16=225.
    /// </summary>
    [Theory]
    [InlineData(ResizeType.Pixel, PixelSizeMode.FitWidth, "200", "", 200, 150)]
    [InlineData(ResizeType.Pixel, PixelSizeMode.FitHeight, "", "150", 200, 150)]
    [InlineData(ResizeType.Pixel, PixelSizeMode.Custom, "100", "100", 100, 100)]
    [InlineData(ResizeType.Pixel, PixelSizeMode.FitWidth, "abc", "", 400, 300)]
    [InlineData(ResizeType.Percent, PixelSizeMode.FitWidth, "", "", 100, 75)]
    [InlineData(ResizeType.AspectRatio, PixelSizeMode.FitWidth, "", "", 400, 225)]
    public async Task Resize_gives_the_computed_size(ResizeType type, PixelSizeMode mode, string width, string height, int expectedWidth, int expectedHeight)
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.PNG;
        vm.ResizeEnabled = true;
        vm.SelectedResizeType = type;
        vm.SelectedPixelMode = mode;
        vm.ResizeWidth = width;
        vm.ResizeHeight = height;
        // The Percent case uses this value: 25% of 400x300 is 100x75, in place of the default 50.
        vm.ResizePercent = 25;
        var output = Path.Combine(_dir, "out.png");

        await _service.ConvertImageToFileAsync(TestSettings.Photo(_dir), output, vm, CancellationToken.None);

        using var result = new MagickImage(output);
        Assert.Equal((expectedWidth, expectedHeight), ((int)result.Width, (int)result.Height));
    }

    [Fact]
    public async Task Target_file_size_is_met_when_reachable_and_the_file_is_written_when_not()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.JPEG;
        vm.TargetFileSizeEnabled = true;
        // A 1600x1200 source is large enough that meeting 60 KB needs real compression.
        var input = TestSettings.Photo(_dir, 1600, 1200);
        var reachable = Path.Combine(_dir, "reachable.jpeg");
        var unreachable = Path.Combine(_dir, "unreachable.jpeg");

        // One settings object is reused for both runs; only the target size changes.
        vm.TargetFileSizeKB = 60;
        await _service.ConvertImageToFileAsync(input, reachable, vm, CancellationToken.None);
        vm.TargetFileSizeKB = 1;
        await _service.ConvertImageToFileAsync(input, unreachable, vm, CancellationToken.None);

        Assert.InRange(new FileInfo(reachable).Length, 1, 60 * 1024);
        // A 1 KB target cannot be met, yet a file is still written, larger than the target,
        // instead of the conversion failing.
        Assert.True(new FileInfo(unreachable).Length > 1024);
    }

    [Fact]
    public async Task Ico_holds_a_frame_for_each_checked_size_or_one_of_32_px()
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.ICO;
        var input = TestSettings.Photo(_dir);
        var checkedSizes = Path.Combine(_dir, "checked.ico");
        var noneChecked = Path.Combine(_dir, "none.ico");

        await _service.ConvertImageToFileAsync(input, checkedSizes, vm, CancellationToken.None);
        // Every size is switched off but the keys are kept; with none checked the output must be
        // one 32x32 frame.
        vm.IcoSizes = vm.IcoSizes.ToDictionary(kv => kv.Key, kv => false);
        await _service.ConvertImageToFileAsync(input, noneChecked, vm, CancellationToken.None);

        using var frames = new MagickImageCollection(checkedSizes);
        // The widths are sorted because frame order is not what is checked; they must equal the
        // sizes set true in TestSettings.Create: 16, 32, 48 and 256.
        Assert.Equal(new uint[] { 16, 32, 48, 256 }, frames.Select(f => f.Width).Order());
        Assert.All(frames, f => Assert.Equal(f.Width, f.Height));
        using var single = new MagickImageCollection(noneChecked);
        Assert.Equal((32u, 32u), (single.Single().Width, single.Single().Height));
    }

    [Fact]
    public async Task Metadata_options_remove_the_gps_tags_or_the_whole_exif()
    {
        var input = Path.Combine(_dir, "camera.jpg");
        // The photo is re-saved as JPEG with a camera make and three GPS tags, so each removal
        // option has something to strip.
        using (var photo = new MagickImage(TestSettings.Photo(_dir)))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "TestCam");
            exif.SetValue(ExifTag.GPSVersionID, new byte[] { 2, 3, 0, 0 });
            exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(35, 1), new Rational(40, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.GPSLongitude, new[] { new Rational(139, 1), new Rational(45, 1), new Rational(0, 1) });
            photo.SetProfile(exif);
            photo.Write(input);
        }
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.JPEG;
        // Both runs keep PreserveExif off; the first sets only RemoveGps and the second only
        // RemoveAllExif, so each file shows the effect of one option.
        vm.PreserveExif = false;
        var withoutGps = Path.Combine(_dir, "nogps.jpeg");
        var withoutExif = Path.Combine(_dir, "noexif.jpeg");

        vm.RemoveGps = true;
        await _service.ConvertImageToFileAsync(input, withoutGps, vm, CancellationToken.None);
        vm.RemoveGps = false;
        vm.RemoveAllExif = true;
        await _service.ConvertImageToFileAsync(input, withoutExif, vm, CancellationToken.None);

        using var gpsFree = new MagickImage(withoutGps);
        var profile = gpsFree.GetExifProfile()!;
        // The surviving Make tag shows that RemoveGps drops only the GPS tags, not the whole
        // profile.
        Assert.Equal("TestCam", profile.GetValue(ExifTag.Make)!.Value);
        Assert.Null(profile.GetValue(ExifTag.GPSLatitude));
        Assert.Null(profile.GetValue(ExifTag.GPSLongitude));
        Assert.Null(profile.GetValue(ExifTag.GPSVersionID));
        using var exifFree = new MagickImage(withoutExif);
        Assert.Null(exifFree.GetExifProfile());
    }

    [Fact]
    public async Task A_cancelled_token_throws_and_writes_no_file()
    {
        var vm = TestSettings.Create();
        var output = Path.Combine(_dir, "out.avif");

        // The token is already cancelled; ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.ConvertImageToFileAsync(TestSettings.Photo(_dir), output, vm, new CancellationToken(true)));

        // A cancelled conversion must leave no partial file at the output path.
        Assert.False(File.Exists(output));
    }
}
