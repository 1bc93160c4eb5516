/*
 * Inspector input gadgets that edit a bound property and report edits as strings through
 * OnValueChanged. They are a text-alignment button panel that packs two alignments into one
 * integer, a combo filled from a styled integer list, a vertical radio list built from an enum's
 * member names, a sound-compression variant of that radio that can veto a choice and ask for
 * confirmation, and a two-column field panel pairing a caption or icon with an editor. The
 * inspector pushes values in through ValueFromString and reads them back through ValueToString.
 * The alignment panel's buttons exist only after layout creation and the radio list's only after
 * binding, so state updates assume those steps have run.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using System.Linq;
using SolbeTec.GUI.Gadgets.Radio;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	////////////////////////////////////// TEXT ALIGN PANEL ////////////////////////////////////////

	class InspectorTextAlignPanel : StackPanel, IInspectorInputGadget
	{
		/// <summary>
		/// Indexed by horizontal alignment value, in the same order as the button names looked up
		/// in ThisLayoutCreated; m_Vbuttons works the same way for vertical alignment.
		/// </summary>
		protected ToggleButton[] m_Hbuttons;
		protected ToggleButton[] m_Vbuttons;
		protected Label m_label;

		/// <summary>
		/// Packed alignment with horizontal in bits 0-7 and vertical in bits 8-15; this integer, as
		/// a decimal string, is the value exchanged with the inspector.
		/// </summary>
		private int m_alignVal;
		/// <summary>
		/// Icon colour for the pressed button in each group; unpressed, active buttons use the
		/// style's default font icon colour.
		/// </summary>
		private Colour IconColour = new Colour( 0xFF81DE04 );

		public InspectorTextAlignPanel()
		{
			AllowInspectableBinding = true;
			Height = GUIMeasurement.DpiPixels( 24 );
			// Buttons are looked up only once the layout exists, so the button arrays are unset
			// until then.
			OnLayoutCreated.DoOnce( ThisLayoutCreated );
		}

		public override bool Deactivated
		{
			set
			{
				// Acts only on a real change, pushing the new flag to every toggle in both groups.
				if ( m_deactivated != value )
				{
					base.Deactivated = value;

					foreach ( ToggleButton button in m_Hbuttons )
					{
						button.Deactivated = value;
					}

					foreach ( ToggleButton button in m_Vbuttons )
					{
						button.Deactivated = value;
					}

					// SetButtonStates leaves a deactivated button's icon colour alone, so
					// reactivation re-runs it to restore the pressed highlighting.
					if ( m_deactivated == false )
					{
						SetButtonStates();
					}
				}
			}

			get => base.Deactivated;
		}

		private void ThisLayoutCreated()
		{
			string[] hnames = { "halign_left", "halign_centre", "halign_right", "halign_justify" };
			m_Hbuttons = new ToggleButton[hnames.Length];

			for ( int i = 0; i < hnames.Length; i++ )
			{
				// Copied per iteration so each click handler captures its own index instead of the
				// shared loop variable.
				int val = i;
				ToggleButton button = FindGadget<ToggleButton>( hnames[i], true );
				m_Hbuttons[i] = button;

				if ( button != null )
				{
					button.OnButtonClick.DoEveryTime( () => OnButtonClick( true, val ) );
				}
			}

			string[] vnames = { "valign_top", "valign_centre", "valign_bottom" };
			m_Vbuttons = new ToggleButton[vnames.Length];

			for ( int i = 0; i < vnames.Length; i++ )
			{
				int val = i;
				ToggleButton button = FindGadget<ToggleButton>( vnames[i], true );
				m_Vbuttons[i] = button;

				if ( button != null )
				{
					button.OnButtonClick.DoEveryTime( () => OnButtonClick( false, val ) );
				}
			}
		}

		/// <summary>
		/// Writes only the clicked axis and leaves the other byte intact, then refreshes both
		/// button groups.
		/// </summary>
		private void OnButtonClick( bool _horizontal, int _val )
		{
			int oldVal = m_alignVal;

			if ( _horizontal )
			{
				HAlign = _val;
			}
			else
			{
				VAlign = _val;
			}

			SetButtonStates();

			// Also raised while targets differ, so clicking the alignment already shown still
			// applies it to every target even though the packed value is unchanged.
			if ( oldVal != m_alignVal || CurrentState == eInspectorCoalesceState.Differing )
			{
				OnValueChanged.Throw( 
					m_alignVal.ToString() );
			}
		}

		public void ChangeInspectorState( eInspectorCoalesceState _state )
		{
			CurrentState = _state;
		}

		/// <summary>
		/// Example: m_alignVal 258 (0x0102) decodes to HAlign 2 and VAlign 1, which by button order
		/// is right and centre; setting HAlign to 0 then gives 256.
		/// </summary>
		private int HAlign
		{
			get { return m_alignVal & 0xFF; }
			set { m_alignVal = ( m_alignVal & 0xFF00 ) | ( value & 0xFF ); }
		}

		private int VAlign
		{
			get { return ( m_alignVal >> 8 ) & 0xFF; }
			set { m_alignVal = ( m_alignVal & 0xFF ) | ( ( value & 0xFF ) << 8 ); }
		}

		public string ValueToString()
		{
			return m_alignVal.ToString(); 
		}

		public void ValueFromString( string _value )
		{
			int val = 0;
			// A failed parse leaves val at 0, which presses the first button of both groups.
			int.TryParse( _value, out val );
			m_alignVal = val;
			SetButtonStates();
		}

		/// <summary>
		/// Presses only the button whose index equals the decoded alignment, so an out-of-range
		/// value such as 5 presses none in that group.
		/// </summary>
		private void SetButtonStates()
		{
			var horiz = HAlign;
			var vert = VAlign;
			
			for ( int i = 0; i < m_Hbuttons.Length; i++ )
			{
				m_Hbuttons[i].Pressed = i == horiz;
				if ( !m_Hbuttons[i].Deactivated)
				{
					m_Hbuttons[i].IconColour = m_Hbuttons[i].Pressed ? IconColour : StyleManager.DefaultFontIconColour;
				}
			}

			for ( int i = 0; i < m_Vbuttons.Length; i++ )
			{
				m_Vbuttons[i].Pressed = i == vert;
				if ( !m_Vbuttons[i].Deactivated )
				{
					m_Vbuttons[i].IconColour = m_Vbuttons[i].Pressed ? IconColour : StyleManager.DefaultFontIconColour;
				}
			}
		}

		#region IInspector functions

		public bool HookOnValueChanged => true;

		public eInspectorCoalesceState CurrentState { get; set; }

		public bool IsLengthyInputOperation => false;
		public bool BlockShiftShortcuts => false;

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

		#endregion
	}

	////////////////////////////////////// COMBO BOX ////////////////////////////////////////

	public class InspectorValueCombo : ComboBox 
	{
		/// <summary>
		/// Set from style data; each entry becomes one list item when the combo is bound.
		/// </summary>
		[CSS( "values", "combo values array", eCSSMode.Style )]
		public int[] Values { get; set; }

		public InspectorValueCombo()
		{
			AllowInspectableBinding = true;
			StyleName = "inspector_enum";
		}

		/// <summary>
		/// Items are added only on a real bind, because rebinding the same inspectable or binding
		/// while disallowed returns early. They are added before the base binding runs.
		/// </summary>
		public override void BindInspectable( InspectableAttribute _inspectable, bool _recurse = true )
		{
			if ( BoundInspectable == _inspectable )
			{
				return;
			}

			if ( !AllowInspectableBinding )
			{
				return;
			}

			if ( Values != null )
			{
				foreach ( int val in Values )
				{
					Label elem = new Label( val.ToString() );
					elem.Left = GUIMeasurement.NativePixels( 0 );
					SelectionListBox.AddListItem( elem );
				}
			}

			base.BindInspectable( _inspectable, _recurse );
		}
	}

	////////////////////////////////////// VERTICAL RADIO ////////////////////////////////////////

	public class InspectorVerticalRadio : Grid, IInspectorInputGadget, IInspectorRootGadget, IInspectorSearchable
	{
		/// <summary>
		/// m_labels, m_rbuttons and m_enumNames are parallel arrays indexed by enum declaration
		/// position, all created in BindInspectable.
		/// </summary>
		Label[] m_labels;
		RadioButton[] m_rbuttons;

		[CSS( "values", "combo values array", eCSSMode.Style )]
		public int[] Values { get; set; }

		/// <summary>
		/// Holds the selected member name, not its numeric value. Setting a different name
		/// reselects the matching radio and raises OnValueChanged; setting the same name does
		/// nothing.
		/// </summary>
		private string Value
		{
			get
			{
				return m_value;
			}

			set
			{
				if ( value != m_value )
				{
					m_value = value;

					for ( int i = 0; i < m_rbuttons.Length; ++i )
					{
						m_rbuttons[i].Selected = m_enumNames[i] == m_value;
					}

					OnValueChanged.Throw( ValueToString() );
				}
			}
		}
		 
		int[] m_enumValues;
		string[] m_enumNames;
		string m_value = string.Empty;

		protected bool m_bSettingFromBoundProp = false;

		public InspectorVerticalRadio()
		{
			AllowInspectableBinding = true;
			StyleName = "inspector_vertical_radio";
		}

		public override void BindInspectable( InspectableAttribute _inspectable, bool _recurse = true )
		{
			if ( BoundInspectable == _inspectable )
			{
				return;
			}

			if ( !AllowInspectableBinding )
			{
				return;
			}

			// Only enum-typed targets are supported; any other type, or an enum with no members,
			// leaves the gadget unbound and empty.
			System.Type enumType = _inspectable.GetTargetType();
			if ( !enumType.IsEnum )
			{
				return;
			}

			string[] localisedNames = Enum.GetNames( enumType );
			if ( localisedNames.Length == 0 )
			{
				return;
			}

			m_enumNames = localisedNames;

			Array valuesArray = Enum.GetValues( enumType );
			// Cast<int> unboxes each boxed value, which requires the enum's underlying type to be
			// int.
			m_enumValues = valuesArray.Cast<int>().ToArray();

			GridLayout[] colLayout = Enumerable.Repeat( new GridLayout( 1, eGridLayoutMode.Auto ), localisedNames.Length ).ToArray();
			GridRowLayout = colLayout;

			m_labels = new Label[localisedNames.Length];
			m_rbuttons = new RadioButton[localisedNames.Length];

			for ( int i = 0; i < localisedNames.Length; i++ )
			{
				var ename = localisedNames[i];

				// Row i gets the label in column 0 and the radio in column 1; the label's Tag
				// carries the member name.
				m_labels[i] = ListBox.MakeEnumItem( enumType, localisedNames[i] );
				m_labels[i].Tag = ename;

				m_labels[i].HandleMouseEvents = true;

				AddChildGadget( m_labels[i], i, 0 );

				RadioButton rbutton = new RadioButton();
				m_rbuttons[i] = rbutton;

				rbutton.Left = GUIMeasurement.ZeroNativePixels;
				rbutton.Top = null;

				// Lets clicks on the label drive the radio button.
				rbutton.HookMouseEvents( m_labels[i] );

				rbutton.MarginTop = GUIMeasurement.DpiPixels( 4 );
				rbutton.MarginBottom = GUIMeasurement.DpiPixels( 4 );

				AddChildGadget( rbutton, i, 1 );

				// ApplySelection can veto a choice; a vetoed radio is deselected at once and Value
				// is left unchanged.
				rbutton.OnSelected.DoEveryTime(
					() =>
					{
						if ( ApplySelection( ename ) )
						{
							Value = ename;
						}
						else
						{
							rbutton.Selected = false;
						}
					} );
			}

			base.BindInspectable( _inspectable, _recurse );
		}

		protected override void SetFromInspectableProperty( object _value )
		{
			m_bSettingFromBoundProp = true;
			base.SetFromInspectableProperty( _value );
			m_bSettingFromBoundProp = false;
		}

		/// <summary>
		/// Hook for subclasses; the base accepts every selection.
		/// </summary>
		protected virtual bool ApplySelection( string ename )
		{
			return true;
		}

		#region IInspector functions

		public bool HookOnValueChanged => true;

		public eInspectorCoalesceState CurrentState { get; protected set; }

		public bool IsLengthyInputOperation => false;

		public bool BlockShiftShortcuts => false;

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

		/// <summary>
		/// The Differing state tints every radio icon and sets the localised differing tooltip; any
		/// other state resets the tint to white and clears the tooltip. Requires the buttons built
		/// by BindInspectable.
		/// </summary>
		public void ChangeInspectorState( eInspectorCoalesceState _state )
		{
			CurrentState = _state;

			Colour tintColour = Colour.White;
			string tooltip = null;

			if ( _state == eInspectorCoalesceState.Differing )
			{
				tintColour = new Colour( 0xFF43CDFF );
				tooltip = "InspectorGadget_Coalescing_Differ_Tooltip";
			}

			for ( int i = 0; i < m_rbuttons.Length; ++i )
			{
				m_rbuttons[i].IconGadget.ContentColour = tintColour;
				m_rbuttons[i].ToolTipLocalisationCaption = tooltip;
			}
		}

		public void ValueFromString( string _value )
		{
			Value = _value;
		}

		public string ValueToString()
		{
			return Value;
		}

		/// <summary>
		/// Returns null before binding; otherwise returns one element per member label, matched on
		/// its caption.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements
		{
			get
			{
				if ( m_labels == null || !m_labels.Any() )
				{
					return null;
				}

				List<InspectorSearchElement> elements = new List<InspectorSearchElement>( m_labels.Length );
				foreach ( Label label in m_labels )
				{
					elements.Add( new InspectorSearchElement( label, label.Caption ) );
				}

				return elements;
			}
		}

		public bool IsExpanded { get; set; }

		public void SetNameAndTooltip( string _name, string _tooltip )
		{
		}

		public void SetLocalisedNameAndTooltip( string _name, string _tooltip, params string[] _args )
		{
		}

		public bool IsNameGadget( GUIBase _gadget )
		{
			return false;
		}

		#endregion
	}

	////////////////////////////////////// SOUND COMPRESSION METHOD RADIO ////////////////////////////////////////

	public class InspectorSoundCompressionRadio : InspectorVerticalRadio
	{
		/// <summary>
		/// Tracks a single confirmation dialog; the field is cleared when that dialog is destroyed.
		/// </summary>
		ConfirmDialog m_confirmDialog;

		/// <summary>
		/// Vetoes a switch to CompressedAndStreamed when any targeted sound is not yet streamed and
		/// sits outside the project's first audio group, and asks about moving those sounds
		/// instead. Every other choice passes, as does any change made while inspectable changes
		/// are being ignored.
		/// </summary>
		protected override bool ApplySelection( string _ename )
		{
			if ( m_ignoreInspectableChanged )
			{
				return true;
			}

			if ( _ename == eGMSoundCompression.CompressedAndStreamed.ToString() )
			{
				// Lazy query over the invocation targets; it is enumerated again inside the undo
				// action if the user confirms.
				var soundTargets = InspectableInvocationTargets.OfType<GMSound>();

				GMAudioGroup defaultAudioGroupId = ProjectManager.Current.AudioGroups.FirstOrDefault();

				if ( soundTargets.Any( _snd => _snd.compression != eGMSoundCompression.CompressedAndStreamed && _snd.audioGroupId != defaultAudioGroupId ) )
				{
					// Closes any earlier dialog so only one is open.
					m_confirmDialog?.Destroy();

					m_confirmDialog = ConfirmDialog.ShowDialog( "YesNoDialog", _result =>
					{
						if ( _result == ConfirmDialog.eResult.Yes )
						{
							// On Yes, every targeted sound is set to streamed and moved to the
							// default group as one undoable step.
							UndoManager.DoUndoableAction( "Inspector: " + BoundInspectable.LocalisedName + " altered", soundTargets, () =>
							{
								foreach ( var sound in soundTargets )
								{
									sound.compression = eGMSoundCompression.CompressedAndStreamed;
									sound.audioGroupId = defaultAudioGroupId;
								}
							} );
						}
					}, "SoundEditor_StreamedAudioGroupWarning", "Dialog_Warning" );

					m_confirmDialog.Owner = FindOwnerModule();

					m_confirmDialog.OnDestroyed.DoEveryTime(
						( _g ) =>
						{
							// Clears the field only if the destroyed dialog is still the tracked
							// one, so a newer dialog that replaced it stays tracked.
							if ( _g == m_confirmDialog )
							{
								m_confirmDialog = null;
							}
						} );

					// Returning false deselects the clicked radio; the change is applied only if
					// Yes is chosen.
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The dialog is destroyed together with the radio so it cannot outlive it.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			m_confirmDialog?.Destroy();
		}
	}

	////////////////////////////////////// FIELD PANEL ////////////////////////////////////////

	public class InspectorFieldPanel : Grid, IInspectorSearchable
	{
		/// <summary>
		/// Only one of m_label and m_icon is created, depending on whether an icon style name is
		/// passed.
		/// </summary>
		Label m_label;
		Image m_icon;

		public Label Label => m_label;

		/// <summary>
		/// When the panel was built with an icon there is no label, so the getter returns null and
		/// the setter does nothing.
		/// </summary>
		public string LocalisedFieldCaption
		{
			get
			{
				return m_label?.LocalisationCaption;
			}
			set
			{
				if ( m_label != null )
				m_label.LocalisationCaption = value;
			}
		}

		/// <summary>
		/// First child of cell (0, 1), the cell that holds the property's editor gadget.
		/// </summary>
		public GUIBase ContentGadget => RetrieveGridCell( 0, 1 )?.ChildGadgets?.FirstOrDefault();

		public string PropertyName =>  ContentGadget?.BoundInspectable?.AttachedProperty?.Name;


		public InspectorFieldPanel( string _styleName = null, string _iconStyleName = null )
		{
			StyleName = _styleName ?? ( "inspector_field_panel" );
			// Column 0 sizes to its caption or icon; column 1 takes the remaining width.
			GridColumnLayout = new[] { new GridLayout( 1f, eGridLayoutMode.Auto ), new GridLayout( 1f, eGridLayoutMode.RemainderProportion ) };

			var marginheight = 2;

			if ( !String.IsNullOrEmpty( _iconStyleName ) )
			{
				m_icon = new Image();
				m_icon.StyleName = _iconStyleName;
				m_icon.Left = GUIMeasurement.DpiPixels( marginheight );
				AddChildGadget( m_icon, 0, 0 );
			}
			else
			{
				m_label = new Label();
				m_label.Left = GUIMeasurement.DpiPixels( marginheight );
				AddChildGadget( m_label, 0, 0 );
			}



			// Debug tinting of the two cells, applied only when the panel test-colour flag is on.
			if ( LabeledInspectorPanel.bTestColour )
			{
				this[0, 0].ContentColour = new Colour( 0x40FF0000 );
				this[1, 0].ContentColour = new Colour( 0x4000FFFF );
			}
		}

		/// <summary>
		/// Fixes the header column at 44 DPI pixels and right-aligns the given gadget inside the
		/// header cell, beside the caption or icon.
		/// </summary>
		public void AddInsertGadget( GUIBase _g )
		{
			GridColumnLayout[0] = new GridLayout( 44, eGridLayoutMode.DpiPixel );
			var label = RetrieveGridCell( 0, 0 );
			_g.Right = GUIMeasurement.NativePixels( 0 );
			label.AddChildGadget( _g );
		}

		/// <summary>
		/// Searchable text is the caption plus, for a plain input editor, its current value string.
		/// Editors that are themselves searchable are skipped so their elements are not listed
		/// twice.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements
		{
			get
			{
				List<InspectorSearchElement> elements = new List<InspectorSearchElement>();
				if ( Label != null )
				{
					elements.Add( new InspectorSearchElement( Label, Label.Caption ) );
				}

				var contentGadget = ContentGadget;
				if ( contentGadget is IInputGadget input && !( contentGadget is IInspectorSearchable ) )
				{
					elements.Add( new InspectorSearchElement( contentGadget, input.ValueToString() ) );
				}

				return elements;
			}
		}
	}
}
