/*
 * Gives each build target a numeric id and relates those ids to included-file platform names, to a
 * console subset and to bit masks keyed by short platform names. The ids double as bit positions:
 * each TargetMask entry is 1 shifted left by the matching id, so "ps4" is 1L << 32, matching
 * kTARGET_PS4. GetTargetNameFromMask looks up names in TargetList by key.
 */
using System.Collections.Generic;

namespace SolbeTec.Utils
{
	public class Targets
	{
        /// <summary>
        /// Ids run upward from 0, with -1 meaning no known target; ids up to 63 fit in a long bit
        /// mask.
        /// </summary>
        public const int kTARGET_UNKNOWN = -1;
        public const int kTARGET_WINDOWS = 0;
        public const int kTARGET_MACOS = 1;
        public const int kTARGET_IOS = 2;
        public const int kTARGET_ANDROID = 3;
        public const int kTARGET_PSP = 4;
        public const int kTARGET_HTML5 = 5;
        public const int kTARGET_WINDOWS_CPLUSPLUS = 6;
        public const int kTARGET_LINUX = 7;
        public const int kTARGET_RASPBERRY_PI = 8;
        public const int kTARGET_BLACKBERRY = 9;
        public const int kTARGET_XBOX_360 = 10;
        public const int kTARGET_PLAYSTATION_SUITE = 11;
        public const int kTARGET_WINDOWS_PHONE = 12;
        public const int kTARGET_SYMBIAN = 13;
        public const int kTARGET_STEAM_WORKSHOP = 14;
        public const int kTARGET_METRO_JAVASCRIPT = 15;
        public const int kTARGET_TIZEN = 16;
        public const int kTARGET_WINDOWS_TEST_CPLUSPLUS = 17;
        public const int kTARGET_ANDROID_MIPS = 18;
        public const int kTARGET_NEOGEOX = 19;
        public const int kTARGET_LLVM_WINDOWS = 20;
        public const int kTARGET_LLVM_ANDROID = 21;
        public const int kTARGET_METRO_NATIVE = 22;
        public const int kTARGET_TIZEN_NATIVE = 23;
        public const int kTARGET_LLVM_TIZEN = 24;
        public const int kTARGET_LLVM_IOS = 25;
        public const int kTARGET_LLVM_MAC = 26;
        public const int kTARGET_LLVM_LINUX = 27;
        public const int kTARGET_LLVM_WINDOWS_PHONE = 28;
        public const int kTARGET_LLVM_WINDOWS_8 = 29;
        public const int kTARGET_ANDROID_TEST = 30;
        public const int kTARGET_PSVITA = 31;
        public const int kTARGET_PS4 = 32;
        public const int kTARGET_WIIU = 33;
        public const int kTARGET_3DS = 34;
        public const int kTARGET_XBONE = 35;
        public const int kTARGET_LLVM_PSVITA = 36;
        public const int kTARGET_LLVM_PS4 = 37;
        public const int kTARGET_LLVM_WIIU = 38;
        public const int kTARGET_LLVM_3DS = 39;
        public const int kTARGET_LLVM_XBONE = 40;
        public const int kTARGET_PS3 = 41;
        public const int kTARGET_LLVM_PS3 = 42;
        public const int kTARGET_FREE = 43;
        public const int kTARGET_YOYOPLAYER = 44;
        public const int kTARGET_MICROSOFT_UAP = 45;
        public const int kTARGET_LLVM_MICROSOFT_UAP = 46;
        public const int kTARGET_ANDROID_TV = 47;
        public const int kTARGET_LLVM_ANDROID_TV = 48;
        public const int kTARGET_AMAZON_FIRE_TV = 49;
        public const int kTARGET_LLVM_AMAZON_FIRE_TV = 50;
        public const int kTARGET_ANDROID_TV_TEST = 51;
        public const int kTARGET_ALLOW_JAVASCRIPT = 52;
        public const int kTARGET_APPLE_TV = 53;
        public const int kTARGET_LLVM_APPLE_TV = 54;
        public const int kTARGET_LLVM_RASPBERRY_PI = 55;
        public const int kTARGET_AMAZON_FIRE_EXPIRED = 56;
        public const int kTARGET_SWITCH = 57;
        public const int kTARGET_LLVM_SWITCH = 58;
        public const int kTARGET_PS5 = 59;
        public const int kTARGET_LLVM_PS5 = 60;
        public const int kTARGET_XBOXSERIESXS = 61;
        public const int kTARGET_LLVM_XBOXSERIESXS = 62;
        public const int kTARGET_WEBASSEMBLY = 63;
        public const int kTARGET_TORMEVIA = 34;

        /// <summary>
        /// Covers only some targets, in this order. The Windows entry is keyed by
        /// kTARGET_WINDOWS_CPLUSPLUS (6), not kTARGET_WINDOWS (0). The field is readonly, but any
        /// caller can still change the list's contents.
        /// </summary>
        public static readonly List<KeyValuePair<int, string>> TargetList = new List<KeyValuePair<int, string>>() { new KeyValuePair<int,string>(kTARGET_WINDOWS_CPLUSPLUS, "IncludedFilesPlatform_Windows"), new KeyValuePair<int,string>(kTARGET_MACOS, "IncludedFilesPlatform_Mac_OS_X"), new KeyValuePair<int,string>(kTARGET_IOS, "IncludedFilesPlatform_iOS"),
        new KeyValuePair<int,string>(kTARGET_ANDROID, "IncludedFilesPlatform_Android"),  new KeyValuePair<int,string> (kTARGET_HTML5, "IncludedFilesPlatform_HTML5"),
            new KeyValuePair<int,string> (kTARGET_LINUX, "IncludedFilesPlatform_Ubuntu_Linux"), new KeyValuePair<int,string>(kTARGET_PS4,  "IncludedFilesPlatform_PlayStation_4"), new KeyValuePair<int,string> (kTARGET_PS5,  "IncludedFilesPlatform_PlayStation_5"), new KeyValuePair<int,string> (kTARGET_XBOXSERIESXS,  "IncludedFilesPlatform_Xbox_Series_XS"), new KeyValuePair<int,string> (kTARGET_SWITCH,  "IncludedFilesPlatform_Switch"), new KeyValuePair<int,string> (kTARGET_APPLE_TV,  "IncludedFilesPlatform_TV_OS"), new KeyValuePair<int,string> (kTARGET_TORMEVIA,  "IncludedFilesPlatform_TORMEVIA") };

        /// <summary>
        /// Lists the four console ids, meant to be tested by id with Contains.
        /// </summary>
        public static readonly List<int> ConsoleTargets = new List<int>() { kTARGET_PS4, kTARGET_PS5, kTARGET_XBOXSERIESXS, kTARGET_SWITCH };

		/// <summary>
		/// Keys are matched ignoring case, so "PS4" and "ps4" give the same mask. Windows uses bit
		/// 6 and xboxone bit 35, matching kTARGET_WINDOWS_CPLUSPLUS and kTARGET_XBONE. The "wasm"
		/// entry sets bit 63, the sign bit, so its value is long.MinValue and therefore negative.
		/// </summary>
		public static Dictionary<string, long> TargetMask = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase)
													 {
														 {"Mac", 1L << 1},
														 {"ios", 1L << 2   },
														 {"android", 1L << 3},
														 {"HTML5", 1L << 5},
														 {"Windows", 1L << 6},
														 {"Linux", 1L << 7},
														 {"WinPhone8", 1L << 12},
														 {"ps4",1L << 32},
														 {"ps5",1L << 59},
														 {"xboxone",1L << 35},
														 {"xboxseriesxs",1L << 61},
														 {"windowsuap",1L << 45},
														 {"tvos",1L << 53},
														 {"switch", 1L << 57},
														 {"wasm", 1L << 63},
														 { "tormevia", 1L << 34 }
													 };
        /// <summary>
        /// Searches TargetList in order for the first pair whose key equals the argument exactly,
        /// so passing 1 gives "IncludedFilesPlatform_Mac_OS_X". With no match, Find returns a
        /// default pair and the result is null; kTARGET_WINDOWS (0) is one such case.
        /// </summary>
        public static string GetTargetNameFromMask(long _targetMask)
        {
            return TargetList.Find(item => item.Key == _targetMask).Value;
        }


	}
}
