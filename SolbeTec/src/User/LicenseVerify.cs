/*
 * Answers license-value requests from the user manager and checks the installed files. Initialize
 * waits for the first project load, then PushLicenseValues registers a callback that answers
 * "dirk", "pratt" and "lerxst" from RunCheck, ComputeToken and CheckLicenseModules. Each answer
 * mixes random numbers with a check result, so a value carries its meaning in its range or in set
 * bits, not in its exact number. GetLicenseStateValue reads the stored "dirk" and "lerxst" values
 * back by those same ranges and bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.MVC;

namespace SolbeTec.User
{
	internal static class LicenseVerify
	{
		internal static void Initialize()
		{
			IDE.OnProjectLoaded += () =>
			{
				// The handler removes itself, so values are pushed only on the first project load.
				IDE.OnProjectLoaded.RemoveThis();
				LicenseVerify.PushLicenseValues();
			};
		}

		private static void PushLicenseValues()
		{
			IDE.UserManager.SetLicenseValueCallback((string entry) =>
			{
				switch (entry)
				{
				case "dirk":
					{
						var random = new Random();
						// A passing check gives 0 to 127 and a failing one 128 to 255, so a value
						// below 128 means a pass, which is what GetLicenseStateValue tests.
						if (!LicenseVerify.RunCheck())
						{
							return random.Next(128, 256).ToString();
						}
						return random.Next(128).ToString();
					}
				case "pratt":
					// The token changes from call to call even for unchanged files, because
					// ComputeToken picks a random starting byte.
					return LicenseVerify.ComputeToken(new List<string> { "${igor_path}", "${asset_compiler_path}" });
				case "lerxst":
					{
						// Starts from random bits 0 to 1023, then forces bits 128 and 512 for each
						// result CheckLicenseModules can return: -2 sets 512 and clears 128, -1
						// clears both, 0 sets 128 and clears 512.
						int value = new Random().Next(1024);
						switch (LicenseVerify.CheckLicenseModules())
						{
						case -2:
							value |= 512;
							value &= ~128;
							break;
						case -1:
							value &= ~128;
							value &= ~512;
							break;
						case 0:
							value |= 128;
							value &= ~512;
							break;
						}
						return value.ToString();
					}
				default:
					throw new InvalidDataException();
				}
			});
		}

		/// <summary>
		/// Returns 0 to 1023 only when both values are stored, "dirk" is below 128 and "lerxst" has
		/// bit 128 set; for example "37" and "650" (512+128+10) qualify. Otherwise it returns 1024
		/// to 2047, or 2048 to 4095 when either value is missing; a non-numeric value makes
		/// Int32.Parse throw.
		/// </summary>
		internal static string GetLicenseStateValue()
		{
			var random = new Random();
			var entries =  IDE.UserManager.GetLicenseValues();
			if (entries.ContainsKey("dirk") && entries.ContainsKey("lerxst"))
			{
				if (Int32.Parse(entries["dirk"]) < 128 && (Int32.Parse(entries["lerxst"]) & 128) != 0)
				{
					return random.Next(0, 1024).ToString();
				}
				return random.Next(1024, 2048).ToString();
			}
			return random.Next(2048, 4096).ToString();
		}

		/// <summary>
		/// False on any exception, on a missing assembly file or on a write time outside the
		/// allowed window; true only when every collected assembly passes.
		/// </summary>
		internal static bool RunCheck()
		{
			try
			{
				var entryAssembly = Assembly.GetEntryAssembly();
				var path = RalvoVel.GetDirectoryName(entryAssembly.Location);
				var thisAssembly = Assembly.GetExecutingAssembly();
				var assemblies = new List<Assembly>();
				assemblies.Add(Assembly.GetAssembly(typeof(IDE)));
				assemblies.Add(Assembly.GetAssembly(typeof(global::Core.CoreOS.System.Platform)));
				assemblies.Add(Assembly.GetAssembly(typeof(Log)));
				assemblies.Add(Assembly.GetAssembly(typeof(Texture)));
				assemblies.Add(Assembly.GetAssembly(typeof(GMSProxy.NetworkProxy)));
				assemblies.Add(Assembly.GetAssembly(typeof(FendaRen.CodeEditor)));
				// Adds every loaded assembly that references this one, without duplicating those
				// already listed.
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.GetReferencedAssemblies().FirstOrDefault((AssemblyName assemblyName) => assemblyName.FullName == thisAssembly.FullName) != null && !assemblies.Contains(assembly))
					{
						assemblies.Add(assembly);
					}
				}

				var entryAssemblyTime = new FileInfo(entryAssembly.Location).LastWriteTimeUtc;
				foreach (var assembly in assemblies)
				{
					var location = assembly.Location;
					// Assemblies loaded without a file have an empty Location, so their module's
					// scope name is looked up beside the entry assembly instead.
					if (string.IsNullOrWhiteSpace(location))
					{
						location = RalvoVel.Combine(path, assembly.ManifestModule.ScopeName);
					}

					if (FileSystem.FileExists(location).wait() != FileError.OK)
					{
						return false;
					}

					// every assembly must have been written on the same day as the entry assembly, less than an hour apart
					var writeTime = new FileInfo(location).LastWriteTimeUtc;
					// For example, 10:30 against 11:10 on the same date passes at 40 minutes,
					// while 23:50 against 00:10 fails on the day test despite being 20 minutes
					// apart.
					if (Math.Abs(writeTime.Year - entryAssemblyTime.Year)   > 0 ||
						Math.Abs(writeTime.Month - entryAssemblyTime.Month) > 0 ||
						Math.Abs(writeTime.Day - entryAssemblyTime.Day)     > 0 ||
						Math.Abs((writeTime - entryAssemblyTime).TotalMinutes) >= 60.0)
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Missing or unreadable files are skipped, so if none can be read the hash is taken over
		/// empty input.
		/// </summary>
		internal static string ComputeToken(List<string> fileList)
		{
			Func<string, byte[]> GetBinary = (filename) =>
			{
				byte[] data = null;
				if (FileSystem.FileExists(filename).wait() == FileError.OK)
				{
					// Read errors are ignored; data then stays null and the file adds nothing to
					// the stream.
					FileSystem.ReadBinary(filename, (contents, userData) => { data = contents as byte[]; }, (fileError, fileName, param) => { }).wait();
				}
				return data;
			};


			var byteStream = new List<byte>();
			// concatenate file contents into one large byte array
			foreach(var file in fileList)
			{
				var thisFile = SolbeTec.Core.Utils.MacroExpansion.Expand(file);
				byte[] content = GetBinary(thisFile);
				if(content != null)
				{
					byteStream.AddRange(content);
				}
			}

			// hash it
			SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider();
			byte[] hash = hasher.ComputeHash(byteStream.ToArray());

			// take five bytes from the hash and convert to hex
			var random = new Random();
			// SHA-1 yields 20 bytes; five consecutive bytes are read from a random start, wrapping
			// with the modulo. "X" without a width drops leading zeros, so 0x0A becomes "A" and
			// the token is 5 to 10 characters long.
			var rand = random.Next(hash.Length);
			string s = string.Empty;
			for (int i = 0; i < 5; ++i)
			{
				s += hash[(rand++)%hash.Length].ToString("X");
			}

			return s;
		}

		/// <summary>
		/// Returns 0 when the license file and the current user's module list agree for every
		/// module checked, -1 on any mismatch, and -2 when an exception escapes a check.
		/// </summary>
		internal static int CheckLicenseModules()
		{
			int retVal = 0;
			Action<string> actionTrue = (e) =>
			{
				if(!IDE.UserManager.GetCurrentUser().License.Modules.Contains(e))
				{
					retVal = -1;
				}
			};
			Action<string> actionFalse = (e) =>
			{
				if(IDE.UserManager.GetCurrentUser().License.Modules.Contains(e))
				{
					retVal = -1;
				}
			};

			try
			{
				CheckModule("android", actionTrue, actionFalse);
				CheckModule("ios", actionTrue, actionFalse);
				CheckModule("ps4", actionTrue, actionFalse);
				CheckModule("ps4", actionTrue, actionFalse);
				CheckModule("HTML5", actionTrue, actionFalse);
			}
			catch (Exception)
			{
				retVal = -2;
			}

			return retVal;
		}

		static void CheckModule(string module, Action<string> actionTrue, Action<string> actionFalse)
		{
			// The license file is read again on each call; the component list comes from "Addons"
			// split on '.', or else from "components" split on ';'. Each component is trimmed and
			// compared to the module exactly and case-sensitively, so "android; HTML5" matches
			// "HTML5".
			var path = SolbeTec.Core.Utils.MacroExpansion.Expand(IDE.UserManager.GetCurrentUser().LicenseFile);
			if (FileSystem.FileExists(path).wait() == FileError.OK)
			{
				FileSystem.ReadBinary(path, (data, userData) =>
				{
					var contents = License.ParseLicenseDataFromString(System.Text.Encoding.UTF8.GetString(data as byte[]));

					var componentsKey = contents.ContainsKey("Addons") ? "Addons" : "components";
					var componentsSplit = (componentsKey == "Addons") ? '.' : ';';

					if(contents.ContainsKey(componentsKey))
					{
						var components = contents[componentsKey].Split(componentsSplit);
						foreach(var component in components)
						{
							if(component.Trim() == module)
							{
								actionTrue(module);
								return;
							}
						}
					}
					// Reached when the key is absent or no component matches; a read error and a
					// missing file are also treated as the module not being listed.
					actionFalse(module);
				}, (error, file, param) => { actionFalse(module); }).wait();
			}
			else
			{
				actionFalse(module);
			}
		}
	}
}
