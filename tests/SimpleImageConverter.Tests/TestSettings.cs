using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using ImageMagick;

namespace SimpleImageConverter.Tests;

/// <summary>
/// Makes the settings object the engine reads, and the images and folders the tests convert.
/// </summary>
internal static class TestSettings
{
    /// <summary>
    /// MainViewModel's constructor reads WPF's font list, so the object is made uninitialized and
    /// given the first commit's defaults on the properties the engine reads.
    /// </summary>
    public static MainViewModel Create()
    {
        var vm = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        typeof(MainViewModel).GetField("<SystemFontNames>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(vm, new ObservableCollection<string> { "DejaVu-Sans" });
        vm.AvifWebpQuality = 80;
        vm.AvifSpeed = 4;
        vm.WebpMethod = 4;
        vm.JpegQuality = 85;
        vm.PngCompressLevel = 6;
        vm.IcoSizes = new Dictionary<int, bool>
        {
            {16, true}, {24, false}, {32, true}, {48, true}, {64, false}, {128, false}, {256, true}
        };
        vm.TargetFileSizeKB = 500;
        vm.ResizeWidth = "";
        vm.ResizeHeight = "";
        vm.ResizePercent = 50;
        vm.SelectedAspectRatio = "16:9";
        vm.WmIsTextType = true;
        vm.WmText = "© Your Name";
        vm.WmFontFamilyName = "DejaVu-Sans";
        vm.WmFontSize = 36;
        vm.WmColor = "FFFFFF";
        vm.WmImagePath = "";
        vm.WmOpacity = 50;
        vm.WmPosition = Gravity.Southeast;
        vm.WmPadding = 20;
        vm.PreserveExif = true;
        vm.OutputToSameFolder = true;
        vm.CustomOutputDirectory = "";
        vm.FilenameSuffix = "_converted";
        vm.PdfSinglePage = 1;
        vm.PdfPageRange = "1-3";
        return vm;
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sic-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A colour gradient with a pattern over it, so that no encoder can store it as one colour.
    /// </summary>
    public static string Photo(string dir, uint width = 400, uint height = 300, string name = "photo.png")
    {
        using var image = new MagickImage("gradient:orange-navy", width, height);
        using var pattern = new MagickImage("pattern:checkerboard", width, height);
        image.Composite(pattern, CompositeOperator.Multiply);
        var path = Path.Combine(dir, name);
        image.Write(path);
        return path;
    }

    /// <summary>
    /// A three-page PDF whose pages are told apart by their shape: landscape, portrait, square.
    /// </summary>
    public static string Pdf(string dir)
    {
        using var pages = new MagickImageCollection();
        foreach (var (width, height) in new[] { (300u, 200u), (200u, 300u), (250u, 250u) })
        {
            pages.Add(new MagickImage("gradient:red-blue", width, height));
        }
        var path = Path.Combine(dir, "doc.pdf");
        pages.Write(path, MagickFormat.Pdf);
        return path;
    }
}
