/*
 * Converts scripts between visual drag-and-drop form and plain script form from the context menu.
 * The selected non-ghost scripts are split by their current form, and each group gets its own
 * conversion entry. Any batch containing visual scripts first asks for confirmation. While a
 * script is rewritten, the project watcher ignores it and its open tabs are closed, then reopened
 * if any were open. Finally the watcher resumes and a project save is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMScript_MenuExtension : IAssetMenuExtension
{
    private readonly Type[] m_supportedTypes = new Type[] { typeof(GMScript) };
        
    public Type[] SupportedTypes => m_supportedTypes;

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primaryAsset,
        ContextMenu _menu)
    {
        var scripts =_selectedAssets
            .Select(_id => _id as GMScript)
            .Where(_res => _res != null && !_res.IsGhost());
            
        var gmScripts = scripts as GMScript[] ?? scripts.ToArray();
        if (gmScripts.Any())
        {
            // Both queries run over the materialised array, so each script lands in exactly one of
            // the two groups.
            var dndScripts = gmScripts.Where(_script => _script.isDnD);
            var gmlScripts = gmScripts.Where(_script => !_script.isDnD);
            var enumerable = dndScripts as GMScript[] ?? dndScripts.ToArray();
            if (enumerable.Any())
            {
                _menu.AddLocalisedEntry("ResourceNode_GMLVisualToScript", () =>
                {
                    ConvertDnD(enumerable);
                });
                
            }
            var scriptEnumerable = gmlScripts as GMScript[] ?? gmlScripts.ToArray();
            if (scriptEnumerable.Any())
            {
                _menu.AddLocalisedEntry("ResourceNode_ScriptToGMLVisual", () =>
                {
                    ConvertDnD(scriptEnumerable);
                });
            }
        }
    }

    private void ConvertDnD(IEnumerable<GMScript> _scripts)
    {
        // Check if any GMlVisual events have drag and drop instances
        var gmlVisuals = _scripts.Where(_script => _script.isDnD).ToList();
        // Confirmation is needed only when the batch contains visual scripts; a batch of plain
        // scripts converts at once.
        if (gmlVisuals.Any())
        {
            void _confirmationCallback(ConfirmDialog.eResult _result)
            {
                if (_result == ConfirmDialog.eResult.OK)
                {
                    foreach (var script in _scripts)
                    {
                        // Calls the single-script overload, which picks the direction from each
                        // script's own isDnD flag.
                        ConvertDnD(script);
                    }
                }
            }
            ConfirmDialog.ShowDialog("OKCancelDialog", _confirmationCallback,
                "GMLVisualConvert_Warning", 
                "GMLVisualConvert_WarningTitle", "cloud.AssetBrowser.Confirm Dialogs.convertDnDConfirm");
        }
        else
        {
            foreach (var script in _scripts)
            {
                ConvertDnD(script);
            }
        }
    }
    
    private void ConvertDnD(GMScript _script)
    {
        var proj = _script.project;

        // The watcher ignores the script while its files change, and each branch below unignores
        // it once its work finishes.
        proj.Watcher.IgnoreResource(_script);

        // The path is read once and reused both for the conversion and for closing tabs.
        var scriptPath = _script.GetFullScriptPath();
        if (_script.isDnD)
        {
            void onConversionComplete(string _converted)
            {
                // The visual flag is cleared only inside the completion callback, after the
                // converted text is ready.
                ResourcesHelper.SetDnD(_script, null, false);
                DocumentTabItem.CloseTabs(scriptPath, void (bool _closedAny) =>
                {
                    if (_closedAny)
                    {
                        ResourcesHelper.OpenResourceEditor(_script);
                    }
                });
                proj.Watcher.UnignoreResource(_script);
                FileIO.RequestProjectSave();
            }

            DnDManager.ConvertDocument(scriptPath, eDnDConversionFlags.ToCleanScript, onConversionComplete);
        }
        else
        {
            DocumentTabItem.CloseTabs(scriptPath, (bool _closedAny) =>
            {
                // The script is saved after its tabs close and before the flag is switched to
                // visual.
                _script.Save();
                ResourcesHelper.SetDnD(_script, null, true);
                if (_closedAny)
                {
                    ResourcesHelper.OpenResourceEditor(_script);
                }
                proj.Watcher.UnignoreResource(_script);
                FileIO.RequestProjectSave();
            });
        }
    }
}
