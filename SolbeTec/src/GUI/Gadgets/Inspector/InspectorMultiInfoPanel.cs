/*
 * Summarises a multi-selection in the inspector with a label such as "N of one type, M of
 * another". It also shows an edit button that opens the editors behind the targets, a tags button
 * for targets with their own directory, and an inherit button. SetTargets flattens the per-type
 * target lists and builds the label, SetSingleTarget narrows the panel to one object, and both end
 * in UpdateTargets, which recomputes the button states. While m_singleTarget is set, it replaces
 * the whole list in both UpdateTargets and GetTargetEditors. Each panel takes its own id from a
 * static counter and registers its single target with InspectorManager under that id, clearing it
 * on Destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorMultiInfoPanel : Grid
{
    private Image m_icon;
    private Button m_editButton;
    private Label m_typeLabel;
    private Button m_tagsButton;
    private List<object> m_targets;
    private object m_singleTarget;
    private List<ResourceBase> m_taggableTargetIds;
    private ConfirmDialog m_dialog;
    private GUIBase m_inheritCell;
    private RoomEditor_InheritButton m_inheritButton;

    /// <summary>
    /// Incremented for each panel, so every panel has its own id for InspectorManager.
    /// </summary>
    private static int ms_gadgetId = 0;
    private int m_gadgetId = ms_gadgetId++;
    public InspectorMultiInfoPanel()
    {
        StyleName = "inspector_assetinfo_panel";

        AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Inspector_MultiInfoPanel_Content")));

        m_icon = this.FindGadget<Image>("type_icon");
        m_editButton = this.FindGadget<Button>("editor_button");
        m_typeLabel = this.FindGadget<Label>("type_label");
        m_tagsButton = this.FindGadget<Button>("tags_button");
        m_inheritCell = FindGadget("inherit_cell");

        if (m_editButton != null)
        {
            m_editButton.OnButtonClick.DoEveryTime(
                delegate ()
                {
                    List<IInspectorAssetExt> extList;
                    var targetResources = GetTargetEditors(out extList);

                    // Below the preference threshold, editors open at once; at or above it the
                    // user must confirm. For example, with a threshold of 10, 12 resources show
                    // the warning with "12" inserted.
                    int maxOpenResources = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<int>("cloud.AssetBrowser.maxResourcesBeforeWarning");
                    if (targetResources.Count < maxOpenResources)
                    {
                        // Each extension may rewrite the resource list through ref before the
                        // editors open.
                        foreach (var ext in extList)
                        {
                            ext.OpenResourceEditors(ref targetResources);
                        }

                        ResourcesHelper.OpenResourceEditors(targetResources);
                    }
                    else
                    {
                        // Any earlier dialog is destroyed, so only one stays open.
                        m_dialog?.Destroy();
                        string confirmPrefKey = "cloud.AssetBrowser.Confirm Dialogs.resourceOpenAllConfirm";
                        string[] inserts = [targetResources.Count.ToString()];
                        m_dialog = SolbeTec.GUI.Gadgets.ConfirmDialog.ShowDialog("OKCancelDialog",
                                                                    delegate(SolbeTec.GUI.Gadgets.ConfirmDialog.eResult _result)
                                                                    {
                                                                        if(_result == ConfirmDialog.eResult.OK)
                                                                        {
                                                                            foreach (var ext in extList)
                                                                            {
                                                                                ext.OpenResourceEditors(ref targetResources);
                                                                            }

                                                                            ResourcesHelper.OpenResourceEditors(targetResources);
                                                                        }
                                                                    }, "ResourceTree_LotsOfResourcesWarning",
                                                                    null, confirmPrefKey, true, -1, inserts);
                    }
                });
        }

        if (m_tagsButton != null)
        {
            m_tagsButton.OnButtonClick.DoEveryTime(delegate ()
                                                   {
                                                       ShowTagsWindow();
                                                   });
        }
    }

    public override void Destroy()
    {
        m_dialog?.Destroy();
        m_dialog = null;
        InspectorManager.SetMultiSingleTarget(m_gadgetId, null);
        base.Destroy();
    }

    private List<ResourceBase> GetTargetEditors(out List<IInspectorAssetExt> _extList)
    {
        var result = new List<ResourceBase>();

        // With no targets yet, empty lists are returned so callers can still iterate them.
        if (m_targets == null)
        {
            _extList = new List<IInspectorAssetExt>();
            return result;
        }

        List<object> targets;
        if (m_singleTarget != null)
        {
            targets = new List<object>(1);
            targets.Add(m_singleTarget);
        }
        else
        {
            targets = m_targets;
        }

        HashSet<IInspectorAssetExt> extSet = new();

        foreach (var singleTarget in targets)
        {
            ResourceBase res;
            // An extension registered for the target's runtime type names the resource to edit.
            // Without one, the target is used only if it is itself a ResourceBase; otherwise it is
            // skipped.
            var ext = InspectorAssetExtManager.GetExtension(singleTarget.GetType());
            if (ext != null)
            {
                extSet.Add(ext);
            }

            res = ext != null ? ext.EditorResource(singleTarget)
                              : singleTarget as ResourceBase;
            if (res != null)
            {
                result.Add(res);
            }
        }

        _extList = extSet.ToList();
        // Duplicates are removed, so two targets mapping to the same editor resource open it once.
        return result.Distinct().ToList();
    }

    private void UpdateTargets()
    {
        List<object> targets = null;
        if (m_singleTarget != null)
        {
            targets = new List<object>(1);
            targets.Add(m_singleTarget);
        }
        else
        {
            targets = m_targets ?? new List<object>();
        }

        // The extension is looked up from the first target's type only; with no targets, null is
        // passed.
        IInspectorAssetExt ext = InspectorAssetExtManager.GetExtension(targets?.FirstOrDefault()?.GetType());

        var validresources = targets.Select((object _obj) => _obj as ResourceBase)
                                    .Where((ResourceBase _res) => _res != null && _res.HasOwnDirectory());

        // Tagging needs at least one ResourceBase target that has its own directory.
        m_tagsButton.Deactivated = !validresources.Any();
        m_taggableTargetIds = validresources.ToList();

        m_editButton.LocalisedLabel = targets.Count > 1 ? "Inspector_OpenEditors"
                                                        : "Inspector_OpenEditor";
        m_editButton.RequestDisabled = ext != null ? !ext.ShowOpenEditor : false;

        List<IInspectorAssetExt> extList;
        // The button stays active only if every editor resource allows FullEdit; an empty list
        // satisfies All, so the button is not deactivated.
        bool anyfullediteres = GetTargetEditors(out extList)
                               .Where((ResourceBase res) => res != null)
                               .All((ResourceBase r) => r.GetInspectableEditKind() == InspectableEditKind.FullEdit);
        m_editButton.Deactivated = !anyfullediteres;

        // Any open confirm dialog refers to the old targets, so it is closed.
        m_dialog?.Destroy();
        m_dialog = null;
        // The helper returns the button to keep, which may be new or null.
        m_inheritButton = InspectorAssetInfoPanel.SetupInheritButton(m_singleTarget, m_inheritButton, m_inheritCell);
    }

    private void ShowTagsWindow()
    {
        if (m_taggableTargetIds != null && m_taggableTargetIds.Any())
        {
            new InspectorTagsWindow(m_taggableTargetIds).ActivateAtMouse(null, true);
        }
    }

    public void SetSingleTarget(object _target)
    {
        m_singleTarget = _target;
        InspectorManager.SetMultiSingleTarget(m_gadgetId, _target);
        UpdateTargets();
    }

    public void SetTargets(Dictionary<Type, List<object>> _targets)
    {
        if (_targets == null)
        {
            // A null argument clears state only if targets were set; the label and buttons are
            // left unchanged.
            if (m_targets != null)
            {
                m_targets = null;
                m_singleTarget = null;
                InspectorManager.SetMultiSingleTarget(m_gadgetId, null);
            }
            return;
        }

        // All per-type lists are flattened into one list; m_singleTarget is left as it was.
        m_targets = new List<object>();
        foreach (var kv in _targets)
        {
            m_targets.AddRange(kv.Value);
        }

        var sb = new StringBuilder();
        sb.Append(Language.GetString( "Inspector_MultiSelLabel"));
        int index = 0;
        foreach(var kv in _targets)
        {
            Type t = kv.Key;
            List<object> lst = kv.Value;
            int count = lst.Count;

            string localisedkey = null;
            // The key is chosen in this order: the first object's IInspectable type name, then the
            // asset data names, then the type name plus "_Singular" or "_Plural". For example, 3
            // objects of a type Foo with neither give "Foo_Plural". Each list must hold at least
            // one object.
            IInspectable inspectable = lst[0] as IInspectable;
            if (inspectable != null)
            {
                localisedkey = inspectable.GetTypeName(count > 1);
            }
            else
            {
                var assetData = IDEAssetData.GetData(t.Name);
                if (assetData != null)
                {
                    localisedkey = count == 1 ? assetData.singularName
                                              : assetData.localisedName;
                }
                else
                {
                    localisedkey = t.Name + (count == 1 ? "_Singular" : "_Plural");
                }
            }

            string typename;
            if (Language.HasString(localisedkey))
            {
                typename = Language.GetString(localisedkey);
            }
            else
            {
                // A key with no localised string is logged, and the raw type name is shown
                // instead.
                Console.WriteLine("No localised type name {0} for type {1}", localisedkey, t.Name);
                typename = t.Name;
            }

            if (index > 0)
            {
                sb.Append(", ");
            }

            // For example, 2 objects of one type and 1 of another append "2 …, 1 …" after the
            // header text.
            sb.AppendFormat("{0} {1}", count, typename);
            ++index;
        }

        m_typeLabel.Caption = sb.ToString();

        UpdateTargets();
    }
}
