/*
 * An inspector gadget that edits the CopyToMask bit set of one or more GMIncludedFile resources.
 * It shows one checkbox per entry of Targets.TargetList, and each checkbox is tagged with its key
 * as the bit number. For a single target it also shows the file name and a size that is computed
 * asynchronously. Checkbox clicks rebuild the mask into Value, whose setter raises OnValueChanged.
 * ApplyToBoundInspectable then either writes the whole mask or, when the targets disagree
 * (Differing state), applies only the bits the user flipped to each target's own mask, using
 * m_checkboxState as the baseline for that diff.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.IncludedFiles
{
    //---------------------------------------------------------------------------------
    public class InspectorIncludedFileGadget : Grid, IInspectorRootGadget, IInspectorInputGadget, IInputGadget
    {
        //---------------------------------------------------------------------------------
        delegate void FileSizeCalculatedCallback(double filesize, GMIncludedFile _resource);

        private Label       mFileNameLabel      = null;
        private Label       mFileSizeLabel      = null;
        private Button      mAllButton          = null;
        private Button      mNoneButton         = null;
        private ListBox     mPlatformList       = null;
        private Grid        mHeaderGrid         = null;

        /// <summary>
        /// The single target whose name and size are shown; null when several files are inspected.
        /// </summary>
        private GMIncludedFile                  mTargetIncludedFile   = null;
        /// <summary>
        /// The resource whose size request is in flight. While it is non-null, SetTargets starts no
        /// new request, and both FileSystem callbacks clear it.
        /// </summary>
        private GMIncludedFile                  mActiveFilesizeRes    = null;
        /// <summary>
        /// Raised from the size callback. Destroy sets it to null, so results that arrive later
        /// find no handler.
        /// </summary>
        event FileSizeCalculatedCallback        OnFileSizeCalculated;

        /// <summary>
        /// The mask the checkboxes showed after the last Differing refresh or bit apply.
        /// ApplyChangedBits diffs against it.
        /// </summary>
        private long        m_checkboxState = -1;
        /// <summary>
        /// -1 has every bit set, which ticks every platform.
        /// </summary>
        private long        m_currentValue = -1;
        /// <summary>
        /// True only around the All and None assignments to Value. While set, it lets
        /// ApplyToBoundInspectable write the whole mask even in Differing state, if that method
        /// runs during the setter's OnValueChanged throw.
        /// </summary>
        private bool        m_bForceSetAllBits = false;

        private WeakEventStruct<InputValueChanged>          m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged>       OnValueChanged => ref m_backing_OnValueChanged;
        public bool BlockShiftShortcuts => false;

        //---------------------------------------------------------------------------------
        public InspectorIncludedFileGadget()
        {
            AllowInspectableBinding = true;
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
            // The handler is registered on a shared manager, so Destroy has to remove it.
            InspectorManager.OnInspectorUpdate.DoEveryTime(InspectorUpdateEvent);
            OnFileSizeCalculated += FileSizeCalculateComplete;
        }

        //---------------------------------------------------------------------------------
        public override void Destroy()
        {
            base.Destroy();
            InspectorManager.OnInspectorUpdate.Remove(InspectorUpdateEvent);
            OnFileSizeCalculated = null;
        }
        
        //---------------------------------------------------------------------------------
        private long Value
        { 
            get { return m_currentValue; }
            set 
            {
                // In Differing state an unchanged value still fires, because the values the
                // targets hold differ from what is shown.
                if (value != m_currentValue || CurrentState == eInspectorCoalesceState.Differing)
                {
                    m_currentValue = value;
                    // The mask is sent as its decimal string; for example, a mask of 5 is sent as
                    // "5".
                    OnValueChanged.Throw(m_currentValue.ToString());
                }
            }
        }

        //---------------------------------------------------------------------------------
        private void ThisLayoutCreated()
        {
            mFileNameLabel = FindGadget<Label>("FileNameLabel", true);
            mFileSizeLabel = FindGadget<Label>("FileSizeLabel", true);
            mAllButton = FindGadget<Button>("AllButton", true);
            mNoneButton = FindGadget<Button>("NoneButton", true);
            mPlatformList = FindGadget<ListBox>("platformList", true);
            mHeaderGrid = FindGadget<Grid>("labels_grid", true);

            if (mPlatformList != null)
            {
                // Each checkbox's Tag is the target key, which is also its bit number in the mask.
                foreach(KeyValuePair<int, string> td in SolbeTec.Utils.Targets.TargetList) 
                {
                    CheckBox newcb = new CheckBox();
                    newcb.LocalisedLabel = td.Value;
                    newcb.Tag = td.Key;
                    newcb.ResizeMode = eStackPanelResizeMode.None;

                    // Any tick rebuilds the whole mask from all checkboxes rather than flipping a
                    // single bit.
                    newcb.OnUpdated.DoEveryTime((bool _checked) => Value = GetValueFromCheckboxes() );

                    mPlatformList.AddListItem(newcb);
                }

                // The list is 20 pixels tall per target, so 10 targets give a 200-pixel list.
                mPlatformList.Height    = new GUIAlignmentInput(20f * SolbeTec.Utils.Targets.TargetList.Count, eGUIAlignmentMode.Pixel, true);
                mPlatformList.Right     = new GUIAlignmentInput(8f, eGUIAlignmentMode.Pixel, true);
            }            

            if (mAllButton != null)
                mAllButton.OnButtonClick.DoEveryTime(() => { m_bForceSetAllBits = true; Value = -1; m_bForceSetAllBits = false; UpdateCheckboxes(Value); });
            if (mNoneButton != null)
                mNoneButton.OnButtonClick.DoEveryTime(() => { m_bForceSetAllBits = true; Value = 0;  m_bForceSetAllBits = false; UpdateCheckboxes(Value); });

        }

        //---------------------------------------------------------------------------------
        protected override bool InspectableDiffersFromCurrent(object _value)
        {
            // A null or non-long value counts as -1 for this comparison.
            return (((_value as long?) ?? -1) != Value);
        }

        //---------------------------------------------------------------------------------
        private long GetValueFromCheckboxes()
        {
            ReadOnlyCollection<GUIBase> children = mPlatformList.Items;
            long mask = 0;
            for (int i=0; i<children.Count; i++)
            {
                CheckBox checkbox = children[i] as CheckBox;
                if (checkbox.Checked == true)
                {
                    // Tags that are not ints are skipped and add no bit.
                    int? targnum = checkbox.Tag as int?;
                    if (targnum != null)
                    {
                        mask |= ((long)1<<(int)targnum);
                    }
                }
            }

            return mask;
        }

        //---------------------------------------------------------------------------------
        private void UpdateCheckboxes(long _copyMask)
        {
            if (mPlatformList == null)
            {
                return;
            }

            ReadOnlyCollection<GUIBase> children = mPlatformList.Items;
            for (int i=0; i<children.Count; i++)
            {
                CheckBox checkbox = children[i] as CheckBox;
                int? targnum = checkbox.Tag as int?;

                if (targnum != null)
                {
                    // A box is ticked when its bit is set; for example, mask 9 ticks the boxes
                    // tagged 0 and 3.
                    bool check = (_copyMask & ((long)1 << (int)targnum)) != 0;
                    checkbox.SetChecked(check);
                }
            }
        }

        //---------------------------------------------------------------------------------
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);
            // Both binding entry points call SetTargets after the base call, so the header follows
            // the new targets.
            SetTargets();
        }

        //---------------------------------------------------------------------------------
        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
            SetTargets();
        }

        //---------------------------------------------------------------------------------
        protected override void SetFromInspectableProperty(object _value)
        {
            // Ignored in Differing state, where SetDifferingCheckboxState sets each box per
            // platform instead of from one value.
            if (CurrentState != eInspectorCoalesceState.Differing)
            {
                // A null or non-long property reads as -1, which ticks every box.
                m_currentValue = _value as long? ?? -1L;
                long actualValue = m_currentValue;
                UpdateCheckboxes(actualValue);
            }
        }

        //---------------------------------------------------------------------------------
        protected override object ApplyToBoundInspectable(object _newvalue = null)
        {
            // Applying a multipart state is NOT allowed. We shouldn't be able to hit this code with
            // a multipart state but if we AREN'T in multipart, or we Ctrl+click to force ALL state, we 
            // write out the list of checkboxes, or if not then we apply changed flags to all objects
            if (CurrentState != eInspectorCoalesceState.Differing || m_bForceSetAllBits)
            {
                // A long passed in overrides the gadget's own Value.
                long newValue = Value;
                if (_newvalue is long?)
                {
                    newValue = (_newvalue as long?) ?? Value;
                }

                return base.ApplyToBoundInspectableTyped(newValue);
            } 
            else                
            {
                // Multipart! Don't do anything stupid. Find the difference and apply that only!

                ApplyChangedBits(m_currentValue);

                // In this branch each target's mask has already been written by ApplyChangedBits,
                // and a byte zero is returned instead of a typed value.
                return (byte)0;
            }
        }

        //---------------------------------------------------------------------------------
        private void SetTargets()
        {
            // Keeps only GMIncludedFile targets. The cast assumes InspectableInvocationTargets is
            // a List<object>.
            var targets = ((List<object>)InspectableInvocationTargets).Select( _obj => {return _obj as GMIncludedFile; })
                                                .Where(_incFile => _incFile != null);

            bool multiple = targets.Count() > 1;

            if (mHeaderGrid != null && targets.Any())
            {
                GridLayout[] gContentLayout = mHeaderGrid.GridRowLayout;

                if (multiple == true)
                {
                    mTargetIncludedFile = null;

                    // With several files, the name and size rows collapse to zero height and no
                    // single target is kept.
                    gContentLayout[0] = new GridLayout(0, eGridLayoutMode.Pixel);          // name grid
                    gContentLayout[1] = new GridLayout(0, eGridLayoutMode.Pixel);          // size grid

                    mHeaderGrid.GridRowLayout = gContentLayout;
                }
                else
                {
                    mTargetIncludedFile = targets.First();

                    gContentLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion);          // name grid
                    gContentLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion);          // size grid

                    mHeaderGrid.GridRowLayout       = gContentLayout;

                    GMIncludedFile resource         = targets.FirstOrDefault();
                    mFileNameLabel.Caption          = resource?.name;
                    mFileSizeLabel.Caption          = string.Empty;

                    // When a size request is already running, none is started here. Its completion
                    // handler notices the target mismatch and asks again for the current target.
                    if (mActiveFilesizeRes == null)
                        CalculateFileSize(resource);
                }
            }
        }

        //---------------------------------------------------------------------------------
        private void FileSizeCalculateComplete(double filesize, GMIncludedFile _resource)
        {
            if (Destroyed == true)
                return;

            // A result for an earlier target is dropped, and a new request is made for the current
            // one instead.
            if (_resource == mTargetIncludedFile)
            {
                // filesize arrives in KB and is shown in MB above 1024. For example, 1500 KB
                // becomes "1.46" MB, while 800 KB stays "800" KB.
                if (filesize > 1024)
                {
                    filesize                     = filesize / 1024.0f;
                    mFileSizeLabel.LocalisationCaption = "IncludedFile_FileSizeMB";
                }
                else
                    mFileSizeLabel.LocalisationCaption = "IncludedFile_FileSizeKB";

                mFileSizeLabel.LocalisationArguments = new string[] { filesize.ToString($"0.##") };
            }
            else
            {
                if (mTargetIncludedFile != null)
                    CalculateFileSize(mTargetIncludedFile);
            }
        }

        //---------------------------------------------------------------------------------
        private void CalculateFileSize(GMIncludedFile _resource)
        {
            // The path joins the expanded project directory, filePath and name with
            // RalvoVel.Combine.
            string fullpath = RalvoVel.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${project_dir}"), _resource.filePath, _resource.name);
            mActiveFilesizeRes = _resource;

            FileSystem.GetFileSize(fullpath,
                                    (_result, _userData) => 
                                    { 
                                        // Whole-number division happens before the conversion to
                                        // double. For example, 1,536,000 bytes give 1500 KB, and
                                        // any remainder below 1 KB is dropped.
                                        double fileSizeKB = (long)_result / 1024; 
                                        mActiveFilesizeRes = null; 
                                        OnFileSizeCalculated?.Invoke(fileSizeKB, _resource); 
                                    }, 
                                    (_result, _message, _userData) => 
                                    { 
                                        // On failure the request is cleared and the message is
                                        // logged; the size label stays empty.
                                        mActiveFilesizeRes = null; 
                                        Log.WriteLine(eLog.Default, _message );
                                    }, 
                                    0);
        }

#region Implementation of IInspectorInputGadget

        public bool IsLengthyInputOperation
        {
            get
            {
                return false;
            }
        }

        //---------------------------------------------------------------------------------
        public string ValueToString()
        {
            return null;
        }

        //---------------------------------------------------------------------------------
        public void ValueFromString(string _value)
        {
        }

        //---------------------------------------------------------------------------------
        public bool HookOnValueChanged
        {
            get
            {
                return true;
            }
        }

#endregion Implementation of IInspectorInputGadget

#region Implementation of IInspectorGadget

        //---------------------------------------------------------------------------------
        public eInspectorCoalesceState CurrentState { get; protected set; }

        //---------------------------------------------------------------------------------
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            // Differing state recomputes the per-platform display. Any other state re-enables
            // every box and restores its normal style.
            CurrentState = _state;

            if (_state == eInspectorCoalesceState.Differing)
            {
                SetDifferingCheckboxState();
            }
            else
            {
                ReadOnlyCollection<GUIBase> children = mPlatformList.Items;
                for (int i=0; i<children.Count; i++)
                {
                    CheckBox checkbox = children[i] as CheckBox;
                    checkbox.Inactive = false;
                    StyleManager.Set(checkbox, "ins_checkbox_reset");
                }
            }
        }

        //---------------------------------------------------------------------------------
        private void InspectorUpdateEvent(bool _forceUpdate)
        {
            // While targets disagree, the mixed display is rebuilt on every inspector update,
            // which picks up mask changes made elsewhere.
            if (CurrentState == eInspectorCoalesceState.Differing)
            {
                SetDifferingCheckboxState();
            }
        }

        //---------------------------------------------------------------------------------
        private void SetDifferingCheckboxState()
        {
            long checkboxState = 0;
            // The first target serves as the reference, and each platform bit is compared against
            // every other target.
            long multipartActiveBits = (((List<object>)InspectableInvocationTargets).First() as GMIncludedFile).CopyToMask;
            ReadOnlyCollection<GUIBase> children = mPlatformList.Items;
            for (int i=0; i<children.Count; i++)
            {
                CheckBox checkbox = children[i] as CheckBox;
                int platformIndex = (int)checkbox.Tag;
                long platformBit = 1L << platformIndex;
                bool platformState = (multipartActiveBits & platformBit) != 0;
              
                bool allAreEqual = true;
                for (int j=1; j<((List<object>)InspectableInvocationTargets).Count; j++)
                {
                    bool objectPlatformSelected = ((((List<object>)InspectableInvocationTargets)[j] as GMIncludedFile).CopyToMask & platformBit) != 0;
                    if (objectPlatformSelected != platformState)
                    {
                        allAreEqual = false;
                        break;
                    }
                }

                // Platforms on which all targets agree show their shared state, while disagreeing
                // ones are shown ticked, inactive and in the differing style. For example, masks
                // 011 and 001 give bit 0 ticked, bit 1 ticked and differing, and bit 2 clear.
                if (allAreEqual == true)
                {
                    checkbox.SetChecked(platformState);
                    checkbox.Inactive = false;
                    StyleManager.Set(checkbox, "ins_checkbox_reset");
                }
                else
                {
                    checkbox.SetChecked(true);
                    checkbox.Inactive = true;
                    StyleManager.Set(checkbox, "ins_checkbox_differing");
                }

                if (checkbox.Checked == true)
                    checkboxState |= platformBit;
            }

            // Differing bits count as set here, so in that example m_checkboxState is 011.
            m_checkboxState = checkboxState;
        }

        //---------------------------------------------------------------------------------
        private void ApplyChangedBits(long currValue)
        {
            // The diff baseline is what the checkboxes showed last, not any single target's mask.
            long initialValue                       = m_checkboxState;
            long multipartActiveBits                = (((List<object>)InspectableInvocationTargets).First() as GMIncludedFile).CopyToMask;
            ReadOnlyCollection<GUIBase> checkboxes  = mPlatformList.Items;
            long changeOrBits                       = 0L;
            long changeAndBits                      = ~0L;
            long newCheckboxState                   = 0L;
            for (int checkboxId = 0; checkboxId < checkboxes.Count; ++checkboxId)
            {
                CheckBox checkbox       = checkboxes[checkboxId] as CheckBox;
                int platformId          = (int)checkbox.Tag;
                long platformBit        = 1L << platformId;
                bool initialBitState    = (initialValue & platformBit) != 0;
                bool changedBitState    = (currValue & platformBit) != 0;

                // Bits switched on collect in changeOrBits, and bits switched off are cleared from
                // changeAndBits. Example: baseline 0101 and current 0011 give changeOrBits 0010,
                // and changeAndBits with bit 2 cleared.
                if (initialBitState != changedBitState)
                {
                    if (changedBitState == true)
                        changeOrBits |= platformBit;
                    else
                        changeAndBits &= ~platformBit;

                    // A flipped box leaves the differing style, since after the apply every target
                    // shares that bit.
                    checkbox.SetChecked(changedBitState);
                    checkbox.Inactive = false;
                    StyleManager.Set(checkbox, "ins_checkbox_reset");
                }

                if (checkbox.Checked == true)
                    newCheckboxState |= platformBit;
            }

            m_checkboxState = newCheckboxState;

            // Each target keeps its other bits. With the example above, a target mask of 1100
            // becomes 1110 after the OR and 1010 after the AND.
            foreach (object target in (List<object>)InspectableInvocationTargets)
            {
                GMIncludedFile gmIncludedFile   = target as GMIncludedFile;
                long incCFToMask                = gmIncludedFile.CopyToMask;
                incCFToMask |= changeOrBits;
                incCFToMask &= changeAndBits;
                gmIncludedFile.CopyToMask       = incCFToMask;
            }
        }
        
        //---------------------------------------------------------------------------------
        public bool IsExpanded { get; set; }

        //---------------------------------------------------------------------------------
        public void SetNameAndTooltip(string _name, string _tooltip)
        {
            
        }

        //---------------------------------------------------------------------------------
        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {

        }

        //---------------------------------------------------------------------------------
        public bool IsNameGadget(GUIBase _gadget)
        {
            // Never reports a name gadget, and the name and tooltip setters above do nothing.
            return false;
        }
#endregion Implementation of IInspectorGadget
    }
}
