/*
 * Pairs a key combination string with an eCommand value and a command ID, all set by the
 * constructor and then held in public fields.
 */
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using FendaRen.Commands;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;

namespace SolbeTec.TextEditor
{
    public class KeyMapping
    {
        public string KeyCombo;
        public eCommand Command;
        public string CommandID;

        public string Description
        {
            // Description keeps no value of its own, so changing CommandID also changes
            // Description.
            get { return CommandID; }
        }

        public KeyMapping(string _keyCombo, eCommand _cmd, string _commandID)
        {
            KeyCombo = _keyCombo;
            Command = _cmd;
            CommandID = _commandID;
        }
    }
}
