/*
 * Holds one file entry for the UI: its path, name, raw byte size, a formatted size label and an
 * observable status text that starts at its initial waiting value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;

namespace SimpleImageConverter
{
    public partial class ImageFile : ObservableObject
    {
        [ObservableProperty] private string _status;

        public string FilePath { get; }
        public string FileName { get; }
        public string FileSize { get; }
        public long ByteSize { get; }

        public ImageFile(string filePath, long fileSize)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            ByteSize = fileSize;

            // Below 1 MiB the label uses KB with one decimal, otherwise MB with two; for example,
            // 1536 gives "1.5 KB" and 3145728 gives "3.00 MB".
            if (fileSize < 1024 * 1024)
            {
                FileSize = $"{fileSize / 1024.0:F1} KB";
            }
            else
            {
                FileSize = $"{fileSize / (1024.0 * 1024.0):F2} MB";
            }
            _status = "待機中";
        }
    }
}
