/*
 * Connects one animation entry's layout gadgets to the owning animations editor. The constructor
 * looks up each gadget by name and skips any it cannot find. It then hooks events that report back
 * to the owner: a frame-count change resizes the animation, focusing the horizontal scroll bar or
 * toggling play selects this entry, and the delete button removes it. Finally it binds the whole
 * layout to the owner's tile set as its model.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor
{
	public class TileAnimationInfo
	{
		public bool Unassigned { get; set; }
		public GUIBase EntryPanel { get; private set; }
		public ComboBox FramesComboBox { get; private set; }
		public TileSetEditor_AnimationFrames AnimationFrames { get; private set; }
		public TileSetEditor_PlayAnimationFrame PlayAnimationFrame { get; private set; }
		public Button PlayAnimation { get; private set; }
		public Label SelectFrameCount { get; private set; }

		public TileAnimationInfo(bool _unassigned, int _frames, GUIBase _layout,
			TileSetEditor_Animations _owner)
		{
			Unassigned = _unassigned;

			EntryPanel = _layout;

			// Frame count selection.
			SelectFrameCount = EntryPanel.FindGadget<Label>("select_frame_count", true);
			// A nonzero starting frame count hides the "select frame count" hint at once. For
			// zero, the hint stays until the combo box yields a value that parses.
			if (SelectFrameCount != null && _frames != 0)
				SelectFrameCount.RequestDisabled = true;
			FramesComboBox = EntryPanel.FindGadget<ComboBox>("frame_selection", true);
			if (FramesComboBox != null)
			{
				FramesComboBox.ValueFromString(_frames.ToString());

				FramesComboBox.OnValueChanged.DoEveryTime((_value) =>
				{
					int syncFrames = 0;
					// A value that is not an integer is ignored, so neither the hint nor the
					// owner's animation length changes.
					if (int.TryParse(_value, out syncFrames))
					{
						// Disable Select Frame hint.
						if (SelectFrameCount != null)
							SelectFrameCount.RequestDisabled = true;

						_owner.UpdateAnimationLength(syncFrames, this);
					}
				});
			}

			// Tile display
			AnimationFrames = EntryPanel.FindGadget<TileSetEditor_AnimationFrames>("animation_tile_display", true);
			if (AnimationFrames != null)
			{
				// The frame display uses the owner to find its list index and scale. It uses this
				// entry to read Unassigned and the combo box's frame count while rendering.
				AnimationFrames.Animations = _owner;
				AnimationFrames.AnimationInfo = this;

				// ScrollBars[1] is taken as the horizontal bar; gaining focus on it makes this the
				// selected animation.
				ScrollBar hscrollbar = AnimationFrames.FramePanel != null
					? AnimationFrames.FramePanel.ScrollBars[1] : null;
				if (hscrollbar != null)
				{
					hscrollbar.OnFocus.DoEveryTime((_focus) =>
					{
						if (_focus)
							_owner.SelectAnimation(this);
					});
				}
			}

			// Play animation frame
			PlayAnimationFrame = EntryPanel.FindGadget<TileSetEditor_PlayAnimationFrame>(
				"play_anim_frame", true);
			if (PlayAnimationFrame != null)
				PlayAnimationFrame.Animations = _owner;

			// Delete button
			Button deleteanim = _layout.FindGadget<Button>("delete_anim", true);
			if (deleteanim != null)
			{
				deleteanim.OnButtonClick.DoEveryTime(() =>
				{
					_owner.DeleteAnimation(this);
				});
			}

			// Play animation
			PlayAnimation = _layout.FindGadget<Button>("play_anim", true);
			if (PlayAnimation != null)
			{
				PlayAnimation.Pressed = false;

				PlayAnimation.OnButtonStateChange.DoEveryTime((_pressed) =>
				{
					// The pressed state goes to the frame player first, and this entry is selected
					// before UpdatePlayAnimation runs, so the refresh sees it as the selected
					// animation.
					PlayAnimationFrame.PlayAnimation = _pressed;
					_owner.SelectAnimation(this);
					_owner.UpdatePlayAnimation();
				});
			}

			// Connect the layout with the tileset as a model.
			_layout.BindModelObject(_owner.TileSet);
		}
	}
}
