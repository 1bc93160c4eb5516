using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolbeTec.Tests.Gmpm
{
    /// <summary>The IDE's package manager over a registry of its own, on the IDE's desktop.</summary>
    [Collection("CoreOS SDL")]
    public class PackageManagerTests
    {
        /// <summary>
        /// The IDE's package manager as the start makes it (gmpm through GMPMUtil, the node cache in the user's folder, where
        /// the machine's node and npm stand for the archive the program unpacks there): the group the project tool names
        /// ("GM Tools") lists its package, whose button installs it; its tool is then found.
        /// </summary>
        [RegistryFact]
        public void ThePackageManagerInstallsAGroupsPackageAndFindsItsTool()
        {
            using var registry = new GmpmRegistry();
            // the desktop with the skin and language bundles
            using var ide = new SolbeTec.Tests.GUI.IdeBundles();
            var desk = ide.Desk;
            string src = GmpmRun.NewTempDir(), user = GmpmRun.NewTempDir();
            GmpmRegistry.WritePackage(src, "tool", "{ \"name\": \"@gm-tools/tool\", \"version\": \"1.0.0\", \"main\": \"tool.txt\", \"gm\": { \"destination\": \"tools/tool\" } }");
            File.WriteAllText(Path.Combine(src, "packages.txt"), "tool.json tool\n");
            var (exit, output) = registry.Publish(src, "packages.txt");
            Assert.True(exit == 0, output);
            string npm = Path.GetDirectoryName(Path.GetDirectoryName(new FileInfo("/usr/bin/npm").ResolveLinkTarget(true)?.FullName ?? "/usr/lib/node_modules/npm/bin/npm-cli.js"));
            Directory.CreateDirectory(Path.Combine(user, "node", "node", "bin"));
            Directory.CreateDirectory(Path.Combine(user, "node", "node", "lib", "node_modules"));
            File.CreateSymbolicLink(Path.Combine(user, "node", "node", "bin", "node"), "/usr/bin/node");
            Directory.CreateSymbolicLink(Path.Combine(user, "node", "node", "lib", "node_modules", "npm"), npm);
            if (!SolbeTec.Core.Utils.MacroExpansion.IsReady())
                SolbeTec.Core.Utils.DefaultMacros.RegisterDefaultMacros();
            var macros = SolbeTec.Core.Utils.MacroExpansion.GetMacros();
            string userBefore = macros.GetValueOrDefault("user_directory");
            SolbeTec.Core.Utils.MacroExpansion.Add("user_directory", user);
            // the package tool's path, a macro of the signed configuration
            SolbeTec.Core.Utils.MacroExpansion.Add("gmpm_path", Path.Combine(AppContext.BaseDirectory, "gmpm.dll"));
            // the registry the user's preferences name
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(user);
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("machine.GMPM.packagesRemote", registry.Url);
            try
            {
                SolbeTec.Packages.PackageManager.Initialise();
                Assert.True(SolbeTec.Core.Utils.GMPMUtil.gmpmInitialised);

                SolbeTec.Plugins.Command.execute("open_package_manager", "GM Tools");
                var window = desk.Manager.Desktops.SelectMany(_d => desk.Manager.GetDesktopDetails(_d).WindowList).OfType<SolbeTec.GUI.Gadgets.Window>().Single(_w => _w.Title == "GM Tools");
                var list = (SolbeTec.GUI.Gadgets.StackPanel)window.ClientPanel.ChildGadgets[0];
                ((SolbeTec.GUI.Gadgets.Button)list.StackedGadgets.Single()).ClickButton();

                Assert.Equal("tool data", File.ReadAllText(Path.Combine(user, "Packages", "tools", "tool", "tool.txt")));
                Assert.Equal(Path.Combine(user, "Packages", "tools", "tool", "tool.txt"), SolbeTec.Plugins.Command.execute("get_package_toolpath", "@gm-tools/tool"));
                window.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Cancel);
            }
            finally
            {
                SolbeTec.Core.Utils.MacroExpansion.Add("user_directory", userBefore);
            }
        }
    }
}
