/*
 * Builds the start screen's list of blank project templates. EnumerateBlankTemplates searches the
 * executable's ProjectTemplates folder tree for .yyz files, and AddBlankTemplate reads each file's
 * .json companion into a BlankTemplateInfo in the shared list. A countdown of outstanding reads
 * runs Finalise after the last one reports, or straight away when no files are found or the search
 * fails. Finalise adds a new-blank entry if the list is empty, sorts it, sets Loaded and raises
 * OnTemplatesLoaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    internal static class BlankTemplates
    {
        public static WeakEvent<Action> OnTemplatesLoaded = new WeakEvent<Action>();

        private static List<BlankTemplateInfo> m_templates = new List<BlankTemplateInfo>();

        public static List<BlankTemplateInfo> Templates => m_templates;

        public static bool Loaded { get; private set; } = false;

        public static void EnumerateBlankTemplates()
        {
            // Enumerate the Blank Templates in a thread so as not to stall the UI
            FileSystem.GetFiles(RalvoVel.Combine(MacroExpansion.Expand("${exe_path}"), "ProjectTemplates"), "*.yyz", System.IO.SearchOption.AllDirectories,
            (result, userData) => {
                    string[] files = (string[])result;
                    // Each AddBlankTemplate callback runs on success or failure, so counting down
                    // from the file count reaches zero at the last one. For example, with three
                    // files Finalise runs after the third callback.
                    int templatesLeftToLoad = files.Length;
                    // With no files, no callback ever counts down, so Finalise has to run here.
                    if (templatesLeftToLoad <= 0)
                    {
                        Finalise();
                    }
                    foreach (var file in files)
                    {
                        AddBlankTemplate(file, (success) => {
                            if (--templatesLeftToLoad <= 0)
                            {
                                Finalise();
                            }
                        });
                    }
                },
                (_result, _message, _userData) =>
                {
                    Log.WriteLine(eLog.Critical, "StartScreen: failed to enumerate blank template projects: {0}", _message);
                    Finalise();
                }
            );
        }

        private static void Finalise()
        {
            // Add a an entry for new project creation
            if (!m_templates.Any())
            {
                var newProjectEntry = new BlankTemplateInfo();
                newProjectEntry.Title = "SS_NewBlankTemplate";
                newProjectEntry.ButtonCaption = "SS_Template_NewBlank";
                newProjectEntry.Description = "SS_NewDesc";
                newProjectEntry.Info = "SS_NewInfo";
                newProjectEntry.ButtonIcon = "icon_newblank_template";
                // Loaded templates get their .yyz path, while this fallback entry has none.
                newProjectEntry.YYZFile = null;
                m_templates.Add(newProjectEntry);  
            }

            // OrderBy is stable, so templates with equal SortOrder keep the order they loaded in.
            m_templates = m_templates.OrderBy(x => x.SortOrder).ToList();

            Loaded = true;

            if (OnTemplatesLoaded.HasListeners)
            {
                OnTemplatesLoaded.Throw();
            }
        }

        private static void AddBlankTemplate(string _yyzFile, Action<bool> _callback)
        {
            string infoFile = RalvoVel.ChangeExtension(_yyzFile, ".json");
            
            FileSystem.ReadText(infoFile,
               (a,b) =>
               {
                   BlankTemplateInfo info = null;
                   try
                   {
                       info = JsonConvert.DeserializeObject<BlankTemplateInfo>((string)a);
                   }
                   catch (JsonException)
                   {
                       // Malformed JSON is handled like a null result: it is logged and reported
                       // as a failure instead of being thrown.
                       info = null;
                   }
                   if (info != null)
                   {
                       // This overwrites any YYZFile value that came from the JSON.
                       info.YYZFile = _yyzFile;
                       m_templates.Add(info);
                   }
                   else
                   {
                       Log.WriteLine(eLog.Critical, "Failed to parse new project template file:'{0}'", infoFile);
                   }
                  // Reporting in every branch keeps the caller's countdown moving when parsing
                  // fails.
                  _callback(info != null);
               },
               (_result, _message, _userData) =>
               {
                   Log.WriteLine(eLog.Critical, "Failed to load new project template file:'{0}'", infoFile);
                   _callback(false);
               }
            );


        }
    }



}
