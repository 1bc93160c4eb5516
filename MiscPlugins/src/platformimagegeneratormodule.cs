/*
 * Lets the user pick one source image and one source icon, previews each, and on request generates
 * the platform images that the project's licensed platform options ask for. Initialise gives
 * imageProcessor its progress and completion callbacks, then either builds the one shared window
 * or refocuses the one already open. Choosing a file by browsing, dropping or clicking the preview
 * loads it into m_imageData or m_iconData, together with a matching ImageRef. The generate button
 * blocks input and collects requests per option, grouped by size and format, then hands them to
 * imageProcessor; Tick passes along finished work. Closing or destroying the window runs Shutdown,
 * which clears the static window and deactivates the module.
 */
using CorePlugins.Attributes;
using global::Core.CoreOS.Graphics;
using global::Core.CoreOS.System;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.MiscPlugins.PlatformImages;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
    // command to open PlatformImageGeneratorModule: Platform Image Generator
    [global::CorePlugins.Attributes.Module("Platform Image Generator", "Deals with generating all the various platform images from one source image")]
    class PlatformImageGeneratorModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Data
        /// <summary>
        /// Set once by Dispose(bool), so the image processor is disposed at most once even if both
        /// Dispose and the finalizer run.
        /// </summary>
        private bool m_disposed = false;

        private ModulePackage m_ide = null;
        /// <summary>
        /// Static, so every instance sees the single open window. A second activation finds it
        /// non-null, refocuses it and deactivates itself instead of building another.
        /// </summary>
        private static Window ms_rootWindow = null;
        /// <summary>
        /// The gadgets come in two parallel sets, one for the image and one for the icon.
        /// ImageGeneration_SetImagePath compares the preview gadget it is given with these fields
        /// to decide which set a loaded file belongs to.
        /// </summary>
        private Image m_imagepreview = null;
        private ColourSelectButton m_imagecolour = null;
        private ComboBox m_imageGenerationType = null;
        private Image m_iconpreview = null;
        private ColourSelectButton m_iconcolour = null;
        private ComboBox m_iconGenerationType = null;
        private ImageRef m_imageRef = null;
        private ImageRef m_iconRef = null;
        /// <summary>
        /// At most one warning dialog is tracked. Showing a new one destroys the previous one, and
        /// the dialog's OnDestroyed handler nulls this field only if it still refers to that
        /// dialog.
        /// </summary>
        private MessageDialog m_warning = null;

        /// <summary>
        /// The decoded sources, kept for their sizes and passed to the processor. Null means no
        /// usable file is chosen for that side.
        /// </summary>
        private TelvoTia m_imageData = null;
        private TelvoTia m_iconData = null;
        #endregion

        #region Properties
        public ModulePackage Package
        {
            get
            {
                return m_ide;
            }
        }

        /// <summary>
        /// True while the processor still counts outstanding work, which makes
        /// ImageGeneration_GenerateImages ignore further clicks.
        /// </summary>
        private bool Generating => imageProcessor.m_totalCount > 0;
        #endregion

        #region IProvideIDE
        public void Initialise(ModulePackage _ide)
        {
            // Runs before the processor queue is started, so progress and completion reports
            // always have a handler to call.
            InitializeDependencies();
            m_ide = _ide;

            if (ms_rootWindow == null)
            {
                if (!CreateWindow())
                {
                    Shutdown();
                }
                // The async queue is started only on the path that builds a new window.
                imageProcessor.InitializeAsyncQueue();
            }
            else
            {
                _ide.WindowManager.SetFocus(ms_rootWindow, true);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        void InitializeDependencies()
        {
            imageProcessor.OnPostProgressStrategy = PostProgressStrategy;
            imageProcessor.OnPostCompleteGenerationStrategy = PostCompleteGenerationStrategy;
        }

        #endregion

        /// <summary>
        /// Returns false when the layout is null or empty, or when its first gadget is not a
        /// Window. Gadgets missing from the layout stay null, and each later use checks for that.
        /// </summary>
        bool CreateWindow()
        {
            List<IGadget> layout = m_ide.WindowManager.CreateLayout("PlatformImageGeneration");
            if (layout != null && layout.Count > 0)
            {
                ms_rootWindow = layout[0] as Window;
                if (ms_rootWindow != null)
                {
                    // These two handlers are the ones Shutdown removes before it closes the window
                    // itself.
                    ms_rootWindow.OnCloseBegin.DoEveryTime(ImageGeneration_OnWindowCloseBegin);
                    ms_rootWindow.OnDestroyed.DoEveryTime(ImageGeneration_OnWindowDestroyed);

                    Button generateButton = ms_rootWindow.FindGadget<Button>("generate_button");
                    FileInputGadget imagepath = ms_rootWindow.FindGadget<FileInputGadget>("image_file_path");
                    FileInputGadget iconpath = ms_rootWindow.FindGadget<FileInputGadget>("icon_file_path");
                    m_imagepreview = ms_rootWindow.FindGadget<Image>("image_preview");
                    m_imagecolour = ms_rootWindow.FindGadget<ColourSelectButton>("border_colour");
                    m_imageGenerationType = ms_rootWindow.FindGadget<ComboBox>("image_options");

                    m_iconpreview = ms_rootWindow.FindGadget<Image>("icon_preview");
                    m_iconcolour = ms_rootWindow.FindGadget<ColourSelectButton>("icon_border_colour");
                    m_iconGenerationType = ms_rootWindow.FindGadget<ComboBox>("icon_options");

                    if (generateButton != null)
                    {
                        generateButton.OnButtonClick.DoEveryTime(ImageGeneration_GenerateImages);
                    }

                    // The same wiring is applied to both columns, so the image and the icon behave
                    // the same way.
                    InitialiseGadgets(imagepath, m_imagepreview, m_imageGenerationType);
                    InitialiseGadgets(iconpath, m_iconpreview, m_iconGenerationType);

                    m_ide.WindowManager.AddWindow(ms_rootWindow, false);
                    m_ide.WindowManager.SetFocus(ms_rootWindow, true);
                    return true;
                }
            }

            return false;
        }

        void InitialiseGadgets(FileInputGadget _fileinput, Image _preview, ComboBox _generationType)
        {
            if (_fileinput != null)
            {
                _fileinput.SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());
                // Every change to the path reloads the preview and the stored source for this
                // column.
                _fileinput.OnValueChanged.DoEveryTime((string _filepath) =>
                {
                    ImageGeneration_SetImagePath(_preview, _filepath, _fileinput);
                });

                // Drops on the text box, the browse button and the preview all go to one handler,
                // so any of the three targets accepts a file.
                _fileinput.TextBox.OnOSDnd.DoEveryTime((eOSDndEventType _type, float _mx, float _my,
                    IReadOnlyList<string> _files) =>
                {
                    ImageGeneration_OnOSDNDEvent(_fileinput, _type, _mx, _my, _files);
                });

                _fileinput.BrowseButton.OnOSDnd.DoEveryTime((eOSDndEventType _type, float _mx, float _my,
                    IReadOnlyList<string> _files) =>
                {
                    ImageGeneration_OnOSDNDEvent(_fileinput, _type, _mx, _my, _files);
                });

                if (_preview != null)
                {
                    // A left click on the preview opens the file browser, just like the browse
                    // button does.
                    _preview.OnMouseDown.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
                    {
                        if (_buttons.HasFlag(eMouseButtons.Left))
                        {
                            _fileinput.Browse();
                        }
                    });
                }

                if (_preview != null)
                {
                    _preview.OnOSDnd.DoEveryTime((eOSDndEventType _type, float _mx, float _my,
                        IReadOnlyList<string> _files) =>
                    {
                        ImageGeneration_OnOSDNDEvent(_fileinput, _type, _mx, _my, _files);
                    });
                }
            }

            if (_generationType != null)
            {
                // Fills the combo with the enum's names and selects KeepAspectRatio by default.
                // ImageGeneration_ImageLoaded turns the selection back into a value with
                // Enum.Parse, so the entries must stay exact enum names.
                _generationType.SelectionListBox.AddEnumList(typeof(eImageGenerationType));
                _generationType.ValueFromString(eImageGenerationType.KeepAspectRatio.ToString());
            }
        }

        #region Callbacks
        void ImageGeneration_OnWindowCloseBegin()
        {
            // Clearing the static field first makes Shutdown skip removing the handlers and
            // calling Close on a window that is already closing. It still deactivates the module.
            if (ms_rootWindow != null)
            {
                ms_rootWindow = null;
                Shutdown();
            }
        }

        /// <summary>
        /// Only Drop events with at least one file do anything. The first dropped file, in the
        /// order given, whose name ends with any allowed extension becomes the input's value, and
        /// the rest are ignored.
        /// </summary>
        void ImageGeneration_OnOSDNDEvent(FileInputGadget _fileInput, eOSDndEventType _type, float _mousex, float _mousey,
            IReadOnlyList<string> _filenames)
        {
            if (_type == eOSDndEventType.Drop && _filenames != null && _filenames.Count > 0)
            {
                string[] types = TelvoTia.GetExtensionFilter().Split(';');
                for (int i = 0; i < types.Length; ++i)
                {
                    // Strips the wildcard so each filter entry becomes a plain suffix; for
                    // example, *.png becomes .png for the EndsWith test.
                    types[i] = types[i].Replace("*", "");
                }

                foreach (string filename in _filenames)
                {
                    foreach (string type in types)
                    {
                        if (filename.EndsWith(type))
                        {
                            _fileInput.UpdateValue(filename);
                            return;
                        }
                    }
                }
            }
        }

        void ImageGeneration_OnWindowDestroyed(GUIBase _sender)
        {
            // Only the current root window triggers a shutdown, so stale senders are ignored.
            if (_sender == ms_rootWindow)
            {
                ms_rootWindow = null;
                Shutdown();
            }
        }

        void ImageGeneration_SetImagePath(Image _image, string _filepath, FileInputGadget _fileInputGadget)
        {
            // An empty path is ignored. Clearing the input below therefore does not loop back
            // through this method.
            if (_image != null && !string.IsNullOrEmpty(_filepath))
            {
                TelvoTia image = TelvoTia.FromFilename(_filepath);
                // For a file that cannot be decoded, a warning is shown and the input is cleared.
                // Execution then carries on with a null image, which blanks the preview and nulls
                // the stored data, so a stale source cannot be generated from.
                if (image == null)
                {
                    m_warning?.Destroy();
                    m_warning = MessageDialog.ShowWarning("TelvoTia_UnknownFileFormat",
                        "TelvoTia_UnknownFileFormat_Detail", new string[] { _filepath });
                    if (m_warning != null)
                        m_warning.OnDestroyed.DoEveryTime(_g => { if (_g == m_warning) { m_warning = null; } });
                    _fileInputGadget.UpdateValue(null);
                }

                ImageRef imageref = null;
                if (image != null) imageref = new ImageRef(image.Width, image.Height, image.GetPixelsUint(), true);
                _image.SetFrame(imageref, 0);

                if (_image == m_imagepreview)
                {
                    m_imageData = image;
                    m_imageRef = imageref;
                }
                else if (_image == m_iconpreview)
                {
                    m_iconData = image;
                    m_iconRef = imageref;
                }
            }
        }

        void ImageGeneration_GenerateImages()
        {
            // Nothing happens without a preview gadget or while an earlier run is still going.
            // Each side needs both its decoded data and its ImageRef to count as selected.
            if (m_imagepreview != null && !Generating)
            {
                bool wantsImage = m_imageData != null && m_imageRef != null;
                bool wantsIcon = m_iconData != null && m_iconRef != null;
                if (wantsImage || wantsIcon)
                {
                    // Input stays blocked until PostCompleteGenerationStrategy unblocks it.
                    IDE.BlockInput();
                    m_ide.WindowManager.UpdateProgressBar("Process", 0);
                    ImageGeneration_ImageLoaded();
                }
                else
                {
                    m_warning?.Destroy();
                    m_warning = MessageDialog.ShowWarning("PlatformImage_NoFileSelectedTitle", "PlatformImage_NoFileSelectedMessage");
                    if (m_warning != null)
                        m_warning.OnDestroyed.DoEveryTime(_g => { if (_g == m_warning) { m_warning = null; } });
                }
            }
        }

        void ImageGeneration_ImageLoaded()
        {
            TelvoTia image = m_imageData;
            TelvoTia icon = m_iconData;

            // Only the licensed platform option sets are examined.
            List<GMOptionsBase> gpos = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();

            Colour backgroundColour = m_imagecolour != null ? m_imagecolour.SelectedColour : Colour.Black;
            Colour iconBackgroundColour = m_iconcolour != null ? m_iconcolour.SelectedColour : Colour.Black;

            eImageGenerationType imageAnchorMode = (eImageGenerationType)Enum.Parse(typeof(eImageGenerationType), m_imageGenerationType.ValueToString());
            eImageGenerationType iconAnchorMode = (eImageGenerationType)Enum.Parse(typeof(eImageGenerationType), m_iconGenerationType.ValueToString());

            TextureRef imageTexture = m_imageRef != null ? TextureManager.CreateUncached(m_imageRef, RendererTextureFlags.Linear) : null;
            TextureRef iconTexture = m_iconRef != null ? TextureManager.CreateUncached(m_iconRef, RendererTextureFlags.Linear) : null;

            bool hasImage = image != null;
            bool hasIcon = icon != null;

            int _imageWidth = hasImage ? image.Width : 0;
            int _imageHeight = hasImage ? image.Height : 0;

            int _iconWidth = hasIcon ? icon.Width : 0;
            int _iconHeight = hasIcon ? icon.Height : 0;

            // Requests are keyed by pixel size, then by image format, each holding the options
            // that want that size and format. Image and icon requests are kept apart because they
            // use different sources.
            var _imageRequests = new Dictionary<ipoint,
                                                Dictionary<ImageFormat, List<OptionInfo>>>();

            var _iconRequests = new Dictionary<ipoint,
                                                Dictionary<ImageFormat, List<OptionInfo>>>();

            // For each gameplatform, find images to generate
            foreach (GMOptionsBase gpo in gpos)
            {
                List<KeyValuePair<object, List<Preference>>> gameOptions = gpo.adapter<GMOptionsAdapter>().GetGameOptions();
                if (gameOptions.Count > 0)
                {
                    // Only the first options object returned for each platform, and its
                    // preferences, are used.
                    object options = gameOptions.First().Key;

                    foreach (Preference pref in gameOptions[0].Value)
                    {
                        Prefs attributes = pref.Attributes;
                        // These writes happen for every preference before the ShouldProcessOption
                        // filter. The chosen border colour and the anchor mode, stored as an int,
                        // are copied into the iOS, Android and Amazon Fire image settings.
                        if (attributes.full_name == "game.iOS.Images.background_colour" ||
                            attributes.full_name == "game.Android.Images.background_colour" ||
                            attributes.full_name == "game.Amazon Fire.Images.background_colour")
                        {
                            attributes.SetMethod.Invoke(options, new object[] { backgroundColour });
                        }
                        else if (attributes.full_name == "game.iOS.Images.launchscreen_fill" ||
                            attributes.full_name == "game.Android.Images.launchscreen_fill" ||
                            attributes.full_name == "game.Amazon Fire.Images.launchscreen_fill")
                        {
                            attributes.SetMethod.Invoke(options, new object[] { (int)imageAnchorMode });
                        }

                        if (ShouldProcessOption(attributes))
                        {
                            int width = -1;
                            int height = -1;
                            string path_ = "";
                            string mode_ = "";
                            bool isOverwritable = false;
                            PlatformImages.ImageProcessorHelpers.ProcessOptionParams(attributes,
                                out width, out height, out path_, out mode_, out isOverwritable);

                            // An option with no default output location is skipped. Internal
                            // developers also get a fatal-error warning that names the preference.
                            if (string.IsNullOrEmpty(path_))
                            {
                                if (IDE.CurrentUser.InternalDeveloper)
                                {
                                    IDE.FatalErrorWarning("PlatformImageGeneratorModule - default location not set for " + pref.name);
                                }
                                continue;
                            }

                            // Don't request a hi-res graphic larger than our source
                            // Has unexpected results, e.g. android_splashscreen_320_480.png with non-square image
                            bool isIcon = mode_.ToLower() == "icon";
                            // The mode is compared without regard to case. For example, with only
                            // an icon chosen, every option whose mode is not icon is skipped.
                            if ((isIcon && !hasIcon) || (!isIcon && !hasImage))
                            {
                                continue;
                            }

                            // The source size is passed as the limit for ProcessOption, so each
                            // request is bounded by the image it will be made from.
                            int maxWidth = isIcon ? _iconWidth : _imageWidth;
                            int maxHeight = isIcon ? _iconHeight : _imageHeight;
                            var _requests = isIcon ? _iconRequests : _imageRequests;
                            PlatformImages.ImageProcessorHelpers.ProcessOption(
                                options as ResourceAdapter,
                                pref,
                                path_,
                                width,
                                height,
                                maxWidth,
                                maxHeight,
                                isOverwritable,
                                _requests);
                        }
                    }
                }
            }

            // Both calls are made even when one side was not chosen; that side then has an empty
            // request dictionary, a null source and sizes of zero.
            imageProcessor.ProcessRequests(_imageRequests, image, imageTexture, _imageWidth, _imageHeight, imageAnchorMode, backgroundColour);
            imageProcessor.ProcessRequests(_iconRequests, icon, iconTexture, _iconWidth, _iconHeight, iconAnchorMode, iconBackgroundColour);

            imageTexture?.Dispose();
            iconTexture?.Dispose();

            // Parsing counts as the first 20% of the bar. PostProgressStrategy later sets it from
            // the processor's RelativeProgress.
            m_ide.WindowManager.UpdateProgressBar("Process", 0.2f); // 20% for parsing
        }

        /// <summary>
        /// Returns true only for image_path preferences that have a setter and whose parameters are
        /// absent, have fewer than eight entries, or have true as the eighth entry. Even then, any
        /// feature exclusion must be allowed for the current user. For example, eight parameters
        /// with false at index 7 give false.
        /// </summary>
        private bool ShouldProcessOption(Prefs _optionAttributes)
        {
            if (_optionAttributes != null && _optionAttributes.SetMethod != null)
            {
                if (_optionAttributes.GadgetType == ePrefType.image_path)
                {
                    if ((object[])_optionAttributes.parameters == null || ((object[])_optionAttributes.parameters).Count() < 8 || (bool)((object[])_optionAttributes.parameters)[7])
                    {
                        ExclusionInfo exclusion = _optionAttributes.Exclusion;
                        return exclusion == null || IDE.CurrentUser.IsFeatureAllowed(exclusion.Feature, exclusion.Platform);
                    }
                }
            }

            return false;
        }

        void PostCompleteGenerationStrategy()
        {
            IDE.UnblockInput();
            // Input is released before the project is saved incrementally, and then the progress
            // bar is marked complete.
            IDE.SaveProjectIncremental();

            m_ide.WindowManager.CompleteProgressBar("Process");
        }

        void PostProgressStrategy()
        {
            m_ide.WindowManager.UpdateProgressBar("Process", imageProcessor.RelativeProgress);
        }
        #endregion Callbacks

        /// <summary>
        /// Registered for the IDE tick, so finished work is passed along on the IDE's regular
        /// update.
        /// </summary>
        [PluginFunction("image_generation_tick", "ide_tick", "Tick the project image generation module", "command")]
        public void Tick()
        {
            imageProcessor.DispatchCompletedRequests();
        }

        #region Shutdown
        [PluginFunction("close_image_generation", "close_project_layout", "Close the project image generation  ", "function")]
        public void close_device_editor()
        {
            Shutdown();
        }

        void Shutdown()
        {
            // The handlers are detached before Close, so closing here does not call back into
            // ImageGeneration_OnWindowCloseBegin and re-enter Shutdown. Later calls find the field
            // null and only deactivate.
            if (ms_rootWindow != null)
            {
                ms_rootWindow.OnCloseBegin.Remove(ImageGeneration_OnWindowCloseBegin);
                ms_rootWindow.OnDestroyed.Remove(ImageGeneration_OnWindowDestroyed);
                ms_rootWindow.Close(eWindowCloseReason.Cancel);
                ms_rootWindow = null;
            }

            m_warning?.Destroy();
            m_warning = null;

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
        #endregion Shutdown

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _disposing)
        {
            if (m_disposed)
                return;

            // The processor's worker is disposed only on an explicit Dispose. The finalizer path
            // passes false and skips it.
            if (_disposing)
            {
                //dispose our worker thread for images if we are being shut down.
                imageProcessor.Dispose();
            }

            m_disposed = true;
        }

        ~PlatformImageGeneratorModule()
        {
            Dispose(false);
        }
#endregion

#region Members
        /// <summary>
        /// An instance field set at construction, so InitializeDependencies can assign its
        /// callbacks as the first step of Initialise.
        /// </summary>
        PlatformImageProcessor imageProcessor = new PlatformImageProcessor();
#endregion Members
    }
}
