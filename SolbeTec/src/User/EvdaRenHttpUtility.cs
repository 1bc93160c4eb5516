using System.Collections.Generic;
using System.Web;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// URL and HTML text helpers the account, store and start-page code call, done by the
	/// framework's HttpUtility.
	/// </summary>
	public static class EvdaRenHttpUtility
	{
		public static string UrlEncode(string _text)
		{
			return HttpUtility.UrlEncode(_text);
		}

		public static string HtmlEncode(string _text)
		{
			return HttpUtility.HtmlEncode(_text);
		}

		public static string HtmlDecode(string _text)
		{
			return HttpUtility.HtmlDecode(_text);
		}

		/// <summary>
		/// The query's names and values, decoded; a leading '?' is skipped. A name given twice
		/// keeps its values joined with ','.
		/// </summary>
		public static Dictionary<string, string> ParseQueryString(string _query)
		{
			var result = new Dictionary<string, string>();
			var values = HttpUtility.ParseQueryString(_query ?? string.Empty);
			foreach (string key in values.AllKeys)
			{
				if (key != null)
				{
					result[key] = values[key];
				}
			}
			return result;
		}
	}
}
