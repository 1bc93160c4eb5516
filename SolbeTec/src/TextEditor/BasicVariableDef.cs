/*
 * Fills a code definition's variable list with each trimmed, non-blank line of the given text,
 * then builds its symbol lists.
 */
using System;

namespace SolbeTec.TextEditor
{
    class BasicVariableDef : FendaRen.Config.CodeDefinition
    {
        public BasicVariableDef(string _variables)
        {
            var lines = GetLines(_variables);

            foreach (var line in lines)
            {
                string l2 = line.Trim();
                if (l2.Length > 0)
                {
                    m_variables.Add(l2);
                }
            }

            BuildSymbolLists();
        }
    }
}
