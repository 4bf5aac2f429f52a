namespace SimpleImageConverter
{
    /// <summary>
    /// What GeneratePreviewAsync hands to the preview window: the original and the processed image
    /// as PNG bytes for display, with their sizes.
    /// </summary>
    public class PreviewResult
    {
        public long OriginalFileSizeBytes { get; set; }
        public long EstimatedOutputSizeBytes { get; set; }
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        public int ProcessedWidth { get; set; }
        public int ProcessedHeight { get; set; }
        public byte[] DisplayOriginalBytes { get; set; } = [];
        public byte[] DisplayProcessedBytes { get; set; } = [];
    }
}
