/*
 * Builds and runs one row of the sequence dope sheet's track hierarchy. It loads the
 * "TrackHierarchy" layout, finds its named child gadgets and wires buttons for track colour,
 * visibility, lock, tags, options, linking, adding parameters and stepping between keys. For
 * tracks whose keyframe type can be edited, it creates one inline field per key channel. Field
 * edits go into keyframes or anim curve points at the selected keys or the head pin, or are kept
 * as pending deltas when auto record is off and no key is selected. Head pin moves, track model
 * property changes and keyframe updates refresh the fields, the key navigation buttons and the
 * icons. A static link target is shared by every row while a link is dragged from one row's
 * checkbox to another.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.Plugins;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Implements IGadget so the layout manager can load, extend and save the row through the
    /// Basic* helpers at the end of the class.
    /// </summary>
    public class SequenceDopeSheetHierarchyItem : GUIBase, IGadget
    {
        /// <summary>
        /// Static, so it is shared by all rows during a link drag. SetAsLinkTarget sets it when the
        /// mouse moves over a row that is awaiting a link. StartTrackLinking clears it on the
        /// sending row. The link checkbox's mouse-up handler reads it and passes it to
        /// OnCompleteTrackLink.
        /// </summary>
        private static SequenceTrackModel m_linkTarget;

        protected readonly IWindowInterface WindowInterface;

        private readonly SequenceDopeSheet m_dopesheet;
        private readonly SequenceDopeSheetHierarchy m_hierarchy;
        protected SequenceTrackModel m_model;
        protected GMBaseTrack m_track;

        /// <summary>
        /// Chosen once in the constructor by GetEditorType; None removes the inline key editor
        /// entirely.
        /// </summary>
        private enum eEditorType { None, Number, String, Bool, Colour, AudioEffect };
        private eEditorType m_editorType;
        /// <summary>
        /// First builtin parameter for the track, or null when there are none. It is handed to
        /// every channel field that is created.
        /// </summary>
        private SequenceParameter m_parameter;

        private TrackInfoWindow m_infoWindow;
        private TrackTagsWindow m_tagsWindow;
        private ColourDialog m_trackColourDialog;

        private GUIBase m_btnOptions;
        private GUIBase m_btnTags;
        private CheckBox m_linkCheckbox;

        private Grid m_grid;
        /// <summary>
        /// Gadgets whose widths count towards the row width. FindGadget results are added even when
        /// null, so every consumer skips null entries.
        /// </summary>
        private List<GUIBase> m_gridContentContainers;
        private Label m_label;
        private Label m_modifiedLabel;

        private Button m_btnTrackColour;
        private ToggleButton m_btnFocus;
        private ToggleButton m_btnVisible;
        private ToggleButton m_btnLocked;
        private ToggleButton m_btnTag;

        private GUIBase m_trackKeyNavContainer;
        private Button m_trackKeyNavIcon;
        private Button m_trackKeyNavPrev;
        private Button m_trackKeyNavNext;

        private Image m_trackIcon;
        private ResourceBase m_trackIconResource;
        private GUIBase m_trackIconParent;

        private GUIBase m_addParamContainer;
        private Button m_btnAddParam;

        private GUIBase m_keyEditorContainer;
        private Button m_keyEditorBtnLink;
        private Label m_keyEditorLabelUnits;
        private StackPanel m_keyEditorChannelContainer;
        /// <summary>
        /// Separators are placed between fields, so there is one fewer separator than fields. Both
        /// lists are cleared and rebuilt together.
        /// </summary>
        private List<Label> m_keyEditorChannelSeparators;
        private List<SequenceDopeSheetHierarchyItemChannelField> m_keyEditorChannelFields;
        /// <summary>
        /// Set while UpdateKeyEditorValues writes values from the track into the fields. This stops
        /// OnKeyEditorChannelFieldChanged from writing those same values back into keys, and it
        /// also makes UpdateKeyEditorValues return at once if it is re-entered.
        /// </summary>
        private bool m_keyEditorIgnoreChange;
        /// <summary>
        /// Together with the undo GUID, this spans one editing session of a field. It is reset when
        /// editing begins, set by any change, and decides at the end whether the undo action is
        /// kept or cancelled.
        /// </summary>
        private bool m_keyEditorChangeDetected;
        /// <summary>
        /// Guid.Empty means no undo action is open. When finishing an edit without an open action,
        /// nothing is done.
        /// </summary>
        private Guid m_keyEditorUndoAction = Guid.Empty;

        public SequenceTrackModel Model => m_model;

        public CheckBox LinkCheckbox => m_linkCheckbox;

        public ToggleButton ButtonVisible => m_btnVisible;

        public ToggleButton ButtonLocked => m_btnLocked;

        /// <summary>
        /// When a parent exists at set time, the style is applied to the parent gadget rather than
        /// to this row.
        /// </summary>
        private string m_nodeStyle;
        [CSS("node_style", "parent tree view node style", eCSSMode.Style)]
        public string NodeStyle
        {
            get => m_nodeStyle;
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

        [CSS("separator_colour", "separator colour", eCSSMode.Style)]
        public Colour SeparatorColour { get; set; }

        [CSS("bg_colour", "background colour", eCSSMode.Style)]
        public Colour BgColour { get; set; }

        [CSS("selected_colour", "selected background colour", eCSSMode.Style)]
        public Colour SelectionColour { get; set; }

        private string m_keyEditorLinkStyle;
        [CSS("key_editor_link_style", "inline key editor link button style", eCSSMode.Style)]
        public string KeyEditorLinkStyle
        {
            get => m_keyEditorLinkStyle;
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

        private string m_keyEditorLabelSeparatorStyle;
        [CSS("key_editor_separator_style", "inline key editor separator label style", eCSSMode.Style)]
        public string KeyEditorSeparatorStyle
        {
            get => m_keyEditorLabelSeparatorStyle;
            set
            {
                if (m_keyEditorLabelSeparatorStyle == value)
                {
                    return;
                }
                m_keyEditorLabelSeparatorStyle = value;
                // Restyles only the separators that exist now. Separators built later read the
                // property in UpdateKeyEditorChannelFields.
                foreach (Label label in m_keyEditorChannelSeparators)
                {
                    if (label != null)
                    {
                        label.StyleName = m_keyEditorLabelSeparatorStyle;
                    }
                }
            }
        }

        private string m_keyEditorChannelFieldStyle;
        [CSS("key_editor_channel_field_style", "inline key editor channel value field/editor style", eCSSMode.Style)]
        public string KeyEditorChannelFieldStyle
        {
            get => m_keyEditorChannelFieldStyle;
            set
            {
                if (m_keyEditorChannelFieldStyle == value)
                {
                    return;
                }
                m_keyEditorChannelFieldStyle = value;
                // Restyles existing fields only. New fields pick up the style when they are
                // created.
                foreach (SequenceDopeSheetHierarchyItemChannelField @field in m_keyEditorChannelFields)
                {
                    if (@field != null)
                    {
                        @field.FieldStyle = m_keyEditorChannelFieldStyle;
                    }
                }
            }
        }

        private string m_keyEditorUnitLabelStyle;
        [CSS("key_editor_unit_label_style", "inline key editor unit label style", eCSSMode.Style)]
        public string KeyEditorUnitLabelStyle
        {
            get => m_keyEditorUnitLabelStyle;
            set
            {
                if (m_keyEditorUnitLabelStyle == value)
                {
                    return;
                }
                m_keyEditorUnitLabelStyle = value;
                // Before InitKeyEditor has found the units label, only the field is stored.
                // InitKeyEditor applies the value later if it is non-empty.
                if (m_keyEditorLabelUnits != null)
                {
                    m_keyEditorLabelUnits.StyleName = m_keyEditorUnitLabelStyle;
                }
            }
        }

        private float m_keyEditorValueMultiplier;
        [CSS("key_editor_value_multiplier", "key editor channel value multiplier", eCSSMode.Style)]
        public float KeyEditorValueMultiplier
        {
            get => m_keyEditorValueMultiplier;
            set
            {
                if (m_keyEditorValueMultiplier == value)
                {
                    return;
                }
                m_keyEditorValueMultiplier = value;
                // Only numeric fields take a multiplier; fields of other types are skipped.
                foreach (SequenceDopeSheetHierarchyItemChannelNumericField @field in m_keyEditorChannelFields.OfType<SequenceDopeSheetHierarchyItemChannelNumericField>())
                {
                    // Audio effect fields receive the multiplier only at construction, so changing
                    // it here reaches numeric fields alone.
                    if (@field != null)
                    {
                        @field.Multiplier = m_keyEditorValueMultiplier;
                    }
                }
                // Re-reads the values from the track so that the fields show them under the new
                // multiplier.
                UpdateKeyEditorValues();
            }
        }

        private bool m_keyEditorValueLinkable;
        /// <summary>
        /// Gates both the link button (UpdateKeyEditorLinked) and the copying of a value across
        /// channels in OnKeyEditorChannelFieldChanged.
        /// </summary>
        [CSS("key_editor_value_linkable", "if set to true the channel values can be linked when edited", eCSSMode.Style)]
        public bool KeyEditorValueLinkable
        {
            get => m_keyEditorValueLinkable;
            set
            {
                if (m_keyEditorValueLinkable == value)
                {
                    return;
                }
                m_keyEditorValueLinkable = value;
            }
        }

        private int m_keyEditorValueDecimalPlaces;
        [CSS("key_editor_value_decimal_places", "Number of decimal places to show in key editor channel values", eCSSMode.Style)]
        public int KeyEditorValueDecimalPlaces
        {
            get => m_keyEditorValueDecimalPlaces;
            set
            {
                if (m_keyEditorValueDecimalPlaces == value)
                {
                    return;
                }
                m_keyEditorValueDecimalPlaces = value;
                foreach (SequenceDopeSheetHierarchyItemChannelNumericField @field in m_keyEditorChannelFields.OfType<SequenceDopeSheetHierarchyItemChannelNumericField>())
                {
                    if (@field != null)
                    {
                        @field.DecimalsDisplayed = m_keyEditorValueDecimalPlaces;
                    }
                }
                // Re-reads the values so that they are redisplayed with the new precision.
                UpdateKeyEditorValues();
            }
        }

        /// <summary>
        /// Channel count reported by the track adapter. It starts at 1 until UpdateKeyEditor runs.
        /// Loops over the fields by this count expect one field per channel.
        /// </summary>
        private int m_keyEditorMaxChannels;
        /// <summary>
        /// Base label style captured in Init. UpdateModifiedStatus appends "_delta" to this saved
        /// value, so repeated calls never stack suffixes.
        /// </summary>
        private string m_labelStyle;
        private bool m_keyEditorValuesLinked;
        /// <summary>
        /// Never created in this class. When it is set, a Keyframes change enables it only if the
        /// parameter track has an external anim curve.
        /// </summary>
        internal GUIBase m_sharedCurveIcon;
        /// <summary>
        /// Created in Init for parameter tracks only, next to the disabled lock button.
        /// </summary>
        internal GUIBase m_invalidCurveIcon;

        /// <summary>
        /// Order matters here. The defaults and m_editorType must be set before Init, because
        /// InitKeyEditor and UpdateKeyEditorChannelFields read them to decide whether to build
        /// fields and how many.
        /// </summary>
        public SequenceDopeSheetHierarchyItem(SequenceTrackModel _model, SequenceDopeSheet _dopeSheet)
        {
            WindowInterface = _dopeSheet.WindowInterface;
            m_dopesheet = _dopeSheet;
            m_model = _model;
            m_track = _model.Track;
            m_hierarchy = (SequenceDopeSheetHierarchy)_dopeSheet.Hierarchy;

            m_gridContentContainers = new List<GUIBase>();
            m_keyEditorChannelFields = new List<SequenceDopeSheetHierarchyItemChannelField>();
            m_keyEditorChannelSeparators = new List<Label>();
            m_keyEditorMaxChannels = 1;
            m_keyEditorValueMultiplier = 1f;
            m_keyEditorValueDecimalPlaces = 2;
            m_keyEditorValueLinkable = false;
            m_keyEditorValuesLinked = false;
            StyleName = "sequence_dope_sheet_hierarchy_item";
            HandleMouseEvents = false;

            // Layout, render and mouse handlers are attached to this gadget. The model, head pin
            // and auto record handlers are attached to objects that outlive the row, so Destroy
            // removes them.
            OnMouseUp.DoEveryTime(HierarchyItem_MouseUp);
            OnPostLayoutUpdate.DoEveryTime(OnLayoutUpdated);
            OnRender.DoEveryTime(OnHierarchyRender);

            m_model.PropertyChanged.DoEveryTime(TrackModel_PropertyChanged);
            m_dopesheet.HeadPin.PropertyChanged.DoEveryTime(DopeSheet_HeadPinPropertyChanged);
            m_dopesheet.OnAutoRecordChanged.DoEveryTime(DopeSheet_AutoRecordChanged);

            // Only the first builtin parameter is used. An empty list leaves m_parameter null
            // instead of throwing.
            List<SequenceParameter> builtinParams = SequenceExtensionManager.GetBuiltinParametersForTrack(m_track).ToList();
            m_parameter = builtinParams.Count == 0 ? null : builtinParams[0];
            m_editorType = GetEditorType();

            Init();
        }

        /// <summary>
        /// Gives the name label whatever width the other grid containers leave, less a 3 px margin
        /// and clamped at 0. For example, a 300 px content area with containers totalling 220 px (x
        /// plus width) gives the label 77 px. The label is resized, and the parent asked to
        /// re-layout this row, only when the width actually changes.
        /// </summary>
        public void UpdateLabelSize(rect _contentArea)
        {
            if (m_label == null)
            {
                return;
            }

            float totalWidth = 0f;
            foreach (GUIBase container in m_gridContentContainers)
            {
                if (container == null || container == m_label)
                {
                    continue;
                }
                totalWidth += container.RelativeContentRect.w + container.RelativeContentRect.x;
            }

            float remainingSpace = Math.Max(0, _contentArea.w - totalWidth - 3f);
            if (remainingSpace != m_label.Width.value)
            {
                m_label.Resize(m_label.Content, new GUIAlignmentInput(remainingSpace, eGUIAlignmentMode.Pixel, false), new GUIAlignmentInput(m_label.RelativeContentRect.h, eGUIAlignmentMode.Pixel, false));
                parent?.EarlyUpdateChildGadget(this);
            }
        }

        /// <summary>
        /// Runs after every layout pass. It lets each channel field lay itself out and refreshes
        /// the tooltip. Through UpdateToolTip, this is also where a pending rename prompt first
        /// appears.
        /// </summary>
        public void OnLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            foreach (SequenceDopeSheetHierarchyItemChannelField channelField in m_keyEditorChannelFields)
            {
                channelField.UpdateLayout();
            }

            UpdateToolTip();
        }

        /// <summary>
        /// Renaming is refused for builtin tracks and for tracks whose adapter has allowRename set
        /// to false. Otherwise the label switches to in-place editing.
        /// </summary>
        public void DisplayRenamePrompt()
        {
            if (m_label != null)
            {
                // first check that this track can be renamed
                if (m_track?.builtinName != eBuiltinTrack.UserDefined)
                {
                    // builtin tracks can never be renamed
                    return;
                }

                if (m_track?.adapter<GMTrackAdapter>().allowRename == false)
                {
                    // track has been marked as non-renamable
                    return;
                }

                m_label.EditLabelInPlace();
                if (m_label.EditBox is TextBox textBox)
                {
                    // The starting text is captured so that confirming without a change records no
                    // undo step.
                    string original = textBox.Text;
                    textBox.OnInputComplete.DoEveryTime(_output =>
                    {
                        if (_output != original)
                        {
                            // When the dope sheet's owner provides an IDE, it becomes the undo
                            // context, so the rename lands in that IDE's history.
                            if (m_dopesheet?.Owner is IProvideIDE provideIDE)
                            {
                                UndoManager.SetContext(provideIDE);
                            }

                            UndoManager.DoUndoableAction("Rename track", m_track, () =>
                            {
                                 m_track.name = _output;
                            });
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Copies the label caption into the tooltip of this track's tree view node, which is
        /// looked up by the model's resource. It returns early when there is no label.
        /// </summary>
        public void UpdateToolTip()
        {
            if (m_label == null)
            {
                return;
            }

            // if we are marked as requiring a rename after creation then do so
            if (m_track != null && m_track.adapter<GMTrackAdapter>().shouldDisplayRenamePrompt)
            {
                // clear flag then show rename prompt
                m_track.adapter<GMTrackAdapter>().shouldDisplayRenamePrompt = false;
                // The flag is cleared before the prompt is shown, so the prompt appears only once
                // even though this method runs on every layout pass.
                DisplayRenamePrompt();
            }

            if (m_dopesheet != null && m_dopesheet.Hierarchy != null)
            {
                IDictionary<GMBaseTrack, TreeViewNode> nodeMap = m_dopesheet.Hierarchy.NodeMap;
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

        public void LabelValueChanged(string _newValue)
        {
            UpdateToolTip();
        }

        /// <summary>
        /// Builds the row from the shared layout and then binds each named gadget it finds. Any
        /// gadget can be missing, so each is null-checked. Key editor and preview icon setup run
        /// before the label is found, so their containers come first in m_gridContentContainers.
        /// </summary>
        protected void Init()
        {
            LayoutID id = LayoutManager.RetrieveLayoutID("TrackHierarchy");
            AddLayout(LayoutManager.RetrieveLayout(id));

            m_grid = this.FindGadget<Grid>("hierarchy_item_grid", true);
            if (m_track is GMResourceTrack)
            {
                // Resource tracks get a minimum width of 95 px that other tracks do not.
                MinWidth = new GUIAlignmentInput(95, eGUIAlignmentMode.Pixel, true);
            }
            // add important containers
            m_gridContentContainers.Add(this.FindGadget("track_modifier_container", true));
            m_gridContentContainers.Add(this.FindGadget("track_colour_container", true));
            m_gridContentContainers.Add(this.FindGadget("keynav_container", true));
            InitKeyEditor();
            InitTrackPreviewIcon();

            // track colour button
            m_btnTrackColour = this.FindGadget<Button>("btn_track_colour", true);
            if (m_btnTrackColour != null)
            {
                m_btnTrackColour.OnButtonClick.DoEveryTime(OnBtnTrackColourClicked);
                UpdateTrackColour();
            }

            // main label
            m_label = this.FindGadget<Label>("label_displayname", true);
            if (m_label != null)
            {
                m_labelStyle = m_label.StyleName;
                m_label.ShouldLocaliseBoundValue = _value => { return m_track?.builtinName != eBuiltinTrack.UserDefined; };
                m_label.OnValueChanged.DoEveryTime(LabelValueChanged);
                m_label.AllowEditInPlace = true;
                m_gridContentContainers.Add(m_label);
            }

            m_modifiedLabel = this.FindGadget<Label>("label_edited", true);
            if (m_modifiedLabel != null)
            {
                m_modifiedLabel.AllowRender = false;
                m_gridContentContainers.Add(m_modifiedLabel);
            }

			// init window buttons (after m_label initialisation as we need to align pop-outs from it)
            m_btnOptions = this.FindGadget("track_options", true);
            if (m_btnOptions != null)
            {
                m_btnOptions.OnMouseUp.DoEveryTime(OptionsClicked);
            }
            m_btnTags = this.FindGadget("track_tags", true);
            if (m_btnTags != null)
            {
                m_btnTags.OnMouseUp.DoEveryTime(TagsClicked);
            }

            m_linkCheckbox = this.FindGadget<CheckBox>("track_link", true);
            if (m_linkCheckbox != null)
            {
                // Pressing the left button on the checkbox starts a link drag through the dope
                // sheet. The dope sheet then notifies the other rows through StartTrackLinking.
                m_linkCheckbox.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    if ((_buttons & eMouseButtons.Left) == 0)
                    {
                        return;
                    }
                    m_dopesheet.OnBeginTrackLink.Throw(this);
                });
                // Completes the link only if the checkbox still reports a held left button. It
                // passes the shared static target, which may be null.
                m_linkCheckbox.OnMouseUp.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    if ((m_linkCheckbox.SysFlags & eSystemFlags.Mouse_Left) == eSystemFlags.None)
                    {
                        return;
                    }
                    m_dopesheet.OnCompleteTrackLink.Throw(m_model, m_linkTarget);
                });
                // The check mark mirrors whether the track has a LinkModifier. The OnUpdated
                // handler reverts any state that differs from the modifier, so the box changes
                // only when the modifier itself is added or removed.
                m_linkCheckbox.Checked = m_track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
                m_linkCheckbox.OnUpdated.DoEveryTime(_actual =>
                {
                    bool shouldBeChecked = m_track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
                    if (shouldBeChecked != _actual)
                    {
                        m_linkCheckbox.Checked = shouldBeChecked;
                    }
                });
            }            

            // main track button containers
            m_trackKeyNavContainer = this.FindGadget<GUIBase>("keynav_container", true);
            m_trackKeyNavIcon = this.FindGadget<Button>("keynav_icon", true);
            m_trackKeyNavPrev = this.FindGadget<Button>("keynav_prev", true);
            m_trackKeyNavNext = this.FindGadget<Button>("keynav_next", true);

            if (m_trackKeyNavPrev != null)
            {
                m_trackKeyNavPrev.OnButtonClick.DoEveryTime(OnTrackNavPrevClicked);
            }
            if (m_trackKeyNavNext != null)
            {
                m_trackKeyNavNext.OnButtonClick.DoEveryTime(OnTrackNavNextClicked);
            }
            if (m_trackKeyNavIcon != null)
            {
                m_trackKeyNavIcon.OnButtonClick.DoEveryTime(OnTrackNavToggleKey);
            }
            // Sets the initial state of the key navigation buttons and icon once they have been
            // found.
            UpdateKeyNav();

            // add param button
            m_addParamContainer = this.FindGadget("parameter_menu_container", true);
            if (m_addParamContainer != null)
            {
                // Parameter tracks cannot take further parameters, so their add-parameter
                // container is removed and destroyed.
                if (Model.Track.adapter<GMTrackAdapter>().isParameterTrack)
                {
                    m_addParamContainer.RemoveFromParent();
                    m_addParamContainer.Destroy();
                    m_addParamContainer = null;
                }
                else
                {
                    m_btnAddParam = this.FindGadget<Button>("btn_add_param", true);
                    if (m_btnAddParam != null)
                    {
                        m_btnAddParam.OnButtonClick.DoEveryTime(ShowAddParamMenu);
                        m_gridContentContainers.Add(m_btnAddParam);
                    }
                }
            }

            // visible / lock buttons
            m_btnVisible = this.FindGadget<ToggleButton>("btn_track_visible", true);
            m_btnLocked = this.FindGadget<ToggleButton>("btn_track_lock", true);
            // Parameter tracks hide and deactivate the visibility button and disable the lock
            // button. The lock button's slot then holds the invalid curve icon.
            bool isParameterTrack = m_track.adapter<GMTrackAdapter>().isParameterTrack;
            if (m_btnVisible != null)
            {
                if (!isParameterTrack)
                {
                    // The visibility button is pressed when the track is not hidden. The lock
                    // button is pressed when the track is locked.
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
            if (m_btnLocked != null)
            {
                if (!isParameterTrack)
                {
                    m_btnLocked.Pressed = Model.IsLocked;
                    m_btnLocked.OnButtonClick.DoEveryTime(UpdateTrackLocked);
                    UpdateToggleButton(m_btnLocked);
                }
                else
                {
                    GUIBase parent = m_btnLocked.parent;
                    m_btnLocked.RequestDisabled = true;

                    // invalid curve icon
                    m_invalidCurveIcon = new Button();
                    m_invalidCurveIcon.StyleName = "invalid_curve_icon";
                    parent.AddChildGadget(m_invalidCurveIcon);

                    GMParameterTrackAdapter parameterAdapter = m_track.adapter<GMParameterTrackAdapter>();
                    GMAnimCurve curve = parameterAdapter?.getAnimCurve();
                    // The icon is enabled only when a curve exists with fewer channels than the
                    // track needs. For example, a 1-channel curve on a 2-channel track shows the
                    // icon. A missing curve, or a curve with enough channels, keeps it disabled.
                    if (curve == null || curve.channels.Count >= parameterAdapter.getAnimCurveChannelCount())
                    {
                        m_invalidCurveIcon.RequestDisabled = true;
                    }
                    else
                    {
                        m_invalidCurveIcon.RequestDisabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the key editor stack panel to 0 px with no resizing. Showing it again restores
        /// ResizeAll and clears the fixed width.
        /// </summary>
        public void HideKeyEditor(bool _bHide)
        {
            if (m_keyEditorContainer is StackPanel spn)
            {
                if (_bHide)
                {
                    spn.ResizeMode = eStackPanelResizeMode.None;
                    spn.Width = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
                }
                else
                {
                    spn.ResizeMode = eStackPanelResizeMode.ResizeAll;
                    spn.Width = null;
                }
            }
        }

        /// <summary>
        /// Binds the inline key editor. When the track has no editable keyframe type, the container
        /// is removed and destroyed, and m_keyEditorContainer stays null.
        /// </summary>
        private void InitKeyEditor()
        {
            m_keyEditorContainer = this.FindGadget<GUIBase>("keyeditor_container", true);
            if (m_keyEditorContainer == null)
            {
                return;
            }

            m_keyEditorChannelContainer = this.FindGadget<StackPanel>("keyeditor_channel_container", true);

            // check we have an editable type
            if (m_editorType == eEditorType.None)
            {
                // otherwise, delete key editor stuff
                m_keyEditorContainer.RemoveFromParent();
                m_keyEditorContainer.Destroy();
                m_keyEditorContainer = null;
                return;
            }
            m_gridContentContainers.Add(m_keyEditorContainer);

            m_keyEditorBtnLink = this.FindGadget<Button>("btn_keyeditor_link", true);
            m_keyEditorLabelUnits = this.FindGadget<Label>("label_keyeditor_units", true);

            // Non-empty CSS values are applied here because the property setters reach only
            // gadgets that already existed when the style was set.
            if (m_keyEditorLabelUnits != null && !string.IsNullOrEmpty(KeyEditorUnitLabelStyle))
            {
                m_keyEditorLabelUnits.StyleName = KeyEditorUnitLabelStyle;
            }

            if(m_keyEditorBtnLink != null)
            {
                if (!string.IsNullOrEmpty(KeyEditorLinkStyle))
                {
                    m_keyEditorBtnLink.StyleName = KeyEditorLinkStyle;
                }
                m_keyEditorBtnLink.OnButtonClick.DoEveryTime(UpdateKeyEditorLinked);
            }

            // Builds the channel fields and loads their values for the current head position.
            UpdateKeyEditor();
        }

        /// <summary>
        /// Rebuilds the channel fields. The old fields and separators are detached, both lists are
        /// cleared, and one field per channel is created by editor type, with a separator between
        /// neighbours. For example, with 3 channels the container holds field, separator, field,
        /// separator, field. An editor type with no matching case creates no field.
        /// </summary>
        private void UpdateKeyEditorChannelFields()
        {
            // destroy out the previous key editor channels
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

            // A channel count of zero or less leaves the editor empty after clearing.
            if (m_keyEditorMaxChannels <= 0)
            {
                return;
            }

            GMTrackAdapter trackAdapter = m_track.adapter<GMTrackAdapter>();
            for (int i = 0; i < m_keyEditorMaxChannels; ++i)
            {
                SequenceDopeSheetHierarchyItemChannelField field = null;
                switch (m_editorType)
                {
                    case eEditorType.Number:
                        field = new SequenceDopeSheetHierarchyItemChannelNumericField(m_parameter, i, m_keyEditorValueMultiplier, m_keyEditorValueDecimalPlaces);
                        break;
                    case eEditorType.Colour:
                        // Colour fields also receive an image path from the parent track's sprite.
                        // See GetSpriteImagePathFromTrack.
                        field = new SequenceDopeSheetHierarchyItemChannelColourField(m_parameter, i, GetSpriteImagePathFromTrack(trackAdapter));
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
                    // A copy is taken because a for-loop variable is shared by all iterations in
                    // C#. Capturing i directly would make every handler see the final count.
                    int currentChannel = i;
                    field.OnValueChanged.DoEveryTime(_value => OnKeyEditorChannelFieldChanged(_value, field, currentChannel));
                    // Delta changes only refresh the modified indicator; they write nothing to the
                    // track.
                    field.OnValueDeltaChanged.DoEveryTime(_value =>
                    {
                        UpdateModifiedStatus(HasModifiedFields());
                    });
                    field.OnBeganEditing.DoEveryTime(() => OnKeyEditorChannelFieldBeganEditing(field, currentChannel));
                    field.OnFinishedEditing.DoEveryTime(() => OnKeyEditorChannelFieldFinishedEditing(field, currentChannel));
                    // When a field's size changes, the parent re-lays out this row so the label
                    // width is recalculated.
                    field.OnFieldLayoutChanged.DoEveryTime(() =>
                    {
                        parent?.EarlyUpdateChildGadget(this);
                    });

                    if (!string.IsNullOrEmpty(KeyEditorChannelFieldStyle))
                    {
                        field.FieldStyle = KeyEditorChannelFieldStyle;
                    }

                    m_keyEditorChannelContainer.AddChildGadget(field);
                    m_keyEditorChannelFields.Add(field);

                    // spawn a separator if this isnt a single channel editor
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
        /// Finds an image for colour fields from the parent track's default resource. An object
        /// resource contributes its sprite, and a sprite contributes itself. The composite path of
        /// the sprite's first frame is returned. The method returns null when the sprite has no
        /// frame list and an empty string when no sprite is found.
        /// </summary>
        private string GetSpriteImagePathFromTrack(GMTrackAdapter trackAdapter)
        {
            GMBaseTrack track = trackAdapter?.parentTrack;
            GMTrackAdapter parentAdapter = track?.adapter<GMTrackAdapter>();
            ResourceBase parentResource = parentAdapter?.getDefaultResource();
            GMSprite spriteResource = null;
            if (parentResource is GMObject obj)
            {
                spriteResource = obj.spriteId;
            }
            else if (parentResource is GMSprite spr)
            {
                spriteResource = spr;
            }

            if (spriteResource != null)
            {
                ResourceList<GMSpriteFrame> spriteFrames = spriteResource.frames;
                if (spriteFrames == null)
                {
                    return null;
                }
                GMSpriteFrame frame = spriteFrames.FirstOrDefault();
                return frame?.adapter<GMSpriteFrameAdapter>()?.GetCompositePath();
            }
            return string.Empty;
        }

        private void ShowAddParamMenu()
        {
            if (m_btnAddParam == null)
            {
                return;
            }

            // A fresh context menu is built on every click, and the hierarchy fills it with
            // parameters for this track only.
            m_btnAddParam.ContextMenu = new ContextMenu();
            m_hierarchy.AddParametersToContextMenu(m_btnAddParam.ContextMenu, new[] { Model.Track });
            m_btnAddParam.ContextMenu.ActivateMenuAtMousePos(m_btnAddParam);
        }

        /// <summary>
        /// Records the link button state only when linking is enabled by CSS. Otherwise presses are
        /// ignored, and values stay unlinked.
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
        /// Shows the icon at full alpha when pressed and hides it (alpha 0) when released. The
        /// state is therefore shown by the icon's visibility alone.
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
        /// Adds or removes a key at the head pin, or commits pending deltas there, as one undoable
        /// step. Playback is stopped first, even when the track turns out to be locked.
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
            object animCurveKeyframe = trackAdapter.getAnimCurveKeyframe()?.First();
            AnimCurveKeyframe curve = animCurveKeyframe as AnimCurveKeyframe;
            // The track is always in the undo set. The anim curve and its channels are added when
            // the track's first keyframe is a curve keyframe, because curve edits change those
            // resources too.
            List<ResourceBase> undoableResources = new List<ResourceBase>();
            undoableResources.Add(m_track);
            if(curve != null)
            {
                undoableResources.Add(curve.AnimCurve);
                undoableResources.AddRange(curve.AnimCurve.channels);
            }
            UndoManager.DoUndoableAction("Toggle key", undoableResources, () =>
            {
                if (curve != null)
                {
                    // On a curve, an existing point with no pending deltas is removed. Otherwise
                    // every channel gets a point holding the field's final value, which includes
                    // any delta.
                    if (trackAdapter.hasAnyAnimCurvePointAtPosition(headPos) && !HasModifiedFields())
                    {
                        trackAdapter.removeAnimCurvePoints(headPos);
                    }
                    else
                    {
                        for (int channel = 0; channel < m_keyEditorMaxChannels; ++channel)
                        {
                            trackAdapter.setAnimCurvePoint(headPos, channel, m_keyEditorChannelFields[channel].FieldValueFinal);
                        }
                    }
                }
                else if (existing == null || existing.IsCreationKey)
                {
                    for (int i = 0; i < m_keyEditorMaxChannels; ++i)
                    {
                        if (m_dopesheet.AutoRecord)
                        {
                            trackAdapter.addKeyframeWithCurrentValue(headPos, i, 1f, m_dopesheet.Sequence.length);
                            trackAdapter.setKeyframeIsCreationKey(headPos, false);
                        }
                        else
                        {
                            trackAdapter.setKeyframeAndUpdateCreationStatus(headPos, i, m_keyEditorChannelFields[i].FieldValueFinal);
                        }
                    }
                    m_dopesheet.Tracks.TrackPanel.DeselectAllKeys();
                    IKeyframe createdKey = trackAdapter.getThisOrNullKeyframe(headPos);
                    if (createdKey != null)
                        m_dopesheet.SelectKey(m_track, createdKey.id, false);
                }
                else
                {
                    // An existing real key is removed when auto record is on or nothing is
                    // pending. Otherwise the pending field values overwrite it.
                    if (m_dopesheet.AutoRecord || !HasModifiedFields())
                    {
                        trackAdapter.removeKeyframe(headPos);
                    }
                    else
                    {
                        for (int i = 0; i < m_keyEditorMaxChannels; ++i)
                        {
                            trackAdapter.setKeyframeAndUpdateCreationStatus(headPos, i, m_keyEditorChannelFields[i].FieldValueFinal);
                        }
                    }
                }

                // Without auto record, any pending deltas have now been committed or discarded, so
                // they are cleared.
                if (!m_dopesheet.AutoRecord)
                {
                    ResetTrackDeltas();
                }
            });
        }

        /// <summary>
        /// Moves the head pin to the next or previous key. On an anim curve, the head position is
        /// converted to a fraction of the curve keyframe's span. For example, with start 10, length
        /// 20 and head 15, the fraction is 0.25; if the next point is at 0.5, the head moves to 20.
        /// </summary>
        private void TrackNavigateToNextKey(bool _gotoNext)
        {
            GMAnimCurve curve = (m_model.Resource as GMParameterTrack)?.adapter<GMParameterTrackAdapter>()?.getAnimCurve();
            if (curve != null)
            {
                float headPos = m_dopesheet.HeadPin.Key;
                IKeyframe curveKeyframe = (m_model.Resource as GMParameterTrack)?.adapter<GMParameterTrackAdapter>()?.getAnimCurveKeyframe();
                float keyframeStart = curveKeyframe.Key;
                float keyframeLength = curveKeyframe.Length;

                float percentagePos = (headPos - keyframeStart) / keyframeLength;
                float nextPoint = curve.adapter<GMAnimCurveAdapter>().GetNextPrevPoint(percentagePos, _gotoNext);
                float newPos = keyframeStart + (nextPoint * keyframeLength);

                m_dopesheet.HeadPin.Key = newPos;
                return;
            }
            // Without a curve, stepping needs at least two keys.
            int keyCount = m_model.Keyframes.Count;
            if (keyCount < 2)
            {
                return;
            }
            // The start index is one step outside the list. With no key selected, stepping forward
            // lands on index 0 and stepping back on the last key.
            int newKeyIndex = _gotoNext ? -1 : keyCount;

            // find selected key
            int iStart = _gotoNext ? 0 : keyCount - 1;
            int iterEnd = _gotoNext ? keyCount : -1;
            int iIncrement = _gotoNext ? 1 : -1;

            // Forward stepping scans from the front and backward stepping from the back. With
            // several keys selected, the first or the last selected key is the reference.
            for (int i = iStart; i != iterEnd; i += iIncrement)
            {
                if (m_model.Keyframes[i].IsSelected)
                {
                    newKeyIndex = i;
                    break;
                }
            }

            // if no ref, enter from edges
            int nextIndex = newKeyIndex + iIncrement;

            // clamp to only dealing with +1 increases from head to tail
            if (_gotoNext && nextIndex >= keyCount)
            {
                nextIndex = 0;
            }
            else if (!_gotoNext && nextIndex < 0)
            {
                nextIndex = keyCount - 1;
            }

            // Selection is replaced by the single destination key, and the head pin follows it.
            m_dopesheet.Tracks.DeselectAll();
            m_dopesheet.Tracks.SelectKey(m_model.Keyframes[nextIndex]);

            m_dopesheet.HeadPin.Key = m_model.Keyframes[nextIndex].Key;
        }

        private void DopeSheet_HeadPinPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            // Only head pin position changes matter. Other head pin properties are ignored.
            if (_e.PropertyName != nameof(m_dopesheet.HeadPin.Key))
            {
                return;
            }
            UpdateKeyEditorValues();
            UpdateKeyNav();
        }

        /// <summary>
        /// Only the fields' auto record flags are updated here. UpdateKeyEditorValues sets them
        /// again on every refresh.
        /// </summary>
        private void DopeSheet_AutoRecordChanged(bool _autoRecord)
        {
            // update all the keyframe editors if relevant to handle auto creating new keys if values are changed
            if (m_keyEditorChannelFields == null || m_keyEditorChannelFields.Count == 0)
                return;
            foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                field.AutoRecord = _autoRecord;
            }
        }

        private void TrackModel_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == nameof(SequenceTrackModel.TrackColour))
            {
                UpdateTrackColour();
            }
            else if (_e.PropertyName == nameof(SequenceTrackModel.IsHidden))
            {
                m_btnVisible.Pressed = !m_model.IsHidden;
                UpdateToggleButton(m_btnVisible);
            }
            else if (_e.PropertyName == nameof(SequenceTrackModel.IsLocked))
            {
                // Locking also changes key navigation availability and field deactivation, so both
                // are refreshed.
                m_btnLocked.Pressed = m_model.IsLocked;
                UpdateToggleButton(m_btnLocked);
                UpdateKeyNav();
                UpdateKeyEditor();
            }
            else if (_e.PropertyName == nameof(SequenceTrackModel.Keyframes))
            {
                // Keyframe changes can add, remove or resize anim curves, so both curve icons are
                // re-evaluated. The invalid-icon rule is the same as in Init.
                if (m_sharedCurveIcon != null)
                {
                    GMParameterTrackAdapter param = (m_track as GMParameterTrack)?.adapter<GMParameterTrackAdapter>();
                    if (param != null)
                    {
                        m_sharedCurveIcon.RequestDisabled = !param.hasExternalAnimCurve();
                    }
                }
                if (m_invalidCurveIcon != null)
                {
                    GMParameterTrackAdapter param = (m_track as GMParameterTrack)?.adapter<GMParameterTrackAdapter>();
                    GMAnimCurve curve = param?.getAnimCurve();
                    if (curve == null || curve.channels.Count >= param.getAnimCurveChannelCount())
                    {
                        m_invalidCurveIcon.RequestDisabled = true;
                    }
                    else
                    {
                        m_invalidCurveIcon.RequestDisabled = false;
                    }
                }
            }
        }

        private void UpdateTrackColour()
        {
            if (m_btnTrackColour == null)
            {
                return;
            }
            // Every button state gets the same colour at alpha 180, so the swatch looks the same
            // when hovered, pressed or focused.
            Colour col = new Colour(m_model.TrackColour);
            col.alpha = 180;
            m_btnTrackColour.ContentColour = col;
            m_btnTrackColour.Colour_Down = col;
            m_btnTrackColour.Colour_Down_Focus = col;
            m_btnTrackColour.Colour_Over_Down = col;
            m_btnTrackColour.Colour_Over_Down_Focus = col;
            m_btnTrackColour.Colour_Over_Up = col;
            m_btnTrackColour.Colour_Over_Up_Focus = col;
            m_btnTrackColour.Colour_Up = col;
            m_btnTrackColour.Colour_Up_Focus = col;
        }

        /// <summary>
        /// Only one colour dialog is open at a time. An open one is cancelled before a new one is
        /// created. Colour changes are applied live, OK keeps the chosen colour, and Cancel
        /// restores the colour the dialog started with.
        /// </summary>
        private void OnBtnTrackColourClicked()
        {
            if (m_trackColourDialog != null)
            {
                m_trackColourDialog.Close(eWindowCloseReason.Cancel);
            }
            m_trackColourDialog = new ColourDialog(null, new Colour(m_model.TrackColour), null);
            m_trackColourDialog.AllowAlphaChannel = false;
            m_trackColourDialog.OnColourChanged.DoEveryTime(delegate (Colour colour)
            {
                m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(colour);
            });
            m_trackColourDialog.Result.DoEveryTime(delegate (ColourDialog.DialogResult _result, Colour _col, Colour _initialColour)
            {
                switch (_result)
                {
                    case ColourDialog.DialogResult.OK:
                        m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(_col);
                        break;
                    case ColourDialog.DialogResult.Cancel:
                        m_model.Resource.adapter<GMTrackAdapter>().setTrackColour(_initialColour);
                        break;
                }
            });
            m_trackColourDialog.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
            {
                // The field is cleared only if the destroyed dialog is still the current one. A
                // replaced dialog destroyed later cannot null out its successor.
                if (_g == m_trackColourDialog)
                {
                    m_trackColourDialog = null;
                }
            });
        }

        public void UpdateContentWidth(float _width)
        {
            MinWidth = new GUIAlignmentInput(_width, eGUIAlignmentMode.Pixel, true);
        }

        public void OnHierarchyRender(TimeSpan _deltatime, rect _contentArea)
        {
        }

        /// <summary>
        /// Sums each container's x offset, width and the grid column spacing, converts the total
        /// from device pixels, and adds 4. For example, two containers 40 px wide at x 0 with 4 px
        /// spacing give 88 px; with a conversion factor of 2, the result is 44 + 4 = 48.
        /// </summary>
        public float GetMinContentWidth()
        {
            float width = 0f;
            float buttonSpacing = GUILayout.CalculateValue(m_grid.ColumnSpacing);
            foreach (GUIBase item in m_gridContentContainers)
            {
                if (item != null)
                {
                    width += item.RelativeContentRect.x + item.RelativeContentRect.w + buttonSpacing;
                }
            }
            return width / GUILayout.DPIPixelToScreenConversion + 4f;
        }

        private void TagsClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Acts only when the tags button reports a left-button system flag. Other buttons are
            // ignored.
            if ((m_btnTags.SysFlags & eSystemFlags.Mouse_Left) == 0)
            {
                return;
            }
            ShowTagOptions();
        }

        /// <summary>
        /// Only one tags window is open at a time. Initialise can destroy the window, in which case
        /// it is dropped. Otherwise it opens at the tags button's bottom-right corner and clears
        /// the field when destroyed.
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
                m_tagsWindow = null;
                return;
            }
            m_tagsWindow.ActivateAt(m_btnTags.AbsoluteContentRect.position + m_btnTags.AbsoluteContentRect.dimension);
            m_tagsWindow.OnDestroyed.DoEveryTime(delegate
            {
                m_tagsWindow = null;
            });
        }

        private void OptionsClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((m_btnOptions.SysFlags & eSystemFlags.Mouse_Left) == 0)
            {
                return;
            }
            ShowTrackOptions();
        }

        /// <summary>
        /// Like the tags window, but it opens at the name label's bottom-right corner, so the label
        /// must already be bound.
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
                m_infoWindow = null;
                return;
            }
            m_infoWindow.ActivateAt(m_label.AbsoluteContentRect.position + m_label.AbsoluteContentRect.dimension);
            m_infoWindow.OnDestroyed.DoEveryTime(delegate
            {
                m_infoWindow = null;
            });
        }

        public void OnKeyframesUpdated()
        {
            UpdateKeyNav();
            UpdateKeyEditor();
            UpdatePreviewIcon();
        }

        public void OnKeySelected()
        {
            UpdateKeyEditorValues();
        }

        /// <summary>
        /// Gets the channel count from the track. Fields are rebuilt only when the count differs
        /// from the number that exist. They are deactivated while the parameter track carries a
        /// LockedModifier, and their values are then refreshed.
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

            GMParameterTrackAdapter param = m_track.adapter<GMParameterTrackAdapter>();
            if (param != null)
            {
                bool isLocked = param.hasModifier<LockedModifier>();
                for (int i = 0; i < m_keyEditorChannelFields.Count; ++i)
                {
                    m_keyEditorChannelFields[i].Deactivated = isLocked;
                }
            }

            UpdateKeyEditorValues();
        }

        /// <summary>
        /// Loads the track's evaluated value for each channel into the fields. The position is the
        /// head pin, unless keys are selected and none of them is an anim curve key, in which case
        /// the last selected key's position is used. For example, with the head at 5 and keys at 2
        /// and 8 selected, the values at 8 are shown.
        /// </summary>
        private void UpdateKeyEditorValues()
        {
            if (m_editorType == eEditorType.None)
            {
                return;
            }

            if(m_keyEditorIgnoreChange)
            {
                return;
            }

            if(m_keyEditorChannelFields.Count == 0)
            {
                return;
            }

            float currentPosition = m_dopesheet.HeadPin.Key;
            bool hasKeysSelected = m_model.SelectedKeys.Count != 0 && !m_model.SelectedKeys.Any(i => i is AnimCurveDopeKey);
            if (hasKeysSelected)
            {
                currentPosition = m_model.SelectedKeys[m_model.SelectedKeys.Count - 1].Key;
            }

            // Suppresses OnKeyEditorChannelFieldChanged while values are loaded, so that
            // displaying a value never writes it back into a key.
            m_keyEditorIgnoreChange = true;
            for (int i = 0; i < m_keyEditorChannelFields.Count; ++i)
            {
                SequenceDopeSheetHierarchyItemChannelField field = m_keyEditorChannelFields[i];
                if (field == null)
                {
                    continue;
                }

                object newValue = m_track.adapter<GMTrackAdapter>().evalValue(i, currentPosition, m_dopesheet.Sequence.length, GetDefaultEvalValue(i));
                field.FieldValue = newValue;
                // With selected keys, fields behave as auto-record even when the dope sheet's auto
                // record is off, so edits go straight into those keys.
                field.AutoRecord = m_dopesheet.AutoRecord || hasKeysSelected;
                m_track.adapter<GMTrackAdapter>().updateHeadPinDependents(i, m_dopesheet.HeadPin.Key, m_dopesheet.Sequence.length, GetDefaultEvalValue(i));
            }
            m_keyEditorIgnoreChange = false;
        }

        /// <summary>
        /// Uses the field's own default for a channel that has a field. Otherwise it falls back by
        /// editor type. Audio effect and None get a plain object.
        /// </summary>
        private object GetDefaultEvalValue(int _channel)
        {
            if (_channel >= 0 && _channel < m_keyEditorChannelFields.Count)
            {
                return m_keyEditorChannelFields[_channel].FieldValueDefault;
            }

            // otherwise, fall back to zero
            switch (m_editorType)
            {
                case eEditorType.Bool:
                    return false;
                case eEditorType.Number:
                    return 0f;
                case eEditorType.Colour:
                    return Colour.White;
                case eEditorType.String:
                    return string.Empty;
            }
            return new object();
        }

        /// <summary>
        /// Routes a field edit. With non-curve keys selected, every channel is written at each
        /// selected key position. With auto record on, every channel is written at the head pin.
        /// Otherwise only the delta is reported to the dope sheet and no key changes.
        /// </summary>
        private void OnKeyEditorChannelFieldChanged(object _value, SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            if (m_keyEditorIgnoreChange)
            {
                return;
            }

            m_keyEditorChangeDetected = true;

            float currentPosition = m_dopesheet.HeadPin.Key;

            if (m_model.SelectedKeys.Count != 0 && !m_model.SelectedKeys.Any(i => i is AnimCurveDopeKey))
            {
                for (int i = 0; i < m_model.SelectedKeys.Count; ++i)
                {
                    float pos = m_model.SelectedKeys[i].Key;

                    UpdateKeyValueAtPosition(pos, _value, _channel);

                    // Other channels receive the edited value when the link button is pressed and
                    // linking is enabled. Otherwise they receive their own current field values,
                    // so the key's channels stay consistent.
                    for (int j = 0; j < m_keyEditorMaxChannels; ++j)
                    {
                        if (j != _channel)
                        {
                            object fieldValue = null;
                            if (m_keyEditorBtnLink != null && m_keyEditorBtnLink.Pressed && KeyEditorValueLinkable)
                            {
                                fieldValue = _value;
                            }
                            else
                            {
                                fieldValue = m_keyEditorChannelFields[j].FieldValue;
                            }
                            UpdateKeyValueAtPosition(pos, fieldValue, j);
                        }
                    }
                }
            }
            else if (m_dopesheet.AutoRecord)
            {
                UpdateKeyValueAtPosition(currentPosition, _value, _channel);

                for (int j = 0; j < m_keyEditorMaxChannels; ++j)
                {
                    if (j != _channel)
                    {
                        object fieldValue = null;
                        if (m_keyEditorBtnLink != null && m_keyEditorBtnLink.Pressed && KeyEditorValueLinkable)
                        {
                            fieldValue = _value;
                        }
                        else
                        {
                            fieldValue = m_keyEditorChannelFields[j].FieldValue;
                        }
                        UpdateKeyValueAtPosition(currentPosition, fieldValue, j);
                    }
                }
            }
            else
            {
                m_dopesheet.TrackParameterDeltasUpdated(m_track, _channel, _field.FieldValueDelta);
            }

            // if linked values, update the correspondent channels values too
            if (m_keyEditorValueLinkable && m_keyEditorValuesLinked)
            {
                for (int i = 0; i < m_keyEditorMaxChannels; ++i)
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
        /// Opens an undo action against the track. The finishing handler keeps it or cancels it.
        /// </summary>
        private void OnKeyEditorChannelFieldBeganEditing(SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            m_keyEditorChangeDetected = false;
            m_keyEditorUndoAction = UndoManager.StartUndoableAction("Edit field", m_track, m_dopesheet.Owner);
        }

        /// <summary>
        /// Keeps the undo action only if a value actually changed during the edit. An edit with no
        /// change leaves no empty undo step.
        /// </summary>
        private void OnKeyEditorChannelFieldFinishedEditing(SequenceDopeSheetHierarchyItemChannelField _field, int _channel)
        {
            if (m_keyEditorUndoAction == Guid.Empty)
            {
                return;
            }

            UndoManager.SetContext(m_dopesheet.Owner);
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
        /// Writes one channel's value at a position. On an anim curve it sets a curve point. On a
        /// keyframe track it updates the key at that position, keeping its stretch, length and
        /// disabled flags, or creates a key there.
        /// </summary>
        private void UpdateKeyValueAtPosition(float _pos, object _value, int _channel)
        {
            GMParameterTrackAdapter trackAdapter = m_track.adapter<GMParameterTrackAdapter>();
            if(trackAdapter.hasAnimCurve())
            {
                trackAdapter.setAnimCurvePoint(_pos, _channel, _value);
            }
            else
            {
                IKeyframe existingKeyframe = trackAdapter.getThisOrNullKeyframe(_pos);
                if (existingKeyframe != null)
                {
                    // When no keys are selected, the head pin snaps to the key being edited.
                    if (m_model.SelectedKeys.Count == 0)
                    {
                        m_dopesheet.HeadPin.Key = existingKeyframe.Key;
                    }
                    trackAdapter.evalValue(_channel, existingKeyframe.Key, m_dopesheet.Sequence.length, GetDefaultEvalValue(_channel));
                    trackAdapter.setKeyframeAndUpdateCreationStatus(existingKeyframe.Key, _channel, _value, existingKeyframe.Stretch, existingKeyframe.Length, existingKeyframe.Disabled);
                }
                else
                {
                    trackAdapter.evalValue(_channel, _pos, m_dopesheet.Sequence.length, GetDefaultEvalValue(_channel));
                    trackAdapter.setKeyframeAndUpdateCreationStatus(_pos, _channel, _value);
                    existingKeyframe = trackAdapter.getThisOrNullKeyframe(_pos);
                }
            }
        }
 
        /// <summary>
        /// Clears every field's delta, tells the dope sheet that each channel has no delta, and
        /// turns off the modified indicator.
        /// </summary>
        public void ResetTrackDeltas()
        {
            if (m_keyEditorChannelFields != null && m_keyEditorChannelFields.Count != 0)
            {
                for (int i = 0; i < m_keyEditorMaxChannels; ++i)
                {
                    m_keyEditorChannelFields[i].FieldValueDelta = null;
                    m_dopesheet.TrackParameterDeltasUpdated(m_track, i, null);
                }
            }
            UpdateModifiedStatus(false);
        }

        /// <summary>
        /// Out-of-range channels are ignored. A valid delta also refreshes the modified indicator.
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
        /// Shows the "edited" label and switches the name label to its "_delta" style when there
        /// are pending edits. For example, a base style "x" becomes "x_delta". The change is passed
        /// up to the parent track's row through the hierarchy.
        /// </summary>
        public void UpdateModifiedStatus(bool _unsaved)
        {
            if (m_modifiedLabel != null)
            {
                m_modifiedLabel.AllowRender = _unsaved;
            }
            if (m_label != null)
            {
                m_label.StyleName = m_labelStyle + (_unsaved ? "_delta" : "");
            }
            UpdateKeyNav();

            if (m_track.parentTrack != null)
            {
                m_hierarchy.UpdateTrackModifiedStatus(m_track.parentTrack);
            }
        }

        public bool HasModifiedFields()
        {
            if (m_keyEditorChannelFields == null || m_keyEditorChannelFields.Count == 0)
            {
                return false;
            }

            bool result = false;
            foreach (SequenceDopeSheetHierarchyItemChannelField field in m_keyEditorChannelFields)
            {
                if (field.HasModifications())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public object GetKeyEditorCurrentValue(int _channel)
        {
            if (_channel < 0 || _channel >= m_keyEditorChannelFields.Count)
            {
                return null;
            }

            return m_keyEditorChannelFields[_channel].FieldValueFinal;
        }

        /// <summary>
        /// Non-parameter tracks have their key navigation disabled as a whole. For parameter
        /// tracks, the toggle icon shows whether a key or curve point sits at the head pin, and the
        /// prev/next buttons show whether there is anything to step to.
        /// </summary>
        private void UpdateKeyNav()
        {
            if(m_trackKeyNavContainer == null)
            {
                return;
            }

            // Check key navigation
            GMParameterTrackAdapter parameterAdapter = m_model.Resource.adapter<GMParameterTrackAdapter>();
            if (parameterAdapter == null || !parameterAdapter.isParameterTrack)
            {
                m_trackKeyNavContainer.RequestDisabled = true;
                return;
            }
            m_trackKeyNavContainer.RequestDisabled = false;

            bool hasAnimCurve = parameterAdapter.hasAnimCurve();
            bool hasLockedTag = parameterAdapter.hasModifier<LockedModifier>();
            float currentPosition = m_dopesheet.HeadPin.Key;

            if (m_trackKeyNavIcon != null)
            {
                // Toggle key icon
                if ((!hasAnimCurve && parameterAdapter.keyExistsInPosition(currentPosition, true)) || parameterAdapter.hasAnyAnimCurvePointAtPosition(currentPosition))
                {
                    m_trackKeyNavIcon.StyleName = "dope_sheet_track_hierarchy_keynav_icon";
                    m_trackKeyNavIcon.ToolTipLocalisationCaption = "SequenceHierarchy_Tooltip_KeyToggleOff";
                }
                else
                {
                    m_trackKeyNavIcon.StyleName = "dope_sheet_track_hierarchy_keynav_icon_disabled";
                    m_trackKeyNavIcon.ToolTipLocalisationCaption = "SequenceHierarchy_Tooltip_KeyToggleOn";
                }

                if (HasModifiedFields())
                {
                    // A "_delta" suffix marks pending edits. For example,
                    // "dope_sheet_track_hierarchy_keynav_icon" becomes
                    // "dope_sheet_track_hierarchy_keynav_icon_delta".
                    m_trackKeyNavIcon.StyleName += "_delta";
                }
            }

            var keyframeStore = parameterAdapter.getKeyframeStore();
            IReadOnlyList<IKeyframe> keyframes = keyframeStore?.GetKeyframes();
            // Stepping is off when the track is locked, has no keyframe store, or has at most one
            // key and no curve. This matches the two-key minimum in TrackNavigateToNextKey.
            bool noKeysAvailable = hasLockedTag || (keyframes == null || (keyframes.Count <= 1 && !hasAnimCurve));

            // Prev
            if (m_trackKeyNavPrev != null)
            {
                m_trackKeyNavPrev.Deactivated = noKeysAvailable;
            }

            // Next
            if (m_trackKeyNavNext != null)
            {
                m_trackKeyNavNext.Deactivated = noKeysAvailable;
            }
        }

        private void InitTrackPreviewIcon()
        {
            m_trackIcon = this.FindGadget<Image>("image_resource_icon", true);
            if (m_trackIcon == null)
            {
                return;
            }

            // The parent is remembered so the icon can be detached when it has no image and
            // reattached later.
            m_trackIconParent = m_trackIcon.parent;
            m_gridContentContainers.Add(m_trackIcon);

            UpdatePreviewIcon();
        }

        /// <summary>
        /// Hides the icon when the track or its preview path is missing. The change watcher moves
        /// to the adapter's default resource whenever that resource changes. The style depends on
        /// whether the path resolved to a font icon.
        /// </summary>
        private void UpdatePreviewIcon()
        {
            if (m_trackIcon == null)
            {
                return;
            }
            GMBaseTrack track = m_model.Resource;
            if(track == null)
            {
                ToggleTrackPreviewIcon(false);
                return;
            }
            GMTrackAdapter adapter = track.adapter<GMTrackAdapter>();
            string previewIconPath = adapter.getPreviewIcon();
            if(string.IsNullOrEmpty(previewIconPath))
            {
                ToggleTrackPreviewIcon(false);
                return;
            }

            ResourceBase iconResource = adapter.getDefaultResource();
            // if we have changed resources then update events being watched
            if (iconResource != m_trackIconResource)
            {
                m_trackIconResource?.StopWatchingForChange(OnTrackIconResourceChanged);
                m_trackIconResource = iconResource;
                m_trackIconResource?.StartWatchingForChange(OnTrackIconResourceChanged);
            }
            ToggleTrackPreviewIcon(true);
            m_trackIcon.FontImagePath = previewIconPath;
            m_trackIcon.StyleName = m_trackIcon.FontIcon != null ? "font_icon_colour" : "bitmap_icon_colour";
        }

        private void OnTrackIconResourceChanged(object _sender, string _propertyName)
        {
            // Reacts only to property names ending in "iconPath". Other resource changes leave the
            // icon as it is.
            if (m_trackIconResource == null || !_propertyName.EndsWith("iconPath"))
            {
                return;
            }

            ToggleTrackPreviewIcon(true);
            m_trackIcon.FontImagePath = m_trackIconResource.adapter<IDEResourceAdapter>().iconPath;
            m_trackIcon.StyleName = m_trackIcon.FontIcon != null ? "font_icon_colour" : "bitmap_icon_colour";
        }

        private void ToggleTrackPreviewIcon(bool _enable)
        {
            if (m_trackIcon == null || m_trackIconParent == null)
            {
                return;
            }

            if (_enable && m_trackIcon.parent != m_trackIconParent)
            {
                // The icon is reinserted at index 0 so it returns to the front of its container.
                m_trackIconParent.AddChildGadget(m_trackIcon, 0);
            }
            else if (!_enable && m_trackIcon.parent != null)
            {
                m_trackIcon.RemoveFromParent();
            }

            m_trackIconParent.RequireRender = true;
        }

        /// <summary>
        /// Runs on every row when a link drag starts. The sending row clears the shared target. A
        /// row that can link with the sender listens for mouse moves over its checkbox and shows
        /// the awaiting style. The handler is removed before it is added so it is never attached
        /// twice.
        /// </summary>
        public void StartTrackLinking(SequenceTrackModel _sender)
        {
            if (_sender == m_model)
            {
                // Clear link target
                m_linkTarget = null;
            }
            else
            {
                if (m_model.CanLinkWithOtherTrack(_sender))
                {
                    // Can link track
                    if (m_linkCheckbox != null)
                    {
                        m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
                        m_linkCheckbox.OnMouseMove.DoEveryTime(SetAsLinkTarget);
                        m_linkCheckbox.CheckBoxStyle = "track_link_checkbox_awaiting_link";
                    }
                }
            }
        }

        /// <summary>
        /// Claims the shared target when the mouse is inside this row's checkbox rectangle.
        /// </summary>
        private void SetAsLinkTarget(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_linkTarget != m_model)
            {
                if (m_linkCheckbox != null && m_linkCheckbox.RelativeContentRect.Contains(_mousex, _mousey))
                {
                    m_linkTarget = m_model;
                }
            }
        }

        public void AbortTrackLinking()
        {
            if (m_linkCheckbox != null)
            {
                m_linkCheckbox.CheckBoxStyle = "track_link_checkbox";
                m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
            }
        }

        /// <summary>
        /// Every row restores its checkbox style and stops listening. Only the sending row changes
        /// data. A null target, or itself as the target, removes its LinkModifier. Another target
        /// is checked again for compatibility and then stored as the destination of a new
        /// LinkModifier, as an undoable step.
        /// </summary>
        public void CompleteTrackLinking(SequenceTrackModel _sender, SequenceTrackModel _target)
        {
            if (m_linkCheckbox != null)
            {
                m_linkCheckbox.CheckBoxStyle = "track_link_checkbox";
                m_linkCheckbox.OnMouseMove.Remove(SetAsLinkTarget);
            }

            if (_sender == m_model)
            {
                if (_target == null || _target == m_model)
                {
                    // Remove the link
                    UndoManager.DoUndoableAction("Remove link tag", m_track, () =>
                    {
                        m_track.adapter<GMTrackAdapter>().removeModifier<LinkModifier>();
                    });
                }
                else
                {
                    // Ensure the potential target track is still valid
                    if (!m_model.CanLinkWithOtherTrack(_target))
                    {
                        return;
                    }

                    // Add the link
                    LinkModifier linkTag = new LinkModifier();
                    linkTag.DestinationId = _target.Track;
                    UndoManager.DoUndoableAction("Set link tag", m_track, () =>
                    {
                        m_track.adapter<GMTrackAdapter>().setModifier<LinkModifier>(linkTag);
                    });
                }
            }
        }

        public void EditTrackName()
        {
            DisplayRenamePrompt();
        }

        public void ShowProperties()
        {
            m_btnOptions?.ActivateToolTip();
        }

        private void HierarchyItem_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a right-button release opens the hierarchy's context menu for this row.
            if ((SysFlags & eSystemFlags.Mouse_Right) != eSystemFlags.None)
            {
                m_dopesheet.Hierarchy.ShowContextMenu(this);
            }
        }

        /// <summary>
        /// The first supported keyframe type wins, checked in the order bool, real, string, colour,
        /// audio effect. A track that supports more than one of these gets the earliest match.
        /// </summary>
        private eEditorType GetEditorType()
        {
            GMTrackAdapter track = m_track.adapter<GMTrackAdapter>();
            if (track.supportsKeyframe(typeof(BoolKeyframe)))
            {
                return eEditorType.Bool;
            }
            if (track.supportsKeyframe(typeof(RealKeyframe)))
            {
                return eEditorType.Number;
            }
            if (track.supportsKeyframe(typeof(StringKeyframe)))
            {
                return eEditorType.String;
            }
            if (track.supportsKeyframe(typeof(ColourKeyframe)))
            {
                return eEditorType.Colour;
            }
            if(track.supportsKeyframe(typeof(AudioEffectKeyframe)))
            {
                return eEditorType.AudioEffect;
            }
            return eEditorType.None;
        }

        /// <summary>
        /// Removes the handlers that the constructor attached to longer-lived objects and stops
        /// watching the icon resource. It destroys the preview icon explicitly, because the icon
        /// may be detached from its parent at this point.
        /// </summary>
        public override void Destroy()
        {
            OnMouseUp.Remove(HierarchyItem_MouseUp);
            m_model.PropertyChanged.Remove(TrackModel_PropertyChanged);
            m_dopesheet.HeadPin.PropertyChanged.Remove(DopeSheet_HeadPinPropertyChanged);
            m_dopesheet.OnAutoRecordChanged.Remove(DopeSheet_AutoRecordChanged);

            if (m_trackIconResource != null)
            {
                m_trackIconResource?.StopWatchingForChange(OnTrackIconResourceChanged);
            }
            if (m_trackIcon != null && !m_trackIcon.Destroyed)
            {
                m_trackIcon.Destroy();
            }
            base.Destroy();
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout = null)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
