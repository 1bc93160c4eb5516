/*
 * Converts one 1.x drag-and-drop event from XML into GML source text. ReadFromXmlNode builds the
 * event model from the node's attributes and reads each "action" child through GMXAction into
 * (model, code) pairs. It then hands the list to CompressEvent, which walks it with a shared index
 * n that every Write method moves past the actions it uses up. Blocks, repeat, if/else and
 * applies-to prefixes nest by recursion through WriteGenericAction and WriteAction, while a stack
 * of booleans tracks the current relative mode and writes action_set_relative calls wherever an
 * action needs a different one. Problems are collected in a StringBuilder for the conversion log,
 * and the finished text goes through GMXFile.GML1XReparse.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using System.Text;

#pragma warning disable 618

namespace SolbeTec.GMX
{
    internal sealed class GMEvent
    {
        /// <summary>
        /// Records whether "var __b__;" has already been written into the script being built. It is
        /// reset before each event's actions are compressed, so each event script declares the
        /// variable once, at its first valid conditional action.
        /// </summary>
        static bool ConditionVar = false;

        /// <summary>
        /// Maps event controllers to their "ename" names across every event read; Dictionary.Add
        /// throws ArgumentException if the same controller is added twice.
        /// </summary>
        public static readonly Dictionary<GMEvent_Controller, String> EventLookup = new Dictionary<GMEvent_Controller, String>();

        internal static GMEvent_Model ReadFromXmlNode
            (
            XmlNode _node,
            GMXFile _gmx,
            string _filename,
            Guid _id,
            out String _codestring
            )
        {
            //Create the model
            GMEvent_Model eventModel = IDE.ModelManager.CreateObject<GMEvent_Model>("GMEvent");

            //Now extract the data
            if (_node.Attributes.Count > 0)
            {
                // When the node has any attribute, "eventtype" must be among them; enumb defaults
                // to 0 and ename is recorded only when it is non-empty.
                eventModel.eventtype = Convert.ToInt32(_node.Attributes["eventtype"].Value);
                eventModel.enumb = 0;
                if (_node.Attributes["enumb"] != null)
                {
                    eventModel.enumb = Convert.ToInt32(_node.Attributes["enumb"].Value);
                } 
                if (_node.Attributes["ename"] != null) 
                {
                    string eventName = _node.Attributes["ename"].Value;
                    if (!string.IsNullOrEmpty(eventName))
                    {
                        GMEvent.EventLookup.Add(eventModel.controller, eventName);
                    }
                }
            }

            List<KeyValuePair<GMAction_Model, string>> actions = new List<KeyValuePair<GMAction_Model, string>>();
            XmlNodeList actionNodes;
            actionNodes = _node.SelectNodes("action");
            foreach (XmlNode n in actionNodes)
            {
                string code;
                // Each action yields its model plus its code text, and EXE_CODE actions later
                // write that text.
                GMAction_Model mdl = GMXAction.ReadFromXmlNode(n, _gmx, out code);
                actions.Add(new KeyValuePair<GMAction_Model, string>(mdl, code));
            }

            //We now have actions, we need to convert into code
            ConditionVar = false;
            StringBuilder sbLog = new StringBuilder();
            String codestring = CompressEvent(actions, sbLog);

            if (String.IsNullOrEmpty(_filename))
            {
                // With no file name given, the object's code path for this event's view is used,
                // so the log entry and the reparse below have a name to report.
                _filename = ResourceManager.GetObjectCodePath(_id, eventModel.view, null, false);
            }

            //log any errors
            if (sbLog.Length > 0)
            {
                GMXFile.WriteLocalisedConversionLog("ConversionLog_ConvertingEvent", new string[] { _filename });
                GMXFile.WriteConversionLog(sbLog.ToString());
            }

            //Need to re-munge the code for the specific semantics required
            _codestring = GMXFile.GML1XReparse(codestring, _filename, false, true);

            return eventModel;
        }

        /// <summary>
        /// Converts a list of actions pairs, into a script
        /// </summary>
        private static String CompressEvent(List<KeyValuePair<GMAction_Model, String>> _actions, StringBuilder _sbLog)
        {
            // The first loop decides whether relative mode is tracked at all. The scan stops at
            // the first action that both uses relativeness and is relative, and the value pushed
            // is the relative flag of the first action that uses relativeness. For example, with A
            // (uses relative, not relative) followed by B (relative), false is pushed and the
            // script opens with "action_set_relative(0);". If no action is relative, the stack
            // stays empty and no relative calls are written anywhere.
            Stack<Boolean> relativeStack = new Stack<bool>();
            GMAction_Model first_Relativeness = null;
            foreach (KeyValuePair<GMAction_Model, String> act in _actions)
            {
                GMAction_Model action = act.Key;
                first_Relativeness = first_Relativeness == null && action.userelative ? action : first_Relativeness;
                if (action.userelative && action.relative)
                {
                    //First relative sets the mode...
                    relativeStack.Push(first_Relativeness.relative);
                    break;
                }
            }

            int n = 0;
            string script = "";
            if (relativeStack.Count != 0)
            {
                script += "action_set_relative(" + (relativeStack.Peek() ? 1 : 0) + ");\n";
            }
            // Each Write method moves n forward by the number of actions it used, so the loop ends
            // once every action has been handled.
            while (n < _actions.Count)
            {
                GMAction_Model action = _actions[n].Key;

                //The different types of actions now have different ways of exporting.
                if (action.functionname.Equals("script_execute"))
                {
                    WriteExecuteScript(action, ref n, ref script, _sbLog);
                }
                else
                {
                    WriteGenericAction(_actions, relativeStack, ref n, ref script, _sbLog);
                }

            }

            // When relative mode was tracked, it is switched off at the end of the script;
            // WriteExitAction does the same before each early exit.
            if (relativeStack.Count > 0)
            {
                script += "action_set_relative(0);\n";
            }

            // If a block-comment opener appears anywhere in the script, an empty block comment is
            // appended at the end.
            if (script.Contains("/*"))
            {
                script += "/*  */\n";
            }
            return script;
        }

        /// <summary>
        /// A script_execute action is written as a direct call after any applies-to prefix, with no
        /// braces and no relativeness switch. For an undefined target only the placeholder from
        /// WriteAppliesTo remains. In every case n moves on by one.
        /// </summary>
        private static void WriteExecuteScript(GMAction_Model _action, ref int n, ref string _script, StringBuilder _sbLog)
        {
            bool dummyBraces = false;
            if (WriteAppliesTo(_action, n, ref _script, out dummyBraces, _sbLog))
            {
                WriteExecuteScriptCall(_action, ref _script);
            }
            n++;
        }

        private static void WriteExecuteScriptCall(GMAction_Model _action, ref string _script)
        {
            _script += _action.functionname + "(";
            for (int i = 0; i < _action.arguments.Count; i++)
            {
                // Blank arguments become 0, so the arguments " scr_move " and "" give
                // "script_execute(scr_move,0);".
                string val = _action.arguments[i].value.Trim();
                if (string.IsNullOrEmpty(val))
                {
                    val = "0";
                }
                _script += val;
                if (i < _action.arguments.Count - 1)
                    _script += ",";
            }
            _script += ");\n";
        }

        /// <summary>
        /// Dispatches on the kind of the action at n. BEGIN opens a block, and EXIT and REPEAT have
        /// their own writers. Any other kind is written as a question (if) or as a plain action.
        /// </summary>
        private static void WriteGenericAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            GMAction_Model action = _actions[n].Key;

            switch (action.kind)
            {
                case eAction.ACT_BEGIN:   
                    WriteBlock(_actions, relativeStack, ref n, ref script, _sbLog);
                    break;
                case eAction.ACT_EXIT:
                    WriteExitAction(_actions, relativeStack, ref n, ref script);
                    break;
                case eAction.ACT_REPEAT:
                    WriteRepeatAction(_actions, relativeStack, ref n, ref script, _sbLog);
                    break;
                default:

                    if (action.isquestion)
                    {
                        WriteConditionalAction(_actions, relativeStack, ref n, ref script, _sbLog);
                    }
                    else
                    {
                        WriteNormalAction(_actions, relativeStack, ref n, ref script, _sbLog);
                    }
                    break;
            }
        }
        private static void WriteBlock(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            script += "{\n";
            //skip block action (always before if last action)
            n++;

            // Nested actions are written until an END. A nested BEGIN uses up its own END through
            // recursion, so the first END seen here closes this block.
            while (n < _actions.Count && !(_actions[n].Key.kind == eAction.ACT_END))
            {
                WriteGenericAction(_actions, relativeStack, ref n, ref script, _sbLog);
            }
            // If the list runs out before an END, the block is still closed, so the braces stay
            // balanced.
            if (n < _actions.Count && _actions[n].Key.kind == eAction.ACT_END)
            {
                n++;
            }
            script += "}\n";
        }

        private static void WriteRepeatAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            GMAction_Model action = _actions[n].Key;
            // The count argument is copied as written, and the single action that follows becomes
            // the loop body; that action may itself be a block.
            script += "repeat( " + action.arguments[0].value + " )";
            n++;
            WriteAction(_actions, relativeStack, ref n, ref script, _sbLog);
        }

        private static void WriteExitAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script)
        {
            // An exit skips the reset written at the end of the script, so relative mode is
            // switched off here first.
            if (relativeStack.Count > 0)
                script += "action_set_relative(0);\n";

            script += "exit;\n";
            n++;
        }

        private static void WriteConditionalAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            GMAction_Model action = _actions[n].Key;

            // conditional actions, eg. if <params>
            bool useBraces = false;
            bool validActionsApplies = WriteAppliesTo(action, n, ref script, out useBraces, _sbLog);
            if (validActionsApplies)
            {
                // Braces are needed when there is a with prefix, or when the action's relative
                // flag differs from the current mode. They make the prefix and the temporary mode
                // switch cover only the assignment to __b__.
                useBraces = useBraces
                    || (action.userelative
                    && relativeStack.Count > 0
                    && relativeStack.Peek() != action.relative);

                if (useBraces)
                {
                    script += "{\n";
                }

                // __b__ is declared once per event script and reused by every later condition.
                if (!ConditionVar)
                {
                    //Declare a condition var for scope
                    script += "var __b__;\n";
                    ConditionVar = true;
                }

                // Example: with false on top of the stack and a relative action, this writes
                // "action_set_relative(1);" before the assignment. PopRelativeness then writes
                // "action_set_relative(0);" after it, and both sit inside the braces.
                bool pushed = PushRelativeness(action, relativeStack, ref script);
                switch (action.exetype)
                {
                    case eExecuteTypes.EXE_CODE:
                        {
                            // For a code action, its stored code text becomes the condition
                            // expression.
                            script += "__b__ = " + _actions[n].Value + ";\n";
                            script += "\n";
                        }
                        break;
                    case eExecuteTypes.EXE_FUNCTION:
                        {
                            if (action.functionname == "script_execute")
                            {
                                script += "__b__ = ";
                                WriteExecuteScriptCall(action, ref script);
                            }
                            else
                            {
                                //Need to name the output
                                script += "__b__ = " + action.functionname + "(";
                                WriteFunctionArguments(action, ref script);
                                script += ");\n";
                            }
                        }
                        break;
                }

                if (pushed)
                {
                    PopRelativeness(relativeStack, ref script);
                }

                if (useBraces)
                {
                    script += "}\n";
                }


                //IF STATEMENT - Output the conditional clause
                script += "if " + (action.isnot ? "!" : "") + "__b__\n";
                // The if body is the single next action or block, written through WriteAction. An
                // ELSE action directly after it brings in one more action as the else body. When
                // isnot is set, the condition reads "if !__b__".
                script += "{\n";
                n++;
                WriteAction(_actions, relativeStack, ref n, ref script, _sbLog);
                script += "}\n";
                if (n < _actions.Count)
                {
                    if (_actions[n].Key.kind == eAction.ACT_ELSE)
                    {
                        script += "else\n";
                        script += "{\n";
                        n++;
                        WriteAction(_actions, relativeStack, ref n, ref script, _sbLog);
                        script += "}\n";
                    }
                }
            }
            else
            {

                //For an invalid applies to warn only in the case where the action was a 'if' action
                String ifActions = "";
                // With an undefined applies-to, nothing is written for the condition. n is moved
                // past the question and the action after it, and also past an ELSE and its action
                // if one follows; the positions reached are joined into a warning in the log.
                if (++n < _actions.Count)
                {
                    ifActions += ++n;
                }

                if (n < _actions.Count)
                {
                    if (_actions[n].Key.kind == eAction.ACT_ELSE)
                    {
                        ifActions += ", " + ++n;

                        //Also remove the else
                        if (n < _actions.Count)
                        {
                            ifActions += ", " + ++n;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(ifActions))
                {
                    _sbLog.AppendLine(Language.GetString("ConversionLog_AppliesToUndefinedIF", ifActions));
                }
            }
        }

        private static void WriteNormalAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            GMAction_Model action = _actions[n].Key;

            // EXE_NOTHING actions write nothing but still use up their slot through the n++ at the
            // end.
            if (action.exetype != eExecuteTypes.EXE_NOTHING)
            {
                // normal action

                bool useBraces = false;
                bool validActionAppliesTo = WriteAppliesTo(action, n, ref script, out useBraces, _sbLog);
                if (validActionAppliesTo)
                {
                    useBraces = useBraces
                        || (action.userelative && relativeStack.Count > 0 && relativeStack.Peek() != action.relative);

                    if (useBraces)
                    {
                        script += "{\n";
                    }

                    bool pushed = PushRelativeness(action, relativeStack, ref script);

                    switch (action.exetype)
                    {
                        case eExecuteTypes.EXE_CODE:
                            if (string.IsNullOrEmpty(_actions[n].Value))
                            {
                                // With no code text, a one-argument action is written as a raw
                                // line and a two-argument action as an assignment to its first
                                // argument. Under relative mode the assignment becomes "+=": the
                                // arguments "x" and "5" give "x += 5;" when true is on top of the
                                // stack and "x = 5;" otherwise.
                                if (action.arguments.Count == 1)
                                {
                                    script += action.arguments[0].value + "\n";
                                }
                                else if (action.arguments.Count == 2)
                                {
                                    script += action.arguments[0].value;
                                    script += (relativeStack.Count > 0 && relativeStack.Peek() ? " += " : " = ");
                                    script += action.arguments[1].value + ";\n";
                                }
                                else 
                                {
                                    // Other argument counts have no conversion. The debugger break
                                    // and the critical log entries report the action id, and the
                                    // raw argument values are written after a comment line.
                                    YYDebug.BreakDebugger();
                                    Log.WriteLine(eLog.Critical, "Importing: Failed to convert 1.x Drag and Drop action id: " + action.actionId);
                                    StudioConsole.WriteLine("ERROR Importing: Failed to convert 1.x Drag and Drop action id: " + action.actionId);
                                    script += "// unknown action conversion\n";
                                    foreach (GMArgument_Model arg in action.arguments)
                                    {
                                        script += arg.value + " ";
                                    }
                                    script += "\n";
                                }
                            }
                            else
                            {
                                String codeblock = _actions[n].Value;
                                // The placeholders argument0, argument1 and so on in the code text
                                // are replaced by formatted argument values, so "x = argument0;"
                                // with the string argument hi becomes x = "hi";.
                                for (int i = 0; i < action.arguments.Count; ++i)
                                {
                                    String argumentString = "argument" + i;
                                    if (codeblock.Contains(argumentString))
                                    {
                                        codeblock = codeblock.Replace(argumentString, GetArgumentValue(action.arguments[i]));
                                    }
                                }
                                script += codeblock + "\n";
                            }
                            // The same empty block comment is appended after a code action
                            // whenever the script so far contains a block-comment opener.
                            if (script.Contains("/*"))
                                script += "/* */\n";
                            break;
                        case eExecuteTypes.EXE_FUNCTION:
                            // script_execute arguments go through WriteExecuteScriptCall, where
                            // blanks become 0 and strings are not quoted. Arguments for other
                            // functions are formatted by GetArgumentValue.
                            if (action.functionname.Equals("script_execute"))
                            {
                                WriteExecuteScriptCall(action, ref script);
                                break;
                            }
                            else
                            {
                                script += action.functionname + "(";
                                WriteFunctionArguments(action, ref script);
                                script += ");\n";
                            }
                            break;
                    }

                    if (pushed)
                    {
                        PopRelativeness(relativeStack, ref script);
                    }


                    if (useBraces)
                    {
                        script += "}\n";
                    }
                }
            }

            // n moves on by one whether or not anything was written, including when the applies-to
            // was undefined.
            n++;
        }

        private static void WriteFunctionArguments(GMAction_Model _action, ref string script)
        {
            for (int i = 0; i < _action.arguments.Count; i++)
            {
                GMArgument_Model arg = _action.arguments[i];
                script += GetArgumentValue(arg);

                if (i < _action.arguments.Count - 1)
                    script += ", ";
            }
        }

        /// <summary>
        /// String arguments are wrapped in double quotes unless they already start with a single or
        /// double quote, so hello becomes "hello" while 'hi' stays as it is. Other kinds lose any
        /// leading and trailing angle brackets, so &lt;5&gt; becomes 5.
        /// </summary>
        private static string GetArgumentValue(GMArgument_Model arg)
        {
            switch (arg.kind)
            {
                case eArgTypes.ARG_STRING:
                case eArgTypes.ARG_STRINGEXP:
                    string up_arg = arg.value;
                    if (!(up_arg.StartsWith("'") || up_arg.StartsWith("\"")))
                    {
                        return "\"" + up_arg + "\"";
                    }
                    else
                        return up_arg;
                default:
                    return arg.value.Trim('<', '>');
            }
        }

        /// <summary>
        /// Uses the same dispatch as WriteGenericAction, but does nothing once n is past the end.
        /// This happens when an if, else or repeat is the last action.
        /// </summary>
        private static void WriteAction(List<KeyValuePair<GMAction_Model, String>> _actions, Stack<Boolean> relativeStack, ref int n, ref string script, StringBuilder _sbLog)
        {
            if (n < _actions.Count)
            {
                GMAction_Model action = _actions[n].Key;

                switch (action.kind)
                {
                    case eAction.ACT_BEGIN:
                        WriteBlock(_actions, relativeStack, ref n, ref script, _sbLog);
                        break;
                    case eAction.ACT_EXIT:
                        WriteExitAction(_actions, relativeStack, ref n, ref script);
                        break;
                    case eAction.ACT_REPEAT:
                        WriteRepeatAction(_actions, relativeStack, ref n, ref script, _sbLog);
                        break;
                    default:
                        if (action.isquestion)
                        {
                            WriteConditionalAction(_actions, relativeStack, ref n, ref script, _sbLog);
                        }
                        else
                        {
                            WriteNormalAction(_actions, relativeStack, ref n, ref script, _sbLog);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the applies-to part of an action. Self is left implicit, while other and any
        /// remaining target value get a "with (...) " prefix and set _braces so callers can wrap
        /// what follows. An undefined target writes a placeholder block instead and logs the
        /// action's 1-based number; the caller's index is unchanged because n is passed by value.
        /// It then returns false so the caller skips the action body. Actions without useapplyto
        /// return true.
        /// </summary>
        private static bool WriteAppliesTo(GMAction_Model _action, int _actionNum, ref string _script, out bool _braces, StringBuilder _sbLog)
        {
            _braces = false;
            if (_action.useapplyto)
            {
                eObject who = (eObject)_action.who;
                switch (who)
                {
                    case eObject.OBJECT_UNDEFINED:
                        {
                            int actionNumber = ++_actionNum;

                            _sbLog.AppendLine(Language.GetString("ConversionLog_AppliesToUndefined", actionNumber));
                            _script += "{ /* action " + actionNumber + " removed as it applies to undefined */ ; }\n";
                            return false;
                        }

                    case eObject.OBJECT_OTHER:
                        _script += "with (other) ";
                        _braces = true;
                        break;

                    case eObject.OBJECT_SELF:
                        // leave self implicit
                        break;

                    default:
                        _script += "with (" + _action.whoName + ") ";
                        _braces = true;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Switches mode and pushes only when relative mode is tracked and the action's flag
        /// differs from the top of the stack. A true return tells the caller that PopRelativeness
        /// must follow.
        /// </summary>
        private static bool PushRelativeness(GMAction_Model action, Stack<Boolean> relativeStack, ref string script)
        {
            if (action.userelative && relativeStack.Count > 0 && relativeStack.Peek() != action.relative)
            {
                script += "action_set_relative(" + (action.relative ? 1 : 0) + ");\n";
                relativeStack.Push(action.relative);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the pushed value and, if the new top differs from it, writes the call that
        /// restores the enclosing mode.
        /// </summary>
        private static void PopRelativeness(Stack<Boolean> relativeStack, ref string script)
        {
            bool last = relativeStack.Pop();
            if (relativeStack.Peek() != last)
            {
                script += "action_set_relative(" + (relativeStack.Peek() ? 1 : 0) + ");\n";
            }
        }

        /// <summary>
        /// Numeric codes for an action's applies-to target. WriteAppliesTo handles OBJECT_SELF,
        /// OBJECT_OTHER and OBJECT_UNDEFINED itself. Every other value, including the remaining
        /// members here, is written as a with-target using whoName.
        /// </summary>
        public enum eObject
        {
            OBJECT_SELF = -1,
            OBJECT_OTHER = -2,
            OBJECT_ALL = -3,
            OBJECT_NOONE = -4,
            OBJECT_GLOBAL = -5,
            OBJECT_LOCAL = -7,
            OBJECT_NOTSPECIFIED = -6,
            OBJECT_UNDEFINED = -100
        }
    }
}
