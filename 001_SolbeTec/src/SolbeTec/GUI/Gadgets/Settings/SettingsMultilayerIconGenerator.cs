/*
 * Lets the user pick a source image for each configured pair of file input and property namespace,
 * then generates output images for matching file-name options and shows previews of them.
 * Initialise registers a Tick command, parses the preference parameters and adds the layout. Once
 * the layout exists, InitialiseLayout wires the button and file inputs, fills the mask list and
 * builds one preview tile per matching preference name. Clicking generate starts each
 * ImageGenerationComponent with a chosen file and pauses options-dialog refreshing. Tick pumps
 * each component's processor and, when none is still Processing and one has Finished, resumes
 * refreshing and runs refresh_all_options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// The attribute binds this class to the multilayer icon generator preference type, with this
    /// class as the gadget type.
    /// </summary>
    [SettingsGadget(Core.Utils.Preferences.ePrefType.ANDROID_MULTILAYER_ICON_GENERATOR, typeof(SettingsMultilayerIconGenerator))]
    class SettingsMultilayerIconGenerator : Grid, ISettingsGadget
    {
        /// <summary>
        /// Looked up by m_generateButtonId only after the layout is created, in InitialiseLayout.
        /// </summary>
        Button m_generateButton;
        /// <summary>
        /// Taken from preference parameter index 2.
        /// </summary>
        string m_generateButtonId;

        /// <summary>
        /// Layout name from preference parameter index 0; Initialise resolves it through
        /// LayoutManager.
        /// </summary>
        String m_layoutID;

        /// <summary>
        /// One entry per file-input/namespace pair from the parameters. Destroy sets it to null,
        /// and Tick checks for that.
        /// </summary>
        List<ImageGenerationComponent> m_imageGenerationData;

        /// <summary>
        /// Holds the last warning shown, so a repeated click can close it before a new one opens.
        /// </summary>
        MessageDialog m_warning;
        #region ISettingsGadget 

        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public WeakEvent<InputValueChanged> OnForceSave { get; set; }

        /// <summary>
        /// The collections are built here because InitialisePreferences appends to
        /// m_imageGenerationData, and preview building reads m_previewWidgets and m_maskStyles.
        /// </summary>
        public SettingsMultilayerIconGenerator()
            : base()
        {
            m_imageGenerationData = new List<ImageGenerationComponent>();
            m_previewWidgets = new Dictionary<string, MultiLayerImagePreview>();
            m_previewGridCellCount = 0;
            m_previewToggleOn = false;
            m_maskStyles = new List<string>();
        }

        /// <summary>
        /// Order matters: preferences are parsed before AddLayout because m_layoutID comes from
        /// them. The handlers are subscribed before the layout is added and LayoutCreated is
        /// called. If the parameter check fails, m_layoutID is still null at the lookup.
        /// </summary>
        public void Initialise(SolbeTec.Core.Utils.Preferences.Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID)
        {
            // The command id is kept in the static tick_id so Destroy can remove the command
            // again.
            tick_id = SolbeTec.Plugins.Command.add(Tick, "ide_tick", "Tick the Multilayer Icon Generator Widget", "Tick the Multilayer Icon Generator Widget");

            InitialisePreferences(_pref);

            OnRender += RenderContent;
            OnLayoutCreated += LayoutCreatedCallback;
            AddLayout(SolbeTec.GUI.Layout.LayoutManager.RetrieveLayout(SolbeTec.GUI.Layout.LayoutManager.RetrieveLayoutID(m_layoutID)));
            base.LayoutCreated();
        }

        private void InitialisePreferences(Core.Utils.Preferences.Preference _pref)
        {
            // Expected parameter shape: layout, style, button id, then any number of (file input
            // id, property namespace) pairs. Seven entries give pairs at 3–4 and 5–6. Six entries
            // fail the odd-length test. On failure nothing is set and the component list stays
            // empty.
            var attribParams = _pref.Attributes.parameters;
            if (attribParams == null || 
                attribParams.Length < 5 || 
                (attribParams.Length%2) != 1)
            {
                // Must have a valid set of parameters at the least (5 - Layout, Style, ButtonID, ImageControlID, PropertyNamespace)
                // or (if more) at least 2 new declarations
                
                // Number of parameters must also always be an odd number since layoutID, styleName and buttonID are declared once
                return;
            }
            
            // The "as string" casts yield null for entries that are not strings.
            m_layoutID = attribParams[0] as string;
            StyleName = attribParams[1] as string;
            m_generateButtonId = attribParams[2] as string;

            // Steps by two from index 3. The odd-length check guarantees that i+1 is in range.
            // With five entries only i=3 runs.
            for (int i = 3; i < attribParams.Length; i += 2)
            {
                ImageGenerationComponent newImageGenerationComponent = new ImageGenerationComponent();
                newImageGenerationComponent.FileInputId = attribParams[i] as string;
                newImageGenerationComponent.PropertyNamespace = attribParams[i+1] as string;
                // An empty SourceFileName keeps IsActive false until the file input reports a
                // path.
                newImageGenerationComponent.SourceFileName = string.Empty;

                m_imageGenerationData.Add(newImageGenerationComponent);
            } 
        }

        private void InitialiseLayout()
        {
            // The button click is the only trigger for generation.
            m_generateButton = FindGadget<Button>(m_generateButtonId, true);
            m_generateButton.OnButtonClick += OnGenerateButtonClicked;
           
            foreach(ImageGenerationComponent imageComponent in m_imageGenerationData)
            {
                // Assigning FileInput subscribes the component to the gadget's value changes. It
                // must therefore run before the user can pick a file.
                imageComponent.FileInput = FindGadget<FileInputGadget>(imageComponent.FileInputId, true);
                InitialiseImageData(imageComponent);
            }

            // Masks are set up first because each preview copies m_maskStyles when it is built, to
            // create its overlay images. Reversing the order would leave previews with no mask
            // overlays.
            InitialisePreviewMasks();
            InitialisePreviewLayout();
        }

        private void InitialisePreviewLayout()
        {
            m_previewGrid = FindGadget<Grid>("preview_grid", true);
            // Cell height is the preview grid height divided by its row count. A 300 high grid
            // with 3 rows gives 100 per cell, in the grid's own alignment mode.
            GUIAlignmentInput cellHeightInput = new GUIAlignmentInput(
                m_previewGrid.Height.value / m_previewGrid.NumRows,
                m_previewGrid.Height.mode);
            // This records which row of this settings grid holds the preview grid, so that row's
            // height can follow when the preview grid grows.
            ipoint rowInSettingsGrid = GadgetGridLocation(m_previewGrid);

            // Every licensed option set is checked for every component, so one preference can be
            // matched more than once.
            var options = ProjectInfo.Current.adapter<SolbeTec.Resources.GMProjectAdapter>().GetLicensedOptions();
            foreach (ImageGenerationComponent imageComponent in m_imageGenerationData)
            {
                foreach (GMOptionsBase option in options)
                {
                    var groupedOptions = option.adapter<GMOptionsAdapter>().GetGameOptions();

                    if (groupedOptions.Count == 0) continue;

                    // Only the first group of each option set is searched. Its key is the adapter
                    // later passed to AddProperty.
                    KeyValuePair<object, List<Core.Utils.Preferences.Preference>> prefsList = groupedOptions[0];

                    foreach (var pref in prefsList.Value)
                    {
                        // The match is a substring test on the full name, not an exact namespace
                        // comparison.
                        if (!pref.Attributes.full_name.Contains(imageComponent.PropertyNamespace))
                        {
                            continue;
                        }

                        // Tiles are keyed by the preference's short name. The same name found in
                        // several option sets or namespaces shares one tile, which gains one image
                        // layer per match.
                        MultiLayerImagePreview previewWidget = m_previewWidgets.ContainsKey(pref.Attributes.name) ? m_previewWidgets[pref.Attributes.name] : null;
                        // Check if we've already added this preview
                        if (previewWidget == null)
                        {
                            previewWidget = new MultiLayerImagePreview(pref.Attributes.name, 
                                pref.Attributes.localised_description, 
                                cellHeightInput.value, 
                                m_maskStyles);
                            m_previewWidgets.Add(pref.Attributes.name, previewWidget);
                            
                            // Add a new row if we're filling the last one
                            int row = m_previewGridCellCount / m_previewGrid.NumColumns;
                            // When the row index reaches NumRows, a fixed row of cell height is
                            // inserted. The preview grid height becomes cell × (row + 1), and this
                            // gadget grows by one cell. With 2 rows of 100 and 3 columns, the
                            // seventh tile (count 6) needs row 2, giving a height of 300.
                            if (row >= m_previewGrid.NumRows)
                            {
                                var newGridLayout = new GridLayout(cellHeightInput.value, Gadgets.eGridLayoutMode.Fixed, true);

                                m_previewGrid.InsertRow(row, newGridLayout);
                                m_previewGrid.Height = new GUIAlignmentInput(cellHeightInput.value * (row + 1), cellHeightInput.mode);
                                Height.value += cellHeightInput.value;

                                // Settings grid needs updating to match the added row
                                GridRowLayout[rowInSettingsGrid.y] = new GridLayout(m_previewGrid.Height.value, Gadgets.eGridLayoutMode.Fixed, true);
                            }

                            // Add this preview to the grid
                            m_previewGrid.AddChildGadget(previewWidget, row, m_previewGridCellCount % m_previewGrid.NumColumns);
                            // The count only advances for new tiles, so repeated matches do not
                            // take extra cells.
                            m_previewGridCellCount++;
                        }
                        // Every match, new tile or not, adds one property image layer bound to the
                        // adapter and getter.
                        previewWidget.AddProperty(groupedOptions[0].Key as GMOptionsAdapter, pref.Attributes.GetMethod, pref.Attributes.full_name, m_previewGrid.RowSpacing.value);
                    }
                }
            }
        }

        private void InitialisePreviewMasks()
        {
            // The list is emptied before the items below are added, so every run leaves exactly
            // the six entries.
            m_previewMaskList = FindGadget<ComboBox>("mask_list", true);
            m_previewMaskList.RemoveAllItems();
            // The reported string goes to every preview's UpdateMask. That method shows only the
            // overlay whose key equals it, and the keys are the non-empty tags added here.
            m_previewMaskList.OnValueChanged += OnMaskPreviewValueChanged;

            // No mask
            AddItemToMaskList("preferences_android_genadaptive_mask_none", "");

            // Add masks
            AddItemToMaskList("preferences_android_genadaptive_mask_square", "android_adaptive_mask_square");
            // Each tag is also used as the style name of a preview overlay image, so it must match
            // an existing style.
            AddItemToMaskList("preferences_android_genadaptive_mask_circle", "android_adaptive_mask_circle");
            AddItemToMaskList("preferences_android_genadaptive_mask_roundedsquare", "android_adaptive_mask_roundedsquare");
            AddItemToMaskList("preferences_android_genadaptive_mask_squircle", "android_adaptive_mask_squircle");
            AddItemToMaskList("preferences_android_genadaptive_mask_teardrop", "android_adaptive_mask_teardrop");
        }

        /// <summary>
        /// The "none" entry uses an empty tag. It is left out of m_maskStyles, so it gets no
        /// overlay, and choosing it hides every mask.
        /// </summary>
        private void AddItemToMaskList(string _localisedCaption, string _tag)
        {
            var newLabelItem = new Label() { LocalisationCaption = _localisedCaption, Tag = _tag };
            m_previewMaskList.AddItem(newLabelItem);

            // Track list of possible mask keys
            if (!string.IsNullOrEmpty(_tag))
            {
                m_maskStyles.Add(_tag);
            }
        }

        /// <summary>
        /// Applies the chosen mask to every preview tile at once.
        /// </summary>
        private void OnMaskPreviewValueChanged(string _value)
        {
            foreach (var value in m_previewWidgets.Values)
            {
                value.UpdateMask(_value);
            }
        }

        /// <summary>
        /// Unsubscribes before initialising so the gadget lookups and handler wiring happen once,
        /// even if the event fires again.
        /// </summary>
        private void LayoutCreatedCallback()
        {
            OnLayoutCreated.RemoveThis();
            InitialiseLayout();
        }

        private void InitialiseImageData(ImageGenerationComponent _imgData)
        {
            // The browse filter and the drop check both use TelvoTia's extension filter, so both
            // accept the same file types.
            _imgData.FileInput.SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());
            // Drops are accepted on both the text box and the browse button. The lambdas capture
            // _imgData, so each routes to its own file input.
            _imgData.FileInput.TextBox.OnOSDnd += (_type, _mx, _my, _files) => { OnFileInputOSDNDEvent(_imgData.FileInput, _type, _mx, _my, _files); };
            _imgData.FileInput.BrowseButton.OnOSDnd += (_type, _mx, _my, _files) => { OnFileInputOSDNDEvent(_imgData.FileInput, _type, _mx, _my, _files); };
        }

        /// <summary>
        /// Only a finished drop with at least one file is handled. Filter entries are split on ';'
        /// and stripped of '*', so "*.png" becomes ".png". The first dropped file whose name ends
        /// with any entry is applied, and the rest are ignored. EndsWith here is case-sensitive.
        /// </summary>
        private void OnFileInputOSDNDEvent(FileInputGadget _fileInput, global::Core.CoreOS.System.eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == global::Core.CoreOS.System.eOSDndEventType.DropFinished && _filenames != null && _filenames.Count > 0)
            {
                string[] extensionTypes = TelvoTia.GetExtensionFilter().Split(';');
                for (int i = 0; i < extensionTypes.Length; ++i)
                {
                    extensionTypes[i] = extensionTypes[i].Replace("*", "");
                }

                foreach (var filename in _filenames)
                {
                    foreach (var extensionType in extensionTypes)
                    {
                        if (filename.EndsWith(extensionType))
                        {
                            _fileInput.UpdateValue(filename);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// bShownWarning ends up true when any component actually started, since TryLoadImage
        /// returns true only with a source path. If none started, the no-file warning appears.
        /// Otherwise dialog refreshing stays paused until Tick sees completion.
        /// </summary>
        private void OnGenerateButtonClicked()
        {
            bool bShownWarning = false;

            foreach (ImageGenerationComponent imageComponent in m_imageGenerationData)
            {
                // The non-short-circuit |= makes sure every component gets its TryLoadImage call.
                bShownWarning |= imageComponent.TryLoadImage();
            }
            
            if (!bShownWarning)
            {
                // Closes the earlier warning, if still open, so repeated clicks keep a single
                // dialog.
                if (m_warning != null && !m_warning.Destroyed)
                {
                    m_warning.Close();
                }
                m_warning = MessageDialog.ShowWarning("PlatformImage_NoFileSelectedTitle", "PlatformImage_NoFileSelectedMessage");
            }
            else
            {
                SolbeTec.Plugins.CorePlugins.GameOptionsDialog.PauseRefreshing = true;
            }
        }

        private void ApplySettings()
        {

        }

        /// <summary>
        /// No setting value is stored by this gadget. The constant true is all it reports.
        /// </summary>
        public object GetSettings()
        {
            return true;
        }

        public void UpdateValue(SolbeTec.Core.Utils.Preferences.Preference _pref)
        {
            ApplySettings();
        }
        #endregion       

        #region tick
        /// <summary>
        /// Runs as the registered command. It advances every component's processor and watches
        /// their combined status.
        /// </summary>
        public void Tick()
        {
            // After Destroy the list is null, and the command returns without doing anything.
            if (m_imageGenerationData == null) return;

            bool bAllComplete = true;
            bool bAnyFinished = false;

            // Tick each processor  
            foreach (var imageComponent in m_imageGenerationData)
            {
                if (imageComponent == null)
                {
                    continue;
                }
                
                imageComponent.Tick();
                // Refreshing resumes only once no component is still Processing and at least one
                // reports Finished. A component that never started stays Idle and is ignored.
                if (imageComponent.Status == ImageGenerationComponent.ProgressStatus.Processing)
                {
                    bAllComplete = false;
                }
                else if (imageComponent.Status == ImageGenerationComponent.ProgressStatus.Finished)
                {
                    bAnyFinished = true;
                }
            }

            // Unpause refreshing when all outstanding generation complete
            if (bAllComplete && bAnyFinished)
            {
                SolbeTec.Plugins.CorePlugins.GameOptionsDialog.PauseRefreshing = false;
                SolbeTec.Plugins.Command.execute("refresh_all_options");
            }
        }

        /// <summary>
        /// Static, so the field is shared by every instance of this gadget.
        /// </summary>
        private static long tick_id;

        #endregion

        /// <summary>
        /// The list is emptied and set to null, which makes Tick a no-op, and the tick command is
        /// removed.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            if (m_imageGenerationData != null)
            {
                m_imageGenerationData.Clear();
                m_imageGenerationData = null;
            }

            SolbeTec.Plugins.Command.remove(tick_id);
        }

        /// <summary>
        /// Owns one PlatformImageProcessor and the loaded source image for one file input. Status
        /// moves from Idle to Processing in TryLoadImage, and to Finished when the processor's
        /// completion callback runs.
        /// </summary>
        private class ImageGenerationComponent
        {
            public enum ProgressStatus
            {
                Idle = 0,
                Processing = 1,
                Finished = 2
            }

            /// <summary>
            /// The same caption key is used for every progress bar update, so start, progress and
            /// completion refer to one bar.
            /// </summary>
            const string ProgressIndicatorCaption = "Process";

            #region Members
            /// <summary>
            /// Written by TryLoadImage and PostCompleteGenerationStrategy, and read by the outer
            /// Tick. It starts at Idle.
            /// </summary>
            public ProgressStatus Status;
           
            FileInputGadget m_fileInput;

            SolbeTec.Core.Utils.ImageRef m_imageRef;
            #endregion

            public SolbeTec.GUI.Gadgets.FileInputGadget FileInput
            {
                get { return m_fileInput; }
                // Each assignment adds another OnFileInputPathSet subscription to the given
                // gadget.
                set
                {
                    m_fileInput = value;
                    m_fileInput.OnValueChanged += OnFileInputPathSet;
                }
            }

            public string FileInputId
            {
                get;
                set;
            }

            public SolbeTec.Core.Utils.ImageRef ImageRef
            {
                get { return m_imageRef; }
            }

            public string PropertyNamespace
            {
                get;
                set;
            }

            /// <summary>
            /// The processor is created during field initialisation, before the constructor body
            /// queues and wires it.
            /// </summary>
            private SolbeTec.Plugins.CorePlugins.PlatformImages.PlatformImageProcessor imageProcessor = new SolbeTec.Plugins.CorePlugins.PlatformImages.PlatformImageProcessor();
            /// <summary>
            /// Routes the processor's progress and completion notifications to this component's
            /// progress bar and status handling.
            /// </summary>
            public ImageGenerationComponent()
            {
                imageProcessor.InitializeAsyncQueue();
                imageProcessor.OnPostProgressStrategy = OnPostProgress;
                imageProcessor.OnPostCompleteGenerationStrategy = PostCompleteGenerationStrategy;
            }
            /// <summary>
            /// Disposes the processor and releases the image reference if completion never released
            /// it.
            /// </summary>
            ~ImageGenerationComponent()
            {
                imageProcessor.Dispose();
                if (m_imageRef != null)
                {
                    m_imageRef.DecRefCount();
                    m_imageRef = null;
                }
            }

            public string SourceFileName
            {
                get;
                set;
            }

            /// <summary>
            /// Only an active component can be started by TryLoadImage.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    return !String.IsNullOrEmpty(SourceFileName);
                }
            }
            
            public bool IsLoading
            {
                get
                {
                    return (m_imageRef != null && !m_imageRef.IsLoaded);
                }
            }

            public bool IsLoaded
            {
                get
                {
                    return (m_imageRef != null && m_imageRef.IsLoaded);
                }
            }

            void OnFileInputPathSet(string _filePath)
            {
                SourceFileName = _filePath;
            }

            /// <summary>
            /// With no source path it returns false and changes nothing. Otherwise it loads the
            /// image and takes one reference in either branch, which PostCompleteGenerationStrategy
            /// releases. It then blocks input, resets progress to 0 and marks the component
            /// Processing. When the image is already loaded, OnImageRefLoaded runs before the input
            /// block and progress reset below.
            /// </summary>
            public bool TryLoadImage()
            {
                if (!IsActive)
                {
                    return false;
                }
                m_imageRef = SolbeTec.Core.Utils.ImageManager.Load(SourceFileName);
                if (m_imageRef.IsLoaded)
                {
                    m_imageRef.IncRefCount();
                    OnImageRefLoaded();
                }
                else
                {
                    // The handler removes itself on the first result, so it runs once. On success
                    // it starts generation. On failure or a not-loaded image, it calls the
                    // processor's CompleteGeneration instead.
                    m_imageRef.OnLoadResult += (_sender, _bSuccess, _bManualUpdate, _dirtyRect) =>
                    {
                        m_imageRef.OnLoadResult.RemoveThis();
                        if (_bSuccess && IsLoaded)
                        {
                            OnImageRefLoaded();
                        }
                        else {
                            imageProcessor.CompleteGeneration();
                        }
                    };
                    m_imageRef.IncRefCount();
                }
                IDE.BlockInput();
                IDE.UpdateProgressBar(ProgressIndicatorCaption, 0.0f);
                Status = ProgressStatus.Processing;
                return true;
            }
            /// <summary>
            /// Wraps the loaded pixels in a TelvoTia, then collects generation requests for
            /// matching preferences. A preference qualifies if its attributes exist, it is a
            /// file-name input with a setter, its full name contains this namespace, and it has a
            /// default path. ProcessOption fills requestsByDimensions, grouped by size and image
            /// format, and the processor then runs them all with CropToFit.
            /// </summary>
            private void OnImageRefLoaded()
            {
                TelvoTia loadedTelvoTia = null;

                try
                {
                    if (m_imageRef != null) loadedTelvoTia = new TelvoTia(m_imageRef.width, m_imageRef.height, m_imageRef.Raw);
                }
                catch (Exception _ex)
                {
                    // A failure building the TelvoTia is logged as critical and the processor is
                    // told to complete, so no requests are queued.
                    SolbeTec.Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, _ex.ToString());
                    imageProcessor.CompleteGeneration();
                    return;
                }

                var gmLicenedOptions = ProjectInfo.Current.adapter<SolbeTec.Resources.GMProjectAdapter>().GetLicensedOptions();
                // The uncached texture only lives for the ProcessRequests call and is disposed
                // right after it.
                SolbeTec.Graphics.TextureRef texture = SolbeTec.Graphics.TextureManager.CreateUncached(m_imageRef);
                var requestsByDimensions = new Dictionary<ipoint, Dictionary<ImageFormat, List<SolbeTec.Plugins.CorePlugins.PlatformImages.OptionInfo>>>();
                foreach (var opts in gmLicenedOptions)
                {
                    var groupedOptions = opts.adapter<GMOptionsAdapter>().GetGameOptions();
                    if (groupedOptions.Count == 0)
                    {
                        continue;
                    }
                    KeyValuePair<object, List<Core.Utils.Preferences.Preference>> prefsList = groupedOptions[0];

                    foreach (Core.Utils.Preferences.Preference pref in prefsList.Value)
                    {
                        Core.Utils.Preferences.Prefs attribs = pref.Attributes;
                        if (attribs == null) { continue; }
                        if (attribs.GadgetType != Core.Utils.Preferences.ePrefType.FILE_NAME_INPUT) { continue; }
                        if (attribs.SetMethod == null) { continue; }

                        // Skip if not a property we are looking for
                        if (!pref.Attributes.full_name.Contains(PropertyNamespace))
                        {
                            continue;
                        }

                        // Output dimensions
                        int width = -1;
                        // The -1 and empty values are placeholders; ProcessOptionParams overwrites
                        // all five out values.
                        int height = -1;

                        // Filepath
                        string filePath = "";

                        // Caption
                        string friendlyName = "";

                        bool bIsMaskedVariant = false;
                        Plugins.CorePlugins.PlatformImages.ImageProcessorHelpers.ProcessOptionParams(attribs, out width, out height, out filePath, out friendlyName, out bIsMaskedVariant);

                        // Preferences without a default output path are skipped. Internal
                        // developers also get a warning naming the preference.
                        if (String.IsNullOrEmpty(filePath))
                        {
                            if (IDE.CurrentUser.InternalDeveloper)
                            {
                                IDE.FatalErrorWarning("PlatformImageGeneratorModule - default location not set for " + pref.name, "");
                            }
                            continue;
                        }

                        Plugins.CorePlugins.PlatformImages.ImageProcessorHelpers.ProcessOption(
                            groupedOptions[0].Key as SolbeTec.Resources.ResourceAdapter,
                            pref, 
                            filePath, 
                            width, 
                            height,
                            loadedTelvoTia.Width, 
                            loadedTelvoTia.Height, 
                            bIsMaskedVariant, 
                            requestsByDimensions);
                    }
                }
                var backgroundColour = new Colour(0u);

                imageProcessor.ProcessRequests(requestsByDimensions, loadedTelvoTia, texture, loadedTelvoTia.Width, loadedTelvoTia.Height,
                    SolbeTec.Plugins.CorePlugins.PlatformImages.eImageGenerationType.CropToFit, backgroundColour);

                if (texture != null) texture.Dispose();
                // Progress is set to 0.2 once the requests are queued; OnPostProgress reports
                // later values.
                IDE.UpdateProgressBar(ProgressIndicatorCaption, 0.2f);
            }

            /// <summary>
            /// Runs when generation completes. It undoes the input block and finishes the progress
            /// bar, then marks the component Finished for the outer Tick. It saves incrementally
            /// and releases the reference taken in TryLoadImage.
            /// </summary>
            private void PostCompleteGenerationStrategy()
            {
                IDE.UnblockInput();

                IDE.CompleteProgressBar(ProgressIndicatorCaption);
                Status = ProgressStatus.Finished;

                // Save incrementally to mark project changed
                IDE.SaveProjectIncremental(null);

                if (m_imageRef != null)
                {
                    m_imageRef.DecRefCount();
                    m_imageRef = null;
                }
            }

            private void OnPostProgress()
            {
                // The bar follows the processor's own relative progress value.
                IDE.UpdateProgressBar(ProgressIndicatorCaption, imageProcessor.RelativeProgress);
            }

            /// <summary>
            /// Completed requests are dispatched only when this is called, so generation results
            /// depend on the outer Tick command running.
            /// </summary>
            public void Tick()
            {
                imageProcessor.DispatchCompletedRequests();
            }
        }

        /// <summary>
        /// A scroll panel showing a caption, one image per bound property, and one overlay image
        /// per mask style, of which at most one is shown.
        /// </summary>
        private class MultiLayerImagePreview : ScrollPanel
        {
            /// <summary>
            /// A value type: foreach yields copies, but ImageObject is a reference, so setting
            /// ImagePath on a copy still updates the shown image.
            /// </summary>
            struct PropertyData
            {
                public GMOptionsAdapter Options;
                public MethodInfo Getter;
                public string FullName;
                public Image ImageObject;
            }

            /// <summary>
            /// Height is set before InitialiseWidget because ResizeImageInContainer sizes images
            /// from the panel's Height.
            /// </summary>
            public MultiLayerImagePreview(string propertyName, string label, float maxHeight, List<string> maskStyles)
                : base()
            {
                m_propertyName = propertyName;
                m_labelString = label;
                m_properties = new List<PropertyData>();

                ScrollPanelFlags = Gadgets.eScrollPanelFlags.None;

                Height = new GUIAlignmentInput(maxHeight, eGUIAlignmentMode.Relative, true);
                // Do this last so the minimum height is set
                InitialiseWidget(maskStyles);
            }

            /// <summary>
            /// Refreshes the image path of every property bound to the sender's adapter, whatever
            /// _propertyName names, and skips destroyed images.
            /// </summary>
            public void OnModelPropertyChanged(object _sender, string _propertyName)
            {
                GMOptionsBase sender = (GMOptionsBase)_sender;
                foreach (PropertyData prop in m_properties)
                {
                    if (prop.Options == sender.adapter<GMOptionsAdapter>() && prop.ImageObject != null && !prop.ImageObject.Destroyed)
                    {
                        prop.ImageObject.ImagePath = GetPropertyValue(prop);
                    }
                }
            }

            /// <summary>
            /// Each property gets its own image added at index 0, while the label uses -1 and the
            /// mask overlays 2. It watches the property named by the getter with "get_" removed, so
            /// get_Icon watches Icon.
            /// </summary>
            public void AddProperty(SolbeTec.Resources.GMOptionsAdapter _optionsAdapter, MethodInfo _getter, string _fullName, float _verticalSpacing)
            {
                PropertyData newProp = new PropertyData()
                {
                    Options = _optionsAdapter,
                    Getter = _getter,
                    FullName = _fullName
                };

                newProp.ImageObject = new Image();
                newProp.ImageObject.ImagePath = GetPropertyValue(newProp);
                ResizeImageInContainer(newProp.ImageObject);
                AddChildGadget(newProp.ImageObject, 0);

                _optionsAdapter.StartWatchingForChange(OnModelPropertyChanged, _getter.Name.Replace("get_", ""));
                m_properties.Add(newProp);
            }

            /// <summary>
            /// Calls the getter on the stored adapter; a result that is not a string becomes null.
            /// </summary>
            private string GetPropertyValue(PropertyData _data)
            {
                return _data.Getter.Invoke(_data.Options, null) as string;
            }

            /// <summary>
            /// For each mask tag, an image is styled by that tag and disabled. Its ImagePath is
            /// loaded into an ImageRef used as frame 0, and it is sized like the property images
            /// and stored under the tag.
            /// </summary>
            private void InitialiseWidget(List<string> maskStyles)
            {
                m_label = new Label();
                AddChildGadget(m_label, -1);
                m_label.LocalisationCaption = m_labelString;
                m_label.StyleName = "settings_multilayer_icon_preview_label";

                m_maskImages = new Dictionary<string, Image>();
                foreach(var opt in maskStyles)
                {
                    Image newImage = new Image();
                    AddChildGadget(newImage, 2);
                    newImage.StyleName = opt;
                    newImage.RequestDisabled = true;

                    Core.Utils.ImageRef imageRef = new Core.Utils.ImageRef(newImage.ImagePath);
                    imageRef.Load(imageRef.filename);
                    newImage.SetFrame(imageRef, 0);
                    newImage.FrameIndex = 0;
                    ResizeImageInContainer(newImage);
                    m_maskImages.Add(opt, newImage);
                }

                // Hide all masks
                UpdateMask("");
            }

            /// <summary>
            /// Images sit 6 below the label and fill the rest of the panel. With a panel height of
            /// 100 and a label height of 20, top is 26 and height is 74. Width and height are also
            /// their maximums.
            /// </summary>
            private void ResizeImageInContainer(Image _img)
            {
                _img.ImageFlags = Gadgets.eImageFlags.OriginalSize | Gadgets.eImageFlags.HasFocus | Gadgets.eImageFlags.DisableUVScaling;
                _img.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative);
                _img.Top = new GUIAlignmentInput(m_label.Height.value + 6, m_label.Height.mode, true);
                _img.Width = Width;
                _img.MaxWidth = _img.Width;
                _img.Height = new GUIAlignmentInput(Height.value - m_label.Height.value - 6, eGUIAlignmentMode.Relative, true);
                _img.MaxHeight = _img.Height;
            }

            /// <summary>
            /// Hides every overlay, then shows the one keyed by _maskName. An empty or unknown name
            /// leaves all of them hidden.
            /// </summary>
            public void UpdateMask(string _maskName)
            {
                foreach(var obj in m_maskImages.Values)
                {
                    obj.RequestDisabled = true;
                }
                if (m_maskImages.ContainsKey(_maskName))
                {
                    m_maskImages[_maskName].RequestDisabled = false;
                }
            }

            string m_propertyName;
            string m_labelString;
            List<PropertyData> m_properties;

            Label m_label;
            Dictionary<string, Image> m_maskImages;
        }

        Grid m_previewGrid;
        Dictionary<string, MultiLayerImagePreview> m_previewWidgets;
        /// <summary>
        /// Number of tiles placed so far; it sets the next tile's row and column.
        /// </summary>
        int m_previewGridCellCount;

        Label m_previewToggleLabel;
        Image m_previewToggleArrow;
        bool m_previewToggleOn;

        ComboBox m_previewMaskList;
        /// <summary>
        /// Non-empty mask tags in the order they were added; every preview builds its overlays from
        /// this list.
        /// </summary>
        List<string> m_maskStyles;
    }
}
