/*
 * Plain data holders. An output has a name and a list of name/value entries; its strings start
 * empty and its list starts with no entries.
 */
using System.Collections.Generic;

namespace SolbeTec.MVCFormat
{
	public class GMExtensionOptionOutputEntry
	{
		public string name = "";
		public string value = "";

		public GMExtensionOptionOutputEntry()
		{
		}
	}

	public class GMExtensionOptionOutput
	{
		public List<GMExtensionOptionOutputEntry> entries = new List<GMExtensionOptionOutputEntry>();
		public string name = "";

		public GMExtensionOptionOutput()
		{
		}
	}
}
