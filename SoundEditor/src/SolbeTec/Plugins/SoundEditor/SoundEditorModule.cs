/*
 * Hosts an IDE editor window for one sound resource: it builds the window from the "SoundEditor"
 * layout, binds its gadgets to the sound's properties and drives preview playback through a
 * SoundInstance. Initialise reads the first module parameter to decide whether to restore a saved
 * layout, follow a bookmark or open editors for a list of sounds, and it focuses an editor that is
 * already open instead of opening a second one. A static map from sound to window is shared by all
 * instances; OpenSoundEditor adds to it and OnClose removes from it. Gadget events write to the
 * sound, and model change notifications come back through OnSoundChange to refresh the gadgets,
 * while UI updates driven by playback are deferred to WindowManager post-input or post-layout
 * callbacks. Closing releases playback, project subscriptions, watchers, shortcuts and the module
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Core.CoreOS.FileAPI;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Sound;

namespace SolbeTec.Plugins.SoundEditor
{
    /// <summary>
    /// The Module attribute gives the plugin system this module's display name and description.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Sound Editor", "Allows editing and playing of sound resources")]
    public class SoundEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Returns the ModulePackage stored by Initialise, so it is null until Initialise has run.
        /// </summary>
        public ModulePackage Package => m_ide;
        
        /// <summary>
        /// Shared by all module instances: maps each sound that has an open editor to that editor's
        /// window. OpenSoundEditor adds entries and OnClose removes them. Dictionary.Add throws on
        /// a duplicate key, so callers check the map with TryGetValue or ContainsKey before opening
        /// an editor.
        /// </summary>
        static Dictionary<GMSound,Window> OpenSoundEditors = new Dictionary<GMSound,Window>();
        
        /// <summary>
        /// Icon file names. PlaySound and MuteSound read the play/pause and volume/mute state back
        /// from which of these names the button's current icon contains, so the icon also serves as
        /// the toggle state.
        /// </summary>
        static string PlayButtonImage = "icon_IDE_play.png";
        static string PauseButtonImage = "icon_IDE_pause.png";
        static string VolumeButtonImage = "icon_IDE_volume.png";
        static string MuteButtonImage = "icon_IDE_mute.png";
        
        
        /// <summary>
        /// Resolved on each access through the IDE, and may be null, which is why callers use ?. on
        /// it.
        /// </summary>
        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Reports the single sound this instance edits. After OnClose has cleared Sound, the array
        /// holds one null.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new[] { Sound };
        }

        /// <summary>
        /// Command name used when registering the window for layout saving and bookmarks, and when
        /// Initialise passes further sounds on.
        /// </summary>
        public string OpenCommand => "open_sound_editor";
        
        
        /// <summary>
        /// Set in OpenSoundEditor and set back to null in OnClose. Many handlers check it for null
        /// before use, because they can still fire after close.
        /// </summary>
        public GMSound Sound;
        private GMSound m_sound => Sound;
        
        ModulePackage m_ide;
        Window m_editorWindow;

        /// <summary>
        /// Static so that only one "no device" warning is open at a time across all editors. It is
        /// reset to null when that dialog is destroyed.
        /// </summary>
        private static MessageDialog ms_deviceErrorDialog = null;
        
        /// <summary>
        /// If a warning is already open, it is only focused. Otherwise a new warning is shown, and
        /// a destroy handler clears the field so the next call can create a fresh dialog. The null
        /// check covers ShowWarning returning no dialog.
        /// </summary>
        public static void DisplayDeviceErrorDialog(IWindowInterface _windowInterface)
        {
            if (ms_deviceErrorDialog != null)
            {
                _windowInterface.SetFocus(ms_deviceErrorDialog, true, false, false);
                return;
            }
            
            ms_deviceErrorDialog = MessageDialog.ShowWarning("SoundEditor_NoDeviceWarningTitle","SoundEditor_NoDeviceWarning");

            if (ms_deviceErrorDialog != null)
            {
                ms_deviceErrorDialog.OnDestroyed.DoEveryTime(game => { ms_deviceErrorDialog = null; });
            }
        }
        
        /// <summary>
        /// Entry point, and the first parameter picks the mode. An XmlNode restores an editor from
        /// a saved project layout, a SoundEditorBookmark navigates to that bookmark, and anything
        /// else is read as a list of sounds. These first two modes return early because they open
        /// the window themselves, the layout one only after restore completes.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            var soundsToEdit = new List<GMSound>();

            if (_ide.Params != null)
            {
                var xmlParam = _ide.Params[0] as XmlNode;
                if (xmlParam != null)
                {
                    LoadProjectLayout(xmlParam);
                    return;
                }
                
                var bookmarkParam = _ide.Params[0] as SoundEditorBookmark;
                if (bookmarkParam != null)
                {
                    GetBookmark(bookmarkParam);
                    return;
                }
                
                // Remaining case: the first parameter is a list of resources, and each one is cast
                // to GMSound.
                foreach (GMSound sprite in _ide.Params[0] as IReadOnlyList<ResourceBase>)
                {
                    soundsToEdit.Add(sprite);
                }
                // Walks the list backwards so that removing an item does not shift the items still
                // to be visited. A sound that already has an editor gets that window focused and
                // panned to, and is removed from the list. Example: for params [A, B] with B
                // already open, i=1 focuses B's window and removes B, and i=0 keeps A, so only A
                // is opened below.
                for (int i = soundsToEdit.Count - 1; i >= 0; i--)
                {
                    var sound = soundsToEdit[i];
                    Window currentSoundWindow;
                    if (OpenSoundEditors.TryGetValue(sound, out currentSoundWindow))
                    {
                        _ide.WindowManager.SetFocus(currentSoundWindow, true, false, false);
                        _ide.WindowManager.PanToGadget(currentSoundWindow);
                        PluginManager.ResourceEditorManager.DeactivateModule(typeof(SoundEditorModule), this);
                        soundsToEdit.Remove(sound);
                    }
                }
            }
            
            // Reached only when Params is non-null, because the list can only be filled from it.
            // This instance edits the first remaining sound. Each further sound is passed on its
            // own to the open_sound_editor command, with the same workspace tab. The optional
            // third parameter picks the tab, and the active tab is used otherwise.
            if (soundsToEdit.Any())
            {
                var workspaceTab = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : m_ide.WindowManager.ActiveTab;
                
                OpenSoundEditor(soundsToEdit[0], workspaceTab);
                
                for (int soundIdx = 1; soundIdx < soundsToEdit.Count; ++soundIdx)
                {
                    Command.execute("open_sound_editor", new List<GMSound>{soundsToEdit[soundIdx]}, null, workspaceTab);
                }
            }
        }

        /// <summary>
        /// Model-change handler registered by StartWatchingForChange in OpenSoundEditor. It
        /// receives the changed object and the property name and refreshes the matching gadget. The
        /// conversion option state is refreshed on every change because the sound file, and so its
        /// extension, may have changed.
        /// </summary>
        private void OnSoundChange(object _obj, string _property)
        {
            GMSound sound = _obj as GMSound;
            
            if (sound == null)
            {
                return;
            }
            
            InitializeConversionOptionUi();
            
            switch (_property)
            {
                // A rename stops playback, schedules a reload of the asset under its new name and
                // shows the new name in the title bar.
                case nameof(sound.name):
                    m_soundInstance.Stop();
                    UpdateSoundFile();
                    if (m_editorWindow != null)
                    {
                        m_editorWindow.WindowTitleBar.LocalisationArguments = new[] { sound.name };
                    }
                    break;
                
                case nameof(sound.volume):
                    m_volumeSlider.SliderValue = sound.volume;
                    break;
                
                case nameof(sound.audioGroupId):
                    PopulateAudioGroups();
                    break;
                
                // The ignore flag stops the radio group's OnValueChanged handler from treating
                // this programmatic selection as a user choice and writing it back to the sound.
                // Streamed compression disables the audio group choice; bit depth can be edited
                // only when the sound is uncompressed, and quality only when it is compressed.
                case nameof(sound.compression):
                {
                    m_bIgnoreCompressionChange = true;
                    m_compressionRadio.SelectedIndex = (int)sound.compression;
                    m_bIgnoreCompressionChange = false;

                    m_audiogroups.Deactivated = sound.compression == eGMSoundCompression.CompressedAndStreamed;
                    m_bitDepth.Deactivated = Sound.compression != eGMSoundCompression.Uncompressed;
                    m_compressionQuality.Deactivated = Sound.compression == eGMSoundCompression.Uncompressed;

                    m_lastCompression = sound.compression; // update in case property set by any other means (eg. undo/redo)
                    
                    m_soundInstance.SoundPropertyUpdated(_property);
                    
                    break;
                }

                case nameof(sound.soundFile):
                    UpdateSoundFile();
                    break;

                case nameof(sound.type):
                case nameof(sound.sampleRate):
                case nameof(sound.bitDepth):
                case nameof(sound.bitRate):
                    // These properties only change how the asset is prepared, so the sound
                    // instance is told which property changed and the gadgets are left as they
                    // are.
                    m_soundInstance.SoundPropertyUpdated(_property);
                    break;
            }
        }

        /// <summary>
        /// Set while a reload is queued, so that several changes in one input pass queue only one
        /// SwapAsset.
        /// </summary>
        bool m_bUpdateSoundFile = false;

        /// <summary>
        /// Coalesces reload requests. The first call queues a one-shot post-input callback, and
        /// later calls made before it runs do nothing. The callback clears the flag first so that
        /// changes made afterwards can queue again. It skips the swap if the editor has closed,
        /// since OnClose nulls both m_soundInstance and Sound.
        /// </summary>
        void UpdateSoundFile()
        {
            if (!m_bUpdateSoundFile)
            {
                m_bUpdateSoundFile = true;
                
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    m_bUpdateSoundFile = false; // allow further updates
                   
                    if (m_soundInstance != null && Sound != null)
                    {
                        m_soundInstance.SwapAsset(Sound);
                    }
                });
            }
        }
        
        SoundInstance m_soundInstance;
        
        Slider m_volumeSlider;
        Slider m_position;
        Button m_playButton;
        ToggleButton m_loopButton;
        Button m_stopButton;
        Button m_muteButton;
        Button m_mixerButton;
        
        Label m_status;
        Label m_duration;

        ComboBox m_audiogroups;
        
        ComboBox m_conversionOption;
        ComboBox m_bitDepth;
        ComboBox m_compressionQuality;
        SolbeTec.GUI.Gadgets.Radio.RadioGroup m_compressionRadio;

        /// <summary>
        /// Raised around code that sets the compression radio's SelectedIndex, so that the radio's
        /// change handler returns at once.
        /// </summary>
        bool m_bIgnoreCompressionChange = false;
        private TextBox m_exportDir;

        /// <summary>
        /// PopulateAudioGroups runs many times, and this flag makes sure the group watchers and the
        /// selection handler are attached only on the first run.
        /// </summary>
        bool m_audioGroupListenersAdded = false;
        ConfirmDialog m_confirmDialog;
        private eGMSoundCompression m_lastCompression;


        /// <summary>
        /// Cleared while the user presses the position slider's bar or thumb, so that Tick does not
        /// overwrite the value being dragged with the playback offset.
        /// </summary>
        private bool m_updatePosition = true;

        /// <summary>
        /// Builds and wires one editor window for _sound and returns it. Sound and the
        /// SoundInstance are created first because the gadget setup and many handlers read them.
        /// When _chainInfo is given, the saved workspace chain state is restored after the window
        /// has been placed in the tab.
        /// </summary>
        Window OpenSoundEditor(GMSound _sound, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            Sound = _sound;
            var adapter = Sound.adapter<GMSoundAdapter>();
            m_lastCompression = Sound.compression;
            PlaybackConfiguration info = new PlaybackConfiguration
            {
                sound = Sound
            };
            
            m_soundInstance = new SoundInstance(info);
            // Play controls are locked, on the next post-input pass, while a conversion runs.
            // OnSoundPathUpdated unlocks them after a successful conversion if the converted file
            // exists.
            m_soundInstance.OnConversionStart.DoEveryTime(() =>
            {
                WindowManager.OnPostInput.DoOnce(LockPlayButtons);
            });
            m_soundInstance.OnConversionSuccess.DoEveryTime(OnSoundPathUpdated);
            var windows = m_ide.WindowManager.CreateLayout("SoundEditor");
            m_editorWindow = windows[0] as Window;
            
            OpenSoundEditors.Add(_sound, m_editorWindow);
            ProjectLayout.RegisterForSave(m_editorWindow, this, SaveProjectLayout, "open_sound_editor");
            Command.execute("register_bookmark_type", this, "open_sound_editor");
            
            // Reapplies to the new window every active bookmark of this type whose sound is this
            // sound.
            BookmarkManager?.ApplyActiveBookmarks<SoundEditorBookmark>(m_editorWindow,bm => ((SoundEditorBookmark)bm)._soundId == _sound );

            m_editorWindow.BindModelObject(Sound);
            
            Button okButton = m_editorWindow.FindGadget<Button>("OKButton");
            if (okButton != null)
            {
                okButton.OnButtonClick.DoEveryTime(() => { m_editorWindow.Close(); } );
            }
                                
            m_editorWindow.OnCloseComplete.DoEveryTime(OnClose);
            m_editorWindow.OnDestroyed.DoEveryTime(game => { OnDestroyed(); });
                
            m_editorWindow.WindowTitleBar.LocalisationArguments = new[] { _sound.name };
            
            // The volume is edited as a gain from 0 to 1, with drag steps of 0.01.
            m_volumeSlider = m_editorWindow.FindGadget<Slider>("VolumeSlider");
            if (m_volumeSlider != null)
            {
                m_volumeSlider.MinValue = 0f;
                m_volumeSlider.MaxValue = 1f;
                m_volumeSlider.MinDragIncrement = 0.01f;
                m_volumeSlider.FlowIncrement = 0.01f;
                m_volumeSlider.ClickIncrement = 0.1f;
                m_volumeSlider.SliderValue = Sound.volume;
                m_volumeSlider.FlowIncrement = 0.1f;
            }
            
            var volBox = m_editorWindow.FindGadget<NumericTextBox>("VolumeBox");
            if (volBox != null)
            {
                volBox.InputType = eNumericInputType.Real;
            }
            
            // While the slider is dragged, the gain is applied straight to the playing asset for
            // immediate feedback, and a mute shown on the icon is cleared. The model's volume is
            // written only in the change-complete handler below, so one drag makes one property
            // change.
            m_volumeSlider.OnSliderValueChanged.DoEveryTime(volume =>
            {            
                if (m_muteButton.Icon.Contains(RalvoVel.GetFileName(MuteButtonImage)))
                {
                    m_muteButton.Icon = VolumeButtonImage;
                }
                
                SoundAsset.SetGain(m_soundInstance.AssetHandle, volume);                
            });
            
            
            m_volumeSlider.OnSliderChangeComplete.DoEveryTime(volume =>
            {
                Sound.volume = volume;
            });
 
            m_duration = m_editorWindow.FindGadget<Label>("duration");
            if (m_duration != null)
            {
                // FormatDurationString returns the two localisation arguments: the current
                // position and the total duration.
                m_duration.LocalisationArguments = FormatDurationString(m_soundInstance.Offset, m_soundInstance.Duration);
            }
           
            m_position = m_editorWindow.FindGadget<Slider>("position");
            if (m_position != null)
            {
                m_position.SliderValue = 0f;
                m_position.MinValue = 0f;
                m_position.MaxValue = m_soundInstance.Duration;

                // Re-enables Tick's slider updates only after two pre-process passes, each DoOnce
                // scheduling the next, so Tick does not move the slider again in the pass of the
                // release or the one right after it.
                Action allowUpdatePosition = () => { WindowManager.OnPreProcess.DoOnce(_a =>
                {
                    WindowManager.OnPreProcess.DoOnce(_b =>
                    {
                        m_updatePosition = true;
                    });
                }); };

                m_position.Bar.OnMouseDown.DoEveryTime((_x, _y, _button) =>
                {
                    m_updatePosition = false;
                });            
                
                // Releasing on the bar seeks to the clicked value. A thumb release does not seek
                // here. Thumb drags rely on SeekCallback being attached to OnSliderChangeComplete,
                // which Tick does while the sound is playing.
                m_position.Bar.OnMouseUp.DoEveryTime((_x,_y,_button) =>
                {
                    SeekCallback(m_position.SliderValue);
                    
                    allowUpdatePosition();
                });
                
                m_position.Thumb.OnMouseDown.DoEveryTime((_x, _y, _button) =>
                {
                    m_updatePosition = false;
                });            
                
                m_position.Thumb.OnMouseUp.DoEveryTime((_x,_y,_button) =>
                {
                    allowUpdatePosition();
                });

                // Keeps the position text following the slider, whether the user moved it or Tick
                // did.
                m_position.OnSliderValueChanged.DoEveryTime(value =>
                {
                    if (m_duration != null)
                    {
                        m_duration.LocalisationArguments = FormatDurationString(value, m_soundInstance.Duration);
                    }
                });
            }

            m_playButton = m_editorWindow.FindGadget<Button>("PlaySoundButton");
            m_loopButton = m_editorWindow.FindGadget<ToggleButton>("LoopSoundButton");
            m_stopButton = m_editorWindow.FindGadget<Button>("StopSoundButton");
            var openButton = m_editorWindow.FindGadget<Button>("OpenSoundButton");
            m_status = m_editorWindow.FindGadget<Label>("sound_status");
            m_muteButton = m_editorWindow.FindGadget<Button>("MuteButton");
            m_mixerButton = m_editorWindow.FindGadget<Button>("MixerButton");
 
            // Note: assumption that the order of child gadgets is the same as the enumeration
            m_compressionRadio = m_editorWindow.FindGadget<SolbeTec.GUI.Gadgets.Radio.RadioGroup>("compression_radio");
            m_compressionRadio.SelectedIndex = (int)Sound.compression;
            // The user picked a compression. Choosing streamed while the sound is in a group other
            // than the default one needs confirmation: the radio is reverted to the sound's
            // current value under the ignore flag, and the dialog decides. Any other choice is
            // written straight to the model, which comes back through OnSoundChange to update the
            // dependent gadgets.
            m_compressionRadio.OnValueChanged.DoEveryTime(strVal =>
            {
                if (m_bIgnoreCompressionChange)
                {
                    return;
                }
                
                var compression = (eGMSoundCompression)m_compressionRadio.SelectedIndex;
                
                var defaultAudioGroup = GetDefaultAudioGroupId();
                
                if (compression == eGMSoundCompression.CompressedAndStreamed && Sound.audioGroupId != defaultAudioGroup)
                {
                    // audio group will be set to the default audio group as expected for streamed sound
                    
                    m_bIgnoreCompressionChange = true;
                    m_compressionRadio.SelectedIndex = (int)Sound.compression;
                    m_bIgnoreCompressionChange = false;
                    
                    ShowChangeCompressionDialog();
                }
                else
                {
                    Sound.compression = compression;
                }
            });

            // Each handler is attached only when its button exists in the layout.
            m_playButton?.OnButtonClick.DoEveryTime(PlaySound);
            m_loopButton?.OnButtonClick.DoEveryTime(LoopSound);
            m_stopButton?.OnButtonClick.DoEveryTime(StopSound);
            m_muteButton?.OnButtonClick.DoEveryTime(MuteSound);
            openButton?.OnButtonClick.DoEveryTime(OnOpenSound);
            m_mixerButton?.OnButtonClick.DoEveryTime(OpenSoundMixer);

            // Keeps the loop toggle in step with loop changes made by the sound instance.
            m_soundInstance.OnEnableLoop.DoEveryTime(() => { m_loopButton.Pressed = true; });
            m_soundInstance.OnDisableLoop.DoEveryTime(() => { m_loopButton.Pressed = false; });
            
            // Icon changes from playback events are applied in a one-shot post-layout callback.
            m_soundInstance.OnPlay.DoEveryTime(() =>
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    m_playButton.Icon = PauseButtonImage;
                    m_playButton.DirtyLayout();
                });
            });
            
            m_soundInstance.OnAssetChange.DoEveryTime(() =>
            {
                adapter?.PostRenameCleanup();
            });

            // The stop callback also rewinds the position slider to 0. It skips the update if the
            // window has been destroyed by the time the callback runs.
            m_soundInstance.OnStop.DoEveryTime(() =>
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    if (!m_editorWindow.Destroyed)
                    {
                        m_playButton.Icon = PlayButtonImage;
                        m_playButton.DirtyLayout();
                        if (m_position != null)
                        {
                            m_position.SliderValue = 0f;
                        }
                    }
                });
            });

            // The initial state of the play controls depends on whether the sound file exists. The
            // callback's first argument is cast to a FileError code.
            FileSystem.FileExists(Sound.GetFullSoundPath(), (_success, _userData) =>
            {
                if ((FileError) _success == FileError.OK)
                {
                    m_status.LocalisationCaption = "SoundEditor_SoundLoaded";
                    UnlockPlayButtons();
                }
                else
                {
                    m_status.LocalisationCaption = "SoundEditor_NoSound";
                    LockPlayButtons();
                }
            });

            // The list is filled once now and refilled whenever the project's audio groups or its
            // active configuration change.
            m_audiogroups = m_editorWindow.FindGadget<ComboBox>("audiogroup_combobox");
            PopulateAudioGroups();

            m_ide.WindowManager.AddChainRoot(m_editorWindow, _workspace);
            m_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
            m_ide.WindowManager.PanToGadget(m_editorWindow);
            
            if (_chainInfo != null)
            {
                var chain = m_ide.WindowManager.FindParentChain(m_editorWindow);
                chain.RestoreWorkspaceChainInfo(_chainInfo);
            }

            // Project events keep the audio group list current, and OnClose unsubscribes them.
            var proj = Sound.project;
            proj.OnResourceAdded += Project_OnResourceAddedRemoved;
            proj.OnResourceRemoved += Project_OnResourceAddedRemoved;
            proj.OnActiveConfigChanged += Project_OnActiveConfigChanged;
            
            m_conversionOption = m_editorWindow.FindGadget<ComboBox>("conversion_mode_cb");
            InitializeConversionOptionUi();

            m_bitDepth = m_editorWindow.FindGadget<ComboBox>("bitdepth_combobox");
            m_bitDepth.Deactivated = Sound.compression != eGMSoundCompression.Uncompressed;
            
            m_compressionQuality = m_editorWindow.FindGadget<ComboBox>("compressionQuality_combobox");
            m_compressionQuality.Deactivated = Sound.compression == eGMSoundCompression.Uncompressed;

            m_exportDir = m_editorWindow.FindGadget<TextBox>("textbox_exportdir");
            
            // Starts the change notifications handled by OnSoundChange. The OnDeleted handler is
            // removed only in close_sound_editor.
            Sound.StartWatchingForChange(OnSoundChange);
            Sound.OnDeleted += OnSoundDeleted;

            // Kept so that close_sound_editor can unregister exactly these shortcuts.
            m_shortcuts = AddShortcuts();
            return m_editorWindow;
        }

        /// <summary>
        /// Replaces any previous confirm dialog. On Yes, the move to the default audio group and
        /// the switch to streamed compression run as one undoable action, named after the sound and
        /// the target compression, with the group set first. The null check covers the action
        /// running after OnClose has cleared Sound.
        /// </summary>
        private void ShowChangeCompressionDialog()
        {
            m_confirmDialog?.Destroy();
            m_confirmDialog = ConfirmDialog.ShowDialog("YesNoDialog", _result =>
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    UndoManager.DoUndoableAction($"{Sound.name} compression=>{eGMSoundCompression.CompressedAndStreamed.ToString()}", Sound,
                        () =>
                        {
                            if (Sound != null)
                            {
                                Sound.audioGroupId = GetDefaultAudioGroupId();
                                Sound.compression = eGMSoundCompression.CompressedAndStreamed;
                            }
                        });
                }
            }, "SoundEditor_StreamedAudioGroupWarning", "Dialog_Warning");
            
            m_confirmDialog.Owner = this;
        }
        
        /// <summary>
        /// Play/pause toggle, driven by the play button's icon. With no audio device, it shows the
        /// shared warning and returns. When starting from stopped rather than paused, the slider
        /// position is read before Play and applied as the Offset afterwards, so playback begins
        /// where the slider was left; resuming from pause keeps the paused offset. Example: stopped
        /// with the slider at 2.5 gives Play and then Offset = 2.5.
        /// </summary>
        void PlaySound()
        {
            if (SoundDeviceManager.GetAllDevices().Count <= 0)
            {
               DisplayDeviceErrorDialog(m_ide.WindowManager);
               return;
            }
            
            if (m_playButton.Icon.Contains(RalvoVel.GetFileName(PlayButtonImage)))
            {
                if (m_soundInstance.State != SoundInstance.SoundState.Playing)
                {
                    float pos = m_position.SliderValue;
                    
                    bool needToSeek = m_soundInstance.State != SoundInstance.SoundState.Paused;
                    
                    m_soundInstance.Play();
					
                    if (needToSeek)
                    {
                        m_soundInstance.Offset = pos;
                    }
                    
                    m_playButton.Icon = PauseButtonImage;
                }
            }
            else
            {
                // If pausing does not leave the instance paused, it is stopped instead, and the
                // icon returns to play either way.
                m_soundInstance.Pause();

                if (m_soundInstance.State != SoundInstance.SoundState.Paused)
                {
                    m_soundInstance.Stop();
                }
                m_playButton.Icon = PlayButtonImage;
            }
        }
        
        /// <summary>
        /// Copies the loop toggle's pressed state to the sound instance.
        /// </summary>
        void LoopSound()
        {
            m_soundInstance.Loop = m_loopButton.Pressed;
        }
        
        /// <summary>
        /// Rewind: stops playback and puts the position slider back at 0. The shortcut named
        /// "Rewind" calls this overload.
        /// </summary>
        void StopSound()
        {
            m_soundInstance.Stop();
            
            if (m_position != null)
            {
                m_position.SliderValue = 0f;
            }
        }

        /// <summary>
        /// Toggles the gain between 0 and 1, using the icon as the state. Unmuting restores a gain
        /// of 1 rather than the slider's value.
        /// </summary>
        void MuteSound()
        {
            if (m_muteButton.Icon.Contains(RalvoVel.GetFileName(VolumeButtonImage)))
            {
                m_soundInstance.Gain = 0f;
                m_muteButton.Icon = MuteButtonImage;
            }
            else
            {                
                m_soundInstance.Gain = 1f;
                m_muteButton.Icon = VolumeButtonImage;
            }
        }

        /// <summary>
        /// Passes a one-element list holding this sound to the open_sound_mixer command.
        /// </summary>
        void OpenSoundMixer()
        {
            List<GMSound> sounds = new List<GMSound>();
            sounds.Add(Sound);
            Command.execute("open_sound_mixer", sounds);
        }
        /// <summary>
        /// The conversion option is enabled only for files whose extension is exactly ".ogg". The
        /// comparison is case-sensitive, so ".OGG" leaves it disabled, as does a null file name.
        /// </summary>
        private void InitializeConversionOptionUi()
        {
            bool isOggFile = Path.GetExtension(m_sound.soundFile) == ".ogg";
            m_conversionOption.Deactivated = !isOggFile;
        }

        /// <summary>
        /// Runs after a successful conversion, on the next post-input pass. It writes the new
        /// duration to the model, resets the slider's range and position, and locks or unlocks the
        /// controls depending on whether the converted file exists. The slider is reset only when
        /// the duration label exists.
        /// </summary>
        void OnSoundPathUpdated()
        {
            WindowManager.OnPostInput.DoOnce(() =>
            {
                if (m_soundInstance != null)
                {
                    Sound.duration = m_soundInstance.Duration;
                    
                    if (m_duration != null)
                    {
                        m_duration.LocalisationArguments = FormatDurationString(m_soundInstance.Offset, m_soundInstance.Duration);
                        m_position.MaxValue = m_soundInstance.Duration;
                        m_position.SliderValue = 0f;
                    }

                    if (FileIO.CheckFileExists(m_soundInstance.Path))
                    {   
                        UnlockPlayButtons();
                    }
                    else
                    {
                        LockPlayButtons();
                    }
                }
            });
        }
        
        /// <summary>
        /// Only adding or removing an audio group affects the combo box, so other resources are
        /// ignored.
        /// </summary>
        void Project_OnResourceAddedRemoved(ResourceBase _id)
        {
            if (_id is GMAudioGroup)
            {
                PopulateAudioGroups();
            }
        }
        
        void Project_OnActiveConfigChanged(string _newConfig)
        {   
            PopulateAudioGroups();
        }
        
        /// <summary>
        /// Disables the playback controls and the volume slider together.
        /// </summary>
        void LockPlayButtons()
        {
            m_loopButton.Deactivated = true;
            m_stopButton.Deactivated = true;
            m_playButton.Deactivated = true;
            m_muteButton.Deactivated = true;
            m_volumeSlider.Deactivated = true;
        }
        
        /// <summary>
        /// Re-enables the same controls and resets the duration label and the position slider's
        /// range to the current asset. It is called when the file is found and after conversion.
        /// </summary>
        void UnlockPlayButtons()
        {
            m_loopButton.Deactivated = false;
            m_stopButton.Deactivated = false;
            m_playButton.Deactivated = false;
            m_muteButton.Deactivated = false;
            m_volumeSlider.Deactivated = false;
            
            float duration = m_soundInstance.Duration;
            
            m_duration.LocalisationArguments = FormatDurationString(m_soundInstance.Offset, duration);
            m_position.MaxValue = duration;
            m_position.SliderValue = 0f;
        }

        /// <summary>
        /// Uses two decimals when the duration is below 1000 and one decimal otherwise, for both
        /// values. Example: position 3.2 with duration 65 gives "3.20" and "65.00"; with duration
        /// 1250 it gives "3.2" and "1250.0". ToString uses the current culture's decimal separator.
        /// </summary>
        String[] FormatDurationString(float position, float duration)
        {
            var formatString = duration < 1000f ? "0.00" : "0.0";
            
            return new[]
            {
                position.ToString(formatString),
                duration.ToString(formatString),
            };
        }
        
        /// <summary>
        /// The first audio group of the sound's project is treated as the default. The result is
        /// null when the project has no groups.
        /// </summary>
        GMAudioGroup GetDefaultAudioGroupId()
        {
            return Sound.project.AudioGroups.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds the combo list from ProjectManager.Current's audio groups. Each item is a label
        /// bound to its group's name and tagged with that group, and the item matching the sound's
        /// group becomes the displayed one. The combo is disabled for streamed sounds.
        /// </summary>
        void PopulateAudioGroups()
        {
            var audioGroups = ProjectManager.Current.AudioGroups;
 
            m_audiogroups.SelectionListBox.RemoveAllListItems(false);
            
            foreach (var group in audioGroups)
            {
                Label label = new Label
                {
                    Tag = group,
                    BindPropertyName = "name"
                };
                
                label.BindModelObject(group);
                if (!m_audioGroupListenersAdded)
                {
                    group.StartWatchingForChange(OnGroupChanged);
                }
                m_audiogroups.AddItem(label);
            
                if (group == Sound.audioGroupId)
                {
                    m_audiogroups.SetDisplayGadget(label);
                }
            }
            
            if (!m_audioGroupListenersAdded)
            {
                // The selection handler writes back only when the group actually differs, which
                // avoids a redundant property notification.
                m_audiogroups.OnSelectionChange.DoEveryTime(_g =>
                {
                    GMAudioGroup id = (GMAudioGroup) _g.Tag;
                    if (id != Sound.audioGroupId)
                    {
                        Sound.audioGroupId = id;
                    }
                });
                
                m_audioGroupListenersAdded = true;
            }
            
            m_audiogroups.Deactivated = Sound.compression == eGMSoundCompression.CompressedAndStreamed;
        }
        
        /// <summary>
        /// Any property change on a watched group, such as a rename, marks the combo box for
        /// re-render so the displayed label refreshes.
        /// </summary>
        void OnGroupChanged(object _sender, string _propertyName)
        {
            if (m_audiogroups.DisplayGadget != null)
            {
                m_audiogroups.RequireRender = true;
            }
        }

        /// <summary>
        /// The callback given to BrowseForSoundFile stops playback, resets the volume to 1 and
        /// clears looping.
        /// </summary>
        void OnOpenSound()
        {
            m_sound.adapter<GMSoundAdapter>().BrowseForSoundFile(
                () =>
                {
                    m_soundInstance.Stop();
                    Sound.volume = 1f;
                    m_loopButton.Pressed = false;
                });
        }

        /// <summary>
        /// Closes the editor when the sound it edits is deleted.
        /// </summary>
        void OnSoundDeleted(object _sender)
        {
            if (Sound == _sender)
            {
                close_sound_editor();
            }
        }

        void OnConfigChanging(string _newcfg, string _oldcfg)
        {
        }

        /// <summary>
        /// Exposed to the plugin system as soundeditor_stop_sound. It stops this editor's preview
        /// only when the editor is showing the given sound and is still playing it.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("soundeditor_stop_sound", "stop_sound", "Stop sound in mixer playing", "function")]
        public void StopSound(GMSound _sound)
        {
            if (Sound == _sound && m_soundInstance != null)
            {
                m_soundInstance.Stop();
            }
        }

        /// <summary>
        /// Teardown, reached both from OnCloseComplete and through OnDestroyed, so it can run
        /// twice; clearing Sound at the end turns any repeat into a no-op. The project
        /// unsubscriptions need Sound.project and run before Sound is cleared. A sound left
        /// streamed is moved to the default audio group.
        /// </summary>
        void OnClose()
        {
            if (Sound == null)
            {
                return;
            }

            if (m_soundInstance != null)
            {
                m_soundInstance.Reset();
                m_soundInstance = null;
            }
            
            if (m_confirmDialog != null)
            {
                m_confirmDialog.Close();
                m_confirmDialog = null;
            }
            
            var proj = Sound.project;
            if (proj != null)
            {
                foreach (var group in proj.AudioGroups)
                {
                    group.StopWatchingForChange(OnGroupChanged);
                }
                
                proj.OnResourceAdded -= Project_OnResourceAddedRemoved;
                proj.OnResourceRemoved -= Project_OnResourceAddedRemoved;
                proj.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }
            
            if (Sound != null)
            {
                Sound.StopWatchingForChange(OnSoundChange);
                OpenSoundEditors.Remove(Sound);
                
                // if compression set to stream ensure audio group is set to default audio group
                if (Sound.compression == eGMSoundCompression.CompressedAndStreamed)
                {
                    var defaultAudioGroup = GetDefaultAudioGroupId();
                    if (Sound.audioGroupId != defaultAudioGroup)
                    {
                        Sound.audioGroupId = defaultAudioGroup;
                    }
                }
                
                Sound = null;
            }
        }

        /// <summary>
        /// Runs the close teardown and then releases this module instance from the resource editor
        /// manager.
        /// </summary>
        void OnDestroyed()
        {
            OnClose();
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(SoundEditorModule), this);
        }

        /// <summary>
        /// Closes the window with a Cancel reason, detaches the deletion handler, unregisters the
        /// shortcuts and deactivates the module.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("close_sound_editor", "close_project_layout", "Close sound editor", "function")]
        public void close_sound_editor()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(eWindowCloseReason.Cancel);
            }

            if (Sound != null)
            {
                Sound.OnDeleted -= OnSoundDeleted;
            }
            
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }



        /// <summary>
        /// Writes a SoundEditor element whose id is the sound's name and, when the window sits in a
        /// chain, a WorkspaceChain child. Nothing is written once the editor is closed.
        /// LoadProjectLayout reads back the same shape.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Sound != null)
            {
                XmlElement editorNode = _xmlDoc.CreateElement("SoundEditor");
                editorNode.SetAttribute("id", Sound.name);

                WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_editorWindow);
                if (chain != null)
                {
                    new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, editorNode);
                }

                _layoutNode.AppendChild(editorNode);
            }
        }

        /// <summary>
        /// The sound is looked up by name only after the whole layout restore completes, and it is
        /// skipped if an editor is already open for it. The tab is captured when the layout loads,
        /// not when the deferred callback runs. A blank id opens nothing.
        /// </summary>
        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            if (_layoutNode is XmlElement editorNode && editorNode.LocalName == "SoundEditor")
            {
                string resource = editorNode.GetAttribute("id");

                var chainInfoNode = editorNode.SelectSingleNode("WorkspaceChain");
                WorkspaceChainInfo chainInfo = null;
                if (chainInfoNode != null)
                {
                    chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                    chainInfo.LoadLayout(chainInfoNode);
                }

                if (!string.IsNullOrWhiteSpace(resource))
                {
                    var workspaceTab = m_ide.WindowManager.ActiveTab;
                    
                    IDE.OnCompleteLayoutRestoreDo(() =>
                    {
                        var sound = ProjectInfo.Current?.GetResourcesByType<GMSound>()?.Find(x => x.name == resource);
                        if (sound is GMSound soundResource && !OpenSoundEditors.ContainsKey(soundResource))
                        {
                            OpenSoundEditor(soundResource, workspaceTab, chainInfo);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Moves playback to the given slider value.
        /// </summary>
        void SeekCallback(float _value)
        {
            m_soundInstance.Offset = _value;
        }

        private IReadOnlyList<Shortcut> m_shortcuts;

        /// <summary>
        /// Null entries, which mark shortcuts that AddShortcut refused, are dropped so that
        /// RemoveShortcuts only sees registered ones. The Loop shortcut clicks the toggle so that
        /// its click handler runs as it would for the mouse.
        /// </summary>
        private IReadOnlyList<Shortcut> AddShortcuts()
        {
            var shortcuts = new List<Shortcut>
            {
                AddShortcut("SoundEditor.Play", PlaySound),
                AddShortcut("Loop Sound", () => { m_loopButton.ClickButton(false); }),
                AddShortcut("Rewind", StopSound),
                AddShortcut("Mute Sound", MuteSound),
                AddShortcut("Open", OnOpenSound),
                AddShortcut("Open Sound Mixer", OpenSoundMixer)
            };
            
            shortcuts.RemoveAll(shortcut => shortcut == null);

            return shortcuts;
        }

        /// <summary>
        /// Accepts null. A failed unregistration is logged, and the rest of the shortcuts are still
        /// processed.
        /// </summary>
        private void RemoveShortcuts(IReadOnlyList<Shortcut> shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }
            
            foreach (var shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Error removing shortcut from SoundEditorModule");
                }
            }
        }

        /// <summary>
        /// Returns null without registering when no action is given. The shortcut is created with
        /// this module as its context.
        /// </summary>
        Shortcut AddShortcut(string hotkeyName, Action action)
        {
            if (action == null)
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(SoundEditorModule)} - Action is required");
                return null;
            }
            
            var shortcut = new ModuleShortcut(hotkeyName, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }
        
        /// <summary>
        /// Called on every IDE tick. While the sound is playing and the user is not holding the
        /// slider, it moves the position slider to the playback offset. SeekCallback is detached
        /// while the value is set so that setting it cannot trigger a seek back to the same offset,
        /// and it is then attached again.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("sound_editor_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            if (m_position != null && !m_position.Thumb.Pressed && m_soundInstance != null && m_soundInstance.State == SoundInstance.SoundState.Playing && m_updatePosition)
            {
                m_position.OnSliderChangeComplete.Remove(SeekCallback);
                m_position.SliderValue = m_soundInstance.Offset;
                m_position.OnSliderChangeComplete.DoEveryTime(SeekCallback);
            }
        }
        
        #region Bookmarks

        /// <summary>
        /// A bookmark that identifies an editor by its sound. Two bookmarks are equal when their
        /// _soundId values compare equal with ==.
        /// </summary>
        public class SoundEditorBookmark : Bookmark, IEquatable<SoundEditorBookmark>
        {
            private GMSound m_soundId;
            public GMSound _soundId
            {
                get => m_soundId;
                // The setter passes the value through the base class's Preprocess; a result that
                // is not a GMSound is stored as null.
                set => m_soundId = Preprocess(value) as GMSound;
            }

            public override ResourceBase InspectableResource => m_soundId;

            public override bool Equals(object obj)
            {
                SoundEditorBookmark rhs = obj as SoundEditorBookmark;

                if (rhs == null)
                    return false;
                return Equals(rhs);
            }

            public override int GetHashCode()
            {
                return _soundId.GetHashCode().GetHashCode();
            }

            public bool Equals(SoundEditorBookmark _rhs)
            {
                if (_rhs == null)
                    return false;
                if (ReferenceEquals(this, _rhs))
                    return true;
                if (_soundId == _rhs._soundId)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Records the active gadget, falling back to the active window, along with this module and
        /// the current sound.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public SoundEditorBookmark SetBookmark()
        {
            SoundEditorBookmark bookmark = new SoundEditorBookmark()
            {
                _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                _owner = this,
                _soundId = Sound
            };

            return bookmark;
        }

        /// <summary>
        /// Follows a bookmark. An existing editor for its sound is focused, and this instance is
        /// deactivated because it is not needed. Otherwise a new editor is opened here. A bookmark
        /// with no sound deactivates the instance and returns. The bookmark's owner is then updated
        /// to the editor window's owner and passed to update_bookmark.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            var bm = _bookmark as SoundEditorBookmark;
            if (bm == null)
                return;

            Window existingEditor;
            if (bm._soundId != null && OpenSoundEditors.TryGetValue(bm._soundId, out existingEditor))
            {
                m_ide.WindowManager.SetFocus(existingEditor, true, false, false);
                m_ide.WindowManager.PanToGadget(existingEditor);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                var workspaceTab = m_ide.WindowManager.ActiveTab;
                
                if (bm._soundId != null)
                {
                    existingEditor = OpenSoundEditor(bm._soundId, workspaceTab);
                    m_ide.WindowManager.SetFocus(existingEditor, true, false, false);
                    m_ide.WindowManager.PanToGadget(existingEditor);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }

            bm._owner = existingEditor.Owner;
            Command.execute("update_bookmark", bm);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Standard dispose pattern. Dispose(bool) only records that disposal happened, so repeated
        /// calls do nothing further.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            System.GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~SoundEditorModule()
        {
            Dispose(false);
        }
        #endregion
    }
}
