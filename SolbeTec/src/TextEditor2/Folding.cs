/*
 * Keeps a tree of foldable line ranges for a document and translates between physical document
 * lines and the visible lines left once collapsed ranges are hidden. Refresh rebuilds the tree
 * from language-server folding ranges, keeping the collapsed state of ranges that come back with
 * identical bounds, and Document_OnEditComplete shifts the existing ranges after edits until the
 * next Refresh. The query methods walk the tree through DiveTree, TraverseTree and TraverseTreeEx,
 * and several of them subtract the lines hidden by collapsed nodes met earlier in depth-first
 * order. ResolveVirtualPage builds a VirtualPage whose regions map visible lines back to physical
 * lines. Every change of a node's collapsed state raises OnRegionCollapsedChanged.
 */
using System;
using System.Collections;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.TextEditor2;

public sealed class Folding
{
	/// <summary>
	/// Receives the node together with its previous and its new collapsed state.
	/// </summary>
	public delegate void OnRegionCollapsedChangedDelegate(Folding.Node node, bool oldValue, bool newValue);

	[System.Diagnostics.DebuggerDisplay("{StartLine}-{EndLine}")]
	public sealed class Node
	{
		private bool isCollapsed;

		private readonly Folding folding;

		public int StartLine
		{
			get;
			private set;
		}

		public int EndLine
		{
			get;
			private set;
		}

		public Node Parent { get; }
		public List<Node> Children { get; }

		public bool IsCollapsed
		{
			get
			{
				return this.isCollapsed;
			}
			set
			{
				// A node without a parent is the root, which spans the whole document, so it can
				// never be collapsed and never raises the event.
				if (this.isCollapsed != value && this.Parent != null)
				{
					this.isCollapsed = value;
					this.folding.OnRegionCollapsedChanged.Throw(this, !value, value);
				}
			}
		}

		public Node(Folding folding, int startLine, int endLine, Node parent)
		{
			this.folding = (folding ?? throw new ArgumentNullException("folding"));
			this.StartLine = startLine;
			this.EndLine = endLine;
			this.Children = new List<Node>();
			this.Parent = parent;
		}

		public void AdjustRange(int startLine, int lineDelta)
		{
			// The root's start stays at 0, so only its end follows the line count.
			if (this.Parent == null)
			{
				this.EndLine += lineDelta;
				return;
			}
			if (startLine <= this.StartLine)
			{
				this.StartLine += lineDelta;
				this.EndLine += lineDelta;
				return;
			}
			if (startLine <= this.EndLine)
			{
				this.EndLine += lineDelta;
			}
		}
	}

	public sealed class Region
	{
		public Node Node { get; set; }
		public int StartLine { get; set; }
		public int EndLine { get; set; }
		public int PrecedingHiddenLines { get; set; }

		public Region(Node node, int startLine, int endLine, int precedingHiddenLines)
		{
			this.Node = node;
			this.StartLine = startLine;
			this.EndLine = endLine;
			this.PrecedingHiddenLines = precedingHiddenLines;
		}
	}

	/// <summary>
	/// Maps a run of Count visible lines that starts at StartVirtLine onto the physical lines that
	/// start at StartPhysLine. Both end properties are exclusive offsets from the start.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{StartPhysLine}-{EndPhysLine}")]
	public sealed class VirtualRegion
	{
		public Node Node { get; set; }
		public int StartVirtLine { get; set; }
		public int StartPhysLine { get; set; }
		public int Count { get; set; }
		public int EndVirtLine => this.StartVirtLine + this.Count;
		public int EndPhysLine => this.StartPhysLine + this.Count;

		public VirtualRegion(Node node, int startVirtLine, int startPhysLine, int count)
		{
			this.Node = node;
			this.StartVirtLine = startVirtLine;
			this.StartPhysLine = startPhysLine;
			this.Count = count;
		}
	}

	public sealed class VirtualPage : IReadOnlyList<VirtualRegion>
	{
		public static readonly VirtualPage Empty = new VirtualPage();

		private readonly IReadOnlyList<VirtualRegion> regions;

		public int PageSize { get; }

		public int Count => this.regions.Count;

		public VirtualRegion this[int index] => this.regions[index];

		public VirtualPage(IReadOnlyList<VirtualRegion> regions, int pageSize)
		{
			this.regions = regions ?? throw new ArgumentNullException("regions");
			this.PageSize = pageSize;
		}

		public VirtualPage() : this(Array.Empty<VirtualRegion>(), 0) { }

		public int ToVirtualLine(int physLine)
		{
			if (this.regions == null || this.regions.Count == 0)
			{
				return physLine;
			}
			VirtualRegion virtualRegion = (from x in this.regions
										   where !x.Node.IsCollapsed && x.StartPhysLine <= physLine && x.EndPhysLine >= physLine
										   select x).FirstOrDefault<VirtualRegion>();
			if (virtualRegion == null)
			{
				return -1;
			}
			return physLine - virtualRegion.StartPhysLine + virtualRegion.StartVirtLine;
		}

		/// <summary>
		/// Does the reverse of ToVirtualLine and follows the same rules for its results.
		/// </summary>
		public int ToPhysicalLine(int virtLine)
		{
			if (this.regions == null || this.regions.Count == 0)
			{
				return virtLine;
			}
			VirtualRegion virtualRegion = (from x in this.regions
										   where !x.Node.IsCollapsed && x.StartVirtLine <= virtLine && x.EndVirtLine >= virtLine
										   select x).FirstOrDefault<VirtualRegion>();
			if (virtualRegion == null)
			{
				return -1;
			}
			return virtLine - virtualRegion.StartVirtLine + virtualRegion.StartPhysLine;
		}

		public IEnumerator<VirtualRegion> GetEnumerator() => this.regions.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)this.regions).GetEnumerator();
	}

	/// <summary>
	/// Stays null until the first Refresh, so the query methods must handle a null tree.
	/// </summary>
	private Node root;
	private readonly Document document;
	public bool HasNodes => this.root != null && this.root.Children.Count > 0;
	public WeakEventStruct<OnRegionCollapsedChangedDelegate> OnRegionCollapsedChanged = new WeakEventStruct<OnRegionCollapsedChangedDelegate>();

	public Folding(Document document)
	{
		this.document = (document ?? throw new ArgumentNullException("document"));
	}

	/// <summary>
	/// Builds a new tree from the ranges. Each range is nested under the deepest existing node that
	/// encloses it, and any node that matches an old node's bounds exactly is restored to that
	/// node's collapsed state.
	/// </summary>
	public void Refresh(IReadOnlyList<OmniSharp.Extensions.LanguageServer.Protocol.Models.FoldingRange> ranges)
	{
		Node oldRoot = this.root;
		this.root = new Node(this, 0, this.document.Lines.Count, null);
		// Sorting the widest ranges first makes sure every enclosing range is already in the tree
		// before the ranges nested inside it are added.
		using (IEnumerator<OmniSharp.Extensions.LanguageServer.Protocol.Models.FoldingRange> enumerator = (from x in ranges
													 orderby x.EndLine - x.StartLine descending
													 select x).GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				OmniSharp.Extensions.LanguageServer.Protocol.Models.FoldingRange range = enumerator.Current;
				// Ranges that start and end on the same line have nothing to fold, so they are
				// skipped.
				if (range.StartLine != range.EndLine)
				{
					// Searches the previous tree, which is still in `oldRoot`, because `root` has
					// already been replaced.
					Node oldNode = Folding.DiveTree(oldRoot, (Node x) => x.StartLine <= range.StartLine && x.EndLine >= range.EndLine);
					// Only an exact match of both bounds carries its collapsed state over to the
					// new node.
					if (oldNode != null && (oldNode.StartLine != range.StartLine || oldNode.EndLine != range.EndLine))
					{
						oldNode = null;
					}
					// This is never null, because DiveTree falls back to the root when no child
					// matches.
					Node parentNode = Folding.DiveTree(this.root, (Node x) => x.StartLine <= range.StartLine && x.EndLine >= range.EndLine);
					Node newNode = new Node(this, range.StartLine, range.EndLine, parentNode)
					{
						IsCollapsed = (oldNode != null && oldNode.IsCollapsed)
					};
					parentNode.Children.Add(newNode);
				}
			}
		}
		// Children were added in order of width, so each child list is sorted by StartLine to give
		// the tree document order.
		Folding.TraverseTree(this.root, false, delegate (Node x)
		{
			x.Children.Sort((Node a, Node b) => a.StartLine - b.StartLine);
		});
	}

	/// <summary>
	/// When isVisualLine is set, it first sums the spans of the collapsed nodes that start before
	/// the line, without descending into them. It then shifts every node by that total before
	/// diving to the deepest node that contains the line. If no child matches it returns the root,
	/// and it returns null before the first Refresh.
	/// </summary>
	public Node GetRegionAtLine(int physLine, bool isVisualLine = false)
	{
		int preceedingHiddenLines = 0;
		if (isVisualLine)
		{
			Folding.TraverseTreeEx(this.root, true, delegate (Node x)
			{
				if (x.StartLine >= physLine)
				{
					return false;
				}
				if (x.IsCollapsed)
				{
					preceedingHiddenLines += x.EndLine - x.StartLine;
				}
				return !x.IsCollapsed;
			});
		}
		return Folding.DiveTree(this.root, (Node x) => x.StartLine - preceedingHiddenLines <= physLine && x.EndLine - preceedingHiddenLines >= physLine);
	}

	public IReadOnlyList<VirtualRegion> GetVisibleRegions(int startVirtLine, int count)
	{
		if (this.root == null)
		{
			return null;
		}
		Node containingNode = null;
		int hiddenLines = 0;
		// The root is tested first, and because its StartLine stays 0 and nothing is hidden yet,
		// it matches whenever startVirtLine is non-negative.
		Folding.TraverseTreeEx(this.root, false, delegate (Node x)
		{
			if (containingNode != null)
			{
				return false;
			}
			if (x.StartLine - hiddenLines <= startVirtLine && x.EndLine - hiddenLines >= Math.Min(this.root.EndLine, startVirtLine + count))
			{
				containingNode = x;
				return false;
			}
			if (x.IsCollapsed)
			{
				hiddenLines += x.EndLine - x.StartLine;
			}
			return true;
		});
		if (containingNode == null)
		{
			return null;
		}
		List<VirtualRegion> result = new List<VirtualRegion>();
		// Collects the nodes whose shifted start or end falls inside the window. Each collapsed
		// node shrinks every region already collected that encloses it, adds its span to
		// hiddenLines and is not descended into.
		Folding.TraverseTreeEx(containingNode, true, delegate (Node x)
		{
			if ((x.StartLine - hiddenLines >= startVirtLine && x.StartLine - hiddenLines <= startVirtLine + count) || (x.EndLine - hiddenLines >= startVirtLine && x.EndLine - hiddenLines <= startVirtLine + count))
			{
				result.Add(new VirtualRegion(x, x.StartLine - hiddenLines, x.StartLine, x.EndLine - x.StartLine));
			}
			if (x.IsCollapsed)
			{
				for (int i = 0; i < result.Count; i++)
				{
					Folding.VirtualRegion virtualRegion = result[i];
					if (x.IsCollapsed && virtualRegion.StartPhysLine - hiddenLines <= x.StartLine - hiddenLines && virtualRegion.EndPhysLine - hiddenLines >= x.EndLine - hiddenLines)
					{
						virtualRegion.Count -= x.EndLine - x.StartLine;
					}
				}
				hiddenLines += x.EndLine - x.StartLine;
			}
			return !x.IsCollapsed;
		});
		return result;
	}

	/// <summary>
	/// Returns the regions that cover count visible lines starting at startVirtLine. The containing
	/// node's range is split around each collapsed node inside it, and the regions are then clipped
	/// to the window. PageSize is the total number of visible lines.
	/// </summary>
	public VirtualPage ResolveVirtualPage(int startVirtLine, int count)
	{
		// With no tree there are no folds, so one region maps the visible lines onto the physical
		// lines one to one, and the page size is the full line count.
		if (this.root == null)
		{
			int lineCount = Math.Min(count + 1, this.document.Lines.Count);
			Node node = new Node(this, startVirtLine, startVirtLine + lineCount, null);
			return new VirtualPage(new VirtualRegion[1]
			{
				new VirtualRegion(node, startVirtLine, startVirtLine, lineCount)
			}, this.document.Lines.Count);
		}
		Node containingNode = null;
		int hiddenLines = 0;
		Folding.TraverseTreeEx(this.root, false, delegate (Node x)
		{
			if (containingNode != null)
			{
				return false;
			}
			if (x.StartLine - hiddenLines <= startVirtLine && x.EndLine - hiddenLines >= Math.Min(this.root.EndLine, startVirtLine + count))
			{
				containingNode = x;
				return false;
			}
			if (x.IsCollapsed)
			{
				hiddenLines += x.EndLine - x.StartLine;
			}
			return true;
		});
		if (containingNode == null)
		{
			return VirtualPage.Empty;
		}
		List<VirtualRegion> result = new List<VirtualRegion>
		{
			new VirtualRegion(containingNode, containingNode.StartLine - hiddenLines, containingNode.StartLine, containingNode.EndLine - containingNode.StartLine)
		};
		Folding.TraverseTreeEx(containingNode, false, delegate (Node x)
		{
			for (int i = 0; i < result.Count; i++)
			{
				Folding.VirtualRegion virtualRegion = result[i];
				if (x.IsCollapsed && virtualRegion.StartPhysLine - hiddenLines <= x.StartLine - hiddenLines && virtualRegion.EndPhysLine - hiddenLines >= x.EndLine - hiddenLines)
				{
					int oldEndPhysLine = virtualRegion.EndPhysLine;
					virtualRegion.Count = x.StartLine - virtualRegion.StartPhysLine;
					result.Insert(i + 1, new VirtualRegion(x, x.StartLine - hiddenLines, x.StartLine, 1));
					hiddenLines += x.EndLine - x.StartLine;
					result.Insert(i + 2, new VirtualRegion(virtualRegion.Node, x.EndLine + 1 - hiddenLines, x.EndLine + 1, oldEndPhysLine - (x.EndLine + 1)));
					break;
				}
			}
			return !x.IsCollapsed;
		});
		for (int regionIndex = 0; regionIndex < result.Count; regionIndex++)
		{
			Folding.VirtualRegion region = result[regionIndex];
			if (region.StartVirtLine < startVirtLine)
			{
				int linesBefore = startVirtLine - region.StartVirtLine;
				region.StartVirtLine += linesBefore;
				region.StartPhysLine += linesBefore;
				region.Count -= linesBefore;
			}
			if (region.EndVirtLine > startVirtLine + count)
			{
				int linesAfter = region.EndVirtLine - (startVirtLine + count + 1);
				region.Count -= linesAfter;
			}
		}
		return new VirtualPage(result, this.root.EndLine - hiddenLines);
	}

	/// <summary>
	/// Searches the subtree of the deepest expanded node containing the line for the first node in
	/// depth-first order that starts after the line. If none is found, it widens the search to each
	/// parent in turn and returns null when the root has no such node either.
	/// </summary>
	public Node GetNextRegion(int line)
	{
		Node nextRegion = null;
		for (Node node = Folding.DiveTree(this.root, (Node x) => !x.IsCollapsed && x.StartLine <= line && x.EndLine >= line); node != null && nextRegion == null; node = node.Parent)
		{
			Folding.TraverseTree(node, true, delegate (Node x)
			{
				if (nextRegion == null && x.StartLine > line)
				{
					nextRegion = x;
				}
			});
		}
		return nextRegion;
	}

	/// <summary>
	/// Keeps the last node in depth-first order that starts before the line, and this includes
	/// collapsed nodes and their descendants. It widens the search to the parents only while
	/// nothing has been found.
	/// </summary>
	public Node GetPreviousRegion(int line)
	{
		Node nextRegion = null;
		for (Node node = Folding.DiveTree(this.root, (Node x) => !x.IsCollapsed && x.StartLine <= line && x.EndLine >= line); node != null && nextRegion == null; node = node.Parent)
		{
			Folding.TraverseTree(node, true, delegate (Node x)
			{
				if (x.StartLine < line)
				{
					nextRegion = x;
				}
			});
		}
		return nextRegion;
	}

	/// <summary>
	/// Moves line by delta and, if the target lies in a collapsed node, steps over that node. The
	/// dive stops at the first collapsed node it meets. For example, with a fold at 10..20, going
	/// from 10 by +1 gives 21, going from 9 by +1 gives 10, and any step upward into it gives 10.
	/// </summary>
	public int NearestLineOutsideRegion(int line, int delta)
	{
		if (delta == 0)
		{
			return line;
		}
		bool foundFolding = false;
		int deltaLine = line + delta;
		Node node = Folding.DiveTree(this.root, delegate (Node x)
		{
			if (foundFolding)
			{
				return false;
			}
			if (x.StartLine <= deltaLine && x.EndLine >= deltaLine)
			{
				foundFolding = x.IsCollapsed;
				return true;
			}
			return false;
		});
		if (node != null && node.IsCollapsed)
		{
			if (delta < 0)
			{
				return node.StartLine;
			}
			if (deltaLine > node.StartLine)
			{
				return node.EndLine + delta;
			}
			return node.StartLine;
		}
		return deltaLine;
	}

	/// <summary>
	/// Sets every node except the root, and each node whose state actually changes raises the
	/// event.
	/// </summary>
	public void CollapseAllTo(bool value)
	{
		Folding.TraverseTree(this.root, true, delegate (Node x)
		{
			x.IsCollapsed = value;
		});
	}

	/// <summary>
	/// Works out how many lines the edit added or removed and shifts every node, including the
	/// root, by that amount.
	/// </summary>
	public void Document_OnEditComplete(Document doc, int startLine, int endLine, string text)
	{
		if (startLine < 0 && endLine < 0)
		{
			return;
		}
		int lineDelta = 0;
		if (!string.IsNullOrEmpty(text))
		{
			// Inserted text adds one line for each newline it contains, so "a\nb\n" adds 2 lines.
			for (int i = text.IndexOf('\n'); i != -1; i = text.IndexOf('\n', i + 1))
			{
				lineDelta++;
			}
		}
		else
		{
			// Without text, the edit is treated as the removal of the lines between startLine and
			// endLine, which gives a negative delta.
			lineDelta = startLine - endLine;
		}
		Folding.TraverseTree(this.root, false, delegate (Node x)
		{
			x.AdjustRange(startLine, lineDelta);
		});
	}

	/// <summary>
	/// Visits the nodes in pre-order, pushing the children in reverse so that they are visited in
	/// list order. excludeRoot skips the action on the root but still descends into its children.
	/// </summary>
	private static void TraverseTree(Node root, bool excludeRoot, Action<Node> action)
	{
		if (root == null)
		{
			return;
		}
		Stack<Node> stack = new Stack<Node>(4);
		stack.Push(root);
		while (stack.Count > 0)
		{
			Node node = stack.Pop();
			if (!excludeRoot || node != root)
			{
				action(node);
			}
			for (int i = node.Children.Count - 1; i >= 0; i--)
			{
				stack.Push(node.Children[i]);
			}
		}
	}

	/// <summary>
	/// Works like TraverseTree, except that when the action returns false, that node's children are
	/// not visited.
	/// </summary>
	private static void TraverseTreeEx(Node root, bool excludeRoot, Func<Node, bool> action)
	{
		if (root == null)
		{
			return;
		}
		Stack<Node> stack = new Stack<Node>(4);
		stack.Push(root);
		while (stack.Count > 0)
		{
			Node node = stack.Pop();
			if ((!excludeRoot || node != root) ? action(node) : true)
			{
				for (int i = node.Children.Count - 1; i >= 0; i--)
				{
					stack.Push(node.Children[i]);
				}
			}
		}
	}

	/// <summary>
	/// Steps into the first child that matches the predicate, again and again, and returns the
	/// deepest node reached. The predicate is never applied to the root itself, so the root is
	/// returned when no child matches, and null is returned only when the root is null.
	/// </summary>
	private static Node DiveTree(Node root, Func<Node, bool> predicate)
	{
		Node node = root;
		while (node != null)
		{
			int i = 0;
			int count = node.Children.Count;
			for (; i < count; i++)
			{
				Node child = node.Children[i];
				if (predicate(child))
				{
					node = child;
					break;
				}
			}
			if (i >= count)
			{
				break;
			}
		}
		return node;
	}
}
