/*
 * Presents one visual-script action as an editable GUI gadget and keeps its gadget tree, its
 * argument inputs and the underlying DnDAction in step. A constructor takes or builds the action
 * and then builds a layout. When the action allows extra fields the layout is regenerated with
 * duplicated input sets; otherwise it is loaded by name. The constructor then collects the
 * argument gadgets into m_dndGadgets and loads the argument values into them. Argument reads,
 * writes, searches and stories all go through that list, so its depth-first order is the
 * positional argument order. Input, breakpoint, comment and layout-size changes are reported
 * through weak events, and embedded sub-documents are registered in a shared file map while the
 * node has a document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Definitions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using static SolbeTec.Utils.SearchReplace;
using FendaRen;
using static SolbeTec.Core.Utils.DnDLanguage;

namespace SolbeTec.DnD
{
    public class DnDNode : GUIBase
    {
        /// <summary>
        /// Wraps the private action-name constructor so that any exception raised while building
        /// the action or its layout is logged and echoed to the studio console instead of
        /// propagating. On failure the out node is null and the result is false. Nodes made here
        /// are never read-only.
        /// </summary>
        public static bool CreateNew ( string _actionName, DocumentRef _document, out DnDNode _node )
        {
            try
            {
                _node = new DnDNode ( _actionName, _document, false );
                return true;
            }
            catch ( Exception e )
            {
                Log.WriteLine ( eLog.Default, "DnDNode.CreateNew failed for action {0}. Reason: {1}", _actionName, e.ToString ( ) );
                StudioConsole.WriteLine ( "Can't create drag and drop node for action: " + _actionName );
            }

            _node = null;
            return false;
        }

        internal static bool SuppressNodeEvents
        {
            get;
            set;
        }

        /// <summary>
        /// Tag names produced by the last Regenerate: each cloned item's TagName, plus its
        /// "_relative" and "_temp" variants when the clone can be relative or temporary. A fresh
        /// list replaces it on each regeneration, and it stays null until one runs with a non-empty
        /// layout.
        /// </summary>
        internal List<string> DuplicatedTags
        {
            get;
            set;
        }

        /// <summary>
        /// Pixel width of the current root layout as measured in ApplyLayout, raised to the
        /// layout's minimum width when one is set.
        /// </summary>
        public float ActualWidth
        {
            get;
            private set;
        }

        /// <summary>
        /// Pixel height measured the same way; RemoveInputField compares it before and after a
        /// rebuild to report how much the node changed.
        /// </summary>
        public float ActualHeight
        {
            get;
            private set;
        }

        public int ChildCount => Children.Count;

        /// <summary>
        /// True when the definition names a layout; ApplyLayoutFromFile does nothing otherwise.
        /// </summary>
        public bool HasLayout => !string.IsNullOrEmpty ( Action.Definition.LayoutName );
        public bool ShowStory => Action.ShowStory;

        public int VariableInputCount => Action.VariableInputCount;

        public bool ReadOnly { get; set; }

        public eActionProperties ActionProperties => Action.ActionProperties;
        public eActionType ActionType => Action.Definition.ActionType;

        /// <summary>
        /// Resolved from the action on first use and cached in m_style, so later changes to
        /// Action.Styling are not picked up.
        /// </summary>
        public DnDActionStyle Styling => m_style ?? ( m_style = Action.Styling );

        /// <summary>
        /// Writes through to the action and raises OnBreakpointChanged only when the value actually
        /// changes, so setting the same value twice fires nothing.
        /// </summary>
        public bool HasBreakpoint
        {
            get { return Action.HasBreakpoint; }
            set
            {
                if ( Action.HasBreakpoint == value )
                    return;

                Action.HasBreakpoint = value;
                if ( OnBreakpointChanged.HasListeners )
                    OnBreakpointChanged.Throw ( );
            }
        }

        public string UniqueHash => Action.Hash;

        public TextureRef Icon => Action.IconTexture;
        public string Comment
        {
            get { return Action.Comment; }
            set { Action.Comment = value; }
        }

        /// <summary>
        /// Unlike the Comment setter, this raises OnCommentUpdated, and only when the text differs;
        /// search-and-replace uses it so listeners see the replaced comment.
        /// </summary>
        internal void UpdateComment ( string _comment )
        {
            if ( _comment != Comment )
            {
                Comment = _comment;
                OnCommentUpdated.Throw ( );
            }
        }

        public DnDActionApplyTo ApplyTo => Action.ApplyTo;

        /// <summary>
        /// Set only from an "override_title" property change in ArgumentInputChanged; it is null
        /// until then and is passed to stories as an empty string in that case.
        /// </summary>
        public string OverriddenName
        {
            get;
            private set;
        }

        /// <summary>
        /// Like HasBreakpoint, it writes through to the action and fires OnNodeDisableChanged only
        /// on an actual change.
        /// </summary>
        public bool DisableOutput
        {
            get => Action.DisableOutput;
            set
            {
                if ( Action.DisableOutput == value ) return;

                Action.DisableOutput = value;
                if ( OnNodeDisableChanged.HasListeners )
                    OnNodeDisableChanged.Throw();
            }
        }

        /// <summary>
        /// Shared base of the other constructors: sets the read-only state and style, and when a
        /// document is given keeps it and subscribes DocumentRenamed so sub-document mappings
        /// follow the renamed file. A null document leaves m_document null, which turns off
        /// sub-document mapping and makes search replacement use SetInputValue.
        /// </summary>
        private DnDNode ( DocumentRef _document, bool _readOnly )
        {
            ReadOnly = _readOnly;
            StyleName = "dnd_node";

            if ( _document != null )
            {
                m_document = _document;
                m_document.DocumentRenamed.DoEveryTime ( DocumentRenamed );
            }
        }

        private DnDNode ( string _action, DocumentRef _document, bool _readOnly ) :
            this ( _document, _readOnly )
        {
            // Builds a fresh action from the named definition before anything else, since the
            // layout, name and argument steps below all read Action.
            Action = new DnDAction ( DnDManager.FindActionDefinition ( _action ), null );
            Action.ApplyTo.OnApplyToChanged.DoEveryTime ( ApplyTo_Changed );

            // An action that can grow extra input sets and already has more than one needs its
            // layout rebuilt with VariableInputCount - 1 duplicates on top of the file's base set;
            // for example a count of 3 gives the base set plus sets 1 and 2. Every other action
            // loads its named layout unchanged.
            if ( ( ActionProperties & eActionProperties.AllowAddFields ) != 0 && VariableInputCount > 1 )
                ApplyLayout ( Regenerate ( VariableInputCount - 1 ) );
            else
                ApplyLayoutFromFile ( Action.Definition.LayoutName );

            Name = Action.Definition.DisplayName;
            QualifiedName = Action.Definition.QualifiedName;
            // Runs after the layout exists, so the action can map its arguments against this
            // node's gadgets; only this constructor calls it.
            Action.FinalizeArgumentMap ( this );

            // The layout must be applied first because SetArguments fills the gadgets collected
            // there. Current arguments take precedence; otherwise the deprecated positional list
            // is loaded once and then cleared from the action.
            if ( Action.Arguments != null && Action.Arguments.Any ( ) )
                SetArguments ( Action.Arguments );
            else if ( Action.Arguments_Deprecated != null && Action.Arguments_Deprecated.Any ( ) )
            {
                SetArguments ( Action.Arguments_Deprecated );
                Action.Arguments_Deprecated = null;
            }

            // Must follow the QualifiedName assignment, which it reads.
            HookFunctionCallGoto ( );
        }

        /// <summary>
        /// Wraps an existing action and follows the same layout and argument steps as the
        /// action-name constructor, except that FinalizeArgumentMap is not called.
        /// </summary>
        public DnDNode ( DnDAction _action, DocumentRef _document, bool _readOnly ) :
            this ( _document, _readOnly )
        {
            Action = _action;
            Action.ApplyTo.OnApplyToChanged.DoEveryTime ( ApplyTo_Changed );

            if ( ( ActionProperties & eActionProperties.AllowAddFields ) != 0 && VariableInputCount > 1 )
                ApplyLayout ( Regenerate ( VariableInputCount - 1 ) );
            else
                ApplyLayoutFromFile ( Action.Definition.LayoutName );

            Name = _action.Definition.DisplayName;
            QualifiedName = Action.Definition.QualifiedName;

            if ( _action.Arguments != null && _action.Arguments.Any ( ) )
                SetArguments ( _action.Arguments );
            else if ( _action.Arguments_Deprecated != null && _action.Arguments_Deprecated.Any ( ) )
            {
                SetArguments ( _action.Arguments_Deprecated );
                _action.Arguments_Deprecated = null;
            }

            HookFunctionCallGoto ( );
        }

        /// <summary>
        /// For function-call actions, makes a middle-click release on the "function" expression box
        /// open the called function's script. The handler acts when the text box's system flags
        /// still show the middle button held while the buttons reported with the event no longer
        /// include it.
        /// </summary>
        private void HookFunctionCallGoto ( )
        {
            if ( QualifiedName.EndsWith ( "Function_Call" ) )
            {
                foreach ( DnDExpressionInput expInput in m_dndGadgets.Where ( _g => _g is DnDExpressionInput && _g.TagName == "function" ) )
                {
                    expInput.TextBox.OnMouseUp.DoEveryTime
                    (
                        ( float _mousex, float _mousey, eMouseButtons _buttons ) =>
                        {
                            if ( ( expInput.TextBox.SysFlags & eSystemFlags.Mouse_Middle ) == eSystemFlags.Mouse_Middle && ( _buttons & eMouseButtons.Middle ) == 0 )
                                ShowFunctionDefinition ( expInput.TextBox.Text );
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Drops everything from the first '(' onward, so "scr_move(1, 2)" becomes "scr_move". It
        /// then asks the code definitions for a user function of that name and opens its script at
        /// the found row and column in this node's parent window. Nothing happens when no function
        /// is found.
        /// </summary>
        private void ShowFunctionDefinition ( string _fnName )
        {
            int parenIndex = _fnName.IndexOf ( '(' );
            string fnName = parenIndex < 0 ? _fnName : _fnName.Substring ( 0, parenIndex );
            int scriptRow = 0, scriptCol = 0;
            string sourceFile = string.Empty;
            string resPath = null;
            ResourceBase res = TextEditorManager.CodeDef.FindUserFunction ( fnName, ref sourceFile, out scriptRow, out scriptCol, out resPath, null );
            if ( res != null )
            {
                GUIBase parent = GetParentWindow ( );
                ResourcesHelper.OpenResourceScript ( res, sourceFile, scriptRow, scriptCol, parent, resPath );
            }
        }

        /// <summary>
        /// Registers each argument gadget's embedded document in the shared GMLDef.DndParseFileMap,
        /// or unregisters it when _remove is set. Entries are keyed by the sub-document's source
        /// file and point at this node's document file. Gadgets without a document are skipped.
        /// Needs m_document, so callers only run it when a document is set.
        /// </summary>
        private void MapSubDocuments ( bool _remove = false )
        {
            foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
            {
                FendaRen.Document doc = gadget.GetDocument ( );
                if ( doc != null )
                {
                    if ( !_remove ) GMLDef.DndParseFileMap[doc.SourceFile] = m_document.DocumentFile;
                    else if ( GMLDef.DndParseFileMap.ContainsKey ( doc.SourceFile ) ) GMLDef.DndParseFileMap.Remove ( doc.SourceFile );
                }
            }
        }

        private void DocumentRenamed ( string _newdocument )
        {
            // Re-running the mapping overwrites each entry with the document's new file name.
            MapSubDocuments ( );
        }

        public DnDNode GetChildNode ( int _index )
        {
            // Out-of-range indexes, including negative ones, yield null rather than throwing.
            if ( Children.Count > _index && _index > -1 )
                return Children[_index];

            return null;
        }

        public void AddChildNode ( DnDNode _node, int _index = -1 )
        {
            // Keeps Children and Action.ChildActions in the same order by inserting into both at
            // the same position. Nodes whose action type cannot contain a branch ignore the call,
            // as do nodes already present; -1 or any index at or past the end appends.
            if ( !ActionType.HasFlag ( eActionType.CanContainBranch ) )
                return;

            if ( Children.Contains ( _node ) )
                return;

            if ( _index == -1 || _index >= Children.Count )
            {
                Action.ChildActions.Add ( _node.Action );
                Children.Add ( _node );
                return;
            }

            Action.ChildActions.Insert ( _index, _node.Action );
            Children.Insert ( _index, _node );
        }

        public void RemoveChildNode ( DnDNode _node )
        {
            // Removes by reference from both lists, and a node that is not present leaves both
            // unchanged. Actions that cannot contain a branch ignore the call.
            if ( !ActionType.HasFlag ( eActionType.CanContainBranch ) )
                return;

            Action.ChildActions.Remove ( _node.Action );
            Children.Remove ( _node );
        }

        public void ClearChildren ( )
        {
            if ( !ActionType.HasFlag ( eActionType.CanContainBranch ) )
                return;

            Action.ChildActions.Clear ( );
            Children.Clear ( );
        }

        public void AddInputField ( )
        {
            // Is this an action that allows additional fields to be created?
            if ( ( Action.ActionProperties & eActionProperties.AllowAddFields ) == 0 )
                return;

            // Yes so increase the layout size with a duplicate of the repeated parameters
            m_blockInputChanged = true;
            // Values are captured by tag before the layout is replaced, because ApplyLayout
            // rebuilds m_dndGadgets. SetArguments then restores them by TagName2, and the new
            // set's inputs keep their defaults. Regenerate gets the old count, one more duplicate
            // than before, and the count is raised only afterwards. Example: with a count of 2,
            // Regenerate(2) builds the base set plus sets 1 and 2, then the count becomes 3 and
            // OnInputAdded reports index 2.
            IDictionary<string, string> parameters = GetArgumentMap ( );
            ApplyLayout ( Regenerate ( VariableInputCount ) );
            SetArguments ( parameters );
            Action.VariableInputCount++;
            m_blockInputChanged = false;

            // Alert that we changed layout
            if ( OnInputAdded.HasListeners )
                OnInputAdded.Throw(VariableInputCount - 1);
        }

        /// <summary>
        /// Returns the first gadget of input set _index, found by the LayoutID that Regenerate
        /// gives clones ("input_field_&lt;set&gt;_0"). Throws for a negative index or one above
        /// VariableInputCount.
        /// </summary>
        public GUIBase GetInputField ( int _index )
        {
            if ( _index < 0 || _index > VariableInputCount )
                throw new ArgumentOutOfRangeException ( "_index" );

            // Find the gadget with the variable input number appended to its layoutid
            return FindGadget ( "input_field_" + _index + "_0", true );
        }

        public void RemoveInputField ( int _index )
        {
            if ( _index < 0 || _index > VariableInputCount )
                throw new ArgumentOutOfRangeException ( "_index" );


            // Store the dimensions before the change
            float height = ActualHeight;
            // Values are captured before any change so they can be re-keyed and reapplied after
            // the layout is rebuilt.
            IDictionary<string, string> parameters = GetArgumentMap ( );

            // Ok lets find the gadgets with index equal to targetIndex and remove them
            int arraySize = GetInputDuplicateArray ( ).Length;
            // Shifts every later set down by one. Each gadget of set i, including its relative and
            // temp companions, has its value moved from its TagName2 key to TagName plus "_" plus
            // i - 1. Example: removing set 1 of 3 moves set 2's values onto set 1's keys,
            // overwriting the removed values, while earlier sets keep theirs.
            for ( int i = _index + 1; i < VariableInputCount; ++i )
            {
                IList<IDnDArgumentGadget> list = new List<IDnDArgumentGadget> ( );
                for ( int j = 0; j < arraySize; ++j )
                {
                    string layoutName = "input_field_" + i + "_" + j;
                    FindRowArgumentsById ( layoutName, list );
                }

                foreach ( IDnDArgumentGadget gadget in list )
                {
                    string key = gadget.TagName2;
                    string key2 = gadget.TagName + "_" + ( i - 1 );
                    parameters[key2] = parameters[key];
                    parameters.Remove ( key );
                }
            }

            // Lowering the count before regenerating makes Regenerate build one duplicate set
            // fewer. Keys left over for the old last set find no gadget in SetArguments and are
            // dropped.
            --Action.VariableInputCount;

            // Edit the panel layout to match the new duplicates
            m_blockInputChanged = true;
            ApplyLayout ( Regenerate ( VariableInputCount - 1 ) );
            SetArguments ( parameters );
            m_blockInputChanged = false;

            // The reported height change is the new height minus the old one.
            if ( OnInputRemoved.HasListeners )
                OnInputRemoved.Throw(_index, ActualHeight - height);
        }

        /// <summary>
        /// Builds a layout from the action's JSON layout file, found in the layout folder of its
        /// library, which is taken from the first dot-separated part of the qualified name. The
        /// layout gets _duplicateCount extra copies of the repeatable items. An empty layout file
        /// returns null, which ApplyLayout logs and ignores.
        /// </summary>
        private GUIBase Regenerate ( int _duplicateCount )
        {
            int[] indexArray = GetInputDuplicateArray ( );

            // Grab the json contents of the corresponding layout file
            IList<DnDLayoutItem> items = DnDLayoutHelper.ParseLayoutItems ( RalvoVel.Combine ( DnDManager.GetLibraryLayoutFolder ( Action.Definition.QualifiedName.Split ( '.' )[0] ), Action.Definition.LayoutName ) + ".json" );

            // If the layout is empty we still need to create a dnd node with no properties and no layout
            if ( items.Count == 0 )
                return null;

            if ( indexArray == null ) // If we don't specify on the definition, we'll assume the whole set are variable input and can be duplicated
            {
                // Fill the array
                indexArray = new int[items.Count];
                for ( int i = 0; i < items.Count; i++ )
                {
                    indexArray[i] = i;
                }
            }

            // Clones go straight after the last repeatable item, in order, set by set. Example:
            // repeatable items {2, 3} and _duplicateCount 2 insert four clones at positions 4 to
            // 7, with LayoutIDs input_field_1_0, input_field_1_1, input_field_2_0 and
            // input_field_2_1 and tag suffixes _1, _1, _2 and _2. Set numbers start at 1, leaving
            // the file's own items as the base set.
            int insertIndex = indexArray.Last ( ) + 1;
            DuplicatedTags = new List<string> ( 4 );
            int sourceIndex = 0;
            int duplicatedIndex = 1;
            for ( int i = 0; i < indexArray.Length * _duplicateCount; ++i )
            {
                // Clone the items we want to duplicate into variable inputs
                DnDLayoutItem clone = items[indexArray[sourceIndex]].Clone ( );
                clone.TagSuffix = "_" + duplicatedIndex;
                clone.LayoutID = "input_field_" + duplicatedIndex + "_" + sourceIndex;
                string name = clone.Properties["TagName"] as string;
                DuplicatedTags.Add ( name );
                if ( clone.CanBeRelative )
                    DuplicatedTags.Add ( name + "_relative" );
                if ( clone.IsTemp )
                    DuplicatedTags.Add ( name + "_temp" );

                items.Insert ( insertIndex++, clone );

                // After one pass over the repeatable items, wrap back to the first one and move on
                // to the next set number.
                if ( ++sourceIndex == indexArray.Length )
                {
                    sourceIndex = 0;
                    ++duplicatedIndex;
                }
            }

            return DnDLayoutHelper.GenerateNodeLayout ( items );
        }

        private int[] GetInputDuplicateArray ( )
        {
            // Parses the definition's comma-separated InputItems into layout item indexes; entries
            // that fail to parse stay 0. An empty or all-comma string returns null, which
            // Regenerate treats as every item being repeatable.
            string[] sIndex = Action.Definition.InputItems.Split ( new[] { "," }, StringSplitOptions.RemoveEmptyEntries );
            if ( sIndex.Length > 0 )
            {
                int[] indexArray = new int[sIndex.Length];
                for ( int i = 0; i < sIndex.Length; ++i )
                {
                    int val;
                    if ( int.TryParse ( sIndex[i], out val ) ) indexArray[i] = val;
                }

                return indexArray;
            }

            return null;
        }

        private void FindRowArgumentsById ( string _id, IList<IDnDArgumentGadget> _gadgets )
        {
            // Collects the argument gadget with the given layout id and, when present, its
            // "_relative" and "_temp" companions; ids with no matching argument gadget add
            // nothing.
            if ( FindGadget ( _id, true ) is IDnDArgumentGadget normal ) _gadgets.Add ( normal );
            if ( FindGadget ( _id + "_relative", true ) is IDnDArgumentGadget relative ) _gadgets.Add ( relative );
            if ( FindGadget ( _id + "_temp", true ) is IDnDArgumentGadget temp ) _gadgets.Add ( temp );
        }

        public void SetArguments ( IList<string> _arguments )
        {
            // Positional load: the i-th value goes to the i-th gadget in collection order, and the
            // extra entries of whichever list is longer are ignored.
            int count = Math.Min ( m_dndGadgets.Count, _arguments.Count );
            for ( int i = 0; i < count; ++i )
            {
                IDnDArgumentGadget gadget = m_dndGadgets[i];
                string argument = _arguments[i];
                gadget.LoadFromCodeString ( argument );
            }
        }

        /// <summary>
        /// Either set the arguments in the order in which they appear on the gadget,
        /// or pass in a dictionary that maps in/val pairs to each argument.
        /// </summary>
        public void SetArguments ( IDictionary<string, string> _arguments )
        {
            // Gadgets whose TagName2 is missing from the map keep their current value, and map
            // keys with no matching gadget are ignored.
            foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
            {
                string argument;
                if ( _arguments.TryGetValue ( gadget.TagName2, out argument ) )
                    gadget.LoadFromCodeString ( argument );
            }
        }

        /// <summary>
        /// Build a new list containing the values from all the argument inputs in the node.
        /// Runtime data (for example resource macro strings) will not be saved.
        /// </summary>
        public IList<string> GetArguments ()
        {
            // The order follows m_dndGadgets, so the result can be fed back into the positional
            // SetArguments.
            return m_dndGadgets.Select ( _arg => _arg.GetCodeString ( ) ).ToList ();
        }

        /// <summary>
        /// Use GetArguments() when you want a plain list of inputs, ready to
        /// be used to create an action. This function returns a map instead.
        /// Each key will be the value currently in an input and each value will
        /// contain the string of the input it was derived from. This can be useful
        /// when doing transforms, for example for duplicating variable args.
        /// </summary>
        public IDictionary<string, string> GetArgumentMap ( )
        {
            // Keys are each gadget's TagName2 and values its current code string, which is the
            // form SetArguments and GetStory consume. When two gadgets share a TagName2, the first
            // one's value is kept and the duplicate is logged.
            IDictionary<string, string> map = new Dictionary<string, string> ( );
            foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
            {
                if ( !map.ContainsKey ( gadget.TagName2 ) )
                {
                    map.Add ( gadget.TagName2, gadget.GetCodeString ( ) );
                }
                else
                {
                    // This is a serious error; it means the layout has two gadgets with
                    // the same TagName2 (see TagName - format "x_y" and TagName2 - format "a_b_x_y")
                    Log.WriteLine ( eLog.Developer, "Duplicate argument tag name " + gadget.TagName2 + " in DnD node " +
                        Action.Definition.Name );
                    StudioConsole.WriteLine ( "Duplicate argument tag name " + gadget.TagName2 + " in DnD node " +
                        Action.Definition.Name );
                }
            }

            return map;
        }

        [Obsolete]
        private void LoadSupplementarySaveInfo ( IList<string> _saveInfo )
        {
            // Legacy positional form: supplementary info goes to gadgets by index, up to the
            // shorter of the two lists.
            int count = Math.Min ( m_dndGadgets.Count, _saveInfo.Count );
            for ( int i = 0; i < count; ++i )
                m_dndGadgets[i].LoadSupplementaryInfo ( _saveInfo[i] );
        }

        internal void LoadSupplementarySaveInfo ( IDictionary<string, string> _saveInfo )
        {
            // Actions saved at version 0 go to the positional form, with the dictionary's keys in
            // enumeration order as the values. Later versions match entries to gadgets by
            // TagName2.
            if ( Action.Version == 0 )
            {
                LoadSupplementarySaveInfo ( _saveInfo.Keys.ToList ( ) );
            }
            else
            {
                foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
                {
                    string argument;
                    if ( _saveInfo.TryGetValue ( gadget.TagName2, out argument ) )
                        gadget.LoadSupplementaryInfo ( argument );
                }
            }
        }

        internal IDictionary<string, string> GetSupplementarySaveInfo ( )
        {
            // Mirror of GetArgumentMap for supplementary save data: it is keyed by TagName2, the
            // first gadget wins on a duplicate tag, and the duplicate is logged.
            IDictionary<string, string> saveInfo = new Dictionary<string, string> ( );
            foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
            {
                if ( !saveInfo.ContainsKey ( gadget.TagName2 ) )
                {
                    saveInfo.Add ( gadget.TagName2, gadget.SaveSupplementaryInfo ( ) );
                }
                else
                {
                    Log.WriteLine ( eLog.Developer, "Duplicate argument tag name " + gadget.TagName2 + " in DnD node " +
                        Action.Definition.Name );
                    StudioConsole.WriteLine ( "Duplicate argument tag name " + gadget.TagName2 + " in DnD node " +
                        Action.Definition.Name );
                }
            }

            return saveInfo;
        }

        public IDnDArgumentGadget FindDndArgument ( string _tagName )
        {
            // Matches against TagName2, not TagName, and returns null when nothing matches.
            return m_dndGadgets.FirstOrDefault ( _gadget => _gadget.TagName2 == _tagName );
        }

        public T FindDndGadget<T> ( GUIBase _parent = null ) where T : IDnDGadgetBase
        {
            // Returns the first collected argument gadget of type T, or the default of T when
            // there is none.
            return m_dndGadgets.OfType<T>().FirstOrDefault ();
        }

        internal void PostLoadPatch ()
        {
            // Stamps the definition's version onto the loaded action. It then creates a node for
            // each child action with this node's document and read-only state, appends it to
            // Children and patches it in turn, so the tree below is built depth first.
            Action.Version = Action.Definition.Version;

            foreach ( DnDAction childAction in Action.ChildActions )
            {
                var child = new DnDNode(childAction, m_document, ReadOnly);
                Children.Add(child);

                child.PostLoadPatch ();
            }
        }

        private static void SetVisibility ( IList<IDnDGadgetBase> _gadgets, bool _visible )
        {
            // Disables each gadget when _visible is false and enables it when true; every entry
            // must be a GUIBase or the cast throws.
            foreach ( GUIBase gui in _gadgets.Cast<GUIBase> ( ) )
            {
                gui.RequestDisabled = ( !_visible );
            }
        }

        private void ApplyLayoutFromFile ( string _layoutName )
        {
            // Does nothing for actions without a layout name; otherwise the first gadget created
            // from the named layout becomes the root. An empty result is logged and leaves the
            // node without argument gadgets.
            if ( !HasLayout )
                return;

            IList<IGadget> gadgets = LayoutManager.CreateLayout ( _layoutName );
            if ( gadgets == null || !gadgets.Any ( ) )
            {
                Log.WriteLine ( eLog.Developer, "DnD: No layout for action " + Action.QualifiedName );
                return;
            }

            ApplyLayout ( gadgets[0] as GUIBase );
        }

        private void ApplyLayout ( GUIBase _root )
        {
            // Replaces the current root layout: the old root is detached, the new one added, and
            // the argument gadget list rebuilt from it. A null root is logged and the previous
            // layout and gadgets stay in place.
            if ( _root == null )
            {
                Log.WriteLine ( eLog.Developer, "DnD: No layout for action " + Action.QualifiedName + " (2)" );
                return;
            }

            if ( m_child != null )
                m_child.RemoveFromParent ( );

            m_child = _root;
            AddChildGadget ( _root );

            m_dndGadgets = new List<IDnDArgumentGadget> ( );
            InitialiseDnDGadgets ( _root, m_dndGadgets );

            // Size is measured, then raised to any minimum; for example a 20 pixel root height
            // with a 32 pixel minimum gives an ActualHeight of 32. The minimum is also copied onto
            // this node.
            ActualWidth = _root.Width.ToPixels ( this );
            ActualHeight = _root.Height.ToPixels ( this );
            if ( _root.MinHeight != null )
            {
                float minHeight = _root.MinHeight.ToPixels ( this );
                if ( ActualHeight < minHeight )
                    ActualHeight = minHeight;
                MinHeight = _root.MinHeight;
            }

            if ( _root.MinWidth != null )
            {
                float minWidth = _root.MinWidth.ToPixels ( this );
                if ( ActualWidth < minWidth )
                    ActualWidth = minWidth;
                MinWidth = _root.MinWidth;
            }
        }

        private void ApplyTo_Changed ( string _property )
        {
            // Forwards apply-to changes as an input change named "ApplyTo", with the changed
            // property as the value.
            if ( OnInputChanged.HasListeners )
                OnInputChanged.Throw ( "ApplyTo", _property );
        }

        public string GetStory ( )
        {
            // Without an action or a story template this logs and returns an empty string.
            if ( Action == null || string.IsNullOrEmpty ( Action.Story ) )
            {
                if ( Action != null )
                {
                    Log.WriteLine ( eLog.Developer, "Action " + Action.QualifiedName + " has no story." );
                }
                else
                {
                    Log.WriteLine ( eLog.Developer, "Unknown action has no story. Action was null." );
                }

                return string.Empty;
            }

            // Macros available during localisation: the action's own, overridden_name (empty when
            // there is no title override), input_count, and every argument by its TagName2, so a
            // story can refer to an input by its tag.
            var macroExpansion = new MacroExpansion();
            Action.AddMacroExpansions(macroExpansion);
            macroExpansion.add("overridden_name", OverriddenName ?? "");
            macroExpansion.add("input_count", VariableInputCount.ToString());

            foreach (var kp in GetArgumentMap())
                macroExpansion.add(kp.Key, kp.Value);

            var story = Language.GetString_Unexpanded(RetrieveLocalisation(Action.Story, macroExpansion.get_all()));

            // The default helper macros are added only after the localised text is fetched, so
            // they take part in the final expansion but are not passed to RetrieveLocalisation.
            AddDefaultStoryMacros(macroExpansion);
            return macroExpansion.expand(story, false);
        }

        /// <summary>
        /// Story template for a coordinate pair. Each axis shows the plain value when its relative
        /// flag is '0'. Otherwise it shows the axis letter followed by "+value", leaving out
        /// "+value" when the value is '0'. Example: a relative xpos of 5 gives "x+5", a relative
        /// xpos of 0 gives "x", and an absolute xpos of 5 gives "5".
        /// </summary>
        private static string DND_POS = "${ifeq('${xpos_relative}', '0', '${xpos}', 'x${ifeq(\"${xpos}\", \"0\", \"\", \"+${xpos}\")}')},"
            + "${ifeq('${ypos_relative}', '0', '${ypos}', 'y${ifeq(\"${ypos}\", \"0\", \"\", \"+${ypos}\")}')}";

        /// <summary>
        /// These variants rename only the xpos and ypos macro references, so one template reads
        /// x/y, x1/y1 or x2/y2 together with the matching _relative flags.
        /// </summary>
        private static string DND_POSITION = DND_POS.Replace ( "xpos", "x" ).Replace ( "ypos", "y" );

        private static string DND_POSITION1 = DND_POS.Replace ( "xpos", "x1" ).Replace ( "ypos", "y1" );

        private static string DND_POSITION2 = DND_POS.Replace ( "xpos", "x2" ).Replace ( "ypos", "y2" );

        /// <summary>
        /// Template that passes ${instvar} and a fixed list of instance variable names to the
        /// switch macro; the set variant below uses a shorter list.
        /// </summary>
        private static string DND_GET_INST_VARS = "${switch('${instvar}','x','y','xprevious','yprevious','xstart','ystart','direction','speed'"
            + ",'hspeed','vspeed','visible','persistent','layer','depth','sprite_index','image_index'"
            + ",'image_angle','image_alpha','image_blend','image_xscale','image_yscale','mask_index'"
            + ",'friction','gravity','gravity_direction','score','lives','health','sprite_xoffset'"
            + ",'sprite_yoffset','bbox_left','bbox_top','bbox_right','bbox_bottom','in_sequence')}";

        private static string DND_SET_INST_VARS =
            "${switch('${instvar}','x','y','direction','speed','hspeed','vspeed','visible"
            + "','persistent','layer','depth','sprite_index','image_index','image_angle','image_alpha"
            + "','image_blend','image_xscale','image_yscale','mask_index','friction','gravity"
            + "','gravity_direction','score','lives','health')}";

        /// <summary>
        /// Empty when input_count is '1'; otherwise a space followed by the localised input-count
        /// text, so single-input stories show nothing extra.
        /// </summary>
        private static string DND_INPUT_COUNT = "${ifeq('${input_count}', '1', '', ' ${localised_dnd_input_count}')}";

        /// <summary>
        /// Language key for the localised input-count text, resolved each time the default story
        /// macros are added.
        /// </summary>
        private static string DND_LOCALISED_INPUT_COUNT = "GMLVisualInputCountMacro";

        /// <summary>
        /// The nested macro references inside these templates are expanded against the values
        /// already added to _exp, such as the argument tags and input_count.
        /// </summary>
        private void AddDefaultStoryMacros ( MacroExpansion _exp )
        {
            _exp.add ( "dnd_position", DND_POSITION );
            _exp.add ( "dnd_position1", DND_POSITION1 );
            _exp.add ( "dnd_position2", DND_POSITION2 );
            _exp.add ( "dnd_pos", DND_POS );
            _exp.add ( "dnd_get_inst_vars", DND_GET_INST_VARS );
            _exp.add ( "dnd_set_inst_vars", DND_SET_INST_VARS );
            _exp.add ( "show_input_count", DND_INPUT_COUNT );
            _exp.add ( "localised_dnd_input_count", Language.GetString ( DND_LOCALISED_INPUT_COUNT ) );
        }

        public override string ToString ( )
        {
            // Localised display name followed by the action hash in parentheses.
            return string.Format ( "{0} ({1})", Language.GetString(Name), UniqueHash );
        }

        /// <summary>
        /// Points each collected argument gadget at this node and hooks its property changes.
        /// Removing the handler before adding it keeps a gadget from being subscribed twice when it
        /// is initialised again. Read-only nodes deactivate every gadget that is a GUIBase, and
        /// sub-documents are registered only when a document is set.
        /// </summary>
        private void InitialiseDnDGadgets ( GUIBase _root, IList<IDnDArgumentGadget> _list )
        {
            FindDnDGadgets ( _root, _list );
            foreach ( IDnDArgumentGadget gadget in _list )
            {
                gadget.Node = this;

                gadget.OnPropertyChanged.Remove ( ArgumentInputChanged );
                gadget.OnPropertyChanged.DoEveryTime ( ArgumentInputChanged );

                if ( ReadOnly )
                {
                    GUIBase gui = gadget as GUIBase;
                    if ( gui != null )
                        gui.Deactivated = true;
                }
            }

            if ( m_document != null )
                MapSubDocuments ();
        }

        private void ArgumentInputChanged ( IDnDArgumentGadget _sender, string _property, object _newvalue )
        {
            // Title overrides are applied even while m_blockInputChanged is set, so a rebuilt
            // layout still restores the override.
            if ( _property == "override_title" )
            {
                OverriddenName = _newvalue as string;
                if ( OnNameOverridden.HasListeners )
                    OnNameOverridden.Throw ( OverriddenName );
                return;
            }

            // Other changes are dropped while the layout is rebuilt and reloaded, and only
            // "InputValue" changes reach OnInputChanged, carrying the gadget name and its new code
            // string.
            if ( m_blockInputChanged )
                return;

            if ( _property != "InputValue" )
                return;

            if ( OnInputChanged.HasListeners )
                OnInputChanged.Throw ( _sender.Name, _sender.GetCodeString ( ) );
        }

        /// <summary>
        /// Depth-first pre-order walk over both Gadgets and ChildGadgets; this order becomes the
        /// positional argument order used by SetArguments, GetArguments and search indexes.
        /// DnDCodeInput gadgets are left out, though their children are still walked.
        /// </summary>
        public static void FindDnDGadgets ( GUIBase _root, ICollection<IDnDArgumentGadget> _list )
        {
            var argument = _root as IDnDArgumentGadget;
            if ( argument != null && !(argument is DnDCodeInput) )
                _list.Add ( argument );

            if ( _root.Gadgets != null && _root.Gadgets.Any ( ) )
            {
                foreach ( GUIBase child in _root.Gadgets )
                    FindDnDGadgets ( child, _list );
            }

            if ( _root.ChildGadgets != null && _root.ChildGadgets.Any ( ) )
            {
                foreach ( GUIBase child in _root.ChildGadgets )
                    FindDnDGadgets ( child, _list );
            }
        }


        internal bool HasDependency ( )
        {
            // True when the apply-to target names a resource or any resource-selection argument
            // has a selection; other gadget types are not checked.
            if ( ApplyTo.ApplyToResource && ApplyTo.Resource != null )
                return true;

            foreach ( IDnDArgumentGadget gadget in m_dndGadgets )
            {
                DnDResourceSelection action = gadget as DnDResourceSelection;

                if ( action != null )
                {
                    if ( action.SelectedResource != null )
                        return true;
                }
            }

            return false;
        }

        public void SetTextInputFocus ( IWindowInterface _windowInt )
        {
            // Focuses the first TextBox inside the first argument gadget and selects its text; a
            // node with no arguments or no text box is left alone.
            if ( m_dndGadgets.Count > 0 )
            {
                GUIBase gadget = m_dndGadgets[0] as GUIBase;
                List<GUIBase> foundchildren = new List<GUIBase> ();
                gadget.FindGadgets ( typeof ( TextBox ), foundchildren );
                if ( foundchildren.Count > 0 )
                {
                    _windowInt.SetFocus ( foundchildren[0] );
                    ( foundchildren[0] as TextBox ).SelectAll ( );
                }
            }
        }

        public override void Destroy ( )
        {
            base.Destroy ( );

            // Only comment listeners are cleared here. When a document is set, its sub-documents
            // are also removed from the shared map and the rename hook is detached, so renames no
            // longer reach this node.
            OnCommentUpdated.ClearListeners ( );

            if ( m_document != null )
            {
                MapSubDocuments ( true );
                m_document.DocumentRenamed.Remove ( DocumentRenamed );
            }
        }

        /// <summary>
        /// Null when the node was built without a document.
        /// </summary>
        private readonly DocumentRef m_document;
        private DnDActionStyle m_style;
        /// <summary>
        /// Current root layout gadget, replaced by ApplyLayout.
        /// </summary>
        private GUIBase m_child;
        /// <summary>
        /// Set while the layout is rebuilt and values reloaded, so changes caused by the reload
        /// raise no OnInputChanged.
        /// </summary>
        private bool m_blockInputChanged;
        /// <summary>
        /// The child methods keep this in the same order as Action.ChildActions.
        /// </summary>
        internal readonly IList<DnDNode> Children = new List<DnDNode> ( );
        /// <summary>
        /// Argument gadgets of the current layout in collection order; it starts empty, so the
        /// argument methods do nothing before a layout exists.
        /// </summary>
        private IList<IDnDArgumentGadget> m_dndGadgets = new List<IDnDArgumentGadget> ( 0 );
        public readonly DnDAction Action;
        public readonly string Name;
        public readonly string QualifiedName;

        public DocumentRef Document => m_document;

        public WeakEventStruct<NodeNameOverridden> OnNameOverridden = new WeakEventStruct<NodeNameOverridden> ( );
        public WeakEventStruct<NodeInputChanged> OnInputChanged = new WeakEventStruct<NodeInputChanged> ( );
        public WeakEventStruct<NodeInputAdded> OnInputAdded = new WeakEventStruct<NodeInputAdded> ( );
        public WeakEventStruct<NodeInputRemoved> OnInputRemoved = new WeakEventStruct<NodeInputRemoved> ();
        public WeakEventStruct<EmptyCallback> OnBreakpointChanged = new WeakEventStruct<EmptyCallback> ( );
        public WeakEventStruct<EmptyCallback> OnNodeDisableChanged = new WeakEventStruct<EmptyCallback> ();
        public WeakEventStruct<Action> OnCommentUpdated = new WeakEventStruct<Action> ( );
        /// <summary>
        /// Destroys this node once, guarded by Destroyed, then disposes each child recursively and
        /// skips null entries.
        /// </summary>
        public void Dispose ( )
        {
            if ( Destroyed )
                return;

            Destroy ( );

            if ( Children != null )
                for ( int i = 0; i < Children.Count; ++i )
                    if ( Children[i] != null )
                        Children[i].Dispose ();
        }

        public void FindOccurrences ( Regex _regex, List<Occurrence> _occurrences, SearchParams _p )
        {
            // Searches this node and then each child recursively, so results arrive in pre-order
            // tree order.
            NodeFindOccurrences ( _regex, _occurrences, _p );
            if ( Children != null )
            {
                foreach ( var child in Children )
                    child.FindOccurrences ( _regex, _occurrences, _p );
            }
        }

        void NodeFindOccurrences ( Regex _regex, List<Occurrence> _occurrences, SearchParams _p )
        {
            // argIndex counts every argument gadget, not only string ones, so each occurrence's
            // DndArgIndex is the gadget's index in m_dndGadgets, which HighlightSearchResult uses
            // to find it again.
            int argIndex = 0;
            List<Occurrence> new_occurrences = new List<Occurrence> ();
            foreach ( IDnDArgumentGadget arg in m_dndGadgets )
            {
                new_occurrences.Clear ();
                if ( arg is DnDGadget<string> str_arg )
                {
                    string argStr = str_arg.InputValue;
                    if ( !string.IsNullOrEmpty ( argStr ) )
                    {
                        FindOccurences ( argStr, _regex, argIndex, new_occurrences );
                        if ( ( _p.ReplaceString != null ) && ( new_occurrences.Any () ) )
                        {
                            // Replacing from the last match backward keeps earlier bufferPos
                            // values valid. Example: "ab ab" with matches at 0 and 3 replaced by
                            // "xyz" gives "ab xyz" for position 3 first, then "xyz xyz" for
                            // position 0; going forward would leave the second offset one short.
                            StringBuilder result = new StringBuilder ( argStr );
                            int searchLength = _p.SearchString.Length;
                            for ( int i = new_occurrences.Count - 1; i >= 0; --i )
                            {
                                var occurrence = new_occurrences[i];
                                result.Remove ( occurrence.bufferPos, occurrence.matched.Length );
                                result.Insert ( occurrence.bufferPos, _p.ReplaceString );
                            }

                            string replacedStr = result.ToString ();
                            if ( m_document != null )
                                str_arg.InputValue = replacedStr;
                            else
                                str_arg.SetInputValue ( replacedStr );
                        }
                    }
                }

                // Occurrences keep the positions found before any replacement.
                _occurrences.AddRange ( new_occurrences );
                argIndex++;
            }

            // The comment is searched unless comments are ignored. Its occurrences carry argument
            // index -1, which HighlightSearchResult rejects, and replacements go through
            // UpdateComment so that OnCommentUpdated fires.
            if ( ( !_p.IgnoreComments ) && !string.IsNullOrEmpty ( Comment ) )
            {
                new_occurrences.Clear ();
                FindOccurences ( Comment, _regex, -1, new_occurrences );
                if ( ( _p.ReplaceString != null ) && ( new_occurrences.Any () ) )
                {
                    StringBuilder result = new StringBuilder ( Comment );
                    int searchLength = _p.SearchString.Length;
                    for ( int i = new_occurrences.Count - 1; i >= 0; --i )
                    {
                        var occurrence = new_occurrences[i];
                        result.Remove ( occurrence.bufferPos, occurrence.matched.Length );
                        result.Insert ( occurrence.bufferPos, _p.ReplaceString );
                    }

                    string replacedStr = result.ToString ();
                    UpdateComment ( replacedStr );
                }

                _occurrences.AddRange ( new_occurrences );
            }
        }

        void FindOccurences ( string argStr, Regex _regex, int argIndex, List<Occurrence> argOccs )
        {
            var argLines = argStr.Split ( '\n' );
            int bufferPos = 0;
            string lastArgLine = null;
            for ( var argLineNum = 0; argLineNum < argLines.Length; ++argLineNum )
            {
                if ( lastArgLine != null )
                    bufferPos += ( lastArgLine.Length + 1 );
                lastArgLine = argLines[argLineNum];
                for ( Match m = _regex.Match ( lastArgLine ); Match.Empty != m; m = m.NextMatch () )
                {
                    int charNum = m.Index;
                    Occurrence o = new Occurrence ();
                    o.lineNum = argLineNum;
                    o.charNum = charNum;
                    o.matched = m.Value;
                    o.context = lastArgLine.Replace ( '\r', ' ' );
                    o.bufferPos = bufferPos + m.Index;
                    o.DndHash = Action.Hash;
                    o.DndArgIndex = argIndex;
                    o.DndName = Action.Name;
                    argOccs.Add ( o );
                }
            }
        }

        /// <summary>
        /// Opens the editor view of the string argument named by the result's index and moves to
        /// the match. Returns null for an out-of-range index, a non-string gadget or a gadget with
        /// no view.
        /// </summary>
        public DocumentView HighlightSearchResult ( Result _result )
        {
            DocumentView view = null;
            if ( ( _result.DnDArgIndex >= 0 ) && ( _result.DnDArgIndex < m_dndGadgets.Count ) )
            {
                if ( m_dndGadgets[_result.DnDArgIndex] is DnDGadget<string> str_arg )
                {
                    view = str_arg.GetDocumentView ();
                    if ( view != null )
                    {
                        view.GotoPositionInEditor ( _result.matched, _result.lineNum, _result.charNum );
                    }
                }
            }

            return view;
        }
    }
}
