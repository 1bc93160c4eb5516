/// <summary>
/// Runs as a module initializer, before other code in this module, and passes every assembly
/// already loaded to FNADllMapper.Initialize. It then subscribes to AssemblyLoad so each assembly
/// loaded later is passed too, except the one named as hosting dynamic methods.
/// </summary>
internal static class FNADllMap
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Init()
    {
        foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            FNADllMapper.Initialize(a);
        }
        System.AppDomain.CurrentDomain.AssemblyLoad += delegate(object _, System.AssemblyLoadEventArgs args)
        {
            // Can we get away with skipping anonymously hosted dynamic methods being loaded?
            if (args.LoadedAssembly.FullName == "Anonymously Hosted DynamicMethods Assembly, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null")
            {
                return;
            }
            FNADllMapper.Initialize(args.LoadedAssembly);
        };
    }
}
