using System.Collections.Generic;
using System.IO;

namespace LocaleData
{
  /// <summary>
  /// The program's texts by key. Each locale ships inside the program as a resource named like
  /// the locale ("#SAC", "#Parsing"): "key=value" lines, where "\n" in a value stands for a line
  /// break.
  /// </summary>
  public static class LocaleData
  {
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    public static string Translate(string key) => texts[key];

    public static void LoadLocale(string name)
    {
      using (var s = typeof(LocaleData).Assembly.GetManifestResourceStream(name))
      {
        if (s == null)
          throw new FileNotFoundException("Locale not found", name);
        using (var r = new StreamReader(s))
        {
          string line;
          while ((line = r.ReadLine()) != null)
          {
            int i = line.IndexOf('=');
            if (i > 0)
              texts[line.Substring(0, i)] = line.Substring(i + 1).Replace("\\n", "\n");
          }
        }
      }
    }
  }
}
