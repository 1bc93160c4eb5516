/*
 * Button that holds an IdReference taken from its bound property and is enabled only while that
 * reference's type is GMObject. Clicking opens an object editor for it through the
 * open_object_editor command, in the workspace chain found among its ancestors, unless one is
 * already open there. When the bound reference changes while an editor is open, that editor is
 * closed and reopened for the new reference.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomEditor_ObjectEditorButton : Button
    {
        /// <summary>
        /// Latest reference from the bound property; null when the value is missing or is not an
        /// IdReference.
        /// </summary>
        private IdReference m_boundvalue;

        public RoomEditor_ObjectEditorButton()
        {
            OnButtonClick += ObjectEditorButton_OnClick;
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Only a changed reference touches an open editor: it is closed, m_boundvalue is
            // updated first so OpenObjectEditor uses the new reference, and the editor is
            // reopened.
            if (m_boundvalue != (IdReference)_propertyValue)
            {
                var workspace = RetrieveWorkspaceChain();

                var objeditor = RetrieveObjectEditorWindow(workspace);

                if (objeditor != null)
                {
                    objeditor.Close();

                    m_boundvalue = _propertyValue as IdReference;
                    OpenObjectEditor(workspace);
                }
            }

            // Set again here so the reference is stored even when no editor was open.
            m_boundvalue = _propertyValue as IdReference;

            // Anything other than a GMObject reference, null included, deactivates the button.
            // A GMObject reference turns it back on.
            if (m_boundvalue?.type != typeof(GMObject))
                Deactivated = true;
            else
                Deactivated = false;
        }

        private void ObjectEditorButton_OnClick()
        {
            var workspace = RetrieveWorkspaceChain();

            // Checking for an open editor first keeps a click from opening a second one in the
            // same chain.
            if (RetrieveObjectEditorWindow(workspace) == null)
                OpenObjectEditor(workspace);
        }

        private void OpenObjectEditor(WorkspaceChain _workspace)
        {
            // With no reference nothing is opened.
            if (m_boundvalue != null)
                Command.execute("open_object_editor", new List<IdReference> { m_boundvalue }, null, _workspace, this);
        }

        private WorkspaceChain RetrieveWorkspaceChain()
        {
            // Walks up from the parent until a WorkspaceChain is found; returns null if the root
            // is reached without one.
            GUIBase cur = parent;

            var workspace = cur as WorkspaceChain;

            while (workspace == null && cur != null)
            {
                cur = cur.parent;
                workspace = cur as WorkspaceChain;
            }

            return workspace;
        }

        private Window RetrieveObjectEditorWindow(WorkspaceChain _workspace)
        {
            if (_workspace != null)
            {
                // The editor is recognised by its layout ID name among the chain links reached
                // from this button.
                return _workspace.GetChainLinksFrom(this).FirstOrDefault(x => x.LayoutID != null && x.LayoutID.Name == "object_properties_window") as Window;
            }

            return null;
        }
    }
}
