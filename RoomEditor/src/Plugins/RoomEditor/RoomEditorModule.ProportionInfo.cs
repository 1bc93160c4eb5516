/*
 * Extends the partial RoomEditorModule with a nested ProportionInfo class, whose constructor is
 * empty, and a delegate type for room selection changes.
 */
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets;
using System;
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.GUI;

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
		/// Handlers receive the owning room together with the list of currently selected resources.
		/// </summary>
		public delegate void RoomSelectionChanged(GMRoom _ownerRoom, List<ResourceBase> _selections);
	}
}
