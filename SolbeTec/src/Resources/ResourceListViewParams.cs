/*
 * Bundles the options a resource list view is opened with: owner, accepted types, ignored
 * resources, optional "none" and "new" entries, filters and callbacks. The constructor sets only
 * the owner, types and ignore list. Every other field keeps its default of null or false until the
 * caller assigns it.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;


namespace SolbeTec.Resources
{
	public struct ResourceListViewParams
	{
		public IProvideIDE				Owner;
		public GUIBase					FocusParent;
		public bool						AddNone;
		public bool						AddNew;
		public string					AddNewName;
		public IResourceContainer		AddNewContainer;
		public ResourceBase[]			IgnoreList;
		public Type[]					Types;
		public string					LocalisationCaption;
		public string[]					LocalisationArgs;
		public Func<ResourceBase, bool>	FilterFunction;
		public Action<ResourceBase>		AddNewResourceCallback;
		public List<ListViewItem>		ExtraListItems;
		public Func<ResourceBase, bool>	ShowResourceContextMenu;

		public ResourceListViewParams(IProvideIDE _owner, Type[] _types, params ResourceBase[] _ignoreList)
		{
			Owner		= _owner;
			Types		= _types;
			// Calling with no ignored resources gives an empty array, and passing an explicit null
			// is also turned into an empty array. A default-constructed struct skips this
			// constructor, so its IgnoreList stays null.
			IgnoreList	= _ignoreList ?? new ResourceBase[0]; 
		}
	}
}
