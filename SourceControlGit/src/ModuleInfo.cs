using System.Reflection;

// Information about this assembly.
[assembly: AssemblyTitle("SourceControl Git")]
[assembly: AssemblyDescription("Provides support for the Git source control (version) system")]

#if !NO_COMPANY_INFO
[assembly: AssemblyCompany("Jordan Example")]
#endif
