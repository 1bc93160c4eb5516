/*
 * A file input gadget for the inspector whose file filter is set from a style flag: image files or
 * all files. It passes coalesce state on to its text box and does not refresh from the bound value
 * while an undo action is running or the text box has focus.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using SolbeTec.GUI.Styles;
using System.Collections.Generic;


namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorFileInputGadget : FileInputGadget, IInspectorInputGadget, IInspectorSearchable
	{
		private bool m_bUseImageFileFilter = false;
		[CSS("image_file_filter", "use standard image file filter", eCSSMode.Style)]
		public bool UseImageFileFilter
		{
			get => m_bUseImageFileFilter;
			set
			{
				// The filter changes only when the flag changes; turning it off restores the
				// all-files "*.*" filter.
				if (value != m_bUseImageFileFilter)
				{
					m_bUseImageFileFilter = value;
					if (value)
					{
						SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());
					}
					else
					{
						SetFilterType("FileFilters_All", "*.*");
					}
				}
			}
		}

		public InspectorFileInputGadget() : base()
		{
			StyleName = "inspector_fileinput_gadget";
			AllowInspectableBinding = true;
		}

		public bool HookOnValueChanged => true;

		public eInspectorCoalesceState CurrentState { get; protected set; }

		public void ChangeInspectorState(eInspectorCoalesceState _state)
		{
			CurrentState = _state;
			m_textbox.ChangeInspectorState(_state);
		}

		protected override bool ShouldUpdateFromBoundInspectable()
		{
			// Keeps an in-progress edit in the text box, and an undo step being applied, from
			// being overwritten by the bound value.
			return UndoManager.CurrentAction == null && !m_textbox.HasFocus;
		}

		/// <summary>
		/// Search matches against the current text box contents.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements => new[] { new InspectorSearchElement(m_textbox, m_textbox.Text, null) };
	}
}
