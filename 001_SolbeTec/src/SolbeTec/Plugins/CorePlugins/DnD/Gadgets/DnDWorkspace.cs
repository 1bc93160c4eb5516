/*
 * Hosts the editable canvas of a visual node program. It owns the root node chain, a flat
 * depth-first list of every node window, the comments, the selection and a copy buffer shared
 * across workspaces, and turns mouse, keyboard and drag input into edits on those chains. Node
 * windows enter through AddChildGadget, which subscribes to their events, rebuilds the flat order
 * and story entries and marks the document modified; RemoveGadget reverses those steps. Edits
 * funnel into SetModified, which may open an undo snapshot and restarts a delay timer whose expiry
 * saves the layout and broadcasts the document. Workspaces on the same document share one
 * DocumentChainRef and reload their grid when another broadcasts. InitDocumentReference must run
 * before any edit, save or broadcast, since these go through ChainRef and RootChain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using Core.CoreOS.Input;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Story;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox;
using SolbeTec.Plugins.CorePlugins.DnD.Utils;
using SolbeTec.Plugins.CorePlugins.GMLVisual.Object.Events;
using SolbeTec.Plugins.CorePlugins.GMLVisual.Object.Utils;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Menus;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets
{
	/// <summary>
	/// The second argument of each default binding is the action name that the constants below look
	/// up through KeyboardShortcutManager, so the two spellings must stay identical or the modifier
	/// keys stop having any effect on selection.
	/// </summary>
	[FrameBasedInputDefault("CTRL", "DnDWorkspace_MultiSelect", "Global", "MultiSelect")]
	[FrameBasedInputDefault("SHIFT", "DnDWorkspace_SelectRange", "Global", "SelectRange")]
	[FrameBasedInputDefault("ALT", "DnDWorkspace_SubtractSelection", "Global", "RemoveFromSelection")]
	public class DnDWorkspace : PanArea
	{
		/// <summary>
		/// Delay after the latest modification before the layout is saved and broadcast; each
		/// SetModified restarts it, so a continuous drag is saved and broadcast once, 300 ms after
		/// the pointer stops changing things.
		/// </summary>
		private const int BROADCAST_WAIT_MS = 300;
		private const string MultiSelect = "DnDWorkspace_MultiSelect";
		private const string SelectRange = "DnDWorkspace_SelectRange";
		private const string SubtractSelection = "DnDWorkspace_SubtractSelection";

		/// <summary>
		/// Static and shared by all workspaces in the process: one DocumentChainRef per document,
		/// created by the first workspace that opens it and ref-counted by InitRootChain for each
		/// further workspace.
		/// </summary>
		public readonly static IDictionary<DocumentRef, DocumentChainRef> DocumentChainLookup = new Dictionary<DocumentRef, DocumentChainRef>();

		/// <summary>
		/// Updated whenever a workspace gains focus, so it names the most recently focused one, not
		/// necessarily the one still focused.
		/// </summary>
		public static DnDWorkspace LastActiveWorkspace { get; set; }

		/// <summary>
		/// Signature of the handlers raised through OnTypeInWorkspace with the character typed
		/// while the workspace has key input.
		/// </summary>
		public delegate void TypeEvent(char _ch);

		/// <summary>
		/// Replaced by a new list sorted by GlobalIndex on every selection change, so callers must
		/// not hold on to an old reference; Last() is therefore the selected node latest in flat
		/// order, which the keyboard navigation treats as its cursor.
		/// </summary>
		public IList<DnDNodeWindow> SelectedNodes { get; private set; }

		/// <summary>
		/// Visible content rectangle expressed in child coordinates; refreshed on each client
		/// render, scroll and zoom.
		/// </summary>
		public rect ChildSpaceArea { get; private set; }

		public DnDNodeChain RootChain { get; private set; }

		/// <summary>
		/// The buffer is static, so nodes copied or cut in one workspace can be pasted into any
		/// other.
		/// </summary>
		public bool HasCopyBuffer
		{
			get { return m_copyBuffer != null && m_copyBuffer.Any(); }
		}

		public bool ReadOnly
		{
			get { return m_module.Document.IsReadOnly; }
		}

		/// <summary>
		/// Action names staged by the drag source before a toolbox drag reaches this workspace;
		/// DragEnter previews only the first, a drop consumes all of them, and the array is then
		/// reset to empty so a stale drag cannot be replayed.
		/// </summary>
		public static string[] DragActions = new string[] { };
		/// <summary>
		/// Set when another workspace broadcasts while this one is unfocused; the grid is reloaded
		/// and the flag cleared later, either by ReloadDocument or by the mouse move handler once
		/// the pointer is over the workspace.
		/// </summary>
		internal bool HasPendingUpdate;

		private SolbeTec.Graphics.FontTTF m_font;

		/// <summary>
		/// True during bulk removals and reorders so that each per-node SetModified call raised by
		/// RemoveGadget or AddChildGadget returns early; the caller then calls SetModified once at
		/// the end.
		/// </summary>
		private bool m_ignoreModified;

		/// <summary>
		/// Created lazily by ExtendLayoutTimer; its Tag carries whether the pending broadcast must
		/// finalize an undo step.
		/// </summary>
		private DranoTor m_saveTimerInputDelay;
		public DocumentChainRef ChainRef;

		/// <summary>
		/// Flat depth-first list of every node window in every chain, including children of
		/// collapsed nodes; after OrderAllNodesCorrectly each window's GlobalIndex equals its
		/// position here, and navigation, range selection and the push helpers all index into it.
		/// </summary>
		public readonly IList<DnDNodeWindow> AllNodes = new List<DnDNodeWindow>(32);
		public readonly IList<DnDComment> AllComments = new List<DnDComment>(8);

		private readonly DnDModule m_module;
		private readonly DnDWorkspaceGrid m_grid;

		/// <summary>
		/// Non-null only while a range-selection drag is in progress; drawn by the post client
		/// render and cleared on mouse up or when the range key is released.
		/// </summary>
		internal SelectionRectangle m_selectionRectangle;
		/// <summary>
		/// Non-null only while a reorder is in progress; AddChildGadget collects every ghost added
		/// during that time, and completing or cancelling the reorder destroys them.
		/// </summary>
		private IList<DnDNodeReorderGhost> m_reorderGhosts;
		/// <summary>
		/// Preview ghost for a node dragged in from the toolbox; created once the temporary window
		/// has laid out, destroyed on drag leave or drop.
		/// </summary>
		private DnDNodeReorderGhost m_dragActionGhost;

		/// <summary>
		/// Vertex batch reused every frame for the lines joining comments to their nodes; freed in
		/// Destroy.
		/// </summary>
		private PrimitiveBuilder m_commentChain;
		/// <summary>
		/// Holds references to the top-level windows that were copied or cut; fresh copies are
		/// produced at paste time through CopyNode, so one buffer can be pasted several times.
		/// </summary>
		private static IList<DnDNodeWindow> m_copyBuffer;
		public WeakEvent<TypeEvent> OnTypeInWorkspace;
		/// <summary>
		/// Set when a node that is already selected is pressed without modifiers, so the selection
		/// collapses to that node on release only if no drag happened, which lets a multi-selection
		/// be dragged as a group.
		/// </summary>
		private bool m_selectOnMouseUp;

		[CSS("node_distance", "the minimum distance between nodes", eCSSMode.Points)]
		public GUIAlignmentInput NodeDistance { get; set; }

		[CSS("selection_rect_color", "the color of the selection rectangle", eCSSMode.Points)]
		public Colour SelectionRectColor { get; set; }

		[CSS("chain_color_root", "the root chain color", eCSSMode.Points)]
		public Colour RootChainColor { get; set; }

		[CSS("chain_color_comment", "the comment chain color", eCSSMode.Points)]
		public Colour CommentChainColor { get; set; }

		[CSS("chain_color_true", "the true chain color when in the chain of a condition that evaluated to true", eCSSMode.Points)]
		public Colour TrueChainColor { get; set; }

		[CSS("chain_color_false", "the false chain color when in the chain of a condition that evaluated to false", eCSSMode.Points)]
		public Colour FalseChainColor { get; set; }

		[CSS("min_node_width", "the minimum width of a node", eCSSMode.Points)]
		public GUIAlignmentInput NodeMinWidth { get; set; }

		/// <summary>
		/// One latch per key so a held key acts once until released: index 0 Left, 1 Up, 2 Right, 3
		/// Down, 4 PageUp, 5 PageDown.
		/// </summary>
		private bool[] m_consumedArrowKey = new bool[6];

		public DnDWorkspace(DnDModule _module, DnDWorkspaceGrid _grid)
		{
			Type = "dnd_workspace";
			StyleName = "dnd_workspace";
			m_module = _module;
			m_grid = _grid;
			UseRenderTarget = true;
			SelectedNodes = new List<DnDNodeWindow>();

			DragReceiveEvents = true;

			OnClientRender += Workspace_OnClientRender;
			OnPostClientRender += Workspace_OnPostClientRender;

			// ReadOnly reads m_module.Document, so this check must come after m_module is
			// assigned; only read-only workspaces draw the live preview label, so only they load
			// the font and hook the post render.
			if (this.ReadOnly)
			{
				m_font = FontManager.GetFont(IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName);
				OnPostRender += Workspace_OnPostRender;
			}

			OnMouseDown += Workspace_OnMouseDown;
			OnMouseUp += Workspace_OnMouseUp;
			OnMouseMove += Workspace_OnMouseMove;
			OnScroll += Workspace_OnScroll;
			OnZoomFinished += Workspace_OnZoomFinished;
			OnKeyPressed += Workspace_OnKeyPressed;
			OnWillAcceptDragGadget += Workspace_AcceptDragAction;
			OnPreviewDropTarget += Workspace_EnsureDropTarget;
			OnDragEnter += Workspace_DragEnter;
			OnDragLeave += Workspace_DragLeave;
			OnGadgetDropped += Workspace_OnGadgetDropped;
			OnFocus += Workspace_OnFocus;

			// WindowManager.OnProcess and DnDModule.OnPreferencesChanged are static events, so
			// Destroy must unsubscribe both or the handlers would keep running for a closed
			// workspace.
			WindowManager.OnProcess += OnProcess_ArrowKeyNavigation;

			DnDModule.OnPreferencesChanged += Workspace_OnPreferencesChanged;

			//scroll to the center of the top node
			Pan = new point(-this.NodeDistance.value, 0);

			UpdateChildSpaceArea();

			// One-shot handler: forces a render after the first layout pass, when sizes are known,
			// then removes itself so later layout updates do not keep forcing renders.
			OnPostLayoutUpdate += (a, b, c) =>
			{
				base.RequireRender = true;
				OnPostLayoutUpdate.RemoveThis();
			};
		}

		private void Workspace_OnPreferencesChanged(DnDModule.DnDPreferences _prefs)
		{
			base.RequireRender = true;
		}

		/// <summary>
		/// Polls key state every frame rather than reacting to key events. A key acts only if nodes
		/// are selected, input focus permits it and this workspace's tab and window are active; the
		/// latch is set even when those checks fail, so a key already held when the workspace
		/// becomes active does nothing until pressed again.
		/// </summary>
		private void OnProcess_ArrowKeyNavigation(TimeSpan _delta)
		{
			if (KeyboardManager.IsKeyDown(Key.PageUp))
			{
				if (!m_consumedArrowKey[4])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						// PageUp and PageDown take five single steps with _skipChain false, so
						// they move five entries through the flat list, entering nested chains on
						// the way.
						var i = 5;
						while (i-- > 0)
						{
							Navigation_GoToPrevious(false);
						}
					}
					m_consumedArrowKey[4] = true;
				}
			}
			else m_consumedArrowKey[4] = false;

			if (KeyboardManager.IsKeyDown(Key.PageDown))
			{
				if (!m_consumedArrowKey[5])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						var i = 5;
						while (i-- > 0)
						{
							Navigation_GoToNext(false);
						}
					}
					m_consumedArrowKey[5] = true;
				}
			}
			else m_consumedArrowKey[5] = false;

			// Up and Down move one sibling at a time, stepping over nested chains instead of
			// entering them.
			if (KeyboardManager.IsKeyDown(Key.Up))
			{
				if (!m_consumedArrowKey[1])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						Navigation_GoToPrevious(true);
					}
					m_consumedArrowKey[1] = true;
				}
			}
			else m_consumedArrowKey[1] = false;

			if (KeyboardManager.IsKeyDown(Key.Down))
			{
				if (!m_consumedArrowKey[3])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						Navigation_GoToNext(true);
					}
					m_consumedArrowKey[3] = true;
				}
			}
			else m_consumedArrowKey[3] = false;

			if (KeyboardManager.IsKeyDown(Key.Left))
			{
				if (!m_consumedArrowKey[0])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						// Left climbs to the node that owns the current node's chain; only in the
						// root chain, where there is no owner, does it fall back to moving to the
						// previous node.
						var window = SelectedNodes.Last();
						if (window.ParentChain != RootChain)
						{
							DeselectAllNodes();
							PanToNode(window.ParentChain.OwnerWindow, false);
							window.ParentChain.OwnerWindow.IsSelected = true;
						}
						else
						{
							Navigation_GoToPrevious(true);
						}
					}
					m_consumedArrowKey[0] = true;
				}
			}
			else m_consumedArrowKey[0] = false;

			if (KeyboardManager.IsKeyDown(Key.Right))
			{
				if (!m_consumedArrowKey[2])
				{
					if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
					{
						// Right descends into the first node of the selected node's own chain when
						// it has children; otherwise it behaves like Down.
						var window = SelectedNodes.Last();
						if (window.HasChain && window.NodeChain.Nodes.Any())
						{
							DeselectAllNodes();
							PanToNode(window.NodeChain.Nodes[0], false);
							window.NodeChain.Nodes[0].IsSelected = true;
						}
						else
						{
							Navigation_GoToNext(true);
						}
					}
					m_consumedArrowKey[2] = true;
				}
			}
			else m_consumedArrowKey[2] = false;
		}

		/// <summary>
		/// Ensure focus is not on text field.
		/// Ensure focus is on this workspace or on this window's parent document.
		/// </summary>
		private bool Workspace_AllowInput()
		{
			var focusedWindow = m_module.Package.WindowManager.ActiveGadget;
			// Text inputs and document viewers keep the arrow keys for themselves, so navigation
			// is refused while one has focus.
			bool allowInput = !(focusedWindow is IInputGadget) && !(focusedWindow is FendaRen.IDocumentViewer);

			//is the code editor open? Disable input during this time.
			var codeEditor = TextEditorManager.GetInputSource();
			if (focusedWindow != null && focusedWindow == codeEditor)
				allowInput = false;

			//is a story entry selected? This is okay. Also okay if workspace itself is selected.
			if (focusedWindow is DnDStoryEntry || focusedWindow?.parent is DnDStory)
				allowInput = true;

			//ensure focus is on this workspace or on this window's parent document.
			if (allowInput)
			{
				// Walks up from the focused gadget through its parents and succeeds on reaching
				// this workspace or the module's tab control; a null focus or a chain ending
				// elsewhere returns false.
				GUIBase gadget = focusedWindow;
				while (gadget != null)
				{
					if (gadget != this)
					{
						if (gadget != m_module.TabItem?.TabControlGadget)
						{
							gadget = gadget.parent;
							continue;
						}
					}

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Ensure focus is on this workspace or on this window's parent document.
		/// </summary>
		private bool IsWorkspaceActive()
		{
			//check tab order. Is this tab selected?
			if (m_module.TabItem == null || !m_module.TabItem.Pressed)
				return false;

			//check document order. Is this tab's parent document focused?
			GUIBase parent = this.GetParentWindow();
			// A workspace in an unselected tab, or in a document window that is not the active
			// window, ignores navigation keys even if its own checks pass.
			if (m_module.Package.WindowManager.ActiveWindow != parent)
				return false;

			return true;
		}

		private void Navigation_GoToPrevious(Boolean _skipChain)
		{
			var window = SelectedNodes.Last();
			// Index 0 has nothing before it, so the method returns without changing the selection.
			int endIndex = window.GlobalIndex - 1;
			if (0 > endIndex)
				return;

			// With _skipChain, when the previous flat entry lies in another chain it is the last
			// descendant of the previous sibling, so the sibling itself is chosen. Example: root
			// holds A (child a1) then B; from B the previous flat entry is a1, whose parent chain
			// differs, so A is selected. A node at chain index 0 simply moves to its owner, the
			// previous flat entry.
			if (_skipChain && window.ChainIndex != 0)
			{
				if (window.ParentChain != AllNodes[endIndex].ParentChain)
					endIndex = window.ParentChain.Nodes[window.ChainIndex - 1].GlobalIndex; // Go to last node in this chain
			}//Else normal behavior

			// Deselect first so the later IsSelected assignment leaves exactly one node selected,
			// and pan before selecting so the new node is brought into view.
			DeselectAllNodes();
			PanToNode(AllNodes[endIndex], false);
			AllNodes[endIndex].IsSelected = true;
		}

		private void Navigation_GoToNext(Boolean _skipChain)
		{
			var window = SelectedNodes.Last();
			int currentIndex = window.GlobalIndex;
			int endIndex;
			// With _skipChain and a non-empty child chain, the target is the entry after the last
			// node that RootChain.GetLastNode reports for this window, which steps past its whole
			// nested chain; otherwise it is simply the next flat entry.
			if (_skipChain && window.HasChain && window.NodeChain.Nodes.Any())
				endIndex = RootChain.GetLastNode(window).GlobalIndex + 1;
			else
				endIndex = currentIndex + 1;

			// Can't go any farther
			if (AllNodes.Count <= endIndex)
				return;

			DeselectAllNodes();
			PanToNode(AllNodes[endIndex], false);
			AllNodes[endIndex].IsSelected = true;
		}

		public void InitDocumentReference()
		{
			// Must run before any edit, save or broadcast, since SetModified, DoSaveLayout and
			// BroadcastDocument all go through ChainRef.
			ChainRef = InitRootChain();
		}

		public void BroadcastDocument(Boolean _makeUndo)
		{
			// When an undo step is requested, the stored layout is loaded and the undo is
			// finalized against it, first opening one if no undo is in progress; the broadcast to
			// other workspaces follows either way.
			if (_makeUndo)
			{
				DnDManager.LoadDocumentLayout(ChainRef.Document, (_xmldoc) =>
				{
					if (!ChainRef.UndoStarted)
						ChainRef.StartUndo(_xmldoc);
					ChainRef.FinalizeUndo(m_module, _xmldoc);
				});
			}

			ChainRef.Broadcast(this);
		}

		/// <summary>
		/// Walks the flat list comparing the lower edge plus NodeDistance of each node with that of
		/// the previous one; if any node's value is smaller the whole layout is reset. Example with
		/// NodeDistance 20: previous top 0, height 40 gives 60; next top 10, height 20 gives 50,
		/// which is less than 60, so the layout is reset.
		/// </summary>
		public void VerifyLayoutValidity()
		{
			DnDNodeWindow prevWindow = null;
			Boolean needsReset = false;
			foreach (var window in AllNodes)
			{
				if (prevWindow == null)
				{
					prevWindow = window;
					continue;
				}

				float prevBottom = GetHeightOf(prevWindow);
				if (GetHeightOf(window) < prevBottom)
				{
					needsReset = true;
					break;
				}
				else
					prevWindow = window;
			}

			if (needsReset)
				DnDModule.ResetLayout(m_module);
		}

		private DocumentChainRef InitRootChain()
		{
			// Each call builds a new empty root chain, so any chain built by an earlier call is
			// discarded.
			RootChain = new DnDNodeChain(m_module);

			DocumentChainRef docRef;
			// A second workspace on the same document reuses the registered reference and
			// increments its count instead of creating another.
			if (DocumentChainLookup.TryGetValue(m_module.Document, out docRef))
				docRef.IncRefCount();
			else
			{
				docRef = new DocumentChainRef(m_module.Document);
				DocumentChainLookup.Add(m_module.Document, docRef);
			}

			// Every workspace sharing the reference hears each broadcast, including its own, which
			// ReceiveDocumentBroadcast filters out.
			docRef.OnDocumentBroadcast += ReceiveDocumentBroadcast;

			return docRef;
		}

		private void ReceiveDocumentBroadcast(DnDWorkspace _workspace)
		{
			// Broadcasts from this workspace and any arriving during load or close are ignored, so
			// a reload never races with the module's own loading or teardown.
			if (_workspace == this || m_module.IsLoading || m_module.IsClosing)
				return;

			//if it is not focused add it to pending broadcasts
			if (!HasFocus)
			{
				HasPendingUpdate = true;
				return;
			}

			// Reloading rebuilds the grid from the shared document and replaces this workspace's
			// current nodes with the broadcast state.
			m_grid.Load(ChainRef.Document, true);
		}

		internal void ReloadDocument()
		{
			// Clears the pending flag first, so a reload triggered here is not repeated by the
			// mouse move handler.
			HasPendingUpdate = false;
			m_grid.Load(ChainRef.Document, true);
		}

		private void Workspace_OnFocus(Boolean _focus)
		{
			if (_focus)
				LastActiveWorkspace = this;
		}

		#region Drag Drop

		/// <summary>
		/// Leaving the workspace mid-drag only destroys the preview ghost; DragActions stays staged
		/// in case the drag re-enters.
		/// </summary>
		private void Workspace_DragLeave(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			//can't allow drag/drop on a read-only workspace	
			if (this.ReadOnly)
				return;

			if (m_dragActionGhost == null) return;
			m_dragActionGhost.Destroy();
			m_dragActionGhost = null;
		}

		/// <summary>
		/// Builds a temporary node and window for the first staged action and positions it under
		/// the pointer. The pointer is converted from screen to relative, then to child
		/// coordinates, because node positions are stored in child space.
		/// </summary>
		private void Workspace_DragEnter(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			if (m_module.IsLoading || this.ReadOnly) return;
			if (DragActions == null || DragActions.Length == 0) return;

			if (!DnDNode.CreateNew(DragActions[0], ChainRef.Document, out DnDNode node)) return;

			var window = new DnDNodeWindow(node, m_module);

			// This temporary window's completion event is how a toolbox drop lands: the ghost
			// reports the drop through it into Workspace_GhostAddedFromToolbox.
			window.OnNodeCompleteReorder += Workspace_GhostAddedFromToolbox;

			//Converting to layout space
			this.Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out _mousex, out _mousey);
			//Converting to child space
			this.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

			window.Left = new GUIAlignmentInput(_mousex);
			window.Top = new GUIAlignmentInput(_mousey);

			// The ghost is created only once the window reports an updated layout, then the
			// handler removes itself so it fires once.
			window.OnPostLayoutUpdate += (_updated, _r1, _r2) =>
			{
				if (!_updated) return;

				m_dragActionGhost = new DnDNodeReorderGhost(m_module, window, true);
				this.AddChildGadget(m_dragActionGhost);
				window.OnPostLayoutUpdate.RemoveThis();
			};
			// Dirtying and updating the layout immediately makes the handler above fire now,
			// instead of waiting for the next layout pass.
			window.DirtyLayout();
			window.UpdateLayout(false);
		}

		/// <summary>
		/// Workspace_ReceiveToolboxGadget
		/// </summary>
		private void Workspace_GhostAddedFromToolbox(DnDNodeWindow _window, params object[] _args)
		{
			// With a ghost present, _args carries the drop chain, index, zone and point, and the
			// actions go exactly where dropped; without one they are appended to the root chain at
			// the point in _args[3] when available.
			if (m_module.IsLoading || this.ReadOnly) return;
			if (DragActions == null || DragActions.Length == 0) return;

			if (m_dragActionGhost != null)
			{
				InsertDraggedAction(_args);

				m_dragActionGhost.Destroy();
				m_dragActionGhost = null;
			}
			else
			{
				//Use AppendActions instead
				if (_args != null && _args.Length >= 4)
				{
					AppendActionsByQualifier(_args[3] as point, DragActions);
				}
				else
				{
					AppendActionsByQualifier(null, DragActions);
				}
			}

			// Every staged action is recorded as recently used, including any that failed creation
			// or validation during insertion.
			foreach (var action in DragActions)
				DnDToolbox.AddRecentlyUsed(m_module.Mode, action);

			// Clearing DragActions ends the drag so a later DragEnter has nothing to preview until
			// the next drag stages actions.
			DragActions = new string[0];
			this.RequireRender = true;
		}

		private void InsertDraggedAction(object[] _args)
		{
			// Expected arguments: [0] target chain, [1] chain index, [2] eDropZone name, [3] drop
			// point; a null chain means the drop landed on empty canvas, so the actions are
			// appended to the root at the point instead.
			if (_args == null || _args.Length < 4) return;

			var chain = _args[0] as DnDNodeChain;
			if (chain == null)
			{
				AppendActionsByQualifier(_args[3] as point, DragActions);
				return;
			}

			// Parsing through ToString accepts either a boxed int or its text; a negative or
			// unparsable index aborts the whole insertion.
			if (!int.TryParse(_args[1].ToString(), out int chainDestinationIndex) || chainDestinationIndex < 0) return;
			if (!Enum.TryParse(_args[2].ToString(), out eDropZone qualifier)) return;

			// Below means after the target node, so insertion starts one further on. Example:
			// dropping Below the node at chain index 2 inserts at 3, and a second staged action
			// goes to 4, keeping the staged order.
			if (qualifier == eDropZone.Below)
				chainDestinationIndex++;

			DnDNodeWindow lastInserted = null;
			foreach (var dragAction in DragActions)
			{
				if (!DnDNode.CreateNew(dragAction, ChainRef.Document, out var newNode))
					continue;

				if (chain.Nodes.Count > chainDestinationIndex)
				{
					var dstNode = chain.Nodes[chainDestinationIndex];
					// Each new node is checked against the node currently at the destination as if
					// inserted above it; an invalid one shows an error and is skipped without
					// advancing the index, so the next action tries the same slot.
					if (!DnDHelper.IsValidInsertion(null, newNode.ActionType, dstNode, eDropZone.Above))
					{
						ConfirmDialog.ShowDialog("ErrorDialog", null, "GMLVisual_Message_InvalidSyntaxInsertion", "GMLVisual_Message_InvalidSyntaxInsertionTitle", null, true, -1, new[] { Language.GetString(newNode.Name) });
						continue;
					}
				}

				lastInserted = new DnDNodeWindow(newNode, m_module);
				chain.AddNode(lastInserted, chainDestinationIndex++, qualifier == eDropZone.Above);
			}

			if (lastInserted != null)
			{
				DeselectAllNodes();
				lastInserted.IsSelected = true;
				// Centering is used only when this is the sole node in the workspace; otherwise
				// the view scrolls just enough to show the node.
				PanToNode(lastInserted, AllNodes.Count == 1);
				// Text focus goes to the new node so typing edits its fields straight away.
				lastInserted.Node.SetTextInputFocus(m_module.Package.WindowManager);
			}
		}

		private GUIBase Workspace_EnsureDropTarget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			// The drop target is claimed only when every dragged gadget is a toolbox category
			// renderer; LINQ All returns true on an empty list.
			if (_draggadgets.All(_g => _g is DnDCategoryRenderer)) return this;
			return null;
		}

		private bool Workspace_AcceptDragAction(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			if (m_module.IsLoading || this.ReadOnly) return false;
			return _draggadgets.All(_g => _g is DnDCategoryRenderer);
		}

		private void Workspace_OnGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
		}

		/// <summary>
		/// Appends each action to the end of the root chain. The point is passed only while the
		/// workspace is still empty, so a drop on an empty canvas places the first node at the drop
		/// point and later ones follow the normal layout.
		/// </summary>
		private void AppendActionsByQualifier(point _point, params string[] _actions)
		{
			if (m_module.IsLoading) return;

			DnDNodeWindow lastAdded = null;
			foreach (var action in _actions)
			{
				if (DnDNode.CreateNew(action, ChainRef.Document, out var node))
				{
					// lastAdded holds whatever the latest successful creation's insertion
					// returned, which is null when AddNewNodeToRoot refused that node.
					lastAdded = AddNewNodeToRoot(node, AllNodes.Count == 0 ? _point : null, false);
				}
			}

			if (lastAdded != null)
			{
				DeselectAllNodes();
				lastAdded.IsSelected = true;
				PanToNode(lastAdded, AllNodes.Count == 1);
				lastAdded.Node.SetTextInputFocus(m_module.Package.WindowManager);
			}
		}

		/// <summary>
		/// AppendActionAtSelected
		/// </summary>
		/// <param name="_actions"></param>
		public void AppendActionAtSelected(params string[] _actions)
		{
			if (m_module.IsLoading) return;

			var chain = SelectedNodes.Any() ? SelectedNodes.Last().ParentChain : RootChain;
			var index = SelectedNodes.Any() ? SelectedNodes.Last().ChainIndex + 1 : -1;

			DnDNodeWindow lastWindow = null;
			foreach (var action in _actions)
			{
				if (DnDNode.CreateNew(action, ChainRef.Document, out var node))
				{
					lastWindow = new DnDNodeWindow(node, m_module);
					chain.AddNode(lastWindow, index++, false);
					DnDToolbox.AddRecentlyUsed(m_module.Mode, action);
				}
			}

			if (lastWindow != null)
			{
				DeselectAllNodes();
				lastWindow.IsSelected = true;
				PanToNode(lastWindow, AllNodes.Count == 1);
				lastWindow.Node.SetTextInputFocus(m_module.Package.WindowManager);
			}
		}

		#endregion

		internal void Workspace_OnKeyPressed(char _key)
		{
			// The character is boxed into an object array because WeakEvent.Throw takes its
			// arguments that way.
			if (OnTypeInWorkspace != null)
				OnTypeInWorkspace.Throw(new object[] { _key });
		}

		#region Insert/Append
		public DnDNodeWindow AddNewNodeToRoot(DnDNode _node, point _point = null, Boolean _panTo = false, Boolean _validate = true)
		{
			// Validation compares against the last root node with a Below drop. The node is
			// refused only when validation fails and ShowInvalidSyntaxError returns true, which
			// happens only when not loading; during a load the error is logged and the node is
			// still inserted, so a saved document always loads complete.
			if(_validate)
			{
				//Perform validation before insertion, only return null if no conditions apply and validated fails and ask to continue if necessary
				if (!DnDHelper.IsValidInsertion(null, _node.ActionType, RootChain.Nodes.LastOrDefault(), eDropZone.Below) && ShowInvalidSyntaxError(_node))
				{
					return null;
				}
			}

			var node = new DnDNodeWindow(_node, m_module);

			// The window must be in the chain before LoadNode adds children, since children join
			// the window's own chain and OrderAllNodesCorrectly only sees nodes reachable from
			// RootChain.
			RootChain.AddNode(node, -1, false);
			LoadNode(node);

			// An explicit point sets a fixed position and skips panning; otherwise the node is
			// selected and shown only when _panTo is set.
			if (_point != null)
			{
				node.Left = new GUIAlignmentInput(_point.x);
				node.Top = new GUIAlignmentInput(_point.y);
			}
			else if (_panTo)
			{
				DeselectAllNodes();
				node.IsSelected = true;
				PanToNode(node, AllNodes.Count == 1);
			}

			this.RequireRender = true;
			return node;
		}
		#endregion

		#region Clipboard
		/// <summary>
		/// DnDNode cannot be null to avoid anonymous onscreen nodes that will save
		/// This dude will yell at you to check if you null to avoid saving anomalous nodes
		/// </summary>
		/// <param name="_node"></param>
		/// <returns></returns>
		public Boolean ShowInvalidSyntaxError(DnDNode _node)
		{
			// The return value tells callers whether to abort: true after an interactive error
			// dialog, false while loading, when the message goes to the studio console and the log
			// instead so loading is not interrupted by dialogs.
			if(!m_module.IsLoading)
			{
				ConfirmDialog.ShowDialog("ErrorDialog", null, "GMLVisual_Message_InvalidSyntaxInsertion", "GMLVisual_Message_InvalidSyntaxInsertionTitle", null, true, -1, new[] { Language.GetString(_node.Name) });
				return true;
			}
			else
			{
				var errorMsg = Language.GetString("GMLVisual_Message_Error_Prefix");
				var errorMsgMisc = Language.GetString("GMLVisual_Message_InvalidSyntaxError", Language.GetString(_node.Name));

				errorMsgMisc = $"Drag and Drop {errorMsg} {errorMsgMisc} (in {m_module.Document.DocumentFile})";
				StudioConsole.WriteLine(errorMsgMisc);
				Log.WriteLine(eLog.Default, errorMsgMisc);

				return false;
			}
		}

		public void CopySelectedNodes()
		{
			// Only top-level selected windows are buffered, since a selected child already travels
			// with its selected ancestor.
			m_copyBuffer = new List<DnDNodeWindow>();

			var windows = GetTopLevelNodeWindows(SelectedNodes);
			foreach (var considered in windows)
			{
				m_copyBuffer.Add(considered);
			}
		}

		public void CutSelectedNodes()
		{
			m_copyBuffer = new List<DnDNodeWindow>();

			// ToList snapshots the windows before RemoveNode changes chains and selection during
			// the loop.
			var windows = GetTopLevelNodeWindows(SelectedNodes).ToList();
			foreach (var considered in windows)
			{
				m_copyBuffer.Add(considered);
				considered.ParentChain.RemoveNode(considered);
			}

			// Focus is moved back to the workspace so shortcuts such as paste keep reaching it
			// after the cut.
			m_module.Package.WindowManager.SetFocus(this, true);
		}

		public void ClearWorkspace(Boolean _setModified = false)
		{
			// Suppresses the SetModified call each removal would raise, so clearing produces no
			// per-node undo steps or broadcasts; only root nodes are removed explicitly here.
			m_ignoreModified = true;
			// ToList snapshots the nodes because RemoveNode changes RootChain.Nodes during the
			// loop.
			foreach (var node in RootChain.Nodes.ToList())
			{
				RootChain.RemoveNode(node);
				node.Destroy();
			}

			if (m_reorderGhosts != null)
			{
				foreach (var ghost in m_reorderGhosts.ToList())
				{
					this.RemoveGadget(ghost);
					ghost.Destroy();
				}

				m_reorderGhosts = null;
			}

			if (m_dragActionGhost != null)
			{
				this.RemoveGadget(m_dragActionGhost);
				m_dragActionGhost.Destroy();
			}

			m_ignoreModified = false;

			// Callers that need the cleared state saved pass _setModified, producing a single undo
			// step and output update for the whole clear.
			if (_setModified)
				this.SetModified(true, true);
		}

		public void RemoveSelected()
		{
			// Nothing is removed until the user confirms; the removal then runs with SetModified
			// suppressed and marks the workspace modified once.
			ShowDeleteDialog(() =>
			{
				m_ignoreModified = true;
				// ToArray snapshots the selection, which changes as each node leaves its chain.
				foreach (var node in SelectedNodes.ToArray())
				{
					node.ParentChain?.RemoveNode(node);
					node.Destroy();
				}
				m_ignoreModified = false;

				this.SetModified(true, true);
				m_module.Package.WindowManager.SetFocus(this, true);
			});
		}

		/// <summary>
		/// Three paths: an explicit owner reuses its comment or gets a new single-node comment
		/// seeded with the node's stored text; several selected nodes create or edit a shared
		/// comment, returned unchanged when nothing changed; one selected node reuses or gets a
		/// single-node comment. With no owner and no selection the result is null.
		/// </summary>
		public DnDComment AddComment(DnDNodeWindow _owner = null)
		{
			DnDComment comment;

			if (_owner != null)
			{
				if (_owner.Comment != null)
					return _owner.Comment;

				comment = new DnDComment(m_module);

				comment.Text = _owner.Node.Comment;
				comment.MakeSingleNodeComment(_owner);
			}
			else
			{
				if (SelectedNodes == null || SelectedNodes.Count == 0)
					return null;

				if (SelectedNodes.Count > 1)
				{
					comment = DnDComment.CreateOrEditMultiNodeComment(m_module, SelectedNodes, out var changed);
					if (!changed) return comment;
				}
				else
				{
					if (SelectedNodes[0].Comment != null)
						return SelectedNodes[0].Comment;

					comment = new DnDComment(m_module);
					comment.MakeSingleNodeComment(SelectedNodes[0]);
				}
			}

			if (comment.Node != null)
			{
				// The comment is added to the canvas only when its node is already a child gadget
				// here; otherwise it is returned without being shown.
				if (ChildGadgets?.Contains(comment.Node) ?? false)
				{
					AddChildGadget(comment);
					RequireRender = true;
				}
			}

			return comment;
		}

		/// <summary>
		/// Destroys the comment on each selected node and clears the node's reference so a later
		/// AddComment creates a fresh one.
		/// </summary>
		public void RemoveSelectedComments()
		{
			if (SelectedNodes == null || SelectedNodes.Count == 0) return;

			foreach (var node in SelectedNodes)
			{
				if (node.Comment != null)
				{
					node.Comment.Destroy();
					node.Comment = null;
				}
			}
		}

		public void PasteNodes(DnDModule _targetModule)
		{
			// Paste anchors after the last selected node, else after the last root node, else into
			// an empty root chain. Each pasted window becomes the anchor for the next, so the
			// buffer's order is kept.
			if (m_copyBuffer == null)
				return;

			DnDNodeWindow lastWindow = SelectedNodes.LastOrDefault() ?? RootChain.Nodes.LastOrDefault();

			foreach (var copied in m_copyBuffer)
			{
				// CopyNode creates the copy in _targetModule; a null result skips that entry.
				var sameWindowNew = copied.CopyNode(_targetModule);
				if (sameWindowNew == null)
					continue;

				if (copied.Comment != null)
				{
					// The copy gets its own comment whose placement is copied from the original's
					// comment.
					AddComment(sameWindowNew);
					sameWindowNew.Comment.CopyLayout(copied.Comment);
				}

				DnDNodeChain chain = lastWindow == null ? RootChain : lastWindow.ParentChain;
				DnDNodeWindow dst = lastWindow ?? chain.Nodes.LastOrDefault();

				var position = eDropZone.Below;

				// Below the anchor is tried first; if that is invalid and the anchor holds a
				// chain, placing the copy inside it is tried. If neither fits the error is shown,
				// the copy's child windows are removed and the whole paste stops, leaving earlier
				// pasted nodes in place.
				if (dst != null && !DnDHelper.IsValidInsertion(sameWindowNew, sameWindowNew.Node.ActionType, dst, position))
				{
					var abort = true;

					if (dst.HasChain && DnDHelper.IsValidInsertion(sameWindowNew, sameWindowNew.Node.ActionType, dst, eDropZone.Inside))
					{
						position = eDropZone.Inside;
						abort = false;
					}

					if (abort)
					{
						this.ShowInvalidSyntaxError(sameWindowNew.Node);
						RemoveChildChain(sameWindowNew.NodeChain);
						break;
					}
				}

				if (lastWindow != null)
					lastWindow.PasteNode(sameWindowNew, position);
				else
					RootChain.AddNode(sameWindowNew);

				// Notifies the pasted window that its position changed now that it is in its final
				// chain.
				sameWindowNew.NodePositionChanged();
				lastWindow = sameWindowNew;
			}

			//Enough nodes onscreen to warrant panning
			if (m_copyBuffer.Count == 1 && lastWindow != null)
			{
				PanToNode(lastWindow, AllNodes.Count == 1);
			}
		}
		#endregion

		/// <summary>
		/// Centered mode asks the pan area to centre on the node's horizontal middle and on a point
		/// a third of the clip height above its top. Otherwise the view scrolls the minimum needed
		/// to show the node with 5% padding on each axis, keeping the current offset on an axis
		/// where the node is already visible.
		/// </summary>
		public void PanToNode(DnDNodeWindow _window, Boolean _centerNode)
		{
			rect r = new rect(HorizontalScrollValue, VerticalScrollValue, HorizontalPageSize, VerticalPageSize);
			rect nodeRect = new rect(_window.Left.value, _window.Top.value, _window.Width.value, _window.Height.value);

			if (_centerNode)
			{
				var nodeCenter = nodeRect.Centre();
				//Prefer to PanAreaZoom, since smoothing command has been issued
				PanAreaZoom(PanDestination.Centre, nodeCenter.x, nodeRect.top - RelativeClipRect.h * 0.33f, 1 - Layout.ClipScale);
				return;
			}

			float paddingX = this.RelativeClipRect.w * 0.05f;
			float paddingY = this.RelativeClipRect.h * 0.05f;
			float newLeft;
			// Example: view left 100 and clip width 500 gives padding 25; a node whose left is 60
			// lies outside on the left, so the new left is 60 - 25 = 35.
			if (r.left > nodeRect.left)
				newLeft = nodeRect.left - paddingX;
			else if (r.right < nodeRect.right)
				newLeft = nodeRect.right - r.w + paddingX;
			else
				newLeft = this.m_layout.ClipOffsetX;

			float newTop;
			if (r.top > nodeRect.top)
				newTop = nodeRect.top - paddingY;
			else if (r.bottom < nodeRect.bottom)
				newTop = Math.Min(nodeRect.bottom - r.h + paddingY, nodeRect.top);
			else
				newTop = this.m_layout.ClipOffsetY;

			PanAreaZoom(PanDestination.TopLeft, newLeft, newTop, 0);
		}

		public float GetYAt(int _index)
		{
			// The *At helpers index AllNodes by global index; the *Of helpers read the given
			// window directly.
			return AllNodes[_index].Top.value;
		}

		public float GetYOf(DnDNodeWindow _window)
		{
			return _window.Top.value;
		}

		public float GetXAt(int _index)
		{
			if (AllNodes.Count == 0) return 0;
			// X helpers return the horizontal centre of a node, which the chain rendering aligns
			// on; an empty workspace returns 0.
			return AllNodes[_index].Left.value + AllNodes[_index].Width.value * 0.5f;
		}

		public float GetXOf(DnDNodeWindow _window)
		{
			return _window.Left.value + _window.Width.value * 0.5f;
		}

		public float GetHeightAt(int _index)
		{
			if (AllNodes.Count == 0) return 0;
			// Returns the node's top plus height plus NodeDistance, which is the lowest top the
			// next node may have without overlapping: top 100, height 40, distance 20 gives 160.
			return AllNodes[_index].Top.value + AllNodes[_index].Height.value + NodeDistance.value;
		}

		public float GetHeightOf(DnDNodeWindow _window)
		{
			return _window.Top.value + _window.Height.value + NodeDistance.value;
		}

		public float GetBottom()
		{
			if (AllNodes.Count == 0) return 0;
			// Uses the last entry of the flat list, the deepest node in depth-first order; an
			// empty workspace returns 0.
			return AllNodes[AllNodes.Count - 1].Top.value + AllNodes[AllNodes.Count - 1].Height.value + NodeDistance.value;
		}

		private void LoadNode(DnDNodeWindow _node)
		{
			//if has no chain then can't have children nodes
			if (!_node.Node.ActionType.HasFlag(eActionType.OtherChainHolder)) return;

			for (int i = 0; i < _node.Node.ChildCount; i++)
			{
				var window = new DnDNodeWindow(_node.Node.GetChildNode(i), m_module);

				_node.NodeChain.AddNode(window, -1, false);

				LoadNode(window);
			}
		}

		/// <summary>
		/// Workspace_OnSave
		/// </summary>
		/// <param name="_xmldoc"></param>
		/// <param name="_parentnode"></param>
		public void SaveLayout(XmlDocument _xmldoc, XmlElement _parentnode)
		{
			// Writes pan and zoom first, then one Node element per flat entry and one Comment
			// element per comment, all as siblings under the same parent; LoadLayout matches them
			// back by hash.
			PanAreaInfo info = new PanAreaInfo(this, "Workspace");
			info.SaveLayout(_xmldoc, _parentnode);

			foreach (var windwow in AllNodes)
			{
				var node = _xmldoc.CreateElement("Node");
				windwow.SaveLayout(_xmldoc, node);

				_parentnode.AppendChild(node);
			}

			foreach (var comment in AllComments)
			{
				var node = _xmldoc.CreateElement("Comment");
				comment.SaveLayout(_xmldoc, node);

				_parentnode.AppendChild(node);
			}
		}

		/// <summary>
		/// Workspace_OnLoad
		/// </summary>
		/// <param name="_layoutNode"></param>
		public void LoadLayout(XmlNode _layoutNode)
		{
			// Saved entries are matched by hash. A Node or Comment hash with no match is skipped.
			foreach (XmlElement childNode in _layoutNode.ChildNodes)
			{
				switch (childNode.Name)
				{
					case "Workspace":
						PanAreaInfo info = new PanAreaInfo(this, "Workspace");
						info.LoadLayout(childNode);

						// Pan and zoom are applied after PanAreaInfo has read them from the
						// element.
						this.Zoom = info.zoom;
						this.Pan = info.pan;
						break;
					case "Node":
						var hash = childNode.GetAttribute("hash");

						var actionWindow = AllNodes.FirstOrDefault(_w => hash == _w.Node.UniqueHash);
						if (actionWindow == null) continue;

						actionWindow.RestoreLayout(childNode);
						break;
					case "Comment":
						var commentHash = childNode.GetAttribute("hash");

						var comment = AllComments.FirstOrDefault(c => c.Hash == commentHash);
						if (comment == null) continue;

						comment.RestoreLayout(childNode);
						break;
				}
			}
		}

		/// <summary>
		/// Rebuilds the flat list from the chain tree and reassigns every GlobalIndex. Example:
		/// root holds A (children a1, a2) then B, giving A 0, a1 1, a2 2, B 3. Windows not
		/// reachable from RootChain are dropped from the list.
		/// </summary>
		private void OrderAllNodesCorrectly()
		{
			AllNodes.Clear();

			RecursiveAdd(AllNodes, RootChain);
		}

		private static void RecursiveAdd(IList<DnDNodeWindow> _window, DnDNodeChain _chain)
		{
			foreach (var window in _chain.Nodes)
			{
				window.GlobalIndex = _window.Count;
				_window.Add(window);

				if (window.HasChain)
				{
					RecursiveAdd(_window, window.NodeChain);
				}
			}
		}

		/// <summary>
		/// Converts a chain position to a flat index. Indices past the end clamp to the chain's
		/// last node, and a negative index is applied as an offset from the first node: -1 gives
		/// the global index of the chain's first node minus one.
		/// </summary>
		public int ChainIndexToGlobalIndex(DnDNodeChain _chain, int _index)
		{
			int indexOffset = 0;
			if (_index < 0)
			{
				indexOffset = _index;
				_index = 0;
			}
			//reordering down below last allowed node of that chain
			//index now is the last possible allowed
			return _chain.Nodes[(_index <= _chain.Nodes.Count - 1) ? _index : _chain.Nodes.Count - 1].GlobalIndex + indexOffset;
		}

		private void RenderCommentLinks()
		{
			var CHAIN_WIDTH = DnDModule.Preferences.ChainSoftness;

			if (m_commentChain == null)
			{
				// The batch is created lazily on first render with a capacity derived from the
				// ChainSoftness preference.
				m_commentChain =
					new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, (CHAIN_WIDTH * 9) + 3, "Comment Link");
			}

			foreach (var comment in AllComments)
			{
				comment.Node?.RenderCommentLink(m_commentChain);
			}

			// End submits the collected links and Reset empties the batch so it can be filled
			// again next frame.
			m_commentChain.End(false);
			m_commentChain.Reset();
		}

		#region Render
		private void Workspace_OnClientRender(System.TimeSpan _deltatime, rect _contentarea)
		{
			// ChildSpaceArea is refreshed before rendering so chain drawing uses the current pan
			// and zoom.
			UpdateChildSpaceArea();
			RootChain.RenderChain(this);

			//Flush Comment Links
			RenderCommentLinks();
		}

		//Selection rectangle renders over the node windows
		private void Workspace_OnPostClientRender(System.TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
		{
			// Drawn after the node windows so the rectangle overlays them.
			if (m_selectionRectangle != null)
			{
				point start = m_selectionRectangle.Start;
				SolbeTec.Graphics.Scene.DrawQuad(start.x, start.y, m_selectionRectangle.Width, m_selectionRectangle.Height, this.SelectionRectColor, null);
			}
		}

		private void Workspace_OnPostRender(TimeSpan _deltatime, rect _contentarea)
		{
			// Drawn at a 5-unit inset from the content's top-left corner.
			SolbeTec.TextEditor.TextRenderer.DrawText(Language.GetString("GMLVisualModule_LivePreview_Text"), _contentarea.left + 5, _contentarea.top + 5, this.m_font, eFontAlign.Left, eFontAlign.Left);
		}
		#endregion

		#region Events

		#region Mouse
		private void Workspace_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Only the left button changes the selection here.
			if ((_buttons & eMouseButtons.Left) == 0)
				return;

			// A plain click on empty canvas clears the selection; holding the multi-select
			// modifier keeps it.
			if (!KeyboardShortcutManager.IsActionDown("Global", MultiSelect, true))
			{
				if (SelectedNodes.Any())
				{
					RootChain.DeselectAllNodes();
					RequireRender = true;
				}
			}

			// With the range modifier held a rectangle starts at the pointer in child coordinates.
			// Holding the subtraction modifier as well makes the currently selected nodes its
			// candidates for removal; otherwise the unselected nodes are the candidates for
			// adding.
			if (KeyboardShortcutManager.IsActionDown("Global", SelectRange, true))
			{
				Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float x, out float y);

				//Get nodes not currently selected
				if (KeyboardShortcutManager.IsActionDown("Global", SubtractSelection, true))
				{
					//Subtracting!
					m_selectionRectangle = new SelectionRectangle(new List<DnDNodeWindow>(SelectedNodes), new point(x, y), true);
				}
				else
				{
					//Let's go draaaag :D
					m_selectionRectangle = new SelectionRectangle(AllNodes.Except(SelectedNodes).ToList(), new point(x, y), false);
				}
			}
		}

		private void Workspace_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			//allow this context menu to work even when there's no node window using mousedown
			if ((SysFlags & eSysFlags.EnabledRightClick) == eSysFlags.EnabledRightClick && (_buttons & eMouseButtons.Right) == 0)
			{
				// The previous menu is destroyed before a new one is built, so one context menu
				// exists per workspace at a time.
				ContextMenu?.Destroy();
				ContextMenu = DnDModule.CreateContextMenu(m_module);
				ContextMenu.ActivateMenuAtDesktopPos(WindowManager.MouseX, WindowManager.MouseY, this, false);
				return;
			}

			if ((_buttons & eMouseButtons.Left) != 0)
			{
				// A left release finishes every active reorder ghost; EndOperation(false)
				// completes rather than cancels, and iterating a copy lets the list change during
				// it.
				if (m_reorderGhosts != null && m_reorderGhosts.Any())
				{
					foreach (var ghost in m_reorderGhosts.ToList())
					{
						ghost.EndOperation(false);
					}
				}
			}

			// Releasing any button ends the range selection, and the rectangle is erased on the
			// next render.
			if (m_selectionRectangle != null)
			{
				m_selectionRectangle = null;
				this.RequireRender = true;
			}

			if ((SysFlags & eSysFlags.EnabledRightClick) == eSysFlags.EnabledRightClick && (_buttons & eMouseButtons.Right) == 0)
			{
				ContextMenu.ActivateMenuAtDesktopPos(WindowManager.MouseX, WindowManager.MouseY, this, false);
				return;
			}
		}

		private void Workspace_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// A deferred broadcast is applied when the pointer moves over the workspace while its
			// document window is active; while an update is pending the handler returns here, so
			// that move does not update a selection rectangle.
			if (HasPendingUpdate && WindowManager.MouseIsOverGadget(m_module.WorkspaceArea, WindowManager.MouseX, WindowManager.MouseY))
			{
				if (m_module.Package.WindowManager.ActiveWindow == this.GetParentWindow())
				{
					m_grid.Load(ChainRef.Document, true);
					HasPendingUpdate = false;
				}
				return;
			}

			//Update selection rectangle (multiselect)
			if (m_selectionRectangle == null) return;

			//Stop multiselect on release
			if (!KeyboardShortcutManager.IsActionDown("Global", SelectRange, false))
			{
				m_selectionRectangle = null;
				return;
			}

			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float x, out float y);
			m_selectionRectangle.Update(new point(x, y));

			this.RequireRender = true;
		}
		#endregion

		#region Pan/Zoom
		private void Workspace_OnZoomFinished(float _zoom)
		{
			// Pan and zoom mark the layout modified without an undo step or code output, so they
			// are saved and broadcast through the layout timer only.
			this.SetModified(false, false);

			UpdateChildSpaceArea();
		}

		private void Workspace_OnScroll(eGUIDirection _scrolldirection, float _scrollvalue)
		{
			this.SetModified(false, false);

			UpdateChildSpaceArea();
		}
		#endregion

		#endregion

		#region Save
		public void SetModified(Boolean _makeUndo, Boolean _outputCode)
		{
			// A render is requested before any early return, so even suppressed modifications
			// redraw.
			this.RequireRender = true;

			if (m_module.IsLoading)
				return;

			// A read-only workspace still regenerates output when asked but never saves its own
			// layout changes.
			if (this.ReadOnly && !_outputCode)
				return;

			//Just closed a document, Avoid ghost files after closing with undos pending and modified workspace
			//Closing a document refreshes the window manager, hence setting a flag here
			if (m_ignoreModified || m_module.IsLoading || m_module.IsClosing)
				return;

			// From here the change counts: the resource is dirtied and, if requested and no undo
			// is open, an undo snapshot is opened from the stored layout, to be finalized when the
			// timer broadcasts.
			m_module.SetResourceDirty();

			if (_makeUndo && !ChainRef.UndoStarted)
			{
				DnDManager.LoadDocumentLayout(ChainRef.Document, (_xmldoc) =>
				{
					ChainRef.StartUndo(_xmldoc);
				});
			}

			if (_outputCode)
			{
				// With output requested the shared chain reference is updated first and the layout
				// timer is extended from its callback, then the live preview is refreshed.
				ChainRef.Update(this, () =>
				{
					ExtendLayoutTimer(_makeUndo);
				});

				m_module.UpdateLivePreview();
			}
			else
			{
				ExtendLayoutTimer(_makeUndo);
			}

			m_saveTimerInputDelay?.Reset();
		}

		/// <summary>
		/// The first call creates the timer and its elapse handler; later calls reset and restart
		/// it, so saving waits for a 300 ms pause in changes. Tag is only ever raised within a
		/// burst: a move asking for undo followed by a scroll that does not still finalizes one
		/// undo step, and the tag is cleared after the broadcast.
		/// </summary>
		private void ExtendLayoutTimer(Boolean _makeUndo)
		{
			if (m_saveTimerInputDelay == null)
			{
				m_saveTimerInputDelay = new DranoTor(false, BROADCAST_WAIT_MS);
				m_saveTimerInputDelay.Tag = _makeUndo;

				m_saveTimerInputDelay.OnElapse += () =>
				{
					//Since m_layout is already at this instance then the save will be the final position of nodes after quitting interaction
					DoSaveLayout();

					// Tag is read at elapse time, so it reflects every call made during the wait,
					// not only the first.
					var finalizeUndo = (Boolean)m_saveTimerInputDelay.Tag;
					BroadcastDocument(finalizeUndo);
					m_saveTimerInputDelay.Tag = false;
				};
				m_saveTimerInputDelay.Start();
			}
			else
			{
				m_saveTimerInputDelay.Reset();
				if (_makeUndo)
					m_saveTimerInputDelay.Tag = true;

				m_saveTimerInputDelay.Start();
			}
		}

		public void DoSaveLayout()
		{
			// Read-only workspaces never write their layout back to the document.
			if (this.ReadOnly) return;

			var doc = m_grid.SaveLayout();
			DnDManager.UpdateDocumentLayout(ChainRef.Document, doc);
		}
		#endregion

		#region Context actions
		public void CancelNodeReorder()
		{
			if (m_reorderGhosts != null)
			{
				// Each ghost is cancelled, its node's reorder and selection flags cleared and the
				// ghost destroyed; iterating a copy lets the list change meanwhile.
				foreach (var ghost in m_reorderGhosts.ToList())
				{
					ghost.EndOperation(true);
					ghost.NodeWindow.IsReordering = false;
					ghost.NodeWindow.IsSelected = false;
					ghost.Destroy();
				}

				m_reorderGhosts = null;
			}
		}

		public void DeselectAllNodes(params DnDNodeWindow[] _except)
		{
			// Listed exceptions stay selected; SelectNode uses this to keep the clicked node while
			// clearing the rest.
			var nodes = SelectedNodes.AsEnumerable();
			if (_except != null)
				nodes = nodes.Except(_except);

			/* Cant call `DeselectAllNodes` here; auto-recursion causes _except to be overwritten */
			foreach (var window in nodes.ToList())
			{
				window.IsSelected = false;
			}
		}

		public void SelectNodes(params string[] _hashes)
		{
			// Adds matching nodes to the current selection without clearing it first.
			foreach (var window in AllNodes)
			{
				if (_hashes.Contains(window.Node.UniqueHash))
				{
					window.IsSelected = true;
				}
			}
		}

		public void SelectAllNodes()
		{
			foreach (var window in AllNodes)
			{
				window.IsSelected = true;
			}
		}
		#endregion

		#region Nodes

		private void Node_SelectedChange(DnDNodeWindow _window, params object[] _args)
		{
			// Keeps SelectedNodes in step with each window's flag and records LastSelected as the
			// anchor for range selection; a deselected anchor is cleared.
			if (_window.IsSelected)
			{
				LastSelected = _window;

				if (!SelectedNodes.Contains(_window))
					SelectedNodes.Add(_window);
			}
			else
			{
				if (LastSelected == _window)
					LastSelected = null;
				SelectedNodes.Remove(_window);
			}

			// Re-sorting after every change keeps the selection in flat order, so Last() is the
			// node furthest down and reorders move nodes in document order.
			SelectedNodes = SelectedNodes.OrderBy(_n => _n.GlobalIndex).ToList();
		}

		internal void NodeMouseDown(DnDNodeWindow _window, eMouseButtons _buttons)
		{
			var rangeSelect = KeyboardShortcutManager.IsActionDown("Global", SelectRange, true);
			var multiSelect = KeyboardShortcutManager.IsActionDown("Global", MultiSelect, true);

			// With the range modifier held, every flat entry between the anchor and the clicked
			// node, inclusive, is added to the selection. Example: anchor at 2 and click at 6
			// gives Skip(2).Take(5), selecting entries 2 through 6.
			var preventDragSelect = rangeSelect;
			if (preventDragSelect)
			{
				if (rangeSelect && KeyboardShortcutManager.IsActionDown("Global", SelectRange, false))
				{
					if (LastSelected != null)
					{
						int start = Math.Min(LastSelected.GlobalIndex, _window.GlobalIndex);
						int end = Math.Max(LastSelected.GlobalIndex, _window.GlobalIndex);

						foreach (var window in AllNodes.Skip(start).Take(end - start + 1))
						{
							window.IsSelected = true;
						}
					}
				}
			}
			else
			{
				// A right click or a click on an unselected node changes the selection at once; a
				// left click on an already selected node defers to mouse up so a drag can move the
				// whole selection.
				if (_buttons.HasFlag(eMouseButtons.Right) || !_window.IsSelected)
				{
					SelectNode(_window, _buttons);
					return;
				}

				m_selectOnMouseUp = true;
			}
		}

		private void SelectNode(DnDNodeWindow _window, eMouseButtons _buttons)
		{
			var multiSelect = KeyboardShortcutManager.IsActionDown("Global", MultiSelect, true);
			var rightClick = _buttons.HasFlag(eMouseButtons.Right);

			m_selectOnMouseUp = false;

			// The multi-select modifier toggles just this node. Otherwise the selection collapses
			// to this node, except that a right click on a node already selected keeps the
			// selection so the context menu applies to all of it.
			if (multiSelect)
				_window.IsSelected = !_window.IsSelected;
			else if (!rightClick || !_window.IsSelected)
			{
				DeselectAllNodes(_window);
				_window.IsSelected = true;
				LastSelected = _window;
			}
		}

		internal void NodeMouseUp(DnDNodeWindow _window, eMouseButtons _buttons, Boolean _dragged = false)
		{
			// The deferred selection happens only when the press ended without a drag.
			if (m_selectOnMouseUp && !_dragged)
			{
				SelectNode(_window, _buttons);
			}
			m_selectOnMouseUp = false;
		}

		private void Node_BeginReorder(DnDNodeWindow _window, params object[] _args)
		{
			// The list must exist before the main ghost is added, so that AddChildGadget collects
			// it along with the others.
			m_reorderGhosts = new List<DnDNodeReorderGhost>();

			var mainGhost = new DnDNodeReorderGhost(m_module, _window, true);

			this.AddChildGadget(mainGhost);
			// The title bar's mouse-up is forwarded to the main ghost so releasing the drag on the
			// node still ends the reorder.
			_window.TitleBar.OnMouseUp += mainGhost.MouseUp;


			//create ghosts for all selected nodes
			if (SelectedNodes != null && SelectedNodes.Any())
			{
				// Children of the dragged node and every other selected node get ghosts too, so
				// everything that moves is previewed.
				if (_window.HasChain)
					CreateReorderGhosts(_window.NodeChain.Nodes);

				CreateReorderGhosts(SelectedNodes.Except(new List<DnDNodeWindow> { _window }));
			}
		}

		private void CreateReorderGhosts(IEnumerable<DnDNodeWindow> _windows)
		{
			// Marks each window as reordering and adds a secondary ghost for it, recursing into
			// nested chains so whole subtrees are previewed.
			foreach (var window in _windows)
			{
				window.IsReordering = true;

				this.AddChildGadget(new DnDNodeReorderGhost(m_module, window, false));
				if (window.HasChain)
				{
					CreateReorderGhosts(window.NodeChain.Nodes);
				}
			}
		}

		private void Node_CollapseChange(DnDNodeWindow _window, params object[] _args)
		{
			if (_args == null || !_args.Any()) return;
			// The height change arrives as text in _args[0], parsed with the invariant culture so
			// a decimal point reads the same in every locale.
			if (!float.TryParse(_args[0].ToString(),
					System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
					System.Globalization.CultureInfo.InvariantCulture,
					out var deltaHeight))
				return;

			//Move all nodes after this one up the total height of this one's children
			foreach (var node in AllNodes.Skip(_window.GlobalIndex + 1))
			{
				node.Top = new GUIAlignmentInput(node.Top.value + deltaHeight);
				node.NodePositionChanged();
			}

			if (_window.HasChain)
			{
				if (_window.IsCollapsed)
					_window.HideChildren();
				else
					_window.ShowChildren();
			}

			this.SetModified(true, false);
		}

		private void Node_Resized(DnDNodeWindow _window, Boolean _resizedUp, float _heightDelta)
		{
			// Growing from the top pushes every earlier node by the delta; growing from the bottom
			// pushes every later node; a zero delta is ignored.
			if (_heightDelta == 0) return;

			if (_resizedUp)
				PushAboveNodes(_window, _heightDelta);
			else
				PushBelowNodes(_window, _heightDelta);

			this.SetModified(true, false);
			_window.NodePositionChanged();
		}

		/// <summary>
		/// Node_CompleteReorder
		/// </summary>
		/// <param name="_window"></param>
		/// <param name="_args"></param>
		private void Node_CompleteReorder(DnDNodeWindow _window, params object[] _args)
		{
			// Ghosts are destroyed before validating the arguments, so a malformed completion
			// still ends the reorder preview.
			if (m_reorderGhosts != null)
			{
				foreach (var ghost in m_reorderGhosts.ToList())
				{
					ghost.NodeWindow.IsReordering = false;
					ghost.Destroy();
				}
			}

			if (_args == null || _args.Length < 3) return;
			var chain = _args[0] as DnDNodeChain;
			if (chain == null) return;

			//Final position

			if (!int.TryParse(_args[1].ToString(), out int chainDestinationIndex) || chainDestinationIndex < 0) return;
			if (!Enum.TryParse(_args[2].ToString(), out eDropZone _qualifier)) return;

			if (_qualifier == eDropZone.Below)
				chainDestinationIndex++;

			// An index past the end becomes the chain's count, meaning append.
			if (chainDestinationIndex >= chain.Nodes.Count)
				chainDestinationIndex = chain.Nodes.Count;

			//Should reorder this based on the current chainDestinationIndex, export indentation
			var chainRootNodesSelected = GetTopLevelNodeWindows(SelectedNodes);

			var chainRootNodesSelectedSortedByChainIndex = chainRootNodesSelected.OrderByDescending(_n => _n.ChainIndex).ToList();

			// Selected nodes in the target chain that sit before the destination disappear when
			// removed, so the index drops by their number. Example: chain A B C D E with B and C
			// selected, dropped Below E: 4 becomes 5, two selected nodes lie before it, so the
			// index is 3; after removal the chain is A D E and insertion at 3 appends.
			var treatedIndex = chainDestinationIndex - chainRootNodesSelectedSortedByChainIndex.Count(
				 _node => _node.ParentChain == chain
				 && _node.ChainIndex < chainDestinationIndex);

			if (treatedIndex < 0) treatedIndex = 0;
			chainDestinationIndex = treatedIndex;

			// preserve selection on projected reorder, because removal from one parent chain unselects nodes.
			this.m_ignoreModified = true;
			foreach (var considered in chainRootNodesSelectedSortedByChainIndex)
			{
				considered.ParentChain.RemoveNode(considered);
			}

			//Do the insertion last digit to first, save for indexed based, this action will need to update AFTER removal (parent chain needs update)
			foreach (var considered in chainRootNodesSelectedSortedByChainIndex)
			{
				chain.AddNode(considered, chainDestinationIndex, (_qualifier == eDropZone.Above));
				SelectedNodes.Add(considered);
			}

			// The flat order is rebuilt once after all moves, then a single SetModified records
			// one undo step and output update for the whole reorder.
			OrderAllNodesCorrectly();

			this.m_ignoreModified = false;

			this.SetModified(true, true);
		}

		/// <summary>
		/// Moves the selected nodes by the drag delta and moves dependent nodes along with them.
		/// Selected nodes outside the dragged window's chain are deselected first when several are
		/// selected. dragNodes then collects the unselected nodes that follow, vertical overlaps
		/// with neighbours are resolved, and finally the deltas are applied to every selected node
		/// other than the dragged one.
		/// </summary>
		private void Node_Moved(DnDNodeWindow _window, float _deltaX, float _deltaY)
		{
			if (SelectedNodes == null || SelectedNodes.Count == 0) return;

			///
			/// Possible improvement #a7: Restrict selection to same chain (like `DnDNodeTitleBar.MouseDown`)
			/// WARN: Drag and drop reorder needs to have a 'bypass' for this `IsSelected` restriction
			///
			Boolean dragOriginalNodeToo = false;
			// With SHIFT held every unselected node moves with the dragged one, shifting the whole
			// workspace relative to the selection.
			Boolean skipMultiSelect = KeyboardShortcutManager.IsComboPressed("SHIFT", false, true);
			Boolean dragAboveMultiSelected = skipMultiSelect || !KeyboardShortcutManager.IsActionDown("Global", MultiSelect, false);

			if (SelectedNodes.Count > 1)
			{
				var selectedNodes = SelectedNodes;
				Boolean copied = false;
				for (int i = 0; i < selectedNodes.Count; i++)
				{
					var selected = selectedNodes[i];
					if (selected != _window && _window.ParentChain != selected.ParentChain)
					{
						if (!copied)
						{
							selectedNodes = SelectedNodes.ToList();
							copied = true;
						}
						selected.IsSelected = false;
					}
				}
			}

			List<DnDNodeWindow> dragNodes = null;
			if (dragAboveMultiSelected)
			{
				//Disable multi dragging
				if (skipMultiSelect)
				{
					dragNodes = AllNodes.Except(SelectedNodes).ToList();
				}

				//Let's go!
				else if (_window.ParentChain == RootChain)
				{
					// Without the multi-select modifier, dragging a root node moves every later
					// unselected node in the workspace along with it.
					dragNodes = AllNodes.Skip(_window.GlobalIndex + 1).Except(SelectedNodes).ToList();
					dragOriginalNodeToo = true;
				}

				else
				{
					// Inside a nested chain only the entries up to the last descendant of that
					// chain's last node follow. Example: dragged window at global 5, last such
					// descendant at 9, gives a count of 4, so entries 6 to 9 move.
					var selectedLastIndexSameChain = _window.ParentChain.GetLastNode(_window.ParentChain.Nodes.Last()).GlobalIndex - _window.GlobalIndex;
					dragNodes = AllNodes.Skip(_window.GlobalIndex + 1).Take(selectedLastIndexSameChain).Except(SelectedNodes).ToList();
				}
			}
			else
			{
				foreach (var selected in SelectedNodes)
				{
					if (selected.HasChain)
					{
						// With the multi-select modifier held, only each selected node's own
						// descendants follow it: a selected node at global 3 whose last descendant
						// is at 7 drags entries 4 to 7.
						var selectedLastIndexSameChain = selected.NodeChain.GetLastNode(selected).GlobalIndex - selected.GlobalIndex;
						dragNodes ??= new List<DnDNodeWindow>();
						dragNodes.AddRange(AllNodes.Skip(selected.GlobalIndex + 1).Take(selectedLastIndexSameChain).Except(SelectedNodes));
					}
				}
			}

			if (_deltaY < 0) //Moving gadget up
			{
				if (!skipMultiSelect)
				{
					// Moving up, the step shrinks by any overlap already present and the selected
					// nodes are clamped below their predecessors.
					_deltaY = AdjustMoveDistance(_window, _deltaY, dragAboveMultiSelected);
					ClampNodesToAbove(SelectedNodes);
				}

				if (dragNodes != null)
				{
					//Process newNode.Top for parallel shifting nodes below
					foreach (var belowNode in dragNodes)
					{
						belowNode.Top = new GUIAlignmentInput(belowNode.Top.value + _deltaY);
						belowNode.NodePositionChanged();
					}
				}
			} //Processing on node PushAboveAllNodes

			if (_deltaY > 0) //Moving gadget down
			{
				_deltaY = AdjustMoveDistance(_window, _deltaY, dragAboveMultiSelected);
				// Moving down, overlap with following nodes is resolved unless the whole rest of
				// the workspace is already moving with the drag.
				if (!skipMultiSelect && !dragOriginalNodeToo)
				{
					//For paralell shift, don't use the good old single push below method, this may potential overlap {
					if (dragNodes == null || dragNodes.Count == 0)
					{
						PushBelowNodesIfOverlapping(SelectedNodes);
					}
					else
					{
						// Selected and dragged nodes are merged and sorted by flat index so the
						// push pass sees the moving group in document order.
						var ss = new List<DnDNodeWindow>(SelectedNodes);
						ss.AddRange(dragNodes);
						PushBelowNodesIfOverlapping(ss.OrderBy(_n => _n.GlobalIndex).ToList());
					}
				}

				if (dragNodes != null)
				{
					//Process newNode.Top for parallel shifting nodes below
					foreach (var belowNode in dragNodes)
					{
						belowNode.Top = new GUIAlignmentInput(belowNode.Top.value + _deltaY);
						belowNode.NodePositionChanged();
					}
				}
			} //Processing on node PushBellowAllNodes


			//Align horizontal too heh
			if (_deltaX != 0 && dragNodes != null)
			{
				foreach (var belowNode in dragNodes)
				{
					belowNode.Left = new GUIAlignmentInput(belowNode.Left.value + _deltaX);
					belowNode.NodePositionChanged();
				}
			}

			//This is another snippet reused thrice in nodes size and window manipulation
			//Simply: deltaY and deltaX apply ONLY to dragged windows, selected nodes need to be offset easier :(
			foreach (var selected in SelectedNodes)
			{
				//Aware of the current selected window (was draged)
				if (selected == _window)
				{
					selected.NodePositionChanged();
					continue;
				}

				//Don't apply when deltas are 0!
				if (_deltaY != 0)
					selected.Top = new GUIAlignmentInput(selected.Top.value + _deltaY);

				if (_deltaX != 0)
					selected.Left = new GUIAlignmentInput(selected.Left.value + _deltaX);

				selected.NodePositionChanged(); //Will apparently give the desired effect
			}

			SetModified(true, false);
		}

		/// <summary>
		/// Upward, if the window already sits above the previous node's lower limit, the step
		/// shrinks by that overlap: distance -10, limit 100, top 96 gives -6. Downward, unless a
		/// chain is dragged along, an overlap with the next node replaces the step: lower limit 130
		/// and next top 120 gives 10. Otherwise the distance is unchanged.
		/// </summary>
		private float AdjustMoveDistance(DnDNodeWindow _window, float _distance, Boolean _dragChain)
		{
			if (_distance < 0)
			{
				if (_window.GlobalIndex > 0)
				{
					var aboveBottom = GetHeightAt(_window.GlobalIndex - 1);

					if (_window.Top.value < aboveBottom)
						return -(Math.Abs(_distance) - (aboveBottom - _window.Top.value));
				}
			}
			else if (!_dragChain)
			{
				if (_window.GlobalIndex < AllNodes.Count - 1)
				{
					var thisBottom = GetHeightOf(_window);
					var belowTop = GetYAt(_window.GlobalIndex + 1);

					if (thisBottom > belowTop)
						return thisBottom - belowTop;
				}
			}

			return _distance;
		}

		/// <summary>
		/// Raises any included node whose top is above the previous flat node's lower limit up to
		/// that limit; the first flat node is never clamped.
		/// </summary>
		private void ClampNodesToAbove(IList<DnDNodeWindow> _include)
		{
			for (int i = 0; i < _include.Count; i++)
			{
				var node = _include[i];

				var nodeIndex = node.GlobalIndex;
				if (nodeIndex == 0)
					continue;

				//replaced Y for HEIGHT
				var newY = GetHeightAt(nodeIndex - 1);
				if (node.Top.value < newY)
				{
					node.Top = new GUIAlignmentInput(newY);
					node.NodePositionChanged();
				}
			}
		}

		/// <summary>
		/// For each included node that has a successor, if its lower limit passes the successor's
		/// top, every node from the successor on is pushed down by the overlap. Example: lower
		/// limit 150 and next top 140 push by 10. A successor that is the next included node is
		/// skipped because it moves with the group.
		/// </summary>
		private void PushBelowNodesIfOverlapping(IList<DnDNodeWindow> _include)
		{
			//default top position this snippet is enough to push the immediate node below _window
			//the code below is to prevent offsetting more nodes than needed, this will be proportional to X amount of (_include.Count)

			for (int i = 0; i < _include.Count; i++)
			{
				var node = _include[i];

				var nodeIndex = node.GlobalIndex + 1;
				// The last flat node has nothing below it, so the pass ends.
				if (nodeIndex == AllNodes.Count)
					break;

				var nextSelectedIndex = -1;
				if (i < _include.Count - 1)
				{
					nextSelectedIndex = _include[i + 1].GlobalIndex;
					if (nextSelectedIndex == nodeIndex)
						continue;
				}

				//swap Top for HEIGHT
				float height = GetHeightOf(node);
				float top = GetYAt(nodeIndex);

				if (height <= top)
					continue;

				float count = height - top;

				foreach (var window in AllNodes)
				{
					var index = window.GlobalIndex;

					if (index >= nodeIndex)
					{
						// Pushing stops at the next included node, which will be handled on its
						// own turn, so nodes are not shifted twice.
						if (index == nextSelectedIndex) //For the fallback condition
							break;

						window.Top = new GUIAlignmentInput(window.Top.value + count);
						window.NodePositionChanged();
					}
				}
			}
		}

		private void PushAboveNodes(DnDNodeWindow _window, float _distance)
		{
			// Shifts every earlier flat entry by the distance; the first node has nothing above
			// it.
			if (_window.GlobalIndex > 0)
			{
				foreach (var window in AllNodes.Take(_window.GlobalIndex))
				{
					window.Top = new GUIAlignmentInput(window.Top.value + _distance);
					window.NodePositionChanged();
				}
			}
		}

		public void PushBelowNodes(DnDNodeWindow _window, float _distance)
		{
			//Y position only
			//Use height's for overlap if intended!
			if (_window.GlobalIndex > -1 && _window.GlobalIndex < AllNodes.Count - 1)
			{
				foreach (var window in AllNodes.Skip(_window.GlobalIndex + 1))
				{
					window.Top = new GUIAlignmentInput(window.Top.value + _distance);
					window.NodePositionChanged();
				}
			}
		}

		/// <summary>
		/// Keeps only windows not contained in another listed window, comparing every pair.
		/// Example: selecting A and its child a1 returns only A.
		/// </summary>
		private static IList<DnDNodeWindow> GetTopLevelNodeWindows(IList<DnDNodeWindow> _windows)
		{
			IList<DnDNodeWindow> returnList = new List<DnDNodeWindow>();
			foreach (var considered in _windows)
			{
				Boolean add = true;

				foreach (var testAgainst in _windows)
				{
					if (testAgainst == considered) continue;

					if (testAgainst.ContainsNode(considered))
					{
						add = false;
						break;
					}
				}

				if (add)
					returnList.Add(considered);
			}

			return returnList;
		}
		#endregion

		#region Gadget Manipulation

		/// <summary>
		/// Anchor for range selection; set by SelectNode and Node_SelectedChange, cleared when that
		/// node is deselected.
		/// </summary>
		private DnDNodeWindow LastSelected;

		public override void AddChildGadget(GUIBase _gadget, Int32 _index = -1)
		{
			// The base class adds the gadget first; bookkeeping then depends on its type: comments
			// and ghosts are registered and return early, node windows get full registration.
			base.AddChildGadget(_gadget, _index);

			//Comment management
			var isNode = _gadget as DnDNodeWindow;
			if (isNode == null)
			{
				var isComment = _gadget as DnDComment;
				if (isComment != null)
				{
					// Each added comment re-sorts all comments so their drawing order follows node
					// order.
					AllComments.Add(isComment);
					SortCommentsByNodeIndex();
					return;
				}

				// Ghosts are collected only while a reorder list exists; at other times they are
				// just children.
				if (m_reorderGhosts != null)
				{
					var reorderGhost = _gadget as DnDNodeReorderGhost;
					if (reorderGhost != null)
					{
						m_reorderGhosts.Add(reorderGhost);
					}
				}

				return;
			}

			//Node Management

			//Events
			isNode.OnNodeCompleteReorder += Node_CompleteReorder;
			isNode.OnNodeCollapseChanged += Node_CollapseChange;
			isNode.OnNodeSelectedChange += Node_SelectedChange;
			isNode.OnNodeBeginReorder += Node_BeginReorder;
			isNode.OnNodeResized += Node_Resized;
			isNode.OnNodeMoved += Node_Moved;

			//Structure
			AllNodes.Add(isNode);

			// The rebuild reads the chains, so the window must already belong to a chain reachable
			// from RootChain to receive its GlobalIndex and appear in AllNodes.
			OrderAllNodesCorrectly();

			isNode.AddedToWorkspace();

			// The story entry is added after the rebuild because it is placed by GlobalIndex.
			AddNodeStory(isNode);

			//Need to add all child nodes to overview
			if (isNode.HasChain)
			{
				// Child windows are added recursively so they become gadgets, story entries and
				// event subscribers too.
				AddChildChain(isNode.NodeChain);
			}

			// Each add marks the workspace modified, which is why bulk operations set
			// m_ignoreModified.
			SetModified(true, true);
		}

		/// <summary>
		/// Moves comments within ChildGadgets: comments without a node go to the front, node
		/// comments to their node's global index or to the end when that index is -1; destroyed
		/// comments are left alone.
		/// </summary>
		private void SortCommentsByNodeIndex()
		{
			foreach (var comment in AllComments)
			{
				if (comment.Destroyed) continue;

				if (comment.Node == null)
				{
					ChildGadgets.Remove(comment);
					ChildGadgets.Insert(0, comment);
					continue;
				}

				var index = comment.Node.GlobalIndex;
				// Only a comment that is actually in ChildGadgets is moved, so one removed
				// elsewhere is not reinserted.
				if (ChildGadgets.Remove(comment))
				{
					if (index != -1)
						ChildGadgets.Insert(index, comment);
					else
						ChildGadgets.Add(comment);
				}
			}
		}

		private void AddNodeStory(DnDNodeWindow _nodeWindow)
		{
			// A window not in the flat list gets no story entry.
			if (_nodeWindow.GlobalIndex <= -1) return;

			var storyEntry = new DnDStoryEntry(m_grid.Story, this, _nodeWindow);
			// Inserting at the global index keeps story entries in the same order as the flat
			// list, appending when the index is past the end.
			if (m_grid.Story.Entries.Count > _nodeWindow.GlobalIndex)
				m_grid.Story.Entries.Insert(_nodeWindow.GlobalIndex, storyEntry);
			else
				m_grid.Story.Entries.Add(storyEntry);

			// Indent counts the chains between the window and the root: a root node gets 0, and a
			// node inside a root node's chain gets 1.
			int indent = -1;

			//#910: Story entries, and nodes will need to show indentation from the root chain, which means the parent node needs to be acquired
			for (DnDNodeWindow current = _nodeWindow; current != null && current.ParentChain != null; current = current.ParentChain.OwnerWindow)
			{
				++indent;
				if (current == current.ParentChain.OwnerWindow)
					break; //Possibility of a very nasty never ending loop, break it here.
			}

			storyEntry.IndentLevel = indent;
			storyEntry.Refresh();
		}

		public override Boolean RemoveGadget(GUIBase _gadget)
		{
			var isWindow = _gadget as DnDNodeWindow;

			if (isWindow != null)
			{
				// The story entry, selection membership and event subscriptions are removed before
				// the flat list is rebuilt, mirroring AddChildGadget.
				m_grid.Story.Entries.Remove(m_grid.Story.Entries.FirstOrDefault(_se => _se.NodeWindow == isWindow));

				if (SelectedNodes.Contains(isWindow))
					SelectedNodes.Remove(isWindow);

				isWindow.OnNodeSelectedChange -= Node_SelectedChange;
				isWindow.OnNodeBeginReorder -= Node_BeginReorder;
				isWindow.OnNodeCompleteReorder -= Node_CompleteReorder;
				isWindow.OnNodeMoved -= Node_Moved;
				isWindow.OnNodeCollapseChanged -= Node_CollapseChange;
				isWindow.OnNodeResized -= Node_Resized;

				AllNodes.Remove(isWindow);

				OrderAllNodesCorrectly();

				//Will likely start dereferencing the chains nodes
				isWindow.RemovedFromWorkspace();

				// Children are removed recursively after the window itself so their story entries
				// and subscriptions go too.
				if (isWindow.HasChain)
				{
					RemoveChildChain(isWindow.NodeChain);
				}

				this.SetModified(true, true);
			}
			else
			{
				var comment = _gadget as DnDComment;
				if (comment != null)
				{
					// Comments leave AllComments and mark the workspace modified; ghosts leave the
					// reorder list only while one exists.
					AllComments.Remove(comment);
					SetModified(true, true);
				}
				else if (m_reorderGhosts != null)
				{
					var reorderGhost = _gadget as DnDNodeReorderGhost;
					if (reorderGhost != null)
					{
						m_reorderGhosts.Remove(reorderGhost);
					}
				}
			}

			// The base removal runs last, after the workspace's own bookkeeping.
			return base.RemoveGadget(_gadget);
		}
		#endregion

		public override void Destroy()
		{
			base.Destroy();

			//An unhandled Exception is thrown after 'Destroyed is true'. Cleanup this workspace object and events

			WindowManager.OnProcess -= OnProcess_ArrowKeyNavigation;

			DnDModule.OnPreferencesChanged -= Workspace_OnPreferencesChanged;

			// The module is removed from the module list and unregistered here, so a destroyed
			// workspace's module is no longer tracked.
			DnDModule.Modules.Remove(m_module);
			DnDManager.UnRegisterModule(m_module);

			m_commentChain?.Free();
			m_commentChain = null;

			if (ChainRef != null)
			{
				// Releases this workspace's share of the shared chain reference and stops
				// listening to its broadcasts.
				ChainRef.Dispose();
				ChainRef.OnDocumentBroadcast -= ReceiveDocumentBroadcast;
			}

			if (RootChain != null)
				RootChain.Dispose();

			// Stopping the timer and closing the delete dialog prevent a pending save or a
			// confirmation from acting on the destroyed workspace.
			m_saveTimerInputDelay?.Stop();
			m_deleteDialog?.Close();
		}

		private void RemoveChildChain(DnDNodeChain _chain)
		{
			// ToArray snapshots the chain because RemoveGadget changes it, and each call recurses
			// into that node's own chain.
			foreach (var node in _chain.Nodes.ToArray())
			{
				RemoveGadget(node);
			}
		}

		private void AddChildChain(DnDNodeChain _chain)
		{
			foreach (var node in _chain.Nodes.ToArray())
			{
				// Each child is added at its global index as its gadget position, keeping gadget
				// order in step with the flat order.
				AddChildGadget(node, node.GlobalIndex);
			}
		}

		private void UpdateChildSpaceArea()
		{
			//Converting relative position into child space
			float relLeft;
			float relTop;
			// Both corners of the content rectangle are converted, so the result tracks the
			// current pan and zoom.
			Layout.ConvertRelativePositionToChildSpace(RelativeContentRect.left, RelativeContentRect.top, out relLeft, out relTop);

			float relRight;
			float relBottom;
			Layout.ConvertRelativePositionToChildSpace(RelativeContentRect.right, RelativeContentRect.bottom, out relRight, out relBottom);

			ChildSpaceArea = new rect(relLeft, relTop, relRight, relBottom, false);
		}

		#region Interact

		/// <summary>
		/// True while either the multi-select or the range modifier is held.
		/// </summary>
		private static Boolean CanMultiSelect
		{
			get { return (KeyboardShortcutManager.IsActionDown("Global", MultiSelect, true) || KeyboardShortcutManager.IsActionDown("Global", SelectRange, false)); }
		}

		#endregion

		#region Loading

		private IList<GUIBase> m_loadingUI;
		public void AddLoadingUI()
		{
			// Builds the loading overlay from the named layout and adds each control to the
			// workspace; a missing layout is reported and nothing is added.
			var controls = m_module.Package.WindowManager.CreateLayout("DnDLoading");

			if (controls == null)
			{
				YYDebug.MissingLayout("DnDLoading");
				return;
			}

			m_loadingUI = new List<GUIBase>();
			foreach (GUIBase control in controls)
			{
				m_loadingUI.Add(control);
				this.AddGadget(control);
			}
		}

		public void RemoveLoadingUI()
		{
			// Destroys the overlay controls and drops the list, so a second call does nothing.
			if (m_loadingUI == null) return;
			foreach (var ctrl in m_loadingUI)
				ctrl.Destroy();
			m_loadingUI = null;
		}
		#endregion

		private ConfirmDialog m_deleteDialog;
		public void ShowDeleteDialog(Action _confirmAction)
		{
			// Closes any earlier confirmation first, so at most one delete dialog is open per
			// workspace.
			m_deleteDialog?.Close();
			m_deleteDialog = ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
			{
				// The action runs only on OK; any other result discards it.
				if (_result == ConfirmDialog.eResult.OK)
				{
					_confirmAction();
				}
			}, "GMLVisualModule_DeleteNodeMsg", "Dialog_Confirm", "cloud.Languages.GMLVisual.Delete DnD Node", false);

			if (m_deleteDialog != null)
			{
				m_deleteDialog.OnDestroyed += _g =>
				{
					// The field is cleared only if it still refers to the destroyed dialog, so an
					// old dialog closing cannot clear a newer one.
					if (_g == m_deleteDialog)
						m_deleteDialog = null;
				};
				// The dialog is registered, focused and owned through the window manager so it
				// appears above the workspace and receives input.
				m_module.Package.WindowManager.AddWindow(m_deleteDialog);
				m_module.Package.WindowManager.SetFocus(m_deleteDialog, true);
				m_module.Package.WindowManager.SetOwner(m_deleteDialog);
			}
		}
	}
}
