/*
 * Wraps a pluggable source-control backend in a static facade that turns each repository command
 * into a queued file request. Initialise builds the request queue, and
 * InitialiseSourceControlPlugin stores the backend instance plus a factory for fresh instances;
 * commands and queries depend on both. Each command method wraps one backend call in a FileRequest
 * whose work runs on the thread pool, records a FileError result and a deferred callback, and
 * returns the request at once. Tick asks the queue to dispatch completed requests. The pause flag
 * and plugin reference are shared static state read by the synchronous queries and the queued
 * work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Core.Utils.SourceControl
{
    /// <summary>
    /// Expected call order is Initialise, then InitialiseSourceControlPlugin, then Tick as often as
    /// results are wanted, and Quit at shutdown. Before Initialise or after Quit, FileQueue is
    /// null, so Tick and every command method throw NullReferenceException.
    /// </summary>
    public static class SourceControl
    {
        public enum FileStatus
        {
            Clean,
            Dirty,
            NotReady
        };

        /// <summary>
        /// Passed to the AsyncQueue constructor as its limit, so source-control requests are queued
        /// against a limit of one.
        /// </summary>
        private const int MAX_CONCURRENT_REQUESTS = 1;              // Maximum Concurrent Threads
        private static ISourceControl ms_SCM = null;                // SCM interface pointer
        /// <summary>
        /// Checked when a query is called and again when a queued command's guard runs, not when
        /// the command is queued. Pausing after queueing therefore still turns a pending command
        /// into an Inaccessible result.
        /// </summary>
        private static bool ms_Pause = false;                       // Flags whether we can use git (pausable)
        /// <summary>
        /// Created only by Initialise and cleared by Quit; every command method queues into it
        /// without a null check.
        /// </summary>
        private static AsyncQueue FileQueue = null;
        /// <summary>
        /// Only HasConflicts(string) uses this, to get a separate backend instance instead of the
        /// shared ms_SCM.
        /// </summary>
        private static Func<ISourceControl> sourceControlFactoryMethod;

        /// <summary>
        /// A one-entry path list holding "." that can be handed to Status as its _paths argument.
        /// The getter returns the same list instance every time, so any caller that adds or removes
        /// entries changes it for all others.
        /// </summary>
        public static List<string> STATUS_ALL { get; private set; }
        /// <summary>
        /// Set to a default by Initialise. The public setter lets callers replace it afterwards;
        /// Quit leaves it untouched.
        /// </summary>
        public static string DEFAULT_OUTPUT_TEXT { get; set; }

        /// <summary>
        /// Must run before any command method or Tick, because those dereference FileQueue. Calling
        /// it again replaces STATUS_ALL and the queue, dropping any requests held by the old queue.
        /// </summary>
        public static void Initialise()
        {
            STATUS_ALL = new List<string> ();
            STATUS_ALL.Add(".");
            DEFAULT_OUTPUT_TEXT = "SourceControl_Default";
            // The queue's concurrency limit is the constant above.
            FileQueue = new AsyncQueue(MAX_CONCURRENT_REQUESTS);
        }

        /// <summary>
        /// Clears the plugin, queue and status list but keeps the factory and pause flag. A later
        /// Initialise plus InitialiseSourceControlPlugin is needed before the class is usable
        /// again.
        /// </summary>
        public static void Quit()
        {
            FileQueue = null;
            ms_SCM = null;
            STATUS_ALL = null;
        }

        /// <summary>
        /// Precondition: Initialise has run, since FileQueue is dereferenced directly.
        /// </summary>
        public static void Tick()
        {
            FileQueue.DispatchCompletedRequests();
        }

        /// <summary>
        /// Returns true only when not paused, a plugin is set, and the plugin itself reports
        /// active. The order matters: the null check must come before ms_SCM.isActive() is called.
        /// </summary>
        public static bool IsActive()
        {
            if (ms_Pause) { return false; }
            if (!IsAvailable()) { return false; }
            return (ms_SCM.isActive());
        }

        /// <summary>
        /// IsActive already covers the pause and availability checks, so the result is simply
        /// IsActive() combined with the plugin's hasConflicts(). It is false when paused, unset or
        /// inactive.
        /// </summary>
        public static bool HasConflicts()
        {
            if (ms_Pause) { return false; }
            if (!IsAvailable()) { return false; }
            if (!IsActive()) { return false; }
            return (ms_SCM.hasConflicts());
        }

        /// <summary>
        /// Runs synchronously and ignores the shared plugin and the pause flag. It builds a fresh
        /// instance from the factory and refreshes that instance's status for repoPath. If the
        /// factory is unset or returns null, the null-conditional calls skip and the answer is
        /// false.
        /// </summary>
        public static bool HasConflicts(string repoPath)
        {
            var sourceControl = sourceControlFactoryMethod?.Invoke();
            // The status call's return value is discarded. hasConflicts below reads whatever state
            // the call left on that instance.
            sourceControl?.status(repoPath, null);

            if (sourceControl == null) return false;

            return sourceControl.hasConflicts();
        }

        /// <summary>
        /// Unlike HasConflicts, this does not require the plugin to report active; only pause and a
        /// non-null plugin are checked before asking about _path.
        /// </summary>
        public static bool IsConflicted(string _path)
        {
            if (ms_Pause) { return false; }
            if (!IsAvailable()) { return false; }
            return ms_SCM.isConflicted(_path);
        }

        /// <summary>
        /// True as soon as InitialiseSourceControlPlugin has stored a non-null plugin, whether or
        /// not that plugin reports active.
        /// </summary>
        public static bool IsAvailable()
        {
            return (ms_SCM != null);
        }

        /// <summary>
        /// Makes IsActive, both guarded queries and the run-time guards of queued commands report
        /// false or Inaccessible until UnPause is called.
        /// </summary>
        public static void Pause()
        {
            ms_Pause = true;
        }

        public static void UnPause()
        {
            ms_Pause = false;
        }

        /// <summary>
        /// Replaces both the shared plugin and the factory. Passing null for _plugin makes
        /// IsAvailable false, so later queued commands resolve to Inaccessible, except clone.
        /// </summary>
        public static void InitialiseSourceControlPlugin(ISourceControl _plugin, Func<ISourceControl> _sourceControlFactoryMethod,int _priority = 0)
        {
            ms_SCM = _plugin;
            sourceControlFactoryMethod = _sourceControlFactoryMethod;
        }

        /// <summary>
        /// Template shared by every command below: make a request at the given priority, attach the
        /// callbacks, and build a thread-pool operation that sets Result and a deferred OnResult.
        /// The operation is then queued and the request returned before any work has run. This
        /// command's guard checks only that a plugin exists, so it still runs while paused or while
        /// the plugin reports inactive.
        /// </summary>
        public static IFileRequest CreateRepository(string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            // Registers the caller's callbacks on the request. The closures below reach them
            // through request.Complete and request.Error.
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                // The blocking backend call runs on a pool thread. ConfigureAwait(false) lets the
                // continuation resume without the captured synchronisation context.
                await Task.Run(() =>
                {
                    // Evaluated when the queued work runs, not when CreateRepository was called,
                    // so the plugin can change in between.
                    if (!IsAvailable())
                    {
                        // Inaccessible is reported through Complete, not Error, so the completion
                        // callback receives it. Callers must check request.Result rather than
                        // assume success.
                        request.Result = FileError.Inaccessible;
                        // The callback is stored rather than invoked here, so it does not fire on
                        // the pool thread. It runs whenever OnResult is later invoked.
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Create repo
                        if (ms_SCM.create(_path))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            // The closure reads request.Result when it eventually runs; it was
                            // just set to UnknownError, so the error callback receives that code
                            // with the fixed message.
                            request.OnResult = () => { request.Error(request.Result, "Source Control Create Repository Failed", _userData);  };  
                        }                       
                    }
                }).ConfigureAwait(false);
            };
            // Wraps the async delegate as the request's operation so the queue can start it later
            // and obtain its Task.
            request.FileOperation = () => { return del(); };
            // Queued only after Result handling and callbacks are fully set up, so the work never
            // sees a half-built request.
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Same shape as CreateRepository, including the availability-only guard, so destroying
        /// proceeds while paused or inactive. A false return from the plugin becomes UnknownError
        /// through the error callback.
        /// </summary>
        public static IFileRequest DestroyRepository(string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsAvailable())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Destroy repo
                        if (ms_SCM.destroy(_path))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Destroy Repository Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //Destroy repo

        /// <summary>
        /// Uses the stricter IsActive guard: paused, missing or inactive plugins all yield
        /// Inaccessible through the completion callback. The whole _targets list goes to the plugin
        /// in one call, and a single false fails the request.
        /// </summary>
        public static IFileRequest Add(List<string> _targets, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    // IsActive re-checks pause, availability and the plugin's own active state at
                    // run time.
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Add
                        if (ms_SCM.add(_targets))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Add Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //Add to SCM

        /// <summary>
        /// No guard runs first; the plugin's clone result alone decides between OK and
        /// UnknownError. So this command ignores the pause flag and an inactive plugin.
        /// </summary>
        public static IFileRequest CloneRepository(string _url, string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    //Do Clone
                    if (ms_SCM.clone(_url, _path))
                    {
                        request.Result = FileError.OK;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        request.Result = FileError.UnknownError;
                        request.OnResult = () => { request.Error(request.Result, "Source Control Clone Failed", _userData);  };
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } // Clone Repository

        /// <summary>
        /// Guarded by IsActive like Add. The full _paths list is handed to the plugin at once, so
        /// success or failure is reported for the batch, not per path.
        /// </summary>
        public static IFileRequest Remove(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Remove
                        if (ms_SCM.remove(_paths))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Remove Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //Remove

        /// <summary>
        /// Uses the single-argument status on the shared plugin, unlike HasConflicts(string), which
        /// calls a two-argument form on a fresh instance. STATUS_ALL is a ready-made value for
        /// _paths.
        /// </summary>
        public static IFileRequest Status(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Status
                        if (ms_SCM.status(_paths))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Status Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } // Check Paths vs Repository Status

        /// <summary>
        /// Passes the revision string unchanged to the plugin. Only a true or false outcome reaches
        /// the callbacks through Result.
        /// </summary>
        public static IFileRequest Log(string _rev, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Log
                        if (ms_SCM.log(_rev))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Log Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Guarded by IsActive. The message goes to the plugin unchanged, and a false return maps
        /// to UnknownError with the commit failure message.
        /// </summary>
        public static IFileRequest Commit(string _message, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Commit
                        if (ms_SCM.commit(_message))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Commit Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Resolves a single file by taking the other side's content, per the plugin's useTheirs.
        /// It follows the same guard and result mapping as the other active-only commands.
        /// </summary>
        public static IFileRequest UseTheirs(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            FileRequest request = new FileRequest(priority);
            request.done(onComplete, onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, userData); };
                    }
                    else
                    {
                        //use theirs
                        if (ms_SCM.useTheirs(filename))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Use Theirs Failed", userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //OverWrite Ours

        /// <summary>
        /// Mirror of UseTheirs that calls the plugin's useOurs for one file. Results map the same
        /// way: Inaccessible or OK to completion, and UnknownError to error.
        /// </summary>
        public static IFileRequest UseOurs(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            FileRequest request = new FileRequest(priority);
            request.done(onComplete, onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, userData); };
                    }
                    else
                    {
                        //use ours
                        if (ms_SCM.useOurs(filename))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Use Ours Failed", userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //OverWrite Theirs

        /// <summary>
        /// Asks the plugin to merge one file. Like the other conflict commands, it needs IsActive
        /// at run time.
        /// </summary>
        public static IFileRequest Merge(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            FileRequest request = new FileRequest(priority);
            request.done(onComplete, onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, userData); };
                    }
                    else
                    {
                        //merge
                        if (ms_SCM.merge(filename))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Merge Failed", userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } //Merge ours & theirs

        /// <summary>
        /// Takes no path. Since the queue runs source-control requests under a limit of one,
        /// queueing this after the per-file resolutions places it behind them.
        /// </summary>
        public static IFileRequest FinaliseMerge(FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            FileRequest request = new FileRequest(priority);
            request.done(onComplete, onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, userData); };
                    }
                    else
                    {
                        //finalise merge
                        if (ms_SCM.finalise_merge())
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Finalise Merge Failed", userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } // Merge ours & theirs


        /// <summary>
        /// Hands both the file name and the commit identifier to the plugin. Only success or
        /// failure comes back through the request.
        /// </summary>
        public static IFileRequest Diff(string filename, string currentCommit, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            FileRequest request = new FileRequest(priority);
            request.done(onComplete, onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, userData); };
                    }
                    else
                    {
                        //diff
                        if (ms_SCM.diff(filename, currentCommit))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Diff Failed", userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        } // Diff

        /// <summary>
        /// Guarded by IsActive. The whole path list goes to revert_paths in one call, so one false
        /// return fails every path in the request.
        /// </summary>
        public static IFileRequest RevertPaths(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Revert Paths
                        if (ms_SCM.revert_paths(_paths))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Revert Paths Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Combines a revision and a path list in a single plugin call. The guard, deferred
        /// callbacks and error message follow the same pattern as the other queued commands.
        /// </summary>
        public static IFileRequest RevertRevision(string _rev, List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_onComplete, _onError);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    if (!IsActive())
                    {
                        request.Result = FileError.Inaccessible;
                        request.OnResult = () => { request.Complete(request, _userData); };
                    }
                    else
                    {
                        //Do Revert Revision
                        if (ms_SCM.revert_revision(_rev, _paths))
                        {
                            request.Result = FileError.OK;
                            request.OnResult = () => { request.Complete(request, _userData); };
                        }
                        else
                        {
                            request.Result = FileError.UnknownError;
                            request.OnResult = () => { request.Error(request.Result, "Source Control Revert Revision Failed", _userData);  };
                        }
                    }
                }).ConfigureAwait(false);
            };
            request.FileOperation = () => { return del(); };
            FileQueue.QueueRequest(request);
            return request;
        }
    }
}
