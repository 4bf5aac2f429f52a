/*
 * Wires the window to a single MainViewModel: it becomes the data context for bindings, files
 * dropped on the window are passed to it, and it saves the current settings as the window closes.
 */
using System.ComponentModel;
using System.Windows;

namespace SimpleImageConverter
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Dropped files arrive as a string array of paths; other dropped data fails the
            // pattern match and is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                _viewModel.AddFiles(paths);
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            _viewModel.SaveCurrentSettings();
        }
    }
}
