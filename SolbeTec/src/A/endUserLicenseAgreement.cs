/*
 * Answers three keyed queries through a callback passed to UserManager.A, encoding an assembly
 * write-time check, a partial file hash and a license-platform check into strings. Register
 * installs the callback on the first project load, and GetSecret dispatches on the key. Outcomes
 * are mixed with random values so that only a range or specific bits carry them; EvaluateSecrets
 * reads a dictionary from UserManager.x() using the same keys and maps it to one of three numeric
 * ranges. CheckLicensedPlatforms re-reads the license file for each platform name and uses
 * LicenseFileEntryCheck to look that name up and report a pass or a fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GMSProxy;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using static SolbeTec.IDE;
using FileError = global::Core.CoreOS.FileAPI.FileError;
using FendaRen;

namespace A
{
	static class LicenseValidation
	{
		internal static void Register()
		{
			var _enabled = true;
			OnProjectLoaded.DoOnce((ProjectLoadedMessage _arg) =>
			{
				if (_enabled)
				{
					InstallSecretProvider();
				}
			});
		}

		static void InstallSecretProvider()
		{
			UserManager.A(e => GetSecret(e));
		}

		static string GetSecret(string e)
		{
			// Example: when AssembliesUnmodified returns false the result lies in 128 to 255,
			// otherwise in 0 to 127, so a value below 128 means the check passed.
			if (e == fd.aru.BD())
			{
				var _rnd = new Random();
				if (!AssembliesUnmodified())
				{
					return _rnd.Next(128, 256).ToString();
				}

				return _rnd.Next(128).ToString();
			}
			else if (e == fd.aru.Bd())
			{
				return HashFiles(new List<string>() { fd.aru.BC(), fd.aru.Bc() });
			}
			else if (e == fd.aru.BE())
			{
				int x = new Random().Next(1024);
				// The outcome goes into bits 128 and 512 of a random value below 1024: result 0
				// sets 128 and clears 512, -1 clears both, and -2 sets 512 and clears 128, with
				// the other bits left random. Example: 700 (512 + 128 + 60) with result 0 becomes
				// 188.
				switch (CheckLicensedPlatforms())
				{
					case 0:
						if ((x & 128) == 0)
						{
							x |= 128;
						}

						if ((x & 512) != 0)
						{
							x &= ~512;
						}
						break;

					case -1:
						if ((x & 128) != 0)
						{
							x &= ~128;
						}

						if ((x & 512) != 0)
						{
							x &= ~512;
						}
						break;

					case -2:
						if ((x & 512) == 0)
						{
							x |= 512;
						}

						if ((x & 128) != 0)
						{
							x &= ~128;
						}
						break;
				}

				return x.ToString();
			}

			// Any other key throws.
			throw new InvalidDataException();
		}

		internal static string EvaluateSecrets()
		{
			var _rnd = new Random();
			var _secrets = UserManager.x();
			// If either key is missing the result is 2048 to 4095.
			if (!_secrets.ContainsKey(fd.aru.BD()) || !_secrets.ContainsKey(fd.aru.BE()))
			{
				return _rnd.Next(2048, 4096).ToString();
			}

			// Both conditions give 0 to 1023, otherwise 1024 to 2047. int.Parse throws
			// FormatException on a non-numeric value, and nothing here catches it.
			if (int.Parse(_secrets[fd.aru.BD()]) < 128 && (int.Parse(_secrets[fd.aru.BE()]) & 128) != 0)
			{
				return _rnd.Next(0, 1024).ToString();
			}
			return _rnd.Next(1024, 2048).ToString();
		}

		/// <summary>
		/// Reports unchanged only when every listed assembly exists on disk and was last written on
		/// the same UTC calendar day as the entry assembly and within 60 minutes of it; any
		/// exception counts as changed.
		/// </summary>
		internal static bool AssembliesUnmodified()
		{
			try
			{
				var _executing = System.Reflection.Assembly.GetEntryAssembly();
				var _dir = RalvoVel.GetDirectoryName(_executing.Location);

				var _core = System.Reflection.Assembly.GetExecutingAssembly();
				var _assList = new List<System.Reflection.Assembly>();
				_assList.Add(System.Reflection.Assembly.GetAssembly(typeof(SolbeTec.IDE)));
				_assList.Add(System.Reflection.Assembly.GetAssembly(typeof(SolbeTec.Core.Utils.Log)));
				_assList.Add(System.Reflection.Assembly.GetAssembly(typeof(SolbeTec.Graphics.Texture)));
				_assList.Add(System.Reflection.Assembly.GetAssembly(typeof(GMSProxy.NetworkProxy)));
				_assList.Add(System.Reflection.Assembly.GetAssembly(typeof(FendaRen.CodeEditor)));
				// Adds each loaded assembly that references the executing assembly by full name,
				// skipping any that are already listed.
				foreach (var _ref in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (_ref.GetReferencedAssemblies().FirstOrDefault(x => x.FullName == _core.FullName) != null)
					{
						if (!_assList.Contains(_ref))
						{
							_assList.Add(_ref);
						}
					}
				}

				var _executingFileInfo = new FileInfo(_executing.Location);
				var _ptDate = _executingFileInfo.LastWriteTimeUtc;

				foreach (var _ass in _assList)
				{
					var _path = _ass.Location;
					// An empty Location falls back to a file named after the manifest module in
					// the entry assembly's directory.
					if (string.IsNullOrWhiteSpace(_path))
					{
						_path = RalvoVel.Combine(_dir, _ass.ManifestModule.ScopeName);
					}

					if (FileSystem.FileExists(_path, null, null).wait() == FileError.OK)
					{
						var _assFileInfo = new FileInfo(_path);
						// Example: entry written at 10:00 and assembly at 10:59 on the same day
						// passes; 11:00 fails the 60-minute test; 23:50 against 00:10 the next day
						// fails the day test despite a 20-minute gap.
						var _check = Math.Abs(_assFileInfo.LastWriteTimeUtc.Year - _ptDate.Year) > 0
							|| Math.Abs(_assFileInfo.LastWriteTimeUtc.Month - _ptDate.Month) > 0
							|| Math.Abs(_assFileInfo.LastWriteTimeUtc.Day - _ptDate.Day) > 0
							|| Math.Abs((_assFileInfo.LastWriteTimeUtc - _ptDate).TotalMinutes) >= 60;
						if (_check)
							return false;
					}
					else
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
		/// Returns null when the file is absent or when the read delivers something other than a
		/// byte array.
		/// </summary>
		private static byte[] ReadFileBytes(string y)
		{
			byte[] z = null;
			if (FileSystem.FileExists(y, null, null).wait() == FileError.OK)
			{
				FileSystem.ReadBinary(y,
				(object _data, object _arg) => { z = _data as byte[]; }, null).wait();
			}

			return z;
		}
        
		/// <summary>
		/// Concatenates the bytes of every readable path after macro expansion, so with no readable
		/// file it hashes zero bytes. It then formats five consecutive hash bytes starting at a
		/// random offset and wrapping around; with a 20-byte SHA-1 hash and offset 18, bytes 18,
		/// 19, 0, 1 and 2 are used.
		/// </summary>
		internal static string HashFiles(List<string> ab)
		{
			var ac = new List<byte>();
			foreach (var _path in ab)
			{
				var _arg = ReadFileBytes(MacroExpansion.Expand(_path));
				if (_arg != null)
				{
					ac.AddRange(_arg);
				}
			}

			var _sha = new SHA1CryptoServiceProvider();
			var _b = _sha.ComputeHash(ac.ToArray());
			var _num32 = new Random().Next(_b.Length);
			var _str = string.Empty;
			for (int i = 0; i < 5; i++)
			{
				_str += _b[_num32++ % _b.Length].ToString(fd.aru.Be());
			}

			return _str;
		}

		/// <summary>
		/// Returns 0 when every name passes and -1 when any fails; any exception gives -2, which
		/// overrides -1.
		/// </summary>
		internal static int CheckLicensedPlatforms()
		{
			var _valid = 0;
			// A name found in the file goes to _check, which fails it if the license modules lack
			// it; a name not found goes to _fail, which fails it if the modules contain it. A name
			// therefore passes only when the file and the modules agree.
			Action<string> _check = _e =>
			{
				if (!UserManager.A().License.GetModules().Contains(_e))
				{
					_valid = -1;
				}
			};
			Action<string> _fail = _e =>
			{
				if (UserManager.A().License.GetModules().Contains(_e))
				{
					_valid = -1;
				}
			};

			try
			{
				CheckLicenseFile(fd.aru.BF(), _check, _fail);
				CheckLicenseFile(fd.aru.Bf(), _check, _fail);
				CheckLicenseFile(fd.aru.BG(), _check, _fail);
				CheckLicenseFile(fd.aru.h(), _check, _fail);
				CheckLicenseFile(fd.aru.Bg(), _check, _fail);
			}
			catch (Exception)
			{
				_valid = -2;
			}

			return _valid;
		}

		/// <summary>
		/// The license file is read and parsed again for each name. A missing file or a read error
		/// sends the name to the bad callback.
		/// </summary>
		private static void CheckLicenseFile(string _val, Action<string> _goodCb, Action<string> _badCb)
		{
			var _vol = MacroExpansion.Expand(SolbeTec.IDE.UserManager.A().LicenseFile);
			if (FileSystem.FileExists(_vol, null, null).wait() == FileError.OK)
			{
				var _entryCheck = new LicenseFileEntryCheck(_val, _goodCb, _badCb);
				FileSystem.ReadBinary(_vol, _entryCheck.Check,
				(FileError _error, string _outPath, object _arg) => _badCb(_val)).wait();
			}
			else
			{
				_badCb(_val);
			}
		}
	}

	/// <summary>
	/// Each Check call runs exactly one of the two callbacks unless parsing throws.
	/// </summary>
	sealed class LicenseFileEntryCheck
	{
		readonly string _val;
		readonly Action<string> _goodCb;
		readonly Action<string> _badCb;

		internal LicenseFileEntryCheck(string _val, Action<string> _goodCb, Action<string> _badCb)
		{
			this._val = _val;
			this._goodCb = _goodCb;
			this._badCb = _badCb;
		}

		internal void Check(object _arg, object _arg2)
		{
			// The file bytes are decoded as UTF-8 before parsing.
			var _source = Encoding.UTF8.GetString(_arg as byte[]);

			Dictionary<string, string> _dict = null;
			Dictionary<string, object> _dictObj = null;

			var _key = fd.aru.BH();

			// The object branch expects the value under fd.aru.f() to be a string array. The
			// string branch prefers the fd.aru.T() key when present, otherwise fd.aru.t().
			if (UserManager.b())
			{
				global::A.a.A(_source, out _dictObj);
				_key = fd.aru.f();
			}
			else
			{
				global::A.a.A(_source, out _dict);
				_key = _dict.ContainsKey(fd.aru.T()) ? fd.aru.T() : fd.aru.t();
			}

			// The '.' separator applies only to the fd.aru.T() key; array values are never split.
			var _split = _key == fd.aru.T() ? '.' : ';';

			if ((_dict?.ContainsKey(_key) ?? false) || (_dictObj?.ContainsKey(_key) ?? false))
			{
				foreach (var _display in UserManager.b() ? _dictObj[_key] as string[] : _dict[_key].Split(_split))
				{
					// Entries are trimmed, then matched case-sensitively.
					if (_display.Trim() == this._val)
					{
						this._goodCb(this._val);
						return;
					}
				}
			}

			_badCb(_val);
		}
	}
}
