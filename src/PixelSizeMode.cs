/*
 * Chooses which pixel dimension drives a resize, or both (Custom).
 */
namespace SimpleImageConverter
{
    public enum PixelSizeMode { FitWidth, FitHeight, Custom }
}
