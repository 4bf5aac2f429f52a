using System.Windows;

namespace SimpleImageConverter
{
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Shows the original and the converted image side by side; the images bind to the PNG
        /// bytes of the result.
        /// </summary>
        public PreviewWindow(PreviewResult result, string fileName)
        {
            InitializeComponent();
            Title = $"プレビュー - {fileName}";
            DataContext = result;
        }
    }
}
