/*
 * Lists the option modules by scanning every assembly loaded in the current app domain for
 * concrete subclasses of GMOptionsBase and turning each type name into a short module name. The
 * scan runs again on each read of Modules, so assemblies loaded later are picked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace GameMakerLanguageServer
{
    public class AllOptionsList : ILicenseModulesSource
    {
        /// <summary>
        /// Modules defined in the options file
        /// </summary>
        public IEnumerable<string> Modules
        {
            get
            {
                return GetAllOptions();
            }
        }

        private List<string> GetAllOptions()
        {
            List<Type> options = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var couldBeOptions = assembly.GetTypes()
                    .Where(type => type.IsSubclassOf(typeof(GMOptionsBase)) && !type.IsAbstract);
                options.AddRange(couldBeOptions);
            }
            // Each name loses its first two characters, then every "Options" substring is removed;
            // for example a type named GMAndroidOptions becomes AndroidOptions and then Android.
            return options.Select(x => x.Name).Select(x => x.Remove(0, 2)).Select(x => x.Replace("Options", "")).ToList();
        }
    }
}
