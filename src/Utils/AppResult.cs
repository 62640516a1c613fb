/*
 * Turns an outcome code, and optionally an error from the server, into a localized title and
 * message for display. Both are resource keys resolved through the ErrorMessages resource map of
 * the current view, so GetErrorMessage must run where a view exists. A known server error code
 * takes precedence over the internal code. Codes with no entry in either table, such as Ok, get
 * the default pair.
 */
using System.Collections.Generic;
using Windows.ApplicationModel.Resources;
using MeltaRa.Model;

namespace MeltaRa.Utils
{
	public sealed class AppResult
	{
		/// <summary>
		/// Shared outcome codes carried by model and view-model events. Ok is the only success
		/// value.
		/// </summary>
		public enum Code
		{
			Ok,
			Fail,
			Timeout,
			FileNotFound,
			InvalidJsonContent,
			InvalidFileFormat,
			WrongJsonContent,
			NoModem,
			NoSim,
			NotGsim,
			IccidReadFailure,
			AuthFailure,
			TokenRefreshfailure,
			ServiceUnavailable,
			ActivationNotFound,
			ServerError,
			Conflict
		};

		/// <summary>
		/// Each pair is a title key and a message key in the ErrorMessages resources. Ok has no
		/// entry and falls back to the default pair.
		/// </summary>
		private static readonly IDictionary<Code, (string, string)> InternalErrors = new Dictionary<Code, (string, string)>
		{
			{ Code.Fail, ("ErrTitleActivationFailed", "ErrMsgActivationFailed") },
			{ Code.Timeout, ("ErrTitleTimeout", "ErrMsgTimeout") },
			{ Code.FileNotFound, ("ErrTitleFileNotFound", "ErrMsgFileNotFound") },
			{ Code.InvalidFileFormat, ("ErrTitleInvalidFileFormat", "ErrMsgInvalidFileFormat") },
			{ Code.InvalidJsonContent, ("ErrTitleInvalidJsonContent", "ErrMsgInvalidJsonContent") },
			{ Code.WrongJsonContent, ("ErrTitleWrongJsonContent", "ErrMsgWrongJsonContent") },
			{ Code.NoModem, ("ErrTitleNoModem", "ErrMsgNoModem") },
			{ Code.NoSim, ("ErrTitleNoSim", "ErrMsgNoSim") },
			{ Code.NotGsim, ("ErrTitleNotGsim", "ErrMsgNotGsim") },
			{ Code.IccidReadFailure, ("ErrTitleIccidReadFailure", "ErrMsgIccidReadFailure") },
			{ Code.AuthFailure, ("ErrTitleAuthFailure", "ErrMsgAuthFailure") },
			{ Code.TokenRefreshfailure, ("ErrTitleTokenRefreshfailure", "ErrMsgTokenRefreshfailure") },
			{ Code.ServiceUnavailable, ("ErrTitleServiceUnavailable", "ErrMsgServiceUnavailable") },
			{ Code.ActivationNotFound, ("ErrTitleActivationNotFound", "ErrMsgActivationNotFound") },
			{ Code.ServerError, ("ErrTitleServerError", "ErrMsgServerError") },
			{ Code.Conflict, ("ErrTitleConflict", "ErrMsgConflict") }
		};

		private static readonly (string, string) defaultErrorMessage = ("ErrTitleDefault", "ErrMsgDefault");

		/// <summary>
		/// Keyed by the server's ApiError.Code. CONSTRAINT_VIOLATION reuses the Conflict texts.
		/// </summary>
		private static readonly IDictionary<string, (string, string)> ServerErrors = new Dictionary<string, (string, string)>
		{
			{ "CONSTRAINT_VIOLATION", ("ErrTitleConflict", "ErrMsgConflict") },
			{ "maxSize.exceeded", ("ErrTitleMaxSizeExceeded", "ErrMsgMaxSizeExceeded") }
		};

		public static (string Title, string Message) GetErrorMessage(Code code, ApiError serverError = null)
		{
			var resourceLoader = ResourceLoader.GetForCurrentView("ErrorMessages");
			(string Title, string Message) message = (string.Empty, string.Empty);

			if (serverError != null && serverError.Code != null && ServerErrors.ContainsKey(serverError.Code))
			{
				message.Title = resourceLoader.GetString(ServerErrors[serverError.Code].Item1);
				message.Message = resourceLoader.GetString(ServerErrors[serverError.Code].Item2);

				// For maxSize.exceeded, the failing field is appended to the message. For example,
				// field device.model adds " (Model)", and fields not listed add nothing.
				if (serverError.Code.Equals("maxSize.exceeded"))
				{
					switch (serverError.Field)
					{
						case "device.vendor":
							message.Message += " (Vendor)";
							break;
						case "device.model":
							message.Message += " (Model)";
							break;
						case "device.name":
							message.Message += " (Name)";
							break;
						case "device.serialNumber":
							message.Message += " (Serial number)";
							break;
					}
				}
			}

			// An empty title means no server mapping applied, or its title resource came back
			// empty. For example, Timeout with server code "X" gives the Timeout texts.
			if (string.IsNullOrEmpty(message.Title))
			{
				if (InternalErrors.ContainsKey(code))
				{
					message.Title = resourceLoader.GetString(InternalErrors[code].Item1);
					message.Message = resourceLoader.GetString(InternalErrors[code].Item2);
				}
				else
				{
					message.Title = resourceLoader.GetString(defaultErrorMessage.Item1);
					message.Message = resourceLoader.GetString(defaultErrorMessage.Item2);
				}
			}

			return message;
		}
	}
}
