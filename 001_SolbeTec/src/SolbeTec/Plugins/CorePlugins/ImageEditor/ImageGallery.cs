/*
 * Drives a timeline strip of sprite frames for either the sprite editor or the image editor. It
 * loads a layout, fills a gallery panel with one gadget per frame of the bound sprite, and keeps a
 * current frame index and a multi-frame selection list in step with those gadgets. A per-tick
 * playback loop moves the selection by elapsed time and playback rate in play-once, loop or
 * ping-pong mode, while two draggable brackets mark a wrapped onion-skin range around the current
 * frame. Frame edits (add, insert, delete, drag, cut, paste) run as undoable actions on the sprite
 * resource, and a static clipboard of copied frames is shared by all gallery instances. Initialise
 * must run before SetResource, because nearly every other method uses the gadgets it looks up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using OpenTK;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.SpriteEditor;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
	/// <summary>
	/// Which constructor built the instance decides which editor field is set, and Initialise, the
	/// delete prompt, drag-and-drop and playback all branch on that.
	/// </summary>
	internal class ImageGallery
	{
		/// <summary>
		/// Each module constructor sets one of these two fields. The package constructor sets
		/// neither, so only the shared gadgets are set up for it.
		/// </summary>
		private ImageEditorModule m_imageEditor;
		private SpriteEditorModule m_spriteEditor;
		
		public ModulePackage ModulePackage { get; set; }


		// public members
		public GMSprite_Controller SpriteResource;
		/// <summary>
		/// Only the package constructor sets this. When it is true, the context menu offers copy
		/// alone, frame gadgets cannot be dragged or deleted, and the speed stepper stays
		/// deactivated.
		/// </summary>
		public bool ReadOnly { get; private set; }

		// layout gadgets
		private ScrollPanel m_layout;
		private ImageGalleryPanel m_galleryPanel;
		private Button m_buttonPlay;
		private Button m_buttonOnion;
		private Button m_buttonLoop;
		private NumericTextBox m_animSpeedStepper;
		private Label m_currentFrameLabel;
		private Label m_spriteNameLabel;
		private ConfirmDialog m_deleteDialog;

		// button icons
		private string m_onionButtonIcon;
		private string m_loopButtonIcon;
		private string m_playButtonIcon;

		public ImageGallery( SpriteEditorModule _module )
		{
			m_spriteEditor = _module;
			ModulePackage = m_spriteEditor.ModulePackage;

			// ms_instanceCount lets OnDestroyed clear the static clipboard once no galleries
			// remain.
			++ms_instanceCount;
		}

		public ImageGallery( ImageEditorModule _module )
		{
			m_imageEditor = _module;
			ModulePackage = m_imageEditor.ModulePackage;

			++ms_instanceCount;
		}

		/// <summary>
		/// No editor module is stored, so Initialise runs neither editor-specific setup and finds
		/// its gadgets in the main layout.
		/// </summary>
		public ImageGallery( ModulePackage _package, bool _readOnly )
		{
			ModulePackage = _package;
			ReadOnly = _readOnly;
		}
		
		/// <summary>
		/// Deactivating unbinds the sprite from the layout and overlay, releases preload
		/// references, removes all frame gadgets and detaches the context menu. It then freezes
		/// playback, speed editing and the frame label. Reactivating does nothing unless
		/// SpriteResource is still set. Passing _setSprite rebinds the sprite through SetResource,
		/// which rebuilds the frame gadgets removed here.
		/// </summary>
		public void Deactivate( bool _deactivate, bool _setSprite )
		{
			if ( _deactivate )
			{
				m_layout.UnbindModelObject();
				if ( m_infoOverlay != null )
					m_infoOverlay.UnbindModelObject();

				ReleasePreloadedImages();
				
				m_galleryPanel.RemoveAllFrames();
				m_frameGadgets.Clear();
				m_animSpeedStepper.Deactivated = true;
				m_contextMenu.DetachFromGadget( m_galleryPanel );

				// prevent gallery frame selection changes from manipulating sprite while its not bound
				FreezeFrames( false, true, false );
			}
			else
			{
				if ( SpriteResource != null )
				{
					if ( _setSprite )
					{
						SetResource( SpriteResource );
					}

					m_contextMenu.AttachToGadget( m_galleryPanel );
					UnfreezeFrames();

					// UnfreezeFrames re-enables the speed stepper, so a read-only gallery has to
					// deactivate it again here.
					if ( ReadOnly )
					{
						ApplyReadOnlyState( false );
					}
					else
					{
						m_animSpeedStepper.Deactivated = false;
					}
				}
			}
		}
		
		// for timeline button panel layout switching
		private void Initialise_ImageEditor()
		{
			// The image editor keeps two button panels: the full-size one from the main layout and
			// a compact one from its own layout. OnLayoutUpdated moves one or the other into
			// m_buttonContainer depending on the height available.
			m_buttonContainer = m_layout.FindGadget( "button_stack_container", true );
			m_maxiButtonPanel = m_layout.FindGadget( "maxi_button_panel", true );

			var miniLayout = ModulePackage.WindowManager.CreateLayout( "TimelineButtonStackMini" );
			m_miniButtonPanel = miniLayout[0] as GUIBase;

			GUIBase container = m_miniButtonPanel;
			m_miniToggleButtons[(int)eButtonFunction.Onion] = container.FindGadget<Button>( "onion_toggle", true );
			m_miniToggleButtons[(int)eButtonFunction.Loop] = container.FindGadget<Button>( "loop_toggle", true );
			m_miniToggleButtons[(int)eButtonFunction.Play] = container.FindGadget<Button>( "play_toggle", true );
			m_miniFunctionButton = container.FindGadget<Button>( "button_function", true );

			for ( int i=0; i < (int)eButtonFunction.ButtonCount; ++i )
			{
				// The copy gives each closure its own index, because all iterations of a for loop
				// share one loop variable. The enum order Onion, Loop, Play maps directly onto the
				// array slots.
				int buttonIndex = i;
				m_miniToggleButtons[i].OnButtonClick += () => MiniToggleClick( buttonIndex );
			}

			m_miniFunctionButton.OnButtonClick += MiniFunctionClick;
			// On mouse-up the pressed look is reset from the loop type: pressed for Loop and
			// PingPong (values above zero), released for PlayOnce. The result is copied to the
			// full-size loop button.
			m_miniFunctionButton.OnMouseUp += delegate( float a, float b, eMouseButtons c )
				{
					if ( m_miniFunction == eButtonFunction.Loop )
					{
						m_miniFunctionButton.Pressed = ( (int)m_loopType > 0 );
						m_buttonLoop.Pressed = m_miniFunctionButton.Pressed;
					}
				};

			m_layout.OnLayoutUpdate += OnLayoutUpdated;


			// info overlay gadgets
			var overlayLayout = ModulePackage.WindowManager.CreateLayout( "TimelineInfoOverlay" );
			// In image editor mode the speed stepper and the frame and name labels come from this
			// overlay instead of the main layout, and SetResource binds the overlay to the sprite
			// as well.
			m_infoOverlay = overlayLayout[0] as GUIBase;

			m_animSpeedStepper = m_infoOverlay.FindGadget<NumericTextBox>( "speed_stepper", true );
			m_currentFrameLabel = m_infoOverlay.FindGadget<Label>( "current_frame_box", true );
			m_spriteNameLabel = m_infoOverlay.FindGadget<Label>( "sprite_name_label", true );


			// onion skin brackets
			for ( int i=0; i < 2; ++i )
			{
				// Index 0 is the left bracket at the start of the range and index 1 the right
				// bracket at the end. The captured ixBracket tells the move and release handlers
				// which bracket is moving. The brackets are children of the gallery panel, so
				// their Left is in panel pixels.
				OnionBracket bracket = new OnionBracket( i==0 ? "onion_bracket_left" : "onion_bracket_right", ModulePackage.WindowManager );
				m_onionBrackets[i] = bracket;
				int ixBracket = i;

				bracket.OnMouseMove += ( _mx, _my, _buttons ) => MoveOnionBracket( _mx, _my, ixBracket );
				bracket.OnMouseUp += ( _mx, _my, _buttons ) => ReleaseOnionBracket( _mx, _my, ixBracket );

				m_galleryPanel.AddChildGadget( bracket, -1 );
				bracket.RequestDisabled = true;     // so it appears after first enable
			}
		}

		/// <summary>
		/// Acts only while a bracket is grabbed, which mouse-down marks by storing
		/// m_relativeMousePos. It shifts the bracket by how far the mouse has moved from the grab
		/// point, then clamps it. Normally the left bracket runs from frame 0 up to the current
		/// frame and the right bracket from the current frame to the last. When the range wraps,
		/// the limits come from the partner's end, so the brackets cannot cross.
		/// </summary>
		private void MoveOnionBracket( float _mx, float _my, int _index )
		{
			OnionBracket bracket = m_onionBrackets[_index];
			if ( bracket.m_relativeMousePos != null )
			{
				bracket.Layout.ConvertRelativePositionToGadgetOrigin( _mx, _my, out _mx, out _my );
				float fLeft = bracket.Left.value + (int)(_mx - bracket.m_relativeMousePos.x);

				int frameCount = ( SpriteResource.hasFrames ) ? SpriteResource.frames.Count : 0;
				int onionStart = m_onionFrameStart;
				int onionEnd = m_onionFrameEnd;

				// Example: 8 frames, current 1, back 2, forward 2 gives start 7 and end 3, so the
				// range is flipped. The left bracket then clamps between frame 4 and frame 7, and
				// the right between frame 1 and frame 6.
				bool bFlipped = (onionStart > onionEnd);
				float fOnionStart = LeftOnionBracketPos( onionStart );
				float fOnionEnd = RightOnionBracketPos( onionEnd );

				if ( _index == 0 )
				{
					float minPos = LeftOnionBracketPos( 0 );
					float maxPos = LeftOnionBracketPos( m_selectedFrameIndex );
					if ( bFlipped )
					{
						minPos = LeftOnionBracketPos( onionEnd+1 );
						if ( m_selectedFrameIndex < onionStart )
							maxPos = LeftOnionBracketPos( frameCount-1 );
					}

					fLeft = MathHelper.Clamp( fLeft, minPos, maxPos );
				}
				else
				{
					float minPos = RightOnionBracketPos( m_selectedFrameIndex );
					float maxPos = RightOnionBracketPos( frameCount-1 );
					if ( bFlipped )
					{
						maxPos = RightOnionBracketPos( onionStart-1 );
						if ( m_selectedFrameIndex > onionEnd )
							minPos = RightOnionBracketPos( 0 );
					}

					fLeft = MathHelper.Clamp( fLeft, minPos, maxPos );
				}

				bracket.Left = new GUIAlignmentInput( fLeft, eGUIAlignmentMode.Pixels, false );
			}
		}

		/// <summary>
		/// On release, the bracket's left edge in panel space is turned into a frame index, then
		/// into a back or forward count relative to the current frame, wrapping negative values by
		/// the frame count. Example: 8 frames, current 1, left bracket dropped on frame 6 gives
		/// back = 1 - 6 + 8 = 3. The clamping setters then rebuild the range and snap both brackets
		/// to frame edges.
		/// </summary>
		private void ReleaseOnionBracket( float _mx, float _my, int _index )
		{
			OnionBracket bracket = m_onionBrackets[_index];
			if ( bracket.m_relativeMousePos != null )
			{
				float bracketLeft = bracket.AbsoluteContentRect.x - m_galleryPanel.Layout.AbsoluteContainingClipRect.x;
				int frame = m_galleryPanel.GetFrameIndex( bracketLeft, 0.0f, bSnapUnderCursor:true );

				if ( _index == 1 )
					--frame;	// we're after the 1st frame of each range but <left> reads the whole end frame

				frame = MathHelper.Clamp( frame, 0, SpriteResource.frameCount - 1 );

				if ( _index == 0 )
				{
					int back = m_selectedFrameIndex - frame;
					if ( back < 0 )
						back += SpriteResource.frameCount;

					OnionFramesBack = back;							
				}
				else
				{
					int forward = frame - m_selectedFrameIndex;
					if ( forward < 0 )
						forward += SpriteResource.frameCount;

					OnionFramesForward = forward;
				}

				bracket.m_relativeMousePos = null;
			}
		}

		private void OnLayoutUpdated( bool _updated, rect _contentArea, rect _clipArea )
		{
			// m_bMiniButtonMode makes the panels swap only when the height crosses
			// MiniButtonHeight, not on every layout pass. Entering mini mode reapplies the chosen
			// mini function so the single button shows it, and frame delete buttons are hidden
			// while space is short.
			float fSwitchHeight = MiniButtonHeight.value;
			if ( !m_bMiniButtonMode && _contentArea.h < fSwitchHeight )
			{
				m_maxiButtonPanel.RemoveFromParent();
				m_buttonContainer.AddChildGadget( m_miniButtonPanel );
				MiniToggleClick( (int)m_miniFunction );

				m_bMiniButtonMode = true;
				m_galleryPanel.ShowDeleteButtons = false;
			}
			else if ( m_bMiniButtonMode && _contentArea.h >= fSwitchHeight )
			{
				m_miniButtonPanel.RemoveFromParent();
				m_buttonContainer.AddChildGadget( m_maxiButtonPanel );

				m_bMiniButtonMode = false;
				m_galleryPanel.ShowDeleteButtons = true;
			}
		}

		/// <summary>
		/// The three mini toggle buttons act like radio buttons that choose what the single mini
		/// function button does. Its icon, toggle flag, pressed state and tooltip are rebuilt from
		/// the current onion, loop and play state. Only the Onion choice keeps the Toggle flag;
		/// Loop and Play get their pressed look and icon set by their own handlers.
		/// </summary>
		private void MiniToggleClick( int _buttonIndex )
		{
			Button button = m_miniToggleButtons[_buttonIndex];

			for ( int i=0; i < (int)eButtonFunction.ButtonCount; ++i )
				m_miniToggleButtons[i].Pressed = ( i == _buttonIndex );

			m_miniFunctionButton.Icon = GetButtonIcon( (eButtonFunction)_buttonIndex );
			m_miniFunctionButton.Flags &= ~eButtonFlags.Toggle;
			m_miniFunctionButton.Pressed = false;

			m_miniFunction = (eButtonFunction)_buttonIndex;
			switch ( m_miniFunction )
			{
			case eButtonFunction.Onion:
				m_miniFunctionButton.Flags |= eButtonFlags.Toggle;
				m_miniFunctionButton.Pressed = m_bOnionSkinning;
				m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonOnion.ToolTipLocalisationCaption;
				break;				
			case eButtonFunction.Loop:
				m_miniFunctionButton.Icon = GetLoopIcon( m_loopType );
				m_miniFunctionButton.Pressed = ( (int)m_loopType > 0 );
				m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonLoop.ToolTipLocalisationCaption;
				break;
			case eButtonFunction.Play:
				m_miniFunctionButton.Icon = GetPlayIcon( m_bPlaying );
				m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonPlay.ToolTipLocalisationCaption;
				break;
			}
		}

		/// <summary>
		/// Calls the same handlers as the full-size buttons, so both panels act on one shared
		/// state.
		/// </summary>
		private void MiniFunctionClick()
		{
			switch ( m_miniFunction )
			{
			case eButtonFunction.Onion:
				OnionButtonClickEvent();
				break;			
			case eButtonFunction.Loop:
				LoopButtonClickEvent();
				break;
			case eButtonFunction.Play:
				PlayButtonClickEvent();
				break;
			}
		}
		// ~image editor onlycode
		
		// for sprite editor designer
		private void Initialise_SpriteEditor()
		{
			// In sprite editor mode these gadgets sit in the main layout, and the sprite name
			// label is hidden.
			m_animSpeedStepper = m_layout.FindGadget<NumericTextBox>( "speed_stepper", true );
			m_currentFrameLabel = m_layout.FindGadget<Label>( "current_frame_box", true );
			m_spriteNameLabel = m_layout.FindGadget<Label>( "sprite_name_label", true );
			m_spriteNameLabel.RequestDisabled = true;
		}

		// used by both editor types
		private void ApplyReadOnlyState( bool _removeSpriteLabel )
		{
			// The null-coalescing lookups let this run after either editor setup, or after neither
			// when the package constructor was used. Frames are frozen with animation still
			// allowed, so a read-only gallery can play but cannot edit frames or change the speed
			// type.
			m_animSpeedStepper = m_animSpeedStepper ?? m_layout.FindGadget<NumericTextBox>( "speed_stepper", true );
			m_currentFrameLabel = m_currentFrameLabel ?? m_layout.FindGadget<Label>( "current_frame_box", true );
			m_spriteNameLabel = m_spriteNameLabel ?? m_layout.FindGadget<Label>( "sprite_name_label", true );
			
			if ( _removeSpriteLabel )
				m_spriteNameLabel.RequestDisabled = true;

			m_animSpeedStepper.Deactivated = true;

			FreezeFrames( true, false, false );
		}


		/// <summary>
		/// Creates the named layout, whose first gadget must be a ScrollPanel, and adds it to
		/// _parent. It then finds the shared gadgets, runs the editor-specific setup, wires the
		/// button and drag-and-drop handlers, loads the default loop type from preferences and
		/// builds the context menu.
		/// </summary>
		public void Initialise(GUIBase _parent, string _layoutName)
		{
			// image editor settings
			StyleManager.Set( this, "image_gallery_settings" );

			var list = ModulePackage.WindowManager.CreateLayout( _layoutName );
			m_layout = list[0] as ScrollPanel;
			Debug.Assert( m_layout != null );
			_parent.AddGadget(m_layout);
			m_layout.OnDestroyed += OnDestroyed;

			// getting gadgets from the layout
			m_galleryPanel = m_layout.FindGadget<ImageGalleryPanel>( "gallery_panel", true );
			m_galleryPanel.ImageGallery = this;
			
			m_buttonPlay = m_layout.FindGadget<Button>( "button_play", true );
			m_buttonOnion = m_layout.FindGadget<Button>( "button_onion", true );	// display for read-only
			m_buttonLoop = m_layout.FindGadget<Button>( "button_pingpong", true );	// display for read-only


			// This must run before ApplyReadOnlyState. In image editor mode the stepper and labels
			// live on the overlay, and the null-coalescing lookups there would otherwise search
			// the main layout.
			if ( m_imageEditor != null )
				Initialise_ImageEditor();
			else if ( m_spriteEditor != null )
				Initialise_SpriteEditor();

			if ( ReadOnly )
				ApplyReadOnlyState( (m_imageEditor == null) );


			// sprite anim speed content
			m_animSpeedStepper.DisableBoundUndoAction = true;

			m_buttonPlay.OnButtonClick += PlayButtonClickEvent;
			m_buttonLoop.OnButtonClick += LoopButtonClickEvent;
			// Resets the loop button's pressed look on mouse-up from the loop type, as the mini
			// button does.
			m_buttonLoop.OnMouseUp += delegate(float a, float b, eMouseButtons c) { m_buttonLoop.Pressed = ( (int)m_loopType > 0 ); };
			// The layout's own icons are kept so play and loop can switch back to them after
			// showing the pause or ping-pong icon.
			m_playButtonIcon = m_buttonPlay.Icon;
			m_loopButtonIcon = m_buttonLoop.Icon;

			// onion skin button style cascades to onion skin overlay brackets
			if ( m_buttonOnion != null )
			{
				m_buttonOnion.OnButtonClick += OnionButtonClickEvent;
				m_onionButtonIcon = m_buttonOnion.Icon;
			}

			// apply defaults
			ImageEditorSettings settings = PreferencesManager.Get<ImageEditorSettings>();
			if ( settings != null )
			{
				// The stored preference is cast straight to eLoopType: 0 is PlayOnce, 1 Loop, 2
				// PingPong.
				m_loopType = (eLoopType)settings.AnimLoopDefault;
				m_buttonLoop.Icon = GetLoopIcon( m_loopType );
				m_buttonLoop.Pressed = ( (int)m_loopType > 0 );
			}


			// settings for gallery panel
			m_galleryPanel.AddFrameButton.OnButtonClick += AddFrame;
			m_galleryPanel.OnOSDnd += OnOSDndEvent;

			// others
			m_currentFrameLabel.LocalisationArguments = new string[] { "0", "1" };
			
			// context menu
			CreateContextMenu();
		}

		/// <summary>
		/// Runs when the layout is destroyed. It releases preload references and, once the instance
		/// count reaches zero or below, drops the shared clipboard and its source sprite.
		/// </summary>
		private void OnDestroyed( GUIBase _g )
		{
			ReleasePreloadedImages();
		
			--ms_instanceCount;
			if ( ms_instanceCount <= 0 )
			{
				ms_copySpriteSource = null;
				ms_copiedFrames = null;
			}
		}

		/// <summary>
		/// Dropped files are accepted only for an editable, Regular-type sprite, and only when
		/// every file has a supported image extension or ends in .swf or .json. Accepted files go
		/// to whichever editor module owns the gallery. Otherwise a message dialog reports the
		/// invalid format, using the group caption when more than one file was dropped.
		/// </summary>
		private void OnOSDndEvent( OpenTK.eOSDndEventType _type, float _mousex, float _mousey, List<string> _filenames )
		{
			if ( ReadOnly || SpriteResource.type != eGMSpriteType.Regular )
				return;

			if ( _type == eOSDndEventType.Drop )
			{
				if ( _filenames != null &&
					_filenames.All( _f => TelvoTia.HasSupportedExtension( _f ) 
										|| _f.EndsWith( ".swf" ) 
										|| _f.EndsWith( ".json" )
						) )
				{
					if ( m_spriteEditor != null )
						m_spriteEditor.AddImageFiles( _filenames );
					else if ( m_imageEditor != null )
						m_imageEditor.AddImageFiles( _filenames );
				}
				else
				{
					string captionInvalidExtension = ( _filenames != null && _filenames.Count > 1 ) ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
					ConfirmDialog.ShowDialog( "MessageDialog", null, captionInvalidExtension, "SpriteEditor_InvalidFileFormat_Title", null, true );
				}
			}
		}
		#region Freeze / Unfreeze

		/// <summary>
		/// Setting m_freezeFrames makes add, insert, cut, paste and delete return early, and the
		/// panel is told to freeze its frames too. The flags choose what else is locked: the play
		/// and loop buttons, the current-frame label and its container, and the playback speed type
		/// gadget.
		/// </summary>
		public void FreezeFrames( bool _allowAnimate, bool _removeFrameLabel, bool _allowSetSpeed )
		{
			m_freezeFrames = true;

			if ( !_allowAnimate )
			{
				m_buttonPlay.Deactivated = true;
				m_buttonLoop.Deactivated = true;
			}

			if ( _removeFrameLabel )
			{
				m_currentFrameLabel.RequestDisabled = true;
				GUIBase labelContainer = m_layout.FindGadget( "current_frame_label", true );
				if ( labelContainer != null )
					labelContainer.RequestDisabled = true;
			}

			if ( !_allowSetSpeed )
			{
				GUIBase playbackSpeedType = m_layout.FindGadget("playbackSpeedType", true);
				if ( playbackSpeedType != null )
					playbackSpeedType.Deactivated = true;
			}

			m_galleryPanel.FreezeFrames = true;
		}

		/// <summary>
		/// Re-enables everything FreezeFrames can lock, including the speed stepper, whatever flags
		/// the freeze used.
		/// </summary>
		public void UnfreezeFrames()
		{
			m_freezeFrames = false;
			m_buttonPlay.Deactivated = false;
			m_buttonLoop.Deactivated = false;
			m_animSpeedStepper.Deactivated = false;
			m_currentFrameLabel.RequestDisabled = false;
			
			GUIBase playbackSpeedType = m_layout.FindGadget("playbackSpeedType", true);
			if ( playbackSpeedType != null )
				playbackSpeedType.Deactivated = false;

			GUIBase labelContainer = m_layout.FindGadget("current_frame_label", true);
			if ( labelContainer != null )
				labelContainer.RequestDisabled = false;
			
			m_galleryPanel.FreezeFrames = false;
		}

		/// <summary>
		/// Read-only galleries get only the copy entry. The menu is attached to the panel here and
		/// to each frame gadget in CreateFrameGadgets. Opening the menu while playing pauses
		/// playback.
		/// </summary>
		private void CreateContextMenu()
		{
			ContextMenu menu = new ContextMenu();

			if ( !ReadOnly )
			{
				menu.AddLocalisedEntry( "ImageEditor_AddFrame", string.Empty, "${add_frame}", AddFrame );
				menu.AddLocalisedEntry( "ImageEditor_InsertFrame", string.Empty, "${insert_frame}", InsertFrame );
				menu.AddLocalisedEntry( "ImageEditor_Cut", string.Empty, "${edit_cut}", CutSelectedFrames );
			}

			menu.AddLocalisedEntry( "SpriteEditor_ContextMenu_Copy", string.Empty, "${edit_copy}", CopySelectedFrames );
			
			if ( !ReadOnly )
			{
				menu.AddLocalisedEntry( "SpriteEditor_ContextMenu_Paste", string.Empty, "${edit_paste}", PasteFrames );
				menu.AddLocalisedEntry( "ImageEditor_DeleteFrames", string.Empty, "${delete_frames}", DeleteFrames );
			}

			menu.AttachToGadget( m_galleryPanel );
			m_contextMenu = menu;

			m_contextMenu.OnActiveStateChange += delegate( bool _active )
				{
					if ( _active && m_bPlaying )
						TogglePlayButton();
				};

		}
		#endregion

		#region Bitmaps

		/// <summary>
		/// Returns the selected layer's bitmap for the current frame from the image editor's image
		/// data, or null when that frame is missing. Needs an image editor module.
		/// </summary>
		public Bitmap32 GetTargetBitmap()
		{
			int targetLayer = m_imageEditor.LayerView.SelectedLayerIndex;
			ImageFrame frame = m_imageEditor.ImageManager.GetFrame( m_selectedFrameIndex );
			if ( frame != null )
				return frame.GetLayerBitmap( targetLayer );

			return null;
		}

		/// <summary>
		/// Returns one bitmap per selected frame, in selection order, for the selected layer. A
		/// negative layer index gives an empty list.
		/// </summary>
		public List<Bitmap32> GetTargetBitmaps()
		{
			Debug.Assert( m_imageEditor != null );  // editor only thing
			
			List<Bitmap32> bitmaps = new List<Bitmap32>();
			
			int targetLayer = m_imageEditor.LayerView.SelectedLayerIndex;
			if ( targetLayer >= 0 )
			{
				foreach ( int frameIndex in m_selectedFrames )
				{
					Bitmap32 bitmap = m_imageEditor.ImageManager.GetFrame( frameIndex ).GetLayerBitmap( targetLayer );
					bitmaps.Add( bitmap );
				}
			}

			return bitmaps;
		}
		#endregion

		#region Frame Display

		/// <summary>
		/// Gadgets are kept in sprite frame order. Indices here, in m_selectedFrames and in the
		/// sprite's frame list must match, and RefreshFrames restores that by rebuilding.
		/// </summary>
		private List<GalleryFrame> m_frameGadgets = new List<GalleryFrame>();
		/// <summary>
		/// -1 means no frame is current.
		/// </summary>
		private int m_selectedFrameIndex = -1;
		private Guid m_selectedFrameId = Guid.Empty; // for detecting loss of selection if sprite externally modified
		/// <summary>
		/// The highlighted set. It can hold frames other than the current one, and the current
		/// index is not always in it.
		/// </summary>
		private List<int> m_selectedFrames = new List<int>();

		/// <summary>
		/// Images still loading when the sprite was bound, each holding a reference until
		/// ReleasePreloadedImages.
		/// </summary>
		private List<ImageRef> m_imagePreloadList = new List<ImageRef>();

		/// <summary>
		/// Loads each frame's composite image and keeps a reference to any that are not yet loaded,
		/// so they stay resident. Each pending image takes the next slot in fails. When the last
		/// pending load reports, any failures cause a single deferred warning, and the failed
		/// frames are removed from the sprite.
		/// </summary>
		private void PreloadFrameImages()
		{
			ReleasePreloadedImages();
			if ( SpriteResource != null && SpriteResource.hasFrames )
			{
				GMSpriteFrame_Controller[] fails = new GMSpriteFrame_Controller[SpriteResource.frameCount];
				int waitingFor = 0;
				int countDone = 0;
				bool anyFails = false;

				foreach ( var frameResource in SpriteResource.frames )		// frames will still be resident
				{
					var frameImage = ImageManager.Load( frameResource.GetCompositePath() );
					if ( frameImage != null && !frameImage.IsLoaded )	// if cached in an editing image, it'll be ready already
					{
						int arrIndex = waitingFor++;

						m_imagePreloadList.Add( frameImage );

						frameImage.OnLoadResult += delegate( ImageRef _sender, bool _bSuccess, bool _bManualUpdate, irect _dirtyRect )
							{
								if ( !_bSuccess )
								{
									fails[arrIndex] = frameResource;
									anyFails = true;
								}
																
								// Removing the handler inside its own call means each image
								// reports at most once.
								frameImage.OnLoadResult.RemoveThis();
								
								if ( ++countDone == waitingFor )
								{
									if ( anyFails )
									{
										// The handler unsubscribes on its first run, so the
										// warning and frame removal happen once, on the next
										// process tick after loading.
										WindowManager.OnProcess += ( System.TimeSpan _deltatime ) =>
											{
												WindowManager.OnProcess.RemoveThis();

												int countFails = fails.Count( _i => _i != null );
												MessageDialog.ShowWarning(
													"ImageEditor_UnableToLoadFrame",
													"ImageEditor_InvalidSpriteFrame",
													new string[] { SpriteResource.name, countFails.ToString() },
													true, "cloud.Sprite Editor.Confirm Dialogs.Failed To Load Choice" );

												var deleteFrames = SpriteResource.frames;

												foreach( var fail in fails )
												{
													if ( fail != null )
														deleteFrames.Remove( fail );
												}

												SpriteResource.frames = deleteFrames;
											};
									}
								}
							};

						// Balanced by DecRefCount in ReleasePreloadedImages.
						frameImage.IncRefCount();
					}
				}
			}
		}

		/// <summary>
		/// Safe to call repeatedly: the list is emptied, so no reference is released twice.
		/// </summary>
		private void ReleasePreloadedImages()
		{
			foreach ( var frameImage in m_imagePreloadList )
				frameImage.DecRefCount();

			m_imagePreloadList.Clear();
		}

		/// <summary>
		/// Binds the sprite to the layout and overlay, clamps the requested frame to the frame
		/// range and rebuilds all frame gadgets through RefreshFrames. Example: 3 frames with
		/// _frameToSelect 5 selects frame 2. With no frames the value becomes -1, which
		/// RefreshFrames treats as restoring the previous selection before clamping. Handlers are
		/// removed before being added, so repeated calls do not stack them.
		/// </summary>
		public void SetResource( GMSprite_Controller _resource, int _frameToSelect = 0 )
		{
			SpriteResource = _resource;
			m_layout.BindModelObject( SpriteResource );
			if ( m_infoOverlay != null )
				m_infoOverlay.BindModelObject( SpriteResource );


			int frameCount = ( SpriteResource.hasFrames ) ? SpriteResource.frames.Count : 0;
			_frameToSelect = System.Math.Min( _frameToSelect, frameCount - 1 );

			RefreshFrames( _frameToSelect );

			if ( !ReadOnly )
			{
				m_galleryPanel.OnFrameDragged -= FrameDraggedEvent; // remove first to avoid multiple registration
				m_galleryPanel.OnFrameDragged += FrameDraggedEvent;
			}

			// because the callback occurs much later
			if ( m_imageEditor != null )
			{
				m_imageEditor.ImageManager.OnFrameTextureCreated -= ImageLoadedEvent;
				m_imageEditor.ImageManager.OnFrameTextureCreated += ImageLoadedEvent;
			}
			else
			{
				// Without an image editor only frame 0 is redisplayed here; CreateFrameGadgets has
				// already set every frame's texture.
				if ( frameCount > 0 )
				{
					DisplayFrame( _resource.frames[0].GetCompositeImage().GetTexture(), 0 );
				}
			}

			PreloadFrameImages();
		}

		private void ImageLoadedEvent( ImageData _image, int _frame )
		{
			ImageFrame frame = _image.Frames[_frame];
			DisplayFrame( frame.Texture, _frame );
		}

		/// <summary>
		/// When the updated texture belongs to the current frame, reselecting it runs the
		/// SelectedFrame setter again. That scrolls to the frame, refreshes the label and raises
		/// OnFrameSelected.
		/// </summary>
		private void DisplayFrame( SolbeTec.Graphics.TextureRef _tex, int _frame )
		{
			m_galleryPanel.SetFrameTexture( _tex, _frame );
			if ( _frame == m_selectedFrameIndex )
				SetSelectedFrame( _frame );
		}
		#endregion

		#region Playback
		private bool m_bPlaying = false;
		/// <summary>
		/// True after a pause, so the next play continues from the fractional m_animFrame instead
		/// of the current frame. A manual selection while stopped clears it.
		/// </summary>
		private bool m_bResumeAnim = false;
		private bool m_bReversePlayback = false;

		private float m_animFrame = 0.0f;
		/// <summary>
		/// -1, 0 or 1: cycling backward, not cycling, or cycling forward while a bracket key is
		/// held.
		/// </summary>
		private int m_cycleAnim = 0;
		private float m_holdTime = 0.0f;
		/// <summary>
		/// Seconds a bracket key must stay down after a single step before continuous cycling
		/// starts.
		/// </summary>
		private const float kHoldDelay = 0.25f;
		private bool m_bAllowCycleFwd = false;
		private bool m_bAllowCycleBack = false;
		private bool m_freezeFrames = false;
		private eLoopType m_loopType = eLoopType.PlayOnce;

		/// <summary>
		/// Playback rate in frames per second. Speeds given per game frame are multiplied by the
		/// game frame rate; example: 0.5 at 60 game frames per second gives 30.
		/// </summary>
		private float AnimPlaybackRate
		{
			get
			{
				if ( SpriteResource.playbackSpeedType == eAnimSpeedType.FramesPerGameFrame )
					return SpriteResource.playbackSpeed * ResourceManager.GetGameFramesPerSecond();
				else
					return SpriteResource.playbackSpeed;
			}
		}

		/// <summary>
		/// Handles hold-to-cycle for the bracket keys. NextFrame or PreviousFrame arms the matching
		/// allow flag, which stays set only while that key remains down. Holding for kHoldDelay
		/// starts playback in that direction with m_cycleAnim set, and releasing the key stops it.
		/// Example: with 0.1 s ticks, cycling starts on the third held tick, when 0.3 s is reached.
		/// </summary>
		internal void ProcessEvent( System.TimeSpan _deltaTime )
		{
			bool bKeyBack = m_bAllowCycleBack && KeyboardManager.IsKeyDown( OpenTK.Input.Key.BracketLeft );
			bool bKeyFwd = m_bAllowCycleFwd && KeyboardManager.IsKeyDown( OpenTK.Input.Key.BracketRight );

			if ( !bKeyBack )
				m_bAllowCycleBack = false;

			if ( !bKeyFwd )
				m_bAllowCycleFwd = false;

			if ( (m_cycleAnim < 0 && !bKeyBack) ||
				 (m_cycleAnim > 0 && !bKeyFwd) )
			{
				// abort frame cycling keypress has since been released
				CyclePlayback( false );
			}
			else if ( m_cycleAnim == 0 )
			{
				if ( bKeyBack | bKeyFwd )
				{
					// accumulate time for repeat-cycling
					m_holdTime += (float)_deltaTime.TotalSeconds;
					if ( m_holdTime >= kHoldDelay )
						CyclePlayback( true, !bKeyFwd );	// start cycling: force backward playback if the back key is held
				}
				else
				{
					m_holdTime = 0.0f;
				}
			}
		}

		/// <summary>
		/// Wraps from the last frame to frame 0, stops playback and arms forward cycling for
		/// ProcessEvent.
		/// </summary>
		internal void NextFrame()
		{
			int frameCount = SpriteResource.frames.Count;
			if ( frameCount > 0 )
				SetSelectedFrame( (m_selectedFrameIndex + 1) % frameCount );
			
			StopPlayback();
			m_bAllowCycleFwd = true;
		}

		internal void PreviousFrame()
		{
			int frameCount = SpriteResource.frames.Count;
			if ( frameCount > 0 )
			{
				// Example: from frame 0 of 5, steps back to frame 4.
				int kPrev = ( m_selectedFrameIndex > 0 ) ? m_selectedFrameIndex - 1 : frameCount - 1;
				SetSelectedFrame( kPrev );
			}
			
			StopPlayback();
			m_bAllowCycleBack = true;
		}

		/// <summary>
		/// Entry point for clicks. It pauses playback and clamps the index. With _bCheckKeys, Ctrl
		/// toggles the clicked frame in the selection and Shift selects a range from the current
		/// frame; with neither key it selects just the clicked frame. Ctrl never removes the last
		/// remaining frame, and removing the current frame moves the current index to the last
		/// remaining entry.
		/// </summary>
		internal void SelectFrame( int _frameIndex, bool _bCheckKeys = false )
		{
			// ensure just one frame selected
			if ( m_bPlaying )
				TogglePlayButton();

			// clamp within range as gallery frame dragging may permit out-of-range indices
			_frameIndex = MathHelper.Clamp( _frameIndex, 0, m_frameGadgets.Count-1 );

			if ( _bCheckKeys && LaptopCompatibility.IsKeyDown( eModifierKey.Ctrl ) )
			{
				// ctrl + click to add / remove frame
				var selFrames = new List<int>( m_selectedFrames );

				if ( selFrames.Contains( _frameIndex ) )
				{
					if ( selFrames.Count > 1 )
					{
						selFrames.Remove( _frameIndex );
						if ( m_selectedFrameIndex == _frameIndex )
							SelectedFrame = selFrames[selFrames.Count-1];	// select last
					}
				}
				else
				{
					selFrames.Add( _frameIndex );
					SelectedFrame = _frameIndex;
				}

				SetSelectedFrames( selFrames );
			}
			else if ( _bCheckKeys && LaptopCompatibility.IsKeyDown( eModifierKey.Shift ) )
			{
				// shift select frame range
				var selFrames = new List<int>();
				// Example: current frame 6, Shift-click on 2 selects frames 2 to 6 while the
				// current index stays 6.
				int iStart = MathHelper.Clamp( System.Math.Min( _frameIndex, m_selectedFrameIndex ), 0, m_frameGadgets.Count-1 );
				int iEnd = MathHelper.Clamp( System.Math.Max( _frameIndex, m_selectedFrameIndex ), 0, m_frameGadgets.Count-1 );
				
				for ( int i=iStart; i <= iEnd; ++i )
					selFrames.Add( i );

				SetSelectedFrames( selFrames );
			}
			else
			{
				SetSelectedFrame( _frameIndex );
			}
		}

		/// <summary>
		/// Narrows the selection to one frame, or to none for a negative index, then runs the
		/// SelectedFrame setter for its side effects.
		/// </summary>
		public void SetSelectedFrame( int _frameIndex )
		{
			foreach ( GalleryFrame frame in m_frameGadgets )
				frame.Selected = false;

			m_selectedFrames.Clear();

			if ( _frameIndex >= 0 )
				m_selectedFrames.Add( _frameIndex );

			SelectedFrame = _frameIndex;
			m_galleryPanel.FrameSelectionUpdated();
		}

		/// <summary>
		/// Leaves the current index unchanged, so the frame label and onion range stay on the
		/// current frame.
		/// </summary>
		public void SelectAllFrames()
		{
			int frameCount = m_frameGadgets.Count;

			m_selectedFrames.Clear();

			for ( int i=0; i < frameCount; ++i )
			{
				m_selectedFrames.Add( i );
				m_frameGadgets[i].Selected = true;
			}

			m_galleryPanel.FrameSelectionUpdated();
		}

		/// <summary>
		/// Changes only the highlight and m_selectedFrames; the caller moves the current index if
		/// needed. Every index must be valid for m_frameGadgets.
		/// </summary>
		internal void SetSelectedFrames( IEnumerable<int> _frames )
		{
			foreach ( int i in m_selectedFrames )
				m_frameGadgets[i].Selected = false;

			m_selectedFrames.Clear();

			foreach ( int i in _frames )
			{
				m_selectedFrames.Add( i );
				m_frameGadgets[i].Selected = true;
			}

			m_galleryPanel.FrameSelectionUpdated();
		}

		public int SelectedFrame
		{
			get
			{
				return m_selectedFrameIndex;
			}

			// Stores the frame's id so RefreshFrames can find it after model edits, then
			// highlights and scrolls to its gadget. It also shows a one-based label, recomputes
			// the onion range when the index changed and raises OnFrameSelected. Example: index 2
			// of 5 frames gives label arguments 3 and 5.
			private set
			{
				int prev = m_selectedFrameIndex;
				
				m_selectedFrameIndex = value;

				if ( SpriteResource.hasFrames &&
					m_selectedFrameIndex >= 0 &&
					m_selectedFrameIndex < SpriteResource.frameCount )
				{
					m_selectedFrameId = SpriteResource.frames[m_selectedFrameIndex].id;
				}

				if ( m_selectedFrameIndex >= 0 && m_selectedFrameIndex < m_frameGadgets.Count )
				{
					var gadget = m_frameGadgets[m_selectedFrameIndex];
					gadget.Selected = true;

					m_galleryPanel.ScrollToFrame( gadget );
					
					// While stopped, a manual selection drops the paused position and hides the
					// playback marker by setting it to -1.
					if ( !m_bPlaying )
					{
						m_bResumeAnim = false;
						m_galleryPanel.PlaybackFrame = -1;	// spoof out-of-range to hide playback indicator
					}
				}

				m_currentFrameLabel.LocalisationArguments = new string[] {
					( m_selectedFrameIndex + 1).ToString(),
					SpriteResource.frameCount.ToString()
				};

				if ( value != prev )
					UpdateOnionFramesRange();

				if ( OnFrameSelected != null )
					OnFrameSelected.Throw( m_selectedFrameIndex );
			}
		}

		/// <summary>
		/// Moves playback by elapsed time times AnimPlaybackRate. m_animFrame is a fractional
		/// position, cut down to a whole frame to choose the selection. Example: 30 frames per
		/// second over a 50 ms tick adds 1.5 frames.
		/// </summary>
		internal void Tick( System.TimeSpan dateTime )
		{
			if ( m_bPlaying )
			{
				float fFPS = (float)( dateTime.TotalMilliseconds * AnimPlaybackRate * 0.001f );
				int kFrames = SpriteResource.frames.Count;

				bool cycling = ( m_cycleAnim != 0 );

				// Ping-pong runs over a cycle of 2n-2 steps and mirrors the second half. Example:
				// 5 frames gives a cycle of 8, so positions 0 to 4 play forward and 5, 6, 7 show
				// frames 3, 2, 1. It needs more than two frames and is bypassed during key
				// cycling.
				if ( m_loopType == eLoopType.PingPong && !cycling && kFrames > 2 )
				{
					int kCycle = kFrames * 2 - 2;
					m_animFrame = ( m_animFrame + fFPS ) % kCycle;
					
					float fFrame = (m_animFrame >= kFrames) ? 
						( kCycle - (int)m_animFrame ) : m_animFrame;

					SetSelectedFrame( (int)fFrame );
				}
				else
				{
					if ( m_bReversePlayback )
					{
						// Only CyclePlayback sets reverse playback, and it always wraps whatever
						// the loop type. The % operator keeps the sign, so -0.5 % 5 is -0.5, and
						// the correction gives 4.5.
						m_animFrame = ( m_animFrame - fFPS );
						m_animFrame %= kFrames;
						if ( m_animFrame < 0 )
							m_animFrame += kFrames;
					}
					else
					{
						if ( m_loopType == eLoopType.PlayOnce &&		// 1. playback selected to stop at end ?
							m_animFrame + fFPS >= (kFrames-1) &&		// 2. if next frame push over end of sequence ?
							!cycling )									// 3. we're not cycling frames manually
						{
							m_animFrame = (kFrames-1);	// clamp then
							StopPlayback();
						}
						else
						{
							// Loop mode and forward key cycling wrap back to frame 0.
							m_animFrame = (m_animFrame + fFPS) % kFrames;	// else continue wrapping
						}
					}
					
					SetSelectedFrame( (int)m_animFrame );
				}

				// Moves the panel's playback marker to the frame just selected.
				m_galleryPanel.PlaybackFrame = SelectedFrame;
			}
		}	
		
		/// <summary>
		/// The new speed is clamped to the stepper's limits, so it stays within what the stepper
		/// itself accepts.
		/// </summary>
		internal void AdjustPlaybackSpeed( int _adjust )
		{
			float speed = MathHelper.Clamp( SpriteResource.playbackSpeed + _adjust, m_animSpeedStepper.MinValue, m_animSpeedStepper.MaxValue );
			SpriteResource.playbackSpeed = speed;
		}

		internal void TogglePlayback( bool _bPingPong = false )
		{
			PlayButtonClickEvent();
		}

		/// <summary>
		/// Starts or stops key-driven cycling. When the play state changes, m_animFrame restarts
		/// from the current frame so cycling begins exactly there.
		/// </summary>
		internal void CyclePlayback( bool _bPlay, bool _bReverse = false )
		{
			m_bReversePlayback = _bReverse;
			m_cycleAnim = ( _bPlay ) ? ( (_bReverse) ? -1 : 1 ) : 0;
			if ( _bPlay != m_bPlaying )
			{
				TogglePlayButton( );
				m_animFrame = m_selectedFrameIndex;
			}
		}

		/// <summary>
		/// Toggles play. Starting in play-once mode from the last frame rewinds to frame 0. Unless
		/// resuming a pause, playback starts from the current frame. Example: paused at 2.7 with
		/// frame 2 still selected resumes at 2.7.
		/// </summary>
		private void PlayButtonClickEvent()
		{
			TogglePlayButton();
			if ( m_bPlaying )
			{
				int frameCount = SpriteResource.frames.Count;
				if ( m_selectedFrameIndex == (frameCount-1) && m_loopType == eLoopType.PlayOnce )
				{
					SetSelectedFrame( 0 );
					m_bResumeAnim = false;
				}

				if ( !m_bResumeAnim )
					m_animFrame = m_selectedFrameIndex;
			}
		}
		
		/// <summary>
		/// Switches the play state and swaps the play and pause icons. Onion brackets and the range
		/// are hidden while playing. Pausing sets m_bResumeAnim so the next start keeps the
		/// fractional position.
		/// </summary>
		private void TogglePlayButton()
		{
			if ( m_bPlaying )
			{
				m_bPlaying = false;
				m_buttonPlay.Icon = m_playButtonIcon;
				m_bResumeAnim = true;
				EnableTimelineOnionDisplay( true );
			}
			else
			{
				// if an effect preview is in progress, the rebasing will change the sprite under it
				if ( m_imageEditor != null )
					m_imageEditor.EffectMan.CancelEffect();
				
				m_bPlaying = true;
				m_buttonPlay.Icon = PauseButtonIcon;
				EnableTimelineOnionDisplay( false );
			}

			// update appearance if mini timeline button active
			if ( m_miniFunctionButton != null )
			{
				// The mini button switches to the play function and copies the full-size icon.
				m_miniFunction = eButtonFunction.Play;
				m_miniFunctionButton.Icon = m_buttonPlay.Icon;
			}
		}

		public void StopPlayback()
		{
			if ( m_bPlaying )
				TogglePlayButton();
		}

		/// <summary>
		/// Toggles onion skinning and assigns the current index to itself, which raises
		/// OnFrameSelected again. Turning onion skinning off closes any open settings dialog.
		/// </summary>
		private void OnionButtonClickEvent()
		{
			OnionSkinning = !OnionSkinning;
			m_buttonOnion.Pressed = m_bOnionSkinning;
			SelectedFrame = m_selectedFrameIndex;

			if ( !m_bOnionSkinning && m_onionSkinSettingsDialog != null )
				m_onionSkinSettingsDialog.Close( eWindowCloseReason.Cancel );

			if ( m_miniFunctionButton != null )
				m_miniFunction = eButtonFunction.Onion;
		}

		private void LoopButtonClickEvent()
		{
			// Cycles PlayOnce to Loop to PingPong and back to PlayOnce, using LoopTypeCount as the
			// modulus. The button shows pressed for either looping mode.
			m_loopType = (eLoopType)( ( (int)m_loopType + 1 ) % (int)eLoopType.LoopTypeCount );

			string icon = GetLoopIcon( m_loopType );
			m_buttonLoop.Icon = icon;
			m_buttonLoop.Pressed = ( (int)m_loopType > 0 );

			if ( m_miniFunctionButton != null )
			{
				m_miniFunction = eButtonFunction.Loop;
				m_miniFunctionButton.Icon = icon;
			}
		}

		#endregion
	
		#region Events

		public delegate void FrameDoubleClick( int _index );
		public WeakEvent<FrameDoubleClick> OnFrameDoubleClick;

		public delegate void FrameSelectedCallback( int iFrameIndex );
		public WeakEvent<FrameSelectedCallback> OnFrameSelected;

		private void FrameMouseDownEvent( float _mousex, float _mousey, eMouseButtons _buttons, int _frameIndex )
		{
			// allow right-clicks (context menu) either on or after the current selection to operate on the selection
			if ( _buttons.HasFlag( eMouseButtons.Right ) && m_frameGadgets[_frameIndex].Selected )
				return;

			// Any other click, including right-clicks on unselected frames, goes through
			// SelectFrame with modifier keys checked.
			SelectFrame( _frameIndex, true );
		}
		
		private void FrameMouseLeftDoubleClickEvent( float _mousex, float _mousey, eMouseButtons _buttons, int _frameIndex )
		{
			if ( OnFrameDoubleClick != null )
				OnFrameDoubleClick.Throw( _frameIndex );
		}

		/// <summary>
		/// _targetIndex is an insertion slot from 0 to the frame count, meaning before the frame at
		/// that index. Dropping on the frame's own slot or the next one does nothing. Moving right,
		/// the slot drops by one because removing the frame first closes the gap. Example: with 5
		/// frames, dragging frame 1 to slot 4 removes it and inserts it at 3, after the old frame
		/// 3.
		/// </summary>
		private void FrameDraggedEvent( int _draggedFrameIndex, int _targetIndex )
		{
			if ( _targetIndex >= 0
				&& _targetIndex <= m_frameGadgets.Count
				&& _targetIndex != _draggedFrameIndex
				&& _targetIndex != _draggedFrameIndex+1 )
			{
				if ( _draggedFrameIndex < _targetIndex )
					--_targetIndex;

				UndoManager.DoUndoableAction( string.Format( "Move frame {0} to {1}", _draggedFrameIndex, _targetIndex ), SpriteResource, _do: delegate ()
                    {
						var resources = SpriteResource.frames;

						GMSpriteFrame_Controller dragResource = resources[_draggedFrameIndex];
						resources.RemoveAt( _draggedFrameIndex );
						resources.Insert( _targetIndex, dragResource );
                    
						SpriteResource.frames = resources;
                    });
			}
		}
		#endregion

		#region Onion Skin

		/// <summary>
		/// Setting it updates bracket visibility, and turning it on recomputes the range and
		/// bracket positions.
		/// </summary>
		public bool OnionSkinning
		{
			get{ return m_bOnionSkinning; }
			private set
			{
				m_bOnionSkinning = value;
				
				EnableTimelineOnionDisplay( !m_bPlaying );	// don't show while playing or rendering animation preview of gradient etc

				if ( m_bOnionSkinning )						// update range if re-enabled, (will set bracket control positions too)
					UpdateOnionFramesRange();
			}
		}

		/// <summary>
		/// The brackets and range show only when onion skinning is on and bShow is true. Nothing
		/// happens until the image editor setup has created both brackets.
		/// </summary>
		private void EnableTimelineOnionDisplay( bool bShow )
		{
			if ( m_onionBrackets[0] != null && m_onionBrackets[1] != null )
			{
				bool bEnable = bShow && m_bOnionSkinning;

				m_onionBrackets[0].RequestDisabled = m_onionBrackets[1].RequestDisabled = !bEnable;
				m_galleryPanel.RenderOnionSkinRange = ( bEnable );
			}
		}

		/// <summary>
		/// Clamped so back plus forward plus one never exceeds the frame count, since the current
		/// frame is shared by both sides. Example: 5 frames with forward 2 caps back at 2. The
		/// settings stepper is written only when its value differs.
		/// </summary>
		public int OnionFramesBack
		{
			get{ return m_onionSkinsBack; }
			private set
			{
				int onionCap = SpriteResource.frameCount - (m_onionSkinsForward+1);     // 1st frame shared by both: don't allow 1 - 1

				int onionCount = MathHelper.Clamp( value, 0, onionCap );

				m_onionSkinsBack = onionCount;
				
				UpdateOnionFramesRange();

				if ( m_onionBackStepper != null && m_onionBackStepper.Value != m_onionSkinsBack )
					m_onionBackStepper.Value = m_onionSkinsBack;
			}
		}

		public int OnionFramesForward
		{
			get{ return m_onionSkinsForward; }
			// Same as OnionFramesBack with the two counts' roles swapped.
			private set
			{
				int onionCap = SpriteResource.frameCount - (m_onionSkinsBack+1);        // 1st frame shared by both: don't allow 1 - 1

				int onionCount = MathHelper.Clamp( value, 0, onionCap );

				m_onionSkinsForward = onionCount;
				UpdateOnionFramesRange();

				if ( m_onionFwdStepper != null && m_onionFwdStepper.Value != m_onionSkinsForward )
					m_onionFwdStepper.Value = m_onionSkinsForward;
			}
		}

		/// <summary>
		/// Turns the back and forward counts into start and end frames around the current frame,
		/// wrapping at the ends of the sprite, and sends them to the panel, the brackets and the
		/// image viewport. Example: 6 frames, current 0, back 2, forward 2 gives start 4 and end 2.
		/// </summary>
		private void UpdateOnionFramesRange()
		{
			if( !m_bOnionSkinning )
				return;
			
			int frameCount = SpriteResource.frameCount;
			
			// there may be situations where the number of frames changed or the current has changed (anim) and the forward frame goes out of range (wrapped)
			if ( m_onionSkinsBack + m_onionSkinsForward + 1 > frameCount )
			{
				// Forward is trimmed first, then back. Example: 3 frames with 2 and 2 become
				// forward 0 and back 2.
				m_onionSkinsForward = MathHelper.Clamp( m_onionSkinsForward, 0, frameCount - m_onionSkinsBack -1 );
				m_onionSkinsBack = MathHelper.Clamp( m_onionSkinsBack, 0, frameCount - m_onionSkinsForward -1 );
			}
			
			// m_onionFrameStart / m_onionFrameEnd
			m_onionFrameStart = m_selectedFrameIndex - m_onionSkinsBack;
			m_onionFrameEnd = m_selectedFrameIndex + m_onionSkinsForward;
			if ( m_onionFrameStart < 0 )
				m_onionFrameStart += SpriteResource.frameCount;

			if ( m_onionFrameEnd >= SpriteResource.frameCount )
				m_onionFrameEnd -= SpriteResource.frameCount;
			
			m_galleryPanel.SetOnionFrameRange( m_onionFrameStart, m_onionFrameEnd );

			// if not editing, set brackets to match new range, brackets constrained to reflect values within 1 so UI won't revert next update
			float fLeftOnionPos = LeftOnionBracketPos( m_onionFrameStart );
			float fRightOnionPos = RightOnionBracketPos( m_onionFrameEnd );

			m_onionBrackets[0].Left = new GUIAlignmentInput( fLeftOnionPos, eGUIAlignmentMode.Pixels, false );
			m_onionBrackets[1].Left = new GUIAlignmentInput( fRightOnionPos, eGUIAlignmentMode.Pixels, false );

			// refresh
			RefreshOnionSkin();
		}

		/// <summary>
		/// A frame's left edge in panel pixels, plus an offset scaled for DPI.
		/// </summary>
		private float LeftOnionBracketPos( int _frameIndex )
		{
			return m_galleryPanel.GetFramePos( _frameIndex ) + kOnionBracketOffset[0] * GUILayout.DPIPixelToScreenConversion;
		}

		/// <summary>
		/// The next frame's left edge minus the bracket width, plus an offset, so the right bracket
		/// sits inside the end frame.
		/// </summary>
		private float RightOnionBracketPos( int _frameIndex )
		{
			return m_galleryPanel.GetFramePos( _frameIndex + 1) - m_onionBrackets[0].RelativeContentRect.w + kOnionBracketOffset[1] * GUILayout.DPIPixelToScreenConversion;
		}

		public float OnionSkinAlpha
		{
			get { return m_onionAlpha; }
		}

		public Colour OnionSkinColour
		{
			get { return m_onionColour; }
		}

		public bool IsAnimPlaying()
		{
			return m_bPlaying;
		}

		public GUIBase InfoOverlay
		{
			get { return m_infoOverlay; }
		}

		private static int ms_instanceCount = 0;
		private static float[] kOnionBracketOffset = new float[] { 0.0f, 1.0f };

		/// <summary>
		/// A draggable range marker. Mouse-down stores the grab point in gadget coordinates, and
		/// the gallery's move and release handlers act only while m_relativeMousePos is set. The
		/// grab cursor is pushed on enter. It is popped on mouse-up, on leave when not dragging,
		/// and on destroy, with m_cursorID -1 meaning no cursor is pushed.
		/// </summary>
		private class OnionBracket : GUIBase
		{
			[CSS( "grab_cursor", "onion bracket grab cursor" )]
			public string GrabCursor { get; set; }
			public point m_relativeMousePos;
			private int m_cursorID;

			private IWindowInterface m_windowManager;
			
			public OnionBracket( string _style, IWindowInterface _windowMan )
			{
				m_cursorID = -1;
				StyleName = _style;
				m_windowManager = _windowMan;

				OnMouseDown += delegate( float _mx, float _my, eMouseButtons _buttons )
					{
						Layout.ConvertRelativePositionToGadgetOrigin( _mx, _my, out _mx, out _my );
						m_relativeMousePos = new point( _mx, _my );
					};

				OnRender += RenderContent;

				OnEnter += delegate( float a, float b, eMouseButtons c ) { SetCursor(); };
				OnLeave += delegate( float a, float b, eMouseButtons c ) { if ( m_relativeMousePos == null ) RemoveCursor(); };
				OnMouseUp += delegate( float a, float b, eMouseButtons c ) { RemoveCursor(); };
			}

			public override void Destroy()
			{
				RemoveCursor();
				base.Destroy();
			}

			private void SetCursor()
			{
				if ( m_cursorID == -1 )
					m_cursorID = m_windowManager.AddCursor( GrabCursor );
			}

			private void RemoveCursor()
			{
				if ( m_cursorID != -1 )
				{
					m_windowManager.RemoveCursor( m_cursorID );
					m_cursorID = -1;
				}
			}
		}


		/// <summary>
		/// Default onion setup: two frames on each side at half opacity, tinted red.
		/// </summary>
		private int m_onionSkinsBack = 2;
		private int m_onionSkinsForward = 2;
		private float m_onionAlpha = 0.5f;
		private Colour m_onionColour = Colour.Red;

		private OnionBracket[] m_onionBrackets = new OnionBracket[2];
		#endregion


		#region Onion UI (button, settings window)
		/// <summary>
		/// Indexed by eButtonFunction. m_miniFunction is what the mini function button currently
		/// triggers.
		/// </summary>
		private Button[] m_miniToggleButtons = new Button[(int)eButtonFunction.ButtonCount];
		private eButtonFunction m_miniFunction = eButtonFunction.Play;
		
		/// <summary>
		/// Order matters: values above zero count as looping for the pressed state, the loop button
		/// cycles in declaration order, and the preference default is cast to this type.
		/// </summary>
		private enum eLoopType
		{
			PlayOnce,
			Loop,
			PingPong,

			LoopTypeCount,
		}

		/// <summary>
		/// Values index m_miniToggleButtons, and ButtonCount sets its size.
		/// </summary>
		private enum eButtonFunction
		{
			Onion,
			Loop,
			Play,

			ButtonCount,
		}

		/// <summary>
		/// Appends a frame as an undoable action. Ignored while frames are frozen.
		/// </summary>
		internal void AddFrame()
		{
			if ( m_freezeFrames )
				return;
		
			UndoManager.DoUndoableAction( "Add frame", SpriteResource, () => SpriteResource.AddFrame() );
		}
		
		internal void InsertFrame()
		{
			if ( m_freezeFrames )
				return;

			// Inserts right after the current frame; with no current frame (-1) that is position
			// 0.
			int insert = m_selectedFrameIndex + 1;
			UndoManager.DoUndoableAction( "Insert frame at " + insert, SpriteResource, () => SpriteResource.AddFrame( insert, true ) );
		}

		/// <summary>
		/// Static and shared by every gallery. Changing it moves the OnDelete subscription to the
		/// new source, so deleting the copied-from sprite clears the clipboard through
		/// CopySpriteDeleted.
		/// </summary>
		private static SolbeTec.MVCFormat.GMSprite_View CopySpriteSource
		{
			get { return ms_copySpriteSource; }

			set
			{
				if ( value != ms_copySpriteSource )
				{
					if ( ms_copySpriteSource != null )
						ms_copySpriteSource.OnDelete -= CopySpriteDeleted;

					ms_copySpriteSource = value;
					
					if ( ms_copySpriteSource != null )
						ms_copySpriteSource.OnDelete += CopySpriteDeleted;
				}
			}
		}

		private static void CopySpriteDeleted( object _sender ) { ms_copiedFrames = null; CopySpriteSource = null; }

		private static List<SolbeTec.MVCFormat.GMSpriteFrame_View> ms_copiedFrames = null;

		private static SolbeTec.MVCFormat.GMSprite_View ms_copySpriteSource = null;
		
		/// <summary>
		/// Returns false for an empty clipboard as well as a cleared one.
		/// </summary>
		internal bool HaveCopiedFrames(){ return ( ms_copiedFrames != null ) && ms_copiedFrames.Count > 0; }

		/// <summary>
		/// Stores the selected frames' view objects along with the source sprite's view. Paste
		/// later skips any that were deleted, and compares the source size with the target to
		/// decide whether to resize. Copying an empty selection leaves an empty clipboard.
		/// </summary>
		public void CopySelectedFrames()
		{
			ms_copiedFrames = new List<SolbeTec.MVCFormat.GMSpriteFrame_View>();
			CopySpriteSource = SpriteResource.view;

			foreach ( int i in m_selectedFrames )
			{
				GMSpriteFrame_Controller c = SpriteResource.frames[i];
				if ( c != null )
					ms_copiedFrames.Add( c.view );
			}
		}

		public void CutSelectedFrames()
		{
			// Does nothing while frozen or with nothing selected. Otherwise it copies, then
			// deletes through the undoable DeleteFrames.
			if ( m_freezeFrames || m_selectedFrames == null || !m_selectedFrames.Any() )
				return;
			
			CopySelectedFrames();
			DeleteFrames();
		}

		/// <summary>
		/// Inserts the copied frames after the current frame, in clipboard order, as one undoable
		/// action. When the sizes differ, each source layer image is rebuilt at the source size,
		/// resized to this sprite's size and added as a new frame. Layer names are then copied from
		/// the source onto the layers beyond this sprite's previous layer count, up to the smaller
		/// of the two layer counts.
		/// </summary>
		public void PasteFrames()
		{
			if ( m_freezeFrames )
				return;

			if ( ms_copiedFrames == null || !ms_copiedFrames.Any() || ms_copySpriteSource == null )
				return;
			
			// with layer resizing
			int srcWidth = ms_copySpriteSource.width;
			int srcHeight = ms_copySpriteSource.height;
			if ( srcWidth != SpriteResource.width || srcHeight != SpriteResource.height )
			{
				UndoManager.DoUndoableAction( "Paste frame(s) resize", SpriteResource, () =>
					{
						// Example: current frame 2 with three copied frames inserts them at 3, 4
						// and 5.
						int add = m_selectedFrameIndex + 1;
						int appLayers = SpriteResource.LayerCount;
						
						foreach ( GMSpriteFrame_View frameView in ms_copiedFrames )
						{
							if ( frameView.deleted )
								continue;

							List<GMImageLayer_Controller> sourceLayers = ms_copySpriteSource.flatLayers;
							int layerCount = sourceLayers.Count;

							List<TelvoTia> images = new List<TelvoTia>( layerCount );
							
							for ( int i=0; i < layerCount; ++i )
							{
								GMSpriteImage_Controller spriteImage = frameView.GetLayerImage( sourceLayers[i].id );

								TelvoTia desiredImage
									= new TelvoTia( srcWidth, srcHeight, spriteImage.GetPixels() )
									.GetResizedImage( SpriteResource.width, SpriteResource.height );

								images.Add( desiredImage );
							}

							SpriteResource.AddFrame( images, add++ );
						}
						
						List<GMImageLayer_Controller> pLayers = ms_copySpriteSource.flatLayers;
						List<GMImageLayer_Controller> spriteLayers = SpriteResource.flatLayers;

                        // update layer names
						int maxLayers = Math.Min( pLayers.Count, spriteLayers.Count );
                        for ( int i = appLayers; i < maxLayers; ++i )
                        {
                            spriteLayers[i].name = pLayers[i].name;
                        }
					});
			}
			else
			{
				UndoManager.DoUndoableAction( "Paste frame(s)", SpriteResource, () =>
					{
						int add = m_selectedFrameIndex + 1;
						foreach ( GMSpriteFrame_View frameView in ms_copiedFrames )
						{
							if ( !frameView.deleted )
								SpriteResource.AddFrame( frameView, add++ );
						}
					});
			}
		}

		internal void DeleteFrames()
		{
			if ( m_freezeFrames )
				return;

			// Example: selected frames 1 and 3 are removed as 3, then 1. A sprite left empty gets
			// one new frame, so it never ends up with none.
			UndoManager.DoUndoableAction( string.Format( "Delete {0} frames", m_selectedFrames.Count ), SpriteResource, () =>
				{
					var frames = SpriteResource.frames;

					// remove descending order to use indices
					foreach ( int index in m_selectedFrames.OrderByDescending( _i => _i ) )
						 frames.RemoveAt( index );

					SpriteResource.frames = frames;
					if ( !SpriteResource.hasFrames )
						SpriteResource.AddFrame();
				});

			// refocus on first selected index as it'll be destroyed otherwise
			var gadget = m_frameGadgets.Find( _frame => _frame.Selected );
			if ( gadget != null )
				ModulePackage.WindowManager.SetFocus( gadget, true );
		}

		/// <summary>
		/// Deletes one frame by index. The delete button uses it when its frame is not in the
		/// selection. Out-of-range indices are ignored, and an emptied sprite gets one new frame.
		/// </summary>
		private void DeleteFrame( int _index )
		{
			if ( m_freezeFrames )
				return;

			var frames = SpriteResource.frames;
			if ( _index >= 0 && _index < frames.Count )
			{
				UndoManager.DoUndoableAction( "Delete Frame", SpriteResource, () =>
				{
					frames.RemoveAt( _index );
					SpriteResource.frames = frames;
					if ( !SpriteResource.hasFrames )
						SpriteResource.AddFrame();
				});
			}
		}

		/// <summary>
		/// Rebuilds every frame gadget from the sprite and restores a selection. A given _selIndex
		/// is used directly. -1 first looks up the stored frame id, so the selection follows a
		/// frame moved by an edit, and then falls back to the old index. The result is clamped to
		/// the last frame. Example: a selected frame moved from 1 to 3 is reselected at 3.
		/// </summary>
		public void RefreshFrames( int _selIndex = -1 )
		{
			m_galleryPanel.RemoveAllFrames();
			m_frameGadgets.Clear();
			CreateFrameGadgets();

			int frameCount = SpriteResource.hasFrames ? SpriteResource.frames.Count : 0;

			int checkIndex = _selIndex;
			if ( checkIndex == -1 )
			{
				if ( SpriteResource.hasFrames && m_selectedFrameId != Guid.Empty )
				{
					// restore last frame to preserve selection if model touched
					checkIndex = SpriteResource.frames.FindIndex( _frame => _frame.id == m_selectedFrameId );
				}
				
				if ( checkIndex == -1 )
					checkIndex = m_selectedFrameIndex;		// last resort: index of last selected frame, which uses the index-1 behaviour if deleted
			}

			if ( checkIndex >= frameCount )
				checkIndex = frameCount -1;

			SetSelectedFrame( checkIndex );


			// knock on to stepper & playback positions
			UpdateOnionFramesRange();
			
			// refresh layout/gadgets/state
			m_layout.DirtyLayout();
			m_layout.RequireRender = true;
		}

		/// <summary>
		/// Creates one gadget per frame and sets its texture. It attaches the context menu and
		/// click handlers with a captured index, and editable galleries also get drag and a delete
		/// button. Because the indices are fixed at creation, the gadgets must be rebuilt whenever
		/// frames change order or count.
		/// </summary>
		private void CreateFrameGadgets()
		{
			for ( int i=0; i < SpriteResource.frameCount; ++i )
			{
				GalleryFrame frame = new GalleryFrame( SpriteResource );
				m_galleryPanel.Panel.AddGadget( frame );

				m_frameGadgets.Add( frame );
				m_contextMenu.AttachToGadget( frame );

				int frameIndex = i;
				frame.OnMouseDown += ( _mousex, _mousey, _buttons ) => FrameMouseDownEvent( _mousex, _mousey, _buttons, frameIndex );
				frame.OnMouseLeftDoubleClick += ( _mx, _my, _b ) => FrameMouseLeftDoubleClickEvent( _mx, _my, _b, frameIndex );

				if ( ReadOnly )
				{
					frame.DeleteButton.RequestDisabled = true;
					frame.AllowDrag = false;
				}
				else
				{
					frame.AllowDrag = true;
					// Closes any earlier delete prompt so only one stays open. On OK, deleting a
					// selected frame removes the whole selection; otherwise only that frame goes.
					// The non-modal dialog is added to the owning editor's window manager, and
					// OnCloseBegin clears m_deleteDialog.
					frame.DeleteButton.OnButtonClick += delegate()
						{
							if ( m_deleteDialog != null )
								m_deleteDialog.Close();
							
							m_deleteDialog = 
								ConfirmDialog.ShowDialog(
								"OKCancelDialog",
								_result => 
								{ 
									if ( _result == ConfirmDialog.eResult.OK ) 
									{
										if ( frame.Selected )
											DeleteFrames();
										else
											DeleteFrame( frameIndex );
									} 
								},
								"Dialog_DeleteFrame_Query", "Dialog_Confirm", "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm", bModal:false );

							if ( m_deleteDialog != null )
							{
								m_deleteDialog.OnCloseBegin += delegate() { m_deleteDialog = null; };
								
								if ( m_spriteEditor != null )
								{
									m_spriteEditor.ModulePackage.WindowManager.AddWindow( m_deleteDialog );
									m_spriteEditor.ModulePackage.WindowManager.SetFocus( m_deleteDialog, true );
									m_spriteEditor.ModulePackage.WindowManager.SetOwner( m_deleteDialog );
								}
								else if ( m_imageEditor != null )
								{
									m_imageEditor.EditorWindow.AddWindow( m_deleteDialog );
									m_imageEditor.EditorWindowManager.SetFocus( m_deleteDialog, true );
									m_imageEditor.EditorWindowManager.SetOwner( m_deleteDialog );
								}
							}
						};
				}


				GMSpriteFrame_Controller spriteFrame = SpriteResource.frames[i];
				m_galleryPanel.SetFrameTexture( spriteFrame.GetCompositeImage().GetTexture(), i );
			}
		}
		#endregion
		
		#region Onion Settings Dialog

		/// <summary>
		/// Opens the onion settings window, closing any previous one, and wires its controls to the
		/// onion properties. Each stepper allows 0 to 4 frames. Opacity is shown from 0 to 100 and
		/// stored as a fraction. Opening the window turns onion skinning on if it was off.
		/// </summary>
		internal void ShowOnionSkinSettings()
		{
			Debug.Assert( m_imageEditor != null ); // must be image editor mode

			// only allow one
			if ( m_onionSkinSettingsDialog != null )
				m_onionSkinSettingsDialog.Close( eWindowCloseReason.Cancel );

			// create dialog instance and wire callbacks
			var gadgets = m_imageEditor.ModulePackage.WindowManager.CreateLayout( "OnionSkinSettings" );
			Window window = gadgets[0] as Window;
			
			m_imageEditor.EditorWindow.AddWindow( window );
			m_imageEditor.ModulePackage.WindowManager.SetFocus( window, true );

			m_onionSkinSettingsDialog = window;
			m_onionSkinSettingsDialog.OnCloseBegin += delegate()
				{
					m_onionSkinSettingsDialog.OnCloseBegin.RemoveThis();
					m_onionSkinSettingsDialog = null;
				};

			m_onionFwdStepper = window.FindGadget<NumericTextBox>( "forward_stepper", true );
			m_onionBackStepper = window.FindGadget<NumericTextBox>( "backward_stepper", true );
			m_onionOpacitySlider = window.FindGadget<Slider>( "opacity_slider", true );
			m_onionColourButton = window.FindGadget<ColourSelectButton>( "colour_tint_button", true );

			const int maxONionFrames = 4;
			m_onionFwdStepper.MinValue = 0.0f;
			m_onionFwdStepper.MaxValue = maxONionFrames;
			m_onionFwdStepper.Value = m_onionSkinsForward;

			m_onionBackStepper.MinValue = 0.0f;
			m_onionBackStepper.MaxValue = maxONionFrames;
			m_onionBackStepper.Value = m_onionSkinsBack;

			m_onionOpacitySlider.SliderValue = m_onionAlpha * 100.0f;
			m_onionColourButton.SelectedColour = m_onionColour;
			m_onionColourButton.SpawnDialogInParent = false;	// so the dialog as the imageEditor as the window parent - because onion skinning is an editor setting

			// callbacks
			m_onionFwdStepper.OnValueChanged += _strVal =>
				{
					float fOnionFrames;
					// Stepper text is parsed with the invariant culture and cut down to whole
					// frames, so 2.9 becomes 2. Text that fails to parse is ignored.
					if ( float.TryParse( _strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fOnionFrames ) )
						OnionFramesForward = (int)fOnionFrames;
				};

			m_onionBackStepper.OnValueChanged += _strVal =>
				{
					float fOnionFrames;
					if ( float.TryParse( _strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fOnionFrames ) )
						OnionFramesBack = (int)fOnionFrames;
				};

			m_onionOpacitySlider.OnValueChanged += _strValue => SetOnionOpacity( m_onionOpacitySlider.SliderValue );
			m_onionColourButton.OnValueChanged += _strValue => SetOnionTintColour( m_onionColourButton.SelectedColour );
			
			// reflect in button state
			if ( !OnionSkinning )
				OnionButtonClickEvent();			// to start initialisation: stepper values etc
		}

		private void SetOnionFrameCount( int _frameCount, bool _bFwd )
		{
			if ( _bFwd )
				OnionFramesForward = _frameCount;
			else
				OnionFramesBack = _frameCount;

			RefreshOnionSkin();
		}

		private void SetOnionOpacity( float _opacity )
		{
			// Example: a slider value of 75 gives alpha 0.75.
			m_onionAlpha = _opacity/100.0f;
			RefreshOnionSkin();
		}

		private void SetOnionTintColour( Colour _col )
		{
			m_onionColour = _col;
			RefreshOnionSkin();
		}

		private void RefreshOnionSkin()
		{
			// Needs an image editor module for its viewport.
			m_imageEditor.ImageViewport.RefreshOnionSkin();
		}

		private Window m_onionSkinSettingsDialog;
		private NumericTextBox m_onionFwdStepper;
		private NumericTextBox m_onionBackStepper;
		private Slider m_onionOpacitySlider;
		private ColourSelectButton m_onionColourButton;
		#endregion


		#region Functions that will need branching for sprite editor
		// public members
		public IList<int> SelectedFrames { get { return m_selectedFrames; } }
		
		
		#region Skins - Shared between editors, different callback(s)
		private Button m_miniFunctionButton = null;
		private bool m_bMiniButtonMode = false;
		private bool m_bOnionSkinning = false;
		/// <summary>
		/// Wrapped frame indices of the onion range. A start greater than the end means the range
		/// crosses from the last frame into frame 0.
		/// </summary>
		private int m_onionFrameStart, m_onionFrameEnd;
		
		// skins - use by both
		private GUIBase m_infoOverlay;
		private GUIBase m_buttonContainer;
		private GUIBase m_maxiButtonPanel;
		private GUIBase m_miniButtonPanel;
		private ContextMenu m_contextMenu;
		#endregion
		
		[CSS( "ping_pong_icon", "timeline pingpong loop icon" )]
		public string PingPingLoopIcon { get; set; }

		[CSS( "pause_icon", "timeline pause button icon" )]
		public string PauseButtonIcon { get; set; }

		// used for pingping loop icon and enable / disable onion skin button states
		private string GetLoopIcon( eLoopType _loopType )
		{
			// Loop and PlayOnce share the layout's own loop icon; only ping-pong switches to the
			// styled icon.
			if ( _loopType == eLoopType.PingPong )
				return PingPingLoopIcon;

			return GetButtonIcon( eButtonFunction.Loop );
		}

		private string GetPlayIcon( bool _bPlaying )
		{
			return ( _bPlaying ) ? PauseButtonIcon : m_playButtonIcon;
		}

		private string GetButtonIcon( eButtonFunction _type )
		{
			// Returns the layout icons captured in Initialise. The onion icon stays null when the
			// layout has no onion button.
			switch ( _type )
			{
				case eButtonFunction.Onion: return m_onionButtonIcon;
				case eButtonFunction.Loop: return m_loopButtonIcon;
				case eButtonFunction.Play: return m_playButtonIcon;
				default: return string.Empty;
			}
		}

		/// <summary>
		/// Content heights below this make OnLayoutUpdated switch to the mini button panel.
		/// </summary>
		[CSS( "mini_buttons_height", "switch to mini buttons below this arbirtrary height" )]
		public GUIAlignmentInput MiniButtonHeight { get; set; }

		#endregion

	}
}
