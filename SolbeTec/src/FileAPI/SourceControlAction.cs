using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SCM = SolbeTec.Core.Utils.SourceControl.SourceControl;

namespace SolbeTec.FileAPI
{
	/// <summary>
	/// A batch of file and source control operations. Operations are queued, then End runs them one
	/// after another; the first failure stops the batch and raises OnError, otherwise OnCompleted
	/// is raised once all have finished. Files added with AddNewTextFile or AddToRepository are
	/// added to source control when it is active. Batches run one at a time, in the order they end.
	/// </summary>
	public class SourceControlAction
	{
		delegate IFileRequest Step(FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError);

		public WeakEventStruct<SourceControlActionComplete> OnCompleted = new WeakEventStruct<SourceControlActionComplete>();
		public WeakEventStruct<SourceControlActionError> OnError = new WeakEventStruct<SourceControlActionError>();

		static readonly Queue<SourceControlAction> ms_pending = new Queue<SourceControlAction>();
		static SourceControlAction ms_running;

		readonly string m_description;
		readonly object m_userData;
		readonly List<Step> m_steps = new List<Step>();
		readonly List<string> m_addToRepository = new List<string>();
		int m_stepIndex;

		public SourceControlAction(string _description, object _userData = null)
		{
			m_description = _description;
			m_userData = _userData;
		}

		public bool HasRequests => m_steps.Count > 0 || m_addToRepository.Count > 0;

		/// <summary>
		/// Batches always wait for the one before them to finish; kept for the callers that ask.
		/// </summary>
		public void WaitForPrevious()
		{
		}

		#region file operations

		public void CopyFile(string _src, string _dest) => m_steps.Add((c, e) => FileSystem.CopyFile(_src, _dest, c, e));
		public void CopyDirectory(string _src, string _dest) => m_steps.Add((c, e) => FileSystem.CopyDirectory(_src, _dest, c, e, 0, null));
		public void MoveFile(string _src, string _dest) => MoveFile(_src, _dest, true);
		public void MoveFile(string _src, string _dest, bool _overwrite)
		{
			if (_overwrite)
			{
				// (the file system's move keeps an existing destination, so it goes first)
				m_steps.Add((c, e) => File.Exists(MacroExpansion.Expand(_dest)) ? FileSystem.DeleteFile(_dest, c, e, 0, null) : Done(c));
				m_steps.Add((c, e) => FileSystem.MoveFile(_src, _dest, c, e, 0, null));
			}
			else
				m_steps.Add((c, e) => File.Exists(MacroExpansion.Expand(_dest)) ? Done(c) : FileSystem.MoveFile(_src, _dest, c, e, 0, null));
		}
		public void DeleteFile(string _path) => m_steps.Add((c, e) => FileSystem.DeleteFile(_path, c, e, 0, null));
		public void DeleteDirectory(string _path) => m_steps.Add((c, e) => FileSystem.DeleteDirectory(_path, c, e, 0, null));
		public void AddDirectory(string _path) => m_steps.Add((c, e) => FileSystem.CreateDirectory(_path, c, e));
		public void SaveTextFile(string _path, string _text) => m_steps.Add((c, e) => FileSystem.WriteText(_path, _text ?? string.Empty, c, e, eFileMode.Create));
		public void SaveBinaryFile(string _path, byte[] _data) => m_steps.Add((c, e) => FileSystem.WriteBinary(_path, _data, c, e, eFileMode.Create));
		public void SaveImageFile(string _path, TelvoTia _image, ImageFormat _format) => SaveBinaryFile(_path, _image.GetBinaryFile(_format));

		public void AddNewTextFile(string _path, string _text)
		{
			SaveTextFile(_path, _text);
			m_addToRepository.Add(_path);
		}

		#endregion

		#region source control operations

		public void AddToRepository(List<string> _paths) => m_addToRepository.AddRange(_paths);
		public void RemoveFromRepository(List<string> _paths) => m_steps.Add((c, e) => SCM.Remove(Expand(_paths), c, e, 0, m_userData));
		public void Status(List<string> _paths) => m_steps.Add((c, e) => SCM.Status(Expand(_paths), c, e, 0, m_userData));
		public void CreateRepository(string _path) => m_steps.Add((c, e) => SCM.CreateRepository(MacroExpansion.Expand(_path), c, e, 0, m_userData));
		public void CloneRepository(string _url, string _path) => m_steps.Add((c, e) => SCM.CloneRepository(_url, MacroExpansion.Expand(_path), c, e, 0, m_userData));
		public void ShowLog(string _revision) => m_steps.Add((c, e) => SCM.Log(_revision, c, e, 0, m_userData));
		public void Commit(string _message) => m_steps.Add((c, e) => SCM.Commit(_message, c, e, 0, m_userData));
		public void RevertPaths(List<string> _paths) => m_steps.Add((c, e) => SCM.RevertPaths(Expand(_paths), c, e, 0, m_userData));
		public void RevertRevision(string _revision, List<string> _paths) => m_steps.Add((c, e) => SCM.RevertRevision(_revision, Expand(_paths), c, e, 0, m_userData));
		public void UseTheirs(string _file) => m_steps.Add((c, e) => SCM.UseTheirs(_file, c, e, 0, m_userData));
		public void UseOurs(string _file) => m_steps.Add((c, e) => SCM.UseOurs(_file, c, e, 0, m_userData));
		public void Merge(string _file) => m_steps.Add((c, e) => SCM.Merge(_file, c, e, 0, m_userData));
		public void FinaliseMerge() => m_steps.Add((c, e) => SCM.FinaliseMerge(c, e, 0, m_userData));
		public void Diff(string _file) => Diff(_file, null);
		public void Diff(string _file, string _commit) => m_steps.Add((c, e) => SCM.Diff(_file, _commit, c, e, 0, m_userData));

		/// <summary>
		/// Clones the repository at the address into a folder named after it in the documents folder.
		/// </summary>
		public void ImportProject(string _url)
		{
			string name = Path.GetFileNameWithoutExtension((_url ?? string.Empty).TrimEnd('/', '\\'));
			CloneRepository(_url, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name));
		}

		#endregion

		/// <summary>
		/// Runs the queued operations. Nothing queued completes at once.
		/// </summary>
		public void End(bool _ignorePauseWatcher = false)
		{
			if (m_addToRepository.Count > 0)
			{
				List<string> paths = Expand(m_addToRepository);
				m_steps.Add((c, e) => SCM.IsActive() ? SCM.Add(paths, c, e, 0, m_userData) : Done(c));
			}

			ms_pending.Enqueue(this);
			if (ms_running == null)
				RunNext();
		}

		static void RunNext()
		{
			ms_running = ms_pending.Count > 0 ? ms_pending.Dequeue() : null;
			ms_running?.NextStep();
		}

		void NextStep()
		{
			if (m_stepIndex >= m_steps.Count)
			{
				if (OnCompleted.HasListeners)
					OnCompleted.Throw(m_description, m_userData);
				RunNext();
				return;
			}

			Step step = m_steps[m_stepIndex++];
			IFileRequest request = null;
			try
			{
				request = step((_result, _data) => NextStep(), (_error, _message, _data) => Fail(_message));
			}
			catch (Exception e)
			{
				Fail(e.Message);
				return;
			}
			// An operation that could not even start (no file system or no source control) fails.
			if (request == null)
				Fail(m_description);
		}

		void Fail(string _message)
		{
			Log.WriteLine(eLog.Critical, "{0}: {1}", m_description, _message);
			if (OnError.HasListeners)
				OnError.Throw(m_description, m_userData);
			RunNext();
		}

		static IFileRequest Done(FileOpCompleteCallback _onComplete)
		{
			var request = new FileRequest();
			request.Result = FileError.OK;
			_onComplete?.Invoke(FileError.OK);
			return request;
		}

		static List<string> Expand(List<string> _paths)
		{
			return _paths.ConvertAll(_p => MacroExpansion.Expand(_p));
		}
	}
}
