/*
 * Chooses whether a resize uses pixels, a percentage or an aspect ratio.
 */
namespace SimpleImageConverter
{
    public enum ResizeType { Pixel, Percent, AspectRatio }
}
