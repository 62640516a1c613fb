using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

using MeltaRa.ViewModel;

namespace MeltaRa.View
{
    public sealed partial class Removing : UserControl
    {
        public Removing()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MainPage gives this page the engine as DataContext; the page starts its job once shown.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as Engine).StartDeActivation();
        }
    }
}
