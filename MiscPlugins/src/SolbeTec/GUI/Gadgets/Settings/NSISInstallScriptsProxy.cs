/*
 * Two preference holders: the proxy exposes one children-type group under the Windows installer
 * settings, and that group's object, created in the constructor, holds a single text preference
 * that starts empty.
 */
using System;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Settings
{
	public class NSISInstallScriptsProxy
	{
		public NSISInstallScriptsProxy()
		{
			InstallScripts = new NSISInstallScripts();
		}
		
		[Prefs("game.Windows.Installer", "NSIS Installer Scripts", "nsis_installer_scripts", ePrefType.children)]
		public NSISInstallScripts InstallScripts { get; set; }
	}

	public class NSISInstallScripts
	{
		public NSISInstallScripts()
		{
			Proxy = String.Empty;
		}

		[Prefs("Proxy", "Proxy", null, ePrefType.text_string)]
		public string Proxy { get; set; }
	}
}
