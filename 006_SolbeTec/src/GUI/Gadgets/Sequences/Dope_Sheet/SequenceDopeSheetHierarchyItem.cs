/*
 * Builds and drives one row of a sequence dope sheet's track hierarchy. The constructor hooks the
 * row to its track model, the dope sheet's head pin and its auto-record event, and picks the
 * track's first built-in parameter and an editor kind from the keyframe types the track supports.
 * Init then loads the TrackHierarchy layout and wires the colour, label, options, tags, link,
 * key-navigation, add-parameter, visibility and lock gadgets. The inline key editor holds one
 * channel field per key channel: head-pin moves and key selection push evaluated track values into
 * the fields, and user edits flow back as keyframe writes or as pending deltas reported to the
 * dope sheet. Track linking shares one static link target across all rows, and Destroy removes the
 * handlers the constructor added to the model and dope sheet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Styles.Default;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;


namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class SequenceDopeSheetHierarchyItem : GUIBase, IGadget
    {
        #region Private Class Members

        /// <summary>
        /// Static, so a single value is shared by every hierarchy row. During a link drag it holds
        /// the model of the row whose link checkbox the mouse last moved over. StartTrackLinking on
        /// the dragged row resets it to null, SetAsLinkTarget on other rows fills it, and the
        /// source row's checkbox mouse-up handler passes it to OnCompleteTrackLink.
        /// </summary>
        private static SequenceTrackModel                    m_linkTarget = null;
        private readonly SequenceDopeSheet                   m_dopesheet  = null;
        private readonly SequenceDopeSheetHierarchy          m_hierarchy  = null;

        #endregion

        #region Members

        protected         SequenceTrackModel m_model    = null;
        /// <summary>
        /// The model's Track, captured once in the constructor; most adapter calls below go through
        /// this field rather than through the model.
        /// </summary>
        protected         GMBaseTrack        m_track    = null;
        /// <summary>
        /// Chosen once in the constructor by GetEditorType. None makes InitKeyEditor destroy the
        /// key editor container, and makes UpdateKeyEditor and UpdateKeyEditorValues return at
        /// once.
        /// </summary>
        private           eEditorType        m_editorType;
        /// <summary>
        /// First built-in parameter reported for the track, or null when it has none; handed to
        /// every channel field this row creates.
        /// </summary>
        private           SequenceParameter  m_parameter;
        /// <summary>
        /// The info, tags and colour windows are each kept so that at most one of each is open per
        /// row; the fields go back to null when the window's OnDestroyed fires.
        /// </summary>
        private           TrackInfoWindow    m_infoWindow  = null;
        private           TrackTagsWindow    m_tagsWindow  = null;
        private           ColourDialog       m_trackColourDialog = null;
        protected readonly IWindowInterface  WindowInterface    = null;
        private           GUIBase            m_btnOptions = null;
        private           GUIBase            m_btnTags = null;
        private           CheckBox           m_linkCheckbox = null;

        /// <summary>
        /// Applies the style to the parent gadget rather than to this row. An unchanged value is
        /// ignored, and with no parent yet the value is only stored.
        /// </summary>
        [CSS("node_style",
             "parent tree view node style")]
        public string NodeStyle
        {
            get
            {
                return m_nodeStyle;
            }
            set
            {
                if (m_nodeStyle == value)
                {
                    return;
                }
                m_nodeStyle = value;
                if (parent != null)
                {
                    parent.StyleName = value;
                }
            }
        }

        [CSS("separator_colour",
             "separator colour")]
        public Colour SeparatorColour { get; set; }

        [CSS("bg_colour",
             "background colour")]
        public Colour BgColour { get; set; }

        [CSS("selected_colour",
             "selected background colour")]
        public Colour SelectionColour { get; set; }

        /// <summary>
        /// The stored value is also applied in InitKeyEditor when the link button is found, so the
        /// style works whether it arrives before or after the layout is built.
        /// </summary>
        [CSS("key_editor_link_style",
             "inline key editor link button style")]
        public string KeyEditorLinkStyle
        {
            get
            {
                return m_keyEditorLinkStyle;
            }
            set
            {
                if (m_keyEditorLinkStyle == value)
                {
                    return;
                }
                m_keyEditorLinkStyle = value;
                if (m_keyEditorBtnLink != null)
                {
                    m_keyEditorBtnLink.StyleName = m_keyEditorLinkStyle;
                }
            }
        }

        /// <summary>
        /// Restyles every separator that exists now; separators created later by
        /// UpdateKeyEditorChannelFields pick up the stored value when they are built.
        /// </summary>
        [CSS("key_editor_separator_style",
             "inline key editor separator label style")]
        public string KeyEditorSeparatorStyle
        {
            get
            {
                return m_keyEditorLabelSeparatorStyle;
            }
            set
            {
                if (m_keyEditorLabelSeparatorStyle == value)
                {
                    return;
                }
                m_keyEditorLabelSeparatorStyle = value;
                foreach (Label label in m_keyEditorChannelSeparators)
                {
                    if (label != null)
                    {
                        label.StyleName = m_keyEditorLabelSeparatorStyle;
                    }
                }
            }
        }

        /// <summary>
        /// Restyles the existing channel fields; fields built later by UpdateKeyEditorChannelFields
        /// read this value as they are created.
        /// </summary>
        [CSS("key_editor_channel_field_style",
             "inline key editor channel value field/editor style")]
        public string KeyEditorChannelFieldStyle
        {
            get
            {
                return m_keyEditorChannelFieldStyle;
            }
            set
            {
                if (m_keyEditorChannelFieldStyle == value)
                {
                    return;
                }
                m_keyEditorChannelFieldStyle = value;
                foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
                {
                    if (field != null)
                    {
                        field.FieldStyle = m_keyEditorChannelFieldStyle;
                    }
                }
            }
        }

        [CSS("key_editor_unit_label_style",
             "inline key editor unit label style")]
        public string KeyEditorUnitLabelStyle
        {
            get
            {
                return m_keyEditorUnitLabelStyle;
            }
            set
            {
                if (m_keyEditorUnitLabelStyle == value)
                {
                    return;
                }
                m_keyEditorUnitLabelStyle = value;
                if (m_keyEditorLabelUnits != null)
                {
                    m_keyEditorLabelUnits.StyleName = m_keyEditorUnitLabelStyle;
                }
            }
        }

        /// <summary>
        /// Only fields of the numeric field type receive the multiplier, because OfType filters the
        /// list. The values are then evaluated again, so the displayed numbers reflect the new
        /// scale straight away. New numeric and audio-effect fields also get the current multiplier
        /// through their constructors.
        /// </summary>
        [CSS("key_editor_value_multiplier",
            "key editor channel value multiplier")]
        public float KeyEditorValueMultiplier
        {
            get { return m_keyEditorValueMultiplier; }
            set
            {
                if (m_keyEditorValueMultiplier == value)
                {
                    return;
                }
                m_keyEditorValueMultiplier = value;
                foreach (SequenceDopeSheetHierarchyItemChannelNumericField field in m_keyEditorChannelFields.OfType<SequenceDopeSheetHierarchyItemChannelNumericField>())
                {
                    if (field != null)
                    {
                        field.Multiplier = m_keyEditorValueMultiplier;
                    }
                }
                UpdateKeyEditorValues();
            }
        }

        /// <summary>
        /// Only stored. UpdateKeyEditorLinked and OnKeyEditorChannelFieldChanged read it to decide
        /// whether the link button has any effect.
        /// </summary>
        [CSS("key_editor_value_linkable",
            "if set to true the channel values can be linked when edited")]
        public bool KeyEditorValueLinkable
        {
            get { return m_keyEditorValueLinkable; }
            set
            {
                if (m_keyEditorValueLinkable == value)
                {
                    return;
                }
                m_keyEditorValueLinkable = value;
            }
        }

        /// <summary>
        /// Pushed to the existing numeric fields and then re-evaluated, like the multiplier; new
        /// fields take the value through their constructors.
        /// </summary>
        [CSS("key_editor_value_decimal_places",
             "Number of decimal places to show in key editor channel values")]
        public int KeyEditorValueDecimalPlaces
        {
            get
            {
                return m_keyEditorValueDecimalPlaces;
            }
            set
            {
                if (m_keyEditorValueDecimalPlaces == value)
                {
                    return;
                }
                m_keyEditorValueDecimalPlaces = value;
                foreach(SequenceDopeSheetHierarchyItemChannelNumericField field in m_keyEditorChannelFields.OfType<SequenceDopeSheetHierarchyItemChannelNumericField>())
                {
                    if (field != null)
                    {
                        field.DecimalsDisplayed = m_keyEditorValueDecimalPlaces;
                    }
                }
                UpdateKeyEditorValues();
            }
        }

        public SequenceTrackModel Model
        {
            get
            {
                return m_model;
            }
        }

        public CheckBox LinkCheckbox
        {
            get
            {
                return m_linkCheckbox;
            }
        }

        public ToggleButton ButtonVisible
        {
            get
            {
                return m_btnVisible;
            }
        }

        public ToggleButton ButtonLocked
        {
            get
            {
                return m_btnLocked;
            }
        }

        #endregion

        #region Controller Members

        /// <summary>
        /// Read only by GetMinContentWidth for its column spacing; Init looks it up, and nothing
        /// here checks it for null.
        /// </summary>
        private Grid m_grid = null;
        /// <summary>
        /// Gadgets whose horizontal extent UpdateLabelSize and GetMinContentWidth add up. Init
        /// fills it in layout-lookup order, and FindGadget can add null entries, which both loops
        /// skip.
        /// </summary>
        private List<GUIBase> m_gridContentContainers = null;
        private Label m_label = null; //!<label containing the name of the track
        /// <summary>
        /// The edited marker, hidden at start and shown by UpdateModifiedStatus only while channel
        /// fields hold pending deltas.
        /// </summary>
        Label m_modifiedLabel = null;
        private Button m_btnTrackColour = null; //!< button used to set the colour of the track
        private ToggleButton m_btnFocus = null;
        private ToggleButton m_btnVisible = null;
        private ToggleButton m_btnLocked = null;
        private ToggleButton m_btnTag = null;
        
        private GUIBase m_trackKeyNavContainer = null;
        private Button m_trackKeyNavIcon = null;
        private Button m_trackKeyNavPrev = null;
        private Button m_trackKeyNavNext = null;

        private Image m_trackIcon = null;
        /// <summary>
        /// The resource currently watched for icon changes. UpdatePreviewIcon swaps it when the
        /// track's default resource changes, and Destroy stops the watch.
        /// </summary>
        private ResourceBase m_trackIconResource = null;
        /// <summary>
        /// The icon's original parent, remembered so ToggleTrackPreviewIcon can reattach the icon
        /// after detaching it.
        /// </summary>
        private GUIBase m_trackIconParent = null;
        
        private GUIBase m_addParamContainer = null;
        private Button m_btnAddParam = null;

        private GUIBase m_keyEditorContainer = null;
        private Button m_keyEditorBtnLink = null;
        private Label m_keyEditorLabelUnits = null;
        private StackPanel m_keyEditorChannelContainer = null;
        /// <summary>
        /// Separator labels between channel fields, always one fewer than the fields once they are
        /// built.
        /// </summary>
        private List<Label> m_keyEditorChannelSeparators = null;

        /// <summary>
        /// One field per key channel, with the list index equal to the channel number; the loops
        /// that run to m_keyEditorMaxChannels rely on the count matching it.
        /// </summary>
        private List<SequenceDopeSheetHierarchyItemChannelField> m_keyEditorChannelFields = null;
        /// <summary>
        /// Set while UpdateKeyEditorValues writes FieldValue, so the fields' OnValueChanged
        /// callbacks do not write those values back into the track as edits.
        /// </summary>
        private bool m_keyEditorIgnoreChange = false;
        /// <summary>
        /// Becomes true on any field change during an edit session, and decides whether the
        /// session's undo action is ended or cancelled.
        /// </summary>
        private bool m_keyEditorChangeDetected = false;
        /// <summary>
        /// Guid.Empty whenever no edit session is open; OnKeyEditorChannelFieldFinishedEditing uses
        /// this to ignore a finish without a matching begin.
        /// </summary>
        private Guid m_keyEditorUndoAction = Guid.Empty;
        
        private string m_nodeStyle = null;
        private string m_keyEditorLinkStyle = null;
        private string m_keyEditorLabelSeparatorStyle = null;
        private string m_keyEditorChannelFieldStyle = null;
        private string m_keyEditorUnitLabelStyle = null;
        /// <summary>
        /// The label's layout style, kept so UpdateModifiedStatus can switch between it and the
        /// same name with "_delta" appended.
        /// </summary>
        private string m_labelStyle = null;

        /// <summary>
        /// Channel count last read from the track adapter; UpdateKeyEditor rebuilds the fields
        /// whenever it differs from the field count.
        /// </summary>
        private int m_keyEditorMaxChannels = 1;
        private float m_keyEditorValueMultiplier = 1f;
        private int m_keyEditorValueDecimalPlaces = 2;
        private bool m_keyEditorValueLinkable = false;
        /// <summary>
        /// Copy of the link button's pressed state, updated by UpdateKeyEditorLinked only while
        /// linking is allowed; when set, edits to one channel are mirrored into the others.
        /// </summary>
        private bool m_keyEditorValuesLinked = false;

        /// <summary>
        /// When set, it is enabled only while the parameter track has an external anim curve, and
        /// it is refreshed on every Keyframes change of the model.
        /// </summary>
        internal GUIBase m_sharedCurveIcon = null;
        /// <summary>
        /// Created in Init for parameter tracks beside the disabled lock button. It is enabled only
        /// when an anim curve exists with fewer channels than the adapter expects: with 3 expected,
        /// a 2-channel curve shows it, while a 3-channel curve or no curve disables it.
        /// </summary>
        internal GUIBase m_invalidCurveIcon = null;
        #endregion

        #region Constructors
        /// <summary>
        /// The fields are set and the lists created before Init, because Init and InitKeyEditor add
        /// to those lists. m_parameter and m_editorType must also be set first, since InitKeyEditor
        /// checks the editor type and the channel fields receive the parameter.
        /// </summary>
        public SequenceDopeSheetHierarchyItem(SequenceTrackModel _model, SequenceDopeSheet _dopeSheet)
        {
            WindowInterface = _dopeSheet.WindowInterface;
            m_dopesheet = _dopeSheet;
            m_model     = _model;
            m_track     = _model.Track;
            m_hierarchy = (SequenceDopeSheetHierarchy)_dopeSheet.Hierarchy;

            m_gridContentContainers = new List<GUIBase>();
            m_keyEditorChannelFields = new List<SequenceDopeSheetHierarchyItemChannelField>();
            m_keyEditorChannelSeparators = new List<Label>();
            
            StyleName = "sequence_dope_sheet_hierarchy_item";

            HandleMouseEvents = false;

            OnMouseUp.DoEveryTime(HierarchyItem_MouseUp);
            OnPostLayoutUpdate.DoEveryTime(OnLayoutUpdated);
            OnRender.DoEveryTime(OnHierarchyRender);

            // These three subscriptions target objects that belong to the dope sheet and model
            // rather than to this row; Destroy removes them.
            m_model.PropertyChanged.DoEveryTime(TrackModel_PropertyChanged);
            m_dopesheet.HeadPin.PropertyChanged.DoEveryTime(DopeSheet_HeadPinPropertyChanged);
            m_dopesheet.OnAutoRecordChanged.DoEveryTime(DopeSheet_AutoRecordChanged);
            // Materialised so Count and indexing can be used. An empty result leaves m_parameter
            // null rather than throwing.
            var parameters = SequenceExtensionManager.GetBuiltinParametersForTrack(m_track).ToList();
            m_parameter = parameters.Count != 0 ? parameters[0] : null;
            m_editorType = GetEditorType();
            Init();
        }
        #endregion Constructors

        #region Events

        /// <summary>
        /// Gives the name label whatever width is left after every other container, with a 3 pixel
        /// margin and a floor of zero. The layout update is only requested when the width actually
        /// changes, so repeated calls with the same area do not cause repeated relayouts.
        /// </summary>
        public void UpdateLabelSize(rect _contentArea)
        {
            if (m_label == null)
            {
                return;
            }
            float w = 0;
            foreach (GUIBase container in m_gridContentContainers)
            {
                if (container == null || container == m_label)
                {
                    continue;
                }
                var content = container.RelativeContentRect;
                // Each container counts its offset plus its width. For example, a 300 pixel area
                // with containers totalling 40, 20 and 60 leaves 300 - 120 - 3 = 177 for the
                // label.
                w += content.w + content.x;
            }

            float newWidth = Math.Max(0, _contentArea.w - w - 3);


            if (newWidth != m_label.Width.ToPixels(this))
            {
                m_label.Resize(m_label.Content
                                     , content_width: new GUIMeasurement(newWidth, eGUIMeasurementMode.NATIVE_PIXELS)
                                     , content_height: new GUIMeasurement(m_label.RelativeContentRect.h, eGUIMeasurementMode.NATIVE_PIXELS));

                if (parent != null)
                {
                    // The parent must redo this row's layout and rendering so the resized label is
                    // drawn at once.
                    parent.EarlyUpdateChildGadget(this, requireRender: true, recursive: true);
                }
            }

        }

        /// <summary>
        /// Registered for OnPostLayoutUpdate, so it runs after each layout pass. It lets every
        /// channel field lay itself out, then refreshes the tooltip, which is also where a pending
        /// rename prompt is opened.
        /// </summary>
        public void OnLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                field.UpdateLayout();
            }

            UpdateToolTip();
        }

        public void DisplayRenamePrompt()
        {
            if (m_label != null)
            {

                // Only tracks whose builtinName is NONE can be renamed. With a null track the
                // null-conditional gives null, which differs from NONE, so the method also returns
                // in that case.
                if(m_track?.builtinName != eTrackBuiltinType.NONE)
                {
                    return;
                }

                if(m_track?.adapter<GMTrackAdapter>().allowRename == false)
                {
                    return;
                }

                m_label.EditLabelInPlace();
                if(m_label.EditBox != null)
                {
                    TextBox textBox = m_label.EditBox as TextBox;
                    if(textBox != null)
                    {
                        // The starting text is captured so that finishing the edit without a
                        // change records no undo entry.
                        string original = textBox.Text;
                        textBox.OnInputComplete.DoEveryTime(_output => 
                        {
                            if(_output != original)
                            {
                                IProvideIDE context = m_dopesheet?.Owner as IProvideIDE;
                                if(context != null)
                                {
                                    // When the dope sheet's owner provides an IDE, it becomes the
                                    // undo context before the rename is recorded.
                                    UndoManager.SetContext(context);
                                }
                                // The rename runs inside an undoable action on the track, so it
                                // can be undone like any other track edit.
                                UndoManager.DoUndoableAction("Rename track", m_track, () => { m_track.name = _output; });
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// First consumes the adapter's one-shot rename request, clearing the flag before the
        /// prompt opens so the prompt is not opened again on the next layout pass. It then copies
        /// the label caption onto the hierarchy tree node found under the model's resource, so the
        /// node's tooltip shows the current name.
        /// </summary>
        public void UpdateToolTip()
        {
            if(m_label == null)
            {
                return;
            }

            if(m_track != null && m_track.adapter<GMTrackAdapter>().shouldDisplayRenamePrompt)
            {
                m_track.adapter<GMTrackAdapter>().shouldDisplayRenamePrompt = false;
                DisplayRenamePrompt();
            }

            if (m_dopesheet != null && m_dopesheet.Hierarchy != null)
            {
                var nodeMap = m_dopesheet.Hierarchy.NodeMap;
                if (nodeMap != null && nodeMap.ContainsKey(m_model.Resource))
                {
                    nodeMap.TryGetValue(m_model.Resource, out TreeViewNode node);
                    if (node != null)
                    {
                        node.ToolTipCaption = m_label.Caption;
                    }

                }
            }

        }

        /// <summary>
        /// Hooked to the label's value change, so a renamed track updates its tree node tooltip at
        /// once.
        /// </summary>
        public void LabelValueChanged(string _newValue)
        {
            UpdateToolTip();
        }

        #endregion

        #region Initialisation

        /**
        Initialise all child gadgets and locate useful child gadgets.
        */
        protected void Init()
        {
            //find grid
            LayoutID trackHierarchyLayout = LayoutManager.RetrieveLayoutID("TrackHierarchy");
            // The layout has to be added first, because every FindGadget below searches the
            // gadgets it creates. An id that is missing from the layout leaves its field null, and
            // the matching setup is skipped.
            AddLayout(LayoutManager.RetrieveLayout(trackHierarchyLayout), null);

            m_grid = FindGadget<Grid>("hierarchy_item_grid");

            if (m_track is GMResourceTrack)
            {
                // Resource tracks get a minimum width of 95 DPI pixels; other tracks keep the
                // default.
                MinWidth = GUIMeasurement.DpiPixels(95);
            }
            // Width contributors are collected here in order: modifier, colour and key-navigation
            // containers, then the key editor, icon, label, edited marker and add-parameter button
            // as each is found.
            m_gridContentContainers.Add(FindGadget("track_modifier_container"));

            m_gridContentContainers.Add(FindGadget("track_colour_container"));

            m_gridContentContainers.Add(FindGadget("keynav_container"));

            InitKeyEditor();
            InitTrackPreviewIcon();

            //Colours
            m_btnTrackColour = FindGadget<Button>("btn_track_colour");
            if (m_btnTrackColour != null)
            {
                m_btnTrackColour.OnButtonClick.DoEveryTime(OnBtnTrackColourClicked);
                UpdateTrackColour();             
            }

            //Label
            m_label = FindGadget<Label>("label_displayname");
            if (m_label != null)
            {
                m_labelStyle = m_label.StyleName;
                // Returns true only for tracks whose builtinName is NONE, so only those tracks let
                // the label localise its bound value.
                m_label.ShouldLocaliseBoundValue = _value => 
                {
                    return m_track?.builtinName == eTrackBuiltinType.NONE;
                };
                m_label.OnValueChanged.DoEveryTime(LabelValueChanged);
                m_label.AllowEditInPlace = true;

                m_gridContentContainers.Add(m_label);
            }

            m_modifiedLabel = FindGadget<Label>("label_edited");
            if(m_modifiedLabel != null)
            {
                m_modifiedLabel.AllowRender = false;
                m_gridContentContainers.Add(m_modifiedLabel);
            }

            m_btnOptions = FindGadget("track_options");
            if (m_btnOptions != null)
            {
                m_btnOptions.OnMouseUp.DoEveryTime(OptionsClicked);
            }

            m_btnTags = FindGadget("track_tags");
            if(m_btnTags != null)
            {
                m_btnTags.OnMouseUp.DoEveryTime(TagsClicked);
            }

            m_linkCheckbox = FindGadget<CheckBox>("track_link");
            if(m_linkCheckbox != null)
            {
                // Pressing any mouse button on the checkbox starts a link drag by raising
                // OnBeginTrackLink with this row.
                m_linkCheckbox.OnMouseDown.DoEveryTime((float _x, float _y, eMouseButtons _b) => 
                {
                    if ((_b & eMouseButtons.BTN_ALL_BUTTONS) != 0)
                    {
                        m_dopesheet.OnBeginTrackLink.Throw(this);
                    }
                });

                // On release, the link only completes if the checkbox reports SELECTED. The shared
                // target goes with it and is null when no other row was hovered, which
                // CompleteTrackLinking treats as removing the link.
                m_linkCheckbox.OnMouseUp.DoEveryTime((float _x, float _y, eMouseButtons _b) =>
                {
                    if ((m_linkCheckbox.SysFlags & gui_flag.SELECTED) != 0)
                    {
                        m_dopesheet.OnCompleteTrackLink.Throw(m_model, m_linkTarget);
                    }
                });

                // The checkbox mirrors whether the track has a LinkModifier. The OnUpdated handler
                // below forces it back to that state whenever it differs, so a click alone never
                // changes it; only adding or removing the modifier does.
                m_linkCheckbox.Checked = m_track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
                m_linkCheckbox.OnUpdated.DoEveryTime(_actual =>
                {
                    bool expected = m_track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
                    if(expected != _actual)
                    {
                        m_linkCheckbox.Checked = expected;
                    }
                });
            }


            m_trackKeyNavContainer = FindGadget<GUIBase>("keynav_container");
            m_trackKeyNavIcon = FindGadget<Button>("keynav_icon");
            m_trackKeyNavPrev = FindGadget<Button>("keynav_prev");
            m_trackKeyNavNext = FindGadget<Button>("keynav_next");

            if(m_trackKeyNavPrev != null)
            {
                m_trackKeyNavPrev.OnButtonClick.DoEveryTime(OnTrackNavPrevClicked);
            }
            if(m_trackKeyNavNext != null)
            {
                m_trackKeyNavNext.OnButtonClick.DoEveryTime(OnTrackNavNextClicked);
            }
            if(m_trackKeyNavIcon != null)
            {
                m_trackKeyNavIcon.OnButtonClick.DoEveryTime(OnTrackNavToggleKey);
            }

            // Run once the navigation buttons are found, so their enabled state matches the head
            // position from the start.
            UpdateKeyNav();
   
            m_addParamContainer = FindGadget<GUIBase>("parameter_menu_container");

            if(m_addParamContainer != null)
            {
                // Parameter tracks lose the add-parameter container entirely, so it neither shows
                // nor counts toward the row's width.
                if (Model.Track.adapter<GMTrackAdapter>().isParameterTrack)
                {
                    m_addParamContainer.RemoveFromParent();
                    m_addParamContainer.Destroy();
                    m_addParamContainer = null;
                }
                else
                {

                    m_btnAddParam = FindGadget<Button>("btn_add_param");

                    if (m_btnAddParam != null)
                    {
                        m_btnAddParam.OnButtonClick.DoEveryTime(ShowAddParamMenu);
                        // The add-parameter button counts toward the width sum only on tracks that
                        // keep the container.
                        m_gridContentContainers.Add(m_btnAddParam);
                    }
                }
            }

            m_btnVisible = FindGadget<ToggleButton>("btn_track_visible");
            m_btnLocked = FindGadget<ToggleButton>("btn_track_lock");

            // Parameter tracks get no visibility or lock toggles. The visibility button is hidden,
            // deactivated and loses its tooltip, and the lock button is disabled with an
            // invalid-curve icon added beside it.
            bool isParameterTrack = m_track.adapter<GMTrackAdapter>().isParameterTrack;

            if(m_btnVisible != null)
            {
                if(isParameterTrack == false)
                {
                    // The model is the source of truth: the button is pressed when the track is
                    // not hidden, and TrackModel_PropertyChanged keeps it in step afterwards.
                    m_btnVisible.Pressed = !Model.IsHidden;
                    m_btnVisible.OnButtonClick.DoEveryTime(UpdateTrackVisible);
                    UpdateToggleButton(m_btnVisible);
                }
                else
                {
                    m_btnVisible.AllowRender = false;
                    m_btnVisible.Deactivated = true;
                    m_btnVisible.ToolTipLocalisationCaption = string.Empty;
                }
            }

            if(m_btnLocked != null)
            {
                if(isParameterTrack == false)
                {
                    m_btnLocked.Pressed = Model.IsLocked;
                    m_btnLocked.OnButtonClick.DoEveryTime(UpdateTrackLocked);
                    UpdateToggleButton(m_btnLocked);
                }
                else
                {
                    GUIBase parent = m_btnLocked.parent;
                    m_btnLocked.RequestDisabled = true;

                    m_invalidCurveIcon = new Button();
                    m_invalidCurveIcon.StyleName = "invalid_curve_icon";
                    parent.AddChildGadget(m_invalidCurveIcon);

                    GMParameterTrackAdapter adapter = m_track.adapter<GMParameterTrackAdapter>();
                    GMAnimCurve curve = adapter?.getAnimCurve();
                    // The same test is repeated whenever the model's keyframes change.
                    m_invalidCurveIcon.RequestDisabled = curve == null || curve.channels.Count >= adapter.getAnimCurveChannelCount();
                    
                }
            }
        }

        /// <summary>
        /// Hiding squeezes the stack panel to zero width in stretch mode instead of removing it, so
        /// its channel fields stay built. Showing restores relayout mode and clears the fixed
        /// width. Containers that are not a StackPanel are left untouched.
        /// </summary>
        public void HideKeyEditor(bool _bHide)
        {
            if (m_keyEditorContainer is StackPanel container)
            {
                if (_bHide)
                {

                    container.ResizeMode = eStackPanelResizeMode.STRETCH;
                    container.Width = GUIMeasurement.NativePixels(0);
                }
                else
                {
                    container.ResizeMode = eStackPanelResizeMode.RELAYOUT;
                    container.Width = null;
                }
            }
        }

        private void InitKeyEditor()
        {
            m_keyEditorContainer = FindGadget<GUIBase>("keyeditor_container");

            if (m_keyEditorContainer == null)
            {
                return;
            }

            m_keyEditorChannelContainer = FindGadget<StackPanel>("keyeditor_channel_container");

            // A track with no supported keyframe type has no inline editor. Its container is
            // detached and destroyed so it takes no space, and it is never added to the width
            // list.
            if (m_editorType == eEditorType.None)
            {
                m_keyEditorContainer.RemoveFromParent();
                m_keyEditorContainer.Destroy();
                m_keyEditorContainer = null;
                return;
            }
            m_gridContentContainers.Add(m_keyEditorContainer);

            {
                m_keyEditorBtnLink = FindGadget<Button>("btn_keyeditor_link");
                m_keyEditorLabelUnits = FindGadget<Label>("label_keyeditor_units");

                if (m_keyEditorLabelUnits != null)
                {
                    // Styles already set through the CSS properties are applied here. Later
                    // changes reach these gadgets through the property setters.
                    if (!string.IsNullOrEmpty(KeyEditorUnitLabelStyle))
                    {
                        m_keyEditorLabelUnits.StyleName = KeyEditorUnitLabelStyle;
                    }
                }
                if (m_keyEditorBtnLink != null)
                {
                    if (!string.IsNullOrEmpty(KeyEditorLinkStyle))
                    {
                        m_keyEditorBtnLink.StyleName = KeyEditorLinkStyle;
                    }
                    m_keyEditorBtnLink.OnButtonClick.DoEveryTime(UpdateKeyEditorLinked);
                }

            }

            // Builds the channel fields and fills them with values for the current head position.
            UpdateKeyEditor();
        }

        /// <summary>
        /// Always rebuilds from scratch: all existing fields and separators are detached and the
        /// lists cleared. If a container exists and the channel count is positive, one field of the
        /// editor kind is then created per channel. For example, 3 channels give field0, separator,
        /// field1, separator, field2, which is 3 fields and 2 separators.
        /// </summary>
        private void UpdateKeyEditorChannelFields()
        {
            foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                field.RemoveFromParent();
            }
            foreach (Label label in m_keyEditorChannelSeparators)
            {
                label.RemoveFromParent();
            }
            m_keyEditorChannelFields.Clear();
            m_keyEditorChannelSeparators.Clear();
            if (m_keyEditorChannelContainer == null)
            {
                return;
            }
            if (m_keyEditorMaxChannels <= 0)
            {
                return;
            }

            for (int i = 0; i < m_keyEditorMaxChannels; i++)
            {
                SequenceDopeSheetHierarchyItemChannelField field = null;
                switch (m_editorType)
                {
                    case eEditorType.Number:
                        field = new SequenceDopeSheetHierarchyItemChannelNumericField(m_parameter, i, m_keyEditorValueMultiplier, m_keyEditorValueDecimalPlaces);
                        break;
                    case eEditorType.Colour:
                        field = new SequenceDopeSheetHierarchyItemChannelColourField(m_parameter, i, GetSpriteImagePathFromTrack(m_track));
                        break;
                    case eEditorType.String:
                        field = new SequenceDopeSheetHierarchyItemChannelTextField(m_parameter, i);
                        break;
                    case eEditorType.Bool:
                        field = new SequenceDopeSheetHierarchyItemChannelBoolField(m_parameter, i);
                        break;
                    case eEditorType.AudioEffect:
                        field = new SequenceDopeSheetHierarchyItemChannelAudioEffectField(m_parameter, i, m_keyEditorValueMultiplier, m_keyEditorValueDecimalPlaces);
                        break;
                }
                if (field != null)
                {
                    // Each iteration captures its own copy of the index. A C# for-loop variable is
                    // shared, so capturing i directly would make every handler see the final
                    // count.
                    int currentChannel = i;
                    field.OnValueChanged.DoEveryTime(_value => OnKeyEditorChannelFieldChanged(_value, field, currentChannel));
                    field.OnValueDeltaChanged.DoEveryTime(_value =>
                    {
                        // A change in a field's pending delta only refreshes the modified
                        // indicators; the track itself is not written here.
                        UpdateModifiedStatus(HasModifiedFields());
                    });
                    field.OnBeganEditing.DoEveryTime(() => OnKeyEditorChannelFieldBeganEditing(field, currentChannel));
                    field.OnFinishedEditing.DoEveryTime(() => OnKeyEditorChannelFieldFinishedEditing(field, currentChannel));

                    // A field that changes its own layout asks the parent to redo this row, so the
                    // label width and grid stay consistent.
                    field.OnFieldLayoutChanged.DoEveryTime(() => 
                    {
                        if(parent != null)
                        {
                            parent.EarlyUpdateChildGadget(this, requireRender: true, recursive: true);
                        }
                    });

                    if (!string.IsNullOrEmpty(KeyEditorChannelFieldStyle))
                    {
                        field.FieldStyle = KeyEditorChannelFieldStyle;
                    }
                    m_keyEditorChannelContainer.AddChildGadget(field);
                    m_keyEditorChannelFields.Add(field);

                    // Separators go only between fields, never after the last one.
                    if (i < m_keyEditorMaxChannels - 1)
                    {
                        Label separator = new Label();
                        if (!string.IsNullOrEmpty(KeyEditorSeparatorStyle))
                        {
                            separator.StyleName = KeyEditorSeparatorStyle;
                        }
                        m_keyEditorChannelContainer.AddChildGadget(separator);
                        m_keyEditorChannelSeparators.Add(separator);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the composite image path of the first frame of the parent track's default
        /// sprite. An object resource contributes its assigned sprite and a sprite resource is used
        /// directly. With no sprite the result is an empty string, and with no frames it is null.
        /// </summary>
        private string GetSpriteImagePathFromTrack(GMBaseTrack _track)
        {
            ResourceBase defaultResource = _track?.parentTrack?.getDefaultResource();
            GMSprite sprite = null;
            if(defaultResource is GMObject objectResource)
            {
                sprite = objectResource.spriteId;
            }
            else
            {
                sprite = defaultResource as GMSprite;
            }
            if(sprite != null)
            {
                return sprite.frames?.FirstOrDefault()?.GetFullCompositePath();
            }
            return string.Empty;
        }

        /// <summary>
        /// A fresh context menu is built on every click and filled by the hierarchy with this track
        /// as the only target, so its entries reflect the track's current parameters.
        /// </summary>
        private void ShowAddParamMenu()
        {
            if(m_btnAddParam == null)
            {
                return;
            }
            m_btnAddParam.ContextMenu = new ContextMenu();
            m_hierarchy.AddParametersToContextMenu(m_btnAddParam.ContextMenu, new GMBaseTrack[1] { Model.Track });

            m_btnAddParam.ContextMenu.ActivateMenuAtMousePos(m_btnAddParam);

        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Ignored unless linking is allowed, in which case the linked flag keeps whatever value it
        /// had before.
        /// </summary>
        private void UpdateKeyEditorLinked()
        {
            if (!m_keyEditorValueLinkable)
            {
                return;
            }
            m_keyEditorValuesLinked = m_keyEditorBtnLink.Pressed;
        }


        private void UpdateTrackFocus()
        {
            UpdateToggleButton(m_btnFocus);
        }

        /// <summary>
        /// The button drives the model here; the model's IsHidden change then comes back through
        /// TrackModel_PropertyChanged and sets Pressed to the same value.
        /// </summary>
        private void UpdateTrackVisible()
        {
            UpdateToggleButton(m_btnVisible);
            m_model.IsHidden = !m_btnVisible.Pressed;
        }

        private void UpdateTrackLocked()
        {
            UpdateToggleButton(m_btnLocked);
            m_model.IsLocked = m_btnLocked.Pressed;
        }

        private void UpdateTrackTags()
        {
            UpdateToggleButton(m_btnTag);
        }

        /// <summary>
        /// The icon is fully opaque when pressed and fully transparent otherwise, so a toggle's
        /// icon only shows in its pressed state.
        /// </summary>
        private void UpdateToggleButton(ToggleButton _button)
        {
            _button.IconColour.alpha = _button.Pressed ? 255 : 0;
        }

        private void OnTrackNavPrevClicked()
        {
            TrackNavigateToNextKey(false);
        }

        private void OnTrackNavNextClicked()
        {
            TrackNavigateToNextKey(true);
        }

        /// <summary>
        /// Playback is stopped first, and locked tracks are left unchanged. The undo action covers
        /// the track, and when the track holds an anim curve keyframe it also covers the curve and
        /// its channels, so one undo reverts every change. The channel loops index the fields up to
        /// m_keyEditorMaxChannels, which UpdateKeyEditor keeps equal to the field count.
        /// </summary>
        private void OnTrackNavToggleKey()
        {
            m_dopesheet?.OnRequestStopPlayback.Throw();

            if (m_model.IsLocked)
            {
                return;
            }

            float headPos = m_dopesheet.HeadPin.Key;
            GMParameterTrackAdapter trackAdapter = m_track.adapter<GMParameterTrackAdapter>();
            IKeyframe existing = trackAdapter.getThisOrNullKeyframe(headPos);

            IKeyframe animCurveExisting = trackAdapter.getAnimCurveKeyframe();

            var animCurveKeyframe = animCurveExisting?.First() as AnimCurveKeyframe;

            List<ResourceBase> undoTargets = new List<ResourceBase>();
            undoTargets.Add(m_track);

            if (animCurveKeyframe != null)
            {
                undoTargets.Add(animCurveKeyframe.AnimCurve);
                undoTargets.AddRange(animCurveKeyframe.AnimCurve.channels);
            }

            UndoManager.DoUndoableAction("Toggle key", undoTargets, () => {

                //If we are using an anim curve we only modify points on the curve, creating or removing keys
                //on the track has no effect
                if (animCurveKeyframe != null)
                {
                    // With an anim curve, a point at the head is removed only when no field holds
                    // a pending delta; otherwise every channel's final field value is written as a
                    // curve point at the head.
                    if (trackAdapter.hasAnyAnimCurvePointAtPosition(headPos) && !HasModifiedFields())
                    {
                        trackAdapter.removeAnimCurvePoints(headPos);
                    }
                    else
                    {
                        for (int i = 0; i < m_keyEditorMaxChannels; i++)
                        {
                            trackAdapter.setAnimCurvePoint(headPos, i, m_keyEditorChannelFields[i].FieldValueFinal); 
                        }
                    }
                }
                else
                {
                    //If the key doesnt exist or is a creation key we always create a key
                    if (existing == null || existing.IsCreationKey)
                    {
                        // A missing key or a creation key is replaced by a real key. In
                        // auto-record the key takes the current value and its creation flag is
                        // cleared; otherwise each channel gets the field's final value.
                        for (int i = 0; i < m_keyEditorMaxChannels; i++)
                        {
                            //In recording mode the key is created from the current value
                            if (m_dopesheet.AutoRecord)
                            {
                                trackAdapter.addKeyframeWithCurrentValue(headPos, i, 1f, m_dopesheet.Sequence.length, false, false, true);
                                trackAdapter.setKeyframeIsCreationKey(headPos, false);
                            }
                            //Not recording mode, we just create a key as expected
                            else
                            {
                                trackAdapter.setKeyframeAndUpdateCreationStatus(headPos, i, m_keyEditorChannelFields[i].FieldValueFinal, false);
                            }
                        }
                        // The new key becomes the only selected key, so the editor then shows its
                        // values.
                        m_dopesheet.Tracks.TrackPanel.DeselectAllKeys();
                        IKeyframe created = trackAdapter.getThisOrNullKeyframe(headPos);
                        if (created != null)
                        {
                            m_dopesheet.SelectKey(m_track, created.id);
                        }
                    }
                    //Otherwise remove the key when recording or when there are no pending changes
                    else if (m_dopesheet.AutoRecord || !HasModifiedFields())
                    {
                        trackAdapter.removeKeyframe(headPos, true);
                    }
                    else
                    {
                        for (int i = 0; i < m_keyEditorMaxChannels; i++)
                        {
                            trackAdapter.setKeyframeAndUpdateCreationStatus(headPos, i, m_keyEditorChannelFields[i].FieldValueFinal);
                        }
                    }
                }


                // Outside auto-record the pending deltas have just been written into the track, so
                // they are cleared and the modified markers reset.
                if (!m_dopesheet.AutoRecord)
                {
                    ResetTrackDeltas();
                }
            });
        }

        /// <summary>
        /// With an anim curve, the head moves to the neighbouring curve point. Without one, it
        /// cycles through the model's keyframes starting from the current selection and wrapping at
        /// either end, then selects that key and moves the head onto it.
        /// </summary>
        private void TrackNavigateToNextKey(bool _gotoNext)
        {
            GMParameterTrack parameterTrack = m_model.Resource as GMParameterTrack;

            GMParameterTrackAdapter adapter = parameterTrack?.adapter<GMParameterTrackAdapter>();

            GMAnimCurve curve = adapter?.getAnimCurve();

            if(curve != null)
            {
                float headPos = m_dopesheet.HeadPin.Key;

                IKeyframe animCurveExisting = adapter?.getAnimCurveKeyframe();
                float sequenceLength = m_dopesheet.Sequence.length;

                // When the track has a curve, the code expects an anim curve keyframe to exist as
                // well; nothing here checks that for null.
                float animCurveKeyframePos = animCurveExisting.Key;
                float animCurveKeyframeDuration = animCurveExisting.Length;

                //Shift the head position so that it matches the normalized position on the curve
                float keyNorm = (headPos - animCurveKeyframePos) / animCurveKeyframeDuration;
                float newNorm = curve.adapter<GMAnimCurveAdapter>().GetNextPrevPoint(keyNorm, _gotoNext);
                float newPos = animCurveKeyframePos + (newNorm * animCurveKeyframeDuration);
                m_dopesheet.HeadPin.Key = newPos;

                return;
            }

            int total = m_model.Keyframes.Count;
            // With fewer than two keys there is nothing to step between.
            if (total < 2)
            {
                return;
            }

            // Forward scans from the first key and finds the lowest selected index; backward scans
            // from the last and finds the highest. With no selection the start stays at -1 or
            // total, so the step below lands on the first or last key.
            int selectedIdx = _gotoNext ? -1 : total;
            int start = _gotoNext ? 0 : total - 1;
            int end = _gotoNext ? total : -1;
            int update = _gotoNext ? 1 : -1;

            //at most we have to navigate the entire sequence forwards or backwards
            for (int i = start; i != end; i += update)
            {

                if (m_model.Keyframes[i].IsSelected)
                {
                    selectedIdx = i;
                    break;
                }
            }

            // Steps one key in the chosen direction and wraps. For example, with 4 keys going
            // forward from index 3 the result 4 wraps to 0, and going backward with nothing
            // selected gives 4 - 1 = 3.
            int nextIndex = selectedIdx += update;
            if (_gotoNext && nextIndex >= total)
            {
                nextIndex = 0;
            }
            else if (!_gotoNext && nextIndex < 0)
            {
                nextIndex = total - 1;
            }

            // All selection across the dope sheet is cleared first, so only the key navigated to
            // is selected.
            m_dopesheet.Tracks.DeselectAll();
            m_dopesheet.Tracks.SelectKey(m_model.Keyframes[nextIndex]);

            m_dopesheet.HeadPin.Key = m_model.Keyframes[nextIndex].Key;
        }
        private void DopeSheet_HeadPinPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            // Only a change of the head position refreshes the editor values and navigation; other
            // head pin properties are ignored.
            if (_e.PropertyName != "Key")
            {
                return;
            }
            UpdateKeyEditorValues();
            UpdateKeyNav();
        }

        /// <summary>
        /// Passes the dope sheet's auto-record state to every channel field; with no fields built
        /// there is nothing to do.
        /// </summary>
        private void DopeSheet_AutoRecordChanged(bool _autoRecord)
        {
            if (m_keyEditorChannelFields == null || m_keyEditorChannelFields.Count == 0)
            {
                return;
            }
            foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                field.AutoRecord = _autoRecord;
            }
        }


        private void TrackModel_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "TrackColour")
            {
                UpdateTrackColour();
            }
            else if (_e.PropertyName == "IsHidden")
            {
                m_btnVisible.Pressed = !m_model.IsHidden;
                UpdateToggleButton(m_btnVisible);
            }
            else if (_e.PropertyName == "IsLocked")
            {
                // Locking also refreshes navigation and the editor, because a locked track
                // deactivates its nav buttons and channel fields.
                m_btnLocked.Pressed = m_model.IsLocked;
                UpdateToggleButton(m_btnLocked);
                UpdateKeyNav();
                UpdateKeyEditor();
            }
            else if (_e.PropertyName == "Keyframes")
            {
                // A keyframe change can attach, detach or reshape an anim curve, so the
                // shared-curve and invalid-curve icons are re-evaluated.
                if(m_sharedCurveIcon != null)
                {
                    GMParameterTrackAdapter adapter = (m_track as GMParameterTrack)?.adapter<GMParameterTrackAdapter>();
                    if (adapter != null)
                    {
                        m_sharedCurveIcon.RequestDisabled = !adapter.hasExternalAnimCurve();
                    }
                }
                if (m_invalidCurveIcon != null)
                {
                    GMParameterTrackAdapter adapter = (m_track as GMParameterTrack)?.adapter<GMParameterTrackAdapter>();
                    GMAnimCurve curve = adapter?.getAnimCurve();
                    m_invalidCurveIcon.RequestDisabled = curve == null || curve.channels.Count >= adapter.getAnimCurveChannelCount();
                }
            }
        }

        /// <summary>
        /// Every button state gets the model's track colour at alpha 180, so hovering, pressing or
        /// focusing the swatch never changes its look.
        /// </summary>
        private void UpdateTrackColour()
        {
            if (m_btnTrackColour == null)
            {
                return;
            }
            var realTrackColour = new Colour(m_model.TrackColour);
            realTrackColour.alpha = 180;
            m_btnTrackColour.ContentColour = realTrackColour;
            m_btnTrackColour.Colour_Down = realTrackColour;
            m_btnTrackColour.Colour_Down_Focus = realTrackColour;
            m_btnTrackColour.Colour_Over_Down = realTrackColour;
            m_btnTrackColour.Colour_Over_Down_Focus = realTrackColour;
            m_btnTrackColour.Colour_Over_Up = realTrackColour;
            m_btnTrackColour.Colour_Over_Up_Focus = realTrackColour;
            m_btnTrackColour.Colour_Up = realTrackColour;
            m_btnTrackColour.Colour_Up_Focus = realTrackColour;
        }

        /// <summary>
        /// Any open colour dialog is closed before a new one opens. Live changes and OK write the
        /// colour to the track, and Cancel restores the colour the dialog started with. Alpha is
        /// disabled, so only the colour channels are chosen.
        /// </summary>
        private void OnBtnTrackColourClicked()
        {
            if (m_trackColourDialog != null)
            {
                m_trackColourDialog.Close(eWindowCloseReason.MANUAL);
            }
            m_trackColourDialog = new ColourDialog(null, new Colour(m_model.TrackColour), null);
            m_trackColourDialog.AllowAlphaChannel = false;

            m_trackColourDialog.OnColourChanged.DoEveryTime((Colour colour) =>
            {
                m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(colour);
            });

            m_trackColourDialog.Result.DoEveryTime((ColourDialog.DialogResult _result, Colour _col, Colour _initialColour) =>
            {
                switch (_result)
                {
                    case ColourDialog.DialogResult.OK:
                        m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(_col);
                        break;
                    case ColourDialog.DialogResult.CANCEL:
                        m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(_initialColour);
                        break;
                }
            });

            m_trackColourDialog.OnDestroyed.DoEveryTime(_g =>
            {
                // The comparison matters when an old dialog is destroyed after a new one has
                // replaced it: only the dialog still held in the field clears it.
                if (_g == m_trackColourDialog)
                {
                    m_trackColourDialog = null;
                }
            });
        }
        #endregion

        #region Interface Implementations

        public void UpdateContentWidth(float _width)
        {
            // The width is taken as DPI pixels, so the same value scales with the display.
            MinWidth = GUIMeasurement.DpiPixels(_width);
        }

        public void OnHierarchyRender(TimeSpan _deltatime, rect _contentArea)
        {
           
        }

        /// <summary>
        /// Adds up each non-null container's offset, width and one grid column gap in screen
        /// pixels, converts to DPI pixels and adds 4. For example, containers of 40 and 60 with a
        /// gap of 4 and a conversion of 2 give (44 + 64) / 2 + 4 = 58.
        /// </summary>
        public float GetMinContentWidth()
        {
            float accumulatedWidth = 0;
            float grid_spacing = GUILayout.CalculateValue(DPIPixelToScreenConversion, m_grid.ColumnSpacing);

            foreach (GUIBase container in m_gridContentContainers)
            {
                if (container != null)
                {
                    var relativeRect = container.RelativeContentRect;
                    accumulatedWidth += relativeRect.x + relativeRect.w + grid_spacing;
                }
            }

            return accumulatedWidth / DPIPixelToScreenConversion + 4;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// The tags window opens only when the button reports SELECTED at release.
        /// </summary>
        private void TagsClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((m_btnTags.SysFlags & gui_flag.SELECTED) == 0)
            {
                return;
            }

            ShowTagOptions();
        }

        /// <summary>
        /// At most one tags window is open per row. Initialise may destroy the window, and a
        /// destroyed window is dropped at once. Otherwise it opens at the bottom-right corner of
        /// the tags button, and the field clears when it closes.
        /// </summary>
        private void ShowTagOptions()
        {
            if (m_tagsWindow != null)
            {
                return;
            }
            m_tagsWindow = new TrackTagsWindow();
            m_tagsWindow.Initialise(m_dopesheet.WindowInterface, m_track);
            if (m_tagsWindow.Destroyed)
            {
                //early out if the tags window has been destroyed
                m_tagsWindow = null;
                return;
            }
            m_tagsWindow.ActivateAt(m_btnTags.AbsoluteContentRect.position + m_btnTags.AbsoluteContentRect.dimension, null, calculate_position: true);
            m_tagsWindow.OnDestroyed.DoEveryTime(a => { m_tagsWindow = null; });
        }

        /**
        Invoked when the options button is released. Displays options window.
        */
        private void OptionsClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Like the tags button, only a release while the button is SELECTED opens the window.
            if ((m_btnOptions.SysFlags & gui_flag.SELECTED) == 0)
            {
                return;
            }

            ShowTrackOptions();
        }

        /// <summary>
        /// Works like ShowTagOptions, but the info window is anchored at the bottom-right corner of
        /// the name label.
        /// </summary>
        private void ShowTrackOptions()
        {
            if (m_infoWindow != null)
            {
                return;
            }
            m_infoWindow = new TrackInfoWindow();
            m_infoWindow.Initialise(m_dopesheet.WindowInterface, m_track);
            if (m_infoWindow.Destroyed)
            {
                //early out if the options window has been destroyed
                m_infoWindow = null;
                return;
            }
            m_infoWindow.ActivateAt(m_label.AbsoluteContentRect.position + m_label.AbsoluteContentRect.dimension, null, calculate_position: true);
            m_infoWindow.OnDestroyed.DoEveryTime(a => { m_infoWindow = null; });
        }

        /// <summary>
        /// Called when the track's keys change; refreshes navigation, rebuilds or refills the
        /// editor, and updates the preview icon.
        /// </summary>
        public void OnKeyframesUpdated()
        {
            UpdateKeyNav();
            UpdateKeyEditor();
            UpdatePreviewIcon();
        }

        /// <summary>
        /// A change of key selection changes the position the editor reads from, so only the values
        /// are refreshed.
        /// </summary>
        public void OnKeySelected()
        {
            UpdateKeyEditorValues();
        }

        /// <summary>
        /// Reads the current channel count and rebuilds the fields only when it differs from the
        /// field count. When a parameter adapter exists, every field is deactivated while the track
        /// has a LockedModifier. The values are then refreshed.
        /// </summary>
        private void UpdateKeyEditor()
        {
            if (m_editorType == eEditorType.None)
            {
                return;
            }

            m_keyEditorMaxChannels = m_track.adapter<GMTrackAdapter>().getKeyChannelCount();
            if (m_keyEditorMaxChannels != m_keyEditorChannelFields.Count)
            {
                UpdateKeyEditorChannelFields();
            }

            GMParameterTrackAdapter adapter = m_track.adapter<GMParameterTrackAdapter>();
            if(adapter != null)
            {
                bool isLocked = adapter.hasModifier<LockedModifier>();
                for(int i = 0; i < m_keyEditorChannelFields.Count; i++)
                {
                    m_keyEditorChannelFields[i].Deactivated = isLocked;
                }
            }
            UpdateKeyEditorValues();
        }

        /// <summary>
        /// Fills each field with the track's value at the head, or at the last selected key when a
        /// selection exists that contains no anim-curve keys. The ignore flag is held for the whole
        /// loop so the writes are not treated as edits. Dependents are updated at the head position
        /// even when a selected key supplied the values.
        /// </summary>
        private void UpdateKeyEditorValues()
        {
            if (m_editorType == eEditorType.None)
            {
                return;
            }

            if (m_keyEditorIgnoreChange)
            {
                return;
            }

            if (m_keyEditorChannelFields.Count == 0)
            {
                return;
            }

            float headPos = m_dopesheet.HeadPin.Key;
            bool isKeySelection = m_model.SelectedKeys.Count != 0 && !m_model.SelectedKeys.Any(i => i is AnimCurveDopeKey);
            if (isKeySelection)
            {
                headPos = m_model.SelectedKeys[m_model.SelectedKeys.Count - 1].Key;
            }

            m_keyEditorIgnoreChange = true;
            for (int i = 0; i < m_keyEditorChannelFields.Count; i++)
            {
                SequenceDopeSheetHierarchyItemChannelField keyEditorChannelField = m_keyEditorChannelFields[i];
                if (keyEditorChannelField != null)
                {
                    object val = m_track.adapter<GMTrackAdapter>().evalValue(i, headPos, m_dopesheet.Sequence.length, GetDefaultEvalValue(i));
                    keyEditorChannelField.FieldValue = val;
                    // Fields act in record mode while the dope sheet records or while keys are
                    // selected, since in both cases edits go straight into keyframes.
                    keyEditorChannelField.AutoRecord = (m_dopesheet.AutoRecord || isKeySelection);
                    m_track.adapter<GMTrackAdapter>().updateHeadPinDependents(i, m_dopesheet.HeadPin.Key, m_dopesheet.Sequence.length, GetDefaultEvalValue(i));
                }
            }
            m_keyEditorIgnoreChange = false;
            return;

        }

        /// <summary>
        /// Prefers the field's own default for a channel that has a field. Otherwise it falls back
        /// to a typed neutral value, so a Number channel gives 0f and a Colour channel gives white.
        /// </summary>
        private object GetDefaultEvalValue(int _channel)
        {
            if(_channel >= 0 && _channel < m_keyEditorChannelFields.Count)
            { 
                return m_keyEditorChannelFields[_channel].FieldValueDefault;
            }

            switch(m_editorType)
            {
                case eEditorType.Bool:
                    return false;
                case eEditorType.Number:
                    return (float)0;
                case eEditorType.Colour:
                    return Colour.White;
                case eEditorType.String:
                    return string.Empty;
                default:
                    return new object();
            }
        }

        /// <summary>
        /// Ignored while values are being loaded. With selected keys, each key gets this channel's
        /// new value, and every other channel gets either the same value when the link button is
        /// pressed or its field's current value. Auto-record does the same at the head position.
        /// Otherwise the change stays pending and only the field's delta is reported to the dope
        /// sheet.
        /// </summary>
        private void OnKeyEditorChannelFieldChanged(object _value, SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            if (m_keyEditorIgnoreChange)
            {
                return;
            }

            m_keyEditorChangeDetected = true;
            float headPos = m_dopesheet.HeadPin.Key;

            GMTrackAdapter adapter = m_track.adapter<GMTrackAdapter>();

            if (m_model.SelectedKeys.Count != 0 && !m_model.SelectedKeys.Any(i => i is AnimCurveDopeKey))
            {
                List<float> keysep = new List<float>(m_model.SelectedKeys.Count);
                for (int i = 0; i < m_model.SelectedKeys.Count; i++)
                {
                    float pos = m_model.SelectedKeys[i].Key;
                    UpdateKeyValueAtPosition(pos, _value, _channel);

                    for (int j = 0; j < m_keyEditorMaxChannels; j++)
                    {
                        if (j != _channel)
                        {
                            object val = null;
                            if (m_keyEditorBtnLink != null && m_keyEditorBtnLink.Pressed && KeyEditorValueLinkable)
                            {
                                val = _value;
                            }
                            else
                            {
                                val = m_keyEditorChannelFields[j].FieldValue;
                            }
                            UpdateKeyValueAtPosition(pos, val, j);
                        }
                    }
                }
            }
            else
            {
                if (m_dopesheet.AutoRecord)
                {
                    UpdateKeyValueAtPosition(headPos, _value, _channel);

                    for (int i = 0; i < m_keyEditorMaxChannels; i++)
                    {
                        if (i != _channel)
                        {
                            object val = null;
                            if (m_keyEditorBtnLink != null && m_keyEditorBtnLink.Pressed && KeyEditorValueLinkable)
                            {
                                val = _value;
                            }
                            else
                            {
                                val = m_keyEditorChannelFields[i].FieldValue;
                            }
                            UpdateKeyValueAtPosition(headPos, val, i);
                        }
                    }
                }
                else
                {

                    ResourceBase track = m_dopesheet.TrackParameterDeltasUpdated(m_track, _channel, _field.FieldValueDelta);

                }
            }

            // With linking on, the edited channel's delta and value are copied into every other
            // field, so all channels show the same value.
            if (m_keyEditorValueLinkable && m_keyEditorValuesLinked)
            {
                for (int i = 0; i < m_keyEditorMaxChannels; i++)
                {
                    if (i != _channel)
                    {
                        m_keyEditorChannelFields[i].FieldValueDelta = m_keyEditorChannelFields[_channel].FieldValueDelta;
                        m_keyEditorChannelFields[i].FieldValue = m_keyEditorChannelFields[_channel].FieldValue;
                    }
                }
            }
        }

        /// <summary>
        /// Each edit session opens one undo action on the track, so all the writes made while the
        /// field is being edited undo together.
        /// </summary>
        private void OnKeyEditorChannelFieldBeganEditing(SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            m_keyEditorChangeDetected = false;
            m_keyEditorUndoAction = UndoManager.StartUndoableAction("Edit field", m_track, m_dopesheet.Owner);
        }

        /// <summary>
        /// An edit that changed something is committed; one that changed nothing is cancelled, so
        /// no empty undo entry is left. The state is then reset for the next session.
        /// </summary>
        private void OnKeyEditorChannelFieldFinishedEditing(SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            if (m_keyEditorUndoAction == Guid.Empty)
            {
                return;
            }
            UndoManager.SetContext(m_dopesheet?.Owner);
            if (m_keyEditorChangeDetected)
            {
                UndoManager.EndUndoableAction(m_keyEditorUndoAction);
            }
            else
            {
                UndoManager.CancelUndoableAction(m_keyEditorUndoAction);
            }

            m_keyEditorChangeDetected = false;
            m_keyEditorUndoAction = Guid.Empty;
        }

        /// <summary>
        /// A track with an anim curve only receives a curve point. An existing key at the position
        /// is overwritten with its stretch, length and disabled flag kept, and the head is snapped
        /// to it when no keys are selected. Otherwise a new key is created at the position.
        /// </summary>
        private void UpdateKeyValueAtPosition(float _pos, object _value, int _channel)
        {
            GMParameterTrackAdapter adapter = m_track.adapter<GMParameterTrackAdapter>();

            if (adapter.hasAnimCurve())
            {
                adapter.setAnimCurvePoint(_pos, _channel, _value);
                return;
            }

            IKeyframe key = adapter.getThisOrNullKeyframe(_pos);

            if (key != null)
            {
                if(m_model.SelectedKeys.Count == 0)
                {
                    m_dopesheet.HeadPin.Key = key.Key;
                }
                adapter.evalValue(_channel, key.Key, m_dopesheet.Sequence.length, GetDefaultEvalValue(_channel));
                adapter.setKeyframeAndUpdateCreationStatus(key.Key, _channel, _value, key.Stretch, key.Length, key.Disabled);

            }
            else
            {
                adapter.evalValue(_channel, _pos, m_dopesheet.Sequence.length, GetDefaultEvalValue(_channel));

                adapter.setKeyframeAndUpdateCreationStatus(_pos, _channel, _value);

                key = adapter.getThisOrNullKeyframe(_pos);
            }
        }

        /// <summary>
        /// Clears every field's pending delta, tells the dope sheet each channel has no delta, then
        /// turns the modified markers off.
        /// </summary>
        public void ResetTrackDeltas()
        {
            if (m_keyEditorChannelFields != null && m_keyEditorChannelFields.Count != 0)
            {
                for(int i = 0; i < m_keyEditorMaxChannels; i ++)
                {
                    m_keyEditorChannelFields[i].FieldValueDelta = null;
                    ResourceBase track = m_dopesheet.TrackParameterDeltasUpdated(m_track, i, null);
                }
            }

            UpdateModifiedStatus(false);
        }

        /// <summary>
        /// Channels outside the built fields are ignored; otherwise the delta is stored and the
        /// modified markers are recomputed.
        /// </summary>
        public void UpdateKeyEditorDelta(int _channel, object _value)
        {
            if (_channel < 0 || _channel >= m_keyEditorChannelFields.Count)
            {
                return;
            }
            m_keyEditorChannelFields[_channel].FieldValueDelta = _value;
            UpdateModifiedStatus(HasModifiedFields());
        }

        /// <summary>
        /// Shows or hides the edited marker and swaps the label style. For example, a label style
        /// "label" becomes "label_delta" while unsaved. Navigation is refreshed so the key icon
        /// gains or loses its delta style, and the parent track's row is told to recompute its own
        /// status.
        /// </summary>
        public void UpdateModifiedStatus(bool _unsaved)
        {
            if(m_modifiedLabel != null)
            {
                m_modifiedLabel.AllowRender = _unsaved;
            }
            if(m_label != null)
            {
                m_label.StyleName = m_labelStyle + (_unsaved ? "_delta" : "");
            }

            UpdateKeyNav();
            if(m_track.parentTrack != null)
            {
                m_hierarchy.UpdateTrackModifiedStatus(m_track.parentTrack);
            }
        }

        /// <summary>
        /// Returns true as soon as one field reports modifications, and false when no fields are
        /// built.
        /// </summary>
        public bool HasModifiedFields()
        {
            if (m_keyEditorChannelFields == null || m_keyEditorChannelFields.Count == 0)
            {
                return false;
            }
            bool ret = false;
            foreach ( SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                if (field.HasModifications())
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null for a channel with no field; otherwise the field's final value, which
        /// includes any pending delta the field combines in.
        /// </summary>
        public object GetKeyEditorCurrentValue(int _channel)
        {
            if (_channel < 0 || _channel >= m_keyEditorChannelFields.Count)
            {
                return null;
            }
            return m_keyEditorChannelFields[_channel].FieldValueFinal;
        }

        /// <summary>
        /// Non-parameter tracks get the whole navigation group disabled. The key icon uses its
        /// enabled style when a track key exists at the head on a curve-less track, or when a curve
        /// point exists there, and gains a "_delta" suffix while fields hold pending deltas. Prev
        /// and next are deactivated when the track is locked, has no key store, or has at most one
        /// key and no curve.
        /// </summary>
        private void UpdateKeyNav()
        {
            if(m_trackKeyNavContainer == null)
            {
                return;
            }

            GMParameterTrackAdapter adapter = m_model.Resource.adapter<GMParameterTrackAdapter>();

            if(adapter == null || adapter.isParameterTrack == false)
            {
                m_trackKeyNavContainer.RequestDisabled = true;
                return;
            }
            m_trackKeyNavContainer.RequestDisabled = false;
            bool hasAnimCurve = adapter.hasAnimCurve();

            bool locked = adapter.hasModifier<LockedModifier>();

            float headPos = m_dopesheet.HeadPin.Key;
            if (m_trackKeyNavIcon != null)
            {
                bool existing = (!hasAnimCurve && adapter.keyExistsInPosition(headPos, true)) || adapter.hasAnyAnimCurvePointAtPosition(headPos);

                if (existing)
                {
                    m_trackKeyNavIcon.StyleName = "dope_sheet_track_hierarchy_keynav_icon";
                    m_trackKeyNavIcon.ToolTipLocalisationCaption = "SequenceHierarchy_Tooltip_KeyToggleOff";
                }
                else
                {
                    m_trackKeyNavIcon.StyleName = "dope_sheet_track_hierarchy_keynav_icon_disabled";
                    m_trackKeyNavIcon.ToolTipLocalisationCaption = "SequenceHierarchy_Tooltip_KeyToggleOn";
                }

                if(HasModifiedFields())
                {
                    m_trackKeyNavIcon.StyleName += "_delta";
                }
            }

            IReadOnlyList<IKeyframe> keys = adapter.getKeyframeStore()?.GetKeyframes();

            bool disabledNavButtons = locked || keys == null || (keys.Count <= 1 && !hasAnimCurve);

            if(m_trackKeyNavPrev != null)
            {
                m_trackKeyNavPrev.Deactivated = disabledNavButtons;
            }
            if(m_trackKeyNavNext != null)
            {
                m_trackKeyNavNext.Deactivated = disabledNavButtons;
            }
        }


        /// <summary>
        /// The icon's parent is remembered and the icon counted toward the width before its content
        /// is set.
        /// </summary>
        private void InitTrackPreviewIcon()
        {
            m_trackIcon = FindGadget<Image>("image_resource_icon");
            if (m_trackIcon == null)
            {
                return;
            }

            m_trackIconParent = m_trackIcon.parent;
            m_gridContentContainers.Add(m_trackIcon);

            UpdatePreviewIcon();
        }

        /// <summary>
        /// The icon is detached when there is no track or no preview path. Otherwise the watch
        /// moves to the track's current default resource if it changed, the icon is reattached, and
        /// the style is chosen by whether the path resolved to a font icon or a bitmap.
        /// </summary>
        private void UpdatePreviewIcon()
        {
            if(m_trackIcon == null)
            {
                return;
            }

            GMBaseTrack track = Model.Resource;

            if(track == null)
            {
                ToggleTrackPreviewIcon(false);
                return;
            }

            string iconPath = track.adapter<GMTrackAdapter>().getPreviewIcon();
            if(string.IsNullOrEmpty(iconPath))
            {
                ToggleTrackPreviewIcon(false);
                return;
            }

            ResourceBase defaultResource = track.getDefaultResource();
            if(defaultResource != m_trackIconResource)
            {
                m_trackIconResource?.StopWatchingForChange(OnTrackIconResourceChanged);
                m_trackIconResource = defaultResource;
                m_trackIconResource?.StartWatchingForChange(OnTrackIconResourceChanged);
            }

            ToggleTrackPreviewIcon(true);
            m_trackIcon.FontImagePath = iconPath;
            m_trackIcon.StyleName = m_trackIcon.FontIcon != null ? "font_icon_colour" : "bitmap_icon_colour";
        }

        private void OnTrackIconResourceChanged(object _sender, string _propertyName)
        {
            // Only changes to a property whose name ends in "iconPath" update the icon; every
            // other resource change is ignored.
            if(m_trackIconResource == null || _propertyName.EndsWith("iconPath") == false)
            {
                return;
            }

            ToggleTrackPreviewIcon(true);
            m_trackIcon.FontImagePath = m_trackIconResource.adapter<IDEResourceAdapter>().iconPath;
            m_trackIcon.StyleName = m_trackIcon.FontIcon != null ? "font_icon_colour" : "bitmap_icon_colour";
        }

        /// <summary>
        /// Reinserts the icon as the first child of its remembered parent, or detaches it, and in
        /// both cases asks the parent to render again.
        /// </summary>
        private void ToggleTrackPreviewIcon(bool _enable)
        {
            if(m_trackIcon == null || m_trackIconParent == null)
            {
                return;
            }

            if(_enable && m_trackIcon.parent != m_trackIconParent)
            {
                m_trackIconParent.AddChildGadget(m_trackIcon, 0);
            }
            else if(_enable == false && m_trackIcon.parent != null)
            {
                m_trackIcon.RemoveFromParent();
            }

            m_trackIconParent.RequireRender = true;
        }


        /// <summary>
        /// Called for every row when a link drag starts. The sender's own row resets the shared
        /// target. Rows that may link with the sender start tracking mouse moves over their
        /// checkbox and show the awaiting style. The handler is removed before it is added, so
        /// starting twice does not register it twice.
        /// </summary>
        public void StartTrackLinking(SequenceTrackModel _sender)
        {
            if(_sender == Model)
            {
                m_linkTarget = null;
                return;
            }

            if(m_model.CanLinkWithOtherTrack(_sender) == false)
            {
                return;
            }

            if (m_linkCheckbox != null)
            {
                m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
                m_linkCheckbox.OnMouseMove.DoEveryTime(SetAsLinkTarget);
                m_linkCheckbox.CheckBoxStyle = "track_link_checkbox_awaiting_link";
            }

        }

        /// <summary>
        /// Makes this row the shared link target while the mouse is inside the checkbox's
        /// rectangle.
        /// </summary>
        private void SetAsLinkTarget(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_linkTarget != Model && m_linkCheckbox != null && m_linkCheckbox.RelativeContentRect.Contains(_mousex, _mousey))
            {
                m_linkTarget = Model;
            }
        }

        /// <summary>
        /// Restores the normal checkbox style and stops tracking mouse moves, leaving the shared
        /// target unchanged.
        /// </summary>
        public void AbortTrackLinking()
        {
            if (m_linkCheckbox != null)
            {
                m_linkCheckbox.CheckBoxStyle = "track_link_checkbox";
                m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
            }
        }

        /// <summary>
        /// Every row restores its checkbox, but only the sender's row changes its track. A null
        /// target, or the sender itself, removes the LinkModifier. Any other target that the model
        /// allows is stored as the modifier's destination track. Both changes are undoable actions
        /// on the track.
        /// </summary>
        public void CompleteTrackLinking(SequenceTrackModel _sender, SequenceTrackModel _target)
        {
            if (m_linkCheckbox != null)
            {
                m_linkCheckbox.CheckBoxStyle = "track_link_checkbox";
                m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
            }

            if(_sender != Model)
            {
                return;
            }

            //CompleteTrackLink callback always takes two args - this track and target track which is used as
            //the dependent if we are linking.
            //If the node is over the dependent group of a node, we can still get this command by dragging to the additional
            //subnode areas. So a seperate branch must exist here for both target == null and target == this

            if (_target == null || _target == Model)
            {
                UndoManager.DoUndoableAction("Remove link tag", m_track, () => 
                {
                    m_track.adapter<GMTrackAdapter>().removeModifier<LinkModifier>();
                });
                return;
            }

            if(m_model.CanLinkWithOtherTrack(_target) == false)
            {
                return;
            }

            var linkTag = new LinkModifier();
            linkTag.DestinationId = _target.Track;

            UndoManager.DoUndoableAction("Set link tag", m_track, () => 
            {
                m_track.adapter<GMTrackAdapter>().setModifier<LinkModifier>(linkTag);
            });

        }

        public void EditTrackName()
        {
            DisplayRenamePrompt();
        }

        public void ShowProperties()
        {
            // Opens the tooltip of the options button, if the layout has one.
            m_btnOptions?.ActivateToolTip();
        }

        #endregion

        #region Event Handlers

        private void HierarchyItem_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The context menu opens only when the release happens while the mouse is over this
            // row.
            if ((SysFlags & gui_flag.MOUSE_OVER) != 0)
            {
                m_dopesheet.Hierarchy.ShowContextMenu(this);
            }
        }

        /// <summary>
        /// The first supported type wins, in the order Bool, Real, String, Colour, AudioEffect. For
        /// example, a track supporting both RealKeyframe and ColourKeyframe gets the Number editor.
        /// </summary>
        private eEditorType GetEditorType()
        {
            GMTrackAdapter adapter = m_track.adapter<GMTrackAdapter>();
            if (adapter.supportsKeyframe(typeof(BoolKeyframe)))
            {
                return eEditorType.Bool;
            }
            if (adapter.supportsKeyframe(typeof(RealKeyframe)))
            {
                return eEditorType.Number;
            }
            if (adapter.supportsKeyframe(typeof(StringKeyframe)))
            {
                return eEditorType.String;
            }
            if (adapter.supportsKeyframe(typeof(ColourKeyframe)))
            {
                return eEditorType.Colour;
            }
            if (adapter.supportsKeyframe(typeof(AudioEffectKeyframe)))
            {
                return eEditorType.AudioEffect;
            }

            return eEditorType.None;

        }

        #endregion

        /// <summary>
        /// The model and dope sheet outlive this row, so the handlers on them are removed. The icon
        /// is destroyed explicitly because it may be detached from the gadget tree at this point
        /// and would then not be reached by the base destroy.
        /// </summary>
        public override void Destroy()
        {
            OnMouseUp.Remove(HierarchyItem_MouseUp);
            m_model.PropertyChanged.Remove(TrackModel_PropertyChanged);
            m_dopesheet.HeadPin.PropertyChanged.Remove(DopeSheet_HeadPinPropertyChanged);
            m_dopesheet.OnAutoRecordChanged.Remove(DopeSheet_AutoRecordChanged);

            if(m_trackIconResource != null)
            {
                m_trackIconResource?.StopWatchingForChange(OnTrackIconResourceChanged);
            }

            if (m_trackIcon != null && m_trackIcon.Destroyed == false)
            {
                m_trackIcon.Destroy();
            }

            base.Destroy();
        }

        #region IGadget Members

        public void Load(XmlElement _node)
        {
            // Loading, layout adding and saving are all delegated to the layout manager's basic
            // helpers, typed to this gadget.
            LayoutManager.BasicLoad<SequenceDopeSheetHierarchyItem>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout<SequenceDopeSheetHierarchyItem>(this, _node, _layout, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion //IGadget Members

        #region Private Members
        /// <summary>
        /// The kinds of inline key editor; None means the track has no inline editor and no channel
        /// fields.
        /// </summary>
        private enum eEditorType
        {
            None,
            Number,
            String,
            Bool,
            Colour,
            AudioEffect
        }



        #endregion //Private Members
    }
}
