/*
 * Writes the current user's license state and machine details to the developer log whenever the
 * license's validated flag changes. Init hooks CheckLicenseStatus onto the window manager's
 * pre-process event, which passes a time step, and the project-loaded handler unhooks it again. So
 * reports can only happen before a project loads. ReportLicenseState gathers reason text, device
 * identifiers, culture, region and CPU facts, sending each line through Report.
 */
using System;
using System.Text;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using System.Runtime.CompilerServices;
using SolbeTec.GUI;
using System.Globalization;

namespace SolbeTec.User
{
    [OptionalComponent("LicenseReport")]
    class LicenseReport
    {
        /// <summary>
        /// Boxed copy of the last reported Validated value; null means nothing has been reported
        /// yet, so the first check that finds a license always reports.
        /// </summary>
        object LicenseValidated;

        [OptionalComponentInit]
        internal void Init()
        {
            WindowManager.OnPreProcess += CheckLicenseStatus;

            IDE.OnProjectLoaded += () => {
                IDE.OnProjectLoaded.RemoveThis();
                // After this, license changes are no longer noticed or logged.
                WindowManager.OnPreProcess -= CheckLicenseStatus;
            };
        }

        void CheckLicenseStatus(TimeSpan _dt)
        {
            // If the manager, the user or the license is null, this call does nothing and leaves
            // LicenseValidated as it was.
            if (IDE.UserManager != null && IDE.UserManager.GetCurrentUser() != null && IDE.UserManager.GetCurrentUser().License != null) {
                // Reports on first sight and on every flip: false then true gives two reports,
                // while further calls that still see true give none.
                if (LicenseValidated == null || IDE.UserManager.GetCurrentUser().License.Validated != (bool)LicenseValidated) {
                    LicenseValidated = IDE.UserManager.GetCurrentUser().License.Validated;
                    ReportLicenseState();
                }
            }
        }

        void ReportLicenseState()
        {
            var manager = IDE.UserManager;
            var license = IDE.UserManager.GetCurrentUser().License;
#pragma warning disable CS0612 // Type or member is obsolete
            Report("[Machine]");
#pragma warning restore CS0612 // Type or member is obsolete
            // Each reason line shows the translated text followed by the raw key in brackets.
            Report("\t" + Language.GetString(license.LocalisedReason) + " (" + license.LocalisedReason + ")");
            // The detailed reason is formatted with its arguments only when arguments are present.
            if (license.LocalisedDetailedReasonArgs != null)
                Report("\t" + Language.GetString(license.LocalisedDetailedReason, license.LocalisedDetailedReasonArgs) + " (" + license.LocalisedDetailedReason + ")");
            else
                Report("\t" + Language.GetString(license.LocalisedDetailedReason) + " (" + license.LocalisedDetailedReason + ")");
            Report("\tHDD = " + manager.DeviceID);
            Report("\t    = " + manager.GenerateLocalMachineID());

            CultureInfo currentCulture = CultureInfo.InstalledUICulture;
            Report("\t\tCulture = " + currentCulture.TwoLetterISOLanguageName);
            RegionInfo currentRegion = RegionInfo.CurrentRegion;
            Report("\t\tRegion = " + currentRegion.TwoLetterISORegionName);
            Report("\t\tMachineName = " + System.Environment.MachineName);

            Report("\t\tProcessors = " + System.Environment.ProcessorCount.ToString());
            Report("\t\tCPU Info = " + Analytics.GetCPUInfo());

            Report("\tString = " + manager.getMD5String(manager.GetLocalMachineID()));
            Report("\tBytes = \n" + manager.DebugOutputByteArray(manager.GetLocalMachineID()));
        }

        #region Trouble-shooting

        /// <summary>
        /// NoInlining keeps Report as its own frame in stack traces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Report(string _logOutput)
        {
            Log.WriteLine(eLog.Developer, _logOutput);
        }

        #endregion
    }
}
