/*
 * Holds one key binding: a key combination, the command it triggers, and arguments passed to that
 * command; clone gives an independent copy.
 */
using System;

namespace SolbeTec.GUI {
  public class KeyboardMapping
  {
    public string KeyCombo;
    public string Command;
    public object[] args;
    public int redefined;
    public string DisplayString = String.Empty;

    public KeyboardMapping(KeyboardMapping _mapping)
    {
      KeyCombo = _mapping.KeyCombo;
      Command = _mapping.Command;
      // A new array is made so edits to this mapping's argument list do not affect the source, but
      // the elements are the same object references; DisplayString is not copied and keeps its
      // empty default.
      args = new object[_mapping.args.Length];
      for (int i = 0; i < _mapping.args.Length; i++)
      {
        args[i] = _mapping.args[i];
      }
      redefined = _mapping.redefined;
    }

    public KeyboardMapping(string _combo, string _command, object _focus, params object[] _args)
    {
      KeyCombo = KeyboardManager.OrderCombo(_combo);
      Command = _command;
      // Null becomes an empty array so args is never null, which the copy constructor relies on
      // when it reads args.Length.
      if (_args == null)
        _args = new object[0];
      args = _args;
      redefined = 0;
    }
    
    public KeyboardMapping clone()
    {
      return new KeyboardMapping(this);
    }
  }
}
