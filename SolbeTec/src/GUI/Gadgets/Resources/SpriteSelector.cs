using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Resources
{
    /// <summary>
    /// implementation of a resource selector for sprites, including the "3 state" selector button and drag-drop capability
    /// It can also use no selection
    /// </summary>
    public class SpriteSelector : ResourceDropPanel
    {
        #region Members

        #region GUI members
        /// <summary>
        /// sprite image gadget
        /// </summary>
        private Image m_spriteImage;

        /// <summary>
        /// sprite button for selecting
        /// </summary>
        private Button m_spriteButton;

        /// <summary>
        /// dimensions gadget
        /// </summary>
        private Label m_spriteDimension;

        /// <summary>
        /// Only set while a picker opened from this selector is still open; it is cleared when that
        /// explorer reports it has gone inactive.
        /// </summary>
        private AssetExplorer m_explorer;

        /// <summary>
        /// True from the moment the picker is requested until the explorer reports it is no longer
        /// active.
        /// </summary>
        public bool IsShowingAssetExplorer { get; private set; }

        /// <summary>
        /// Set only for the duration of the call that shows the explorer, because the explorer may
        /// not be the active window yet while it is being shown.
        /// </summary>
        private bool m_focusOverride;

        /// <summary>
        /// Callers asking during the show call get true even before the window manager has switched
        /// the active window.
        /// </summary>
        public bool AssetExplorerHasFocus => m_focusOverride || IDE.WindowManager.ActiveWindow == m_explorer;

        /// <summary>
        /// label that appears when dragging over the gadget
        /// </summary>
        private Label m_dragActiveLabel;

        /// <summary>
        /// the default icon for when there is nothing selected in the gadget
        /// </summary>
        private string m_defaultIcon;

        /// <summary>
        /// The setter resolves the style path at assignment, so the stored value is already a GUI
        /// path and the getter returns that resolved form.
        /// </summary>
        [CSS("default_icon", "icon to use when there is no sprite selected", eCSSMode.Style)]
        public string DefaultIcon
        {
            get { return m_defaultIcon; }
            set { m_defaultIcon = GUIStyle.ResolveGUIPath(value); }
        }

        private Button m_newSpriteButton;

        private Button m_editImageButton;
        private Button m_editSpriteButton;
        #endregion

        #region Properties

        #region Settings

        /// <summary>
        /// When true, the picker offers a "none" entry; choosing it binds null, which shows the
        /// default icon and deactivates both edit buttons.
        /// </summary>
        [CSS("allow_none", "Allow the user to select 'no sprite'", eCSSMode.Style)]
        public bool AllowNone { get; set; }

        [CSS("inspector_support", "Whether to support the inspector with selections (true) or not (false)", eCSSMode.Style)]
        public bool SupportInspector { get; set; }

        /// <summary>
        /// Changing either type flag rebuilds the filter function, so setting this after
        /// construction takes effect on the next picker open.
        /// </summary>
        [CSS("allow_swf", "Allow the user to select an SWF sprite", eCSSMode.Style)]
        public bool AllowSWF
        {
            get { return m_bAllowSWF; }
            set
            {
                m_bAllowSWF = value;
                SetSpriteFilter();
            }
        }

        [CSS("allow_spine", "Allow the user to select a spine sprite", eCSSMode.Style)]
        public bool AllowSpine
        {
            get { return m_bAllowSpine; }
            set
            {
                m_bAllowSpine = value;
                SetSpriteFilter();
            }
        }

        /// <summary>
        /// With both types allowed, no filter is needed at all; any restriction installs the shared
        /// filter, which reads the flags at call time.
        /// </summary>
        private void SetSpriteFilter()
        {
            // Automatically set the sprite filter function based on spine/SWF being allowed.
            if (AllowSWF && AllowSpine)
            {
                FilterFunction = null;
            }
            else
            {
                FilterFunction = SpineSWFFilter;
            }
        }

        /// <summary>
        /// Non-sprite resources always pass; only SWF or Spine sprites whose type is currently
        /// disallowed are rejected.
        /// </summary>
        private bool SpineSWFFilter(ResourceBase _res)
        {
            if (_res is GMSprite g)
            {
                // Using a filter func? Permit invalid sprites can be shown. 
                // For example, a path cannot accept spine or SWF sprites. It can present them, but
                // they're unusable. So the array name overlay widget shows them but renders them red.
                if (g.type == eGMSpriteType.SWF && !AllowSWF || g.type == eGMSpriteType.Spine && !AllowSpine)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #endregion

        #region Callbacks
        /// <summary>
        /// when the asset explorer is opened
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnAssetExplorerOpened = new WeakEventStruct<EmptyCallback>();

        /// <summary>
        /// when the asset explorer is closed
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnAssetExplorerClosed = new WeakEventStruct<EmptyCallback>();
        #endregion
        private List<GUIBase> m_dragDeactivateGadgets = new List<GUIBase>();

        /// <summary>
        /// These start true so the first property sets in the constructor see consistent backing
        /// values before the filter is built.
        /// </summary>
        private bool m_bAllowSWF = true;
        private bool m_bAllowSpine = true;

        #endregion

        /// <summary>
        /// The layout must be added before any FindGadget call; every gadget lookup below can
        /// return null if the layout lacks that name, so each is guarded.
        /// </summary>
        public SpriteSelector()
            :base("sprite_selector")
        {
            // default settings
            SupportInspector = true;
            AllowNone = true;

            // enable all sprite types for the sprite selector by default.
            AllowSWF = true;
            AllowSpine = true;

            StyleName = "sprite_selector";

            // filter to sprite resources
            ResourceFilter = new Type[]
            {
                typeof(GMSprite)
            };

            // Loads the child gadgets by layout name; all later lookups depend on this having run.
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("SpriteSelectorContents"));

            // get the new sprite button
            m_newSpriteButton = FindGadget<Button>("new_sprite_button");
            if (m_newSpriteButton != null)
            {
                m_newSpriteButton.OnButtonClick.DoEveryTime(SpriteSelector_NewSprite);
                // Gadgets in this list are disabled while a drag hovers over the selector and
                // re-enabled when it leaves.
                m_dragDeactivateGadgets.Add(m_newSpriteButton);
            }

            // get the edit sprite button
            m_editSpriteButton = FindGadget<Button>("edit_sprite_button");
            if (m_editSpriteButton != null)
            {
                m_editSpriteButton.OnButtonClick.DoEveryTime(SpriteSelector_EditSprite);
                m_dragDeactivateGadgets.Add(m_editSpriteButton);
            }

            // get the edit image button
            m_editImageButton = FindGadget<Button>("edit_image_button");
            if (m_editImageButton != null)
            {
                m_editImageButton.OnButtonClick.DoEveryTime(SpriteSelector_EditImage);
                m_dragDeactivateGadgets.Add(m_editImageButton);
            }

            // get the sprite button
            m_spriteButton = FindGadget<Button>("change_sprite_button");
            if (m_spriteButton != null)
            {
                m_spriteButton.OnButtonClick.DoEveryTime(SpriteSelector_SelectSprite);
                m_dragDeactivateGadgets.Add(m_spriteButton);
            }

            // get the sprite image
            m_spriteImage = FindGadget<Image>("sprite_image");
            m_spriteDimension = FindGadget<Label>("sprite_dimensions");
            m_dragActiveLabel = FindGadget<Label>("drag_message");

            if (m_spriteImage != null)
            {
                m_dragDeactivateGadgets.Add(m_spriteImage);
                m_spriteImage.HandleMouseEvents = true;
                // Mouse events must be enabled on the image, otherwise the click that opens the
                // inspector never arrives.
                m_spriteImage.OnMouseUp.DoEveryTime(SubmitToInspector);
            }

            if (m_spriteDimension != null)
            {
                m_dragDeactivateGadgets.Add(m_spriteDimension);
            }

            if (m_dragActiveLabel != null)
            {
                // The drag message starts hidden and is shown only while a drag is over the
                // gadget.
                m_dragActiveLabel.RequestDisabled = true;
            }

            GUIBase sep = FindGadget("button_separator");
            if (sep != null)
            {
                m_dragDeactivateGadgets.Add(sep);
            }

        }

        /// <summary>
        /// Shortcuts are unregistered first so none can fire into this selector while the base
        /// teardown runs.
        /// </summary>
        public override void Destroy()
        {
            UnregisterShortcuts();
            base.Destroy();
        }
        
        /// <summary>
        /// when clicked, the image is submitted to the inspector.
        /// This allows you to view the image fullsize and get more detailed information about it
        /// </summary>
        /// <param name="_mousex">the mouse x</param>
        /// <param name="_mousey">the mouse y</param>
        /// <param name="_buttons">the buttons</param>
        private void SubmitToInspector(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Does nothing when inspector support is off or no resource is bound.
            if(!SupportInspector)
                return;

            // get the currently set sprite
            ResourceBase bound = RetrieveBoundProperty() as ResourceBase;
            if (bound == null)
                return;

            // inspect it
            InspectorManager.InspectSingle(bound);
        }

        /// <summary>
        /// enable the state for dragging over this gadget
        /// </summary>
        /// <param name="_activate">should activate the state</param>
        protected override void ActivateDragState(bool _activate)
        {
            // The drag message and the normal gadgets are toggled in opposite directions, so
            // exactly one set is usable at a time.
            base.ActivateDragState(_activate);

            if (m_dragActiveLabel != null)
            {
                m_dragActiveLabel.RequestDisabled = !_activate;
            }

            foreach (GUIBase gadget in m_dragDeactivateGadgets)
            {
                gadget.RequestDisabled = _activate;
            }
        }

        /// <summary>
        /// update the gadgets from the bound sprite
        /// </summary>
        /// <param name="_propertyValue">the assigned value</param>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // An empty-framed or missing sprite shows the default icon; a vector sprite leaves the
            // previous image path untouched.
            base.SetFromBoundProperty(_propertyValue);

            GMSprite spriteResource = _propertyValue as GMSprite;
            // assign the sprite
            if (m_spriteImage != null)
            {
                if (spriteResource == null || spriteResource.frames.Count <= 0)
                {
                    m_spriteImage.ImagePath = DefaultIcon;
                }
                else if (spriteResource.type != eGMSpriteType.Vector)
                {
                    m_spriteImage.ImagePath = spriteResource.frames[0].GetFullCompositePath();
                }
            }

            if (spriteResource != null)
            {
                // Prefab sprites open the prefab library instead of the sprite editor and can't
                // have their image edited; ghost sprites can't be edited at all.
                bool prefab = spriteResource.IsInPrefabProject();
                bool ghost = spriteResource.IsGhost();

                // set the button text
                if (m_spriteButton != null)
                {
                    m_spriteButton.Label = spriteResource.name;

                    // apply colour to text name
                    if (m_spriteButton.LabelGadget != null)
                    {
                        m_spriteButton.LabelGadget.StyleName = prefab ? "prefab_label_colour" : "label_default_colour";
                    }
                }

                // set the dimension style
                if (m_spriteDimension != null)
                {
                    m_spriteDimension.LocalisationCaption = "SpriteSelector_Dimensions";
                    // Example: a 64 by 32 sprite passes the arguments "64" and "32" to the
                    // localised dimensions caption.
                    m_spriteDimension.LocalisationArguments = new string[] {spriteResource.width.ToString(), spriteResource.height.ToString()};
                }

                // set the button action
                if (m_editSpriteButton != null)
                {
                    m_editSpriteButton.StyleName = prefab ? "open_prefab_button" : "edit_sprite_button";
                    m_editSpriteButton.Deactivated = ghost;
                }

                if (m_editImageButton != null)
                {
                    m_editImageButton.Deactivated = prefab || ghost;
                }

                // Returns early so the "no sprite" reset below only runs for a null or non-sprite
                // value.
                return;
            }

            // no sprite set
            if (m_spriteButton != null)
            {
                m_spriteButton.LocalisedLabel = "SpriteSelector_NoSprite";
                if (m_spriteButton.LabelGadget != null)
                {
                    m_spriteButton.LabelGadget.StyleName = "label_default_colour";
                }
            }

            if (m_spriteDimension != null)
            {
                m_spriteDimension.LocalisationCaption = null;
                m_spriteDimension.Caption = null;
            }

            if (m_editSpriteButton != null)
            {
                m_editSpriteButton.StyleName = "edit_sprite_button";
                m_editSpriteButton.Deactivated = true;
            }
            if (m_editImageButton != null)
            {
                m_editImageButton.Deactivated = true;
            }
        }

        /// <summary>
        /// when the sprite selector edit prefab button is clicked
        /// </summary>
        protected void SpriteSelector_EditSprite()
        {
            // Also guards shortcut calls, which reach here even when the button is deactivated.
            if (m_editSpriteButton.Deactivated)
            {
                return;
            }

            // when clicked, open the sprite editor with the current set sprite
            GMSprite spriteResource = RetrieveBoundProperty() as GMSprite;

            if (spriteResource == null)
                return;

            if (spriteResource.IsInPrefabProject())
            {
                // The package id may be null if the project or its metadata is missing; it is
                // passed through as is.
                PrefabMetadata metadata = spriteResource.project?.mPrefabMetadata;
                Command.execute("open_prefab_library",
                    metadata?.PackageId,
                    spriteResource);
            }
            else if (!spriteResource.IsGhost())
            {
                Command.execute("open_sprite_editor", new List<ResourceBase>() { spriteResource });
            }
        }

        /// <summary>
        /// when the sprite selector edit image button is clicked
        /// </summary>
        protected void SpriteSelector_EditImage()
        {
            // Guards keyboard-shortcut invocations that bypass the deactivated button.
            if (m_editImageButton.Deactivated)
            {
                return;
            }

            // when clicked, open the image editor with the current set sprite
            GMSprite spriteResource = RetrieveBoundProperty() as GMSprite;

            if (spriteResource == null)
                return;

            // The built-in image editor is used only for bitmap sprites when no external bitmap
            // editor path is set in preferences; every other case goes to the external editor.
            if (spriteResource.type == eGMSpriteType.Bitmap && String.IsNullOrEmpty(PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Bitmap_Editor")))
            {
                // supports multiple images, with the bitmap editor
                Command.execute("open_image_editor", spriteResource);
            }
            else
            {
                Command.execute("open_external_editor", spriteResource);
            }
        }


        /// <summary>
        /// when the sprite selector new sprite button is clicked
        /// </summary>
        protected void SpriteSelector_NewSprite()
        {
            // create a new sprite
            ResourceBase newSprite = ResourcesHelper.CreateNewResource(typeof(GMSprite), null, null);

            // select the sprite
            SetResource(new List<ResourceBase>{newSprite});

            // open the sprite editor
            SpriteSelector_EditSprite();
        }
        /// <summary>
        /// when the sprite selector sprite button is clicked
        /// </summary>
        protected void SpriteSelector_SelectSprite()
        {
            // Falls back to the owner of the parent window when this gadget's own owner does not
            // provide an IDE.
            IProvideIDE activeModule = Owner as IProvideIDE;
            if (activeModule == null)
            {
                Window parentWindow = GetParentWindow();
                if (parentWindow != null)
                {
                    activeModule = parentWindow.Owner as IProvideIDE;
                }
            }
            
            IsShowingAssetExplorer = true;
            ResourceListViewParams parametersStruct = new ResourceListViewParams
                (activeModule, new []{typeof(GMSprite)}, Array.Empty<ResourceBase>())
                {
                    // Focus returns to the change-sprite button when the picker closes.
                    FocusParent = m_spriteButton, // put focus on "change sprite" button when returning.

                    LocalisationCaption = "SpriteSelector_SelectSprite",
                    AddNone = AllowNone,
                    AddNew = true,
                    FilterFunction = FilterFunction
                };

            // The override brackets the show call so AssetExplorerHasFocus reads true while the
            // explorer is still becoming active.
            m_focusOverride = true;
            m_explorer = ResourcesHelper.ShowResourceAssetExplorer(
              parametersStruct , SetResource);
            m_focusOverride = false;

            if (OnAssetExplorerOpened.HasListeners)
            {
                OnAssetExplorerOpened.Throw();
            }

            // The explorer may be null if it could not be shown; then the closed event is never
            // raised and IsShowingAssetExplorer stays true.
            if (m_explorer != null)
            {
                m_explorer.OnActiveStateChange.DoEveryTime(
                    state =>
                    {
                        // Only the transition to inactive counts as closing; activation events are
                        // ignored.
                        if (state)
                            return;
                        IsShowingAssetExplorer = false;
                        if (OnAssetExplorerClosed.HasListeners)
                        {
                            OnAssetExplorerClosed.Throw();
                        }
                        m_explorer = null; });
            }

        }

        /// <summary>
        /// Destroying the explorer is expected to raise its inactive state change, which clears the
        /// reference and raises the closed event.
        /// </summary>
        public void CloseAssetExplorer()
        {
            if (m_explorer != null)
            {
                m_explorer.Destroy();
            }
        }

        KeyboardShortcuts.Shortcut[] m_shortcuts = null;
        /// <summary>
        /// Calling this twice without unregistering replaces the stored array, so the earlier
        /// shortcuts can no longer be removed through it.
        /// </summary>
        public void RegisterShortcuts(IProvideIDE module)
        {
            m_shortcuts = AddShortcuts(module);
        }
        public void UnregisterShortcuts()
        {
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
        }

        Shortcut[] AddShortcuts(IProvideIDE module)
        {
            List<Shortcut> shortcuts = new();

            void AddShortcut(string hotkeyName, Action action)
            {
                // Each shortcut is scoped to the given module and recorded so it can be
                // unregistered later.
                ModuleShortcut shortcut = new ModuleShortcut(hotkeyName, action, module);
                KeyboardShortcutManager.RegisterShortcut(shortcut);

                shortcuts.Add(shortcut);
            }

            AddShortcut("New Sprite", SpriteSelector_NewSprite);
            AddShortcut("SpriteSelector.EditSprite", SpriteSelector_EditSprite);
            AddShortcut("Edit Image", SpriteSelector_EditImage);

            return shortcuts.ToArray();
        }

        void RemoveShortcuts(Shortcut[] shortcuts)
        {
            // Safe to call when nothing was registered or when already unregistered.
            if (shortcuts == null)
            {
                return;
            }

            shortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
        }
    }
}
