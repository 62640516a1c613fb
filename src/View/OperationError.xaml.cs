/*
 * Shows, in its two text blocks, the title and message AppResult builds from a result code and the
 * server's error.
 */
using Windows.UI.Xaml.Controls;

using MeltaRa.Model;
using MeltaRa.Utils;

namespace MeltaRa.View
{
    public sealed partial class OperationError : UserControl
    {
        public OperationError(AppResult.Code resultCode, ApiError serverError)
        {
            InitializeComponent();
            (TitleTextBlock.Text, MessageTextBlock.Text) = AppResult.GetErrorMessage(resultCode, serverError);
        }
    }
}
