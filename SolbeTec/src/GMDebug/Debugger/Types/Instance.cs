/*
 * Holds the debugger's model of a running program. yyInstance decodes one instance from a
 * DataBuffer into a list of user variables and a separate list of built-in variables, while
 * yyObject, yyRoom, yyScripts and yyTimeline carry loaded metadata with simple lookups.
 * CodeDebugInfo splits a script's text into yyLine entries and maps VM addresses to zero-based
 * line numbers, and yyScripts.GetDebugLineNumber forwards to it. GenerateLines must fill Lines,
 * and VMAddress must be set, before GenerateLineToVMLocations or GetDebugLineNumber run, since
 * both iterate those lists.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug.Debugger.Types
{
  /// <summary>
  /// Built-in variables live in BuiltInVars and are reached through a placeholder InstanceNode
  /// entry in Variables; see GetInstanceVars.
  /// </summary>
  class yyInstance
  {
    public  int             Ref         = 0;
    public  uint            ID          = 0;
    public string objectName;


    /// <summary>
    /// Used only as the initial capacity of BuiltInVars, not as a limit.
    /// </summary>
    const int kNumBuiltInVars = 66;
    public const string kBuiltInNodeName = "Built-In Vars";

    /// <summary>
    /// Chooses which of the two wire layouts Update reads; the constructors set it before calling
    /// Update.
    /// </summary>
    public bool m_includeBuiltins = true;

    private List<Variable> BuiltInVars;
    private List<Variable> Variables;
    private ResponseParser m_responseParser;

    public int TimeStamp = -1;
    
    /// <summary>
    /// Leaves both lists and the parser null; GetVariables then returns null.
    /// </summary>
    public yyInstance()
    {
    }

    public yyInstance(ResponseParser _responseParser)
    {
      m_responseParser = _responseParser;
      Ref  = 1;
      Variables = new List<Variable>();
      BuiltInVars = new List<Variable>(kNumBuiltInVars);
    }

    /// <summary>
    /// Chaining to the parser constructor creates the lists before Update appends to them.
    /// </summary>
    public yyInstance(DataBuffer _Buff, ResponseParser _responseParser) : this(_responseParser)
    {
      Update( _Buff );
    }

    public yyInstance(DataBuffer _Buff, bool includeBuiltIns, ResponseParser _responseParser) : this(_responseParser)
    {
      m_includeBuiltins = includeBuiltIns;
      Update( _Buff );

    }

    /// <summary>
    /// Returns the live list, so callers see and can change its contents.
    /// </summary>
    public List<Variable> GetVariables()
    {
      return Variables;
    }
    void AddBIVar( string _name, float _val )
    {
      Variable v = new Variable(_name);
      BuiltInVars.Add(v);
      v.type = eVariableKind.Real;
      v.value = _val;
    }

    /// <summary>
    /// Booleans are stored as Real 1 or 0, so they show as numbers.
    /// </summary>
    void AddBIVar( string _name, bool _val )
    {
      Variable v = new Variable(_name);
      BuiltInVars.Add(v);
      v.type = eVariableKind.Real;
      v.value = _val ? 1 : 0;
    }

    /// <summary>
    /// Unlike the other overloads, the kind comes from SetValue rather than being forced to Real.
    /// </summary>
    void AddBIVar( string _name, RValue _rval)
    {
      Variable v = new Variable(_name);
      BuiltInVars.Add(v);
      v.SetValue(_rval);
    }

    /// <summary>
    /// Appends to the existing lists rather than replacing them. With built-ins it reads a fixed
    /// run of fields whose order must match the sender exactly, since nothing in the buffer marks
    /// where one field ends. Without built-ins it reads only a counted list of name and value
    /// pairs.
    /// </summary>
    void Update( DataBuffer _Buff )
    {
      uint objectindex = 0;

      if (m_includeBuiltins)
      {
        // ID and object index come first; the floats, ints and bools that follow are read in wire
        // order, which differs from the order they are listed in later.
        ID                            = _Buff.ReadU32();
        objectindex                   = _Buff.ReadU32();


        float x                       = _Buff.ReadSingle();
        float y                       = _Buff.ReadSingle();
        float direction               = _Buff.ReadSingle();
        float friction                = _Buff.ReadSingle();
        float gravity                 = _Buff.ReadSingle();
        float gravityDir              = _Buff.ReadSingle();
        float hSpeed                  = _Buff.ReadSingle();

        float vSpeed                  = _Buff.ReadSingle();
        float speed                   = _Buff.ReadSingle();
        float xprevious               = _Buff.ReadSingle();
        float yprevious               = _Buff.ReadSingle();

        int spriteIndex               = _Buff.ReadS32();
        float imageAlpha              = _Buff.ReadSingle();
        float imageAngle              = _Buff.ReadSingle();
        uint  imageBlendCol           = _Buff.ReadU32();
        float imageIndex              = _Buff.ReadSingle();
        int imageNumber               = _Buff.ReadS32();
        float imageSpeed              = _Buff.ReadSingle();
        float imageXScale             = _Buff.ReadSingle();
        float imageYScale             = _Buff.ReadSingle();
        int alarm_0                   = _Buff.ReadS32();
        int alarm_1                   = _Buff.ReadS32();
        int alarm_2                   = _Buff.ReadS32();
        int alarm_3                   = _Buff.ReadS32();
        int alarm_4                   = _Buff.ReadS32();
        int alarm_5                   = _Buff.ReadS32();
        int alarm_6                   = _Buff.ReadS32();
        int alarm_7                   = _Buff.ReadS32();
        int alarm_8                   = _Buff.ReadS32();
        int alarm_9                   = _Buff.ReadS32();
        int alarm_10                  = _Buff.ReadS32();
        int alarm_11                  = _Buff.ReadS32();
        int pathIndex                 = _Buff.ReadS32();
        float pathPosition            = _Buff.ReadSingle();
        float pathPositionprevious    = _Buff.ReadSingle();
        float pathEndAction           = _Buff.ReadSingle();
        float pathScale               = _Buff.ReadSingle();
        float pathSpeed               = _Buff.ReadSingle();
        float pathOrientation         = _Buff.ReadSingle();

        float xstart                  = _Buff.ReadSingle();
        float ystart                  = _Buff.ReadSingle();
        bool persistent               = _Buff.ReadBool();
        float depth                   = _Buff.ReadSingle();
        bool visible                  = _Buff.ReadBool();
        int maskIndex                 = _Buff.ReadS32();
        bool solid                    = _Buff.ReadBool();
        float bbox_top                = _Buff.ReadSingle();
        float bbox_bottom             = _Buff.ReadSingle();
        float bbox_left               = _Buff.ReadSingle();
        float bbox_right              = _Buff.ReadSingle();
        float sprite_width            = _Buff.ReadSingle();
        float sprite_height           = _Buff.ReadSingle();
        float sprite_xoffset          = _Buff.ReadSingle();
        float sprite_yoffset          = _Buff.ReadSingle();
        bool phy_active               = _Buff.ReadBool();
        bool phy_fixed_rotation       = _Buff.ReadBool();
        float phy_angular_velocity    = _Buff.ReadSingle();
        float phy_linear_velocity_x   = _Buff.ReadSingle();
        float phy_linear_velocity_y   = _Buff.ReadSingle();
        float phy_speed_x             = _Buff.ReadSingle();
        float phy_speed_y             = _Buff.ReadSingle();
        float phy_position_x          = _Buff.ReadSingle();
        float phy_position_y          = _Buff.ReadSingle();
        float phy_rotation            = _Buff.ReadSingle();
        bool phy_bullet               = _Buff.ReadBool();
        float phy_com_x               = _Buff.ReadSingle();
        float phy_com_y               = _Buff.ReadSingle();
        bool phy_dynamic              = _Buff.ReadBool();
        bool phy_kinematic            = _Buff.ReadBool();
        float phy_inertia             = _Buff.ReadSingle();
        float phy_mass                = _Buff.ReadSingle();
        bool phy_sleeping             = _Buff.ReadBool();
        int timeline_index            = _Buff.ReadS32();
        bool timeline_running         = _Buff.ReadBool();
        float timeline_speed          = _Buff.ReadSingle();
        float timeline_position       = _Buff.ReadSingle();
        bool timeline_loop            = _Buff.ReadBool();

        float layer                   = 0;
        RValue layer2 = new RValue();

        // The layer format depends on the version: 21 and up reads an RValue, 5 to 20 reads a
        // float, and below 5 nothing is read. For example, VersionCode 12 reads one float here and
        // later adds layer as a Real.
        if (GameLayout.VersionCode >= 21)
          layer2           = ResponseParser.ReadRValueFromBuffer(_Buff);
        else if (GameLayout.VersionCode >= 5)
          layer                       = _Buff.ReadSingle();

        RValue sequence = new RValue();
        // A sequence value exists only from version 16, and the same test later decides whether
        // sequence_instance is added.
        if (GameLayout.VersionCode >= 16)
        {
          sequence = ResponseParser.ReadRValueFromBuffer(_Buff);
        }

        AddBIVar("id", (float)ID);
        AddBIVar("object_index", (float)objectindex);

        // This order, not the read order, is the order in which the built-ins are listed.
        AddBIVar("x", x);
        AddBIVar("y", y);
        AddBIVar("direction", direction);
        AddBIVar("friction", friction);
        AddBIVar("gravity", gravity);
        AddBIVar("gravity_direction", gravityDir);
        AddBIVar("hspeed", hSpeed);
        AddBIVar("vspeed", vSpeed);
        AddBIVar("speed", speed);
        AddBIVar("xstart", xstart);
        AddBIVar("ystart", ystart);
        AddBIVar("xprevious", xprevious);
        AddBIVar("yprevious", yprevious);
        AddBIVar("bbox_top", bbox_top);
        AddBIVar("bbox_bottom",bbox_bottom );
        AddBIVar("bbox_left", bbox_left);
        AddBIVar("bbox_right",bbox_right );

        AddBIVar("sprite_index", (float)spriteIndex);
        AddBIVar("mask_index", (float)maskIndex);
        AddBIVar("image_alpha", imageAlpha);
        AddBIVar("image_angle", imageAngle);
        AddBIVar("image_blend", (float)imageBlendCol);
        AddBIVar("image_index", imageIndex);
        AddBIVar("image_number", (float)imageNumber);
        AddBIVar("image_speed", imageSpeed);
        AddBIVar("image_xscale", imageXScale);
        AddBIVar("image_yscale", imageYScale);
        AddBIVar("sprite_width",sprite_width );
        AddBIVar("sprite_height", sprite_height);
        AddBIVar("sprite_xoffset", sprite_xoffset);
        AddBIVar("sprite_yoffset", sprite_yoffset);
        AddBIVar("depth", depth);

        // Uses the same version thresholds as the read above, so layer is added only when a value
        // was read; below version 5 there is no layer entry.
        if (GameLayout.VersionCode >= 21)
          AddBIVar("layer", layer2);
        else if (GameLayout.VersionCode >= 5)
          AddBIVar("layer", layer);
        AddBIVar("persistent", persistent);
        AddBIVar("solid", solid);
        AddBIVar("visible", visible);

        AddBIVar("alarm[0]", (float)alarm_0);
        AddBIVar("alarm[1]", (float)alarm_1);
        AddBIVar("alarm[2]", (float)alarm_2);
        AddBIVar("alarm[3]", (float)alarm_3);
        AddBIVar("alarm[4]", (float)alarm_4);
        AddBIVar("alarm[5]", (float)alarm_5);
        AddBIVar("alarm[6]", (float)alarm_6);
        AddBIVar("alarm[7]", (float)alarm_7);
        AddBIVar("alarm[8]", (float)alarm_8);
        AddBIVar("alarm[9]", (float)alarm_9);
        AddBIVar("alarm[10]", (float)alarm_10);
        AddBIVar("alarm[11]", (float)alarm_11);

        AddBIVar("path_index", (float)pathIndex);
        AddBIVar("path_position", pathPosition);
        AddBIVar("path_positionprevious", pathPositionprevious);
        AddBIVar("path_endaction", pathEndAction);
        AddBIVar("path_scale", pathScale);
        AddBIVar("path_speed", pathSpeed);
        AddBIVar("path_orientation", pathOrientation);

        AddBIVar("phy_active", phy_active);
        AddBIVar("phy_fixed_rotation", phy_fixed_rotation);
        AddBIVar("phy_angular_velocity", phy_angular_velocity);
        AddBIVar("phy_linear_velocity_x", phy_linear_velocity_x);
        AddBIVar("phy_linear_velocity_y", phy_linear_velocity_y);
        AddBIVar("phy_speed_x", phy_speed_x);
        AddBIVar("phy_speed_y", phy_speed_y);
        AddBIVar("phy_position_x", phy_position_x);
        AddBIVar("phy_position_y", phy_position_y);
        AddBIVar("phy_rotation", phy_rotation);
        AddBIVar("phy_bullet", phy_bullet);
        AddBIVar("phy_com_x", phy_com_x);
        AddBIVar("phy_com_y", phy_com_y);
        AddBIVar("phy_dynamic", phy_dynamic);
        AddBIVar("phy_kinematic", phy_kinematic);
        AddBIVar("phy_inertia", phy_inertia);
        AddBIVar("phy_mass", phy_mass);
        AddBIVar("phy_sleeping", phy_sleeping);

        // timeline_index is an int and binds to the float overload through implicit conversion.
        AddBIVar("timeline_index", timeline_index);
        AddBIVar("timeline_running", timeline_running);
        AddBIVar("timeline_speed", timeline_speed);
        AddBIVar("timeline_position", timeline_position);
        AddBIVar("timeline_loop", timeline_loop);

        if (GameLayout.VersionCode >= 16)
          AddBIVar("sequence_instance", sequence);

        // Placeholder entry carrying the instance ID in arrayID. A VarModel for it makes
        // GetInstanceVars return BuiltInVars, so the built-ins appear as one child node placed
        // before the user variables.
        Variable Node               = new Variable(kBuiltInNodeName);
        Node.userCode               = false;

        Node.stringvalue            = "";
        Node.type                   = eVariableKind.InstanceNode;
        Node.arrayID                = ID;
        Variables.Add(Node); 

        // Count of the user variables that follow the built-in block.
        uint size                   = _Buff.ReadU32();

        for ( int i = 0; i < size; i++ )
        {
          string name = "";
          // This overload on the parser instance also yields the variable name, unlike the static
          // one used for layer and sequence.
          RValue val = m_responseParser.ReadRValueFromBuffer(_Buff, out name);

          Variable v = new Variable(name);
          Variables.Add(v);
          v.SetValue(val);
        }

        // objectName is null when no object matches the index.
        var obj = GameLayout.Instance.GetObjectFromID((int)objectindex);
        if(obj != null)
          this.objectName = obj.Name;
        else
          this.objectName = null;
      }
      else
      {
        // Layout without built-ins: a count, then for each variable its name string and an RValue.
        // No ID, object index or placeholder node is read or added, so ID keeps its current value.
        uint numVariables        = _Buff.ReadU32();
        for ( int i = 0; i < numVariables; i++ )
        {
          string name                = _Buff.ReadString();
          RValue val                 = ResponseParser.ReadRValueFromBuffer(_Buff);
          Variable v = new Variable(name);
          Variables.Add(v);
          v.SetValue(val);
        }
        //
        // If we have a colouradd, coloradd, colourmultiply, colormultiply
        // then remove the ones we don't need:
        // 
        Variable _colouradd = Variables.FirstOrDefault(_v => _v.type == eVariableKind.Array && _v.Name == "colouradd");
        if (_colouradd != null)
        {
          Variable _coloradd = Variables.FirstOrDefault(_v => _v.type == eVariableKind.Array && _v.Name == "coloradd");
          if (_coloradd != null)
          {
            Variable _colourmultiply = Variables.FirstOrDefault(_v => _v.type == eVariableKind.Array && _v.Name == "colourmultiply");
            if (_colourmultiply != null)
            {
              Variable _colormultiply = Variables.FirstOrDefault(_v => _v.type == eVariableKind.Array && _v.Name == "colormultiply");
              if (_colormultiply != null)
              {
                // Applies only when all four array variables exist: USSpelling keeps coloradd and
                // colormultiply, otherwise colouradd and colourmultiply are kept.
                if (DebuggerManager.USSpelling)
                {
                  Variables.Remove(_colouradd);
                  Variables.Remove(_colourmultiply);
                }
                else
                {
                  Variables.Remove(_coloradd);
                  Variables.Remove(_colormultiply);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Picks by the kind of the variable behind the model, not by name: the InstanceNode
    /// placeholder yields BuiltInVars, and anything else yields Variables.
    /// </summary>
    public List<Variable> GetInstanceVars(VarModel _varModel)
    {
      if (_varModel.var.type == eVariableKind.InstanceNode)
        return BuiltInVars;
      else
        return Variables;
    }
  }

  /// <summary>
  /// Events is indexed by event type; each slot lists that type's events, which are matched by
  /// SubEvent.
  /// </summary>
  class yyObject()
  {
    public int ID {get;set;}
    public uint Flags {get;set;}
    public int SpriteIndex {get;set;}
    public int MaskIndex {get;set;}
    public int Depth {get;set;}
    public int Parent {get;set;}
    public string Name {get;set;}
    public List<yyEvent>[] Events {get;set;}

  /// <summary>
  /// Get the event object for the instance and event name.
  /// </summary>
  /// <param name = "_eventIndex" > Event index (Create, Destroy, Step, etc.)</param>
  /// <param name = "_subEvent" > Sub event index(The "Left Pressed" in a KeyPress event.)</param>
  /// <param name = "_collisionObjName" > Used only for collision events in classic GML</param>
  public yyEvent FindEvent(int _eventIndex, int _subEvent, string _collisionObjName)
    {
      // An event index outside Events returns null.
      if (_eventIndex >= 0 && _eventIndex < Events.Length)
      {
        List<yyEvent> eventList = Events[_eventIndex];

        // Convert classic gml collision event object names to indexes
        // 
        if (_eventIndex == (int)eEventType.Collision)
          _subEvent = GameLayout.Instance.GetObjectIndex(_collisionObjName);

        // For collision events the sub-event was just replaced by the object index looked up from
        // _collisionObjName, so the caller's _subEvent is ignored; the first match in list order
        // wins.
        foreach (yyEvent searchEvent in eventList)
        {
          if (searchEvent.SubEvent == _subEvent)
          {
            return searchEvent;
          }
        }
      }

      return null;
    }
  }

  class yyRoom
  {
    public string Name;

    public List<yyScripts> CreationScripts;

    public yyRoom(string _name)
    {
      Name                  = _name;
      CreationScripts = new List<yyScripts>();
    }

    /// <summary>
    /// string.Equals here is ordinal and case-sensitive; the first script with that name is
    /// returned, or null if there is none.
    /// </summary>
    public yyScripts FindScriptByName(string _instName)
    {
      foreach (yyScripts script in CreationScripts)
      {
        if (script.Name.Equals(_instName))
        {
          return script;
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Holds debug info for a single section of code
  /// </summary>
  class CodeDebugInfo
  {
    /// <summary>
    /// Actual script text
    /// </summary>
    public string Text {get;set;}

    /// <summary>
    /// Index of the code object.
    /// </summary>
    
    public int CodeIndex;

    /// <summary>
    /// List of vm addresses in this code
    /// </summary>
    public List<VMDebugInfo> VMAddress {get;set;}

    /// <summary>
    /// List of all offsets of code lines
    /// </summary>
    public List<yyLine> Lines {get;set;}

    /// <summary>
    /// Have we set the line to vm offsets yet
    /// </summary>
    public bool LineVMAddressesCalculated{get;set;}

    string GetLineText(yyLine _line)
    {
      return Text.Substring(_line.offset, _line.LineLength);
    }

    /// <summary>
    /// Generate a list of lines of code from a piece of code text.
    /// </summary>
    public void GenerateLines()
    {
      // Each LF, CR, LF+CR or CR+LF counts as one break, and each yyLine stores the start offset
      // and the length without the terminator. Tracing "a\r\nb": the CR at 1 sets leol to 1, the
      // LF at 2 is skipped, line (0,1) is added and offset becomes 3; after the loop the rest
      // gives (3,1).
      Lines = new List<yyLine>();
      string code = this.Text;
      int codelen = Text.Length;
      int offset = 0;
      int leol = -1;
      int iter = 0;

      while (iter < codelen)
      {
        char c = code[iter];
        if (c == '\n')
        {
          leol = iter++;
          //
          // It's LF|CR line ending. Skip over the next char
          //
          if (iter < codelen && code[iter] == '\r')
            iter++;
        }
        else if (c == '\r')
        {
          leol = iter++;
          //
          // It's CR|LF line ending. Skip over the next char
          //
          if (iter < codelen && code[iter] == '\n')
            iter++;
        }

        if (leol >= 0)
        {
          int len = 0;
          // Consecutive breaks give zero-length lines; "\n\n" yields (0,0) and (1,0).
          if (offset != leol)
          {
            len = leol - offset;
          }

          Lines.Add( new yyLine(offset, len));
          offset = iter;
          leol = -1;
        }
        else
        {
          iter++;
        }
      }

      //
      // Add any left over code 
      // if leol==-1 then we have skipped over a line
      // if iter > codelen then we have skipped pass the end of the file
      // 
      if (iter != offset && iter <= codelen)
      {
        // Reached only when text follows the last break; text ending in a newline gets no empty
        // final line, because iter then equals offset.
        int len = iter - offset;
        Lines.Add(new yyLine(offset, len));
      }
    }

    /// <summary>
    /// For each line of code, create the VM address of the start of the line
    /// This way we get a list of line numbers to VM addresses.
    /// </summary>
    public void GenerateLineToVMLocations()
    {
      // The flag is set first, so GetDebugLineNumber will not regenerate the mapping even if Lines
      // or VMAddress change later.
      LineVMAddressesCalculated = true;

      foreach (var _line in this.Lines)
      {
        uint iSmallestVMInLine = uint.MaxValue;
        uint iSmallestVM = uint.MaxValue;
        int lineLength = _line.LineLength;

        foreach (var _VM in VMAddress)
        {
          // An entry matches when its ScriptIndex lies between the line start and start plus
          // length, both inclusive, so the terminator position counts too.
          if (_VM.ScriptIndex >= _line.offset && _VM.ScriptIndex <= _line.offset + lineLength)
          {
            if (iSmallestVM == uint.MaxValue)
              iSmallestVM = _VM.VMAddress;

            iSmallestVMInLine = _VM.VMAddress;
          }
        }

        // VMAddress ends as the address of the last matching entry in list order and VMMinAddress
        // as the first; a line with no match keeps uint.MaxValue in both.
        _line.VMAddress = iSmallestVMInLine;
        _line.VMMinAddress = iSmallestVM;
      }
    }

    /// <summary>
    /// Maps a program counter to a zero-based line. It scans VMAddress in list order, so it relies
    /// on that list ascending by VMAddress. An exact match uses that entry, and the first larger
    /// address uses the entry before it, or the first entry if it is at index 0.
    /// </summary>
    public int GetDebugLineNumber(uint _address)
    {
      uint address = _address;

      int retval = -1;

      VMDebugInfo info = new VMDebugInfo();
      bool vmInfoFound = false;

      //
      // Find the line nearest to the pc
      for (int iter = 0; iter < VMAddress.Count; ++iter)
      {
        if (VMAddress[iter].VMAddress == address)
        {
          info = VMAddress[iter];
          vmInfoFound = true;
          break;
        }

        if (VMAddress[iter].VMAddress > address)
        {
          info = iter > 0 ? VMAddress[iter - 1] : VMAddress[0];
          vmInfoFound = true;
          break;
        }
      }
              
      if(vmInfoFound)
      {
        // Counts the lines starting at or before the entry's ScriptIndex, beginning from -1. With
        // line offsets 0, 5 and 12 and ScriptIndex 7, two lines count and the result is 1.
        foreach (var line in Lines)
        {
          if (line.offset > info.ScriptIndex)
            break;
          retval++;
        }
      }
      else
      {
        //
        // If we were unable to find it, then
        // search backwards for the first line that has valid address.
        // Typically this is the return endline
        //
        if (!LineVMAddressesCalculated)
          GenerateLineToVMLocations();

        for (int iter = Lines.Count - 1; iter >= 0; --iter)
        {
          if (Lines[iter].VMAddress != uint.MaxValue)
          {
            retval = Math.Min(iter + 1, Lines.Count - 1);
            break;
          }
        }
      }

      // Clamps -1, for example from empty Lines, to 0.
      return Math.Max(retval, 0);
    }
  }

  /// <summary>
  /// offset and LineLength index into the owning CodeDebugInfo.Text; the VM fields are filled by
  /// GenerateLineToVMLocations and hold uint.MaxValue for unmatched lines.
  /// </summary>
  class yyLine
  {
    public int LineLength {get;set;}
    public int offset {get;set;}
    public uint VMAddress {get;set;}
    public uint VMMinAddress {get;set;}

    public yyLine(int _offset, int _length)
    {
      offset = _offset;
      LineLength = _length;
    }
  }

  class yyScripts()
  {
    public string m_displayName;
    public string Name {get;set;} = "unknown";
    /// <summary>
    /// Falls back to Name when no display name is set or it is empty.
    /// </summary>
    public string DisplayName {
      get
      {
        if (!String.IsNullOrEmpty(m_displayName))
          return m_displayName;
        else
          return Name;
      }
      set
      {
        m_displayName = value;
      }
    }
    public ulong OffsetAddress;
    public ulong VMSize;
    public ulong BaseAddress {get;set;}
    /// <summary>
    /// Computed each time from OffsetAddress plus VMSize; for example, 0x100 and 0x20 give 0x120.
    /// </summary>
    public ulong EndAddress {get {return OffsetAddress + VMSize;}}
    public eScriptType Type = eScriptType.Unknown;
    public int ScriptIndex;

    public string Text {get;set;}
    public CodeDebugInfo DebugInfo;

    /// <summary>
    /// Name of the object or room or script this belongs to.
    /// </summary>
    public string ResourceName;
    // Event
    public int EventId;
    public int SubEventId;

    // Moment
    public int MomentIndex;
    public string InstanceName;
    public string CollisionObjectName;

    // Name of the local variables in this script
    public List<string> LocalNames;
    // Name of the arguments in this script
    public List<string> ArgumentNames;

    /// <summary>
    /// Without debug info this returns 0, the same as the first line.
    /// </summary>
    public int GetDebugLineNumber(uint _address)
    {
      if (DebugInfo != null)
        return DebugInfo.GetDebugLineNumber(_address);

      return 0;
    }

    /// <summary>
    /// False when DebugInfo or its list is null, since comparing a null int? with 0 yields false.
    /// </summary>
    public bool hasVMCode => DebugInfo?.VMAddress?.Count > 0;

    public override string ToString()
    {
      
      // Prints the offset in hex padded to at least four digits, then the index and name
      // right-aligned in eight columns; offset 0x1a prints as 0x001a.
      return String.Format("0x{0:x4} {1,8} {2,8}", OffsetAddress, ScriptIndex, Name);
    }
  }

  class yyTimeline
  {
    public List<yyScripts> Scripts;
    public int Index;
    public string Name;
    public yyTimeline(int _index, int _numSteps)
    {
      Index = _index;
      // Created empty with capacity _numSteps; Name is not set here.
      Scripts = new(_numSteps);
    }
	}
}
