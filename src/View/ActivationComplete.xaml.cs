/*
 * A view whose code only loads its XAML layout.
 */
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class ActivationComplete : UserControl
    {
        public ActivationComplete()
        {
            InitializeComponent();
        }
    }
}
