/*
 * Provides a button that imports a chosen nptitle.dat into the project's GMPS4Options. Each click
 * looks up the licensed GMPS4Options and opens a file dialog filtered to nptitle.dat, starting in
 * the expanded "${options_dir}"-based folder. Once a file is picked, it is copied to the options'
 * config path and that path is recorded in option_ps4_nptitledat. The watcher is kept off that
 * resource during the copy. GetSettings returns an empty string, so the result lives in the
 * options rather than in the preference.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.ps4_np_titledat)]
    public class NPTitleDatGadget : Button, ISettingsGadget
    {
        private Preference m_pref;

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get
            {
                return ref m_backing_OnForceSave;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            OnButtonClick.DoEveryTime(NPTitleDatGadget_Import);
            m_pref = _pref;
            StyleName = "settings_np_title_button";
        }


        private void NPTitleDatGadget_Import()
        {
            List<GMOptionsBase> options = ProjectInfo.Current!.adapter<GMProjectAdapter>().GetLicensedOptions();
            // This matches the exact type only, so a subclass of GMPS4Options would not be found.
            GMOptionsBase? optionsId = options.Find(x => x.GetType() == typeof(GMPS4Options));
            // Without licensed GMPS4Options, a click does nothing and no dialog opens.
            if (optionsId == null)
            {
                return;
            }
            
            var ps4Options = optionsId as GMPS4Options;

            var projectType = ps4Options!.project;
            
            var dialog = FileSystem.OpenFileDialog();
            dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "nptitle.dat"), "nptitle.dat"));
            dialog.InitialDirectory = MacroExpansion.Expand(RalvoVel.Combine("${options_dir}", "ps4", "sce_sys"));
            dialog.ShowDialog((object? a, object? b) =>
            {
                string? nptitlepath = (string)a!;
                string nptitleDatDest = ps4Options.GetConfigFilePath(RalvoVel.Combine("sce_sys", "nptitle.dat"));
                // Both paths are compared after ToLower, so picking the destination file itself,
                // in any letter case, copies nothing and leaves the option unchanged.
                if (nptitlepath.ToLower() != nptitleDatDest.ToLower())
                {
                    ps4Options.option_ps4_nptitledat = nptitleDatDest;

                    /// Prevent changes in watcher that would cause project to be flagged dirty.
                    projectType?.Watcher?.IgnoreResource(optionsId);
                    // The copy is waited on so the resource is unignored only after it has
                    // finished.
                    FileSystem.CopyFile(nptitlepath, nptitleDatDest, null, null).wait();
                    projectType?.Watcher?.UnignoreResource(optionsId);
                }
            },
            (FileError a, string s, object b) =>
            {
                Log.WriteLine(eLog.Developer, "No nptitle.dat file selected");
            });
        }

        #region ISettingsGadget

        public object GetSettings()
        {
            return "";
        }

        private void ApplySettings()
        {
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }
}
