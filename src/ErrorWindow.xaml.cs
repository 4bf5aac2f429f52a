/*
 * Shows a given title and error text in a window whose button closes it, returning no result to
 * the caller.
 */
using System.Windows;

namespace SimpleImageConverter
{
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(string title, string errorMessage)
        {
            InitializeComponent();
            this.Title = title;
            ErrorTextBox.Text = errorMessage;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
