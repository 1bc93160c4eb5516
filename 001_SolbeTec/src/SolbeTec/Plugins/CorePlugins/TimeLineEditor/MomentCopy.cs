using System.Collections.Generic;
using System.Linq;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gamemaker.Properties;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.TimeLineEditor
{
    /// <summary>Provides useful festures for merging a Timeline<see cref="GMTimeline"/>'s code with Event<see cref="GMEvent"/>'s code.</summary>
    class MomentCopy
    {
        /// <summary>Gets the file contents, if it was loaded before via <see cref="LoadFileInMemory"/></summary>
        public string FileContents { get; private set; }

        /// <summary>Gets a value indicating if the original <see cref="GMMoment"/> was a DnD one</summary>
        public bool IsDnD { get; private set; }

        /// <summary>Gets the original moment, which is replaced by this copy</summary>
        public GMMoment OriginalMoment { get; private set; } 

        /// <summary>Gets the moment copy, holding the info about the merged file</summary>
        public GMMoment Moment { get; private set; } 

        /// <summary>Gets the number of steps, that this moment will step off</summary>
        public int StepDelta { get; private set; }

        /// <summary>Gets the index of a temporary file used for the merg of this moment's code, or -1</summary>
        public int TempFileIndex { get; set; } 

        /// <summary>Initializes a new MomentCopy</summary>
        /// <param name="_moment">The original moment</param>
        /// <param name="_deltaStep">The step the moment was moved</param>
        /// <param name="_tempFileIndex">Set the temp file index in case this moment is pasted and a temp file is used for paste merge, or -1 if the target <see cref="GMTimeline"/> is NORMAL</param>
        public MomentCopy( GMMoment _moment, int _deltaStep, int _tempFileIndex )
        {
            // Moment is a duplicate of the original and is given the original's parent, so it
            // belongs to the same timeline. IsDnD records the original's flag at construction.
            OriginalMoment = _moment;
            IsDnD = _moment.evnt.isDnD;
            Moment = _moment.Duplicate<GMMoment>();
            Moment.parent = _moment.parent;
            StepDelta = _deltaStep;
            TempFileIndex = _tempFileIndex;
        }

        /// <summary>Loads the file text for this moment's code into memory, and calls the given <paramref name="_onComplete"/> action in case of success</summary>
        public void LoadFileInMemory( GMTimeline _timeline, System.Action _onComplete )
        {
            GMEvent evnt = Moment.evnt;
            string filename = evnt.adapter<GMEventAdapter>().GetCodePath();

            // An open editor's text is preferred, so unsaved edits are included. In that case
            // _onComplete runs before this method returns. Otherwise it runs later from the read
            // callback.
            if( DocumentHelper.IsDocumentInMemory( filename ) )
            {
                FileContents = DocumentHelper.GetDocumentText( filename );
                if ( _onComplete != null ) 
                    _onComplete();
            }
            else
            {
                FileSystem.ReadText( filename, ( _result, _data ) => 
                {
                    FileContents = _result as string;
                    if ( _onComplete != null ) 
                        _onComplete();
                }, null );
            }
        }

        /// <summary> Merges the file associated with this moment with all of its matching moments and the stored file contents.</summary>
        public void MergeWith( IList< GMEvent > _controllers, GMTimeline _timeline, IWindowInterface _winManager )
        {
            // With no controllers nothing is merged and OnMergeComplete is not raised.
            if( _controllers == null || !_controllers.Any() )
                return;

            new System.Action( () =>
            {
                GMEvent evnt = Moment.evnt;
                string mergeInto = evnt.adapter<GMEventAdapter>().GetCodePath();
                var action = new SourceControlAction( "Merged timeline scripts", null );
                // Slot 0 holds this moment's code and slot i+1 holds the code of controller i. The
                // counter and OnFilesMerged are fields, so one instance handles one merge at a
                // time.
                m_remainingMerges = _controllers.Count + 1; // count the current moment as well

                // Slots are pre-filled so reads that finish in any order can write by index. An
                // entry with no content keeps an empty string in its slot.
                IList< string > mergedContent = new List< string >( m_remainingMerges );
                for( int i = 0; i < m_remainingMerges; i++ )
                    mergedContent.Add( string.Empty );

                OnFilesMerged += () => {
                        // Slots are joined with newlines in slot order, so "a", "", "c" gives
                        // "a\n\nc".
                        CommitMerge( mergeInto, mergedContent.Any() ? mergedContent.Aggregate( ( _c, _n ) => _c + "\n" + _n ) : string.Empty, action );
                    OnFilesMerged.RemoveThis();
                    // Both handlers are attached before End is called, and either outcome raises
                    // OnMergeComplete.
                    action.OnCompleted += ( a, b ) => {
                        if( OnMergeComplete != null )
                            OnMergeComplete.Throw();
                        action.OnCompleted.RemoveThis();
                    };

                    action.OnError += ( a, b ) => {
                        if( OnMergeComplete != null )
                            OnMergeComplete.Throw();
                        action.OnError.RemoveThis();
                    };

                    action.End( false );
                };

                // If any controller's DnD flag differs from this moment's, DnD code must be
                // converted before merging, and that needs the user's consent.
                bool convert = false;
                bool isDnD = Moment.evnt.isDnD;
                foreach( GMEvent controller in _controllers )
                    if( controller.isDnD != isDnD ) {
                        convert = true;
                        break;
                    }


                System.Action merge = new System.Action( () =>
                {
                    MergeFileAsync( mergeInto, false, convert, Moment.evnt, mergedContent, 0, action );

                    foreach( var controller in _controllers )
                    {
                        string filename = controller.adapter<GMEventAdapter>().GetCodePath();
                        // IndexOf returns the first match, so a controller listed twice writes the
                        // same slot twice and leaves another slot empty.
                        MergeFileAsync( filename, true, convert, controller, mergedContent, _controllers.IndexOf( controller ) + 1, action );
                    }
                } );

                if( !convert ) 
                {
                    merge();
                }
                else
                {
                    // If the user cancels, nothing is merged and OnMergeComplete is not raised.
                    var confirmDlg = ConfirmDialog.ShowDialog( "OKCancelDialog", ( ConfirmDialog.eResult _result ) => {
                        if( _result == ConfirmDialog.eResult.OK )
                            merge();
                    }, 
                        "TimelineEditor_ConvertMerge", "DnDConvert_WarningTitle", "machine.Timelines.Convert DnD Confirm", true);
                    if( confirmDlg != null ) 
                        _winManager.SetOwner( confirmDlg );
                }
            } ) ();
        }

        /// <summary>Merges a file either for pasting or for merging timeline moments<see cref="GMMoment"/></summary>
        private void MergeFileAsync(string _filename, bool _delete, bool _convert, GMEvent _event, IList< string > _mergedContent, int _indexInMerge, SourceControlAction action )
        {
            // Files associated with the code file are queued for deletion for every merged file,
            // the target included.
            foreach( var pair in DnDManager.GetAssociatedFiles( _filename ) ) 
                action.DeleteFile( pair.Key );

            System.Action begin = new System.Action( () => 
            {
                string documentText = DocumentHelper.GetDocumentText( _filename );
                if( documentText == null )
                {
                    // Without an open document the file is read from disk. A failed read still
                    // adds an empty entry, so the countdown can reach zero.
                    FileSystem.FileExists(_filename, ( _a, _b ) => {
                        FileSystem.ReadText( _filename, ( _result, _userData ) => {
                            if( _delete )
                                action.DeleteFile( _filename );

                            AddToMerge( _mergedContent, _result.ToString(), _indexInMerge );
                        }, ( _e, _f, _c ) => {
                            if( _delete )
                                action.DeleteFile( _filename );

                            AddToMerge( _mergedContent, string.Empty, _indexInMerge );
                        } );
                    }, null);

                    return;
                }
                else
                {
                    if( _delete )
                        action.DeleteFile( _filename );

                    AddToMerge( _mergedContent, documentText, _indexInMerge );
                }
            } );

            System.Action convertOrNot = new System.Action( () => 
            { 
                // Only DnD events are converted, and the text is read only after the conversion
                // callback fires.
                if( _convert && _event.isDnD )
                {
                    DnDManager.ConvertDocument( _filename, eDnDConversionFlags.ConvertGMLocals, ( string _converted ) => 
                    { 
                        begin();
                    }, true, false );
                }
                else begin();
            } );

            if( _delete )
            {
                // Tabs showing a file that will be deleted are closed before it is read.
                DocumentTabItem.CloseTabs( _filename, ( _closedAny ) => 
                {
                    convertOrNot();
                }); 
            }
            else convertOrNot();
        }

        /// <summary>Add some content to a list of merged contents</summary>
        /// <param name="_mergedContent">An reference to a list, to which the content should be added</param>
        /// <param name="_content">The actual content, which should be added to the list</param>
        /// <param name="_index">The index of the file, which is to be merged</param>
        void AddToMerge( IList< string > _mergedContent, string _content, int _index )
        {
            // Empty content leaves the slot as it was. The last of the count+1 calls raises
            // OnFilesMerged.
            if( !string.IsNullOrEmpty( _content ) )
                _mergedContent[ _index ] = _content;

            if( --m_remainingMerges == 0 && OnFilesMerged != null )
                OnFilesMerged.Throw();
        }

        /// <summary>
        /// Commits a merge to memory or disk
        /// </summary>
        /// <param name="_filename">The file to commit to.</param>
        /// <param name="_content">The content to commit.</param>
        /// <param name="action"></param>
        void CommitMerge( string _filename, string _content, SourceControlAction action )
        {
            // A file that is open in an editor is updated there. Otherwise it is saved through the
            // source control action.
            if( DocumentHelper.IsDocumentInMemory( _filename ) )
            {
                DocumentHelper.UpdateDocument( _filename, _content, true );
            }
            else
                action.SaveTextFile( _filename, _content );
        }

        delegate void FilesMerged();
        /// <summary> Happens when all of the files have been merged into one (even if they were not nessesarry strictly merged but simply copied).</summary>
        WeakEvent<FilesMerged> OnFilesMerged = null;

        public delegate void MergeComplete();

        /// <summary>Happens when all of the files are done merging and have been completely deleted.</summary>
        public WeakEvent<MergeComplete> OnMergeComplete = null;

        #region Member Variables
        int m_remainingMerges = 0;
        #endregion
    };
}
