/*
 * Drives a sprite's frame strip: it builds one GalleryFrame gadget per sprite frame, keeps a
 * primary selected frame plus a multi-selection, and plays the frames as an animation from Tick
 * using the sprite's playback speed and a loop mode. SetResource binds a sprite, rebuilds the
 * gadgets through RefreshFrames and preloads frame images. Frame edits (add, insert, move, cut,
 * copy, paste, delete) run as undoable actions that edit SpriteResource.frames. Copied frames sit
 * in static fields shared by every gallery. Initialise must run before SetResource, because every
 * later method uses the gadgets it looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sprite
{
	public class ImageGallery
	{
		/// <summary>
		/// Indexes both the mini toggle buttons and the function shown on the single mini function
		/// button; ButtonCount sizes m_miniToggleButtons.
		/// </summary>
		protected enum eButtonFunction
		{
			Onion,
			Loop,
			Play,
			ButtonCount
		}

		/// <summary>
		/// Frames per second taken from the sprite adapter; Tick multiplies it by elapsed seconds
		/// to get how many frames to advance.
		/// </summary>
		private float AnimPlaybackRate { get { return SpriteResource.adapter<GMSpriteAdapter>().actualSpeed; } }

		public bool IsAnimPlaying()
		{
			return m_bPlaying;
		}

		public GUIBase InfoOverlay { get { return m_infoOverlay; } }

		[CSS("ping_pong_icon", "timeline pingpong loop icon", eCSSMode.Style)]
		public string PingPingLoopIcon { get; set; }
		[CSS("pause_icon", "timeline pause button icon", eCSSMode.Style)]
		public string PauseButtonIcon { get; set; }

		/// <summary>
		/// PingPong has its own icon; PlayOnce and Loop share the loop button's layout icon and
		/// differ only in the button's pressed state.
		/// </summary>
		private string GetLoopIcon(eLoopType _loopType)
		{
			return _loopType == eLoopType.PingPong ? PingPingLoopIcon : GetButtonIcon(eButtonFunction.Loop);
		}
		private string GetPlayIcon(bool _bPlaying)
		{
			return !_bPlaying ? m_playButtonIcon : PauseButtonIcon;
		}

		/// <summary>
		/// Returns the icons captured from the full-size buttons in Initialise, so it gives empty
		/// or null values before that runs.
		/// </summary>
		private string GetButtonIcon(eButtonFunction _type)
		{
			switch (_type)
			{
				case eButtonFunction.Onion: return m_onionButtonIcon;
				case eButtonFunction.Loop: return m_loopButtonIcon;
				case eButtonFunction.Play: return m_playButtonIcon;
			}
			return string.Empty;
		}

		[CSS("mini_buttons_height", "switch to mini buttons below this arbirtrary height", eCSSMode.Style)]
		public GUIMeasurement MiniButtonHeight { get; set; }

		public IList<int> SelectedFrames { get { return m_selectedFrames; } }

		// when this is set, automatically select the corresponding frame gadget too.
		public int SelectedFrame
		{
			get { return m_selectedFrameIndex; }
			protected set
			{
				int previousIndex = m_selectedFrameIndex;
				m_selectedFrameIndex = value;

				if (0 < SpriteResource.frames.Count && m_selectedFrameIndex >= 0 && m_selectedFrameIndex < SpriteResource.frames.Count)
				{
					m_selectedFrameId = SpriteResource.frames[m_selectedFrameIndex];
				}
				// Indices outside the gadget list still update the label and raise events, but no
				// gadget is marked or scrolled to.
				if (m_selectedFrameIndex >= 0 && m_selectedFrameIndex < m_frameGadgets.Count)
				{
					GalleryFrame gf = m_frameGadgets[m_selectedFrameIndex];
					gf.Selected = true;
					m_galleryPanel.ScrollToFrame(gf);
					// A manual selection while paused clears the resume flag, so the next Play
					// starts from this frame and not from the stored fractional position.
					if (!m_bPlaying)
					{
						m_bResumeAnim = false;
						m_galleryPanel.PlaybackFrame = -1;
					}
				}

				// The label is 1-based: index 2 of 5 frames shows "3" and "5", and index -1 shows
				// "0".
				m_currentFrameLabel.LocalisationArguments = new string[] { (m_selectedFrameIndex + 1).ToString(), SpriteResource.frames.Count.ToString() };
				// OnSelectedFrameChanged fires only on a real change, while OnFrameSelected below
				// fires on every assignment, including each playback tick.
				if (value != previousIndex)
				{
					OnSelectedFrameChanged();
				}

				if (OnFrameSelected.HasListeners)
					OnFrameSelected.Throw(m_selectedFrameIndex);
			}
		}

		protected virtual void OnSelectedFrameChanged()
		{

		}



		public delegate void FrameDoubleClick(int _index);
		public WeakEventStruct<FrameDoubleClick> OnFrameDoubleClick = new WeakEventStruct<FrameDoubleClick>();

		
		protected static int ms_instanceCount = 0;

		public IWindowInterface WindowInterface { get; set; }

		public GMSprite SpriteResource = null;
		protected ImageGalleryPanel m_galleryPanel;
		protected Button m_buttonPlay;
		protected Button m_buttonOnion;
		protected Button m_buttonLoop;
		protected Label m_currentFrameLabel;

		protected GMSpriteFrame m_selectedFrameId = null;

		protected List<GalleryFrame> m_frameGadgets = new List<GalleryFrame>();
		protected int m_selectedFrameIndex = -1;
		protected List<int> m_selectedFrames = new List<int>();

		private List<ImageRef> m_imagePreloadList = new List<ImageRef>();

		protected bool m_bPlaying = false;
		protected bool m_bResumeAnim = false;
		protected bool m_bReversePlayback = false;

		/// <summary>
		/// Fractional playback position in frames; Tick truncates it to choose the shown frame and
		/// keeps the fraction between ticks.
		/// </summary>
		private float m_animFrame = 0;
		/// <summary>
		/// Held-key cycling state: 1 is forward, -1 is backward, 0 is off. While it is non-zero
		/// Tick ignores PingPong and PlayOnce.
		/// </summary>
		private int m_cycleAnim = 0;
		private float m_holdTime = 0;
		/// <summary>
		/// Seconds that a cycle key must be held after a step before continuous cycling starts.
		/// </summary>
		private const float kHoldDelay = 0.25f;
		/// <summary>
		/// Set by NextFrame and PreviousFrame, and cleared by ProcessEvent once the matching key is
		/// released, so holding a key only cycles after a step was taken.
		/// </summary>
		private bool m_bAllowCycleFwd;
		private bool m_bAllowCycleBack;

		protected bool m_freezeFrames = false;
		public bool ReadOnly { get; private set; }

		public ScrollPanel LayoutGadget { get; protected set; }

		protected enum eLoopType
		{
			PlayOnce,
			Loop,
			PingPong,
			LoopTypeCount,
		}
		protected eLoopType m_loopType;

		protected GUIBase m_infoOverlay;
		protected GUIBase m_buttonContainer;
		protected GUIBase m_maxiButtonPanel;
		protected GUIBase m_miniButtonPanel;
		protected Button m_miniFunctionButton;
		protected Button[] m_miniToggleButtons = new Button[(int)eButtonFunction.ButtonCount];
		protected bool m_bMiniButtonMode;
		protected eButtonFunction m_miniFunction = eButtonFunction.Play;
		private string m_onionButtonIcon;
		private string m_loopButtonIcon;
		private string m_playButtonIcon;
		protected bool m_bOnionSkinning;
		public WeakEventStruct<FrameSelectedCallback> OnFrameSelected = new WeakEventStruct<FrameSelectedCallback>();
		public delegate void FrameSelectedCallback(int iFrameIndex);

		/// <summary>
		/// Drag handle that shows the GrabCursor while the pointer is over it or while a press is
		/// in progress.
		/// </summary>
		protected class OnionBracket : GUIBase
		{
			[CSS("grab_cursor", "onion bracket grab cursor", eCSSMode.Style)]
			public string GrabCursor { get; set; }

			public SolbeTec.Core.Utils.point m_relativeMousePos;

			int m_cursorID = -1;

			private IWindowInterface m_windowManager;

			public OnionBracket(string _style, IWindowInterface _windowMan)
			{
				StyleName = _style;
				m_windowManager = _windowMan;

				// Stores the press position relative to the gadget origin. OnLeave reads this
				// field to keep the cursor during a drag.
				OnMouseDown.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
				{
					Layout.ConvertRelativePositionToGadgetOrigin(_mx, _my ,out _mx, out _my );
					m_relativeMousePos = new point(_mx,_my);
				});
				OnRender.DoEveryTime(RenderContent);
				OnEnter.DoEveryTime((float a, float b, eMouseButtons c) => 
				{ 
					SetCursor(); 
				} );
				OnLeave.DoEveryTime((float a, float b, eMouseButtons c) => 
				{
					if (m_relativeMousePos == null)
					{
						RemoveCursor();
					}
				});
				OnMouseUp.DoEveryTime((float a, float b, eMouseButtons c) => 
				{ 
					RemoveCursor();
				});
			}

			public override void Destroy()
			{
				RemoveCursor();
				base.Destroy();
			}

			void SetCursor()
			{ 
				// Guards against adding the cursor twice, since OnEnter can fire repeatedly while
				// the cursor is already registered.
				if (m_cursorID == -1)
				{
					m_cursorID = m_windowManager.AddCursor(GrabCursor);
				}
			}

			void RemoveCursor()
			{ 
				if (m_cursorID != -1)
				{
					m_windowManager.RemoveCursor(m_cursorID);
					m_cursorID = -1;
				}
			}
		}

		protected ImageGallery() { }

		public ImageGallery(IWindowInterface _interface, bool _readOnly)
		{
			WindowInterface = _interface;
			ReadOnly = _readOnly;
		}

		public virtual bool AcceptArrowKeys { get { return true; } }

		public Label SpriteNameLabel { get; protected set; }

		/// <summary>
		/// With _deactivate true it tears down bindings, thumbnails, preloaded images and the
		/// context menu, and freezes editing. With false it rebuilds from the current sprite when
		/// _setSprite is set, then restores menu, editing and read-only state.
		/// </summary>
		public void Deactivate(bool _deactivate, bool _setSprite)
		{
			if (_deactivate)
			{
				LayoutGadget.UnbindModelObject();
                if (m_infoOverlay != null)
                {
                    m_infoOverlay.UnbindModelObject();
                }
                ReleasePreloadedImages();
				m_galleryPanel.RemoveAllFrames();
				m_frameGadgets.Clear();
				m_contextMenu.DetachFromGadget(m_galleryPanel);
				// Disables play and loop, removes the frame label and blocks frame edits while
				// inactive.
				FreezeFrames(false, true, false);
			}
			else if (SpriteResource != null)
			{
				if (_setSprite)
				{
					SetResource(SpriteResource, 0);
				}
				m_contextMenu.AttachToGadget(m_galleryPanel, true);
				UnfreezeFrames();
				if (ReadOnly)
				{
					// Unfreezing above re-enables editing, so read-only galleries must be frozen
					// again.
					ApplyReadOnlyState(false);
				}
			}
		}

		/// <summary>
		/// Switches between full and mini button panels when the content height crosses
		/// MiniButtonHeight. m_bMiniButtonMode makes each switch happen once per crossing.
		/// </summary>
		protected void OnLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
		{
			float buttonPanelHeight = MiniButtonHeight.ToPixels(m_galleryPanel);
			if (!m_bMiniButtonMode && _contentArea.h < buttonPanelHeight)
			{
				m_maxiButtonPanel.RemoveFromParent();
				m_buttonContainer.AddChildGadget(m_miniButtonPanel, -1);

				// Refreshes the mini function button for the remembered function before the mini
				// panel is used.
				MiniToggleClick((int)m_miniFunction);
				m_bMiniButtonMode = true; // so we don't toggle repetitively while moving about the threshold

				m_galleryPanel.ShowDeleteButtons = false;
			}
			else if (m_bMiniButtonMode && _contentArea.h >= buttonPanelHeight)
			{
				m_miniButtonPanel.RemoveFromParent();
				m_buttonContainer.AddChildGadget(m_maxiButtonPanel, -1);
				m_bMiniButtonMode = false;

				m_galleryPanel.ShowDeleteButtons = true;
			}
		}

		/// <summary>
		/// Makes the mini toggles act like radio buttons, then configures the one function button
		/// for the chosen function. Only Onion makes it a toggle; Loop shows pressed for any mode
		/// but PlayOnce, and Play shows play or pause.
		/// </summary>
		protected void MiniToggleClick(int _buttonIndex)
		{
			for (int i = 0; i < (int)eButtonFunction.ButtonCount; ++i)
			{
				m_miniToggleButtons[i].Pressed = i == _buttonIndex;
			}
			m_miniFunctionButton.Icon = GetButtonIcon((eButtonFunction)_buttonIndex);
			// The toggle flag is cleared first so Loop and Play behave as plain buttons unless the
			// Onion case sets it again.
			m_miniFunctionButton.Flags &= ~eButtonFlags.ToggleButton;
			m_miniFunctionButton.Pressed = false;

			m_miniFunction = (eButtonFunction)_buttonIndex;
			switch (m_miniFunction)
			{
				case eButtonFunction.Onion:
					m_miniFunctionButton.Flags |= eButtonFlags.ToggleButton;
					m_miniFunctionButton.Pressed = m_bOnionSkinning;
					m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonOnion.ToolTipLocalisationCaption;
					break;
				case eButtonFunction.Loop:
					m_miniFunctionButton.Icon = GetLoopIcon(m_loopType);
					m_miniFunctionButton.Pressed = (int)m_loopType != (int)eLoopType.PlayOnce;
					m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonLoop.ToolTipLocalisationCaption;
					break;
				case eButtonFunction.Play:
					m_miniFunctionButton.Icon = GetPlayIcon(m_bPlaying);
					m_miniFunctionButton.ToolTipLocalisationCaption = m_buttonPlay.ToolTipLocalisationCaption;
					break;
			}
		}

		/// <summary>
		/// Looks up the frame and sprite-name labels only if they are not set yet, then freezes
		/// edits while still allowing animation.
		/// </summary>
		protected void ApplyReadOnlyState(bool _removeSpriteLabel)
		{
			m_currentFrameLabel = m_currentFrameLabel ?? LayoutGadget.FindGadget<Label>("current_frame_box", true);
			SpriteNameLabel = SpriteNameLabel ?? LayoutGadget.FindGadget<Label>("sprite_name_label", true);
			if (_removeSpriteLabel)
			{
				SpriteNameLabel.RequestDisabled = true;// so that it's removed from the layout.
			}
			FreezeFrames(true, false, false);
		}

		/// <summary>
		/// Order matters: the layout and its gadgets must exist before InitialiseDerived and the
		/// read-only state use them, and the icons are captured from the layout before any code
		/// swaps them.
		/// </summary>
		public void Initialise(GUIBase _parent, string _layoutName)
		{
			StyleManager.Set(this, "image_gallery_settings");
			List<IGadget> gadgets = WindowInterface.CreateLayout(_layoutName);
			LayoutGadget = gadgets[0] as ScrollPanel;

			_parent.AddGadget(LayoutGadget, -1);
			LayoutGadget.OnDestroyed.DoEveryTime(OnDestroyed);

			m_galleryPanel = LayoutGadget.FindGadget<ImageGalleryPanel>("gallery_panel", true);
			m_galleryPanel.ImageGallery = this;
			m_buttonPlay = LayoutGadget.FindGadget<Button>("button_play", true);
			m_buttonOnion = LayoutGadget.FindGadget<Button>("button_onion", true);
			m_buttonLoop = LayoutGadget.FindGadget<Button>("button_pingpong", true);

			InitialiseDerived();

			// Within this class m_currentFrameLabel is assigned only by ApplyReadOnlyState; when
			// this branch is skipped it must already be set before its arguments are written
			// below.
			if (!m_freezeFrames && ReadOnly)
			{
				ApplyReadOnlyState(false);
			}

			m_buttonPlay.OnButtonClick.DoEveryTime(PlayButtonClickEvent);
			m_buttonLoop.OnButtonClick.DoEveryTime(LoopButtonClickEvent);
			// The button's own click toggling is overridden on release so the pressed state always
			// matches the loop mode.
			m_buttonLoop.OnMouseUp.DoEveryTime((float a, float b, eMouseButtons c) =>
			{
				m_buttonLoop.Pressed = (int)m_loopType != (int)eLoopType.PlayOnce;
			});

			m_playButtonIcon = m_buttonPlay.Icon;
			m_loopButtonIcon = m_buttonLoop.Icon;
			if (m_buttonOnion != null)
			{
				m_onionButtonIcon = m_buttonOnion.Icon;
			}

			// The starting loop mode comes from the user preference, not from the previous
			// gallery.
			m_loopType = PreferencesManager.Get<eLoopType>("cloud.Image Editor.AnimLoopModeDefault", false);
			m_buttonLoop.Icon = GetLoopIcon(m_loopType);
			m_buttonLoop.Pressed = (int)m_loopType != (int)eLoopType.PlayOnce;

			m_galleryPanel.AddFrameButton.OnButtonClick.DoEveryTime(AddFrame);
			m_galleryPanel.OnOSDnd.DoEveryTime(OnOSDndEvent);

			m_currentFrameLabel.LocalisationArguments = new string[] { "0", "1" };

			CreateContextMenu();
		}

		protected virtual void InitialiseDerived() { }

		/// <summary>
		/// Releases image references and event listeners, then drops the shared clipboard once the
		/// instance counter falls to zero or below.
		/// </summary>
		protected virtual void OnDestroyed(GUIBase _g)
		{
			ReleasePreloadedImages();
			OnFrameSelected.ClearListeners();
			OnFrameDoubleClick.ClearListeners();

			--ms_instanceCount;
			if (ms_instanceCount <= 0)
			{
				ms_copySpriteSource = null;
				ms_copiedFrames = null;
			}
			if (m_contextMenu != null)
				m_contextMenu.Destroy();
		}

		/// <summary>
		/// Accepts dropped files only for editable bitmap sprites and only on the Drop event. The
		/// whole drop is rejected if any file fails TelvoTia.HasSupportedExtension.
		/// </summary>
		private void OnOSDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
		{
			if (ReadOnly)
			{
				return;
			}
			if (SpriteResource.type != eGMSpriteType.Bitmap)
			{
				return;
			}
			if (_type == eOSDndEventType.Drop)
			{
				if (_filenames != null && _filenames.All(TelvoTia.HasSupportedExtension))
				{
					OnAddImageFiles(_filenames);
				}
				else
				{
					// The message wording depends on whether more than one file was dropped.
					string message = _filenames != null && _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
					ConfirmDialog.ShowDialog("MessageDialog", null, message, "SpriteEditor_InvalidFileFormat_Title", null, true);
				}
			}
		}

		protected virtual void OnAddImageFiles(IReadOnlyList<string> _filenames) { }

		/// <summary>
		/// Sets the frozen flag that the edit methods check. _allowSetSpeed is not read here.
		/// </summary>
		public void FreezeFrames(bool _allowAnimate, bool _removeFrameLabel, bool _allowSetSpeed)
		{
			m_freezeFrames = true;
			if (!_allowAnimate)
			{
				m_buttonPlay.Deactivated = true;
				m_buttonLoop.Deactivated = true;
			}
			if (_removeFrameLabel)
			{
				m_currentFrameLabel.RequestDisabled = true;// so that it's removed from the layout.
				GUIBase label = LayoutGadget.FindGadget("current_frame_label", true);
				if (label != null)
				{
					label.RequestDisabled = true;//so that it's removed from the layout.
				}
			}
			m_galleryPanel.FreezeFrames = true;
		}

		public void UnfreezeFrames()
		{
			m_freezeFrames = false;
			m_buttonPlay.Deactivated = false;
			m_buttonLoop.Deactivated = false;
			m_currentFrameLabel.RequestDisabled = false;
			GUIBase label = LayoutGadget.FindGadget("current_frame_label", true);
			if (label != null)
			{
				label.RequestDisabled = false;
			}
			m_galleryPanel.FreezeFrames = false;
		}

		ContextMenu m_contextMenu;
		/// <summary>
		/// Editing entries are added only for editable galleries, while Copy is always available.
		/// Opening the menu pauses playback so the selection stops moving under it.
		/// </summary>
		void CreateContextMenu()
		{
			ContextMenu cm = new ContextMenu();
			if (!ReadOnly)
			{
				cm.AddLocalisedEntry("ImageEditor_AddFrame", "", "SpriteEditor.AddFrame", AddFrame);
				cm.AddLocalisedEntry("ImageEditor_InsertFrame", "", "Insert", InsertFrame);
				cm.AddLocalisedEntry("ImageEditor_DuplicateFrames", "", "ImageEditor.Duplicate", DuplicateSelectedFrames);
				cm.AddLocalisedEntry("ImageEditor_Cut", "", "Cut", CutSelectedFrames);
			}
			cm.AddLocalisedEntry("SpriteEditor_ContextMenu_Copy", "", "Copy", CopySelectedFrames);
			if (!ReadOnly)
			{
				cm.AddLocalisedEntry("SpriteEditor_ContextMenu_Paste", "", "Paste", PasteFrames);
				cm.AddLocalisedEntry("ImageEditor_DeleteFrames", "", "Delete", DeleteFrames);
			}
			cm.AttachToGadget(m_galleryPanel, true);
			m_contextMenu = cm;
			cm.OnActiveStateChange.DoEveryTime((bool _active) =>
			{
				if (_active && m_bPlaying)
				{
					TogglePlayButton();
				}
			});
		}

		/// <summary>
		/// Loads each frame's composite image and keeps a reference to those still loading. When
		/// every awaited load has reported, frames that failed are removed from the sprite and a
		/// warning is shown.
		/// </summary>
		private void PreloadFrameImages()
		{
			{
				ReleasePreloadedImages();
				if (SpriteResource != null && SpriteResource.frames.Count > 0 && SpriteResource.type != eGMSpriteType.Vector)
				{
					int countLoaded = 0;
					GMSpriteFrame[] fails = new GMSpriteFrame[SpriteResource.frames.Count];
					int waitingFor = 0;
					foreach (GMSpriteFrame frame in SpriteResource.frames)
					{
						// arrIndex is the number of images queued before this one, so failures
						// fill fails from its start in queue order.
						int arrIndex = waitingFor;
						string filename = frame.GetFullCompositePath();
						ImageRef image = ImageManager.Load(filename, false);
						if (image != null && !image.IsLoaded)
						{
							++waitingFor;
							GMSpriteFrame frame1 = frame;
							m_imagePreloadList.Add(image);
							image.OnLoadResult.DoOnce( (ImageRef _sender, bool _bSuccess, bool _bManualUpdate, irect _dirtyRect) => 
							{
								if (!_bSuccess)
								{
									fails[arrIndex] = frame1;
								}
								if (++countLoaded == waitingFor)
								{
									if (fails.Count((GMSpriteFrame _i) => _i != null) > 0)
									{
										// The warning and frame removal are deferred to the next
										// window process pass instead of running inside the load
										// callback.
										WindowManager.OnProcess.DoOnce((TimeSpan _deltatime) =>
										{
											int failCount = fails.Count((GMSpriteFrame _i) => _i != null);
											MessageDialog.ShowWarning("ImageEditor_UnableToLoadFrame", "ImageEditor_InvalidSpriteFrame", new string[] { SpriteResource.name, failCount.ToString() }, true, "cloud.Sprite Editor.Confirm Dialogs.Failed To Load Choice");
											ResourceList<GMSpriteFrame> frames = SpriteResource.frames;
											foreach (GMSpriteFrame frame in fails)
											{
												if (frame != null)
												{
													frames.Remove(frame);
												}
											}
											SpriteResource.frames = frames;
										});
									}
								}
							});
							// The reference taken here is released in ReleasePreloadedImages,
							// which runs again before every new preload.
							image.IncRefCount();
						}
					}
				}
			}
		}

		private void ReleasePreloadedImages()
		{
			foreach (ImageRef image in m_imagePreloadList)
			{
				image.DecRefCount();
			}
			m_imagePreloadList.Clear();
		}

		/// <summary>
		/// Accepts a sprite or an object; for an object, its spriteId sprite is shown.
		/// </summary>
		public void SetResource(ResourceBase _res, int _frameToSelect = 0)
		{
			SpriteResource = _res as GMSprite;
			GMObject o = _res as GMObject;
			if (o != null)
			{
				SpriteResource = o.spriteId;
			}

			LayoutGadget.BindModelObject(SpriteResource);
			if (m_infoOverlay != null)
            {
                m_infoOverlay.BindModelObject(SpriteResource);
            }

			int frameCount = SpriteResource.frames.Count;

			// Clamps the requested frame to the last one: 3 frames with a request of 5 select
			// index 2, and 0 frames give -1.
			_frameToSelect = Math.Min(_frameToSelect, frameCount - 1);

			RefreshFrames(_frameToSelect);

			if (!ReadOnly)
			{
				// Removing the handler before adding it keeps repeated SetResource calls from
				// subscribing it more than once.
				m_galleryPanel.OnFrameDragged.Remove(FrameDraggedEvent);
				m_galleryPanel.OnFrameDragged.DoEveryTime(FrameDraggedEvent);
			}

			OnSetResource(_res);
			PreloadFrameImages();
		}

		protected virtual void OnSetResource(ResourceBase _res) { }

		/// <summary>
		/// Updates one thumbnail. If it is the selected frame, the selection is applied again so
		/// its state and events refresh.
		/// </summary>
		protected void DisplayFrame(GMSpriteImage _image, int _frame)
		{
			DisplayFrame(_image.adapter<GMSpriteImageAdapter>().GetTexture(), _frame);
		}
		protected void DisplayFrame(GMSpriteVector _vector, int _frame)
		{
			m_galleryPanel.SetFrameVector(_vector, _frame);
			if (_frame == m_selectedFrameIndex)
			{
				SetSelectedFrame(_frame);
			}
		}
		protected void DisplayFrame(TextureRef _tex, int _frame)
		{
			m_galleryPanel.SetFrameTexture(_tex, _frame);
			if (_frame == m_selectedFrameIndex)
			{
				SetSelectedFrame(_frame);
			}
		}

		/// <summary>
		/// Right-clicking a frame already in the selection leaves the multi-selection intact so the
		/// context menu acts on all of it.
		/// </summary>
		private void FrameMouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons, int _frameIndex)
		{
			if (_buttons.HasFlag(eMouseButtons.Right))
			{
				if (m_frameGadgets[_frameIndex].Selected)
				{
					return;
				}// keep selection intact when right clicking on selection -> asking for copy/paste etc.
			}
			SelectFrame(_frameIndex, true);
		}

		private void FrameMouseLeftDoubleClickEvent(float _mousex, float _mousey, eMouseButtons _buttons, int _frameIndex)
		{
			if (OnFrameDoubleClick.HasListeners)
			{
				OnFrameDoubleClick.Throw(_frameIndex);
			}
		}

		/// <summary>
		/// _targetIndex is an insertion slot from 0 to the frame count. Dropping on the frame's own
		/// slot or the slot after it changes nothing.
		/// </summary>
		private void FrameDraggedEvent(int _draggedFrameIndex, int _targetIndex)
		{
			if (_targetIndex >= 0 && _targetIndex <= m_frameGadgets.Count && _targetIndex != _draggedFrameIndex && _targetIndex != _draggedFrameIndex + 1)
			{
				// Moving forward, removing the frame first shifts later slots down by one.
				// Dragging frame 1 to slot 4 inserts at 3, just after the old frame 3.
				if (_draggedFrameIndex < _targetIndex)
				{
					--_targetIndex;
				}

				UndoManager.DoUndoableAction(string.Format("Move frame {0} to {1}", _draggedFrameIndex, _targetIndex), SpriteResource, () =>
				{
					ResourceList<GMSpriteFrame> frameList = SpriteResource.frames;
					GMSpriteFrame temp = frameList[_draggedFrameIndex];
					frameList.RemoveAt(_draggedFrameIndex);
					frameList.Insert(_targetIndex, temp);
					SpriteResource.frames = frameList;
				});
			}
		}

		/// <summary>
		/// Called every frame. Holding Num1 or Num2 for kHoldDelay seconds after a step starts
		/// cycling backward or forward; releasing the key stops it.
		/// </summary>
		public void ProcessEvent(TimeSpan _deltaTime)
		{
			bool cycleBack = KeyboardManager.IsKeyDown(Key.Num1) && m_bAllowCycleBack;
			bool cycleFwd = KeyboardManager.IsKeyDown(Key.Num2) && m_bAllowCycleFwd;
			if (!cycleBack)
				m_bAllowCycleBack = false;
			if (!cycleFwd)
				m_bAllowCycleFwd = false;

			// Ends cycling as soon as the key for the current direction is no longer held or no
			// longer allowed.
			if ((m_cycleAnim < 0f && !cycleBack) || (m_cycleAnim > 0f && !cycleFwd))
			{
				CyclePlayback(false);
			}
			else if (m_cycleAnim == 0)
			{
				if (cycleBack || cycleFwd)
				{
					m_holdTime += (float)_deltaTime.TotalSeconds;
					if (m_holdTime >= kHoldDelay)
					{
						CyclePlayback(true, !cycleFwd);
					}
				}
				else
				{
					// The hold timer restarts whenever neither cycle key is held while idle.
					m_holdTime = 0f;
				}
			}
		}

		/// <summary>
		/// Wraps around: with 5 frames, index 4 goes to 0. It also stops playback and arms forward
		/// cycling for ProcessEvent.
		/// </summary>
		public void NextFrame()
		{
			int count = SpriteResource.frames.Count;
			if (count > 0)
			{
				SetSelectedFrame((m_selectedFrameIndex + 1) % count);
			}
			StopPlayback();
			m_bAllowCycleFwd = true;
		}
		public void PreviousFrame()
		{
			int count = SpriteResource.frames.Count;
			if (count > 0)
			{
				// Index 0, and also -1, wrap to the last frame.
				int frame = m_selectedFrameIndex > 0 ? m_selectedFrameIndex - 1 : count - 1;
				SetSelectedFrame(frame);
			}
			StopPlayback();
			m_bAllowCycleBack = true;
		}

		/// <summary>
		/// With _bCheckKeys, the multi-select hotkey toggles one frame and the range hotkey selects
		/// from the primary frame to the clicked one. Otherwise only the clicked frame is selected.
		/// Playback is paused first.
		/// </summary>
		public void SelectFrame(int _frameIndex, bool _bCheckKeys = false)
		{
			if (m_bPlaying)
				TogglePlayButton();

			_frameIndex = MathHelper.Clamp(_frameIndex, 0, m_frameGadgets.Count - 1);
			if (_bCheckKeys && Hotkey.IsPressed("Select Multiple"))
			{
				//Ctrl+Click
				List<int> guantlet = new List<int>(m_selectedFrames);
				if (guantlet.Contains(_frameIndex))
				{
					// The last selected frame can never be removed by a toggle, so the selection
					// is never empty.
					if (guantlet.Count > 1)
					{
						guantlet.Remove(_frameIndex);
						// If the primary frame is removed, the most recently added remaining frame
						// becomes primary.
						if (m_selectedFrameIndex == _frameIndex)
						{
							SelectedFrame = guantlet[guantlet.Count - 1];
						}
					}
				}
				else
				{
					guantlet.Add(_frameIndex);
					SelectedFrame = _frameIndex;
				}
				SetSelectedFrames(guantlet);
			}
			else if (_bCheckKeys && Hotkey.IsPressed("Select Range"))
			{
				//Shift+Click
				List<int> guantlet = new List<int>();

				// Range is inclusive and does not move the primary: primary 2 and a click on 5
				// select 2, 3, 4 and 5.
				int fromIndex = MathHelper.Clamp(Math.Min(_frameIndex, m_selectedFrameIndex), 0, m_frameGadgets.Count - 1);
				int toIndex = MathHelper.Clamp(Math.Max(_frameIndex, m_selectedFrameIndex), 0, m_frameGadgets.Count - 1);
				for (int i = fromIndex; i <= toIndex; ++i)
				{
					guantlet.Add(i);
				}
				SetSelectedFrames(guantlet);
			}
			else
			{
				SetSelectedFrame(_frameIndex);
			}
		}

		/// <summary>
		/// Replaces the multi-selection with this one frame, or with none for -1, and makes it
		/// primary.
		/// </summary>
		public void SetSelectedFrame(int _frameIndex)
		{
			foreach (GalleryFrame _gadget in m_frameGadgets)
			{
				_gadget.Selected = false;
			}

			m_selectedFrames.Clear();
			if (_frameIndex >= 0)
			{
				m_selectedFrames.Add(_frameIndex);
			}
			SelectedFrame = _frameIndex;
			m_galleryPanel.FrameSelectionUpdated();
		}

		/// <summary>
		/// Marks every gadget selected without changing the primary frame index.
		/// </summary>
		public void SelectAllFrames()
		{
			int count = m_frameGadgets.Count;
			m_selectedFrames.Clear();
			for (int i = 0; i < count; ++i)
			{
				m_selectedFrames.Add(i);
				m_frameGadgets[i].Selected = true;
			}

			m_galleryPanel.FrameSelectionUpdated();
		}

		/// <summary>
		/// Every index must be valid in m_frameGadgets, both the ones cleared and the ones set.
		/// </summary>
		private void SetSelectedFrames(IEnumerable<int> _frames)
		{
			foreach (int i in m_selectedFrames)
			{
				m_frameGadgets[i].Selected = false;
			}
			m_selectedFrames.Clear();
			foreach (int i in _frames)
			{
				m_selectedFrames.Add(i);
				m_frameGadgets[i].Selected = true;
			}
			m_galleryPanel.FrameSelectionUpdated();
		}

		/// <summary>
		/// Advances playback by elapsed time. For example 16 ms at 15 frames per second moves
		/// m_animFrame by 0.24 frames.
		/// </summary>
		public void Tick(TimeSpan dateTime)
		{
			if (m_bPlaying)
			{
				float animationSpeed = (float)(dateTime.TotalMilliseconds * AnimPlaybackRate * 0.001f);
				int count = SpriteResource.frames.Count;
				bool cycle = m_cycleAnim != 0;
				// PingPong needs more than two frames; with two or fewer it plays as a plain loop.
				if (m_loopType == eLoopType.PingPong && !cycle && count > 2)
				{
					// With 4 frames the cycle is 6 steps long: positions 4.5 and 5.2 map back to
					// frames 2 and 1, giving 0,1,2,3,2,1.
					int loopFrameCount = count * 2 - 2;
                    m_animFrame = (m_animFrame + animationSpeed) % loopFrameCount;
                    float playbackFrame = m_animFrame >= count ? loopFrameCount - (int)m_animFrame : m_animFrame;

					SetSelectedFrame((int)playbackFrame);
				}
				else
				{
					if (m_bReversePlayback)
					{
                        // The C# remainder keeps the sign, so a negative result is moved back into
                        // 0 to count.
                        m_animFrame = (m_animFrame - animationSpeed) % count;
						if (m_animFrame < 0)
						{
							m_animFrame += count;
						}
					}
					else
					{
						// PlayOnce stops on the last frame once the next step would reach it: with
						// 5 frames, 3.8 plus 0.3 reaches 4.1, so playback stops on frame 4.
						if (m_loopType == eLoopType.PlayOnce && m_animFrame + animationSpeed >= count - 1 && !cycle)
						{
							m_animFrame = count - 1;
							StopPlayback();
						}
						else
							m_animFrame = (m_animFrame + animationSpeed) % count;
					}

					SetSelectedFrame((int)m_animFrame);
				}
				// Marks the frame currently shown by playback. SelectedFrame clears this to -1
				// when a frame is chosen while paused.
				m_galleryPanel.PlaybackFrame = SelectedFrame;
			}
		}

		public void TogglePlayback()
		{
			PlayButtonClickEvent();
		}

		/// <summary>
		/// Sets direction and cycle state. Play is toggled only when the state changes, and then
		/// playback restarts from the selected frame.
		/// </summary>
		private void CyclePlayback(bool _bPlay, bool _bReverse = false)
		{
			m_bReversePlayback = _bReverse;
			m_cycleAnim = _bPlay ? (_bReverse ? -1 : 1) : 0;
			if (_bPlay != m_bPlaying)
			{
				TogglePlayButton();
				m_animFrame = m_selectedFrameIndex;
			}
		}

		/// <summary>
		/// Starting PlayOnce from the last frame rewinds to frame 0. A resumed play keeps the
		/// fractional position it was paused at.
		/// </summary>
		protected void PlayButtonClickEvent()
		{
			TogglePlayButton();
			if (m_bPlaying)
			{
				int frameCount = SpriteResource.frames.Count;
				if (m_selectedFrameIndex == frameCount - 1 && m_loopType == eLoopType.PlayOnce)
				{
					SetSelectedFrame(0);
					m_bResumeAnim = false;
				}

                if (!m_bResumeAnim)
                {
                    m_animFrame = m_selectedFrameIndex;
                }
            }
        }

		/// <summary>
		/// Pausing sets the resume flag so the next play continues where it stopped. Starting play
		/// cancels any image effect first.
		/// </summary>
		private void TogglePlayButton()
		{
			if (m_bPlaying)
			{
				m_bPlaying = false;
				m_buttonPlay.Icon = m_playButtonIcon;
				m_bResumeAnim = true;
				OnTogglePlay(m_bPlaying);
			}
			else
			{
				CancelImageEffect();
				m_bPlaying = true;
				m_buttonPlay.Icon = PauseButtonIcon;
				OnTogglePlay(m_bPlaying);
			}
			
			if (m_miniFunctionButton != null)
			{
				m_miniFunction = eButtonFunction.Play;
				m_miniFunctionButton.Icon = m_buttonPlay.Icon;
			}
		}

		protected virtual void OnTogglePlay(bool _playing) { }
		protected virtual void CancelImageEffect() { }

		public void StopPlayback()
		{
			if (m_bPlaying)
			{
				TogglePlayButton();
			}
		}

		/// <summary>
		/// Cycles PlayOnce, Loop, PingPong and back to PlayOnce.
		/// </summary>
		protected void LoopButtonClickEvent()
		{
			int loopState = ((int)m_loopType + 1) % (int)eLoopType.LoopTypeCount;
			m_loopType = (eLoopType)loopState;
			string icon = GetLoopIcon(m_loopType);
			m_buttonLoop.Icon = icon;
			m_buttonLoop.Pressed = (int)m_loopType != (int)eLoopType.PlayOnce;

			if (m_miniFunctionButton != null)
			{
				m_miniFunction = eButtonFunction.Loop;
				m_miniFunctionButton.Icon = icon;
			}
		}

		public void AddFrame()
		{
			if (m_freezeFrames)
			{
				return;
			}

			UndoManager.DoUndoableAction("Add frame", SpriteResource, () =>
			{
				SpriteResource.adapter<GMSpriteAdapter>().AddFrame();
			});
		}
		public void InsertFrame()
		{
			if (m_freezeFrames)
				return;

			// The new frame goes right after the primary frame; with no selection (-1) it goes at
			// index 0.
			int insert = m_selectedFrameIndex + 1;
			UndoManager.DoUndoableAction("Insert frame at " + insert, SpriteResource, () =>
			{
				SpriteResource.adapter<GMSpriteAdapter>().AddFrame(insert, true);
			});
		}

		static GMSprite ms_copySpriteSource = null;
		/// <summary>
		/// Moves the OnDeleted subscription from the old source sprite to the new one, so the
		/// clipboard is dropped when the source sprite is deleted.
		/// </summary>
		private static GMSprite CopySpriteSource
		{
			get 
			{ 
				return ms_copySpriteSource; 
			}
			set
			{
				if (value != ms_copySpriteSource)
				{
					if (ms_copySpriteSource != null)
						ms_copySpriteSource.OnDeleted -= CopySpriteDeleted;
					ms_copySpriteSource = value;
					if (ms_copySpriteSource != null)
						ms_copySpriteSource.OnDeleted += CopySpriteDeleted;
				}
			}
		}
		
		static void CopySpriteDeleted(object _sender)
		{
			ms_copiedFrames = null;
			CopySpriteSource = null;
		}

		/// <summary>
		/// Keeps each copied frame with its keyframe so a same-size paste can restore the stretch
		/// and length.
		/// </summary>
		struct CopyItem
		{
			public Keyframe<SpriteFrameKeyframe> Key;
			public GMSpriteFrame Frame;
		}
		static List<CopyItem> ms_copiedFrames;
		public bool HaveCopiedFrames()
		{
			return ms_copiedFrames != null && ms_copiedFrames.Count > 0;
		}

		/// <summary>
		/// Fills the shared clipboard from the frames track keyframes at the selected indices, in
		/// selection order. An index that throws is logged and skipped.
		/// </summary>
		public void CopySelectedFrames()
		{
			ms_copiedFrames = new List<CopyItem>();
			CopySpriteSource = SpriteResource;
			foreach (int i in m_selectedFrames)
			{
				try
				{
					Keyframe<SpriteFrameKeyframe> key = SpriteResource.adapter<GMSpriteAdapter>().getFramesTrack().keyframes.Keyframes[i];
					ms_copiedFrames.Add(new CopyItem { Key = key, Frame = key.First().Id as GMSpriteFrame });
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Default, "Exception when trying to copy frame {0} of sprite {1}:\n{2}",
						i, SpriteResource.name, e);
					continue;
				}
			}
		}

		public void CutSelectedFrames()
		{
			if (m_freezeFrames || m_selectedFrames == null || !m_selectedFrames.Any())
			{
				return;
			}
			CopySelectedFrames();
			DeleteFrames();
		}

		/// <summary>
		/// Pastes after the primary frame, in copy order. Nothing happens when frozen, when the
		/// clipboard is empty, or when the source sprite type differs.
		/// </summary>
		public void PasteFrames()
		{
			if (m_freezeFrames)
			{
				return;
			}

			if (ms_copiedFrames == null || ms_copiedFrames.Count == 0 || ms_copySpriteSource == null)
			{
				return;
			}

			if (SpriteResource.type != ms_copySpriteSource.type)
			{
				return;
			}


			int copySrcWidth = ms_copySpriteSource.width;
			int copySrcHeight = ms_copySpriteSource.height;

			// With different dimensions every layer is resized to the target size. This route uses
			// only the frame images, so keyframe stretch and length are not carried over.
			if (copySrcWidth != SpriteResource.width || copySrcHeight != SpriteResource.height)
			{
				UndoManager.DoUndoableAction("Paste frame(s) resize", SpriteResource, () =>
				{
					int pasteAt = m_selectedFrameIndex + 1;

					List<GMImageLayer> copySpritelayerList = ms_copySpriteSource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
					List<GMImageLayer> targetSpritelayerList = SpriteResource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);					
					int targetLayerCount = targetSpritelayerList.Count;
					int layerCountMin = Math.Min(copySpritelayerList.Count, targetSpritelayerList.Count);

					foreach (CopyItem item in ms_copiedFrames)
					{
						ResizeAndCopyFrameToSprite(item.Frame, pasteAt, ms_copySpriteSource, SpriteResource);
						pasteAt++;
					}

					for (int i = targetLayerCount; i < layerCountMin; ++i)
					{
						targetSpritelayerList[i].name = copySpritelayerList[i].name;
					}
				});				
			}
			else
			{
				UndoManager.DoUndoableAction("Paste frame(s)", SpriteResource,
					() =>
					{
						int pasteAt = m_selectedFrameIndex + 1;
						foreach (CopyItem item in ms_copiedFrames)
						{
							GMSpriteFrame frame = item.Frame;
							SpriteResource.adapter<GMSpriteAdapter>().AddFrame(frame, pasteAt++, item.Key.Stretch, item.Key.Length);
						}
					}
				);
			}
		}

		/// <summary>
		/// Makes the last selected frame primary so the copies are inserted right after it, then
		/// restores the original selection indices. This replaces the shared clipboard.
		/// </summary>
		public void DuplicateSelectedFrames()
		{
			List<int> sel = new List<int>(m_selectedFrames);
			if (sel.Any())
			{
				SelectedFrame = sel.Last();
				CopySelectedFrames();
				PasteFrames();

				SetSelectedFrames(sel);
				WindowInterface.SetFocus(m_galleryPanel, true, false, false);
			}
		}

		/// <summary>
		/// Builds one resized image per layer of the source sprite's flat layer list and adds them
		/// as a frame at index. It returns null for vector targets, where nothing is added.
		/// </summary>
		public static GMSpriteFrame ResizeAndCopyFrameToSprite(GMSpriteFrame copy, int index, GMSprite copyFrom, GMSprite target)
		{
			int copySrcWidth = copyFrom.width;
			int copySrcHeight = copyFrom.height;

			List<GMImageLayer> copySpritelayerList = copyFrom.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			int targetLayerCount = copySpritelayerList.Count;
			if (target.type != eGMSpriteType.Vector)
			{
				List<TelvoTia> layerList = new List<TelvoTia>(targetLayerCount);
				for (int i = 0; i < targetLayerCount; i++)
				{
					GMSpriteBitmap layer = (GMSpriteBitmap)copy.adapter<GMSpriteFrameAdapter>().GetLayerImage(copySpritelayerList[i]);
					TelvoTia image = new TelvoTia(copySrcWidth, copySrcHeight, layer.adapter<GMSpriteBitmapAdapter>().GetPixels()).GetResizedImage(target.width, target.height);
					layerList.Add(image);
				}

				return target.adapter<GMSpriteAdapter>().AddFrame(layerList, index);
			}
			return null;
		}
		/// <summary>
		/// Deletes every selected frame in one undoable action, then focuses a selected gadget and
		/// schedules an incremental project save after layout.
		/// </summary>
		public void DeleteFrames()
		{
			if (m_freezeFrames)
			{
				return;
			}

			UndoManager.DoUndoableAction(string.Format("Delete {0} frames", m_selectedFrames.Count), SpriteResource, () =>
			{
				ResourceList<GMSpriteFrame> frames = SpriteResource.frames;
				// Deleting from highest to lowest keeps the lower indices valid: {1,3} removes 3
				// and then 1.
				foreach (int i in m_selectedFrames.OrderByDescending((int _i) => _i))
				{
					frames[i].adapter<GMSpriteFrameAdapter>().EnsureLoaded();
					SpriteResource.DeleteFrameData(frames[i]);
					frames.RemoveAt(i);
				}

				SpriteResource.frames = frames;
				// A sprite never ends with zero frames; a blank one is added.
				if (SpriteResource.frames.Count == 0)
				{
					SpriteResource.adapter<GMSpriteAdapter>().AddFrame();
				}
			});

			GalleryFrame gf = m_frameGadgets.Find((GalleryFrame _frame) => _frame.Selected);
			if (gf != null)
			{
				WindowInterface.SetFocus(gf, true, false, false);
			}
			WindowManager.OnPostLayout.DoOnce(() => { IDE.SaveProjectIncremental(); });
		}
		private void DeleteFrame(int _index)
		{
			if (m_freezeFrames)
			{
				return;
			}

			ResourceList<GMSpriteFrame> frames = SpriteResource.frames;

			if (_index >= 0 && _index < frames.Count)
			{
				UndoManager.DoUndoableAction("Delete Frame", SpriteResource, () =>
				{
					frames[_index].adapter<GMSpriteFrameAdapter>().EnsureLoaded();
					SpriteResource.DeleteFrameData(frames[_index]);
					frames.RemoveAt(_index);
					SpriteResource.frames = frames;
					if (SpriteResource.frames.Count == 0)
					{
						SpriteResource.adapter<GMSpriteAdapter>().AddFrame();
					}
				});
			}
			WindowManager.OnPostLayout.DoOnce(() => { IDE.SaveProjectIncremental(); });
		}

		/// <summary>
		/// Rebuilds every thumbnail gadget. Without an explicit index, it reselects the same frame
		/// object wherever it now sits, then falls back to the old index, clamped to the last
		/// frame.
		/// </summary>
		public void RefreshFrames(int _selIndex = -1)
		{
			m_galleryPanel.RemoveAllFrames();
			m_frameGadgets.Clear();
			CreateFrameGadgets();

			int count = SpriteResource.frames.Count;

			int findFrameIndex = _selIndex;
			if (findFrameIndex == -1)
			{
				if (SpriteResource.frames.Count > 0 && m_selectedFrameId != null)
				{
					findFrameIndex = SpriteResource.frames.FindIndex((GMSpriteFrame _frame) => _frame == m_selectedFrameId);
				}
				if (findFrameIndex == -1)
				{
					findFrameIndex = m_selectedFrameIndex;
				}
			}
			if (findFrameIndex >= count)
			{
				findFrameIndex = count - 1;
			}

			SetSelectedFrame(findFrameIndex);

			OnRefreshFrames();
			LayoutGadget.DirtyLayout();
			LayoutGadget.RequireRender = true;
		}

		protected virtual void OnRefreshFrames() { }

		ConfirmDialog m_deleteDialog = null;
		/// <summary>
		/// Creates one gadget per frame, wires its input to the frame index and sets its thumbnail.
		/// </summary>
		private void CreateFrameGadgets()
		{
			for (int i = 0; i < SpriteResource.frames.Count; ++i)
			{
				GalleryFrame frame = new GalleryFrame(SpriteResource);
				m_galleryPanel.Panel.AddGadget(frame, -1);
				m_frameGadgets.Add(frame);
				m_contextMenu.AttachToGadget(frame, true);

				// Captures a per-iteration copy so each closure keeps its own frame index.
				int frameIndex = i;
				frame.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
				{
					FrameMouseDownEvent(_mousex, _mousey, _buttons, frameIndex);
				});
				frame.OnMouseLeftDoubleClick.DoEveryTime((float _mx, float _my, eMouseButtons _b ) =>
				{
					FrameMouseLeftDoubleClickEvent(_mx, _my, _b, frameIndex);
				});

				if (ReadOnly)
				{
					frame.DeleteButton.RequestDisabled = true;
					frame.AllowDrag = false;
				}
				else
				{
					frame.AllowDrag = true;
					frame.DeleteButton.OnButtonClick.DoEveryTime(delegate()
					{
						// Only one delete confirmation is open at a time; an earlier one is closed
						// first.
						if (m_deleteDialog != null)
						{
							m_deleteDialog.Close();
						}

						m_deleteDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
																	new ConfirmDialog.ConfirmDialogResult(
																		(ConfirmDialog.eResult _result) =>
																		{
																			if (_result != ConfirmDialog.eResult.OK)
																			{
																				return;
																			}
																			// A confirmed delete on a frame in the selection
																			// deletes the whole selection; otherwise only that
																			// frame is deleted.
																			if (frame.Selected)
																			{
																				DeleteFrames();
																			}
																			else
																			{
																				DeleteFrame(frameIndex);
																			}
																		}),
																	"Dialog_DeleteFrame_Query",
																	"Dialog_Confirm",
																	"cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm");
						if (m_deleteDialog != null)
						{
							m_deleteDialog.OnCloseBegin.DoEveryTime(()=> 
							{
								m_deleteDialog = null;
							});
							AddWindow(m_deleteDialog);
						}
					});
				}

				// Vector frames get a vector thumbnail, and all other frames a texture from the
				// composite image.
				GMSpriteImage image = SpriteResource.frames[i].GetCompositeImage();
				if (image is GMSpriteVector)
				{
					m_galleryPanel.SetFrameVector((GMSpriteVector)image, i);
				}
				else
				{
					m_galleryPanel.SetFrameTexture(image.adapter<GMSpriteImageAdapter>().GetTexture(), i);
				}
			}
		}

		protected virtual void AddWindow(GUIBase _window) { }
	}
}
