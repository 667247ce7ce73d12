using System.Collections.Generic;
using System.IO;

namespace SettingsData
{
  /// <summary>The program's settings: "key=value" lines of the settings file.</summary>
  public static class SettingsData
  {
    private static readonly Dictionary<string, string> settings = new Dictionary<string, string>();

    /// <summary>A missing settings file leaves the defaults.</summary>
    public static void LoadSettings(string fname)
    {
      if (!File.Exists(fname))
        return;
      foreach (string line in File.ReadAllLines(fname))
      {
        int i = line.IndexOf('=');
        if (i > 0)
          settings[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
      }
    }
  }
}
