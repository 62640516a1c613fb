/*
 * Logs an error title and message, then shows them in an ErrorPopup and completes when that
 * popup's ShowAsync completes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MeltaRa.View;

namespace MeltaRa.Utils
{
	public static class MessageBox
	{
		public static async Task ShowErrorMessage(string title, string msg)
		{
			Trace.TraceInformation("UI: Displayed Error Pop-up: Title: {0}. Message: {1}", title, msg);
			await(new ErrorPopup(title, msg).ShowAsync());
		}
	}
}
