using System.Collections.Generic;

using static SolbeTec.IDE;

namespace SolbeTec.Resources
{
	/**	@internal
	 * Provides a standard way to get the enabled modules from the user's license.
	 */
	internal sealed class
	LicenseModulesSource
		: ILicenseModulesSource
	{
		public IEnumerable<string>
		Modules
		{
			get
			{
				// Null, not an empty sequence, when there is no user or no licence.
				return UserManager.A()?.License?.blv();
			} // get
		} // Modules

		/// Adds export options that are licensed to the Project if it's not already.
		public void
		AddMissingOptions()
		{ 
			// Does nothing when no project is open.
			ProjectInfo.Current?.adapter<GMProjectAdapter>().VerifyLicensedOptions();
		} // AddMissingOptions
	}
}
