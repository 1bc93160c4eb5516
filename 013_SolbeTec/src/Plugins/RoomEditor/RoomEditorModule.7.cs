using ImageEditor;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.InfoBar;
using SolbeTec.GUI.Dialogs;
using System;
using System.Collections.Generic;
using SolbeTec.Managers;
using SolbeTec.Resources;
using SolbeTec.CommonPluginFunctionality.Resources;
using SolbeTec.CommonPluginFunctionality.Project;
using SolbeTec.GUI.TreeView;
using SolbeTec.IDE.ProjectManagement;
using SolbeTec.TileSetEditor;
using CommonPluginFunctionality.Resources;
using SolbeTec.Plugins.RoomEditor.InstanceCreation;
using SolbeTec.GUI;
using SolbeTec.JIT.Compiler;
using OpenTK.Mathematics;
using SolbeTec.Plugins.RoomEditor.CC;
using SolbeTec.Enums;
using SolbeTec.GUI.Gadgets.MultiSelection;
using SolbeTec.Intellisense;

namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
	{
		private partial class ProportionInfo
		{
			public ProportionInfo()
			{
			}
		}

		/// <summary>
		/// Gives handlers the room that owns the selection along with the selected items, so one
		/// handler can tell which open room's selection changed.
		/// </summary>
		public delegate void RoomSelectionChanged(GMRoom _ownerRoom, List<ResourceBase> _selections);
	}
}
