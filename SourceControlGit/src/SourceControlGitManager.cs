/*
 * Drives the git command-line tool for a project's source control. Each operation builds a git
 * argument string, runs it as a child process through ExecuteGitCommand, then asks for a menu
 * update and for the output panel. IsProjectFolderGitRepository finds the repository root on first
 * use by walking up from the project directory, and caches it in _repoPath and
 * _relativeProjectPath until the project closes or destroy runs. status runs a batch of ls-files
 * and diff queries on a background task under statusLock, fills the public file lists and reports
 * clean and dirty files through Command.execute. log turns git log text into commit objects with
 * per-commit file changes, and diff writes a committed version to a temporary file and starts the
 * external diff tool set in the preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.SourceControlGit.Preferences;
using SolbeTec.Resources;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using File = SolbeTec.Resources.FileIO;
using System.Security;
using System.Threading.Tasks;
using Core.CoreOS.System;
using System.Text;

namespace SolbeTec.Plugins.SourceControlGit
{
  /// <summary>
  /// The public lists are written only by status, on a background task, and by log, so a reader can
  /// see results from an earlier run while a refresh is in progress.
  /// </summary>
  public class SourceControlGitManager : ISourceControl
  {
    // Initialise to empty string so that: _repoPath.IndexOf("...") doesn't throw NullReferenceException.
    public string _repoPath { get; private set; } = String.Empty;

    // Relative path to the project file:
    // For a project in /home/users/gameusr/Documents/GameMaker/Studio/MyHorriblyUglyAndBuggedGame
    // ..and a repo in /home/users/gameusr/Documents/GameMaker/Studio/
    // ..this would be "MyHorriblyUglyAndBuggedGame/"
    // If the project file is in the same directory as the repo then this is empty.
    public string _relativeProjectPath { get; private set; } = String.Empty;

    /// <summary>
    /// _modifiedFiles, _addedFiles, _deletedFiles, _stagedFiles and _conflictedFiles stay null
    /// until a status run completes; paths are relative to the repository root with / separators,
    /// as git prints them.
    /// </summary>
    public IEnumerable<string> _modifiedFiles { get; private set; }
    public IEnumerable<string> _addedFiles { get; private set; }
    public IEnumerable<string> _deletedFiles { get; private set; }
    public IEnumerable<string> _stagedFiles { get; private set; }
    public IEnumerable<SourceControlGit.Conflict> _conflictedFiles { get; private set; }
    /// <summary>
    /// Filled only by log, in the order git log prints commits.
    /// </summary>
    public IEnumerable<SourceControlGit.Commit> _commits { get; private set; }
    /// <summary>
    /// Replaced with a new empty list at the start of each status run and deduplicated at its end.
    /// </summary>
    public List<string> _dirtyFiles { get; private set; }

    /// <summary>
    /// Invoked on each use instead of caching the project, so the current project is always read;
    /// callers check it for null.
    /// </summary>
    private readonly Func<GMProject> getProject;
    /// <summary>
    /// Tracked files that appear in none of the dirty lists after a status run.
    /// </summary>
    private List<string> _cleanFiles;

    /// <summary>
    /// Starts true. The status overload that takes a repository path sets it false and no shown
    /// code sets it back, so only status runs before that call open the conflicts dialog.
    /// </summary>
    private bool _proposeToResolveConflicts = true;

    /// <summary>
    /// Set by finalise_merge and cleared by commit.
    /// </summary>
    public bool forceCommitState { get; set; } = false;

    public WeakEventStruct<Action> OnRequestedResetMenu = new WeakEventStruct<Action>();
    public WeakEventStruct<Action> OnRequestedMenuStateUpdate = new WeakEventStruct<Action>();

    /// <summary>
    /// Serialises background status runs so two refreshes never interleave their writes to the file
    /// lists.
    /// </summary>
    private object statusLock = new object();

    private SourceControlGitPreferences Preferences
    {
      get
      {
        return SourceControlGit.Preferences;
      }
    }

    public SourceControlGitManager(Func<GMProject> getProjectStrategy)
    {
      this.getProject = getProjectStrategy;
    }

    public bool isActive()
    {
      return this.ActiveForProject;
    }

    public bool hasConflicts()
    {
      // Null means no status run has finished yet, and it counts as no conflicts.
      return _conflictedFiles?.Any() ?? false;
    }

    public bool isConflicted(string _path)
    {
      if(!hasConflicts())
      {
        return false;
      }

      // "." stands for the whole repository and counts as conflicted whenever any conflict exists;
      // other paths must equal a Conflict's Filename exactly, in git's repo-relative form.
      return _path == "." || _conflictedFiles.Any(c => c.Filename == _path);
    }

    public bool IsProjectFolderGitRepository
    {
      get
      {
        string curPath = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand("${project_dir}"));
        string origPath = curPath;

        // A cached path ends the search at once; OnProjectClosed empties it and destroy sets it to
        // null, and both force a new search here.
        if (!string.IsNullOrWhiteSpace(_repoPath))
        {
          // We've already found this :)
          return true;
        }

        // Go "up" until we find out whether the current directory has a git repository in it.
        while (true)
        {
          try
          {
            // Blocks on the asynchronous existence check; FileError.NoError means curPath holds a
            // .git directory.
            var exists = SolbeTec.FileAPI.FileSystem.DirectoryExists(RalvoVel.Combine(curPath, ".git")).wait();
            if (exists == FileError.NoError)
            {
              _repoPath = curPath;
              // Strips the repository path and its separator from the project path. For example,
              // project /home/u/work/game and repository /home/u/work remove 13 characters,
              // leaving "game"; when both are equal, Math.Min caps the count at the length and the
              // result is empty.
              _relativeProjectPath = origPath.Remove(0, Math.Min(origPath.Length, _repoPath.Length + 1));
              return true;
            }
          }
          catch (Exception e)
          {
            // An exception at one level is logged, and the search goes on with the parent
            // directory.
            WriteToConsole("Source control exception: " + e.Message);
          }

          // Moves up one level by cutting at the last separator: /a/b becomes /a, then /a becomes
          // the empty string, which ends the search below.
          int lastSepIndex = curPath.LastIndexOf(Path.DirectorySeparatorChar);
          if (lastSepIndex < 0)
          {
            // With no separator left, cutting at index 0 empties the path.
            lastSepIndex = 0;
          }

          curPath = curPath.Remove(lastSepIndex);

          // Directories separated by single slashes - if there are no more separators then we've reached the top of the directory tree.
          if (curPath.IndexOf(Path.DirectorySeparatorChar) <= -1)
          {
            // No git repository found :(
            return false;
          }
        }
      }
    }

    public bool ActiveForProject
    {
      get
      {
        // With a loaded project that has main options, its source-control option must also be on;
        // otherwise git availability alone decides.
        if(getProject.Invoke() != null)
        {
          GMMainOptions options = getProject.Invoke().GetOptions<GMMainOptions>();
          if(options != null)
          {
            return options.option_sci_usesci && Preferences.IsGitAvailable;
          }
        }

        return Preferences.IsGitAvailable;
      }
    }

    internal static SecureString StringToSecureString(string str)
    {
      // Copies the characters one by one and makes the result read-only so callers cannot append
      // to it.
      var chars = str.ToCharArray();
      var securePass = new SecureString();
      for (int i = 0; i < chars.Length; i++)
      {
        securePass.AppendChar(chars[i]);
      }

      securePass.MakeReadOnly();
      return securePass;
    }


    #region Command accessible methods. Called when a command in the Manifest is called.

    /// <summary>
    /// Registered by ListenToMainOptions as the change handler for option_sci_usesci. Without a
    /// repository it only refreshes the menu; otherwise it starts a status refresh with
    /// SourceControl.STATUS_ALL.
    /// </summary>
    public void IsSCIEnabled(object _sender, string _propertyName)
    {
      if (!IsProjectFolderGitRepository)
      {
        RequestMenuStateUpdate();
      }
      else
      {
        status(SourceControl.STATUS_ALL);
      }
    }

    public void OnProjectClosed()
    {
      // Clearing the cached paths makes the next IsProjectFolderGitRepository call search again
      // from the next project's directory.
      _repoPath = String.Empty;
      _relativeProjectPath = String.Empty;

      // Stop listening for preference changes before kicking off a menu state update
      GMMainOptions options = getProject?.Invoke()?.GetOptions<GMMainOptions>();
      if(options == null)
      {
        return;
      }

      // Uses the same handler and option name as ListenToMainOptions, so the registration made
      // there is the one removed.
      options.StopWatchingForChange(IsSCIEnabled, "option_sci_usesci");

      RequestResetMenu();
    }

    public void AddToProjectLoaded()
    {
      // Subscribes for a single project-loaded message, after which ListenToMainOptions reads that
      // project's options.
      IDE.OnProjectLoaded.DoOnce((IDE.ProjectLoadedMessage projectLoadedMessage) =>
      {
        ListenToMainOptions();
      });
    }

    public void ListenToMainOptions()
    {
      if(getProject.Invoke() != null)
      {
        GMMainOptions options = getProject.Invoke().GetOptions<GMMainOptions>();
        if(options != null)
        {
          options.StartWatchingForChange(IsSCIEnabled, "option_sci_usesci");
        }

        // The menu is reset even when the project has no main options.
        RequestResetMenu();

        // Check if the current active project should display source control plugin UI.
        if(isActive())
        {
          // the status module, which goes with each closed project, for this one's results
          Command.execute("source_control_git_status");
          // The cast selects the overload that takes a path list, which queues a background
          // refresh of the repository.
          status((List<string>)null);
        }
      }
    }

    public bool status(string repoPath, List<string> _paths)
    {
      // Turning this off before the refresh keeps the conflicts dialog closed for this and every
      // later status run.
      _proposeToResolveConflicts = false;
      if(!AssignRepoPath(repoPath))
      {
        return false;
      }

      return status(_paths);
    }

    bool AssignRepoPath(string repoPath)
    {
      try
      {
        // Checks only the given directory and never walks up; _relativeProjectPath is left as it
        // was.
        var exists = SolbeTec.FileAPI.FileSystem.DirectoryExists(RalvoVel.Combine(repoPath, ".git")).wait();
        if (exists == FileError.NoError)
        {
          _repoPath = repoPath;
          return true;
        }
      }
      catch(Exception e)
      {
        WriteToConsole("Source control exception: " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Returns true at once; results arrive later through the update_source_control_status and
    /// source_control_status_complete commands and the public lists.
    /// </summary>
    public bool status(List<string> _paths)
    {
      Task.Run(delegate
      {
        lock (statusLock)
        {
          this._dirtyFiles = new List<string>();

          string modifiedOutput = string.Empty;
          string addedOutput = string.Empty;
          string deletedOutput = string.Empty;
          string stagedOutput = string.Empty;
          string conflictsOutput = string.Empty;
          string cleanOutput = string.Empty;

          // The && chain stops at the first query that fails. Then only the menu is refreshed: the
          // other lists keep the previous run's values, while _dirtyFiles is already empty.
          bool execResult = ExecuteGitCommand("ls-files -m", out modifiedOutput)
            && ExecuteGitCommand("ls-files -o --exclude-standard", out addedOutput)
            && ExecuteGitCommand("ls-files -d", out deletedOutput)
            && ExecuteGitCommand("diff --cached --name-only", out stagedOutput)
            && ExecuteGitCommand("ls-files -u", out conflictsOutput)
            && ExecuteGitCommand("ls-files", out cleanOutput);

          if (!execResult)
          {
            RequestMenuStateUpdate();
            return;
          }

          // Each query prints one path per line; the trailing newline yields an empty entry, which
          // the filter drops.
          _modifiedFiles = modifiedOutput.Split('\n').Where(f => !string.IsNullOrEmpty(f));
          _addedFiles = addedOutput.Split('\n').Where(f => !string.IsNullOrEmpty(f));
          _deletedFiles = deletedOutput.Split('\n').Where(f => !string.IsNullOrEmpty(f));
          _stagedFiles = stagedOutput.Split('\n').Where(f => !string.IsNullOrEmpty(f));
          this._cleanFiles = cleanOutput.Split('\n').Where(f => !string.IsNullOrEmpty(f)).ToList();

          // A path reported by both the modified and the deleted query is kept only as deleted.
          _modifiedFiles = _modifiedFiles.Where(f => this._deletedFiles.ToList().IndexOf(f) == -1);

          List<SourceControlGit.Conflict> conflictedFiles = new List<SourceControlGit.Conflict>();
          IEnumerable<string> conflictStrArray = conflictsOutput.Split(new []{ '\n' }, StringSplitOptions.None).Where(f => !string.IsNullOrWhiteSpace(f));
          // Consecutive lines with the same path form one group of up to three `ls-files -u`
          // lines. Each line reads "mode object stage<TAB>path".
          for (int i = 0, iCount = conflictStrArray.Count(); i < iCount; )
          {
            // `ls-files -u` produces output where lines 0-2 correspond to different "stages" (1,2,3) in the process of a merge.
            // https://git-scm.com/book/en/v2/Git-Tools-Advanced-Merging
            string stage1Str = null;
            string stage2Str = null;
            string stage3Str = null;
            string relativeProjectFsPath = null;
            string filenameStr = null;

            for (int j = 0; j < 3 && i < iCount; ++j)
            {
              string outputLine = conflictStrArray.ElementAtOrDefault(i);
              string[] splitOutputLine = outputLine?.Split('\t');
              // Only lines after the first in a group are compared with the path taken from the
              // first line.
              if(j > 0 && splitOutputLine?.ElementAtOrDefault(1) != relativeProjectFsPath)
              {
                break;
              }
              ++i;
              string[] metaFields = splitOutputLine?.ElementAtOrDefault(0)?.Split(' ');

              // The third space-separated metadata field is the stage number; any other value
              // leaves every stage string unset for that line.
              switch(metaFields?.ElementAtOrDefault(2))
              {
                case "1":
                  stage1Str = outputLine;
                  break;
                case "2":
                  stage2Str = outputLine;
                  break;
                case "3":
                  stage3Str = outputLine;
                  break;
              }

              if(String.IsNullOrWhiteSpace(relativeProjectFsPath))
              {
                // The 2nd part of the output is the file path relative to the repo root.
                // Note: the output uses / as a path separator on all platforms.
                relativeProjectFsPath = splitOutputLine?.ElementAtOrDefault(1);
              }

              if(String.IsNullOrWhiteSpace(filenameStr))
              {
                // filenameStr takes the second space-separated field (the object hash) of the
                // first line in the group; it becomes the conflict's Sha.
                filenameStr = metaFields?.ElementAtOrDefault(1);
              }
            }

            string diff1 = string.Empty;
            string diff2 = string.Empty;
            string diff3 = string.Empty;

            // Each stage present is fetched with git show :N:path, giving the base (1), our (2)
            // and their (3) content; an absent stage keeps an empty diff.
            if(!String.IsNullOrWhiteSpace(stage1Str))
            {
              execResult &= ExecuteGitCommand("show " + QuoteArgument(":1:" + relativeProjectFsPath), out diff1);
            }

            if(!String.IsNullOrWhiteSpace(stage2Str))
            {
              execResult &= ExecuteGitCommand("show " + QuoteArgument(":2:" + relativeProjectFsPath), out diff2);
            }

            if(!String.IsNullOrWhiteSpace(stage3Str))
            {
              execResult &= ExecuteGitCommand("show " + QuoteArgument(":3:" + relativeProjectFsPath), out diff3);
            }

            conflictedFiles.Add(new SourceControlGit.Conflict(relativeProjectFsPath, filenameStr, diff1, diff2, diff3));
          }

          // Combined file list
          _conflictedFiles = conflictedFiles;
          // A file can appear in several lists, for example modified and staged, so Distinct below
          // keeps each path once.
          _dirtyFiles.AddRange(_modifiedFiles);
          _dirtyFiles.AddRange(_addedFiles);
          _dirtyFiles.AddRange(_deletedFiles);
          _dirtyFiles.AddRange(_stagedFiles);
          _dirtyFiles.AddRange(_conflictedFiles.Select(c => c.Filename));

          _dirtyFiles = _dirtyFiles.Distinct().ToList();
          // Clean means tracked and not dirty, so a staged or conflicted tracked file is reported
          // only as dirty.
          this._cleanFiles = this._cleanFiles.Where(f => _dirtyFiles.IndexOf(f) == -1).ToList();

          // Each status command is sent only for a non-empty list.
          if(this._cleanFiles.Any())
          {
            Command.execute("update_source_control_status", SourceControl.FileStatus.Clean, this._cleanFiles);
          }
          if(_dirtyFiles.Any())
          {
            Command.execute("update_source_control_status", SourceControl.FileStatus.Dirty, _dirtyFiles);
          }

          if(_proposeToResolveConflicts && _conflictedFiles.Any())
          {
            Command.execute("source_control_conflicts", _conflictedFiles);
          }

          // Sent after the per-file updates on every run in which all six queries succeeded.
          Command.execute("source_control_status_complete");

          RequestMenuStateUpdate();
        }
      });
      return true;
    }

    public bool create(string _path)
    {
      // init runs in the project directory and skips the repository check. add -A and the first
      // commit then run where that check points, and it finds the new .git when no path is cached.
      bool execResult = ExecuteGitCommand("init", SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand("${project_dir}")));
      execResult &= ExecuteGitCommand("add -A");
      execResult &= ExecuteGitCommand("commit -m \"GameMaker repository created.\"");

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool clone(string _url, string _path)
    {
      // The clone is tried only when CheckFolderExists succeeds for the target, and git runs with
      // that folder as its working directory.
      bool execResult = File.CheckFolderExists(_path);
      if(execResult)
      {
        string output;
        execResult = ExecuteGitCommand("clone -- " + QuoteArgument(_url) + " " + QuoteArgument(_path), out output, _path);
        RequestMenuStateUpdate();
      }

      RequestSourceControlOutput();
      return execResult;
    }

    public bool pull()
    {
      bool execResult = ExecuteGitCommand("pull");

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool push()
    {
      bool execResult = ExecuteGitCommand("push");

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool destroy(string _path)
    {
      try
      {
        // Looks for .git directly under the project directory, not at the cached _repoPath.
        var exists = SolbeTec.FileAPI.FileSystem.DirectoryExists(SolbeTec.FileAPI.FileSystem.PlatformSafePath(RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), ".git"))).wait();
        if (exists == FileError.NoError)
        {
          SolbeTec.FileAPI.FileSystem.DeleteDirectory(SolbeTec.FileAPI.FileSystem.PlatformSafePath(RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), ".git")), null, null, 0, null).wait();
        }

        // The menu reset waits for the next layout pass.
        WindowManager.OnPostLayout.DoOnce(delegate
        {
          RequestResetMenu();
        });
        // Null makes IsProjectFolderGitRepository search again on its next call.
        _repoPath = null;
      }
      catch(Exception e)
      {
        WriteToConsole(e.Message);
      }
      return true;
    }

    public bool add(List<string> _targets)
    {
      bool execResult = true;

      List<string> targets = new List<string>();

      // A single "*" target becomes one add of the pathspec *, passed to git unexpanded because no
      // shell is involved. Otherwise each target gets its own git add, and the result is false if
      // any of them failed.
      if(_targets?.Count == 1 && string.Equals(_targets.First(), "*", StringComparison.OrdinalIgnoreCase))
      {
        targets.Add("*");
      }
      else
      {
        targets = _targets;
      }

      foreach(var filename in targets)
      {
        execResult &= ExecuteGitCommand("add -- " + QuoteArgument(filename));
      }

      // The refresh is deferred to the next input pass, where the other commands issue it at once.
      WindowManager.OnPostInput.DoOnce(delegate
      {
        RequestMenuStateUpdate();
        RequestSourceControlOutput();
      });

      return execResult;
    }

    public bool remove(List<string> _targets)
    {
      bool execResult = true;

      var targets = new List<string>();
      if(_targets?.Count == 1 && string.Equals(_targets.First(), "*", StringComparison.OrdinalIgnoreCase))
      {
        targets.Add("*");
      }
      else
      {
        targets = _targets;
      }

      foreach(var filename in targets)
      {
        // restore --staged unstages a path and leaves the working copy unchanged.
        execResult &= ExecuteGitCommand("restore --staged -- " + QuoteArgument(filename));
      }

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool commit(string _message)
    {
      forceCommitState = false;

      string output;
      string command = "commit";
      // A non-empty message is quoted as one argument. An empty or null message needs
      // --allow-empty-message, or git refuses the commit.
      if(!String.IsNullOrEmpty(_message))
      {
        command += " -m " + QuoteArgument(_message);
      }
      else
      {
        command += " --allow-empty-message -m \"\"";
      }

      bool execResult = ExecuteGitCommand(command, out output);

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool useTheirs(string filename)
    {
      // Takes the incoming side of the conflict and stages it, which marks the file as resolved
      // for git.
      bool execResult = ExecuteGitCommand("checkout --theirs -- " + QuoteArgument(filename));
      execResult &= ExecuteGitCommand("add -- " + QuoteArgument(filename));

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool useOurs(string filename)
    {
      // Takes our side of the conflict and stages it, marking the file resolved.
      ExecuteGitCommand("checkout --ours -- " + QuoteArgument(filename));
      ExecuteGitCommand("add -- " + QuoteArgument(filename));

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return false;
    }

    public bool merge(string filename)
    {
      // Staging marks the conflict resolved with whatever content is now in the working copy.
      ExecuteGitCommand("add -- " + QuoteArgument(filename));

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return false;
    }

    public bool finalise_merge()
    {
      // Stages every change and sets forceCommitState, which the next commit clears.
      forceCommitState = true;
      ExecuteGitCommand("add -A");

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return true;
    }

    public bool log(string _rev)
    {
      string output = String.Empty;
      // Parses default git log text, one block per commit: a commit line, an optional Merge line,
      // Author, Date, then the indented message lines.
      bool execResult = ExecuteGitCommand("log", out output);
      if(execResult)
      {
        using TextReader reader = new StringReader(output);
        string currentLine = reader.ReadLine();
        List<SourceControlGit.Commit> commits = new List<SourceControlGit.Commit>();
        do
        {
          // STAGE 1 - Parse the commit hash.
          // example: "commit 8a6a20bf4f66d67e6db248ffd7b1b853f9b544a3"
          // ("8a6a20bf4f66d67e6db248ffd7b1b853f9b544a3" is what we want.)
          string commitHash = ExtractCommitInformationFromLog(currentLine);

          // STAGE 2 - Parse the commit author.
          currentLine = reader.ReadLine();
          string author = String.Empty;
          // In a merge commit the Merge line comes before Author, so the author is read from the
          // line after it.
          if(currentLine?.IndexOf("Merge") >= 0)
          {
            author = ExtractCommitInformationFromLog(reader.ReadLine());
          }
          else
          {
            author = ExtractCommitInformationFromLog(currentLine);
          }

          // STAGE 3 - Parse the commit date.
          // Example: "Date:   Sat Aug 22 18:07:55 2015 +1200"
          string date = ExtractCommitInformationFromLog(reader.ReadLine());

          // STAGE 4 - Parse the commit message.
          // subsequent lines.
          bool endOfCommit = false;
          string message = String.Empty;
          do
          {
            currentLine = reader.ReadLine();
            // A line starting with "commit " is the next commit's header and stays in currentLine
            // for the next outer pass. Message lines are joined with no separator and trimmed
            // afterwards.
            if(currentLine?.IndexOf("commit ") != 0)
            {
              message += currentLine;
            }
            else
            {
              endOfCommit = true;
            }
          } while(reader.Peek() != -1 && !endOfCommit);
          message = message.Trim();
          if(author != null)
          {
            // Drops the e-mail part, so "Name <mail>" becomes "Name".
            int emailControlSequenceStartIndex = author.IndexOf('<');
            if(emailControlSequenceStartIndex > -1)
            {
              author = author?.Remove(emailControlSequenceStartIndex).TrimEnd();
            }
          }

          string diffTreeOutput;
          // --root makes the first commit list its files too. Each non-blank output line, a status
          // letter and a path, becomes one FileStatus.
          execResult &= ExecuteGitCommand("diff-tree --root --no-commit-id --name-status -r " + QuoteArgument(commitHash), out diffTreeOutput);
          string[] commitFileAlterations = diffTreeOutput.Split('\n').Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();

          List<SourceControlGit.FileStatus> commitFileStatuses = new List<SourceControlGit.FileStatus>();
          foreach(var fileAlterations in commitFileAlterations)
          {
            commitFileStatuses.Add(new SourceControlGit.FileStatus(fileAlterations));
          }

          commits.Add(new SourceControlGit.Commit(commitHash, author, date, message, commitFileStatuses));
          // ready for nex iteration.
        } while(reader.Peek() != -1);
        // The stored list is replaced only when git log itself succeeded.
        _commits = commits;
      }

      RequestMenuStateUpdate();
      Command.execute("source_control_log");
      RequestSourceControlOutput();
      return true;
    }

    private string ExtractCommitInformationFromLog(string commitLog)
    {
      if(commitLog?.Length > 0)
      {
        // Returns everything after the first space, trimmed: "commit abc123" gives "abc123" and
        // "Author: Name" gives "Name".
        return commitLog.Substring(commitLog.IndexOf(' ')).Trim();
      }
      return string.Empty;
    }

    public bool revert_paths(List<string> _paths)
    {
      bool execResult = true;
      foreach(var relpath in _paths)
      {
        // checkout -- path discards working-copy changes to each path, restoring them from the
        // index.
        execResult &= ExecuteGitCommand("checkout -- " + QuoteArgument(relpath));
      }

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }

    public bool revert_revision(string _rev, List<string> _paths)
    {
      // Checks out the whole tree "." from the given revision, overwriting both working files and
      // the index.
      bool execResult = ExecuteGitCommand("checkout " + QuoteArgument(_rev) + " -- .");

      RequestMenuStateUpdate();
      RequestSourceControlOutput();
      return execResult;
    }


    public bool diff(string filename, string currentCommit)
    {
      bool execResult = true;

      // Runs only when the configured diff tool file exists. Otherwise execResult keeps its
      // initial true, and the warning below opens the preferences at the Diff page.
      if(SolbeTec.FileAPI.FileSystem.FileExists(Preferences.DiffToolPathOptionsSetting.Path).wait() == FileError.NoError)
      {
        // The committed version goes to <temp>/<name>.old; the working file is the repository root
        // joined with the repo-relative filename.
        string baseTmpFile = MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", RalvoVel.GetFileName(filename) + ".old"));
        string currentFile = SolbeTec.FileAPI.FileSystem.PlatformSafePath(RalvoVel.Combine(_repoPath, filename));
        // Sets scm_base and scm_theirs to the old copy and the working file, so the tool's Options
        // string can refer to them when expanded below.
        SetDiffMacros(baseTmpFile, currentFile);

        // Get file contents and write it to file.
        string gitShowOutput = string.Empty;
        execResult = true;

        if(String.IsNullOrEmpty(currentCommit))
        {
          currentCommit = "HEAD";
        }
        // A failed git show, for example for a file not in that commit, leaves the old copy empty.
        execResult = execResult && ExecuteGitCommand("show " + QuoteArgument(currentCommit + ":" + filename), out gitShowOutput);
        if(!execResult)
        {
          gitShowOutput = string.Empty;
        }

        SolbeTec.FileAPI.FileSystem.WriteText(baseTmpFile, gitShowOutput, eFileMode.CreateNew).wait();

        ProcessStartInfo info = new ProcessStartInfo
        {
          FileName = SolbeTec.FileAPI.FileSystem.PlatformSafePath(Preferences.DiffToolPathOptionsSetting.Path),
          WorkingDirectory = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand("${project_dir}")),
          Arguments = MacroExpansion.Expand(Preferences.DiffToolPathOptionsSetting.Options),
          CreateNoWindow = true,
          UseShellExecute = false,
          RedirectStandardInput = true,
          RedirectStandardOutput = true
        };

        var p = new Process
        {
          StartInfo = info
        };

        try
        {
          p.Start();
          // Forwards the tool's standard output to the console on a background task, one console
          // line per run of characters ended by a NUL or newline; the task is not awaited.
          Task.Run(delegate
          {
            string tempString = string.Empty;
            var ch = p.StandardOutput.Read();
            while(ch != -1)
            {
              while(ch != -1 && ch != '\0' && ch != '\n')
              {
                tempString += (char)ch;
                ch = p.StandardOutput.Read();
              }

              ch = p.StandardOutput.Read();
              StudioConsole.WriteLine(eOutputStream.Output, tempString);
              tempString = string.Empty;
            }
          }
              ).ConfigureAwait(false);
          // From here execResult means "show the warning": false after a successful start, true if
          // starting the tool threw.
          execResult = false;
        }
        catch(Exception e)
        {
          YYDebug.PrintException("Error calling DiffTool", e);
          execResult = true;
        }
      }

      if(execResult)
      {
        WindowManager.OnPostLayout.DoOnce(delegate
        {
          ((Window)MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nodifftool", null, true, null)).OnCloseComplete.DoEveryTime(delegate
          {
            Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Diff");
          });
        });
        return false;
      }

      RequestSourceControlOutput();
      return true;
    }

    public void RequestResetMenu()
    {
      OnRequestedResetMenu.Throw();
    }

    public void RequestMenuStateUpdate()
    {
      OnRequestedMenuStateUpdate.Throw();
    }

    #endregion

    #region Private helper methods

    /// <summary>
    /// Discards the output for callers that need only the success flag.
    /// </summary>
    bool ExecuteGitCommand(string command, string? workingDirectory = null)
    {
      string output = string.Empty;
      return ExecuteGitCommand(command, out output, workingDirectory);
    }

    bool ExecuteGitCommand(string command, out string output, string? workingDirectory = null)
    {
      // If clone or init being called then check if repositary already exists and return or not
      if(!command.StartsWith("clone") && !command.StartsWith("init") && !IsProjectFolderGitRepository)
      {
        output = "Not a Git repository";
        return false;
      }

      // Commands run in the cached repository root unless a directory is passed, as clone and
      // create do.
      if(String.IsNullOrEmpty(workingDirectory))
      {
        workingDirectory = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand(_repoPath));
      }

      output = string.Empty;
      bool result = false;
      string app = Preferences.GitExecutablePath;
      string? args = command;

      // On macOS a git path setting of "xcrun git" is split into the xcrun program, with git put
      // before the arguments, since the whole string is not an executable name.
      if (global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS && (app.ToLowerInvariant() == "xcrun git".ToLowerInvariant()))
      {
        app = "xcrun";
        args = $"git {command}";
      }

      ProcessStartInfo info = new ProcessStartInfo(app, args)
      {
        WorkingDirectory = workingDirectory,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true,
        UseShellExecute = false,
        CreateNoWindow = true
      };
      // Success means exit code 0.
      const int UnsuccessfulExistCode = 0;

      try
      {
        Process process = Process.Start(info);
        // stderr is drained asynchronously while stdout is read to its end, so the child cannot
        // block on a full stderr pipe while stdout is being read.
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        output = process.StandardOutput.ReadToEnd();
        string w_stderr = stderrTask.Result;
        process.WaitForExit();
        int errcode = process.ExitCode;
        result = errcode == UnsuccessfulExistCode;
        if (!string.IsNullOrEmpty(output))
        {
          WriteToConsole(output);
        }
        if (!string.IsNullOrEmpty(w_stderr))
        {

          // These stderr texts also show the missing-authentication message, besides being logged.
          if (w_stderr.Contains("Device not configured") || w_stderr.Contains("User permission denied"))
          {
            ShowNoAuthentication();
          }
          WriteToConsole(w_stderr);
        }

        process.Close();
      }
      catch (Exception e)
      {
        // A failure to start or read the process is logged and reported as false.
        WriteToConsole("Source control exception: " + e.Message);
      }

      return (result);
    }

    // Wraps a value in quotation marks so that it reaches git as a single argument.
    private static string QuoteArgument(string _value)
    {
      // Null becomes an empty quoted argument.
      if(_value == null)
      {
        return "\"\"";
      }

      StringBuilder quoted = new StringBuilder("\"");
      int backslashCount = 0;
      // Backslashes are counted, not copied, because their number depends on what follows. Before
      // a quote they are doubled and one more escapes the quote; before any other character they
      // stay as they are. For example, a\"b gives "a\\\"b".
      foreach(char ch in _value)
      {
        if(ch == '\\')
        {
          backslashCount++;
          continue;
        }

        if(ch == '"')
        {
          quoted.Append('\\', backslashCount * 2 + 1);
        }
        else
        {
          quoted.Append('\\', backslashCount);
        }

        backslashCount = 0;
        quoted.Append(ch);
      }

      // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\ gives
      // "C:\dir\\".
      quoted.Append('\\', backslashCount * 2);
      quoted.Append('"');
      return quoted.ToString();
    }

    private void WriteToConsole(string _message)
    {
      SourceControlGit.WriteToConsole(_message);
    }

    private void ShowNoAuthentication()
    {
      SourceControlGit.ShowNoAuthentication();
    }

    private void RequestSourceControlOutput()
    {
      // Deferred to the next layout pass, and the conditions are checked again then, so the panel
      // stays closed if source control was turned off or the repository removed meanwhile.
      WindowManager.OnPostLayout.DoOnce(delegate
      {
        if(ActiveForProject && IsProjectFolderGitRepository && Preferences.IsGitAvailable)
        {
          Command.execute("open_sc_output_panel");
        }
      });
    }

    private void SetDiffMacros(string _base, string _current)
    {
      // All four scm_ macros are cleared first so values from an earlier diff do not linger; only
      // base and theirs are set again.
      if(MacroExpansion.IsDefined("scm_mine"))
      {
        MacroExpansion.Remove("scm_mine");
      }
      if(MacroExpansion.IsDefined("scm_theirs"))
      {
        MacroExpansion.Remove("scm_theirs");
      }
      if(MacroExpansion.IsDefined("scm_base"))
      {
        MacroExpansion.Remove("scm_base");
      }
      if(MacroExpansion.IsDefined("scm_merged"))
      {
        MacroExpansion.Remove("scm_merged");
      }

      MacroExpansion.Add("scm_base", _base);
      MacroExpansion.Add("scm_theirs", _current);
    }

    #endregion
  }
}
