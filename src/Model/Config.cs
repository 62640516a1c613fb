/*
 * Loads connection and device settings from a JSON file in local app data, and writes that file
 * with defaults if it does not exist. The constructor does all the work once. ConfigItems is the
 * serialized form, the public properties only read it, and its base URL is limited to the values
 * in allowedUrls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MeltaRa.Model
{
	sealed class ConfigItems
	{
		[JsonProperty(PropertyName = "BaseUrl")]
		public string BaseUrl { get; set; } = string.Empty;
		[JsonProperty(PropertyName = "Vendor")]
		public string Vendor { get; set; } = string.Empty;
		[JsonProperty(PropertyName = "Model")]
		public string Model { get; set; } = string.Empty;
		[JsonProperty(PropertyName = "Name")]
		public string Name { get; set; } = string.Empty;
	}

	public sealed class Config
	{
		static readonly string installerConfFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "installer.ini");
		readonly ConfigItems config;

		/// <summary>
		/// The keys are only labels. A loaded base URL is checked against the values.
		/// </summary>
		readonly IDictionary<string, string> allowedUrls = new Dictionary<string, string>
		{
			{ "production", "https://api.connect-service.example" },
			{ "staging", "https://staging-api.connect-service.example" }
		};

		public string BaseUrl => config.BaseUrl;
		public string Vendor => config.Vendor;
		public string Model => config.Model;
		public string Name => config.Name;

		public Config()
		{
			string defaultUrl = allowedUrls["production"];

			config = new ConfigItems { BaseUrl = defaultUrl, Vendor = string.Empty, Model = string.Empty, Name = string.Empty };

			try
			{
				if (File.Exists(installerConfFilePath) == false)
				{
					// On first run the defaults become the file contents: the production URL and
					// empty device fields.
					File.WriteAllText(installerConfFilePath, JsonConvert.SerializeObject(config));
				}
				else
				{
					ConfigItems cnf = JsonConvert.DeserializeObject<ConfigItems>(File.ReadAllText(installerConfFilePath));
					// A file holding the JSON literal null deserializes to null, which leaves the
					// defaults in place.
					if (cnf != null)
					{
						// Verify that URL is one of the allowed ones. If no or invalid value, then use production URL !!!
						if (string.IsNullOrEmpty(cnf.BaseUrl) || allowedUrls.FirstOrDefault(x => x.Value == cnf.BaseUrl).Key == null)
						{
							// FirstOrDefault on a dictionary returns a default pair whose Key is
							// null when no value matches, so any unlisted URL is replaced here.
							cnf.BaseUrl = defaultUrl;
						}
						config = cnf;
					}
				}
			}
			catch (Exception ex)
			{
				// I/O and JSON errors are only logged. Because config is reassigned only after a
				// successful read, it keeps the defaults.
				Trace.TraceInformation("Error in handling config file: {0}", ex.Message);
			}
		}
	}
}
