/*
 * Keeps the DPI override settings (a percentage, an enabled flag, vsync and a D3D11 bitblt flag)
 * and moves them to and from a JSON object of four keys in a file under the expanded system
 * directory. Load falls back to Default when the file is missing. LoadFrom starts from Default and
 * overwrites only the keys it finds, and any exception while reading returns Default instead. Save
 * writes JsonFileContent and blocks until the write completes.
 */
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.User;
using Core.CoreOS.System;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public class DPIOverrideFile
    {
        #region Fields
        public int value;
        public bool enabled;
        public bool vsync;
        public bool bitblt;
        #endregion

        #region Template
        public const string StandardFilename = "dpi_override.json"; 
        /// <summary>
        /// Built afresh on every read from the current desktop override percentage and platform
        /// flags, so LoadFrom can change its copy without touching what other callers get.
        /// </summary>
        public static DPIOverrideFile Default => new DPIOverrideFile(Desktop.MasterDPIOverridePercentageInt, true, SystemPlatform.VSync, SystemPlatform.D3D11Bitblt);
        #endregion

        #region Construction
        public DPIOverrideFile(int value, bool enabled, bool vsync, bool bitblt)
        {
            this.value = value;
            this.enabled = enabled;
            this.vsync = vsync;
            this.bitblt = bitblt;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// The "${system_directory}" macro is joined with the file name before expansion, and the
        /// result then passes through PlatformSafePath for the host OS.
        /// </summary>
        public static string StandardPath => FileSystem.PlatformSafePath(MacroExpansion.Expand(Core.Utils.RalvoVel.Combine("${system_directory}", StandardFilename)));

        private const string c_keyVSync = "vsync_enabled";
        private const string c_keyEnabled = "is_enabled";
        private const string c_keyPercentage = "percentage";
        private const string c_keyD3D11Bitblt = "d3d11bitblt_enabled";

        public string JsonFileContent => Core.Utils.FileAPI.JsonHelper.Serialize(new Dictionary<string, object>
        {
            [c_keyVSync]        = vsync,
            [c_keyEnabled]      = enabled,
            [c_keyPercentage]   = value,
            [c_keyD3D11Bitblt]  = bitblt,
        });

        public static DPIOverrideFile Load()
        {
            var lSavePath = StandardPath;
            if (!File.Exists(lSavePath)) return Default;
            return LoadFrom(lSavePath);
        }

        public static DPIOverrideFile LoadFrom(string path)
        {
            var ret = Default;
            try
            {
                // The error output is not inspected; if the deserializer yields null, the first
                // TryGetValue throws and the catch below returns defaults.
                var dict = Core.Utils.FileAPI.JsonHelper.Deserialize<Dictionary<string, object>>(File.ReadAllText(path), out var ex);

                // Each key is optional, so a file holding only "percentage" keeps the default
                // vsync, enabled and bitblt values. The casts unbox, so a stored value of another
                // type throws and discards the whole file, not just that key.
                if (dict.TryGetValue(c_keyVSync, out var value))
                {
                    ret.vsync = (bool)value;
                }

                if (dict.TryGetValue(c_keyEnabled, out value))
                {
                    ret.enabled = (bool)value;
                }

                if (dict.TryGetValue(c_keyPercentage, out value))
                {
                    ret.value = (int)value;
                }
                
                if (dict.TryGetValue(c_keyD3D11Bitblt, out value))
                {
                    ret.bitblt = (bool)value;
                }

                return ret;
            }
            catch
            {
                Log.WriteLine(eLog.Developer, "DPI file corrupt, ignoring");
                // Ignore bad files
                return Default;
            }
        }

        public void Save() => Save(StandardPath);
        public void Save(string path)
        {
            var lResult = JsonFileContent;
            // wait() blocks the caller, so Save returns only after the write task has finished.
            FileSystem.WriteText(path, lResult, eFileMode.Create).wait();
        }
        #endregion
    }
}
