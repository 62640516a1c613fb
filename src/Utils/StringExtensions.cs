namespace ZalvoVia.Utils
{
	public static class StringExtensions
	{
		/// <summary>
		/// Cuts the string to at most maxLength characters; null or shorter strings come back
		/// unchanged.
		/// </summary>
		public static string Truncate(this string value, int maxLength)
		{
			return (value == null || value.Length <= maxLength) ? value : value.Substring(0, maxLength);
		}
	}
}
