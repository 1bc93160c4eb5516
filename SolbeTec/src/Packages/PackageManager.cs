using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;

namespace SolbeTec.Packages
{
    /// <summary>
    /// The IDE's package manager: the package tool (gmpm, loaded through GMPMUtil) installs packages from the
    /// registry (preference machine.GMPM.packagesRemote) into ${user_directory}/Packages with the node cache in
    /// ${user_directory}/node, and answers get_package_toolpath and open_package_manager.
    /// </summary>
    public static class PackageManager
    {
        public static void Initialise()
        {
            GMPMUtil.LoadGMPMAssembly(MacroExpansion.Expand("${gmpm_path}"));
            PackageManagerEvents.InstallDir = MacroExpansion.Expand("${user_directory}/Packages");
            Command.add(new Func<string, string>(GetPackageToolPath), "yy_get_package_toolpath", "get_package_toolpath", "The installed tool of a package", "function");
            Command.add(new Action<string>(OpenPackageManager), "yy_open_package_manager", "open_package_manager", "Lists a group's packages to install", "function");
            GMPMUtil.InitialiseGMPMWithNPM(MacroExpansion.Expand("${user_directory}/node"), null, null, _result =>
            {
                if (_result.success)
                    WindowManager.DoNowIfOnMainThreadOrDefer(() => PackageManagerEvents.OnPackageManagerInitialised.Throw(PackageManagerEvents.InstallDir));
            });
        }

        /// <summary>The file an installed package's json names as its "main", in the package's folder; null when not installed.</summary>
        private static string GetPackageToolPath(string _package)
        {
            string json = GMPMUtil.gmpmInitialised ? GMPMUtil.GetInstalledPackageJsonFile(PackageManagerEvents.InstallDir, _package) : null;
            string main = File.Exists(json) ? (string)JObject.Parse(File.ReadAllText(json))["main"] : null;
            return main == null ? null : Path.Combine(Path.GetDirectoryName(json), main);
        }

        /// <summary>A window listing the registry's packages of the group's scope ("GM Tools": @gm-tools/...), each installed by its button.</summary>
        private static void OpenPackageManager(string _group)
        {
            string registry = PreferencesManager.Get<string>("machine.GMPM.packagesRemote", true);
            string scope = "@" + _group.ToLowerInvariant().Replace(' ', '-') + "/";
            var window = new Window(_group, 0, 0, 400, 300, eWindowFlags.Default, null);
            var list = new StackPanel();
            foreach (string name in GMPMUtil.GetAvailablePackages(registry, null, null).Keys.Where(_name => _name.StartsWith(scope)))
            {
                var install = new Button(eButtonFlags.None, name, 380, 24);
                // (the button holds its handler, which the button's event only references weakly)
                ButtonClick click = () => Install(name, registry);
                install.Tag = click;
                install.OnButtonClick += click;
                list.AddGadget(install);
            }
            window.ClientPanel.AddChildGadget(list);
            IDE.WindowManager.AddWindow(window);
        }

        private static void Install(string _package, string _registry)
        {
            var result = GMPMUtil.InvokeGMPMRunInstallProcessFromDictionary(new Dictionary<string, string> { [_package] = "*" }, PackageManagerEvents.InstallDir, _registry).Result;
            if (result.success)
                PackageManagerEvents.OnPackageManagerInstallComplete.Throw(PackageManagerEvents.InstallDir, "");
        }
    }
}
