/*
 * Parses one action XML element into a GMAction_Model created through the IDE model manager,
 * setting fields from each recognised child element and building the argument list from the
 * arguments child. The raw code text is not stored on the action but handed back through the out
 * parameter. Child elements the outer switch does not match are silently skipped, while unknown
 * argument children are logged. Any exception is logged at spam level and the partly filled action
 * is still returned, so callers get whatever fields were read before the failure.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    internal class GMXAction
    {
        // read from xml
        internal static GMAction_Model ReadFromXmlNode(XmlNode _node, GMXFile _gmx, out string _codestring)
        {
            // As an out parameter it must be set on every path; callers see the empty string when
            // no codestring element exists or parsing throws before reaching it.
            _codestring = "";
            GMAction_Model action = IDE.ModelManager.CreateObject<GMAction_Model>("GMAction");
            // Created before the try so the returned action has a non-null list even when parsing
            // fails early.
            action.arguments = new List<GMArgument_Model>();
            try
            {
                foreach (XmlNode childNode1 in _node.ChildNodes)
                {
                    switch (childNode1.Name)
                    {
                        case "libid":
                            // Non-numeric text makes Convert.ToInt32 throw, which jumps to the
                            // catch and abandons every remaining child element.
                            action.libId = Convert.ToInt32(childNode1.InnerText);
                            break;
                        case "id":
                            action.actionId = Convert.ToInt32(childNode1.InnerText);
                            break;
                        case "kind":
                            // The number is cast to the enum without a range check, so a value
                            // with no defined member is kept as it is.
                            action.kind = (eAction)Convert.ToInt32(childNode1.InnerText);
                            break;
                        case "userelative":
                            action.userelative = GMXHelper.GetBoolean(childNode1.InnerText);
                            break;
                        case "isquestion":
                            action.isquestion = GMXHelper.GetBoolean(childNode1.InnerText);
                            break;
                        case "useapplyto":
                            action.useapplyto = GMXHelper.GetBoolean(childNode1.InnerText);
                            break;
                        case "exetype":
                            action.exetype = (eExecuteTypes)Convert.ToInt32(childNode1.InnerText);
                            break;
                        case "functionname":
                            action.functionname = childNode1.InnerText;
                            // Only this one function name is rewritten; every other name is stored
                            // unchanged.
                            if (action.functionname.Equals("action_execute_script"))
                                action.functionname = "script_execute";
                            break;
                        case "codestring":
                            _codestring = childNode1.InnerText;
                            break;
                        case "whoName":
                            action.whoName = childNode1.InnerText;
                            // The object index is looked up from the name so that who and whoName
                            // stay paired.
                            action.who = _gmx.FindObject(action.whoName);
                            break;
                        case "who":
                            action.who = Convert.ToInt32(childNode1.InnerText);
                            // Falls back to "<undefined>" when the name list is not loaded or the
                            // index is out of range; for example who = -1, or who = 5 with three
                            // names. If both whoName and who appear, whichever element comes later
                            // decides both fields.
                            action.whoName = GMXFile.ObjectNames != null && action.who >= 0 && action.who < GMXFile.ObjectNames.Count ? GMXFile.ObjectNames[action.who] : "<undefined>";
                            break;
                        case "relative":
                            action.relative = GMXHelper.GetBoolean(childNode1.InnerText);
                            break;
                        case "isnot":
                            action.isnot = GMXHelper.GetBoolean(childNode1.InnerText);
                            break;
                        case "arguments":
                            // Each argument element yields one argument model, which is added even
                            // when none of its children set a value.
                            foreach (XmlNode selectNode in childNode1.SelectNodes("argument"))
                            {
                                GMArgument_Model argument = IDE.ModelManager.CreateObject<GMArgument_Model>("GMArgument");
                                foreach (XmlNode childNode2 in selectNode.ChildNodes)
                                {
                                    switch (childNode2.Name)
                                    {
                                        case "kind":
                                            argument.kind = (eArgTypes)Convert.ToInt32(childNode2.InnerText);
                                            break;
                                        case "timeline":
                                        case "font":
                                        case "room":
                                        case "object":
                                        case "script":
                                        case "path":
                                        case "background":
                                        case "sound":
                                        case "sprite":
                                        case "string":
                                            // Empty text leaves the value untouched, so with
                                            // several resource children in one argument the last
                                            // non-empty one wins.
                                            if (childNode2.InnerText != "")
                                            {
                                                argument.value = childNode2.InnerText;
                                                break;
                                            }
                                            break;
                                        default:
                                            GMXHelper.LogUnknownNode("GMAction, Args", childNode2);
                                            break;
                                    }
                                }
                                action.arguments.Add(argument);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so a malformed action never reaches the caller
                // as an error.
                Log.WriteLine(eLog.Spam, ex.Message);
            }
            return action;
        }
    }
}
