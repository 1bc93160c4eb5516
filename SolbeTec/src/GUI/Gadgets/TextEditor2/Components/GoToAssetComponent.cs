using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents2;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.Text;
using static SolbeTec.Utils.SearchReplace;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    public sealed class GoToAssetComponent : TextEditorComponent
    {
        #region Constructor

        public GoToAssetComponent(TextEditorPanel panel) : base(panel) { }

        #endregion

        #region TextEditorComponent Overrides

        public override int Priority => 100;

        /// <summary>
        /// Only F1 is consumed; returning false for other keys lets other components handle them.
        /// </summary>
        public override bool OnKeyDown(Key key, uint scanCode, KeyModifiers modifiers, bool repeat)
        {
            if (key == Key.F1)
            {
                GoToResource();
            }
            else return false;
            return true;
        }

        public override void OnMouseUp(float mousex, float mousey, eMouseButtons buttons)
        {
            if ((buttons & eMouseButtons.Right) != 0)
            {
                GoToResource();
            }
        }

        public override void OnBuildContextMenu(List<ContextMenuItem> entries)
        {
            entries.Add(new ContextMenuItem(
                "TextEditor_GoToDefinition",
                GoToResource,
                "F1"
            ));
        }

        #endregion
        #region Private Methods

        private async void GoToResource()
        {            
            // A null link means nothing was found at the cursor, so nothing happens.
            DocumentDefinitionLink link = await Document.RequestDefinitionLink(Cursor.Line, Cursor.Column);
            if (link == null)
            {
                return;
            }
            
            // The navigation is queued to run once in the next pre-process pass rather than
            // straight after the await.
            WindowManager.OnPreProcess.DoOnce((_) =>
            {
                if (link.SourceFile.StartsWith("help://"))
                {
                    var funcName = link.SourceFile.Substring("help://".Length);
                    Command.execute("show_function_help", funcName, "F1");
                    return;
                }
                
                ResourceBase asset = LanguageManager.ResolveAssetFromPath(link.SourceFile);
                if (asset == null) return;

                TextEditorFrame documentView = OpenDocumentViewForResource(asset);
                if (documentView == null) return;
                
                var tab = DocumentTabItem.FindDocumentTab((ResourceBase)asset, eDocumentType.None, false, null);
                tab?.ActivateTab();
                
                IDE.WindowManager.SetFocus(documentView, true);
                IDE.WindowManager.PanToGadget(documentView);

                // The cursor goes to the link's start; a selection is made only when the link
                // spans columns on that line.
                documentView.Panel.Cursor.Set(link.Line, link.StartColumn);
                if (link.StartColumn != link.EndColumn)
                {
                    documentView.Panel.Selection.Set(link.Line, link.StartColumn, link.Line, link.EndColumn);
                }
            });
        }

        #endregion
        #region Helpers

		/// <summary>
		/// Reuses an open tab's panel when one exists; otherwise runs an open command and looks the
		/// tab up again, returning null when the resource type is not handled or no TextEditorFrame
		/// tab exists afterwards.
		/// </summary>
		private static TextEditorFrame OpenDocumentViewForResource(ResourceBase resourceId)
		{
			DocumentTabItem docTab = DocumentTabItem.FindDocumentTab(resourceId, eDocumentType.None, false);
			if (docTab != null)
				return docTab.TabPanel as TextEditorFrame;

			ResourceBase resource = resourceId.parent;
			int charNum = 0;
			int lineNum = 0;
			string openCommand;
			// Scripts and rooms open themselves; for other assets the parent decides: an object or
			// timeline parent is opened, a moment parent opens its own parent timeline, and a room
			// instance opens its owner room. The looked-up asset is passed as the sub-resource.
			if (resourceId is GMScript)
			{
				openCommand = "open_script_editor";
				resource = resourceId;
			}
			else if (resource is GMObject)
			{
				openCommand = "open_object_editor";
			}
			else if (resource is GMTimeline)
			{
				openCommand = "open_timeline_editor";
			}
			else if (resource is GMMoment)
			{
				openCommand = "open_timeline_editor";
				resource = resource.parent;

				charNum = 1;
				lineNum = 1;
			}
			else if (resourceId is GMRoom)
			{
				openCommand = "open_room_editor";
				resource = resourceId;

				charNum = 1;
				lineNum = 1;
			}
			else if (resourceId is GMRInstance)
			{
				openCommand = "open_room_editor";
				resource = ((GMRItem)(GMRInstance)resourceId).OwnerRoom;
			}
			else return null;

			Command.execute(openCommand, new List<ResourceBase> { resource }, new Result { resource = resource, subresource = resourceId, charNum = charNum, lineNum = lineNum });

			TextEditorFrame docView = DocumentTabItem.FindDocumentTab(resourceId, eDocumentType.None, false)?.TabPanel as TextEditorFrame;
			return docView;
		}

        #endregion
    }
}
