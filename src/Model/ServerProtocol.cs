/*
 * Defines the JSON shapes exchanged with the activation server, bound to their wire names through
 * Newtonsoft.Json attributes. There is one shape for each reply the server sends: token, errors,
 * activation and ICCID verification. An activation request carries a device and its SIM cards. The
 * types hold data only. Some constructors pre-create lists or nested objects so callers can fill
 * them without null checks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeltaRa.Model
{
	public sealed class ApiOAuthResponse
	{
		[JsonProperty("token_type")]
		public string TokenType { get; set; }

		[JsonProperty("access_token")]
		public string AccessToken { get; set; }

		[JsonProperty("refresh_token")]
		public string RefreshToken { get; set; }

		/// <summary>
		/// Token lifetime in seconds, as OAuth 2.0 defines expires_in.
		/// </summary>
		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }
	}

	public sealed class ApiErrorResponse
	{
		[JsonProperty("errors")]
		public List<ApiError> Errors { get; set; }

		/// <summary>
		/// Starting with an empty list means a body with no errors field still yields a usable,
		/// empty Errors.
		/// </summary>
		public ApiErrorResponse()
		{
			Errors = new List<ApiError>();
		}
	}

	public sealed class ApiError
	{
		[JsonProperty("field")]
		public string Field { get; set; }
		[JsonProperty("code")]
		public string Code { get; set; }
		[JsonProperty("message")]
		public string Message { get; set; }
	}

	public sealed class ApiActivationRequest
	{
		[JsonProperty("device")]
		public ApiDevice Device { get; set; }
		[JsonProperty("simCards")]
		public List<ApiSimCard> SimCards { get; set; }

		/// <summary>
		/// Pre-created so a caller can set device fields and add SIM cards at once. The cards are
		/// serialized under simCards.
		/// </summary>
		public ApiActivationRequest()
		{
			Device = new ApiDevice();
			SimCards = new List<ApiSimCard>();
		}
	}

	public sealed class ApiDevice
	{
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("vendor")]
		public string Vendor { get; set; }
		[JsonProperty("model")]
		public string Model { get; set; }
		[JsonProperty("serialNumber")]
		public string SerialNumber { get; set; }
		[JsonProperty("clientId")]
		public string ClientId { get; set; }
		[JsonProperty("operatingSystem")]
		public string OperatingSystem { get; set; }
	}

	public sealed class ApiSimCard
	{
		[JsonProperty("iccid")]
		public string Iccid { get; set; }

		/// <summary>
		/// This is the only constructor, so each card is built with its ICCID.
		/// </summary>
		public ApiSimCard(string iccid)
		{
			Iccid = iccid;
		}
	}

	public sealed class ApiActivationResponse
	{
		[JsonProperty("status")]
		public string Status { get; set; }
		[JsonProperty("appToken")]
		public string AppToken { get; set; }
		[JsonProperty("pending")]
		public List<ApiPending> Pending { get; set; }
	}

	/// <summary>
	/// One outstanding server-side operation. Started and Failed report how far it got.
	/// </summary>
	public sealed class ApiPending
	{
		[JsonProperty("operation")]
		public string Operation { get; set; }
		[JsonProperty("started")]
		public bool Started { get; set; }
		[JsonProperty("failed")]
		public bool Failed { get; set; }
		/// <summary>
		/// Held as text, not a number, so any numeric use needs parsing first.
		/// </summary>
		[JsonProperty("retryAfterSeconds")]
		public string RetryAfterSeconds { get; set; }
		[JsonProperty("activationCode")]
		public string ActivationCode { get; set; }
	}

	public sealed class ApiVerifyIccidResponse
	{
		[JsonProperty("source")]
		public string Source { get; set; }
		[JsonProperty("destinations")]
		public List<ApiDestination> Destinations { get; set; }
		[JsonProperty("configuration")]
		public ApiConfiguration Configuration { get; set; }
	}

	public sealed class ApiDestination
	{
		[JsonProperty("countryCode")]
		public string CountryCode { get; set; }
		[JsonProperty("productCode")]
		public string ProductCode { get; set; }
		/// <summary>
		/// Held as text, as is RetryAfterSeconds.
		/// </summary>
		[JsonProperty("limit")]
		public string Limit { get; set; }
		[JsonProperty("price")]
		public ApiPrice Price { get; set; }
	}

	public sealed class ApiPrice
	{
		/// <summary>
		/// A floating-point amount, read together with Currency.
		/// </summary>
		[JsonProperty("amount")]
		public double Amount { get; set; }
		[JsonProperty("currency")]
		public string Currency { get; set; }
	}

	public sealed class ApiConfiguration
	{
		[JsonProperty("preferredPayment")]
		public string PreferredPayment { get; set; }
	}
}
