/*
 * Pairs one edit's cursor and selection info with the operations that make it up.
 */
#pragma warning disable CS0282

namespace FendaRen.Text;

public class TextEditGroup
{
    public TextEditInfo EditInfo;
    public TextEditOp[] EditOps;

    public TextEditGroup(TextEditInfo _info)
    {
        EditInfo = _info;
    }
}
