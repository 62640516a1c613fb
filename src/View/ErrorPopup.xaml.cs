/*
 * A dialog with a given title and message; the text block exists only after InitializeComponent.
 */
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class ErrorPopup : ContentDialog
    {
        public ErrorPopup(string title, string msg)
        {
            InitializeComponent();
            Title = title;
            MessageTextBlock.Text = msg;
        }
    }
}
