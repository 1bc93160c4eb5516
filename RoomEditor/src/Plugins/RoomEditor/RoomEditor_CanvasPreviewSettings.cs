/*
 * Holds the room editor's UI-canvas preview settings (on/off, clipping, offset, canvas size and a
 * size preset) and a popup gadget that edits them. The size actually used for layout comes from
 * GetPreset, which takes it from a fixed table, the bound room's size, or the custom
 * CanvasW/CanvasH. OffsetX, Clip and PreviewEnabled raise OnSettingsChange through their setters;
 * the plain fields do not. Undo works in pairs: BeginUndoAction snapshots the state before an
 * edit, and EndUndoAction snapshots it afterwards and registers both snapshots with UndoManager.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using static SolbeTec.IDE;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.RoomEditor
{
	public class RoomUICanvasPreviewSettings
	{
		public delegate void PreviewSettingsChange(RoomUICanvasPreviewSettings _settings);
		/// <summary>
		/// Indexed by casting an ePresets value to int, so entries must stay in the same order as
		/// the enum; the Custom and Room sizes of 0 are always replaced in GetPreset.
		/// </summary>
		static PresetDef[] defaultPresets = new PresetDef[]
		{
			new PresetDef( "UIPreset_Custom" ,  0, 0 ),
			new PresetDef( "UIPreset_Room" ,  0, 0 ),
			new PresetDef( "UIPreset_SD" , 1280, 720 ),
			new PresetDef( "UIPreset_HD" , 1920, 1080 ),
			new PresetDef( "UIPreset_4K" , 3840, 2160 )
		};
		public enum ePresets
		{
			Custom,
			Room,
			SD,
			HD,
			FourK,
			/// <summary>
			/// Count is not a preset; it only bounds loops such as the combo fill in the gadget's
			/// Setup.
			/// </summary>
			Count
		}
		public ePresets PresetSetting = ePresets.Room;

		private int _offsetX;
		/// <summary>
		/// Unlike OffsetX, writing this public field or the canvas size fields below raises no
		/// OnSettingsChange.
		/// </summary>
		public int OffsetY;
		// _canvasW and _canvasH deliberately not exposed with backing variables.
		public int CanvasW;
		public int CanvasH;
		public WeakEventStruct<PreviewSettingsChange> OnSettingsChange = new WeakEventStruct<PreviewSettingsChange>();
		private bool mPreviewEnabled;
		private bool mClip = true;
		/// <summary>
		/// Static, so all instances share one pending action; a second BeginUndoAction before
		/// EndUndoAction replaces the first snapshot.
		/// </summary>
		private static PreviewSettingsUndoAction mUndoAction;

		public RoomUICanvasPreviewSettings()
		{
		}

		/// <summary>
		/// Used as an undo snapshot: copies the offsets, canvas size and preset, while Clip and
		/// PreviewEnabled keep their defaults.
		/// </summary>
		public RoomUICanvasPreviewSettings(RoomUICanvasPreviewSettings _ps )
		{
			OffsetX = _ps.OffsetX;
			OffsetY = _ps.OffsetY;
			CanvasW = _ps.CanvasW;
			CanvasH = _ps.CanvasH;
			PresetSetting = _ps.PresetSetting;
		}

		public int OffsetX
		{
			get
			{
				return _offsetX;
			}
			set
			{
				// Setting the same value again raises no event, so listeners only hear about real
				// changes.
				if( value != _offsetX )
				{
					_offsetX = value;
					Throw_Change();
				}
			}
		}

		public bool Clip
		{
			get
			{
				return mClip;
			}
			set
			{
				if( value != mClip )
				{
					mClip = value;
					Throw_Change();
				}
			}
		}

		public bool PreviewEnabled
		{
			get
			{
				return mPreviewEnabled;
			}
			set
			{
				if( value != mPreviewEnabled )
				{
					mPreviewEnabled = value;
					Throw_Change();
				}
			}
		}

		void Throw_Change()
		{
			OnSettingsChange.Throw( this );
		}

		public rect GetLayoutRect( GMRoom _room )
		{
			var preset = GetPreset( _room );
			return new rect( (float)OffsetX, OffsetY, preset.W, preset.H );
		}

		public PresetDef GetPreset( GMRoom _room )
		{
			return GetPreset( PresetSetting, _room );
		}

		/// <summary>
		/// Copies the table entry so that writing W/H on the result never alters the shared
		/// defaults. Example: HD gives 1920x1080; Room with a 1366x768 room gives 1366x768; Custom
		/// gives CanvasW/CanvasH, which stay 0 until set.
		/// </summary>
		public PresetDef GetPreset( ePresets _preset, GMRoom _room )
		{
			PresetDef def = new PresetDef( defaultPresets[ (int)_preset ] );
			if( _preset == ePresets.Room )
			{
				def.W = _room.roomSettings.Width;
				def.H = _room.roomSettings.Height;
			}
			else if( _preset == ePresets.Custom )
			{
				def.W = CanvasW;
				def.H = CanvasH;
			}
			return def;
		}
		
		internal void SaveToXml( XmlDocument _xmlDoc, XmlElement _root )
		{
			XmlElement previewEl = _xmlDoc.CreateElement( "UIPreview" );

			// Values are written as their ToString forms, so the preset is stored by enum name
			// (for example "FourK") and LoadFromXml parses them back by name.
			previewEl.SetAttribute( "enabled" , PreviewEnabled.ToString() );
			previewEl.SetAttribute( "preset" , PresetSetting.ToString() );
			previewEl.SetAttribute( "clip" , Clip.ToString() );
			previewEl.SetAttribute( "x" , OffsetX.ToString() );
			previewEl.SetAttribute( "y" , OffsetY.ToString() );
			// The custom size is written only when both dimensions are positive, so an unset
			// canvas leaves out the w and h attributes.
			if( CanvasW > 0 && CanvasH > 0 )
			{
				previewEl.SetAttribute( "w" , CanvasW.ToString() );
				previewEl.SetAttribute( "h" , CanvasH.ToString() );
			}
			
			_root.AppendChild( previewEl );
		}

		internal void LoadFromXml( XmlElement xml )
		{
			// If there is no UIPreview child, nothing changes at all.
			if( xml.SelectSingleNode( "UIPreview" ) is XmlElement settingsNode )
			{
				// PreviewEnabled is set on this instance, while every other value goes to the
				// module-wide settings object.
				var uicSettings = RoomEditorModule.UICanvasPreviewSettings;
				string enabledStr = settingsNode.GetAttribute( "enabled" );
				string presetStr = settingsNode.GetAttribute( "preset" );
				string clipStr = settingsNode.GetAttribute( "clip" );
				string xStr = settingsNode.GetAttribute( "x" );
				string yStr = settingsNode.GetAttribute( "y" );
				string wStr = settingsNode.GetAttribute( "w" );
				string hStr = settingsNode.GetAttribute( "h" );

				// An attribute that is missing comes back as an empty string, fails TryParse, and
				// leaves the current value unchanged.
				if( bool.TryParse( enabledStr , out bool enabled ) )
					PreviewEnabled = enabled;
				if( !String.IsNullOrEmpty( presetStr ) && Enum.TryParse<ePresets>( presetStr , out ePresets preset ) )
					uicSettings.PresetSetting = preset;
				if( bool.TryParse( clipStr , out bool clip ) )
					uicSettings.Clip = clip;
				if( int.TryParse( xStr , out int x ) )
					uicSettings.OffsetX = x;
				if( int.TryParse( yStr , out int y ) )
					uicSettings.OffsetY = y;
				if( int.TryParse( wStr , out int w ) )
					uicSettings.CanvasW = w;
				if( int.TryParse( hStr , out int h ) )
					uicSettings.CanvasH = h;
			}
		}
		/// <summary>
		/// Call this before an edit starts; the snapshot taken here becomes the undo state.
		/// </summary>
		public void BeginUndoAction()
		{
			mUndoAction = new PreviewSettingsUndoAction( this );
		}
		public void EndUndoAction()
		{
			if( mUndoAction != null )
			{
				// The post-edit snapshot is taken between StartUndoableAction and
				// EndUndoableAction, so redo restores the settings exactly as they were when the
				// edit ended.
				Guid newId = UndoManager.StartUndoableAction( "Preview Settings change" , mUndoAction );
				mUndoAction.CompleteUndoableAction();
				UndoManager.EndUndoableAction( newId );
				mUndoAction = null;
			}
		}
		public class PresetDef
		{
			public string Name;
			public int W;
			public int H;
			
			public PresetDef( PresetDef _def )
			{
				Name = _def.Name;
				W = _def.W;
				H = _def.H;
			}
			public PresetDef( string _name , int _w , int _h )
			{
				Name = _name;
				W = _w;
				H = _h;

			}
		}
		/// <summary>
		/// Undo and redo both write back to the live settings object they were created for, not to
		/// a copy.
		/// </summary>
		class PreviewSettingsUndoAction : UserUndoAction
		{
			RoomUICanvasPreviewSettings mSettingsObject;
			RoomUICanvasPreviewSettings mPreState;
			RoomUICanvasPreviewSettings mPostState;

			public PreviewSettingsUndoAction( RoomUICanvasPreviewSettings _ps )
			{
				ActionState = eUndoActionState.Creating;
				UndoAction = Undo;
				RedoAction = Redo;
				mSettingsObject = _ps;
				mPreState = new RoomUICanvasPreviewSettings( _ps );
			}
			void Undo()
			{
				ApplyState( mPreState );
			}
			void Redo()
			{
				ApplyState( mPostState );
			}
			void ApplyState( RoomUICanvasPreviewSettings _state )
			{
				mSettingsObject.CanvasW = _state.CanvasW;
				mSettingsObject.CanvasH = _state.CanvasH;
				// Only OffsetX goes through a property here, so restoring a snapshot raises a
				// change event only when OffsetX differs.
				mSettingsObject.OffsetX = _state.OffsetX;
				mSettingsObject.OffsetY = _state.OffsetY;
				mSettingsObject.PresetSetting = _state.PresetSetting;
			}

			internal void CompleteUndoableAction()
			{
				ActionState = eUndoActionState.Inactive;
				mPostState = new RoomUICanvasPreviewSettings( mSettingsObject );
			}
		}
	}

	public class RoomUICanvasPreviewSettingsGadget : ToolWidget.IToolSettings
	{
		/// <summary>
		/// The name of the layout whose gadgets Setup looks up by name.
		/// </summary>
		public string LayoutName => "RoomUI_CanvasSettings";

		private NumericTextBox mOffsetX;
		private NumericTextBox mOffsetY;
		private NumericTextBox mCanvasW;
		private NumericTextBox mCanvasH;
		private ToggleButton mToggleLandscape;
		private ToggleButton mTogglePortrait;
		private ComboBox mPresetCombo;
		private CheckBox mClipCheck;

		private RoomUICanvasPreviewSettings mSettings;
		/// <summary>
		/// The room is read from the editor each time, so presets follow whatever room is bound at
		/// that moment.
		/// </summary>
		GMRoom Room => mRoomEd.BoundRoom;
		private RoomEditor_Room mRoomEd;
		private PopupWindow mPopupParent;
		// Track focus to enable click anywhere to close plugin.
		SystemWeakEventRegistration<PostInputEvent> m_registration_TestFocus;

		public RoomUICanvasPreviewSettingsGadget( RoomUICanvasPreviewSettings _settings , RoomEditor_Room _roomEd )
		{
			mSettings = _settings;
			mRoomEd = _roomEd;
		}

		public void Setup( GUIBase _gadget , ToolWidget.SettingsPopup _parent )
		{
			GUIBase canvasSettings = _gadget;
			mOffsetX = canvasSettings.FindGadget<NumericTextBox>( "offset_x" );
			mOffsetY = canvasSettings.FindGadget<NumericTextBox>( "offset_y" );
			mPresetCombo = canvasSettings.FindGadget<ComboBox>( "preset_combo" );
			mCanvasW = canvasSettings.FindGadget<NumericTextBox>( "canvas_w" );
			mCanvasH = canvasSettings.FindGadget<NumericTextBox>( "canvas_h" );
			mToggleLandscape = canvasSettings.FindGadget<ToggleButton>( "toggle_landscape" );
			mTogglePortrait = canvasSettings.FindGadget<ToggleButton>( "toggle_portrait" );
			mClipCheck = canvasSettings.FindGadget<CheckBox>( "checkbox_clip" );

			// Set up presets
			mPresetCombo.RemoveAllItems();
			// Items are added in enum order, so a list index equals the ePresets value; both the
			// SelectListItem casts and the cast in the selection handler depend on this.
			for( RoomUICanvasPreviewSettings.ePresets preset = RoomUICanvasPreviewSettings.ePresets.Custom;
				preset < RoomUICanvasPreviewSettings.ePresets.Count;
				++preset )
			{
				Label labelGadget = MakePresetLabel( preset );
				mPresetCombo.SelectionListBox.AddListItem( labelGadget );
			}

			mPresetCombo.SelectionListBox.SelectListItem( (int)mSettings.PresetSetting );
			mOffsetX.Value = (float)mSettings.OffsetX;
			mOffsetY.Value = (float)mSettings.OffsetY;
			// The size boxes show the resolved preset size, not just CanvasW/CanvasH, so Room or
			// HD show their real dimensions.
			var preset_ = mSettings.GetPreset( Room );
			mCanvasW.Value = (float)preset_.W;
			mCanvasH.Value = (float)preset_.H;
			mClipCheck.Checked = mSettings.Clip;
			UpdateToggles();

			mOffsetX.OnValueChanged.DoEveryTime( ( string _strVal ) =>
			{
				mSettings.OffsetX = (int)mOffsetX.Value;
			} );
			mOffsetY.OnValueChanged.DoEveryTime( ( string _strVal ) =>
			{
				mSettings.OffsetY = (int)mOffsetY.Value;
			} );
			mCanvasW.OnValueChanged.DoEveryTime( ( string _strVal ) =>
			{
				// Editing either dimension stores both values and switches the preset to Custom,
				// because the size no longer matches a fixed preset.
				mSettings.CanvasW = (int)mCanvasW.Value;
				mSettings.CanvasH = (int)mCanvasH.Value;
				if( mSettings.PresetSetting != RoomUICanvasPreviewSettings.ePresets.Custom )
				{
					mSettings.PresetSetting = RoomUICanvasPreviewSettings.ePresets.Custom;
					mPresetCombo.SelectionListBox.SelectListItem( (int)mSettings.PresetSetting );
				}
				UpdateToggles();
			} );
			mCanvasH.OnValueChanged.DoEveryTime( ( string _strVal ) =>
			{
				mSettings.CanvasW = (int)mCanvasW.Value;
				mSettings.CanvasH = (int)mCanvasH.Value;
				if( mSettings.PresetSetting != RoomUICanvasPreviewSettings.ePresets.Custom )
				{
					mSettings.PresetSetting = RoomUICanvasPreviewSettings.ePresets.Custom;
					mPresetCombo.SelectionListBox.SelectListItem( (int)mSettings.PresetSetting );
				}
				UpdateToggles();
			} );

			mPresetCombo.SelectionListBox.OnValueChanged.DoEveryTime( ( string _strValue ) =>
			{
				// Casts the selected index straight back to the enum, using the index-to-preset
				// order set up above.
				RoomUICanvasPreviewSettings.ePresets _preset = (RoomUICanvasPreviewSettings.ePresets)mPresetCombo.GetSelectedItemIndex();
				if( ( _preset == RoomUICanvasPreviewSettings.ePresets.Custom && mSettings.CanvasW <= 0 ) || mSettings.CanvasH <= 0 )
				{
					mSettings.CanvasW = (int)mCanvasW.Value;
					mSettings.CanvasH = (int)mCanvasH.Value;
				}
				mSettings.PresetSetting = _preset;
				// After the switch, the boxes are refilled from the new preset; for Custom this
				// shows the stored CanvasW/CanvasH.
				RoomUICanvasPreviewSettings.PresetDef def = mSettings.GetPreset( Room);
				mCanvasW.Value = (float)def.W;
				mCanvasH.Value = (float)def.H;
				UpdateToggles();
			} );

			mToggleLandscape.OnButtonClick.DoEveryTime( () => { ToggleLandscape( true ); } );
			mTogglePortrait.OnButtonClick.DoEveryTime( () => { ToggleLandscape( false ); } );

			mClipCheck.OnUpdated.DoEveryTime( ( bool _checked ) =>
			{
				mSettings.Clip = _checked;
			} );

			mPopupParent = _parent;
			// Closing on focus loss is turned off here; TestFocus does it instead, so that opening
			// the preset dropdown does not count as leaving the popup.
			mPopupParent.CloseOnFocusLost = false;
			m_registration_TestFocus = SolbeTec.GUI.WindowManager.OnPostInput.DoEveryTime( TestFocus );
			mPopupParent.OnDestroyed.DoEveryTime( ( GUIBase _g ) =>
			{
				// Removing the input hook when the popup is destroyed stops TestFocus from running
				// on a popup that no longer exists.
				m_registration_TestFocus?.Remove();
			} );
		}

		/// <summary>
		/// Swaps width and height only when the current orientation differs from the requested one.
		/// Example: 1280x720 with portrait requested becomes 720x1280 and the preset becomes
		/// Custom; landscape requested on 1280x720 changes nothing.
		/// </summary>
		private void ToggleLandscape( bool _landscape )
		{
			int width = (int)mCanvasW.Value;
			int height = (int)mCanvasH.Value;
			if( ( _landscape && height > width ) || ( !_landscape && width > height ) )
			{
				// Flip
				mSettings.CanvasW = height;
				mSettings.CanvasH = width;
				mCanvasW.Value = mSettings.CanvasW;
				mCanvasH.Value = mSettings.CanvasH;
				mSettings.PresetSetting = RoomUICanvasPreviewSettings.ePresets.Custom;
				mPresetCombo.SelectionListBox.SelectListItem( (int)mSettings.PresetSetting );
			}
			UpdateToggles();
		}

		private void UpdateToggles()
		{
			int width = (int)mCanvasW.Value;
			int height = (int)mCanvasH.Value;
			// A square canvas is neither landscape nor portrait, so both toggles are disabled;
			// otherwise only the matching toggle is shown pressed.
			if( width == height )
			{
				mToggleLandscape.Deactivated = mTogglePortrait.Deactivated = true;
			}
			else
			{
				mToggleLandscape.Deactivated = mTogglePortrait.Deactivated = false;
				bool landscape = ( width > height );
				mToggleLandscape.Pressed = landscape;
				mTogglePortrait.Pressed = !landscape;
			}
		}

		/// <summary>
		/// Runs after every input event and destroys the popup as soon as the active window is
		/// neither the popup nor the preset combo's dropdown.
		/// </summary>
		private void TestFocus()
		{
			GUIBase activeWindow = SolbeTec.IDE.WindowManager.ActiveWindow;
			if( activeWindow != mPopupParent && activeWindow != mPresetCombo.PopupWindow )
			{
				mPopupParent.Destroy();
			}
		}

		private Label MakePresetLabel( RoomUICanvasPreviewSettings.ePresets _preset )
		{
			var label = new Label() { StyleName = "list_box_enum_label" };
			label.Tag = _preset;
			var def = mSettings.GetPreset( _preset , Room );
			// Uses the localized text when the language table has the key and otherwise shows the
			// key itself.
			string name = ( Language.HasString( def.Name ) ? Language.GetString( def.Name ) : def.Name );
			string caption;
			if( _preset == RoomUICanvasPreviewSettings.ePresets.Custom )
			{
				caption = name;
			}
			else
			{
				// Non-custom presets show their size, for example "<name> 1920 x 1080"; the Room
				// label uses the bound room's size at the time the list is built.
				caption = $"{name} {def.W} x {def.H}";
			}
			label.Caption = caption;
			return label;
		}
		internal void OnSettingsClosed()
		{
		}
		internal void OnSettingsOpened()
		{
		}
	}
}
