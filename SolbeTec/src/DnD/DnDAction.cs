/*
 * Represents one placed action of the visual scripting editor, pairing a DnDActionDefinition with
 * a per-instance hash, arguments, flags and child actions, and writes itself out as GML text.
 * Export first reads the current arguments from the owner node. It then writes a block of /// @DnD
 * metadata lines (or comment lines in other conversion modes) and records where its code begins.
 * Finally it exports the children into a separate builder and hands both builders to the
 * definition's code section. DnDActionStyle carries the CSS colour for one action category, and
 * DnDAction caches one style per category in a static dictionary shared by all actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.DnD.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD
{
    public class DnDActionStyle : GUIStyle
    {
        [CSS("color", "the color of the action", eCSSMode.Style)]
        public Colour Color { get; set; }

        public DnDActionStyle(string _style)
        {
            StyleName = _style;
        }
    }
    
    public class DnDAction
    {
        private static readonly System.Random Rand = new System.Random();

        /// <summary>
        /// Stands in for a line break so multi-line comments and argument values fit on one
        /// metadata line. Each \r\n, \r and \n becomes this text; for example, a\r\nb is written as
        /// a$(13_10)b.
        /// </summary>
        internal const string LINEBREAK_REPLACEMENT = "$(13_10)";

        internal int VariableInputCount
        {
            get; set;
        }

        internal int LineNumber
        {
            get; set;
        }

        internal DnDNode OwnerNode
        {
            get; set;
        }

        internal DnDActionDefinition Definition
        {
            get; private set;
        }
        
        private TextureRef m_iconTexture;
        public TextureRef IconTexture
        {
            get
            {
                Texture actualTexture;
                // Loaded once and then cached. If the actual texture is not available on that
                // first call, the Nearest filter is not applied on later calls either.
                if (m_iconTexture != null)
                {
                    return m_iconTexture;
                }
                m_iconTexture = TextureManager.Load(Definition.ImageFileName);
                if ((actualTexture = m_iconTexture.GetActualTexture()) != null)
                {
                    actualTexture.Filter = global::Core.CoreOS.Graphics.RendererTextureFlags.Nearest;
                }
                return m_iconTexture;
            }
        }

        public string Hash
        {
            get; internal set;
        }

        public double Version
        {
            get; internal set;
        }

        public string Comment
        {
            get; internal set;
        }


        private static readonly IDictionary<eActionCategory, DnDActionStyle> ms_styles = new Dictionary<eActionCategory, DnDActionStyle>();
        
        
        public DnDActionStyle Styling
        {
            get
            {
                if (ms_styles.ContainsKey(Definition.Category))
                    return ms_styles[Definition.Category];

                string style;
                switch (Definition.Category)
                {
                    case eActionCategory.Variables:
                        style = "dnd_category_variables";
                        break;
                    case eActionCategory.Conditionals:
                        style = "dnd_category_conditionals";
                        break;
                    case eActionCategory.Functions:
                        style = "dnd_category_functions";
                        break;
                    case eActionCategory.Constants:
                        style = "dnd_category_constants";
                        break;
                    case eActionCategory.Drawing:
                        style = "dnd_category_drawing";
                        break;
                    case eActionCategory.Audio:
                        style = "dnd_category_audio";
                        break;
                    case eActionCategory.Particles:
                        style = "dnd_category_particles";
                        break;
                    // Categories without a style name get a fresh, uncached style with an empty
                    // name on every call.
                    default:
                        return new DnDActionStyle("");
                }

                var actionStyle = new DnDActionStyle(style);
                // Cached per category in a static map, so all actions of a category share one
                // style object.
                ms_styles[Definition.Category] = actionStyle;

                return actionStyle;
            }
        }

        public bool HasBreakpoint
        {
            get; set;
        }

        public bool DisableOutput
        {
            get; set;
        }

        public string Name
        {
            get { return Definition.DisplayName; }
        }

        public string Description
        {
            get { return Definition.Description; }
        }

        public string Tags
        {
            get { return Definition.Tags; }
        }

        public string Story
        {
            get { return Definition.Story; }
        }

        public bool ShowStory
        {
            get { return Definition.ShowStory; }
        }

        public eActionProperties ActionProperties
        {
            get { return Definition.ActionProperties; }
        }

        public string QualifiedName
        {
            get { return Definition.QualifiedName; }
        }

        public IDictionary<string, string> Arguments { get; private set; }
        

        public readonly DnDActionApplyTo ApplyTo = new DnDActionApplyTo();

        internal readonly IList<DnDAction> ChildActions = new List<DnDAction>();

        [Obsolete]
        internal IList<string> Arguments_Deprecated { get; set; }
        
        public DnDAction(DnDActionDefinition _definition, string _hash = null)
        {
            VariableInputCount = 1;
            Definition = _definition;
            // Without a given hash, a random non-negative int becomes eight uppercase hex digits;
            // for example, 255 gives 000000FF.
            Hash = !String.IsNullOrEmpty(_hash) ? _hash : $"{Rand.Next():X8}";
            Arguments = new Dictionary<string, string>();
            Arguments_Deprecated = new List<string>();
        }

        /// <summary>
        /// Does nothing for a null node, which keeps the current map.
        /// </summary>
        public void FinalizeArgumentMap(DnDNode node)
        {
            if (node == null)
            {
                return;
            }

            Arguments = node.GetArgumentMap();
        }


        internal void AddMacroExpansions(MacroExpansion _macros)
        {
            _macros.add("applyto", ApplyTo.ToCodeString());
        }

        public void Export(LineStringBuilder _sb, eDnDConversionFlags _flag = eDnDConversionFlags.None, bool _indentation = false, string _codeSection = "gml", DnDAction _parent = null, string _comment = null, bool _commentOutDisabled = false)
        {
            // Without an owner node there are no arguments to read, so nothing at all is exported
            // for this action.
            if(OwnerNode == null)
            {
                Log.WriteLine(eLog.Verbose, "DnD Failure: Cannot export action, owner is null!");
                // Break to debugger to help aid diagnosing GMS-33145
                YYDebug.BreakDebugger();
                return;
            }

            // Refreshed from the node on every export, replacing any map set earlier.
            Arguments = OwnerNode.GetArgumentMap();
            var supplementaries = OwnerNode.GetSupplementarySaveInfo();
            var indentation = _indentation ? "\t" : null;
            bool isDisabled = !DisableOutput || _commentOutDisabled;
            // The None flag writes the full metadata header used to rebuild the action. Other
            // flags write only comment lines, and only when isDisabled is true.
            if (_flag == eDnDConversionFlags.None)
            {
                _sb.Append(indentation).AppendFormat("/// @DnDAction : {0}", Definition.QualifiedName).AppendLine();
                _sb.Append(indentation).AppendFormat("/// @DnDVersion : {0}", Definition.Version.ToString(CultureInfo.InvariantCulture)).AppendLine();
                _sb.Append(indentation).AppendFormat("/// @DnDHash : {0}", Hash).AppendLine();

                if (_comment != null)
                {
                    _sb.Append(indentation).AppendFormat("/// @DnDComment : {0}", Regex.Replace(_comment, @"\r\n?|\n", LINEBREAK_REPLACEMENT)).AppendLine();
                }

                if (VariableInputCount > 1)
                {
                    _sb.Append(indentation).AppendFormat("/// @DnDInput : {0}", VariableInputCount.ToString()).AppendLine();
                }


                if (HasBreakpoint)
                {
                    // This line is followed by an extra empty line.
                    _sb.Append(indentation).AppendLine("/// @DnDBreak : 1").AppendLine();
                }

                if (DisableOutput)
                    _sb.Append(indentation).AppendLine("/// @DnDDisabled : 1");

                if (!OwnerNode.ApplyTo.AppliesToSelf)
                {
                    _sb.Append(indentation).AppendFormat("/// @DnDApplyTo : {0}", OwnerNode.ApplyTo).AppendLine();
                }

                if (_parent != null)
                {
                    _sb.Append(indentation).AppendFormat("/// @DnDParent : {0}", _parent.Hash).AppendLine();
                }

                foreach (var a in Arguments)
                {
                    if (a.Value == null)
                        continue;

                    // @hack: skip arguments if they're set to their default value
                    var gadget = OwnerNode.FindDndArgument(a.Key);
                    // Reflection looks up DefaultValue and InputValue on whatever type the gadget
                    // has. When both exist and their values are equal, the argument is skipped, so
                    // an argument still at its default produces no line.
                    if (gadget != null)
                    {
                        PropertyInfo defaultValueProp = gadget.GetType().GetProperty("DefaultValue");
                        PropertyInfo inputValueProp = gadget.GetType().GetProperty("InputValue");
                        if (defaultValueProp != null && inputValueProp != null && Equals(inputValueProp.GetValue(gadget), defaultValueProp.GetValue(gadget)))
                        {
                            continue;
                        }
                    }


                    var argString = Regex.Replace(a.Value, @"\r\n?|\n", LINEBREAK_REPLACEMENT);
                    // The key comes first: a key count with value 3 is written as /// @DnDArgument
                    // : "count" "3".
                    _sb.Append(indentation).AppendFormat("/// @DnDArgument : \"{1}\" \"{0}\"", argString, a.Key).AppendLine();
                }

                foreach (var supplementary in supplementaries)
                {
                    // Don't output supplementaries if they're empty
                    if (string.IsNullOrEmpty(supplementary.Value))
                    {
                        continue;
                    }

                    var argString = Regex.Replace(supplementary.Value, @"\r\n?|\n", LINEBREAK_REPLACEMENT);
                    _sb.Append(indentation).AppendFormat("/// @DnDSaveInfo : \"{1}\" \"{0}\"", argString, supplementary.Key).AppendLine();
                }
            }
            else if (isDisabled)
            {
                if (_flag == eDnDConversionFlags.ToPreview)
                {
                    _sb.Append(indentation).AppendLine("// " + Language.GetString(Name));
                }

                if (_comment != null)
                {
                    // Split on \n only. Blank and whitespace-only lines are dropped, and every
                    // other line gets a // prefix.
                    var comments = _comment.Split('\n');
                    foreach (var c in comments)
                    {
                        if (!string.IsNullOrWhiteSpace(c))
                            _sb.Append(indentation).AppendLine("// " + c);
                    }
                }
            }

            // Recorded after the header, so it names the builder line where this action's code
            // starts.
            LineNumber = _sb.CurrentLine;

            

            var section = Definition.Codes[_codeSection];
            if (section != null)
            {
                LineStringBuilder lineBuilder = null;
                // Children are written to their own builder, which starts at the same line count,
                // and the code section decides where that text goes.
                if (ChildActions != null && ChildActions.Any())
                {
                    lineBuilder = new LineStringBuilder();
                    lineBuilder.CurrentLine = _sb.CurrentLine;

                    for (int i = 0; i < ChildActions.Count; i++)
                    {
                        var action = ChildActions[i];
                        // Children are matched to the owner node's children by index, so
                        // OwnerNode.Children needs at least as many entries as ChildActions.
                        action.OwnerNode = OwnerNode.Children[i];

                        // This action is passed as the parent, so each child writes an @DnDParent
                        // line with this hash; isDisabled fills the child's indentation argument.
                        action.Export(lineBuilder, _flag, isDisabled, _codeSection, this, action.OwnerNode.Comment, _commentOutDisabled);
                    }
                }

                section.Export(_sb, this, _indentation, lineBuilder, _commentOutDisabled);
                // Each exported action ends with an empty line.
                _sb.AppendLine();
            }
            else
            {
                // Break to debugger to help aid diagnosing GMS-33145
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Verbose, "DnD code is NULL");
                StudioConsole.WriteLine("Cannot save DnD action '{0}', an error occurred.", QualifiedName);
            }
        }
    }
}
