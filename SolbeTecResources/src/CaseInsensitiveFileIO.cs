using System.Linq;
using System;

namespace SolbeTec.Resources;

public sealed class CaseInsensitiveIO
{
	private readonly ISystemIO systemIOAdapter;
	
	public CaseInsensitiveIO(ISystemIO systemIOAdapter)
	{
		this.systemIOAdapter = systemIOAdapter;
	}

	public string FindEntryPlatformSafe(string pathName)
	{
		// Backslashes become '/' and trailing slashes go, so "src\Main.CS\" is searched as
		// "src/Main.CS".
		pathName = pathName.Replace('\\', '/').TrimEnd('/');
		return FindEntry(pathName).Item1;
	}

	/// <summary>
	/// Returns (path, allFound). Each part is matched against the real entries ignoring case; after
	/// the first part with no match, the remaining parts are kept as given and allFound is false.
	/// </summary>
	public (string, bool) FindEntry(string pathName)
	{
		//Try quick helper, if that fails AND directory does exist we try the toilet bowl correction method.
		//Slower but works
		bool directoryExists = true; //We assume it exists, and if it doesn't exist or otherwise, it will be false anyway!
		//Check if empty
		if (string.IsNullOrEmpty(pathName)) {
			return (null, false);
		}
						
		//Fast find
		if (directoryExists && systemIOAdapter.EntryExists(pathName)) {
			// The exact spelling already exists, so it is returned without any directory listing.
			return (pathName, true);
		}

		//Slow correction
		string[] components = pathName.Split('/');
		int componentsLength = components.Length;
		if (componentsLength == 0) {
			return (null, false); //Wrong path!
		}

		//We need an index for the string array
		int assembleStart = 0;
		string subPath = "";
		string[] assembled = new string[(componentsLength + 1)]; //One extra slot; unused entries stay null and are filtered out when joining

		/* OSX and Linux workings
		 * If we are on OSX or Linux, then it splits into an empty string and then the root folder!
		 * Imagine when we get to Linux and the folder is /Folder/Whatever/Name
		 * This then splits INTO "", "Folder", "Whatever", "Name"
		 * We need to reconstruct this somehow and we do this by using the split element: '/'
		 */

		//If more than 1 then first is root for linux and OSX. 
		//For Windows, dropping to the next part should avoid it.
		if (componentsLength > 1) {
			// A leading '/' splits into an empty first part: "/Folder/Name" gives "", "Folder",
			// "Name", so the search starts at "/".
			if (components[0] == "") {
				//Empty string found, checking root of C:\ for example.
				subPath = "/";
				if (!systemIOAdapter.EntryExists(subPath)) {
					return (null, false); //Wrong path!
				}

				// The empty slot makes the final join start with '/', as in "" + "Folder" joined
				// to "/Folder".
				assembled[assembleStart++] = "";
			}
			else {
				if (!systemIOAdapter.EntryExists(".")) {
					return (null, false); //Wrong path!
				}

				// A relative path's first part is matched inside the current working directory.
				subPath = FindInDir(".", components[0]);

				if (subPath == null) {
					// No match keeps the given spelling and stops all further lookups, since the
					// parts below cannot exist.
					subPath = components[0];
					directoryExists = false;
				}

				assembled[assembleStart++] = subPath;
			}
		}
		//Else, no parts of the path were found, we need to make the entire path.
		//We must override the codes. Simply try to find the . directory thing
		else {
			if (directoryExists) {
				if (components[0] == "") {
					throw new Exception("Invalid component");
				}
				if (!systemIOAdapter.EntryExists(".")) {
					return (null, false); //Wrong path!
				}

				subPath = FindInDir(".", components[0]);

				if (subPath == null) {
					directoryExists = false;
					assembled[assembleStart++] = components[0];
				}
				else {
					assembled[assembleStart++] = subPath;
				}
			}
			//Else, add it anyway!
			else {
				assembled[assembleStart++] = components[0];
			}
		}

		//Start from second now after the root, why? So we can append the next entry!
		for (int iter = assembleStart; iter < componentsLength; iter++) {
			//If everything is perfect here...
			if (!directoryExists) {
				//Just add this path component
				string newThing = components[iter];
				assembled[iter] = newThing;
			}
			//Try to find/correct it.
			else {
				// subPath is the already-corrected parent, so each lookup lists only the folder
				// one level up.
				string output = FindInDir(subPath, components[iter]);
				if (output == null) {
					output = components[iter];
					directoryExists = false;
				}

				// assembled shares indexes with components, so slot iter always holds the
				// corrected form of components[iter].
				assembled[iter] = output;
			}

			//Recalculate previous path position
			if (iter < (componentsLength - 1)) {
				//We aren't at the end of the path, so not the actual file, append '/' to the end
				subPath = string.Join("/", assembled.Where((x) => x != null));
			}
		}

		// Example: "src/Main.CS" with "Src/main.cs" on disk gives ("Src/main.cs", true).
		// "src/new/x.txt" with only "Src" on disk gives ("Src/new/x.txt", false).
		return (string.Join<string>('/', assembled.Where((x) => x != null)), directoryExists);
	}

	/// <summary>
	/// Returns the first name equal to fileName ignoring case, in listing order, or null if none.
	/// When entries differ only by case, the first listed wins.
	/// </summary>
	public string FindInDir(string currentDirectory, string fileName)
	{
		string[] assembled = systemIOAdapter.GetEntriesNames(currentDirectory);

		foreach (string s in assembled) {
			if (string.Compare(s, fileName, StringComparison.InvariantCultureIgnoreCase) == 0) {
				return s;
			}
		}

		return null;
	}
}

/// <summary>
/// Wraps path-taking delegates so their path arguments are case-corrected before the wrapped
/// function runs.
/// </summary>
public static class CaseInsensitiveDecoration
{
	/// <summary>
	/// Shared by every wrapper and ToCaseInsensitive. Each call lists real directories, so a lookup
	/// costs one listing per path part.
	/// </summary>
	public readonly static CaseInsensitiveIO CaseInsensitiveFileFinder = new(new SystemIOAdapter());

	/// <summary>
	/// Replaces the delegate in place and captures the previous one. Decorating the same delegate
	/// twice corrects paths twice.
	/// </summary>
	public static void Decorate<TResult>(ref Func<string, TResult> _innerFunc)
	{
		var oldFunc = _innerFunc;
		_innerFunc = (_path) => {
			string path = ToCaseInsensitive(_path);
			return oldFunc(path);
		};
	}

	public static void Decorate<TResult, TData>(ref Func<string, TData, TResult> _innerFunc)
	{
		var oldFunc = _innerFunc;
		_innerFunc = (_path, _data) => {
			string path = ToCaseInsensitive(_path);
			return oldFunc(path, _data);
		};
	}

	/// <summary>
	/// Both arguments are treated as paths and corrected.
	/// </summary>
	public static void Decorate<TResult>(ref Func<string, string, TResult> _innerFunc)
	{
		var oldFunc = _innerFunc;
		_innerFunc = (_from, _to) => {
			string from = ToCaseInsensitive(_from);
			string to = ToCaseInsensitive(_to);
			return oldFunc(from, to);
		};
	}

	/// <summary>
	/// Only the first two arguments are corrected; the third is passed through unchanged.
	/// </summary>
	public static void Decorate<TResult>(ref Func<string, string, string, TResult> _innerFunc)
	{
		var oldFunc = _innerFunc;
		_innerFunc = (_from, _to, arg) => {
			string from = ToCaseInsensitive(_from);
			string to = ToCaseInsensitive(_to);
			return oldFunc(from, to, arg);
		};
	}

  
	/// <summary>
	/// Only the first argument is corrected; the other three pass through unchanged.
	/// </summary>
	public static void Decorate<TResult, TData1, TData2, TData3>(ref Func<string, TData1, TData2, TData3, TResult> _innerFunc)
	{
		var oldFunc = _innerFunc;
		_innerFunc = (_path, _arg1, _arg2, _arg3) => {
			string path = ToCaseInsensitive(_path);
			return oldFunc(path, _arg1, _arg2, _arg3);
		};
	}

	/// <summary>
	/// Gives the corrected path with '/' separators, or null for an empty path.
	/// </summary>
	public static string ToCaseInsensitive(this string _path)
	{
		return CaseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
	}
}
