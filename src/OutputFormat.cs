/*
 * Lists the six formats a conversion can write.
 */
namespace SimpleImageConverter
{
    public enum OutputFormat { AVIF, WebP, JPEG, PNG, GIF, ICO }
}
