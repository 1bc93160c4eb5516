/*
 * Plain record of one remapping: a key string, a command name and its argument array.
 */
namespace SolbeTec.GUI;

internal class KeyRemap
{
    public string key;
    public string command;
    public object[] args;

    public KeyRemap(string _new, string _command, object[] _args)
    {
        key = _new;
        command = _command;
        args = _args;
    }
}
