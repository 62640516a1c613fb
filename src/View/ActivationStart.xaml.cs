/*
 * A user control with no code beyond loading its XAML.
 */
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class ActivationStart : UserControl
    {
        public ActivationStart()
        {
            InitializeComponent();
        }
    }
}
