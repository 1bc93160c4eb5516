/*
 * Declares the string names of target and host platforms, and installs on Initialize the two
 * delegates reached through the static import of TargetRuntimes: one lists target platforms, the
 * other maps runtime module keys to SupportedRuntimeModuleData. GetTargetPlatforms and
 * GetRuntimeModules only invoke whatever delegates are currently assigned, so they reflect this
 * class's lists only after Initialize has run. Each delegate builds a new collection on every
 * call, so a caller can change its result without affecting later calls.
 */
using System.Collections.Generic;
using SolbeTec.User;
using static SolbeTec.User.TargetRuntimes;

namespace A
{
    public static class RuntimeTargets
    {
        /// <summary>
        /// Values are used verbatim and their casing differs between entries, such as "android"
        /// next to "HTML5"; an ordinal comparison treats any other casing as a different name.
        /// </summary>
        public const string Android = "android";
        public const string HTML5 = "HTML5";
        public const string JavaScript = "JavaScript";
        public const string Linux = "Linux";
        public const string Mac = "Mac";
        public const string IOS = "ios";
        public const string TVOS = "tvos";
        public const string PS4 = "ps4";
        public const string PS5 = "ps5";
        public const string WASM = "wasm";
        public const string TormeVia = "tormevia";
        public const string Reddit = "reddit";
        public const string XboxOne = "xboxone";
        public const string XboxSeriesXS = "xboxseriesxs";
        public const string Tizen = "Tizen";
        public const string WinPhone8 = "WinPhone8";
        public const string Windows = "Windows";
        public const string Windows8 = "Windows8";
        public const string Windows8RT = "Windows8RT";
        public const string WindowsUAP = "windowsuap";
        public const string DebugInternal = "debug.internal";
        public const string Enterprise = "enterprise";
        public const string BetaFree = "beta.free";
        public const string Switch = "switch";
        public const string Switch2 = "switch2";
        public const string Trial30 = "trial30";
        public const string Trial30Ext = "trial30ext";
        public const string AmazonFire = "AmazonFire";
        public const string Cronus = "cronus";
        /// <summary>
        /// Host names are lowercase and separate from the capitalized target constants Windows, Mac
        /// and Linux above.
        /// </summary>
        internal const string HostWindows = "windows";
        internal const string HostMac = "mac";
        internal const string HostLinux = "linux";
        /// <summary>
        /// Includes the leading dot.
        /// </summary>
        internal const string BuildModuleExtension = ".build_module";

        internal static List<string> GetTargetPlatforms()
        {
            return SupportedTargetPlatforms();
        }

        internal static Dictionary<string, SupportedRuntimeModuleData> GetRuntimeModules()
        {
            return SupportedRuntimeModules();
        }

        public static void Initialize()
        {
            // Fifteen entries in this order, all taken from fd.aru rather than from the constants
            // above.
            SupportedTargetPlatforms = () => new List<string >()
            {fd.aru.dm(), fd.aru.dN(), fd.aru.dn(), fd.aru.Bg(), fd.aru.BF(),
                fd.aru.Bf(), fd.aru.dO(), fd.aru.BG(), fd.aru.h(), fd.aru.i(),
                fd.aru.@do(), fd.aru.j(), fd.aru.R(), fd.aru.s(), fd.aru.dP()};

            // Keys name runtime modules; each value gives a target, an optional required feature
            // and an optional receipt id. Several keys share one target: the fd.aru.au() and
            // fd.aru.dp() keys both use fd.aru.dm(), and the second also requires fd.aru.S(). Only
            // the last entry sets its own receipt id; the others fall back to their lowercased
            // target.
            SupportedRuntimeModules = () =>
            {
                // The collection initializer calls Add, so a repeated key would throw
                // ArgumentException on every call; keys must stay distinct.
                return new Dictionary<string, SupportedRuntimeModuleData>()
                {
                    {fd.aru.au(), new SupportedRuntimeModuleData(fd.aru.dm(), null, null)},
                    {fd.aru.dp(), new SupportedRuntimeModuleData(fd.aru.dm(), fd.aru.S(), null)},
                    {fd.aru.dQ(), new SupportedRuntimeModuleData(fd.aru.dq(), null, null)},
                    {fd.aru.at(), new SupportedRuntimeModuleData(fd.aru.dN(), null, null)},
                    {fd.aru.dR(), new SupportedRuntimeModuleData(fd.aru.dN(), fd.aru.S(), null)},
                    {fd.aru.aU(), new SupportedRuntimeModuleData(fd.aru.dn(), null, null)},
                    {fd.aru.dr(), new SupportedRuntimeModuleData(fd.aru.dn(), fd.aru.S(), null)},
                    {fd.aru.dS(), new SupportedRuntimeModuleData(fd.aru.Bg(), null, null)},
                    {fd.aru.BF(), new SupportedRuntimeModuleData(fd.aru.BF(), null, null)},
                    {fd.aru.Bf(), new SupportedRuntimeModuleData(fd.aru.Bf(), null, null)},
                    {fd.aru.dO(), new SupportedRuntimeModuleData(fd.aru.dO(), null, null)},
                    {fd.aru.BG(), new SupportedRuntimeModuleData(fd.aru.BG(), null, null)},
                    {fd.aru.h(), new SupportedRuntimeModuleData(fd.aru.h(), null, null)},
                    {fd.aru.i(), new SupportedRuntimeModuleData(fd.aru.i(), null, null)},
                    {fd.aru.@do(), new SupportedRuntimeModuleData(fd.aru.@do(), null, null)},
                    {fd.aru.j(), new SupportedRuntimeModuleData(fd.aru.j(), null, null)},
                    {fd.aru.R(), new SupportedRuntimeModuleData(fd.aru.R(), null, null)},
                    {fd.aru.ds(), new SupportedRuntimeModuleData(fd.aru.R(), fd.aru.S(), null)},
                    {fd.aru.s(), new SupportedRuntimeModuleData(fd.aru.R(), null, fd.aru.R())}
                };
            };
        }
    }
}
