/*
 * Holds the editor's per-extension language definitions and the shared snippet collection. Files
 * with no extension, or one that has no registered definition, fall back to a PlainTextDef.
 * Snippet loading adds to the existing collection, so repeated loads accumulate.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen.Config.Languages;

namespace FendaRen.Config
{
    public class EditorConfig
    {
        private Dictionary<string, CodeDefinition> m_codeDefs;
        private CodeDefinition m_defaultCodeDef;
        private CodeSnippets m_snippets;

        public void AddCodeLanguageDef(string _extension, CodeDefinition codeDef)
        {
            // Registering the same extension again replaces the earlier definition.
            m_codeDefs[_extension] = codeDef;
        }

        public CodeDefinition GetCodeLanguageDef(string _filename)
        {
            string ext = RalvoVel.GetExtension(_filename);
            // The range [1..] drops the first character of the returned extension, so keys must be
            // registered without it. The dictionary's default comparer makes lookups
            // case-sensitive.
            if (ext.Length == 0 || !m_codeDefs.TryGetValue(ext[1..], out CodeDefinition codeDef))
                return m_defaultCodeDef;
            return codeDef;
        }

        public CodeSnippets GetSnippets()
        {
            return m_snippets;
        }

        public EditorConfig()
        {
            m_codeDefs = new();
            m_defaultCodeDef = new PlainTextDef();
            m_snippets = new();
        }

        public void LoadSnippets(string[] _snippets)
        {
            // The constructor always creates m_snippets, so this normally appends. Same-named
            // snippets replace earlier ones, and a null array is ignored.
            if (m_snippets == null)
                m_snippets = new(_snippets);
            else
                m_snippets.Append(_snippets);
        }
    }
}
