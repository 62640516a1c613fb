/*
 * User control that gathers an API key and secret, either typed into two text boxes or loaded from
 * a file. Any edit in either box raises TextBoxChangedEventHandler with both boxes. The Browse
 * button opens a file picker and passes the chosen file to the Engine found in DataContext. A
 * parse result other than Ok is logged and shown in an error dialog. GetTextBoxes returns the same
 * list object that the event carries.
 */
using System;
using System.Collections.Generic;

using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

using MeltaRa.Utils;
using MeltaRa.ViewModel;

namespace MeltaRa.View
{
    public sealed partial class EnterCredentials : UserControl
    {
        /// <summary>
        /// Holds the key box and then the secret box, in that order. The field is readonly but the
        /// list is not, and it is handed out as-is to callers and event subscribers.
        /// </summary>
        private readonly List<TextBox> EnterCredentialsBoxes = new List<TextBox>();

        public event System.EventHandler<TextBoxChangedEventArgs> TextBoxChangedEventHandler;

        public EnterCredentials()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because the named boxes are created there
            // and are null before it.
            EnterCredentialsBoxes.Add(KeyTextBox);
            EnterCredentialsBoxes.Add(SecretTextBox);
        }

        public List<TextBox> GetTextBoxes()
        {
            return EnterCredentialsBoxes;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The click handler does not wait for this call, so it returns while the picker is
            // still open.
            GetCredentialsFromFileAsync();
        }

        async private void GetCredentialsFromFileAsync()
        {
            FileOpenPicker openPicker = new FileOpenPicker();
            openPicker.ViewMode = PickerViewMode.Thumbnail;
            openPicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            openPicker.FileTypeFilter.Add("*");
            openPicker.FileTypeFilter.Add(".json");

            // The result is null when the user cancels the picker, and in that case nothing
            // further happens.
            StorageFile pickedFile = await openPicker.PickSingleFileAsync();

            if (pickedFile != null)
            {
                // DataContext is expected to be an Engine. Only the returned code decides between
                // logging success and showing an error.
                AppResult.Code result = await (DataContext as Engine).ParseKeyFileAsync(pickedFile);
                if (result == AppResult.Code.Ok)
                {
                    System.Diagnostics.Trace.TraceInformation("Keyfile OK");
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("Error in parsing credentials file: {0}", result);
                    (string title, string errMessage) = AppResult.GetErrorMessage(result);
                    MessageBox.ShowErrorMessage(title, errMessage);
                }
            }
        }

        private void TextBox_TextChanged(object sender, Windows.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            // Every keystroke in either box sends the whole list rather than only the sender, so
            // subscribers can check all fields together.
            TextBoxChangedEventHandler?.Invoke(this, new TextBoxChangedEventArgs() { TextBoxes = EnterCredentialsBoxes});
        }
    }
}
