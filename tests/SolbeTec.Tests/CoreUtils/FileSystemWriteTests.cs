using System;
using System.IO;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class FileSystemWriteTests
	{
		// Text saved with Truncate, as the tags manager saves a project's tag colours, replaces the file's text.
		[Fact]
		public void TextSavedWithTruncateReplacesTheFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "solbetec-write-" + Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(file, "{ \"TagColours\": [ \"a longer old text\" ] }");
			try
			{
				Assert.Equal(FileError.OK, FileSystem.WriteText(file, "{}", eFileMode.Truncate).wait());
				Assert.Equal("{}", File.ReadAllText(file));
			}
			finally { File.Delete(file); }
		}
	}
}
