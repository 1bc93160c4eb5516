/*
 * Turns compiler and runner error text into Result entries that point at project resources.
 * ParseCompileError takes a " : "-separated runner line and gets the resource name and a
 * localisation key from the generated code name, using GetItemAndLine and
 * GetResourceInfoFromRunnerName. It then hands object, room-instance, timeline and extension cases
 * to the matching Parse*Error helper, which picks the sub-resource. ParseSyntaxError does the same
 * from a "kind/resource/file" path, while StripProjectPath and ParseErrorContext prepare or mine
 * the text around it. The helpers read result.name as the bare resource name and then overwrite it
 * with display text, so it must be set before they run.
 */
using System;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.MiscPlugins.ErrorParsing;

/// <summary>
/// Common error parsing methods
/// </summary>
internal class CommonErrorParsing
{
    /// <summary>
    /// Gets event info from asset chaos compiler
    /// </summary>
    /// <param name="_event">The event.</param>
    /// <param name="_type">The type.</param>
    /// <param name="_subType">Type of the sub.</param>
    /// <param name="_collisionObjectId">The collision object id.</param>
    public static void GetEventInfoFromAssetCompiler(String _event, out int _type, out int _subType, out GMObject _collisionObjectId)
    {
        // Splits at the first underscore only, so "A_obj_wall" gives type text "A" and sub text
        // "obj_wall", keeping later underscores in the object name; for "A_3" the sub text is "3".
        String typeString = _event.Substring(0, _event.IndexOf('_'));
        String subTypeString = _event.Substring(_event.IndexOf('_') + 1);

        // These defaults hold on every path: collision events leave _subType at 0, and other
        // events leave _collisionObjectId null.
        _collisionObjectId = null;

        _subType = 0;

        // The type comes from EventToString's name lookup; ParseObjectError compares it against
        // each GMEvent.eventType.
        _type = EventToString.GetEventNumFromString(typeString);
        if (_type == (int)SolbeTec.Resources.eventtype_t.ev_collision)
        {
            // For collisions the text after the underscore is an object name, resolved through the
            // resource lookup; a name that is missing or not a GMObject gives null.
            _collisionObjectId = ResourcesHelper.RetrieveResourceByName(subTypeString) as GMObject;
        }
        else
        {
            // Non-numeric sub text leaves _subType at 0, since TryParse writes zero on failure.
            int.TryParse(subTypeString, out _subType);
        }

        // Create and destroy events are always reported with sub-type 0, whatever number followed
        // the underscore.
        if ((int)SolbeTec.Resources.eventtype_t.ev_create == _type || (int)SolbeTec.Resources.eventtype_t.ev_destroy == _type)
        {
            _subType = 0;
        }
    }

    /// <summary>
    /// Gets item and line
    /// </summary>
    /// <param name="_info">The info.</param>
    /// <param name="_line">The line.</param>
    public static String GetItemAndLine(String _info, out String _line, out String _type)
    {
        // Returns the resource name and, through _type, a localisation key, while _line gets the
        // number between the first "(" and ")" as text. Example: "gml_Script_foo(12)" gives name
        // "foo", _line "12" and _type "CompileError_Script".
        String name = "";
        _type = "";
        //remove the line
        String[] parts = _info.Split('(');
        String rest = parts[0];
        // With no "(" there is no line to read: _line becomes "0", name and _type stay empty, and
        // the resource lookup is skipped.
        if (parts.Length <= 1)
        {
            _line = "0";
            return name;
        }

        String[] lines = parts[1].Split(')');
        String sub;
        int intLine = 0;
        // Text that is not a whole number yields 0, so _line always holds integer text, which lets
        // ParseCompileError use Int32.Parse on it.
        int.TryParse(lines[0], out intLine);
        _line = intLine.ToString();
        // Only the text before "(" is classified; the sub-info output is discarded here.
        name = GetResourceInfoFromRunnerName(rest, out sub, out _type);
        return name;
    }

    /// <summary>
    /// Gets resource info from runner name
    /// </summary>
    /// <param name="_info">The info.</param>
    /// <param name="_subinfo">The subinfo.</param>
    public static string GetResourceInfoFromRunnerName(String _info, out String _subinfo, out String _type)
    {
        // Maps a runner-generated code name to the resource name by its prefix and sets _type to
        // the localisation key for that kind; an unknown prefix returns "" with empty outputs.
        // Each Split removes the prefix and keeps index 0, which is the text after it up to any
        // repeat of the same prefix.
        _subinfo = "";
        _type = "";
        string name = "";

        if (_info.StartsWith("gml_GlobalScript_"))
        {
            _type = "CompileError_Script";
            name = _info.Split(new string[] { "gml_GlobalScript_" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }
        else if (_info.StartsWith("gml_Script_"))
        {
            _type = "CompileError_Script";
            name = _info.Split(new string[] { "gml_Script_" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }
        else if (_info.StartsWith("gml_Object_"))
        {
            _type = "CompileError_Object";
            String infoName = _info.Split(new string[] { "gml_Object_" }, StringSplitOptions.RemoveEmptyEntries)[0];
            //scan the name for event info
            int scanStartPos = 0;
            // Collision code names carry the object name before "_Collision_"; when that prefix is
            // an existing GMObject it is returned at once with _subinfo "Collision", so
            // "obj_a_Collision_obj_b" gives "obj_a".
            const String collision = "_Collision_";
            int colPos = infoName.IndexOf(collision, scanStartPos);
            if (colPos != -1)
            {
                //check if resource exists
                String objName = infoName.Substring(0, colPos);
                if (ResourcesHelper.RetrieveResourceByName(objName) is GMObject resource)
                {
                    _subinfo = "Collision";
                    return objName;
                }
            }

            // Otherwise the last segment is taken as the event number, and the loop walks left one
            // underscore-separated segment at a time looking for an event name, because object
            // names may contain underscores. Example: for "obj_player_Step_0" the first segment
            // examined is "Step"; if that is an event name and "obj_player" exists, the cut moves
            // to the underscore before "Step".
            int eventPart = infoName.LastIndexOf('_');
            string scanName = infoName.Substring(0, eventPart);
            int scanStart = scanName.LastIndexOf('_');

            // The loop also stops when the next underscore is at index 0 or absent; if no segment
            // is an event name, eventPart stays at the last underscore and the name is everything
            // before the final segment.
            while (scanStart > 0)
            {
                _subinfo = scanName.Substring(scanStart + 1);
                scanName = scanName.Substring(0, scanStart);

                //is _subinfo an event
                int res = EventToString.GetEventNumFromString(_subinfo);
                if (-1 != res)
                {
                    //check if resource exists
                    if (ResourcesHelper.RetrieveResourceByName(scanName) == null)
                    {
                        // scanStart is positive here, so when the remaining prefix is not a known
                        // resource the cut falls one character after the underscore, keeping it in
                        // the name, rather than on it.
                        eventPart = scanStart > 0 ? scanStart + 1 : scanName.Length;
                    }
                    else
                    {
                        eventPart = scanStart;
                    }
                    // Setting -1 ends the loop at the first event name found, which is the
                    // rightmost one.
                    scanStart = -1;//get out the end is reached
                }
                else
                {
                    //scan to the next underscore
                    scanStart = scanName.LastIndexOf('_');
                }
            }

            // scanName is always a prefix of infoName, so positions found in it are valid cut
            // points in infoName.
            name = infoName.Substring(0, eventPart);
        }
        else if (_info.StartsWith("gml_Room_"))
        {
            _type = "CompileError_RoomCode";
            String infoName = _info.Split(new string[] { "gml_Room_" }, StringSplitOptions.RemoveEmptyEntries)[0];
            // Room creation code names end in "_Create", which is removed:
            // "gml_Room_rm_main_Create" gives "rm_main".
            name = infoName.Substring(0, infoName.Length - "_Create".Length);
        }
        else if (_info.StartsWith("gml_RoomCC_"))
        {
            _type = "CompileError_RoomInstance";
            String[] splitName = _info.Split(new string[] { "gml_RoomCC_" }, StringSplitOptions.RemoveEmptyEntries);
            // _subinfo keeps the full text after the prefix, while name drops "_Create" and then
            // the last segment, so "rm_main_3_Create" gives "rm_main"; ParseInstanceError later
            // reads that dropped segment as an index.
            _subinfo = splitName[0];
            name = _subinfo.Substring(0, _subinfo.Length - "_Create".Length);
            name = name.Substring(0, name.LastIndexOf('_'));
        }
        else if (_info.StartsWith("[V]Shader_"))
        {
            _type = "CompileError_Vertex";
            name = _info.Split(new string[] { "[V]Shader_" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }
        else if (_info.StartsWith("[F]Shader_"))
        {
            _type = "CompileError_Fragment";
            name = _info.Split(new string[] { "[F]Shader_" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }
        else if (_info.StartsWith("Timeline_"))
        {
            _type = "CompileError_Timeline";
            String[] splitName = _info.Split(new string[] { "Timeline_" }, StringSplitOptions.RemoveEmptyEntries);
            _subinfo = splitName[0];
            // Timeline names drop the final segment, the moment: "Timeline_tl_a_2" gives "tl_a".
            name = _subinfo.Substring(0, _subinfo.LastIndexOf('_'));
        }
        return name;
    }


    /// <summary>
    /// Parses the error line
    /// </summary>
    /// <param name="_line">The line.</param>
    public static Result ParseCompileError(String _line)
    {
        // The runner line needs at least three " : "-separated fields. Field [1] is the code name
        // with its line in parentheses, [2] is the message stored as context, and an optional [3]
        // is kept as DnDHash; shorter lines give null.
        String[] stringresults = _line.Split(new string[] { " : " }, StringSplitOptions.RemoveEmptyEntries);
        if (3 > stringresults.Length)
            return null;

        String sobj = stringresults[1];
        String[] bits = sobj.Split('(');
        String script = bits[0];
        String problem;
        String sline;
        // Despite their names, problem receives the line-number text and sline the localisation
        // key chosen from the code-name prefix.
        String name = GetItemAndLine(sobj, out problem, out sline);
        String context = stringresults[2];

        // Find which resource or object or something this is
        String dnd = stringresults.Length > 3 ? stringresults[3] : null;
        Result result = new Result();
        // The resource is attached only when the lookup finds one; result.name is set either way.
        ResourceBase pResource = ResourcesHelper.RetrieveResourceByName(name);
        if (pResource != null)
            result.resource = pResource;
        // Must be set before the Parse*Error calls below, which cut the event, instance or moment
        // text off sobj using result.name.Length.
        result.name = name;
        result.DnDHash = dnd;
        result.script = script;

        // GetItemAndLine only produces integer text, so this parse does not throw.
        int lineNum = Int32.Parse(problem);
        int charNum = 0;
        String matched = "";

        if (script.StartsWith("gml_Script"))
        {
            result.type = ResultType.SCRIPT;
        }
        else if (script.StartsWith("gml_Object"))
        {
            result.type = ResultType.OBJECT;
            ParseObjectError(sobj, pResource as GMObject, result);
        }
        else if (script.StartsWith("[V]Shader"))
        {
            result.type = ResultType.SHADER_VERT;
            //subtract one off the line number on shaders for some reason
            lineNum--;
        }
        else if (script.StartsWith("[F]Shader"))
        {
            result.type = ResultType.SHADER_FRAG;
            //subtract one off the line number on shaders for some reason
            lineNum--;
        }
        else if (script.StartsWith("gml_RoomCC"))
        {
            // Reached ahead of the "gml_Room" test below; that order matters because "gml_Room" is
            // a prefix of "gml_RoomCC" and would otherwise claim instance code.
            result.type = ResultType.ROOM_INST;
            ParseInstanceError(sobj, result);
        }
        else if (script.StartsWith("gml_Room"))
        {
            result.type = ResultType.ROOM_CODE;
        }
        else if (script.StartsWith("Timeline"))
        {
            result.type = ResultType.TIMELINE;
            ParseGMATimelineError(sobj, pResource as GMTimeline, result);
        }
        else if (script.StartsWith("Extension"))
        {
            // Extension errors are parsed from the whole line and returned at once. That way the
            // line, character, context and localised name set below do not overwrite the line
            // number and script the extension parser assigns.
            ParseExtensionError(_line, result);
            return result;
        }

        // Compile errors carry no column, so the character position is always 0 and matched stays
        // empty.
        charNum = 0;

        result.lineNum = lineNum;
        result.charNum = charNum;
        result.matched = matched;
        result.context = context;
        // The key chosen by the prefix wraps the current name, which the object, instance and
        // timeline helpers may already have turned into display text.
        result.name = Language.GetString(sline, new object[] { result.name });
        return result;
    }

    public static string StripProjectPath(String _filename)
    {
        // If the collapsed path starts with the "${project_dir}" token, that token and the one
        // separator after it are removed, and backslashes become slashes. Example:
        // "${project_dir}\scripts\a\a.gml" becomes "scripts/a/a.gml".
        _filename = MacroExpansion.Collapse("project_dir", _filename);
        if (_filename.StartsWith("${project_dir}"))
        {
            _filename = _filename.Substring("${project_dir}".Length+1);
        }
        _filename = _filename.Replace("\\", "/");
        return _filename;
    }

    public static Result ParseSyntaxError(String _filename, String _resname, int _line, int _column, String _message, String[] _args)
    {
        // The path must have exactly three "/"-separated parts, such as
        // "objects/obj_player/Step_0.gml": folder kind, resource folder and file; any other shape
        // gives null.
        String[] splits = _filename.Split('/');
        if (3 != splits.Length)
            return null;

        String type = splits[0];
        String res = splits[1];

        // "@" characters are dropped from the folder name to form the displayed name.
        String name = res.Replace("@", "");
        String message = _message;

        Result result = new Result();
        // A non-empty _resname takes precedence over the folder name for the lookup.
        ResourceBase pResource = ResourcesHelper.RetrieveResourceByName(!string.IsNullOrEmpty(_resname) ? _resname : name);
        if (pResource != null)
            result.resource = pResource;
        result.name = name;
        result.script = _filename;
        result.args = _args;

        int lineNum = _line - 1;
        int charNum = _column - 1;

        if (type.Equals("scripts"))
            result.type = ResultType.SCRIPT;
        else if (type.Equals("objects"))
        {
            result.type = ResultType.OBJECT;
            // For objects the third part is the event file, such as "Step_0.gml", which
            // ParseObjectError reduces to "Step_0".
            res = splits[2];
            ParseObjectError(res, pResource as GMObject, result);
        }
        else if (type.Equals ("shaders"))
        {
            // nothing freakin here!

        } 
        else if (type.Equals ("rooms"))
        {
	        res = splits[2];
            if (res.StartsWith ("RoomCreationCode"))
            {
                result.name = Language.GetString("SyntaxError_RoomCode", new object[] { result.name });
                result.type = ResultType.ROOM_CODE;
            }
            else
            {
                result.type = ResultType.ROOM_INST;
                // When the lookup found a room instance, the result points at its owning room
                // instead; ParseInstanceError returns early when no resource is attached.
                if (pResource is GMRInstance instance)
                    result.resource = ((GMRItem)instance).OwnerRoom;
                ParseInstanceError(res, result);
            }
        }
        else if (type.Equals ("timelines"))
        {
            result.type = ResultType.TIMELINE;
            res = splits[2];
            // Syntax errors use ParseTimelineError, which matches the moment by event number,
            // while compile errors use ParseGMATimelineError, which indexes the moment list.
            ParseTimelineError(res, pResource as GMTimeline, result);
        }
        // These are written after every branch, so each path reports the adjusted line and column
        // and the raw message.
        result.lineNum = lineNum;
        result.charNum = charNum;
        result.context = message;
        return result;
    }

    public static string ParseErrorContext(String _context)
    {
        if (_context.Contains("unknown function or script")) {
                return _context.Split(new String[] { "unknown function or script " }, StringSplitOptions.None)[1];
        }
        if (_context.Contains ("wrong number of arguments for function"))
        {
            return _context.Split(new string[] { "wrong number of arguments for function " }, StringSplitOptions.None)[1];
        }
        if (_context.Contains ("using uninitialised variable"))
        {
            // The name is taken as the text between the first pair of single quotes.
            return _context.Split(new string[] { "'" }, StringSplitOptions.None)[1];
        }
        if (_context.StartsWith ("function \""))
        {
            return _context.Split ('"')[1];
        }
        if (_context.StartsWith("unknown function \""))
        {
            return _context.Split ('"')[1];
        }
        if (_context.StartsWith("variable "))
        {
            return _context.Split(new string[] { "variable " }, StringSplitOptions.None)[1].Split(new string[] { " is write-only" }, StringSplitOptions.None)[0];
        }
        if (_context.StartsWith("Unable to find variable named ")) {
            return _context.Split(new string[] { "Unable to find variable named " }, StringSplitOptions.None)[1];
        }
        if (_context.StartsWith("unknown pragma '")) {
            return _context.Split('\'')[1];
        }
        return "";
    }


    public static void ParseObjectError(String _line, GMObject _object, Result _result)
    {
        // Without the object there is no event list to search, so the result keeps its plain name.
        if (_object == null)
            return;

        // parse the event
        String sevent = null;
        // Compile text carries the object name and event: "gml_Object_obj_player_Step_0(12)"
        // becomes "Step_0" after skipping "obj_player_". Syntax-error text is an event file such
        // as "Step_0.gml", cut at the extension.
        if (_line.StartsWith("gml_Object_"))
            sevent = _line.Split(new string[] { "gml_Object_" }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(_result.name.Length + 1).Split('(')[0];
        else if (_line.EndsWith (".gml") || _line.EndsWith(".js"))
            sevent = _line.Split(new string[] { ".gml", ".js" }, StringSplitOptions.RemoveEmptyEntries)[0];
        int type;
        int sub;
        GMObject collisionObj;
        GetEventInfoFromAssetCompiler(sevent, out type, out sub, out collisionObj);

        // Iterate through events
        foreach (GMEvent evt in _object.eventList)
        {
            // The first event with the same type and number wins. For collisions the number is
            // always 0 here, so the event must also name the very collision object parsed from the
            // text.
            if (sub == evt.eventNum && evt.eventType == type)
            {
                String eventkey = "CompileError_Event";
                if ((int)SolbeTec.Resources.eventtype_t.ev_collision == type)
                {
                    // Check collision object
                    if (evt.collisionObjectId == null || evt.collisionObjectId != collisionObj)
                        continue;
                    eventkey = "CompileError_Collision";
                }
                // Keyboard, key-press and key-release events each get their own message key; all
                // other non-collision events use the generic one.
                if ((int)SolbeTec.Resources.eventtype_t.ev_keyboard == type)
                {
                    eventkey = "CompileError_KeyEvent";
                }
                if ((int)SolbeTec.Resources.eventtype_t.ev_keypress == type)
                {
                    eventkey = "CompileError_KeyPressed";
                }
                if ((int)SolbeTec.Resources.eventtype_t.ev_keyrelease == type)
                {
                    eventkey = "CompileError_KeyReleased";
                }
                // Found the event, report it!
                _result.name = Language.GetString(eventkey,
                    new object[] { 
                        _result.name, 
                        ResourcesHelper.GetLocalisedShortName(evt) 
                        });
                // The event is kept as the sub-resource, and the name becomes the localised
                // object-and-event text, which ParseCompileError may wrap again.
                _result.subresource = evt;
                return;
            }
        }
    }
	
    public static void ParseInstanceError(String _line, Result _result)
    {
        // The room, or for syntax errors the instance's owning room, must already be attached.
        if (_result.resource == null)
            return;

        // parse the event
        String sevent = null;
        int sint = -1;
        if (_line.StartsWith("gml_RoomCC_"))
        {
            // Compile text such as "gml_RoomCC_rm_main_3_Create(5)" reduces to "3_Create", and
            // dropping the seven characters of "_Create" leaves index 3.
            sevent = _line.Split(new string[] { "gml_RoomCC_" }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(_result.name.Length + 1).Split('(')[0];
            int.TryParse(sevent.Substring(0, sevent.Length - 7), out sint);
        }
        else if (_line.EndsWith (".gml") || _line.EndsWith(".js"))
            sevent = _line.Split(new string[] { ".gml", ".js" }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new string[]{ "InstanceCreationCode_" },StringSplitOptions.RemoveEmptyEntries)[0];

        GMRInstance instance = null;
        // With no index, sint stays -1 and the instance is found by name; a file name like
        // "InstanceCreationCode_inst_a.gml" reduces to "inst_a".
        if (sint < 0)
            instance = ResourcesHelper.RetrieveResourceByName(sevent) as GMRInstance;
        else if (_result.resource is GMRoom room)
        {
            // The index counts only non-null instances that have creation code, in creation order,
            // so index 3 is the fourth such instance.
            ResourceList<GMRInstance> orderList = room.instanceCreationOrder;
            int pos = 0;
            foreach (GMRInstance orderInstance in orderList)
            {
                if (orderInstance == null || !orderInstance.hasCreationCode)
                    continue;

                if (sint == pos)
                {
                    instance = orderInstance;
                    break;
                }
                ++pos;
            }
        }

        // When no instance is found, the name and sub-resource are left as they were.
        if (instance != null)
        {
            _result.subresource = instance;
            _result.name = Language.GetString("CompileError_RoomInstanceName",
                new object[]{
                    _result.name,
                    instance.name
                });
        }
    }
    public static void ParseTimelineError(String _line, GMTimeline _timeline, Result _result)
    {
        if (_timeline == null)
            return;

        // parse the moment
        StringBuilder sb = new StringBuilder();
        String smoment = null;
        // Compile text "Timeline_tl_a_2(4)" gives "2" after skipping "tl_a_"; file text such as
        // "X_5.gml" gives its second underscore segment, "5".
        if (_line.StartsWith("Timeline_"))
            smoment = _line.Split(new string[] { "Timeline_" }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(_result.name.Length + 1).Split('(')[0];
        else if (_line.EndsWith(".gml") || _line.EndsWith(".js"))
            smoment = _line.Split(new string[] { ".gml", ".js" }, StringSplitOptions.RemoveEmptyEntries)[0].Split('_')[1];
        // The moment text is appended before it is parsed, so " moment 5 : " is added even when no
        // moment matches.
        sb.AppendFormat(" moment {0}", smoment);

        int momentindex = Int32.Parse(smoment);
        // Here the number is matched against each moment's event number, taking the first match.
        GMMoment moment = _timeline.momentList.FirstOrDefault(_x => _x.evnt.eventNum == momentindex);
        if (moment != null)
        {
            _result.subresource = moment.evnt;
        }
        sb.Append(" : ");
        _result.name += sb.ToString();
    }

    public static void ParseGMATimelineError(String _line, GMTimeline _timeline, Result _result)
    {
        if (_timeline == null)
            return;

        // parse the moment
        StringBuilder sb = new StringBuilder();
        String smoment = null;
        if (_line.StartsWith("Timeline_"))
            smoment = _line.Split(new string[] { "Timeline_" }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(_result.name.Length + 1).Split('(')[0];
        else if (_line.EndsWith(".gml") || _line.EndsWith(".js"))
            smoment = _line.Split(new string[] { ".gml", ".js" }, StringSplitOptions.RemoveEmptyEntries)[0].Split('_')[1];

        // Here the number is a position in momentList. The displayed number is the moment's own
        // value, not that position, and an out-of-range position adds no moment text, though " : "
        // is still appended.
        int index = Int32.Parse(smoment);
        if (index >= 0 && index < _timeline.momentList.Count)
        {
            GMMoment moment = _timeline.momentList[index];
            if (moment != null)
            {
                sb.AppendFormat(" moment {0}", moment.moment);
                _result.subresource = moment.evnt;
            }
        }
        sb.Append(" : ");
        _result.name += sb.ToString();
    }

    public static void ParseExtensionError(String _line, Result _result)
    {
        // A extension error looks something like this:
        // Extension "my_extension" (function "my_dll_function" in file "extern/DLLTest/Android/DLLTest/app/src/main/my_extension.java"), line 24: use of undeclared identifier 'my_dll_exportfail'

        string[] splits = _line.Split('"');
        // Splitting on double quotes puts the quoted values at odd indices. In the sample above,
        // [1] is the extension, [3] is the function name and [5] is the file path. Here [3] is
        // read as the function name and [5] as the file name, so the file match below depends on
        // that order.
        string extName = splits[1];
        string extFileName = splits[5];
        string funcName = splits[3];
        // The extension must exist by name, its file must match the quoted path exactly, and the
        // function must be in that file; any miss returns without changing the result.
        GMExtension extres = ResourcesHelper.RetrieveResourceByName(extName) as GMExtension;
        if (extres == null)
            return;
        
        // find file and function
        GMExtensionFile foundfile = null;
        GMExtensionFunction foundfunc = null;
        foreach (GMExtensionFile extfile in extres.files)
        {
            if (extfile.filename == extFileName)
            {
                foundfile = extfile;
                break;
            }
        }
        
        if (foundfile == null)
            return;

        foreach (GMExtensionFunction extfunc in foundfile.functions)
        {
            if (extfunc.name == funcName)
            {
                foundfunc = extfunc;
                break;
            }
        }
    
        if (foundfunc == null)
            return;

        _result.resource = extres;
        _result.type = ResultType.EXTENSION;
        _result.subresource = foundfunc;
        _result.script = extFileName;
        // ParseCompileError returns straight after this call, so this -1 line number is what the
        // result reports.
        _result.lineNum = -1;
    } 
}
