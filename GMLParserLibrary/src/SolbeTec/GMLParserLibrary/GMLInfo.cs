/*
 * Holds what parsing one piece of GML source produced: the syntax tree root, comment and string
 * ranges, lex errors, declared names, enums, macros, regions, symbol references and nested
 * function infos in m_subFuncs. GMLEnum pairs an enum's node with its entries keyed by entry name.
 * Reference lookups recurse into the nested infos, and script argument counts are worked out from
 * the reference table and m_args. Actions queued with AddPostAllScriptsLoaded are stored in
 * m_postLoadAllScripts, with a signature taking this info and two error lists.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.GMLParserLibrary
{
	public class GMLEnum
	{
		public readonly YYGMLAstNode			m_node;
		public readonly Dictionary<string, YYGMLAstNode>	m_entries;

		public GMLEnum(YYGMLAstNode _node, Dictionary<string, YYGMLAstNode> _enums)
		{
			m_node = _node;
			m_entries = _enums;
		}
	}

	public class GMLInfo
	{
		public YYGMLAstNode							m_root;
		public GMLLexer.RangeInfo							m_rootRangeInfo;
		public string								m_name;
		public bool									m_compiles;
		public bool									m_isScript;
		public List<GMLLexer.RangeInfo>						m_comments;
		public List<GMLLexer.RangeInfo>						m_strings;
		public List<YYLexError>							m_errors;
		public Dictionary<string, string>					m_locals;
		public Dictionary<string, string>					m_statics;
		public Dictionary<string, string>					m_globals;
		public Dictionary<string, string>					m_globalVars;
		public Dictionary<string, GMLEnum>					m_enums;
		public List<GMLLexer.YYDocEntry>						m_docEntries;
		public Dictionary<string, Dictionary<string, GMLMacro>>	m_macros;
		public List<GMLRegion>							m_regions;
		
		public Dictionary<string, List<YYLexPos>>				m_references;
		public Dictionary<string, List<YYLexPos>>				m_referencesLVars;
		public Dictionary<string, List<YYLexPos>>				m_referenceFuncs;
		/// <summary>
		/// Nested infos; IsReference searches them recursively, so a name used only inside one
		/// still counts for this info.
		/// </summary>
		public List<GMLInfo>								m_subFuncs;
		public List<GMLArgument>							m_args;
		public List<Action<GMLInfo, IList<YYLexError>, IList<YYLexError>>>	m_postLoadAllScripts;

		// functions for creating the info
		internal GMLInfo(string _name, bool _isScript)
		{
			m_root = null;
			
			m_name 				= _name;
			m_compiles 			= false;
			m_isScript 			= _isScript;

			m_comments 			= new List<GMLLexer.RangeInfo>();
			m_strings 			= new List<GMLLexer.RangeInfo>();
			m_errors 			= new List<YYLexError>();
			m_locals 			= new Dictionary<string, string>();
			m_statics 			= new Dictionary<string, string>();
			m_globals 			= new Dictionary<string, string>();
			m_globalVars 		= new Dictionary<string, string>();
			m_enums 			= new Dictionary<string, GMLEnum>();
			m_docEntries 			= new List<GMLLexer.YYDocEntry>();
			m_macros 			= new Dictionary<string, Dictionary<string, GMLMacro>>();
			m_regions 			= new List<GMLRegion>();

			m_references 		= new Dictionary<string, List<YYLexPos>>();
			m_referencesLVars 		= new Dictionary<string, List<YYLexPos>>();
			m_referenceFuncs 		= new Dictionary<string, List<YYLexPos>>();
			m_subFuncs			= new List<GMLInfo>();
			m_args				= new List<GMLArgument>();
			m_postLoadAllScripts	= new List<Action<GMLInfo, IList<YYLexError>, IList<YYLexError>>>();
		}
		
		/// <summary>
		/// Assigns every list and dictionary from _info instead of building new ones, so both
		/// objects share them and an addition through either shows in both.
		/// </summary>
		internal GMLInfo(GMLInfo _info)
		{
			m_root = _info.m_root;

			m_name 			= _info.m_name;
			m_compiles 		= _info.m_compiles;
			m_isScript 		= _info.m_isScript;
			                         
			m_comments 		= _info.m_comments;
			m_strings 		= _info.m_strings;
			m_errors		= _info.m_errors;
			m_locals		= _info.m_locals;
			m_statics		= _info.m_statics;
			m_globals		= _info.m_globals;
			m_globalVars	= _info.m_globalVars;
			m_enums			= _info.m_enums;
			m_docEntries	= _info.m_docEntries;
			m_macros		= _info.m_macros;
			m_regions		= _info.m_regions;
			                                         
			m_references 	= _info.m_references;
			m_referencesLVars 	= _info.m_referencesLVars;
			m_referenceFuncs 	= _info.m_referenceFuncs;
			m_subFuncs		= _info.m_subFuncs;
			m_args			= _info.m_args;
			m_postLoadAllScripts	= _info.m_postLoadAllScripts;

			// Only this constructor fills m_rootRangeInfo; with no root, or through the other
			// constructor, it keeps its default value.
			if (m_root != null)
			{
				m_rootRangeInfo = m_root.GetRangeIncChildren();
			}
		}

		internal void	AddReference(string _name, YYLexPos _pos, bool _setLone = true)
		{
			List<YYLexPos>									refs = null;

			if (m_references.TryGetValue(_name, out refs) == false)
			{
				refs = new List<YYLexPos>();
				m_references.Add(_name, refs);
			}

			// A new YYLexPos is built from _pos, so setting m_lone changes only the stored entry;
			// with _setLone false, m_lone keeps whatever value the copy got.
			YYLexPos		newRef = new YYLexPos(_pos);
			if (_setLone)
			{
				newRef.m_lone = true;
			}
			
			refs.Add(newRef);
		}

		public bool			IsReference(string _name)
		{
			if (m_references.ContainsKey(_name))
			{
				return true;
			}

			// Depth-first: this info's own keys are checked before any nested info.
			for (int i = 0; i < m_subFuncs.Count; i++)
			{
				if (m_subFuncs[i].IsReference(_name))
				{
					return true;
				}
			}
			
			return false;
		}
		
		internal bool		insideComment(int index)
		{
			foreach (var comment in m_comments)
			{
				// Both bounds are exclusive, so an index equal to start_index or end_index is not
				// counted as inside.
				if (index > comment.start_index && index < comment.end_index)
				{
					return true;
				}
			}
			return false;
		}

		internal bool		insideString(int index)
		{
			foreach (var m_string in m_strings)
			{
				// Same exclusive bounds as insideComment.
				if (index > m_string.start_index && index < m_string.end_index)
				{
					return true;
				}
			}
			return false;
		}

		public int GetOldNumArgumentsForScript()
		{
			int count = 0;

			// Any use of plain "argument" means indexed access, so no fixed count can be given and
			// -1 is returned.
			if (this.m_references.ContainsKey("argument"))
			{
				count = -1;
			}
			else
			{
				int max = 0;
				foreach (var key in this.m_references.Keys)
				{
					if (key.StartsWith("argument"))
					{
						int argumentIndex = 0;
						// The suffix after the eight characters of "argument" must parse as an
						// int; for example argument0 and argument3 give max 4, while a key like
						// "argument_count" fails TryParse and is skipped.
						if (int.TryParse(key.Substring(8), out argumentIndex))
						{
							if (argumentIndex + 1 > max) max = argumentIndex + 1;
						}
					}
				}

				count = max;
			}

			return count;
		}

		public int GetNumArgumentsForScript()
		{
			// A null m_args counts as zero declared arguments.
			int count = this.m_args != null ? this.m_args.Count : 0;

			if (this.m_references.ContainsKey("argument"))
			{
				count = -1; // reference old style arguments so -1 for old style
			}

			return count;
		}

		public void		AddPostAllScriptsLoaded(Action<GMLInfo, IList<YYLexError>, IList<YYLexError>> _action)
		{
			// Only appends the action; nothing here invokes it.
			this.m_postLoadAllScripts.Add(_action);
		}
	}
}
