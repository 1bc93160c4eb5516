/*
 * Loads each file of a plugin's language pack into the shared language system and records the
 * plugin pack so it can later be unloaded. Files from the base-languages plugin are ranked below
 * all others. A file is activated at once if it matches the current language or is English.
 * Missing or unreadable files are logged and skipped without stopping the rest. Unloading looks up
 * the recorded pack, removes each registered file whose path matches, then forgets the pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeTec.Plugins
{
    public static class LanguagePluginManager
    {
        /// <summary>
        /// Registry of packs passed to LoadLanguagePack; UnloadLanguagePack acts only on packs
        /// found here.
        /// </summary>
        private static List<LanguagePluginLoader.LanguagePack> LoadedPacks { get; } = new List<LanguagePluginLoader.LanguagePack>();  

        public static void LoadLanguagePack(LanguagePluginLoader.LanguagePack languagePack)
        {
            List<Core.Utils.LanguagePack> loadedLanguagePacks = new List<Core.Utils.LanguagePack>();
           
            foreach (string filename in languagePack.Filepaths)
            {
                string path = Core.Utils.RalvoVel.GetFullPath(filename);
                // Paths are resolved first, so both the existence check and the log message use
                // the full path.
                if (!File.Exists(path))
                {
                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Failed to load language file " + path + " - file doesn't exist!");
                    continue;
                }

                Core.Utils.LanguagePack pack = null;
                try
                {
                    pack = new Core.Utils.LanguagePack(path);
                }
                catch (Exception ex)
                {
                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Failed to load language file " + path + " - " + ex.Message);
                    continue;
                }

                // The plugin is recognised only by this exact name string; files from every other
                // plugin get 100.
                if (languagePack.Plugin.Name == "GMBaseLanguagesPlugin") 
                {
                    // Core languages get the lowest priority
                    pack.Priority = 10;
                } 
                else 
                { 
                    pack.Priority = 100; 
                }

                Core.Utils.Language.AddLanguagePack(pack);

                if (pack.LanguageName == Core.Utils.Language.CurrentLanguage)
                {
                    Core.Utils.Language.LoadLanguagePack(pack);
                }
                else if (pack.LanguageName == "English") // Always loads English as a default language
                {
                     Core.Utils.Language.LoadLanguagePack(pack);
                }
                loadedLanguagePacks.Add(pack);
            } 
            // The pack is recorded even if every file was skipped, so it can still be unloaded.
            // Loading the same pack twice records it twice, and each unload removes one entry.
            LoadedPacks.Add(languagePack);
        }

        public static void UnloadLanguagePack(LanguagePluginLoader.LanguagePack languagePack)
        {
            // Packs that were never loaded here make the method return at once without touching
            // the language list.
            var loadedPack = LoadedPacks.FirstOrDefault(pack => pack == languagePack);
            if (loadedPack == null)
            {
                return;
            }

            foreach (var filepath in loadedPack.Filepaths)
            {
                // Resolves with Path.GetFullPath, not RalvoVel as loading does, so a pack file
                // is found only if both give the same path.
                string fullPath = Path.GetFullPath(filepath);
                // Only the first registered pack with this file path is removed for each path.
                var itemToRemove = Core.Utils.Language.AvailablePacks.FirstOrDefault(pack => pack.File == fullPath);
                if (itemToRemove != null)
                {
                    Core.Utils.Language.RemoveLanguagePack(itemToRemove);
                }
            }
            LoadedPacks.Remove(loadedPack);
        }
    }
}
