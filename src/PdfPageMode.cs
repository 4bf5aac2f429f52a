/*
 * Chooses which PDF pages convert: all, one, or a range.
 */
namespace SimpleImageConverter
{
    public enum PdfPageMode { All, Single, Range }
}
