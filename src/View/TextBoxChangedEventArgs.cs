/*
 * Event data carrying the full list of text boxes from a form control.
 */
using System;
using System.Collections.Generic;

using Windows.UI.Xaml.Controls;

namespace MeltaRa.View
{
    public sealed class TextBoxChangedEventArgs : EventArgs
    {
        public List<TextBox> TextBoxes { get; set; }
    }
}
