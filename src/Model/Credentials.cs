/*
 * Key and secret pair, bound to the JSON fields key and secret.
 */
using Newtonsoft.Json;

namespace MeltaRa.Model
{
	public sealed class Credentials
	{
		[JsonProperty("key")]
		public string Key { get; set; }

		[JsonProperty("secret")]
		public string Secret { get; set; }
	}
}
