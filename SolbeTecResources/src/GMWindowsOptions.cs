/*
 * Holds the Windows export settings as a serialisable options object, where each DataMember
 * property reads and writes a private backing field through helpers inherited from GMOptionsBase,
 * keyed by the property's own name as a string. Plain values go through GetConfigValue and
 * SetConfigValueAndThrowChange, while the six file-path settings use GetConfigOptionPath and
 * SetConfigOptionPath instead. GetAllFilePaths turns those path settings into a list of files to
 * carry with the options. Upgrade rewrites stored JSON so that it carries the current
 * resourceVersion. Both the constructor and Upgrade set the version to 1.1, so a freshly built
 * object and an upgraded one report the same version.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources;

/// <summary>
/// Under DataContract, DataContractSerializer writes only members marked DataMember, so the public
/// properties are serialised under their own names and the m_ backing fields are not written
/// directly.
/// </summary>
[DataContract]
public class GMWindowsOptions : GMOptionsBase
{
  /// <summary>
  /// Each value property has this shape. The getter hands the backing field and a key string to
  /// GetConfigValue. The setter passes the new value, the field by ref so the helper can overwrite
  /// it, the constant false, and the same key. When adding an option, keep the key identical to the
  /// property name, because the helpers receive nothing else that identifies the setting.
  /// </summary>
  [DataMember]
  public string option_windows_display_name
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_display_name, "option_windows_display_name");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_display_name, false, "option_windows_display_name");
    }
  }

  [DataMember]
  public string option_windows_executable_name
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_executable_name, "option_windows_executable_name");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_executable_name, false, "option_windows_executable_name");
    }
  }

  [DataMember]
  public string option_windows_version
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_version, "option_windows_version");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_version, false, "option_windows_version");
    }
  }

  [DataMember]
  public string option_windows_company_info
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_company_info, "option_windows_company_info");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_company_info, false, "option_windows_company_info");
    }
  }

  [DataMember]
  public string option_windows_product_info
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_product_info, "option_windows_product_info");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_product_info, false, "option_windows_product_info");
    }
  }

  [DataMember]
  public string option_windows_copyright_info
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_copyright_info, "option_windows_copyright_info");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_copyright_info, false, "option_windows_copyright_info");
    }
  }

  [DataMember]
  public string option_windows_description_info
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_description_info, "option_windows_description_info");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_description_info, false, "option_windows_description_info");
    }
  }

  /// <summary>
  /// Bool and int options use the same helpers with their own type argument, so only the generic
  /// parameter and the field type change between them.
  /// </summary>
  [DataMember]
  public bool option_windows_display_cursor
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_display_cursor, "option_windows_display_cursor");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_display_cursor, false, "option_windows_display_cursor");
    }
  }

  /// <summary>
  /// The icon is one of six path options, together with the splash screen, installer finished
  /// image, installer header, license and NSIS script. These are routed through GetConfigOptionPath
  /// and SetConfigOptionPath, which take no type argument and no false flag, and they are the only
  /// options GetAllFilePaths reads.
  /// </summary>
  [DataMember]
  public string option_windows_icon
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_icon, "option_windows_icon");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_icon, "option_windows_icon");
    }
  }

  /// <summary>
  /// The backing field has no initialiser, so this reports 0 until it is set.
  /// </summary>
  [DataMember]
  public int option_windows_save_location
  {
    get
    {
      return GetConfigValue<int>(m_option_windows_save_location, "option_windows_save_location");
    }
    set
    {
      SetConfigValueAndThrowChange<int>(value, ref m_option_windows_save_location, false, "option_windows_save_location");
    }
  }

  /// <summary>
  /// GetAllFilePaths lists this file under a splash subfolder, apart from the icon folder.
  /// </summary>
  [DataMember]
  public string option_windows_splash_screen
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_splash_screen, "option_windows_splash_screen");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_splash_screen, "option_windows_splash_screen");
    }
  }

  [DataMember]
  public bool option_windows_use_splash
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_use_splash, "option_windows_use_splash");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_use_splash, false, "option_windows_use_splash");
    }
  }

  [DataMember]
  public bool option_windows_start_fullscreen
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_start_fullscreen, "option_windows_start_fullscreen");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_start_fullscreen, false, "option_windows_start_fullscreen");
    }
  }

  [DataMember]
  public bool option_windows_allow_fullscreen_switching
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_allow_fullscreen_switching, "option_windows_allow_fullscreen_switching");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_allow_fullscreen_switching, false, "option_windows_allow_fullscreen_switching");
    }
  }

  [DataMember]
  public bool option_windows_interpolate_pixels
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_interpolate_pixels, "option_windows_interpolate_pixels");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_interpolate_pixels, false, "option_windows_interpolate_pixels");
    }
  }

  [DataMember]
  public bool option_windows_vsync
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_vsync, "option_windows_vsync");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_vsync, false, "option_windows_vsync");
    }
  }

  [DataMember]
  public bool option_windows_resize_window
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_resize_window, "option_windows_resize_window");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_resize_window, false, "option_windows_resize_window");
    }
  }

  [DataMember]
  public bool option_windows_borderless
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_borderless, "option_windows_borderless");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_borderless, false, "option_windows_borderless");
    }
  }

  /// <summary>
  /// Like the save location, this starts at 0 because its field has no initialiser.
  /// </summary>
  [DataMember]
  public int option_windows_scale
  {
    get
    {
      return GetConfigValue<int>(m_option_windows_scale, "option_windows_scale");
    }
    set
    {
      SetConfigValueAndThrowChange<int>(value, ref m_option_windows_scale, false, "option_windows_scale");
    }
  }

  [DataMember]
  public bool option_windows_copy_exe_to_dest
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_copy_exe_to_dest, "option_windows_copy_exe_to_dest");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_copy_exe_to_dest, false, "option_windows_copy_exe_to_dest");
    }
  }

  /// <summary>
  /// This is one of the few non-string options with a non-zero default, 10, taken from its field
  /// initialiser.
  /// </summary>
  [DataMember]
  public int option_windows_sleep_margin
  {
    get
    {
      return GetConfigValue<int>(m_option_windows_sleep_margin, "option_windows_sleep_margin");
    }
    set
    {
      SetConfigValueAndThrowChange<int>(value, ref m_option_windows_sleep_margin, false, "option_windows_sleep_margin");
    }
  }

  /// <summary>
  /// The texture page is a plain string such as "2048x2048", not a path, so it goes through the
  /// value helpers and GetAllFilePaths never looks at it.
  /// </summary>
  [DataMember]
  public string option_windows_texture_page
  {
    get
    {
      return GetConfigValue<string>(m_option_windows_texture_page, "option_windows_texture_page");
    }
    set
    {
      SetConfigValueAndThrowChange<string>(value, ref m_option_windows_texture_page, false, "option_windows_texture_page");
    }
  }

  /// <summary>
  /// This option and the next three all map to the same installer subfolder in GetAllFilePaths.
  /// </summary>
  [DataMember]
  public string option_windows_installer_finished
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_installer_finished, "option_windows_installer_finished");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_installer_finished, "option_windows_installer_finished");
    }
  }

  [DataMember]
  public string option_windows_installer_header
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_installer_header, "option_windows_installer_header");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_installer_header, "option_windows_installer_header");
    }
  }

  [DataMember]
  public string option_windows_license
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_license, "option_windows_license");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_license, "option_windows_license");
    }
  }

  [DataMember]
  public string option_windows_nsis_file
  {
    get
    {
      return GetConfigOptionPath(m_option_windows_nsis_file, "option_windows_nsis_file");
    }
    set
    {
      SetConfigOptionPath(value, ref m_option_windows_nsis_file, "option_windows_nsis_file");
    }
  }

  [DataMember]
  public bool option_windows_enable_steam
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_enable_steam, "option_windows_enable_steam");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_enable_steam, false, "option_windows_enable_steam");
    }
  }

  [DataMember]
  public bool option_windows_disable_sandbox
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_disable_sandbox, "option_windows_disable_sandbox");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_disable_sandbox, false, "option_windows_disable_sandbox");
    }
  }

  [DataMember]
  public bool option_windows_steam_use_alternative_launcher
  {
    get
    {
      return GetConfigValue<bool>(m_option_windows_steam_use_alternative_launcher, "option_windows_steam_use_alternative_launcher");
    }
    set
    {
      SetConfigValueAndThrowChange<bool>(value, ref m_option_windows_steam_use_alternative_launcher, false, "option_windows_steam_use_alternative_launcher");
    }
  }

  /// <summary>
  /// Builds the list of files that belong with these options. Each path option is checked for
  /// existence, and any that exists is listed by file name under a fixed subfolder of
  /// GetDirectory(null).
  /// </summary>
  public override List<string> GetAllFilePaths()
  {
    // The list always starts with the inherited path, so it is never empty even when none of the
    // referenced files exist.
    List<string> stringList = new List<string>() { path };
    // The check runs on the value with ${base_options_dir} swapped for ${options_dir}. For
    // example, the default icon value is checked as "${options_dir}\windows\icons\icon.ico", and
    // if that exists an entry is added under the icon subfolder.
    if (FileIO.CheckFileExists(option_windows_icon.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "icon", FileIO.GetFileName(option_windows_icon)));
    if (FileIO.CheckFileExists(option_windows_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "splash", FileIO.GetFileName(option_windows_splash_screen)));
    // Four options share the installer subfolder, and the list does no deduplication, so two of
    // them with the same file name produce two identical entries.
    if (FileIO.CheckFileExists(option_windows_installer_finished.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "installer", FileIO.GetFileName(option_windows_installer_finished)));
    if (FileIO.CheckFileExists(option_windows_installer_header.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "installer", FileIO.GetFileName(option_windows_installer_header)));
    if (FileIO.CheckFileExists(option_windows_license.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "installer", FileIO.GetFileName(option_windows_license)));
    if (FileIO.CheckFileExists(option_windows_nsis_file.Replace("${base_options_dir}", "${options_dir}")))
      stringList.Add(FileIO.PathCombine(GetDirectory(null), "installer", FileIO.GetFileName(option_windows_nsis_file)));
    // Entries follow a fixed order: path, then icon and splash, then finished, header, license and
    // NSIS script. Each file is present only if its check passed.
    return stringList;
  }

  private string m_option_windows_display_name = "Created with GameMaker";
  private string m_option_windows_executable_name = "${project_name}.exe";
  private string m_option_windows_version = "1.0.0.0";
  private string m_option_windows_company_info = "Example Company";
  private string m_option_windows_product_info = "Created with GameMaker";
  private string m_option_windows_copyright_info = "";
  private string m_option_windows_description_info = "A GameMaker Game";
  private bool m_option_windows_display_cursor = true;
  /// <summary>
  /// The path defaults use the ${base_options_dir} token with backslash separators. GetAllFilePaths
  /// replaces exactly this token with ${options_dir} before its existence checks.
  /// </summary>
  private string m_option_windows_icon = "${base_options_dir}\\windows\\icons\\icon.ico";
  private int m_option_windows_save_location;
  private string m_option_windows_splash_screen = "${base_options_dir}\\windows\\splash\\splash.png";
  private bool m_option_windows_use_splash;
  private bool m_option_windows_start_fullscreen;
  private bool m_option_windows_allow_fullscreen_switching;
  private bool m_option_windows_interpolate_pixels;
  private bool m_option_windows_vsync;
  private bool m_option_windows_resize_window;
  private bool m_option_windows_borderless;
  private int m_option_windows_scale;
  private bool m_option_windows_copy_exe_to_dest;
  private int m_option_windows_sleep_margin = 10;
  private string m_option_windows_texture_page = "2048x2048";
  private string m_option_windows_installer_finished = "${base_options_dir}\\windows\\installer\\finished.bmp";
  private string m_option_windows_installer_header = "${base_options_dir}\\windows\\installer\\header.bmp";
  private string m_option_windows_license = "${base_options_dir}\\windows\\installer\\license.txt";
  private string m_option_windows_nsis_file = "${base_options_dir}\\windows\\installer\\nsis_script.nsi";
  private bool m_option_windows_enable_steam;
  private bool m_option_windows_disable_sandbox;
  private bool m_option_windows_steam_use_alternative_launcher;

  /// <summary>
  /// Each new instance is named Windows and starts at serialise version 1.1, the same version
  /// Upgrade sets.
  /// </summary>
  public GMWindowsOptions()
  {
    mName = "Windows";
    version = new SerialiseVersion(1, 1);
  }

  /// <summary>
  /// Takes a stored JSON object as a string and returns it re-serialised. The only change is that
  /// resourceVersion now holds this instance's current value.
  /// </summary>
  public override string Upgrade(string _object)
  {
    // JObject.Parse throws on malformed JSON or a root that is not an object, so Upgrade produces
    // no result for such input.
    JObject jobject = JObject.Parse(_object);
    // This changes this instance as well as the returned JSON, so after Upgrade the object reports
    // version 1.1 whatever it held before.
    version = new SerialiseVersion(1, 1);
    // Only resourceVersion is written, as a string token. The indexer adds the key if it is
    // absent, and every other property of the input passes through unchanged.
    jobject["resourceVersion"] = (JToken) resourceVersion.ToString();
    // Serialising with the shared default settings keeps upgraded output formatted the same way as
    // other JSON produced with JSONSerialiseInfo.DefaultSettings.
    return JsonConvert.SerializeObject((object) jobject, JSONSerialiseInfo.DefaultSettings);
  }
}
