/*
 * Keeps an ordered column of node windows, optionally hanging below an owner window whose node's
 * child list is updated on each add and remove. Adding or removing a window places it relative to
 * its neighbours through the workspace, then shifts every window below by its height plus the
 * workspace node distance. Windows can carry their own nested chains, and moving, selecting,
 * deselecting and rendering recurse through them. RenderChain draws the linking curves into a
 * lazily created builder, and NodeListChanged fires after each add or remove that reaches the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
	// A linked list of visually aligned gadgets
	public class DnDNodeChain
	{
		/// <summary>
		/// Horizontal distance the vertical part of a branch link is drawn to the left of the
		/// leftmost of its two windows.
		/// </summary>
		private const float BEZIER_BRANCH_FLOW_LENGTH = 20.0f;
		
		public DnDNodeWindow OwnerWindow { get; private set; }
		public readonly List<DnDNodeWindow> Nodes = new List<DnDNodeWindow>();
		public WeakEvent<EmptyCallback> NodeListChanged = new WeakEvent<EmptyCallback>();

		private readonly DnDModule m_module;
		private PrimitiveBuilder<VertexFormatXYC> m_builder;

		public DnDNodeChain(DnDModule _module)
		{
			m_module = _module;
		}
		
		public DnDNodeChain(DnDModule _module, DnDNodeWindow _owner) : this(_module)
		{
			OwnerWindow = _owner;
		}

		/// <summary>
		/// An index of -1, or one at or past Nodes.Count, appends. A window already in the chain is
		/// first removed, and the index drops by one if it sat earlier, because removal shifts
		/// later entries up: moving index 1 to 3 inserts at 2.
		/// </summary>
		public void AddNode(DnDNodeWindow _window, int _index = -1, bool _alignToNext = false)
		{
			// Remove Node if it exists so we can add it to the right position
			if (Nodes.Contains(_window))
			{
				if (_window.ChainIndex < _index)
					_index--;
				RemoveNode(_window);
			}

			// ActionNode owner of this chain is responsible for this chain visually -  it makes a clone to display
			if (OwnerWindow != null)
				OwnerWindow.Node.AddChildNode(_window.Node, _index);

			// The owner's node has already received the unclamped index at this point.
			if (_index >= Nodes.Count)
				_index = -1;

			// The old position is kept so a nested chain can later be shifted by the same delta; a
			// missing Top or Left counts as 0.
			float oldTop = _window.Top != null ? _window.Top.value : 0.0f;
			float oldLeft = _window.Left != null ? _window.Left.value : 0.0f;

			if (_index > -1 && Nodes.Count > _index)
			{
				var globalIndex = m_module.Workspace.ChainIndexToGlobalIndex(this, _index);
				
				// Insert at destination
				float alignY = 0.0f;
				if (_alignToNext)
					alignY = m_module.Workspace.GetYAt(globalIndex);
				else if (globalIndex > 0)
					alignY = m_module.Workspace.GetHeightAt(globalIndex - 1);
				_window.Top = new GUIAlignmentInput(alignY, eGUIAlignmentMode.Pixel);

				// The window is centred on the X of the target slot, or of the previous slot when
				// not aligning to next, e.g. x 200 and width 80 give Left 160. The first slot of a
				// branch instead puts its left edge at that X.
				float x = m_module.Workspace.GetXAt(_alignToNext ? globalIndex : (globalIndex == 0 ? globalIndex : m_module.Workspace.ChainIndexToGlobalIndex(this, _index - 1)));
				if (!_alignToNext && _index == 0 && OwnerWindow != null)
					_window.Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Pixel);
				else
					_window.Left = new GUIAlignmentInput(x - _window.Width.value * 0.5f, eGUIAlignmentMode.Pixel);
				Nodes.Insert(_index, _window);
			} // Insert at end
			else
			{
				// Root chains append at the workspace bottom, centred under the last node's
				// centre; empty branches start under the owner at its X; otherwise the window goes
				// below the deepest node reached from the last entry.
				if (OwnerWindow == null)
				{
					_window.Top = new GUIAlignmentInput(m_module.Workspace.GetBottom(), eGUIAlignmentMode.Pixel);
					_window.Left = new GUIAlignmentInput(GetXPositionOfNext() - _window.Width.value * 0.5f, eGUIAlignmentMode.Pixel);
				}
				else if (!Nodes.Any())
				{
					_window.Top = new GUIAlignmentInput(m_module.Workspace.GetHeightOf(OwnerWindow), eGUIAlignmentMode.Pixel);
					_window.Left = new GUIAlignmentInput(m_module.Workspace.GetXOf(OwnerWindow), eGUIAlignmentMode.Pixel);
				}
				else
				{
					_window.Top = new GUIAlignmentInput(m_module.Workspace.GetHeightOf(GetLastNode(Nodes.Last())), eGUIAlignmentMode.Pixel);
					_window.Left = new GUIAlignmentInput(m_module.Workspace.GetXOf(Nodes.Last()) - _window.Width.value * 0.5f, eGUIAlignmentMode.Pixel);
				}

				Nodes.Add(_window);
			}

			_window.ParentChain = this;
			m_module.Workspace.AddChildGadget(_window);

			// A window bringing a non-empty chain moves that chain with it, and windows below the
			// chain's deepest node are pushed by chain height plus window height plus node
			// distance.
			if (_window.HasChain && _window.NodeChain.Nodes.Any())
			{
				_window.NodeChain.MoveChain(_window.Top.value - oldTop, _window.Left.value - oldLeft);
				var lastNode = GetLastNode(_window.NodeChain.Nodes.Last());
				if (lastNode.GlobalIndex > -1)
				{
					float shift = _window.NodeChain.GetChainHeight() + _window.Height.value;
					m_module.Workspace.PushBelowNodes(lastNode, shift + m_module.Workspace.NodeDistance.value);
				}
			}
			else
				m_module.Workspace.PushBelowNodes(_window, _window.Height.value + m_module.Workspace.NodeDistance.value);

			_window.NodePositionChanged();
			m_module.Workspace.SetModified(true, true);

			if (NodeListChanged.HasListeners)
				NodeListChanged.Throw();
		}

		/// <summary>
		/// Does nothing for a window not in the chain. The push is the negative of AddNode's:
		/// height 40, nested chain 100 and distance 10 give -150, applied below the window's
		/// deepest nested node.
		/// </summary>
		public void RemoveNode(DnDNodeWindow _window)
		{
			if (!Nodes.Contains(_window))
				return;

			Nodes.Remove(_window);

			if (OwnerWindow != null)
				OwnerWindow.Node.RemoveChildNode(_window.Node);

			// Push all nodes up
			float shift = -_window.Height.value;
			if (_window.HasChain)
				shift -= _window.NodeChain.GetChainHeight();
			m_module.Workspace.PushBelowNodes(GetLastNode(_window), shift - m_module.Workspace.NodeDistance.value);

			m_module.Workspace.RemoveGadget(_window);
			_window.ParentChain = null;
			m_module.Workspace.SetModified(true, true);
			
			if (NodeListChanged.HasListeners)
				NodeListChanged.Throw();
		}

		/// <summary>
		/// The top terms cancel, so the result is GetHeightOf of the deepest last node minus
		/// GetHeightOf of the owner; empty chains give 0.
		/// </summary>
		private float GetChainHeight()
		{
			if (!Nodes.Any())
				return 0;

			float top = m_module.Workspace.GetYOf(Nodes.First());
			float offset = top - m_module.Workspace.GetHeightOf(OwnerWindow);
			var lastNode = GetLastNode(Nodes.Last());
			return m_module.Workspace.GetHeightOf(lastNode) - top + offset;
		}

		public void RemoveAllNodes()
		{
			// Iterates over a copy because RemoveNode edits Nodes.
			foreach (var node in Nodes.ToList())
				RemoveNode(node);
		}

		/// <summary>
		/// Centre X of the last node, or 0 when the chain is empty.
		/// </summary>
		public float GetXPositionOfNext()
		{
			if (!Nodes.Any())
				return 0;

			var lastNode = Nodes.Last();
			return lastNode.Left.value + lastNode.Width.value * 0.5f;
		}

		public void DeselectAllNodes(IList<DnDNodeWindow> _except = null)
		{
			// Excepted windows are skipped together with their nested chains; nested calls pass no
			// exceptions.
			foreach (DnDNodeWindow node in _except != null ? Nodes.Except(_except) : Nodes)
			{
				node.IsSelected = false;
				if (node.HasChain)
					node.NodeChain.DeselectAllNodes();
			}
		}
		
		public void SelectAllNodes()
		{
			foreach (var node in Nodes)
			{
				node.IsSelected = true;
				if (node.HasChain)
					node.NodeChain.SelectAllNodes();
			}
		}

		public void RenderChain(DnDWorkspace _workspace, PrimitiveBuilder<VertexFormatXYC> _builder = null)
		{
			IList<DnDNodeWindow> combinedList;
			// Prepending the owner makes the first link run from the owner to the first node.
			if (OwnerWindow != null)
			{
				combinedList = new List<DnDNodeWindow>(Nodes);
				combinedList.Insert(0, OwnerWindow);
			}
			else
				combinedList = Nodes;

			int numSegments = DnDModule.Preferences.ChainSoftness;
			int chainThickness = DnDModule.Preferences.ChainThickness;

			Colour chainColour = _workspace.RootChainColor;
			// This chain is a branch
			if (OwnerWindow != null)
			{
				// The false flag is tested first, so it wins when both condition flags are set.
				if (OwnerWindow.Node.ActionType.HasFlag(eActionType.CONDITION_FALSE))
					chainColour = _workspace.FalseChainColor;
				else if (OwnerWindow.Node.ActionType.HasFlag(eActionType.CONDITION_TRUE))
					chainColour = _workspace.TrueChainColor;
			}

			m_builder = m_builder ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, numSegments*9 + 3, "Node Chain");

			// Render chain
			DnDNodeWindow prev = null;
			foreach (DnDNodeWindow gadget in combinedList)
			{
				if (prev != null)
				{
					rect childSpace = _workspace.ChildSpaceArea;
					// A link is culled only when both windows lie wholly past the same edge of the
					// child space area.
					if (!(gadget.RelativeContentRect.bottom < childSpace.top && prev.RelativeContentRect.bottom < childSpace.top) &&
					    !(gadget.RelativeContentRect.top > childSpace.bottom && prev.RelativeContentRect.top > childSpace.bottom) &&
					    !(gadget.RelativeContentRect.right < childSpace.left && prev.RelativeContentRect.right < childSpace.left) &&
					    !(gadget.RelativeContentRect.left > childSpace.right && prev.RelativeContentRect.left > childSpace.right))
					{
						float top = prev.RelativeContentRect.bottom - prev.DropshadowOffset;
						var bottom = gadget.RelativeContentRect.Centre();
						int segs = 1;

						// Plain links run from the previous centre's bottom to the next window's
						// top; they use the full segment count only when the centres differ by
						// more than one pixel horizontally.
						if (!prev.HasChain || prev == OwnerWindow)
						{
							var middle = prev.RelativeContentRect.Centre();
							if (Math.Abs(middle.x - bottom.x) > 1f)
								segs = numSegments;

							// Normal chain link
							Scene.DrawBezierCurve(
								new Vector2(middle.x, top - chainThickness),
								new Vector2(bottom.x, gadget.Top.value + chainThickness),
								1.0f, chainThickness, segs, true, chainColour, m_builder);
						}
						else
						{
							// Branch link
							float offsetY = gadget.Top.value + gadget.BranchChainOffset.value + 1.0f;
							// A window with its own chain is bypassed on its left: three straight
							// pieces go left, down, then right to the next window's centre.
							float topNodeY = prev.Top.value + prev.BranchChainOffset.value + 1;
							float intermediateX = Math.Min(gadget.Left.value, prev.Left.value) - BEZIER_BRANCH_FLOW_LENGTH;

							Scene.DrawBezierCurve(
								new Vector2(prev.Left.value, topNodeY),
								new Vector2(intermediateX, topNodeY),
								1.0f, chainThickness, 1, false, chainColour, m_builder);

							Scene.DrawBezierCurve(
								new Vector2(intermediateX, topNodeY),
								new Vector2(intermediateX, offsetY),
								1.0f, chainThickness, 1, true, chainColour, m_builder);

							Scene.DrawBezierCurve(
								new Vector2(intermediateX, offsetY),
								new Vector2(bottom.x, offsetY),
								1.0f, chainThickness, 1, false, chainColour, m_builder);
						}
					}
				}

				// The owner is in the list but its chain is this one, so the check stops
				// self-recursion.
				if (gadget.HasChain && gadget.NodeChain != this)
					gadget.NodeChain.RenderChain(_workspace, m_builder);

				prev = gadget;
			}

			// End and Reset run once, after all links in this chain are added.
			m_builder.End();
			m_builder.Reset();
		}

		/// <summary>
		/// Zero deltas return early; each node's nested chain moves by the same amounts.
		/// </summary>
		private void MoveChain(float _deltaTop, float _deltaLeft)
		{
			bool moveX = _deltaLeft != 0.0f;
			bool moveY = _deltaTop != 0.0f;
			if (!moveX && !moveY)
				return;

			foreach (DnDNodeWindow node in Nodes)
			{
				if (moveX)
					node.Left = new GUIAlignmentInput(node.Left.value + _deltaLeft, eGUIAlignmentMode.Pixel);
				if (moveY)
					node.Top = new GUIAlignmentInput(node.Top.value + _deltaTop, eGUIAlignmentMode.Pixel);
				node.NodePositionChanged();
				if (node.HasChain)
					node.NodeChain.MoveChain(_deltaTop, _deltaLeft);
			}
		}

		/// <summary>
		/// Follows last entries down nested chains, returning the window itself when it has no
		/// chain or an empty one.
		/// </summary>
		public DnDNodeWindow GetLastNode(DnDNodeWindow _window)
		{
			return !_window.HasChain || !_window.NodeChain.Nodes.Any() ? _window : GetLastNode(_window.NodeChain.Nodes.Last());
		}

		public void Dispose()
		{
			m_builder?.Free();

			// Windows are destroyed from a copy of the list.
			foreach (DnDNodeWindow window in Nodes.ToList())
				window.Destroy();
		}
	}
}
