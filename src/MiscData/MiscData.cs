using System;
using System.IO;

namespace MiscData
{
  public static class MiscData
  {
    public static DateTime StartTime = DateTime.Now;

    /// <summary>Appends one line, the objects' text one after another, to the file.</summary>
    public static void WriteToFile(string fname, object[] objs)
    {
      lock (fname)
        File.AppendAllText(fname, string.Concat(objs) + "\r\n");
    }
  }
}
