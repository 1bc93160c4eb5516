/*
 * A button bound to a resource property that opens an object editor for that resource inside the
 * enclosing workspace chain. A click opens the editor only when no editor window is already linked
 * from this button in that chain. When the bound value changes while such a window is open, the
 * window is closed and reopened for the new value. A ghost object is sent to the inspector instead
 * of an editor.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using Gadgets = SolbeTec.GUI.Gadgets;
namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_ObjectEditorButton : Gadgets.Button
    {
        private GMRInstance                                     Instance { get; set; }
        private ResourceBase                                    m_boundvalue;

        public RoomEditor_ObjectEditorButton()
        {
            OnButtonClick.DoEveryTime(ObjectEditorButton_OnClick);

        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // `changed` compares references, so rebinding the same resource instance does not
            // reopen the editor.
            bool changed = false;
            if (m_boundvalue != (ResourceBase)_propertyValue)
            {
                changed = true;
            }
            m_boundvalue = _propertyValue as ResourceBase;
            // Deactivates unless the value is exactly a GMObject of the current project; a null
            // value also deactivates; such a GMObject turns the button back on.
            if( m_boundvalue?.GetType() != typeof(GMObject) || m_boundvalue?.project != ProjectInfo.Current )
            {
                Deactivated = true;
            }
            else
            {
                Deactivated = false;
            }
            
            if( changed )
            {
                // The editor is only reopened when one was already open, so a value change alone
                // never opens a new window.
                var workspace = RetrieveWorkspaceChain();
                var object_editor_window = RetrieveObjectEditorWindow(workspace);
                if( object_editor_window != null )
                {
                    object_editor_window.Close(eWindowCloseReason.NotClosed);
                    OpenObjectEditor(workspace);
                }
            }
        }

        private void ObjectEditorButton_OnClick()
        {
            WorkspaceChain workspace        = RetrieveWorkspaceChain();

            var             object_editor   = RetrieveObjectEditorWindow(workspace);

            if (object_editor != null)
                return;

            OpenObjectEditor(workspace);
        }

        private void OpenObjectEditor( WorkspaceChain _workspace )
        {
            // BoundObject may not be a GMRInstance, in which case null is passed on to the
            // command.
            GMRInstance     instance        = BoundObject as GMRInstance;
            GMObject        objectType      = m_boundvalue as GMObject;
            // Nothing opens unless the bound value is a GMObject.
            if( objectType != null )
            {
                if ( !objectType.IsGhost() )
                {
                    Command.execute("open_object_editor", new List<ResourceBase>() { m_boundvalue }, null, _workspace, this, instance);
                }
                else
                {
                    InspectorManager.InspectSingle(objectType);
                }
            }
        }

        private WorkspaceChain RetrieveWorkspaceChain()
        {
            // Walks up the parent chain to the nearest WorkspaceChain ancestor and returns null if
            // the top is reached without finding one.
            var    gadget = parent;
            var    owner  = gadget as WorkspaceChain;
            while (owner == null && gadget != null)
            {
                gadget  = gadget.parent;
                owner   = gadget as WorkspaceChain;
            }

            return owner;
        }

        // Check if there is an ObjectEditor creator currently opened in the given workspace
        private Window RetrieveObjectEditorWindow( WorkspaceChain _workspace )
        {
            // A null workspace yields null. Otherwise this returns the first link reached from
            // this button that is a Window whose owner implements IProvideIDE.
            return _workspace?.GetChainLinksFrom( this ).FirstOrDefault(_g => _g is Window && _g.Owner is IProvideIDE ) as Window;
        }
    }
}
