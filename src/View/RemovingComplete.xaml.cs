/*
 * A view whose code does nothing but load its XAML.
 */
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class RemovingComplete : UserControl
    {
        public RemovingComplete()
        {
            InitializeComponent();
        }
    }
}
