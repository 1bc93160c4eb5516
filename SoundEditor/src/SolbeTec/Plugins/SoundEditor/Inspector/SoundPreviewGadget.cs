/*
 * Inspector preview gadget that builds its controls from the "Ins_SoundPreviewPanel" layout and
 * connects its play, stop and loop buttons and its waveform graph to one SoundInstance. SetSource
 * assigns the Sound property, which moves the change watcher to the new asset and swaps it into
 * the instance. The instance's conversion events drive the status labels, the spinner, the size
 * figures and the graph image. Playback and stop events drive the play button style and the
 * scrubber. Per-frame ProcessEvent polls the playback offset unless the user is dragging on the
 * graph, where mouse down, move and up set the scrubber and seek. The constructor registers two
 * commands and a per-frame handler, and Destroy removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Sound;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.SoundEditor.Inspector
{
	// Inspector pane gadget for the Sound
	internal class SoundPreviewGadget : Grid, IInspectorPreviewGadget
	{
		IWindowInterface m_iwin;

		/// <summary>
		/// Drawn by GraphCellRender as the 2-unit-wide vertical scrubber line.
		/// </summary>
		[CSS("scrubber_colour", "scrubber line colour")]
		public Colour ScrubberColour { get; set; } = new Colour(0xFF6DCAFFu);

		// Controls
		private Button m_stopButton;
		private Button m_playButton;
		private ToggleButton m_loopButton;
		private Grid m_sizeGraphGrid;
		private GUIBase m_graphCell;
		private Grid m_graphLabelGrid;
		private Image m_graphImage;

		// Image path callback
		private string m_graphImagePath;

		/// <summary>
		/// Position of the scrubber when playback isn't happening.
		/// Animated only in the rendering, as to not update the GUI while in the middle of a grab event.
		/// </summary>
		private float m_scrubberPos;

		private Image m_graphProgressSpinner;

		private Colour m_graphLabelTopColour;
		private Label m_graphLabelTop;
		private Label m_graphLabelBottom;

		private Label m_duration;

		private Label m_origSizeName;
		private Label m_origSizeVal;
		private Label m_exportSizeName;
		private Label m_exportSizeVal;
		private Label m_sizeRatioName;
		private Label m_sizeRatioVal;
		private Button m_showSizeLabelsButton;
		private Button m_hideSizeLabelsButton;
		private Button m_copySizeLabelsButton;

		// Sound Instance (audio abstraction class)
		private SoundInstance m_soundInstance;

		private long m_stopCommandId;
		private long m_browseCommandId;

		// Sound file itself
		private GMSound m_sound;
		/// <summary>
		/// Assigning a different sound moves the change watcher from the old asset to the new one
		/// and then reloads the instance through ChangeSound. Assigning the same reference does
		/// nothing, so no reload happens.
		/// </summary>
		private GMSound Sound
		{
			get { return m_sound; }
			set
			{
				if (value != m_sound)
				{
					if (m_sound != null)
					{
						m_sound.StopWatchingForChange(SoundChanged);
					}

					m_sound = value;

					if (m_sound != null)
					{
						m_sound.StartWatchingForChange(SoundChanged);
					}

					ChangeSound();
				}
			}
		}

		// Playback
		private bool m_bPlaying;
		/// <summary>
		/// Tracks only the button state: it switches the play button between the stop and play
		/// styles and is skipped when the value is unchanged. It never starts or stops audio
		/// itself.
		/// </summary>
		private bool Playing
		{
			get { return m_bPlaying; }
			set
			{
				if (value != m_bPlaying)
				{
					m_bPlaying = value;
					m_playButton.StyleName = m_bPlaying ? "dopesheet_btn_stop" : "dopesheet_btn_play";
				}
			}
		}

		private float m_playPosition;
		/// <summary>
		/// Stores the position in the instance's duration units and derives the 0..1 scrubber
		/// fraction from it. For example, 1.5 of a duration of 3.0 gives 0.5, and 4.0 clamps to
		/// 1.0. A zero duration gives 0 rather than dividing by zero. The setter also refreshes the
		/// duration label and requests a redraw.
		/// </summary>
		private float PlaybackPosition
		{
			get { return m_playPosition; }
			set
			{
				m_playPosition = value;

				float dur = m_soundInstance.Duration;
				if (dur != 0.0f)
				{
					m_scrubberPos = MathHelper.Clamp(m_playPosition / dur, 0.0f, 1.0f);
				}
				else
				{
					m_scrubberPos = 0.0f;
				}

				m_duration.LocalisationArguments = FormatDurationString(m_playPosition, dur);
				RequireRender = true;
			}
		}

		/// <summary>
		/// Used only to obtain a MethodInfo for Command.add.
		/// </summary>
		public delegate void BrowseForSoundFn(GMSound asset, Action onCopyBegin);

		/// <summary>
		/// Static so it can be registered as a command with a null target; a null sound does
		/// nothing.
		/// </summary>
		public static void BrowseForSoundFile(GMSound sound, Action onCopyBegin)
		{
			sound?.adapter<GMSoundAdapter>().BrowseForSoundFile(onCopyBegin);
		}

		public delegate void StopSoundFn(GMSound asset);

		/// <summary>
		/// True while an UpdateSoundFile swap is queued, so repeated change notifications before it
		/// runs queue only one swap.
		/// </summary>
		private bool m_bUpdateSoundFile;

		// This is a static event registration, which is why it's not unregistered with CloseRegistrations
		private SystemWeakEventRegistration<ProcessEvent> m_registration_ProcessEvent;

		// Prevents the sound properties themselves from being edited, only the preview.
		private bool m_readOnly;
		public bool ReadOnly
		{
			get { return m_readOnly; }
			set { m_readOnly = value; }
		}

		public SoundPreviewGadget(IWindowInterface _iwin)
		{
			m_iwin = _iwin;

			// generate GUI layout
			this.GridRowLayout = new GridLayout[]
			{
				new GridLayout(1.0f, eGridLayoutMode.RemainderProportion)
			};
			this.GridResizeMode = eGridResizeMode.ResizeGrid;

			// The first element of the created layout is the root panel, and every control below
			// is looked up inside it by name.
			var gui = m_iwin.CreateLayout("Ins_SoundPreviewPanel");
			GUIBase panel = gui[0] as GUIBase;
			AddChildGadget(panel, 0, 0, 1, 1);

			StopSoundFn stopFn = StopSound;
			// Registered with this gadget as the target; the id is kept so Destroy can remove the
			// command.
			this.m_stopCommandId = Command.add(stopFn.Method, this, "stop_sound", "", "stop sound for given sound resource id", "function");
			BrowseForSoundFn browseFn = BrowseForSoundFile;
			// The static browse method is registered with a null target.
			this.m_browseCommandId = Command.add(browseFn.Method, null, "browse_sound_file", "", "browse for a sound file", "function");

			m_graphLabelGrid = panel.FindGadget<Grid>("graph_label_grid", true);
			m_graphProgressSpinner = panel.FindGadget<Image>("graph_progress_spinner", true);

			m_graphLabelTop = panel.FindGadget<Label>("graph_label_top", true);
			// Saved so the Empty status can restore the label's layout colour after the Failed
			// status has recoloured it.
			m_graphLabelTopColour = m_graphLabelTop.ContentColour;

			m_graphLabelBottom = panel.FindGadget<Label>("graph_label_bottom", true);

			m_sizeGraphGrid = panel.FindGadget<Grid>("size_graph_grid", true);
			m_origSizeName = panel.FindGadget<Label>("label_orig_size_name", true);
			m_origSizeVal = panel.FindGadget<Label>("label_orig_size_val", true);
			m_exportSizeName = panel.FindGadget<Label>("label_export_size_name", true);
			m_exportSizeVal = panel.FindGadget<Label>("label_export_size_val", true);
			m_sizeRatioName = panel.FindGadget<Label>("label_size_ratio_name", true);
			m_sizeRatioVal = panel.FindGadget<Label>("label_size_ratio_val", true);

			m_showSizeLabelsButton = panel.FindGadget<Button>("show_size_info_button", true);
			m_showSizeLabelsButton.OnButtonClick.DoEveryTime(ShowSizeLabelArea);

			// The show button starts disabled, set after input processing like the deferred
			// toggling in ShowSizeLabelArea and HideSizeLabelArea.
			WindowManager.OnPostInput.DoOnce(() =>
			{
				m_showSizeLabelsButton.RequestDisabled = true;
			});

			m_hideSizeLabelsButton = panel.FindGadget<Button>("hide_size_info_button", true);
			m_hideSizeLabelsButton.OnButtonClick.DoEveryTime(HideSizeLabelArea);

			m_copySizeLabelsButton = panel.FindGadget<Button>("copy_size_info_button", true);
			m_copySizeLabelsButton.OnButtonClick.DoEveryTime(CopySizeLabelText);

			m_graphImagePath = string.Empty;
			// Only records the path; the graph image receives it in PopulatePreviewArea, once a
			// conversion succeeds.
			AudioCache.OnImageConversion.DoEveryTime((string imgPath) =>
			{
				m_graphImagePath = imgPath;
			});

			m_graphImage = panel.FindGadget<Image>("graph_image", true);
			// Mouse handling for scrubbing belongs to the graph cell, not to the image.
			m_graphImage.HandleMouseEvents = false;

			m_graphCell = panel.FindGadget("graph_cell", true);
			m_graphCell.HandleMouseEvents = true;
			m_graphCell.OnClientRender.DoEveryTime(GraphCellRender);
			m_graphCell.OnMouseDown.DoEveryTime(GraphMouseDown);
			m_graphCell.OnMouseUp.DoEveryTime(GraphMouseUp);
			m_graphCell.OnMouseMove.DoEveryTime(GraphMouseMove);

			m_registration_ProcessEvent = WindowManager.OnProcess.DoEveryTime(ProcessEvent);

			m_playButton = panel.FindGadget<Button>("btn_play", true);
			m_playButton.OnButtonClick.DoEveryTime(PlayClick);

			// The button named btn_rewind acts as stop: StopClick stops playback and resets the
			// position to zero.
			m_stopButton = panel.FindGadget<Button>("btn_rewind", true);
			m_stopButton.OnButtonClick.DoEveryTime(StopClick);

			m_loopButton = panel.FindGadget<ToggleButton>("btn_loopmode", true);
			m_loopButton.OnButtonClick.DoEveryTime(() =>
				{
					m_soundInstance.Loop = m_loopButton.Pressed;
				});

			m_duration = panel.FindGadget<Label>("label_duration", true);

			// Create the Sound Instance
			m_soundInstance = new SoundInstance(new PlaybackConfiguration());
			m_soundInstance.OnConversionEmptyAsset.DoEveryTime(HandleConversionEmptyAsset);
			m_soundInstance.OnConversionStart.DoEveryTime(HandleConversionStart);
			m_soundInstance.OnConversionFailure.DoEveryTime(HandleConversionFailure);
			m_soundInstance.OnConversionSuccess.DoEveryTime(HandleConversionSuccess);
			m_soundInstance.OnAssetChange.DoEveryTime(HandleAssetChange);

			// Register for audio state changes
			m_soundInstance.OnEnableLoop.DoEveryTime(() =>
				{
					m_loopButton.Pressed = true;
				});

			m_soundInstance.OnDisableLoop.DoEveryTime(() =>
				{
					m_loopButton.Pressed = false;
				});

			m_soundInstance.OnPlay.DoEveryTime(() =>
				{
					// Playback events take effect after the next layout pass. The stop handler
					// also checks Destroyed, because the gadget may be destroyed before the
					// deferred action runs.
					WindowManager.OnPostLayout.DoOnce(() =>
						{
							this.Playing = true;
						});
				});

			m_soundInstance.OnStop.DoEveryTime(() =>
				{
					WindowManager.OnPostLayout.DoOnce(() =>
						{
							if (!Destroyed)
							{
								this.Playing = false;
								this.PlaybackPosition = 0.0f;
							}
						});
				});

			// Set the sound
			m_soundInstance.SwapAsset(Sound);
		}

		/// <summary>
		/// Runs as the stop_sound command; the asset argument is ignored and this gadget's instance
		/// is stopped.
		/// </summary>
		public void StopSound(GMSound asset)
		{
			m_soundInstance.Stop();
		}

		/// <summary>
		/// After removing the commands and the per-frame registration and resetting the instance,
		/// the watcher is detached and m_sound is cleared directly. This bypasses the Sound setter,
		/// so ChangeSound does not swap assets on a destroyed gadget.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();

			Command.remove(m_stopCommandId);
			Command.remove(m_browseCommandId);
			m_registration_ProcessEvent?.Remove();

			// stop playing
			m_soundInstance.Reset();

			m_sound?.StopWatchingForChange(SoundChanged);
			m_sound = null;
		}

		/// <summary>
		/// Acts as a play/stop toggle. With no sound devices it shows a dialog and changes nothing.
		/// Otherwise it either starts playback, if the instance is not already playing, or pauses
		/// and then stops so the instance does not stay paused.
		/// </summary>
		private void PlayClick()
		{
			if (SoundDeviceManager.GetAllDevices().Count <= 0)
			{
				// there is no sound device, inform the user
				SoundEditorModule.DisplayDeviceErrorDialog(m_iwin);

				return;
			}

			if (!Playing)
			{
				if (SoundInstance.SoundState.Playing != m_soundInstance.State)
				{
					// play
					m_soundInstance.Play();

					// Set at once, as well as by the deferred OnPlay handler, so the button style
					// changes without waiting for a layout pass.
					Playing = true;
				}
			}
			else
			{
				// pause
				m_soundInstance.Pause();
				if (m_soundInstance.State != SoundInstance.SoundState.Stopped)
				{
					m_soundInstance.Stop();
				}

				Playing = false;
			}
		}

		private void StopClick()
		{
			m_soundInstance.Stop();
			this.PlaybackPosition = 0.0f;
		}

		/// <summary>
		/// A source that is not a GMSound becomes null, which clears the preview's sound.
		/// </summary>
		public void SetSource(object source)
		{
			Sound = source as GMSound;
		}

		/// <summary>
		/// Runs on every sound change; it resets the play state and loop mode so a new asset starts
		/// stopped and non-looping.
		/// </summary>
		private void ChangeSound()
		{
			// swap in the new asset into the instance
			m_soundInstance.SwapAsset(Sound);
			Playing = false;

			// Make sure we don't loop!
			m_soundInstance.Loop = false;
		}

		/// <summary>
		/// Counts down in ProcessEvent. While it is positive, the scrubber is not refreshed from
		/// the instance offset, so a seek made on mouse up gets two ticks before polling resumes.
		/// </summary>
		private int m_posUpdateDelay;
		/// <summary>
		/// True from mouse down until mouse up on the graph; while set, ProcessEvent stops polling
		/// so the drag is not overridden.
		/// </summary>
		private bool m_bGrabbed;

		/// <summary>
		/// Polls the offset only while both this gadget and the instance report playing. For
		/// example, after a seek the delay goes 2, then 1, then 0, and the third tick reads the
		/// offset.
		/// </summary>
		private void ProcessEvent(TimeSpan _delta)
		{
			if (m_bGrabbed) return;

			if (Playing && SoundInstance.SoundState.Playing == m_soundInstance.State)
			{
				if (m_posUpdateDelay > 0)
				{
					m_posUpdateDelay--;
				}
				else
				{
					PlaybackPosition = m_soundInstance.Offset;
				}
			}
		}

		private void GraphCellRender(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_graphImage.Disabled)
			{
				return;
			}

			// The x position is a fraction of the content width, with a floor of 2 DPI-scaled
			// pixels so the line stays visible at 0. For example, a width of 400 at 0.25 gives
			// 100.
			float xPos = Math.Max(_contentArea.w * m_scrubberPos, 2.0f * DPIPixelToScreenConversion);
			SolbeTec.Graphics.Scene.DrawLine(xPos, _contentArea.top, xPos, _contentArea.bottom, 2.0f, ScrubberColour);
		}

		/// <summary>
		/// Sets the current playback position of the sound.
		/// If ok, the scrubber line instantly sets to this point, and the sound's playback position will update once the mouse click is released.
		/// </summary>
		private void GraphMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_graphImage.Disabled)
			{
				return;
			}

			// Converts the mouse x to a 0..1 fraction of the cell's content rect. For example,
			// left 10, width 200 and x 60 give 0.25; points outside the rect clamp to the ends.
			m_scrubberPos = MathHelper.Clamp((_mousex - m_graphCell.RelativeContentRect.left) / m_graphCell.RelativeContentRect.w, 0.0f, 1.0f);
			m_bGrabbed = true;
			RequireRender = true;
		}

		private void GraphMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_graphImage.Disabled)
			{
				return;
			}

			if (m_bGrabbed)
			{
				m_bGrabbed = false;

				// A click without any move seeks here, converting the fraction back to time: 0.25
				// of 8.0 gives 2.0.
				m_soundInstance.Offset = m_scrubberPos * m_soundInstance.Duration;
				m_posUpdateDelay = 2;
			}
		}

		private void GraphMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_graphImage.Disabled)
			{
				return;
			}

			if (m_bGrabbed)
			{
				m_scrubberPos = MathHelper.Clamp((_mousex - m_graphCell.RelativeContentRect.left) / m_graphCell.RelativeContentRect.w, 0.0f, 1.0f);

				// While dragging, the displayed position and the instance offset both follow the
				// mouse on each move.
				PlaybackPosition = m_scrubberPos * m_soundInstance.Duration;
				m_soundInstance.Offset = PlaybackPosition;
				RequireRender = true;
			}
		}

		private void ShowSizeLabelArea()
		{
			// Deferred until after input processing. Showing widens the first column to 155 DPI
			// pixels and disables the show button; hiding collapses it to zero and re-enables it.
			WindowManager.OnPostInput.DoOnce(() =>
			{
				m_sizeGraphGrid.GridColumnLayout = new GridLayout[]
				{
					new GridLayout(155.0f, eGridLayoutMode.DpiPixel),
					new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
				};
				m_sizeGraphGrid.DirtyLayout();
				m_showSizeLabelsButton.RequestDisabled = true;
			});
		}

		private void HideSizeLabelArea()
		{
			WindowManager.OnPostInput.DoOnce(() =>
			{
				m_sizeGraphGrid.GridColumnLayout = new GridLayout[]
				{
					new GridLayout(GUIMeasurement.ZeroDpiPixels),
					new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
				};
				m_sizeGraphGrid.DirtyLayout();
				m_showSizeLabelsButton.RequestDisabled = false;
			});
		}

		private void CopySizeLabelText()
		{
			// Copies three lines, each holding a name and its value separated by a space, joined
			// with CRLF.
			SystemClipboard.SetText($"{m_origSizeName.Caption} {m_origSizeVal.Caption}\r\n{m_exportSizeName.Caption} {m_exportSizeVal.Caption}\r\n{m_sizeRatioName.Caption} {m_sizeRatioVal.Caption}");
		}

		private string[] FormatDurationString(float position, float duration)
		{
			// Uses two decimals below 1000 and one at or above, for both values, in the current
			// culture. For example, 3.456 of 12.0 gives "3.46" and "12.00".
			string fmtStr = duration < 1000.0f ? "0.00" : "0.0";

			return new string[]
			{
				position.ToString(fmtStr),
				duration.ToString(fmtStr),
			};
		}

		/// <summary>
		/// Ignores notifications for any other sound. A volume change sets the gain directly on the
		/// loaded asset, only when the handle is non-negative. soundFile and name changes queue a
		/// reload, and a name change stops playback first. Encoding properties are forwarded to the
		/// instance, and other property names are ignored.
		/// </summary>
		private void SoundChanged(object _sender, string _property)
		{
			if (_sender != Sound)
			{
				return;
			}

			GMSoundAdapter adap = Sound.adapter<GMSoundAdapter>();

			switch (_property)
			{
				case "volume":
					{
						int assetHandle = m_soundInstance.AssetHandle;
						if (assetHandle >= 0)
						{
							SoundAsset.SetGain(assetHandle, Sound.volume, 0);
						}
					}
					break;

				case "soundFile":
					{
						UpdateSoundFile();
					}
					break;

				case "name":
					{
						m_soundInstance.Stop();
						UpdateSoundFile();
					}
					break;

				case "compression":
				case "type":
				case "sampleRate":
				case "bitDepth":
				case "bitRate":
					{
						m_soundInstance.SoundPropertyUpdated(_property);
					}
					break;
			}
		}

		private void UpdateSoundFile()
		{
			// Delay the asset change by a frame to avoid thrashing the disk / processor with extraneous reimports
			if (!m_bUpdateSoundFile)
			{
				m_bUpdateSoundFile = true;
				// Sound is re-read when the queued action runs, so the latest sound is used; if it
				// has been cleared by then, nothing is swapped.
				WindowManager.OnPostInput.DoOnce(() =>
					{
						m_bUpdateSoundFile = false;

						if (Sound == null)
						{
							return;
						}

						m_soundInstance.Loop = false;
						m_soundInstance.SwapAsset(Sound);

						GMSoundAdapter adap = Sound.adapter<GMSoundAdapter>();
						adap?.PostRenameCleanup();
					});
			}
		}

		/// <summary>
		/// If building either path throws, the error is logged as critical. If either file is
		/// missing, the method returns. In both cases the labels keep whatever was last set, such
		/// as ClearPreviewArea's "-" placeholders.
		/// </summary>
		private void PopulateSizeLabels()
		{
			if (Sound == null)
			{
				return;
			}

			FileInfo original;
			FileInfo converted;
			try
			{
				original = new FileInfo(Sound.GetFullSoundPath());
				converted = new FileInfo(AudioCache.GetAudioCachePath(Sound));
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, e.ToString());
				return;
			}

			if (!original.Exists || !converted.Exists)
			{
				return;
			}

			// The unit is chosen from the original size alone and applied to both files. For
			// example, an original of 2,500,000 bytes selects MB, so a converted file of 300,000
			// bytes shows 0.3 and the ratio shows 12.
			float div = SetSizeCaptionsForLength(original.Length);
			m_origSizeVal.LocalisationArguments = new string[]
			{
				(original.Length / div).ToString("0.##"),
			};

			m_origSizeVal.ToolTipLocalisationArguments = new string[] { original.Length.ToString() };

			m_exportSizeVal.LocalisationArguments = new string[]
			{
				(converted.Length / div).ToString("0.##"),
			};

			m_exportSizeVal.ToolTipLocalisationArguments = new string[] { converted.Length.ToString() };

			m_sizeRatioVal.LocalisationArguments = new string[]
			{
				(100.0f * converted.Length / original.Length).ToString("0.##"),
			};
		}

		/// <summary>
		/// The threshold is strictly greater than 1,000,000 bytes, so exactly 1,000,000 uses the KB
		/// captions and shows 1000. Both units are decimal.
		/// </summary>
		private float SetSizeCaptionsForLength(long size)
		{
			if (size > 1000000.0f)
			{
				m_origSizeVal.LocalisationCaption = "Inspector_SoundOriginalSizeValueMB";
				m_exportSizeVal.LocalisationCaption = "Inspector_SoundExportSizeValueMB";

				return 1000000.0f;
			}
			else
			{
				m_origSizeVal.LocalisationCaption = "Inspector_SoundOriginalSizeValueKB";
				m_exportSizeVal.LocalisationCaption = "Inspector_SoundExportSizeValueKB";

				return 1000.0f;
			}
		}

		/// <summary>
		/// Reactivates the controls that ClearPreviewArea deactivated, marks the export size in
		/// yellow and fills in the sizes. It then applies the graph image path last reported by
		/// AudioCache, skipping the image if it has been destroyed.
		/// </summary>
		private void PopulatePreviewArea()
		{
			m_duration.LocalisationArguments = FormatDurationString(m_soundInstance.Offset, m_soundInstance.Duration);
			m_duration.Deactivated = false;

			m_origSizeName.Deactivated = false;
			m_origSizeVal.Deactivated = false;

			m_exportSizeName.Deactivated = false;
			m_exportSizeVal.Deactivated = false;

			m_sizeRatioName.Deactivated = false;
			m_sizeRatioVal.Deactivated = false;

			m_exportSizeName.ContentColour = Colour.Yellow;
			m_exportSizeVal.ContentColour = Colour.Yellow;

			PopulateSizeLabels();

			m_copySizeLabelsButton.Deactivated = false;
			m_loopButton.Deactivated = false;
			m_stopButton.Deactivated = false;
			m_playButton.Deactivated = false;

			if (!m_graphImage.Destroyed)
			{
				m_graphImage.ImagePath = m_graphImagePath;
			}
		}

		/// <summary>
		/// The PlaybackPosition setter resets the scrubber and writes the duration label, which is
		/// then overwritten with "-" placeholders.
		/// </summary>
		private void ClearPreviewArea()
		{
			this.PlaybackPosition = 0.0f;

			m_duration.LocalisationArguments = new string[] { "-", "-" };
			m_duration.Deactivated = true;

			m_origSizeName.Deactivated = true;
			m_origSizeVal.Deactivated = true;
			m_origSizeVal.LocalisationArguments = new string[] { "-" };
			m_origSizeVal.ToolTipLocalisationArguments = new string[] { "-" };

			m_exportSizeName.Deactivated = true;
			m_exportSizeVal.Deactivated = true;
			m_exportSizeVal.LocalisationArguments = new string[] { "-" };
			m_exportSizeVal.ToolTipLocalisationArguments = new string[] { "-" };

			m_sizeRatioName.Deactivated = true;
			m_sizeRatioVal.Deactivated = true;
			m_sizeRatioVal.LocalisationArguments = new string[] { "-" };

			m_copySizeLabelsButton.Deactivated = true;

			m_loopButton.Deactivated = true;
			m_stopButton.Deactivated = true;
			m_playButton.Deactivated = true;

			m_graphImage.ImagePath = string.Empty;
			m_graphLabelGrid.RequestDisabled = true;
		}

		private enum PreviewStatus
		{
			None,
			Converting,
			Empty,
			Failed,
		}

		/// <summary>
		/// None hides the whole label grid. Converting shows the spinner and the bottom label.
		/// Empty shows only the top label, in its saved layout colour. Failed shows both labels,
		/// with the top one recoloured.
		/// </summary>
		private void ShowPreviewStatus(PreviewStatus status)
		{
			m_graphLabelGrid.RequestDisabled = (status == PreviewStatus.None);
			m_graphLabelTop.RequestDisabled = (status != PreviewStatus.Failed && status != PreviewStatus.Empty);
			m_graphLabelBottom.RequestDisabled = (status == PreviewStatus.Empty);
			m_graphProgressSpinner.RequestDisabled = (status != PreviewStatus.Converting);

			switch (status)
			{
				case PreviewStatus.Converting:
					m_graphLabelBottom.LocalisationCaption = "Inspector_SoundConverting";
					break;

				case PreviewStatus.Empty:
					m_graphLabelTop.ContentColour = m_graphLabelTopColour;
					m_graphLabelTop.LocalisationCaption = "Inspector_SoundEmptyAsset";
					break;

				case PreviewStatus.Failed:
					m_graphLabelTop.ContentColour = new Colour("#FF474AFF");
					m_graphLabelTop.LocalisationCaption = "Inspector_SoundConversionError";
					m_graphLabelBottom.LocalisationCaption = "Inspector_SoundConversionFailed";
					break;
			}
		}

		private void HandleAssetChange()
		{
			// Every instance notification is deferred until after input processing and skipped
			// once the gadget is destroyed.
			WindowManager.OnPostInput.DoOnce(() =>
			{
				if (!Destroyed)
				{
					ClearPreviewArea();
				}
			});
		}

		private void HandleConversionStart()
		{
			WindowManager.OnPostInput.DoOnce(() =>
			{
				if (!Destroyed)
				{
					ClearPreviewArea();
					ShowPreviewStatus(PreviewStatus.Converting);
				}
			});
		}

		private void HandleConversionSuccess()
		{
			WindowManager.OnPostInput.DoOnce(() =>
			{
				if (!Destroyed)
				{
					if (!ReadOnly) // this is important! don't allow this to write to the sound when we're just previewing
					{
						Sound.duration = m_soundInstance.Duration;
					}

					// Sets the position before PopulatePreviewArea, so the scrubber and duration
					// label reflect the new asset.
					PlaybackPosition = m_soundInstance.Offset;
					ShowPreviewStatus(PreviewStatus.None);
					PopulatePreviewArea();
				}
			});
		}

		private void HandleConversionEmptyAsset()
		{
			WindowManager.OnPostInput.DoOnce(() =>
			{
				if (!Destroyed)
				{
					if (Sound != null)
					{
						if (!ReadOnly)
						{
							// Empty and failed conversions record a zero duration unless the
							// gadget is read-only.
							Sound.duration = 0.0f;
						}
					}

					ShowPreviewStatus(PreviewStatus.Empty);
				}
			});
		}

		private void HandleConversionFailure()
		{
			WindowManager.OnPostInput.DoOnce(() =>
			{
				if (!Destroyed)
				{
					if (!ReadOnly)
					{
						Sound.duration = 0.0f;
					}

					ShowPreviewStatus(PreviewStatus.Failed);
				}
			});
		}
	}
}
