/*
 * User control with vendor, model and serial number text boxes. Every text change raises
 * TextBoxChangedEventHandler carrying all three boxes in that order, the same list GetTextBoxes
 * returns.
 */
using System.Collections.Generic;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed partial class EnterDeviceInfo : UserControl
    {
        private readonly List<TextBox> EnterDeviceInfoBoxes = new List<TextBox>();
        public event System.EventHandler<TextBoxChangedEventArgs> TextBoxChangedEventHandler;

        public EnterDeviceInfo()
        {
            InitializeComponent();
            // The boxes exist only after InitializeComponent, so these adds must follow it.
            EnterDeviceInfoBoxes.Add(VendorTextBox);
            EnterDeviceInfoBoxes.Add(ModelTextBox);
            EnterDeviceInfoBoxes.Add(SerialNumberTextBox);
        }

        public List<TextBox> GetTextBoxes()
        {
            return EnterDeviceInfoBoxes;
        }

        private void TextBox_TextChanged(object sender, Windows.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            TextBoxChangedEventHandler?.Invoke(this, new TextBoxChangedEventArgs() { TextBoxes = EnterDeviceInfoBoxes });
        }
    }
}
