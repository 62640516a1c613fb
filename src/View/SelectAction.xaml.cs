/*
 * A user control with no logic beyond loading its XAML.
 */
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class SelectAction : UserControl
    {
        public SelectAction()
        {
            InitializeComponent();
        }
    }
}
