/*
 * Validates and loads plugin assemblies, then uses reflection to find their IPlugin
 * implementations and their Module-attributed command classes. LoadAssembly runs a fixed chain of
 * checks: the file exists, the assembly is already loaded, the SHA-256 checksum matches, the
 * PE/CLR headers are sane, it loads into the parent plugin's AssemblyLoadContext, and it has at
 * least one IPlugin. Each failing step posts a warning to PluginWarningHandler and returns null.
 * The finder methods stand on their own and only need an already loaded Assembly.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using CorePlugins.Attributes;
using CorePlugins.LoadingErrors;
using CorePlugins.PluginManagerInterfaces;
using Module = CorePlugins.Attributes.Module;

namespace CorePlugins.Loading.PluginLoaders;
#nullable enable

internal class IPluginAssemblyLoading
{
    /// <summary>
    /// Returns the loaded assembly, or null after recording a warning that carries metaData. An
    /// assembly already present in the current AppDomain at assemblyPath is returned before the
    /// checksum and format checks run.
    /// </summary>
    internal static Assembly? LoadAssembly(GMPluginAssembly metaData, string assemblyPath)
    {
        string path = Path.GetFullPath(assemblyPath);

        if (!File.Exists(path))
        {
            PluginWarningHandler.AddWarning(new AssemblyNotFoundError(metaData));
            return null;
        }

        if (IsAssemblyAlreadyLoaded(assemblyPath, out Assembly? loadedAssembly)) return loadedAssembly;

        if (!VerifyChecksum(assemblyPath, metaData.Checksum))
        {
            PluginWarningHandler.AddWarning(new AssemblyNotSignedError(metaData));

            return null;
        }

        // The whole file is read into memory only for the header check; the load below goes by
        // path.
        if (!IsAssemblyDataValid(File.ReadAllBytes(path), out BadAssemblyError? badAssemblyError))
        {
            if (badAssemblyError != null)
            {
                badAssemblyError.Metadata = metaData;
                PluginWarningHandler.AddWarning(badAssemblyError);
            }

            return null;
        }

        // Loads into the context owned by the parent plugin, so the assembly belongs to that
        // context rather than to the default one.
        Assembly? assembly = LoadAssemblyIntoContext(assemblyPath, 
            metaData.ParentPlugin.AssemblyLoadContext, out AssemblyLoadError? loadError);

        // The assembly is null here only when the parent plugin's load context was null.
        if (assembly == null)
        {
            if (loadError != null)
            {
                loadError.Metadata = metaData;
                PluginWarningHandler.AddWarning(loadError);
            }

            return null;
        }

        // Creates an instance of every IPlugin type just to test that one exists, so plugin
        // constructors already run during this check and those instances are discarded.
        if (!FindIPluginsInAssembly(assembly).Any())
        {
            PluginWarningHandler.AddWarning(new NoIPluginFoundError(metaData));

            return null;
        }

        return assembly;
    }
    
    /// <summary>
    /// Instantiates every concrete class assignable to IPlugin through Activator.CreateInstance,
    /// which needs a public parameterless constructor. GetTypes throws ReflectionTypeLoadException
    /// if some type in the assembly cannot be loaded.
    /// </summary>
    internal static List<IPlugin> FindIPluginsInAssembly(Assembly assembly)
    {
        List<IPlugin> plugins = new List<IPlugin>();

        IEnumerable<Type> pluginTypes = assembly.GetTypes()
                                                .Where(p => typeof(IPlugin).IsAssignableFrom(p) && 
                                                            p.IsClass && 
                                                            !p.IsAbstract);

        foreach (Type type in pluginTypes)
        {
            IPlugin? instance = (IPlugin?)Activator.CreateInstance(type);

            if (instance != null) plugins.Add(instance);
        }

        return plugins;
    }

    /// <summary>
    /// Finds all types in the loaded assembly that have the Plugin Module attribute.
    /// Fetch all methods with the PluginFunction attribute in those types
    /// </summary>
    /// <param name="assembly"></param>
    /// <returns></returns>
    internal static List<IResourceEditorPluginManager.PluginCommandContainer> FindIModuleContainersInAssembly(Assembly assembly)
    {
        List<IResourceEditorPluginManager.PluginCommandContainer> moduleContainers = new();

        // Keeps only concrete classes carrying the Module attribute; each one's commands are
        // gathered from its PluginFunction methods.
        IEnumerable<Type> moduleTypes = assembly.GetTypes()
            .Where(p => Attribute.GetCustomAttribute(p, typeof(Module)) != null && 
                        p.IsClass && 
                        !p.IsAbstract);
        
        foreach (Type type in moduleTypes)
        {
            var commands = FindPluginCommandsInModule(type);
            // The null-forgiving cast holds because the filter above kept only types where this
            // same attribute lookup is non-null.
            Module attribute = (Module)Attribute.GetCustomAttribute(type, typeof(Module))!;
            
            moduleContainers.Add(new IResourceEditorPluginManager.PluginCommandContainer()
            {
                ModuleAttribute = attribute,
                ModuleType = type,
                Commands = commands
            });
        }
        
        return moduleContainers;
    }

    /// <summary>
    /// Scans every assembly in the current AppDomain and matches Location by exact, case-sensitive
    /// string comparison. Dynamic assemblies are skipped because they have no file location.
    /// </summary>
    private static bool IsAssemblyAlreadyLoaded(string assemblyPath, out Assembly? loadedAssembly)
    {
        loadedAssembly = null;

        foreach (Assembly loadedAsm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (loadedAsm.IsDynamic) continue;
            
            if (loadedAsm.Location != assemblyPath) continue; 
            
            loadedAssembly = loadedAsm;
            return true;
        }

        return false;
    }

    private static bool IsAssemblyDataValid(byte[] assemblyData, out BadAssemblyError? error)
    {
        error = null;
        
        // 0x40 bytes is the smallest buffer that still holds the 4-byte offset read at 0x3C.
        if (assemblyData.Length < 0x40)
        {
            error = new BadPortableExecutableFormatError();
            return false;
        }

        // The int at 0x3C gives the offset of the PE signature. The range check below keeps the
        // 4-byte read in bounds; for example, a 0x40-byte file allows offsets up to 60.
        int peHeaderOffset = BitConverter.ToInt32(assemblyData, 0x3C);

        if (peHeaderOffset < 0 || peHeaderOffset > assemblyData.Length - 4 ||
            BitConverter.ToInt32(assemblyData, peHeaderOffset) != 0x00004550)
        {
            error = new BadPortableExecutableFormatError();
            
            return false;
        }

        // Moves past the 4-byte signature to the file header.
        peHeaderOffset += 4;

        int optionalHeaderOffset = peHeaderOffset + 20; // Skip File Header size

        if (optionalHeaderOffset > assemblyData.Length - 2)
        {
            error = new BadPortableExecutableFormatError();
            return false;
        }

        // The optional header's first two bytes choose the layout: PE32 puts the data directories
        // at +0x60, and any other value is treated as the larger layout at +0x70.
        bool isPE32 = BitConverter.ToInt16(assemblyData, optionalHeaderOffset) == 0x010B;

        int dataDirectoryOffset = optionalHeaderOffset + ((isPE32) ? 0x60 : 0x70);

        // Requires 120 bytes from dataDirectoryOffset so the 8-byte entry at +112 is readable.
        // Example: a signature at 0x80 in a PE32 file gives 0x84, then an optional header at 0x98,
        // directories at 0xF8, and the entry is read at 0x168.
        if (dataDirectoryOffset + 112 > assemblyData.Length - 8)
        {
            error = new BadPortableExecutableFormatError();
            return false;
        }
        
        // The entry is read as one 64-bit value, so it is zero only when all eight bytes are zero,
        // which is reported as a bad CLR header.
        long correctInfo = BitConverter.ToInt64(assemblyData, dataDirectoryOffset + 112);

        if (correctInfo == 0)
        {
            error = new BadCLRHeaderFormatError();
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Returns null only when loadContext is null. If a referenced assembly is missing, the loaded
    /// assembly is still returned, with error set to that reference.
    /// </summary>
    private static Assembly? LoadAssemblyIntoContext(string assemblyPath, AssemblyLoadContext loadContext, out AssemblyLoadError? error)
    {
        string path = Path.GetFullPath(assemblyPath);

        error = null;
        
        if (loadContext == null)
        {
            error = new NullAssemblyLoadContextError();
            
            PluginWarningHandler.AddWarning(new NullAssemblyLoadContextError());
            
            return null;
        }

        // LoadFromAssemblyPath requires an absolute path, which is why the path was resolved
        // above.
        Assembly assembly = loadContext.LoadFromAssemblyPath(path);

        LoadReferencedAssemblies(assembly, out ReferencedAssemblyNotFoundError? refAssemblyError);

        if (refAssemblyError != null) error = refAssemblyError;

        return assembly;
    }
    
    /// <summary>
    /// Eagerly loads each direct reference by full name and stops at the first one that is not
    /// found, reporting only that one. Other load exceptions are not caught and propagate to the
    /// caller.
    /// </summary>
    private static void LoadReferencedAssemblies(Assembly assembly, out ReferencedAssemblyNotFoundError? error)
    {
        error = null;
        
        foreach (AssemblyName assemblyName in assembly.GetReferencedAssemblies())
        {
            try
            {
                Assembly.Load(assemblyName.FullName);
            }
            catch (FileNotFoundException)
            {
                error = new ReferencedAssemblyNotFoundError()
                {
                    ReferencedAssembly = assemblyName
                };
                
                break;
            }
        }
    }
    
    /// <summary>
    /// Hashes the file with SHA-256 and compares the Base64 text ordinally with the expected value,
    /// so a null checksum never matches.
    /// </summary>
    private static bool VerifyChecksum(string _assemblyPath, string? _checksum)
    {
        string hash = "";

        using (SHA256 sha256 = SHA256.Create()) {
            using (FileStream fileStream = File.OpenRead(_assemblyPath)) {
                hash = Convert.ToBase64String(sha256.ComputeHash(fileStream));
            }
        }

        return hash == _checksum;
    }


    
    /// <summary>
    /// Finds methods in the module with the Plugin Function attribute
    /// </summary>
    /// <param name="moduleType"></param>
    private static List<IResourceEditorPluginManager.PluginCommand> FindPluginCommandsInModule(Type moduleType)
    {
        List<IResourceEditorPluginManager.PluginCommand> commands = new();

        var typeInfo = moduleType.GetTypeInfo();
        // GetMethods returns public instance and static methods, including inherited ones; each
        // one marked with PluginFunction becomes a command paired with its MethodInfo.
        var moduleMethods = typeInfo.GetMethods()
            .Where(m => m.GetCustomAttribute(typeof(PluginFunction)) != null).ToArray();
        
        foreach (MethodInfo f in moduleMethods)
        {
            var command = f.GetCustomAttribute<PluginFunction>();
            
            if(command == null) throw new Exception("function is null");
                    
            commands.Add(new IResourceEditorPluginManager.PluginCommand()
            {
                Function = command,
                Method = f
            });
        }

        return commands;
    }
}
