// Callers name the user preference classes as UserPrefs.X (UserPrefs.DockContainerInfo,
// UserPrefs.GeneralSettings, ...): the namespace SolbeTec.User.UserPrefs under its short name.
global using UserPrefs = SolbeTec.User.UserPrefs;

// eOSType is the operating system enum Platform.OSType gives.
global using eOSType = Core.CoreOS.System.OSType;
