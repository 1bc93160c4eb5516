/*
 * Reports the current user's licensed modules, or null without a user or license, and has the
 * current project's adapter verify licensed options.
 */
using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec
{
	internal sealed class LicenseModulesSource : ILicenseModulesSource
	{
		public IEnumerable<string> Modules => SolbeTec.IDE.UserManager.GetCurrentUser()?.License?.GetModules();

		public void AddMissingOptions()
		{
			((ResourceBase)ProjectInfo.Current)?.adapter<GMProjectAdapter>().VerifyLicensedOptions();
		}
	}
}
