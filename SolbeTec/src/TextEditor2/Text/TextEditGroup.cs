namespace SolbeTec.TextEditor2.Text
{
    /// <summary>
    /// One undo or redo step: the edit context plus the operations applied within it.
    /// </summary>
    public class TextEditGroup
    {
        public TextEditInfo EditInfo {
            get;
        }
        // The Operations that occured in this group
        public TextEditOp[] EditOps;
      
        public TextEditGroup(TextEditInfo _info) {
            EditInfo = _info;
        }
    };
}
