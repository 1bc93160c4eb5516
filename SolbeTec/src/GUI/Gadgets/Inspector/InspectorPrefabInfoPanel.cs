/*
 * Fills a collapsible inspector panel with prefab metadata for a resource. The metadata normally
 * comes from the resource's project. For a ghost resource, it comes instead from the prefab
 * project whose package id-and-version link matches the ghost's back link. Name and description
 * are shown whenever metadata exists; author, version, id and the copy button are filled only for
 * a GMProject, and otherwise the extra section is disabled.
 */
using System;
using System.Linq;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SDL2;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorPrefabInfoPanel : CollapsibleInspectorPanel
    {
        private Label m_nameLabel;
        private Label m_descLabel;
        private Label m_authorLabel;
        private Label m_versionLabel;
        private Label m_idLabel;
        private Button m_copyId;
        private StackPanel m_additionalInfo;

        public InspectorPrefabInfoPanel()
        {
            HeaderLabel.LocalisationCaption = "Inspector_Prefab";

            GUIBase panel = LayoutManager.CreateLayout("Inspector_PrefabPanel")[0] as GUIBase;
            this.AddChildGadget(panel);

            m_nameLabel = this.FindGadget<Label>("name_label");
            m_descLabel = this.FindGadget<Label>("desc_label");
            m_authorLabel = this.FindGadget<Label>("author_label");
            m_versionLabel = this.FindGadget<Label>("version_label");
            m_idLabel = this.FindGadget<Label>("id_label");
            m_copyId = this.FindGadget<Button>("copy_id");
            m_additionalInfo = this.FindGadget<StackPanel>("additional_info");
        }

        public void SetTarget(ResourceBase _res)
        {
            var meta = _res.project?.mPrefabMetadata;

            // The ghost lookup replaces the project metadata and gives null if no prefab project
            // matches.
            if (_res.IsGhost())
            {
                var ghostInfo = _res.ResourceGhostInfo.BackLinkSerialiserFileId;
                var projGhost = ProjectInfo.Current.PrefabProjects().FirstOrDefault((_x) => _x.PackageIdAndVersionLink == ghostInfo.PackageIdAndVersionLink);
                meta = projGhost?.mPrefabMetadata;
            }

            // With no metadata, the labels keep their previous text.
            if (meta != null)
            {
                m_nameLabel.Caption = meta.DisplayName;
                m_descLabel.Caption = meta.Description;

                if(_res is GMProject)
                {
                    m_authorLabel.Caption = meta.Author;
                    m_versionLabel.Caption = meta.Version;
                    m_idLabel.Caption = meta.PackageIdAndVersion;
                    // Clicking copies the package id and version to the system clipboard through
                    // SDL.
                    m_copyId?.OnButtonClick.DoEveryTime(delegate () { SDL.SDL_SetClipboardText(meta.PackageIdAndVersion); });
                    m_additionalInfo.RequestDisabled = false;
                }
                else
                {
                    m_additionalInfo.RequestDisabled = true;
                }
            }
        }
    }
}
