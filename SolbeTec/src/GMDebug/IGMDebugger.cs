/*
 * Declares the contract a debugger client fulfils: initialise from a debug file, connect, tick,
 * step and control the target, and manage breakpoints and watches. It also edits values, evaluates
 * expressions, fetches buffers, textures and surfaces, runs the profiler, and raises events for
 * received data, connection changes and timeouts.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Utils;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Debugger.Types;

#nullable disable

namespace SolbeTec.GMDebug
{
  /// <summary>
  /// Takes no arguments; it is the handler type of OnConnectionTimeout.
  /// </summary>
  public delegate void ConnectionTimeoutEvent();

  enum eStepType
  {
    eStepIn,
    eStepOver,
    eStepOut
  };

  interface IGMDebugger
  {
    bool TargetRunning {get;}

    /// <summary>
    /// Only the debug file is required; the output directory defaults to null and remote to false.
    /// </summary>
    void Init(string _yyDebugFile, string _fileOutputDir = null, bool _bRemote = false);
    void Connect(string _targetIP, int _port);
    void Tick(TimeSpan _delta);
    void Reconnect();
    void Disconnect();
    void Quit();

    void AskForUpdate( eRequestFlags _flags );
    bool SingleStep( eStepType _stepType );


    void StopTarget();
    void StartTarget();
    void RestartTarget();

    // Breakpoints
    void SetInitialBreakpoints( List<ScriptLocation> _breakpoints );
    /// <summary>
    /// Breakpoints set one at a time return a bool, unlike the initial list passed to
    /// SetInitialBreakpoints.
    /// </summary>
    bool SetBreakpoint( ScriptLocation _breakpoint );
    bool ClearBreakpoint( ScriptLocation _breakpoint );

    // Variables
    bool EditValue( VarModel _var, string _strValue, VarContext _context );

    // Request specific data

    bool GetBuffer(int _bufferId, out yyBuffer _outBuffer);
    void RequestTexture(uint _texId);
    void RequestSurface(uint _surfId);

    // Auto update state
    void SetStackPosition(int _stackPos);

    // Watches
    void SetWatch( WatchEntry _watch, string _name);
    bool AddWatch( VarModel _model, VarContext _context, bool _bAddWatch );
    void ClearWatches();
    List<WatchEntry> GetWatches();
    void SetInitialWatches( List<string> _watches );

    // Evaluate
    void EvaluateExpression(string _expression, out VarModel _varModel);

    // Script debug data
    bool ScriptHasCode(string _scriptKey);

    /////////////////////////////////////////////////////////////////////////////
    // Profiler

    eProfileFilterType ProfileFilterType { get; set; }
    eProfileViewType ProfileViewType { get; set; }

    void ProfileStart();
    void ProfileStop();

    /////////
		// Events
    /////////
		event EventHandler<ReceivedDataEventArgs> OnReceivedData;

    event EventHandler<ConnectionEventArgs> OnConnectionStateChange;

    event ConnectionTimeoutEvent OnConnectionTimeout;

    void ResetConnectionTimeout();
  };

}
