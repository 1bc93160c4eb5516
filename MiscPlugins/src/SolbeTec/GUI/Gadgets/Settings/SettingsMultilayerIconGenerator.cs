/*
 * Settings gadget that takes one or more source images, each tied to a preference namespace, and
 * generates platform image outputs from them into the licensed platforms' options, while showing a
 * grid of previews with selectable mask overlays. Initialise parses the preference parameters into
 * ImageGenerationComponent entries, registers a per-instance IDE tick command and loads the
 * layout, whose creation wires the button, file inputs, mask list and previews. A generate click
 * has each component with a chosen file load its image, block input and queue requests on its
 * PlatformImageProcessor. Tick drains completions and, once nothing is processing, resumes option
 * refreshing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Core.CoreOS;
using Core.CoreOS.System;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins;
using SolbeTec.Plugins.MiscPlugins.PlatformImages;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Pairs the multi_image preference type with this gadget class.
    /// </summary>
    [SettingsGadget(ePrefType.multi_image, typeof(SettingsMultilayerIconGenerator))]
    internal class SettingsMultilayerIconGenerator : Grid, ISettingsGadget
    {
        /// <summary>
        /// Holds one source image and the namespace its outputs go to. Status moves from Idle to
        /// Processing in TryLoadImage and to Finished in PostCompleteGenerationStrategy, and a
        /// later click can move a Finished component back to Processing.
        /// </summary>
        private class ImageGenerationComponent
        {
            public enum ProgressStatus
            {
                Idle,
                Processing,
                Finished
            }

            public ProgressStatus Status = ProgressStatus.Idle;
            private FileInputGadget m_fileInput = null;

            public FileInputGadget FileInput
            {
                get => m_fileInput;
                // Each assignment subscribes OnFileInputPathSet to the new gadget, so the value
                // must not be null; InitialiseLayout assigns it once per component.
                set
                {
                    m_fileInput = value;
                    m_fileInput.OnValueChanged.DoEveryTime(OnFileInputPathSet);
                }
            }
            /// <summary>
            /// Gadget id taken from the preference parameters, looked up in the layout by
            /// InitialiseLayout.
            /// </summary>
            public string FileInputId { get; set; }

            private ImageRef m_imageRef = null;
            public ImageRef ImageRef => m_imageRef;

            /// <summary>
            /// Substring matched against preference full names in OnImageRefLoaded and
            /// InitialisePreviewLayout; it must be non-null by then, because string.Contains throws
            /// on a null argument.
            /// </summary>
            public string PropertyNamespace { get; set; } = null;
            public string SourceFileName { get; set; } = string.Empty;

            PlatformImageProcessor imageProcessor = new PlatformImageProcessor();

            /// <summary>
            /// A component counts as active once a file path has been chosen; inactive ones are
            /// skipped by TryLoadImage and stay Idle.
            /// </summary>
            public bool IsActive => string.IsNullOrEmpty(SourceFileName) == false;
            public bool IsLoading => m_imageRef != null && m_imageRef.IsLoaded == false;
            public bool IsLoaded => m_imageRef != null && m_imageRef.IsLoaded;

            /// <summary>
            /// Starts the processor's queue here and routes its progress and completion callbacks
            /// to this component.
            /// </summary>
            public ImageGenerationComponent()
            {
                imageProcessor.InitializeAsyncQueue();
                imageProcessor.OnPostProgressStrategy = OnPostProgress;
                imageProcessor.OnPostCompleteGenerationStrategy = PostCompleteGenerationStrategy;
            }

            /// <summary>
            /// As a finalizer this runs only when the garbage collector finalizes the component,
            /// not when Destroy clears the list; it disposes the processor and releases any image
            /// reference still held.
            /// </summary>
            ~ImageGenerationComponent()
            {
                imageProcessor.Dispose();
                if (m_imageRef != null) {
                    m_imageRef.DecRefCount();
                    m_imageRef = null;
                }
            }

            private void OnFileInputPathSet(string _filePath)
            {
                SourceFileName = _filePath;
            }

            /// <summary>
            /// Returns false when no file has been chosen. Otherwise the image is loaded; if it is
            /// already loaded, generation requests are queued at once. If not, a one-shot load
            /// handler queues them on success or calls CompleteGeneration on failure, so the
            /// completion callback still runs. Both paths raise the reference count that
            /// PostCompleteGenerationStrategy lowers.
            /// </summary>
            public bool TryLoadImage()
            {
                if (IsActive == false) {
                    return false;
                }

                m_imageRef = ImageManager.Load(SourceFileName, false);
                if (m_imageRef.IsLoaded) {
                    m_imageRef.IncRefCount();
                    OnImageRefLoaded();
                } else {
                    m_imageRef.OnLoadResult.DoOnce((sender, bSuccess, bManualUpdate, dirtyRect) => {
                        if (bSuccess && IsLoaded) {
                            OnImageRefLoaded();
                        } else {
                            imageProcessor.CompleteGeneration();
                        }
                    });
                    m_imageRef.IncRefCount();

                }
                
                // Input stays blocked until PostCompleteGenerationStrategy unblocks it, which is
                // why each failure path in loading calls CompleteGeneration.
                IDE.BlockInput();
                IDE.UpdateProgressBar("Process", 0);

                Status = ProgressStatus.Processing;
                return true;
            }

            /// <summary>
            /// Wraps the loaded pixels in a TelvoTia, collects the output requests from each
            /// licensed platform's options into mapping, and passes them to the processor to be
            /// cropped to fit.
            /// </summary>
            private void OnImageRefLoaded()
            {
                TelvoTia source = null;
                TextureRef srcTexture;
                Dictionary<ipoint, Dictionary<ImageFormat, List<OptionInfo>>> mapping;
                Colour fillColor;

                try {
                    if (m_imageRef != null) {
                        source = new TelvoTia(m_imageRef.width, m_imageRef.height, m_imageRef.Raw);
                    }
                }
                catch (Exception ex) {

                    // If the pixel data cannot be wrapped, generation ends at once, so input is
                    // unblocked and Status becomes Finished.
                    Log.WriteLine(eLog.Critical, ex.ToString());
                    imageProcessor.CompleteGeneration();
                    return;
                }

                var options = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();

                srcTexture = TextureManager.CreateUncached(m_imageRef, RendererTextureFlags.Linear);

                // Filled by ImageProcessorHelpers.ProcessOption for every matching preference and
                // handed to the processor as one batch.
                mapping = new Dictionary<ipoint, Dictionary<ImageFormat, List<OptionInfo>>>();

                // Only the first entry returned by GetGameOptions is searched for each licensed
                // platform, and only image rows (image_path preferences) with a setter whose full name contains
                // this component's namespace produce outputs.
                foreach (var opt in options) {
                    var platformOptions = (opt as GMOptionsBase).adapter<GMOptionsAdapter>().GetGameOptions();
                    if (platformOptions.Count != 0) {
                        var pair = platformOptions[0];

                        foreach (var pref in pair.Value) {
                            Prefs prefAttributes = pref.Attributes;
                            if (prefAttributes != null && prefAttributes.GadgetType == ePrefType.image_path && prefAttributes.SetMethod != null) {

                                if (prefAttributes.full_name.Contains(PropertyNamespace)) {
                                    // These initial values are always overwritten, since
                                    // ProcessOptionParams must assign its out arguments.
                                    int width = -1;
                                    int height = -1;
                                    string location = "";
                                    string clamp = "";
                                    bool desaturate = false;

                                    ImageProcessorHelpers.ProcessOptionParams(prefAttributes, out width, out height, out location, out clamp, out desaturate);

                                    // A preference without a default location produces no output;
                                    // only internal developers are warned, and for everyone else
                                    // it is skipped silently.
                                    if (string.IsNullOrEmpty(location)) {
                                        if (IDE.CurrentUser.InternalDeveloper) {
                                            IDE.FatalErrorWarning("PlatformImageGeneratorModule - default location not set for " + pref.name);
                                        }
                                        continue;
                                    }

                                    ImageProcessorHelpers.ProcessOption(platformOptions[0].Key as ResourceAdapter, pref, location, width, height, source.Width, source.Height, desaturate, mapping);
                                }
                            }
                        }
                    }

                }

                fillColor = new Colour(0);
                imageProcessor.ProcessRequests(mapping, source, srcTexture, source.Width, source.Height, eImageGenerationType.CropToFit, fillColor);

                if (srcTexture != null) {
                    srcTexture.Dispose();
                }

                // The bar shows 0.2 once requests are queued; later OnPostProgress calls replace
                // that with the processor's RelativeProgress.
                IDE.UpdateProgressBar("Process", 0.2f);
            }

            /// <summary>
            /// Assigned as the processor's completion callback. It unblocks input, finishes the
            /// bar, marks the component Finished (which Tick waits for) and releases the image
            /// reference taken in TryLoadImage.
            /// </summary>
            private void PostCompleteGenerationStrategy()
            {
                IDE.UnblockInput();
                IDE.CompleteProgressBar("Process");

                Status = ProgressStatus.Finished;
                IDE.SaveProjectIncremental((Action<bool>)null); // Save here to make sure the project points to saved files, in the rare chance that the user immediately closes IDE after generation
                if (m_imageRef != null) {
                    m_imageRef.DecRefCount();
                    m_imageRef = null;
                }
            }

            private void OnPostProgress()
            {
                //Update Progress bar using : imageProcessor.RelativeProgress  which is between (0, 1)
                IDE.UpdateProgressBar("Process", imageProcessor.RelativeProgress);
            }

            /// <summary>
            /// Called from the gadget's Tick on each IDE tick to dispatch the processor's completed
            /// requests.
            /// </summary>
            public void Tick()
            {
                imageProcessor.DispatchCompletedRequests();
            }
        }

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Returned by ref so subscribers change the stored struct rather than a copy; the same
        /// holds for OnForceSave.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

        private Button m_generateButton;
        private string m_generateButtonId;
        private string m_layoutID;
        /// <summary>
        /// One entry per [file input, namespace] pair in the preference parameters; Destroy sets it
        /// to null, which Tick checks.
        /// </summary>
        private List<ImageGenerationComponent> m_imageGenerationData;
        /// <summary>
        /// Kept so that a repeated click with no files closes the previous warning before opening a
        /// new one.
        /// </summary>
        private MessageDialog m_warning;
        /// <summary>
        /// Each instance's own tick command, which Destroy removes.
        /// </summary>
        private long tick_id;
        private Grid m_previewGrid = null;
        /// <summary>
        /// Keyed by preference name, so matching preferences that share a name across platforms
        /// share one preview widget.
        /// </summary>
        private Dictionary<string, MultiLayerImagePreview> m_previewWidgets = null;
        //To easily keep track of how many images we have ( don't ask GetChildren and check types, it's slow )
        private int m_previewGridCellCount = 0;
        private Label m_previewToggleLabel = null;
        private Image m_previewToggleArrow = null;
        private bool m_previewToggleOn = false;
        private ComboBox m_previewMaskList = null;
        /// <summary>
        /// Non-empty mask tags in list order; each preview widget creates one mask image per entry
        /// when it is constructed.
        /// </summary>
        private List<string> m_maskStyles = new List<string>();

        public SettingsMultilayerIconGenerator()
        {
            m_imageGenerationData = new List<ImageGenerationComponent>();
            m_previewWidgets = new Dictionary<string, MultiLayerImagePreview>();
        }

        /// <summary>
        /// Order matters here: InitialisePreferences sets m_layoutID before it is used to select
        /// the layout, and OnLayoutCreated is subscribed before AddLayout and LayoutCreated so that
        /// InitialiseLayout runs once the layout is created.
        /// </summary>
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            tick_id = Command.add(Tick, "ide_tick", "Tick the Multilayer Icon Generator Widget", "Tick the Multilayer Icon Generator Widget");
            InitialisePreferences(_pref);
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(LayoutCreatedCallback);
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(m_layoutID)));
            LayoutCreated();
        }

        /// <summary>
        /// Expected parameters are layout id, style name, generate button id, then one or more
        /// [file input id, namespace] pairs, so the count must be odd and at least 5; anything else
        /// leaves no components. For 7 parameters the loop reads indices 3–4 and 5–6, giving two
        /// components.
        /// </summary>
        private void InitialisePreferences(Preference _pref)
        {
            var elements = _pref.Attributes.parameters;

            if (elements == null || elements.Length < 5 || elements.Length % 2 != 1) {
                //_misplaced m_iconGenRoot(panel name)_style(style name)_button(button name)_inputfile(file field name)_propertyLocation()__
                return;
            }

            m_layoutID = elements[0] as string;
            StyleName = elements[1] as string;
            m_generateButtonId = elements[2] as string;

            // NOTE: From index 3 onwards, a pair of values should be inputted, where the first value is the
            // filepath the image data is to be read from, and the second of which is the location in the config
            // files to write the data to. The number of image inputs supported by this widget is defined
            // by how many pairs of [filepath, config location] are initialised in the .ide file src for the widget
            for (int i = 3; i < elements.Length; i += 2) {
                ImageGenerationComponent component = new ImageGenerationComponent();
                component.FileInputId = elements[i] as string;
                component.PropertyNamespace = elements[i + 1] as string;
                component.SourceFileName = string.Empty;

                m_imageGenerationData.Add(component);
            }
        }

        /// <summary>
        /// Each FileInput is assigned before InitialiseImageData uses it. Masks are set up before
        /// previews because InitialisePreviewMasks fills m_maskStyles, which each new preview
        /// widget receives.
        /// </summary>
        private void InitialiseLayout()
        {
            m_generateButton = FindGadget<Button>(m_generateButtonId, true);
            m_generateButton.OnButtonClick.DoEveryTime(OnGenerateButtonClicked);

            foreach (var imageData in m_imageGenerationData) {
                imageData.FileInput = FindGadget<FileInputGadget>(imageData.FileInputId, true);
                InitialiseImageData(imageData);
            }
            InitialisePreviewMasks();
            InitialisePreviewLayout();
        }



        private void InitialisePreviewLayout()
        {
            m_previewGrid = FindGadget<Grid>("preview_grid", true);

            // Height of one row: a 300 px grid with 3 rows gives 100 px per preview cell.
            GUIMeasurement initialHeight = m_previewGrid.Height.WithValue(m_previewGrid.Height.value / (float)m_previewGrid.NumRows);

            ipoint gridLoc = GadgetGridLocation(m_previewGrid);

            //All this message propagation is just for the fact we want to inject our platform preview image objects into the grid,
            //at which point we need to know the location for the Grid and where we want to inject next and how many current cells are used

            var licencedOptions = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
            foreach (var imageData in m_imageGenerationData) {
                foreach (var options in licencedOptions) {
                    var platformOptions = (options as GMOptionsBase).adapter<GMOptionsAdapter>().GetGameOptions();
                    if (platformOptions.Count != 0) {
                        var pair = platformOptions[0];
                        foreach (var pref in pair.Value) {
                            if (pref.Attributes.full_name.Contains(imageData.PropertyNamespace)) {
                                // If this is the first time this resource has called in here, let's add a new preview panel widget to the grid,
                                // otherwise, it means the resource already has a preview widget, and we just need to 
                                // append its property to it.
                                MultiLayerImagePreview widget = m_previewWidgets.ContainsKey(pref.Attributes.name) ? m_previewWidgets[pref.Attributes.name] : null;
                                if (widget == null) {
                                    widget = new MultiLayerImagePreview(pref.Attributes.name, pref.Attributes.localised_description, initialHeight.value, m_maskStyles);
                                    m_previewWidgets.Add(pref.Attributes.name, widget);

                                    // Cells fill row by row, so with 2 columns the fifth widget
                                    // (count 4) goes to row 2, column 0.
                                    int nextCellRow = m_previewGridCellCount / m_previewGrid.NumColumns;
                                    //Each cell is initialised to being an actual row, so if we exceed the space we need to update, add more rows
                                    if (nextCellRow >= m_previewGrid.NumRows) {
                                        // When a row is added, the preview grid becomes (row + 1)
                                        // cell heights tall, this gadget grows by one cell, and
                                        // its own row at gridLoc.y is resized to match.
                                        m_previewGrid.InsertRow(nextCellRow, new GridLayout(initialHeight));
                                        m_previewGrid.Height = initialHeight.WithValue(initialHeight.value * (nextCellRow + 1));
                                        Height = Height.WithValue(Height.value + initialHeight.value);
                                        GridRowLayout[gridLoc.y] = new GridLayout(m_previewGrid.Height);
                                    }

                                    m_previewGrid.AddChildGadget(widget, nextCellRow, m_previewGridCellCount % m_previewGrid.NumColumns);
                                    ++m_previewGridCellCount;
                                }

                                // Every matching preference adds a property image, whether the
                                // widget is new or already existed.
                                widget.AddProperty(platformOptions[0].Key as GMOptionsAdapter, pref.Attributes.GetMethod, pref.Attributes.full_name, m_previewGrid.RowSpacing.value);
                            }
                        }
                    }
                }
            }
        }

        private void InitialisePreviewMasks()
        {
            m_previewMaskList = FindGadget<ComboBox>("mask_list", true);
            m_previewMaskList.RemoveAllItems(false);
            m_previewMaskList.OnValueChanged.DoEveryTime(OnMaskPreviewValueChanged);

            // Null and Empty check to initialise the Empty listing
            AddItemToMaskList("preferences_android_genadaptive_mask_none", "");
            AddItemToMaskList("preferences_android_genadaptive_mask_square", "android_adaptive_mask_square");
            AddItemToMaskList("preferences_android_genadaptive_mask_circle", "android_adaptive_mask_circle");
            AddItemToMaskList("preferences_android_genadaptive_mask_roundedsquare", "android_adaptive_mask_roundedsquare");
            AddItemToMaskList("preferences_android_genadaptive_mask_squircle", "android_adaptive_mask_squircle");
            AddItemToMaskList("preferences_android_genadaptive_mask_teardrop", "android_adaptive_mask_teardrop");
        }

        /// <summary>
        /// Every tag becomes a list item, but only non-empty tags become mask styles, so the none
        /// entry has no mask image and selecting it leaves all masks disabled.
        /// </summary>
        private void AddItemToMaskList(string _localisedCaption, string _tag)
        {
            Label item = new Label();
            item.LocalisationCaption = _localisedCaption;
            item.Tag = _tag;

            m_previewMaskList.AddItem(item);
            if (string.IsNullOrEmpty(_tag) == false) {
                m_maskStyles.Add(_tag);
            }
        }

        /// <summary>
        /// Each preview shows the mask whose style matches the selected value and hides the rest.
        /// </summary>
        private void OnMaskPreviewValueChanged(string _value)
        {
            foreach(var preview in m_previewWidgets.Values) {
                preview.UpdateMask(_value);
            }
        }

        private void LayoutCreatedCallback()
        {
            InitialiseLayout();
        }


        /// <summary>
        /// The text box and the browse button both forward OS drag-and-drop events to one handler,
        /// with this component's file input captured.
        /// </summary>
        private void InitialiseImageData(ImageGenerationComponent _imgData)
        {
            _imgData.FileInput.SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());

            _imgData.FileInput.TextBox.OnOSDnd.DoEveryTime((type, mx, my, files) => { OnFileInputOSDNDEvent(_imgData.FileInput, type, mx, my, files); });
            _imgData.FileInput.BrowseButton.OnOSDnd.DoEveryTime((type, mx, my, files) => { OnFileInputOSDNDEvent(_imgData.FileInput, type, mx, my, files); });
        }

        /// <summary>
        /// Only drops are handled. Filter entries lose their asterisks, so "*.png" becomes ".png",
        /// and the first dropped file whose name ends with any entry becomes the input value.
        /// EndsWith is case-sensitive here, so "A.PNG" does not match ".png".
        /// </summary>
        private void OnFileInputOSDNDEvent(FileInputGadget _fileInput, eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == eOSDndEventType.Drop) {
                if (_filenames != null && _filenames.Count > 0) {
                    string[] splitFilter = TelvoTia.GetExtensionFilter().Split(';');
                    for (var i = 0; i < splitFilter.Length; ++i) {
                        splitFilter[i] = splitFilter[i].Replace("*", "");
                    }

                    foreach (var file in _filenames) {
                        foreach (var filter in splitFilter) {
                            if (file.EndsWith(filter)) {
                                _fileInput.UpdateValue(file);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The |= runs TryLoadImage on every component even after one returns true, so all chosen
        /// files start together.
        /// </summary>
        private void OnGenerateButtonClicked()
        {
            bool atLeastOneActive = false;
            
            foreach (var imageData in m_imageGenerationData) {
                atLeastOneActive |= imageData.TryLoadImage();
            }
            
            // When no file has been chosen anywhere, any open warning is closed and a new one is
            // shown, and nothing is started.
            if (atLeastOneActive == false) {
                if (m_warning != null && m_warning.Destroyed == false) {
                    m_warning.Close(eWindowCloseReason.Cancel);
                }
                m_warning = MessageDialog.ShowWarning("PlatformImage_NoFileSelectedTitle", "PlatformImage_NoFileSelectedMessage");              
                return;
            }

            // Options refreshing stays paused until Tick sees no component Processing and at least
            // one Finished.
            GameOptionsDialog.PauseRefreshing = true;
        }

        void ApplySettings()
        {
        }

        public object GetSettings()
        {
            return true;
        }


        public void UpdateValue(Preference _pref)
        {
            ApplySettings();
        }

        public void Tick()
        {
            // This is null after Destroy, so a tick that still arrives does nothing.
            if (m_imageGenerationData == null) {
                return;
            }

            // An inactive component stays Idle and is ignored; the refresh waits until none is still
            // Processing and at least one is Finished, and runs again on every tick after that.
            bool refreshOptions = true;
            bool anyFinished = false;

            foreach (var imageData in m_imageGenerationData) {
                if (imageData != null) {
                    imageData.Tick();
                    if(imageData.Status == ImageGenerationComponent.ProgressStatus.Processing) {
                        refreshOptions = false;
                    } else if(imageData.Status == ImageGenerationComponent.ProgressStatus.Finished) {
                        anyFinished = true;
                    }
                }
            }

            // For statuses [Finished, Idle] the refresh runs; for [Finished, Processing] or [Idle,
            // Idle] it does not.
            if (refreshOptions && anyFinished) {
                GameOptionsDialog.PauseRefreshing = false;
                global::SolbeTec.Plugins.Command.execute("refresh_all_options");
            }
        }

        /// <summary>
        /// Clearing and nulling the component list makes any further Tick return early.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            if (m_imageGenerationData != null) {
                m_imageGenerationData.Clear();
                m_imageGenerationData = null;
            }

            Command.remove(tick_id);
        }



        #region Multilayer Image Preview
        /// <summary>
        /// Scroll panel for one preference name, holding a label on top, one image per added
        /// property, and one mask image per mask style, of which UpdateMask enables at most one.
        /// Property images refresh when a watched option changes.
        /// </summary>
        private class MultiLayerImagePreview : ScrollPanel
        {
            struct PropertyData
            {
                public GMOptionsAdapter Options;
                public MethodInfo Getter;
                public string FullName;
                public Image ImageObject;
            }
            private List<PropertyData> m_properties;
            private string m_propertyName;
            private string m_labelString;
            private Label m_label;
            private Dictionary<string, Image> m_maskImages;

            /// <summary>
            /// maxHeight becomes this panel's pixel height, from which ResizeImageInContainer sizes
            /// every image.
            /// </summary>
            public MultiLayerImagePreview(string propertyName, string label, float maxHeight, List<string> maskStyles)
            {
                m_propertyName = propertyName;
                m_labelString = label;
                m_properties = new List<PropertyData>();
                ScrollPanelFlags = 0;
                Height = new GUIAlignmentInput(maxHeight, eGUIAlignmentMode.Pixel, true);
                InitialiseWidget(maskStyles);
            }

            private void InitialiseWidget(List<string> maskStyles)
            {
                // The label is created first because ResizeImageInContainer reads its height.
                m_label = new Label();
                AddChildGadget(m_label, -1);
                m_label.LocalisationCaption = m_labelString;
                m_label.StyleName = "settings_multilayer_icon_preview_label";

                m_maskImages = new Dictionary<string, Image>();
                foreach (var data in maskStyles) {
                    Image maskImg = new Image();
                    AddChildGadget(maskImg, 2);
                    maskImg.StyleName = data;
                    // Masks start disabled, and UpdateMask("") at the end keeps them that way
                    // until a mask is chosen.
                    maskImg.RequestDisabled = true;
                    // Each mask image is loaded from the image path its style assigns and shown as
                    // frame 0.
                    ImageRef maskRef = new ImageRef(maskImg.ImagePath);
                    maskRef.Load(maskRef.filename);
                    maskImg.SetFrame(maskRef, 0, null);
                    maskImg.FrameIndex = 0;
                    ResizeImageInContainer(maskImg);
                    m_maskImages.Add(data, maskImg);
                }

                UpdateMask("");
            }

            /// <summary>
            /// Refreshes every image whose property belongs to the changed options adapter, not
            /// only the named property, and skips images already destroyed.
            /// </summary>
            public void OnModelPropertyChanged(object _sender, string _propertyName)
            {
                GMOptionsBase gmOptions = (GMOptionsBase)_sender;
                foreach (var property in m_properties) {
                    if (property.Options == gmOptions.adapter<GMOptionsAdapter>() && property.ImageObject != null && property.ImageObject.Destroyed == false) {
                        property.ImageObject.ImagePath = GetPropertyValue(property);
                    }
                }
            }

            /// <summary>
            /// Watches the property named by the getter without its get_ prefix, so get_IconPath
            /// becomes IconPath; the image path is read once now and again on each change.
            /// </summary>
            public void AddProperty(GMOptionsAdapter _optionsAdapter, MethodInfo _getter, string _fullName, float _verticalSpacing)
            {
                PropertyData newProp = new PropertyData { Options = _optionsAdapter, Getter = _getter, FullName = _fullName };

                newProp.ImageObject = new Image();
                newProp.ImageObject.ImagePath = GetPropertyValue(newProp);
                ResizeImageInContainer(newProp.ImageObject);
                AddChildGadget(newProp.ImageObject);

                _optionsAdapter.StartWatchingForChange(OnModelPropertyChanged, _getter.Name.Replace("get_", ""));

                m_properties.Add(newProp);
            }

            /// <summary>
            /// Calls the getter on its options adapter; a non-string result gives null.
            /// </summary>
            private String GetPropertyValue(PropertyData _data)
            {
                return _data.Getter.Invoke(_data.Options, null) as string;
            }

            /// <summary>
            /// Images sit below the label with a 6 px gap and fill the rest of the height, so a 100
            /// px panel with a 20 px label gives a top of 26 and a height of 74.
            /// </summary>
            private void ResizeImageInContainer(Image _img)
            {
                //These image should be displayed keeping ratio such that the image doesn't stretch. Note that this will make it such
                //that the cell's height may not be entirely utilised, but this is fine for now
                _img.ImageFlags = eImageFlags.KeepAspectRatio | eImageFlags.None;
                _img.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
                _img.Top = m_label.Height.WithValue(m_label.Height.value + 6f);
                _img.Width = Width;
                _img.MaxWidth = _img.Width;
                _img.Height = new GUIAlignmentInput(Height.value - m_label.Height.value - 6f, eGUIAlignmentMode.Pixel);
                _img.MaxHeight = _img.Height;
            }

            /// <summary>
            /// All masks are disabled first, so an empty or unknown name leaves every mask hidden.
            /// </summary>
            public void UpdateMask(string _maskName)
            {
                foreach (var mask in m_maskImages.Values) {
                    mask.RequestDisabled = true;
                }

                if (m_maskImages.ContainsKey(_maskName)) {
                    m_maskImages[_maskName].RequestDisabled = false;
                }
            }
        }
        #endregion
    }

}
