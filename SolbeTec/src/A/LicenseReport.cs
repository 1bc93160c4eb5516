/*
 * Logs license, user, locale and machine details to the developer log whenever the license value
 * read through License.A() changes, polling on every window pre-process tick until the first
 * project load. Init subscribes CheckLicenseState to the pre-process event and detaches it once a
 * project has loaded. CheckLicenseState compares the current boolean with the one kept in
 * lastLicenseState and calls Print on the first reading and on each change. Print builds each line
 * by joining pieces from fd.aru with values from the license, the user manager, the culture
 * settings and the environment, and sends every line through Write.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using static SolbeTec.IDE;

namespace A
{
    [OptionalComponent("LicenseReport")]
    class LicenseReport
    {
        /// <summary>
        /// Boxed bool of the last value printed; null means nothing has been printed yet, so the
        /// first check that gets past the guards always prints.
        /// </summary>
        private object lastLicenseState;

        [OptionalComponentInit()]
        internal void Init()
        {
            // The handle is kept so that the project-loaded handler can remove the polling; the
            // null-conditional there tolerates a null handle.
            var _preproc = SolbeTec.GUI.WindowManager.OnPreProcess.DoEveryTime(CheckLicenseState);
            SolbeTec.IDE.OnProjectLoaded.DoOnce((ProjectLoadedMessage _arg) => _preproc?.Remove());
        }

        void CheckLicenseState(TimeSpan _span)
        {
            // These three guards return quietly while the chain is incomplete, so the check simply
            // retries on the next tick.
            if (SolbeTec.IDE.UserManager == null)
                return;

            if (SolbeTec.IDE.UserManager.A() == null)
                return;

            if (SolbeTec.IDE.UserManager.A().License == null)
                return;

            // Example: the first tick reads true, so it prints and stores true; later ticks print
            // again only after the value turns false.
            if (lastLicenseState == null || (bool)lastLicenseState != SolbeTec.IDE.UserManager.A().License.A())
            {
                lastLicenseState = SolbeTec.IDE.UserManager.A().License.A();
                Print();
            }
        }

        void Print()
        {
            var _userManager = SolbeTec.IDE.UserManager;
            // No null checks here, because Print is only reached after CheckLicenseState has
            // verified this chain on the same tick.
            var _license = SolbeTec.IDE.UserManager.A().License;

            Write(fd.aru.av());
            Write(fd.aru.aW() + SolbeTec.Core.Utils.Language.GetString(_license.f()) + fd.aru.aw() + _license.f() + fd.aru.aX());

            // When g() is non-null it is passed to Language.GetString as an extra argument
            // alongside G(). Both branches append the raw G() value after the translated text.
            if (_license.g() != null)
                Write(fd.aru.aW() + SolbeTec.Core.Utils.Language.GetString(_license.G(), _license.g()) + fd.aru.aw() + _license.G() + fd.aru.aX());
            else
                Write(fd.aru.aW() + SolbeTec.Core.Utils.Language.GetString(_license.G()) + fd.aru.aw() + _license.G() + fd.aru.aX());

            Write(fd.aru.ax() + _userManager.a());
            Write(fd.aru.aY() + _userManager.F());
            // InstalledUICulture is the culture the operating system was installed with, which can
            // differ from the current thread's UI culture.
            CultureInfo _uiCulture = System.Globalization.CultureInfo.InstalledUICulture;
            Write(fd.aru.ay() + _uiCulture.TwoLetterISOLanguageName);
            System.Globalization.RegionInfo _culture = System.Globalization.RegionInfo.CurrentRegion;
            Write(fd.aru.aZ() + _culture.TwoLetterISORegionName);

            Write(fd.aru.az() + System.Environment.MachineName);
            Write(fd.aru.BA() + System.Environment.ProcessorCount.ToString());
            Write(fd.aru.Ba() + SolbeTec.Core.Utils.Analytics.GetCPUInfo());

            Write(fd.aru.BB() + _userManager.A(_userManager.f()));
            Write(fd.aru.Bb() + _userManager.a(_userManager.f()));
        }

        /// <summary>
        /// Keeps Write as a separate call frame instead of letting it be inlined into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Write(string _msg)
        {
            // Every line goes to the Developer log channel.
            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, _msg);
        }
    }
}
