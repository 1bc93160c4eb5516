/*
 * Lets the user pick resources from a source project in a two-tree window. The left tree shows the
 * whole project, and the right tree shows the chosen set m_resourcesSet, which add, remove,
 * double-click and drag change before the right tree is rebuilt. The layout-name constructor is
 * the import mode, where OK can create a new project or checks the chosen resources against the
 * open project, asking keep or replace on clashes and renaming same-name resources of another
 * type. The other constructor is the export mode, which can warn when nothing is chosen. The
 * caller constructs the selector, calls SetSourceProject, then Show; ReturnResult delivers the
 * result once, closes the window and drops the chosen set.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	class ResourceSelector2
	{
		/// <summary>
		/// Intermediate tree for included files. Folder nodes have a null resourceId and carry
		/// their folderPath; file nodes carry the resource and a null folderPath.
		/// </summary>
		private class IFNode
		{
			public string						name;
			public ResourceBase					resourceId;
			public string						folderPath;
			public List<IFNode>					children	= new List<IFNode>();

			public IFNode(string _name, ResourceBase _resId, string _folderPath)
			{
				name		= _name;
				resourceId	= _resId;
				folderPath	= _folderPath;
			}

			public void AddChildNode(IFNode _child)
			{
				children.Add(_child);
			}
		}

		private class ConflictInfo
		{
			public ResourceBase		existingResId;
			public ResourceBase		importResId;

			public ConflictInfo(ResourceBase _existingId, ResourceBase _importId)
			{
				existingResId	= _existingId;
				importResId		= _importId;
			}
		}

		/// <summary>
		/// One row of the conflict dialog, with a replace box in column 0, a keep box in column 1
		/// and the resource's path label in column 2; the two boxes are kept opposite.
		/// </summary>
		private class ConflictItem : Grid
		{
			public ResourceBase		existingResId;
			public ResourceBase		importResId;
			public string			pathName;
			public CheckBox			keepCheck;
			public CheckBox			replaceCheck;

			Label					resLabel;

			public void SetKeepReplace(bool _bKeep)
			{
				keepCheck.SetChecked(_bKeep);
				replaceCheck.SetChecked(!_bKeep);
			}

			/// <summary>
			/// Read from the keep box alone; because the boxes toggle each other, unchecked means
			/// the imported resource replaces the existing one.
			/// </summary>
			public bool KeepExisting
			{
				get { return keepCheck.Checked; }
			}

			public ConflictItem(ResourceBase _existingResId, ResourceBase _importResId)
			{
				StyleName		= "pconflict_item_grid";

				existingResId	= _existingResId;
				importResId		= _importResId;

				// The label path defaults to the bare name. Included files become reference path,
				// "/", name; other resources are prefixed by their parent folder's path.
				pathName		= importResId.name;

				{
					ResourceBase	resId	= importResId;
					GMIncludedFile	incFile	= resId as GMIncludedFile;
					if (incFile != null)
					{
						pathName		= FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;
					}
					else
					{
						GMFolder	folder	= resId.parent as GMFolder;
						if (folder != null)
						{
							string	folderPath	= RalvoVel.GetFileNameWithoutExtension(folder.GetPath(null));
							if (folderPath.StartsWith("folders/"))
							{
								// Drops the eight characters of "folders/", so a folder path of
								// "folders/Sprites" shows resource "spr_a" as "Sprites/spr_a".
								folderPath		= folderPath.Substring(8);
							}

							pathName			= folderPath + "/" + pathName;
						}
					}
				}

				replaceCheck	= new CheckBox();
				AddChildGadget(replaceCheck, 0, 0, 1, 1);
				keepCheck		= new CheckBox();
				AddChildGadget(keepCheck, 0, 1, 1, 1);
				resLabel		= new Label();
				resLabel.Left	= new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Percentage);
				AddChildGadget(resLabel, 0, 2, 1, 1);

				resLabel.Caption

					= pathName;

				// Cannot be both replace and keep: toggle opposing button when pressed

				keepCheck.OnUpdated		+= (_checked) => { replaceCheck.SetChecked(!_checked); };
				replaceCheck.OnUpdated	+= (_checked) => { keepCheck.SetChecked(!_checked); };
			}
		}

		public delegate void ResultCallback(bool bOK);

		private Window							m_win;
		private IWindowInterface				m_windowMan;
		public Window							Window			{ get { return m_win; } }

		private GUI.Gadgets.ResourceSelectorTreeView		m_sourceTree;
		private GUI.Gadgets.ResourceSelectorTreeView		m_destTree;

		private Button							m_addButton;
		private Button							m_addAllButton;
		private Button							m_removeButton;
		private Button							m_removeAllButton;
		private CheckBox						m_newProjectCheckbox;
		private string							m_packageName;

		/// <summary>
		/// The chosen resources, including every ancestor folder AddResourceClick adds; as a set,
		/// adding twice is harmless. ReturnResult sets it to null.
		/// </summary>
		private HashSet<ResourceBase>			m_resourcesSet		= new HashSet<ResourceBase>();
		private GMProject						SourceProject		{ get; set; }

		public List<ResourceBase>				SelectedResources	{ get { return m_resourcesSet.ToList(); } }

		private GUIBase							m_leftOverlay;
		private GUIBase							m_rightOverlay;

		private Window							m_msgDialog;
		/// <summary>
		/// True only for the layout-name constructor; CheckResourceNameConflicts returns true at
		/// once when it is false.
		/// </summary>
		private bool							m_bImport;

		/// <summary>
		/// The selection saved when the new-project box is ticked, and put back when it is
		/// unticked.
		/// </summary>
		private HashSet<ResourceBase>			m_storedResourceSet;

		public string		NewProjectPath	{ get; private set; }

		private ResultCallback					m_resultCallback;

		/// <summary>
		/// Maps node tags to tree nodes only while BuildTree runs, for re-expanding nodes; AddNodes
		/// and the included-file builders write into it, so they rely on being called from
		/// BuildTree.
		/// </summary>
		private Dictionary<object, TreeViewNode>	m_nodeMap;

		/// <summary>
		/// Imported resources that share a name with an existing resource of another type;
		/// ResolveConflicts renames them.
		/// </summary>
		private List<ResourceBase>				m_renameResources;
		/// <summary>The imported resources that replace existing ones (set when the conflicts are resolved).</summary>
		public List<ResourceBase>				ReplacementResources	{ get; private set; }

		/// <summary>
		/// If the layout yields no Window, Initialise does not run and m_win stays null.
		/// </summary>
		public ResourceSelector2(string _layout, IWindowInterface _windowMan, string _packageName)
		{
			m_windowMan		= _windowMan;
			m_packageName	= _packageName;

			m_bImport		= true;

			List<IGadget>	guiList		= _windowMan.CreateLayout(_layout);

			if (guiList != null && guiList.Count > 0)
			{
				Window		win		= guiList[0] as Window;

				if (win != null)
				{
					Initialise(win);
				}
			}
		}

		/// <summary>
		/// Export mode leaves m_packageName unset, and m_bImport false means OK skips the conflict
		/// check.
		/// </summary>
		public ResourceSelector2(GUIBase _window, IWindowInterface _windowMan, string _noResourcesSelectedMsg, PackageSelector _packageSelector)
		{
			m_windowMan		= _windowMan;
			m_bImport		= false;

			Initialise(_window, _noResourcesSelectedMsg);
		}

		/// <summary>
		/// Both trees and the add and remove buttons must exist, as their handlers are attached
		/// without checks.
		/// </summary>
		void Initialise(GUIBase _window, string _noResourcesSelectedMsg = null)
		{
			m_win				= _window as Window;

			m_sourceTree		= _window.FindGadget<GUI.Gadgets.ResourceSelectorTreeView>("source_treeview");
			m_destTree			= _window.FindGadget<GUI.Gadgets.ResourceSelectorTreeView>("dest_treeview");

			m_addButton			= _window.FindGadget<Button>("button_add");
			m_removeButton		= _window.FindGadget<Button>("button_remove");
			m_addAllButton		= _window.FindGadget<Button>("button_add_all");
			m_removeAllButton	= _window.FindGadget<Button>("button_remove_all");

			var okButton		= _window.FindGadget<Button>("ok_button");
			var cancelButton	= _window.FindGadget<Button>("cancel_button");

			// Set button events

			m_addButton.OnButtonClick		+= AddResourceClick;
			m_removeButton.OnButtonClick	+= RemoveResourceClick;

			if (m_addAllButton != null)
				m_addAllButton.OnButtonClick		+= AddAllClick;

			if (m_removeAllButton != null)
				m_removeAllButton.OnButtonClick		+= RemoveAllClick;

			// Set tree callbacks

			m_sourceTree.AcceptDraggedNodes		= true;
			// Pairs the source tree with the dest tree and RemoveResourceClick; the dest tree
			// below gets the mirror pairing with AddResourceClick.
			m_sourceTree.InitDragDrop(m_destTree, RemoveResourceClick);
			// Selecting in one tree clears the other tree's selection, so the add and remove
			// buttons reflect one side at a time.
			m_sourceTree.OnSelectedNodesChanged	+= (List<TreeViewNode> _nodes) =>
			{
				m_destTree.SelectedNode					= null;
				m_destTree.SelectedNodes.Clear();
				m_destTree.RequireRender				= true;

				UpdateButtonStates();
			};

			m_destTree.AcceptDraggedNodes		= true;
			m_destTree.InitDragDrop(m_sourceTree, AddResourceClick);
			m_destTree.OnSelectedNodesChanged	+= (List<TreeViewNode> _nodes) =>
			{
				m_sourceTree.SelectedNode				= null;
				m_sourceTree.SelectedNodes.Clear();
				m_sourceTree.RequireRender				= true;

				UpdateButtonStates();
			};

			// Set ok button callbacks

			if (okButton != null)
			{
				okButton.OnButtonClick		+= () =>
				{
					// OK checks in order: the new-project box first, then the empty-selection
					// message, then the conflict check. A false conflict check leaves this window
					// open while the conflict dialog decides.
					bool	bHasResources		= m_resourcesSet.Count > 0;

					if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
					{
						// The result is returned only when a path came back, so cancelling the
						// save dialog leaves the selector open.
						SelectNewProject(m_packageName, (string _newProjectPath) =>
						{
							if (_newProjectPath != null)
							{
								NewProjectPath	= _newProjectPath;

								ReturnResult(true);
							}
						});
					}
					else if (_noResourcesSelectedMsg != null && !bHasResources)
					{
						ShowMessage(_noResourcesSelectedMsg);
						return;
					}
					else if (CheckResourceNameConflicts())
					{
						// Name conflict and overwrite behaviour is done inside the conflict resolver, so only close window here

						ReturnResult(true);
					}
				};
			}

			// Set cancel button callbacks

			if (cancelButton != null)
			{
				cancelButton.OnButtonClick		+= () =>
				{
					ReturnResult(false);
				};
			}

			// Closing the window any other way reports false; after an earlier ReturnResult the
			// callback is already null, so no second result is sent.
			_window.OnDestroyed				+= (GUIBase _g) =>
			{
				if (m_msgDialog != null)
					m_msgDialog.Close();
				ReturnResult(false);
			};

			m_newProjectCheckbox = _window.FindGadget<CheckBox>("new_project_checkbox");

			m_leftOverlay		= _window.FindGadget("left_overlay");
			m_rightOverlay		= _window.FindGadget("right_overlay");

			if (m_leftOverlay != null)
				m_leftOverlay.RequestDisabled		= true;
			if (m_rightOverlay != null)
				m_rightOverlay.RequestDisabled		= true;

			if (m_newProjectCheckbox != null)
			{
				m_newProjectCheckbox.OnUpdated		+= NewProjectCheckUpdated;
			}

			UpdateButtonStates();
		}

		/// <summary>
		/// Must be called before any tree is built, because BuildTree reads SourceProject. With no
		/// open project, the new-project option is forced on and locked.
		/// </summary>
		public void SetSourceProject(GMProject _project)
		{
			SourceProject	= _project;

			BuildTree(m_sourceTree, null, AddResourceClick);

			// Force the new project option when no project is open

			if (m_newProjectCheckbox != null && ProjectManager.Current == null)
			{
				m_newProjectCheckbox.Checked		= true;
				m_newProjectCheckbox.Deactivated	= true;
			}
		}

		/// <summary>
		/// While the new-project box is ticked all four buttons are off, since everything is
		/// selected; otherwise each button needs selected nodes or any nodes in its tree.
		/// </summary>
		void UpdateButtonStates()
		{
			bool	bNewProject	= m_newProjectCheckbox != null && m_newProjectCheckbox.Checked;

			m_addButton.Deactivated			= bNewProject					|| m_sourceTree.SelectedNodes == null	|| !m_sourceTree.SelectedNodes.Any();
			m_addAllButton.Deactivated		= bNewProject					|| m_sourceTree.Nodes == null			|| !m_sourceTree.Nodes.Any();
			m_removeButton.Deactivated		= bNewProject					|| m_destTree.SelectedNodes == null		|| !m_destTree.SelectedNodes.Any();
			m_removeAllButton.Deactivated	= bNewProject					|| m_destTree.Nodes == null				|| !m_destTree.Nodes.Any();
		}

		/// <summary>
		/// Example: with three resources chosen, ticking saves those three and selects everything;
		/// unticking puts the three back and rebuilds the dest tree.
		/// </summary>
		void NewProjectCheckUpdated(bool _bChecked)
		{
			UpdateButtonStates();

			m_sourceTree.AcceptDraggedNodes	= !_bChecked;
			m_destTree.AcceptDraggedNodes	= !_bChecked;

			if (_bChecked)
			{
				m_storedResourceSet			= new HashSet<ResourceBase>(m_resourcesSet);

				AddAllClick();
			}
			else
			{
				if (m_storedResourceSet != null)
				{
					m_resourcesSet			= m_storedResourceSet;
					m_storedResourceSet		= null;

					RebuildDestTree();
				}
			}
		}

		void ShowMessage(string _msg)
		{
			if (m_msgDialog != null)
				m_msgDialog.Close();

			m_msgDialog	= MessageDialog.ShowWarning("Dialog_Error", _msg);
		}

		/// <summary>
		/// The callback runs and is cleared before the window closes, so a later call, such as the
		/// OnDestroyed handler's, reports nothing further.
		/// </summary>
		void ReturnResult(bool _bResult)
		{
			if (m_resultCallback != null)
			{
				m_resultCallback(_bResult);
				m_resultCallback		= null;
			}

			if (m_win != null)
			{
				m_win.Close();
				m_win					= null;
			}

			OnClose();

			m_resourcesSet				= null;
		}

		public void OnClose()
		{
			if (m_msgDialog != null)
			{
				m_msgDialog.Close();
				m_msgDialog		= null;
			}
		}

		/// <summary>
		/// Needs m_win, so it is only usable when Initialise found a Window.
		/// </summary>
		public Window Show(ResultCallback _result)
		{
			m_windowMan.AddWindow(m_win);
			m_windowMan.SetFocus(m_win, true);

			m_resultCallback		= _result;

			return m_win;
		}

		/// <summary>
		/// Adds every resource in each selected node's subtree, then each ancestor up to the
		/// project. Example: picking a sprite in folder B inside folder A adds the sprite, B and A,
		/// which AddNodes needs to show the sprite.
		/// </summary>
		void AddResourceClick()
		{
			if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
				return;

			List<TreeViewNode>		nodes			= m_sourceTree.SelectedNodes;

			if (!nodes.Any())
				return;

			foreach (TreeViewNode node in nodes)
			{
				TreeView.VisitNodes(
					node,
					(TreeViewNode _node) =>
				{
					ResourceBase		resId		= _node.Tag as ResourceBase;
					if (resId != null)
					{
						m_resourcesSet.Add(resId);
					}
				});

				ResourceBase			parent		= (node.Tag as ResourceBase)?.parent;
				while (parent != null && !(parent is GMProject))
				{
					m_resourcesSet.Add(parent);
					parent							= parent.parent;
				}
			}

			RebuildDestTree();
		}

		/// <summary>
		/// Removes each selected subtree's resources but leaves ancestor folders in the set;
		/// AddNodes hides folders left with no shown children. The tree is rebuilt only if the
		/// count changed.
		/// </summary>
		void RemoveResourceClick()
		{
			if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
				return;

			List<TreeViewNode>		nodes			= m_destTree.SelectedNodes;
			int						oldCount		= m_resourcesSet.Count;

			foreach(TreeViewNode node in nodes)
			{
				TreeView.VisitNodes(
					node,
					(TreeViewNode _node) =>
				{
					ResourceBase		resId		= _node.Tag as ResourceBase;
					if (resId != null)
					{
						m_resourcesSet.Remove(resId);
					}
				});
			}

			if (m_resourcesSet.Count != oldCount)
			{
				RebuildDestTree();
			}
		}

		void RemoveAllClick()
		{
			m_resourcesSet.Clear();
			RebuildDestTree();
		}

		/// <summary>
		/// Visits the whole source tree, so folders are added as well as resources; string-tagged
		/// included-file folders are skipped by the cast.
		/// </summary>
		void AddAllClick()
		{
			TreeView.VisitNodes(
				m_sourceTree.RootNode,
				(TreeViewNode _node) =>
			{
				ResourceBase		resId		= _node.Tag as ResourceBase;
				if (resId != null)
				{
					m_resourcesSet.Add(resId);
				}
			});

			RebuildDestTree();
		}

		void RebuildDestTree()
		{
			BuildTree(m_destTree, m_resourcesSet, RemoveResourceClick);
			// Tells the source tree which resources are chosen, then clears the dest selection,
			// since the old nodes are gone.
			m_sourceTree.SetAddedResources(m_resourcesSet);

			m_destTree.ClearSelectedNodes();

			UpdateButtonStates();
		}

		/// <summary>
		/// Rebuilds a tree from SourceProject, where a null _filterMap shows everything. Expanded
		/// nodes are remembered by tag and re-expanded afterwards, which works because the tags are
		/// the same resource objects, folder path strings or the fixed included-files root string.
		/// </summary>
		void BuildTree(TreeView _tree, HashSet<ResourceBase> _filterMap, Action _onDoubleClick)
		{
			List<object>				expandedNodes	= new List<object>();

			// Build list of resources that are expanded, so we can recreate these

			TreeView.VisitNodes(
				_tree.RootNode,
				(TreeViewNode _node) =>
			{
				if (_node.Expanded && _node.Tag != null)
					expandedNodes.Add(_node.Tag);
			});

			// Clear out the old tree

			foreach(TreeViewNode n in new List<TreeViewNode>(_tree.RootNode.Nodes))
				_tree.RemoveNode(n);

			// Build new tree

			m_nodeMap												= new Dictionary<object, TreeViewNode>();

			foreach(ResourceBase res in SourceProject.GetResources(ContainerSorting.AtoZFoldersFirst, false))
			{
				ResourceBase	runRes									= res;
				// Groups and included files are skipped at the top level; included files get their
				// own root below.
				if (!(runRes is GMBaseGroup) && !(runRes is GMIncludedFile))
				{
					AddNodes(_tree, res, _filterMap, _tree.RootNode, _onDoubleClick);
				}
			}

			// Add included files

			ResourceList<GMIncludedFile>							incFiles		= SourceProject.IncludedFiles;
			if (incFiles.Any())
			{
				AddIncludedFileNodes(_tree, incFiles.ToList(), _filterMap, _onDoubleClick);
			}

			// Match expanded nodes

			foreach(object nodeTag in expandedNodes)
			{
				TreeViewNode			treeNode	= null;
				if (m_nodeMap.TryGetValue(nodeTag, out treeNode))
					treeNode.Expand();
			}

			m_nodeMap				= null;

			UpdateButtonStates();
		}

		/// <summary>
		/// Builds included files into folders from their reference paths. Example: a path "/a/b"
		/// splits into "", "a", "b"; starting from index 1 it makes or reuses "a", then "a/b", and
		/// hangs the file under "a/b".
		/// </summary>
		void AddIncludedFileNodes(TreeView _tree, List<GMIncludedFile> _incFiles, HashSet<ResourceBase> _filterMap, Action _onDoubleClick)
		{
			string					fontIcon		= IDEAssetData.GetData<GMFolder>().fontIcon;

			IFNode					rootNode		= new IFNode("Included Files", null, string.Empty);
			Dictionary<string, IFNode>	folderMap	= new Dictionary<string, IFNode>();

			// Build an IFNode tree

			foreach(GMIncludedFile incFile in _incFiles)
			{
				if (_filterMap != null && !_filterMap.Contains(incFile))
					continue;

				IFNode				cNode		= rootNode;

				string[]			components	= FileIO.ResourceReferencePath(incFile.filePath).Split('/');
				string				cPath		= string.Empty;

				for (int i = 1; i < components.Length; i++)			// start from 1 because of leading slash
				{
					cPath							+= components[i];

					IFNode			nextNode;
					if (!folderMap.TryGetValue(cPath, out nextNode))
					{
						nextNode					= new IFNode(components[i], null, cPath);
						folderMap[cPath]			= nextNode;
						cNode.AddChildNode(nextNode);
					}

					cNode							= nextNode;

					cPath							+= "/";
				}

				if (cNode != null)
				{
					if (_filterMap == null || _filterMap.Contains(incFile))
					{
						IFNode	resNode				= new IFNode(incFile.name, incFile, null);
						cNode.AddChildNode(resNode);
					}
				}
			}

			// Recursively add to the view

			if (rootNode.children.Any())
			{
				TreeViewNode		treeNode					= MakeNode(Language.GetString("AssetBrowser_IncludedFiles"), fontIcon, _onDoubleClick);
				// A fixed tag lets the root's expanded state survive rebuilds; index 0 puts
				// included files at the top.
				treeNode.Tag									= "{Included Files Root}";

				_tree.AddNode(treeNode, _tree.RootNode, 0);
				m_nodeMap[treeNode.Tag]							= treeNode;

				BuildIncFileTree(rootNode, _tree, treeNode, _onDoubleClick);
			}
		}

		/// <summary>
		/// False sorts before true, so folders (null resourceId) come first, then each group by
		/// name.
		/// </summary>
		IEnumerable<IFNode>			IncFileNodeSort(IEnumerable<IFNode> _in)
		{
			return
				from	node	in _in

				orderby			node.resourceId != null ascending, node.name

				select node;
		}

		void BuildIncFileTree(IFNode _node, TreeView _tree, TreeViewNode _parentNode, Action _onDoubleClick)
		{
			foreach(IFNode cNode in IncFileNodeSort(_node.children))
			{
				string			icon		= cNode.resourceId == null
												? IDEAssetData.GetData<GMFolder>().fontIcon
												: cNode.resourceId.GetResourceIcon();

				TreeViewNode	treeNode	= MakeNode(cNode.name, icon, _onDoubleClick);
				// Folder tags are their path strings, so a folder re-expands whenever the rebuilt
				// tree has the same path.
				treeNode.Tag				= cNode.resourceId == null ? (object)cNode.folderPath : cNode.resourceId;

				m_nodeMap[treeNode.Tag]		= treeNode;

				_tree.AddNode(treeNode, _parentNode);

				BuildIncFileTree(cNode, _tree, treeNode, _onDoubleClick);
			}
		}

		/// <summary>
		/// Both trees' labels take the source tree's layout id, and a non-null _onDoubleClick runs
		/// on every left double-click of the node.
		/// </summary>
		TreeViewNode MakeNode(string _label, string _iconPath, Action _onDoubleClick)
		{
			var panelStack					= new StackPanel(string.Empty, "asset_node_style")
			{
				ResizeMode				= eStackPanelResizeMode.ResizeAll,
				HandleMouseEvents		= false,
			};

			var	lbl							= new Label(_label);
			lbl.StyleName					= "resource_label";
			lbl.HandleMouseEvents			= false;
			lbl.LayoutID					= m_sourceTree.LabelLayoutId;

			var	icon						= new Image();
			icon.StyleName					= "resource_selector_icon";
			icon.FontImagePath				= _iconPath;
			icon.MarginTop					= new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Percentage);
			icon.HandleMouseEvents			= false;

			panelStack.AddChildGadget(icon);
			panelStack.AddChildGadget(lbl);

			TreeViewNode					node	= new TreeViewNode(panelStack, "treeViewNode", "treeviewnode_panel");

			if (_onDoubleClick != null)
			{
				node.OnMouseLeftDoubleClick.DoEveryTime((float _x, float _y, eMouseButtons _buttons) =>
				{
					_onDoubleClick();
				});
			}

			return node;
		}

		/// <summary>
		/// Returns whether this resource or any descendant was added. A folder node is added only
		/// after a child was added to it, and is destroyed otherwise. With a filter, children are
		/// kept only if they are in the set, which is why every ancestor folder of a chosen
		/// resource must be in the set.
		/// </summary>
		bool AddNodes(TreeView _tree, ResourceBase _resId, HashSet<ResourceBase> _filterMap, TreeViewNode _parentNode, Action _onDoubleClick)
		{
			bool					bHaveNodes		= false;

			GMFolder				subfolder		= _resId as GMFolder;
			IEnumerable<ResourceBase>	subResources	= null;
			if (subfolder != null)
			{
				subResources						= subfolder.GetResources(ContainerSorting.AtoZFoldersFirst, false);
				if (_filterMap != null)
					subResources					= subResources.Where(_res => _filterMap.Contains(_res));
			}
			else
			{
				if (_filterMap != null && !_filterMap.Contains(_resId))
					return false;

				bHaveNodes							= true;
			}

			if (subResources == null || subResources.Any())
			{
				string					name		= _resId.name;
				string					icon		= _resId.GetResourceIcon();

				TreeViewNode			tNode		= MakeNode(name, icon, _onDoubleClick);

				if (subResources != null)
				{
					// Ensure child nodes are added first
					foreach(ResourceBase r in subResources)
					{
						bHaveNodes					|= AddNodes(_tree, r, _filterMap, tNode, _onDoubleClick);
					}
				}

				if (bHaveNodes)
				{
					// Only add the tree node if we have any resource nodes

					_tree.AddNode(tNode, _parentNode);
					tNode.Tag							= _resId;

					m_nodeMap[tNode.Tag]				= tNode;
				}
				else
					tNode.Destroy();
			}

			return bHaveNodes;
		}

		public GMProject GetExportProject()
		{
			HashSet<ResourceBase>	convertResources	= m_resourcesSet;
			return SourceProject.MakeExportProject(convertResources);
		}

		/// <summary>
		/// The message, when given and not empty, is shown only when nothing is chosen; the result
		/// reports whether anything is.
		/// </summary>
		public bool ValidateResources(string _noResourcesMsg)
		{
			bool					bHasResources		= m_resourcesSet.Any();

			if (!string.IsNullOrEmpty(_noResourcesMsg) && !bHasResources)
			{
				ShowMessage(_noResourcesMsg);
			}

			return bHasResources;
		}

		/// <summary>
		/// Strips characters that are invalid in file names, then waits for the directory listing
		/// and adds a suffix until no entry matches, ignoring case. Example: with "Pack" and
		/// "Pack_2" present, "Pack" becomes "Pack_2", the scan restarts and it becomes "Pack_3".
		/// </summary>
		static string GetProjectSaveName(string _projectDir, string _candidateName)
		{
			// Start by generating a name from the package name
			string			baseName		= _candidateName;
			char[]			invalidChars	= RalvoVel.GetInvalidFileNameChars();

			StringBuilder	sb				= new StringBuilder();
			foreach (char c in baseName)
			{
				if (Array.IndexOf(invalidChars, c) == -1)
					sb.Append(c);
			}
			baseName						= sb.ToString();

			// Now incrementally check for directory existence until we find a name that doesn't conflict

			string			projectName		= baseName;

			FileSystem.GetDirectoryEntries(_projectDir, "*", System.IO.SearchOption.TopDirectoryOnly, new FileOpCompleteCallback(
				(object result, object userData) =>
				{
					string[] projDirs		= result as string[];

					int		unique			= 1;

					for (int i = 0; i < projDirs.Length; i++)
					{
						if (RalvoVel.GetFileName(projDirs[i]).Equals(projectName, StringComparison.OrdinalIgnoreCase))					
						{
							unique		+= 1;
							projectName	= String.Format("{0}_{1}", baseName, unique);

							// -1 restarts the scan at 0 after the loop's increment, so every entry
							// is checked against the new name.
							i	= -1;
						}
					}				
				}), new FileOpErrorCallback((FileError result, string message, object userdata) =>
				{
				}), null).wait();

			return projectName;
		}

		/// <summary>
		/// Example: choosing "dir/Game.yyp" or "dir/Game" both give "dir/Game/Game.yyp". The
		/// current project is closed before the callback gets that path, and an error gives null.
		/// </summary>
		public static void SelectNewProject(string _packageName, Action<string> _callback)
		{
			string				projDir			= MacroExpansion.Expand("${my_projects_directory}");
			string				projectName		= GetProjectSaveName(projDir, _packageName);

			ISaveFileDialog		saveFile		= FileSystem.SaveFileDialog();
			saveFile.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ProjectName"), "*.*"));
			saveFile.InitialDirectory			= projDir;
			saveFile.FileName					= projectName;
			saveFile.ShowDialog(new FileOpCompleteCallback((object _result, object _userData) =>
			{
				string		path				= _result as string;

				// same as the ProjectSelector

				string		projFilename		= path.ToLower().EndsWith(".yyp") ? RalvoVel.GetFileNameWithoutExtension(path) : RalvoVel.GetFileName(path);
				string		projfolderPath		= RalvoVel.Combine(RalvoVel.GetDirectoryName(path), projFilename);
				string		filename			= RalvoVel.Combine(projfolderPath, projFilename + ".yyp");

				IDE.CloseProject(() =>
				{
					_callback(filename);
				});

			}), new FileOpErrorCallback((FileError result, string message, object userData) =>
			{
				_callback(null);
			}));
		}

		/// <summary>
		/// Returns true when the selector can close now, and false when the conflict dialog has
		/// taken over. Folders are skipped; a same-type clash goes to the dialog, and a clash with
		/// another type only schedules a rename.
		/// </summary>
		private bool			CheckResourceNameConflicts()
		{
			if (!m_bImport)
				return true;

			GMProject						curProj				= ProjectManager.Current;
			if (curProj == null)
				return true;

			List<ConflictInfo>				conflictResource	= new List<ConflictInfo>();
			m_renameResources									= new List<ResourceBase>();
			List<GMIncludedFile>			newIncFiles			= new List<GMIncludedFile>();
			foreach(ResourceBase resId in m_resourcesSet)
			{
				if (resId != null && !(resId is GMFolder))
				{
					if (resId is GMIncludedFile)
						newIncFiles.Add(resId as GMIncludedFile);
					else
					{
						ResourceBase				existingResId		= curProj.FindResourceByName(resId.name, resId.GetType());
						if (existingResId != null)
						{
							if (existingResId.GetType() == resId.GetType())
							{
								// Types match: present conflict dialog

								conflictResource.Add(new ConflictInfo(existingResId, resId));
							}
							else
							{
								// Apply automatic renaming

								m_renameResources.Add(resId);
							}
						}
					}
				}
			}

			if (newIncFiles.Any())
			{
				Dictionary<string, GMIncludedFile>		existingIncFiles	= new Dictionary<string, GMIncludedFile>();
				foreach(GMIncludedFile incFile in curProj.IncludedFiles)
				{
					// Included files clash by reference path plus name, not by name alone.
					string		key		= FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;
					existingIncFiles[key]							= incFile;
				}

				foreach(GMIncludedFile incFile in newIncFiles)
				{
					string							key				= FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;
					GMIncludedFile					existingIncFile	= null;

					if (existingIncFiles.TryGetValue(key, out existingIncFile))
					{
						conflictResource.Add(new ConflictInfo(existingIncFile, incFile));
					}
				}
			}

			// Show dialog if any conflicts

			if (conflictResource.Any())
			{
				ShowConflictDialog(conflictResource);

				return false;
			}

			// No conflicts; only resolve naming

			if (m_renameResources.Any())
				ResolveConflicts(null);

			return true;
		}

		/// <summary>
		/// Replaces any open message dialog and starts every row on replace. Cancel closes only
		/// this dialog and leaves the selector open; Import resolves the rows and returns true.
		/// </summary>
		void ShowConflictDialog(List<ConflictInfo> _conflictResources)
		{
			List<IGadget>					gadgets			= m_windowMan.CreateLayout("ImportConflictDialog");
			Window							win				= gadgets[0] as Window;

			if (m_msgDialog != null)
				m_msgDialog.Close();

			m_msgDialog										= win;

			Button							keepAll			= win.FindGadget<Button>("button_keep_all");
			Button							replaceAll		= win.FindGadget<Button>("button_replace_all");
			Button							cancel			= win.FindGadget<Button>("button_cancel");
			Button							import			= win.FindGadget<Button>("button_import");
			Label							conflictMsg		= win.FindGadget<Label>("conflict_msg");

			StackPanel						stack			= win.FindGadget<StackPanel>("res_stack");
			foreach(ConflictInfo cInfo in _conflictResources)
			{
				ConflictItem				ci				= new ConflictItem(cInfo.existingResId, cInfo.importResId);

				stack.AddChildGadget(ci);
			}

			// Set up buttons

			Action<bool>					keepReplaceAll	= (_bKeep) =>
			{
				foreach (GUIBase gadget in stack.StackedGadgets)
				{
					ConflictItem			ci				= gadget as ConflictItem;

					if (ci != null)
						ci.SetKeepReplace(_bKeep);
				}
			};

			keepAll.OnButtonClick				+= () => keepReplaceAll(true);
			replaceAll.OnButtonClick			+= () => keepReplaceAll(false);

			keepReplaceAll(false);

			cancel.OnButtonClick				+= () =>
			{
				win.Close();
			};

			import.OnButtonClick				+= () =>
			{
				List<ConflictItem>		conflictItems	= new List<ConflictItem>(from g in stack.StackedGadgets
					let		cg	= g as ConflictItem
					where cg != null
					select cg);

				ResolveConflicts(conflictItems);

				ReturnResult(true);
			};

			m_windowMan.AddWindow(win);
			m_windowMan.SetFocus(win, true);

			// The field is cleared only if it still points at this dialog, not at a newer message.
			win.OnDestroyed						+= (_g) =>
			{
				if (_g == m_msgDialog)
					m_msgDialog			= null;
			};
		}

		/// <summary>
		/// Kept conflicts take the import out of the set. Replaced ones repoint other files'
		/// references to the import and remove the existing resource from the project. A null list,
		/// the no-dialog path, skips this and leaves ReplacementResources unset, and the renames
		/// then run either way.
		/// </summary>
		void ResolveConflicts(List<ConflictItem> _conflictItems)
		{
			if (_conflictItems != null)
			{
				List<ConflictItem>		isRenames	= new List<ConflictItem>();
				foreach(ConflictItem c in _conflictItems)
				{
					if (c.KeepExisting)
					{
						m_resourcesSet.Remove(c.importResId);
					}
					else
						isRenames.Add(c);
				}

				GMProject				project		= ProjectManager.Current;
				ReplacementResources	= isRenames.Select(_c => _c.importResId).ToList();

				foreach(ConflictItem c in isRenames)
				{
					foreach (ResourceBase r in new List<ResourceBase>(c.existingResId.references))
					{
						// References hosted in the existing resource's own file are skipped, since
						// that resource is removed right after.
						if (r != null && r.GetHostedFilePath() != c.existingResId.GetHostedFilePath())
						{
							r.ChangeReferences(c.existingResId, c.importResId);
						}
					}

					c.existingResId.RemoveResourceFromProject();
				}
			}

			if (m_renameResources	!= null)
			{
				foreach(ResourceBase r in m_renameResources)
					RenameResource(r);

				m_renameResources	= null;
			}
		}

		/// <summary>
		/// Appends 1, 2, … until the open project has no resource of that name. Example: "spr_a"
		/// tries "spr_a1", then "spr_a2" if "spr_a1" exists.
		/// </summary>
		void RenameResource(ResourceBase _resId)
		{
			ResourceBase	runRes	= _resId;
			if (runRes != null)
			{
				int			unique	= 1;

				bool		bUnq	= false;
				string		candidateName;

				do
				{
					candidateName	= runRes.name + unique.ToString();
					ResourceBase	existingResId					= ProjectManager.Current.FindResourceByName(candidateName);

					if (existingResId == null)
						bUnq			= true;

					unique++;

				} while (!bUnq);

				runRes.name		= candidateName;
			}
		}
	}
}
