/*
 * Handles a finished license download and calls back on whether one named module is listed. The
 * bytes are read as UTF-8 plist text; modules come from Addons split on dots, otherwise from
 * components split on semicolons.
 */
using System;
using System.Text;

namespace SolbeTec.User
{
    sealed class LicenseVerify_VerifyModule_ReadBinary
    {
        readonly string module;
        readonly Action<string> onpresent, onmissing;

        internal LicenseVerify_VerifyModule_ReadBinary(string module, Action<string> onpresent, Action<string> onmissing)
        {
            this.module     = module;
            this.onpresent  = onpresent;
            this.onmissing  = onmissing;
        }

        internal void OnComplete(object _r, object _ud)
        {
            var completed_license = License.ConvertPlistToDictionary(Encoding.UTF8.GetString(_r as byte[]));
            string key = completed_license.ContainsKey("Addons") ? "Addons" : "components";
            var split = key == "Addons" ? '.' : ';';

            if (completed_license.ContainsKey(key))
            {
                var modules = completed_license[key].Split(split);
                foreach (var mod in modules)
                {
                    // Entries are trimmed, then compared exactly and case-sensitively; the first
                    // match calls onpresent and returns.
                    if (mod.Trim() == module)
                    {
                        onpresent(module);
                        return;
                    }
                }
            }
            // Reached when neither key exists or nothing matches, so only one callback fires.
            onmissing(module);
        }
    }
}
