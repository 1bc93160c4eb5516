using System.Collections.Generic;
using System.Text;
using SolbeTec.User;
using Xunit;

namespace SolbeTec.Tests.Account
{
	/// <summary>
	/// The add-on check the licence code runs on a downloaded licence: a module counts only when
	/// the licence lists it; a changed or damaged licence leaves it out.
	/// </summary>
	public class LicenceFileTests
	{
		private const string Licence =
			"<?xml version=\"1.0\"?><plist version=\"1.0\"><dict>" +
			"<key>Addons</key><string>android. ios .HTML5</string>" +
			"<key>components</key><string>ps4</string>" +
			"</dict></plist>";

		private static string Check(string _licence, string _module)
		{
			var seen = new List<string>();
			var check = new LicenseVerify_VerifyModule_ReadBinary(_module, m => seen.Add("present"), m => seen.Add("missing"));
			check.OnComplete(Encoding.UTF8.GetBytes(_licence), null);
			return string.Join(",", seen);
		}

		[Theory]
		[InlineData(Licence, "ios", "present")]
		// "Addons" wins over "components", and names are compared case-sensitively.
		[InlineData(Licence, "ps4", "missing")]
		[InlineData(Licence, "html5", "missing")]
		// A licence edited to drop the module, or damaged, does not grant it.
		[InlineData("<plist><dict><key>Addons</key><string>android</string></dict></plist>", "ios", "missing")]
		[InlineData("<plist><dict><key>Addons</key><string>ios", "ios", "missing")]
		[InlineData("", "ios", "missing")]
		public void ModuleCountsOnlyWhenTheLicenceListsIt(string _licence, string _module, string _expected)
		{
			Assert.Equal(_expected, Check(_licence, _module));
		}
	}
}
