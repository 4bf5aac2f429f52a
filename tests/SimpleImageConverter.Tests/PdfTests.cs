/*
 * Checks how each PDF page mode picks pages and names its outputs. The source is the three-page
 * PDF from TestSettings.Pdf, whose pages are landscape, portrait and square, so Shape can tell
 * which page ended up in a file.
 */
using ImageMagick;

namespace SimpleImageConverter.Tests;

public class PdfTests
{
    private readonly ImageConverterService _service = new();
    private readonly string _dir = TestSettings.NewFolder();

    /// <summary>
    /// Output goes to a dedicated out subfolder, so listing it, sorted by name, returns only the
    /// converter's files; the requested path is always doc.png.
    /// </summary>
    private async Task<string[]> ConvertAsync(PdfPageMode mode, int page = 1, string range = "1-3")
    {
        var vm = TestSettings.Create();
        vm.SelectedFormat = OutputFormat.PNG;
        vm.SelectedPdfPageMode = mode;
        vm.PdfSinglePage = page;
        vm.PdfPageRange = range;
        var output = Path.Combine(_dir, "out", "doc.png");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        await _service.ConvertImageToFileAsync(TestSettings.Pdf(_dir), output, vm, CancellationToken.None);

        return Directory.GetFiles(Path.GetDirectoryName(output)!).Select(Path.GetFileName).Order().ToArray()!;
    }

    private string Shape(string fileName)
    {
        using var image = new MagickImage(Path.Combine(_dir, "out", fileName));
        return image.Width > image.Height ? "landscape" : image.Width < image.Height ? "portrait" : "square";
    }

    [Fact]
    public async Task All_writes_every_page_with_its_number()
    {
        Assert.Equal(new[] { "doc_p1.png", "doc_p2.png", "doc_p3.png" }, await ConvertAsync(PdfPageMode.All));
        Assert.Equal("portrait", Shape("doc_p2.png"));
    }

    [Fact]
    public async Task Single_page_past_the_end_writes_the_last_page_to_the_given_path()
    {
        // Page 9 of 3 clamps to the last, square page, and a single page keeps the requested name
        // without a _p suffix.
        Assert.Equal(new[] { "doc.png" }, await ConvertAsync(PdfPageMode.Single, page: 9));
        Assert.Equal("square", Shape("doc.png"));
    }

    [Fact]
    public async Task Range_writes_its_pages_and_a_reversed_range_only_the_first()
    {
        Assert.Equal(new[] { "doc_p2.png", "doc_p3.png" }, await ConvertAsync(PdfPageMode.Range, range: "2-3"));

        // The folder is cleared so the second listing holds only the reversed range's output.
        Directory.Delete(Path.Combine(_dir, "out"), true);
        // A reversed range "3-2" writes just page 1, the landscape one, under the plain name.
        Assert.Equal(new[] { "doc.png" }, await ConvertAsync(PdfPageMode.Range, range: "3-2"));
        Assert.Equal("landscape", Shape("doc.png"));
    }
}
