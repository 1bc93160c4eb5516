/*
 * A grid with one auto-height row and one full-width column that holds a single child at cell (0,
 * 0), with the grid height resized to fit. Setting Deactivated passes the new value to every
 * gadget under that child. Load applies style attributes and then routes each child gadget from
 * the XML into the same cell.
 */
using SolbeTec.Inspector;
using SolbeTec.GUI.Layout;

using System.Xml;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorFWPanel : Grid, IInspectorRootGadget
	{
		public bool IsExpanded { get; set; }= true;

		public InspectorFWPanel() : base()
		{
			GridRowLayout = new GridLayout[] 
			{
				new GridLayout(0.0f, eGridLayoutMode.Auto)
			};

			GridColumnLayout = new GridLayout[] 
			{
				new GridLayout(1.0f, eGridLayoutMode.RemainderProportion)
			};

			GridResizeMode = eGridResizeMode.ResizeGridHeight;
		}

		public override bool Deactivated
		{
			get => base.Deactivated;
			set
			{
				// Only a real change triggers the traversal of the child's gadgets.
				if (value != Deactivated)
				{

					base.Deactivated = value;
					GUIBase first = RetrieveGridCell(0, 0);
					if (first != null)
					{
						first.TraverseGadgets((_g) =>
						{
							_g.Deactivated = value;
							return true;
						}, true);
					}
				}
			}
		}

		//Only one child gadget to put into grid (always put in 0, 0)
		public override void AddChildGadget(GUIBase _gadget, int _index = -1)
		{
			// The index argument is ignored; every child goes to cell (0, 0).
			AddChildGadget(_gadget, 0, 0);
		}

		public override void Load(XmlElement _node)
		{
			LayoutManager.LoadStyleAttributes<InspectorFWPanel>(this, _node);	//load up gadget from node
			LayoutManager.AddGadgets(this, _node, OwnerLayout, x => AddChildGadget(x));

		}

		/// <summary>
		/// Name and tooltip calls are accepted and ignored.
		/// </summary>
		public bool IsNameGadget(GUIBase _gadget) { return false; }
		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args) { }
		public void SetNameAndTooltip(string _name, string _tooltip) { }
	}
}
