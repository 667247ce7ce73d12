// Stand-in for the runtime of the language these sources were translated from (its "System" unit,
// the unit's implementation part and the Extensions unit's). No registry serves that runtime, so
// this file holds only the members the program calls, each doing the work its callers expect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PABCSystem
{
  public static class PABCSystem
  {
    public static Dictionary<string, object> __CONFIG__ = new Dictionary<string, object>();
    public static bool IsConsoleApplication = true;
    public static IOSystem CurrentIOSystem = new IOStandardSystem();
    /// <summary>The command-line arguments without the program's own name.</summary>
    public static string[] CommandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
    private static readonly System.Random rnd = new System.Random();

    public static void Write(object o) => CurrentIOSystem.write(o);

    public static void Writeln() => CurrentIOSystem.writeln();

    public static void Writeln(object o)
    {
      CurrentIOSystem.write(o);
      CurrentIOSystem.writeln();
    }

    public static void WritelnFormat(string fmt, params object[] args) => Writeln(string.Format(fmt, args));

    public static string Format(string fmt, params object[] args) => string.Format(fmt, args);

    public static void Readln() => CurrentIOSystem.readln();

    public static string ReadlnString(string prompt)
    {
      Write(prompt);
      string s = "";
      CurrentIOSystem.read(ref s);
      CurrentIOSystem.readln();
      return s;
    }

    /// <summary>Ends the whole process.</summary>
    public static void Halt()
    {
      PABCSystem_implementation______.PABCSystem_implementation______.FinalizeUnit();
      Environment.Exit(0);
    }

    public static void Sleep(int ms) => System.Threading.Thread.Sleep(ms);

    public static bool TryStrToInt(string s, ref int res) => int.TryParse(s, out res);

    public static bool TryStrToFloat(string s, ref double res) =>
      double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out res);

    public static char ChrAnsi(byte code) => Encoding.Default.GetChars(new[] { code })[0];

    public static int Min(int a, int b) => a < b ? a : b;

    public static int Max(int a, int b) => a > b ? a : b;

    public static int Ceil(double x) => (int)Math.Ceiling(x);

    public static double Random()
    {
      lock (rnd) return rnd.NextDouble();
    }

    public static void Swap<T>(ref T a, ref T b)
    {
      var t = a;
      a = b;
      b = t;
    }

    public static bool StrLess(string a, string b) => string.CompareOrdinal(a, b) < 0;

    public static bool StrGreater(string a, string b) => string.CompareOrdinal(a, b) > 0;

    public static IEnumerable<T> SeqGen<T>(int count, Func<int, T> f)
    {
      for (int i = 0; i < count; i++)
        yield return f(i);
    }

    public static List<T> Lst<T>(params T[] items) => new List<T>(items);

    public static T[] ArrFill<T>(int count, T value)
    {
      var a = new T[count];
      for (int i = 0; i < count; i++)
        a[i] = value;
      return a;
    }

    /// <summary>Type codes of values that need initialising: nothing here sets one, so the value stays.</summary>
    public static object RuntimeInitialize(byte typeCode, object value) => value;

    public static unsafe string PointerToString(void* p) => "$" + ((long)p).ToString("X");

    public static long RunTimeSizeOf(Type t) => System.Runtime.InteropServices.Marshal.SizeOf(t);

    public static long FilePos(TypedFile f) => f.stream.Position / f.ElementSize;

    public static long FilePos(BinaryFile f) => f.stream.Position;

    public static void Seek(TypedFile f, long n) => f.stream.Position = n * f.ElementSize;

    public static void Seek(BinaryFile f, long n) => f.stream.Position = n;
  }
}

namespace PABCSystem_implementation______
{
  public static class PABCSystem_implementation______
  {
    public static bool console_alloc;
    public static NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;

    /// <summary>The unit's state is set up where it is declared: the console, the number format.</summary>
    public static void InitUnit()
    {
    }

    /// <summary>The unit's last work as the program ends: what is written reaches the console.</summary>
    public static void FinalizeUnit() => Console.Out.Flush();

    /// <summary>The process's own standard streams serve as its console here.</summary>
    public static void AllocConsole() => console_alloc = true;

    /// <summary>
    /// This always returns false in this stub, while the real runtime reports whether the program
    /// runs inside its development environment.
    /// </summary>
    public static bool IsWDE() => false;

    public static string read_lexem()
    {
      var io = PABCSystem.PABCSystem.CurrentIOSystem;
      var sb = new StringBuilder();
      while (io.peek() != -1 && char.IsWhiteSpace((char)io.peek()))
        io.read_symbol();
      while (io.peek() != -1 && !char.IsWhiteSpace((char)io.peek()))
        sb.Append(io.read_symbol());
      return sb.ToString();
    }

    public static string StructuredObjectToString(object o, int depth)
    {
      if (o == null) return "nil";
      if (o is string || o is Exception || !(o is IEnumerable)) return o.ToString();
      var items = new List<string>();
      foreach (var x in (IEnumerable)o)
        items.Add(StructuredObjectToString(x, depth + 1));
      return "[" + string.Join(",", items) + "]";
    }

    public static object convert_elem(object o)
    {
      if (o is byte || o is sbyte || o is short || o is ushort)
        return Convert.ToInt32(o);
      return o;
    }

    public static string FormatStr(object o) => o is string || o is char ? "'" + o + "'" : o.ToString();

    public static IEnumerable<Tuple<int, T>> Numerate<T>(this IEnumerable<T> seq, int from) =>
      seq.Select((x, i) => Tuple.Create(from + i, x));

    public static string JoinIntoString<T>(this IEnumerable<T> seq, string delim) => string.Join(delim, seq);

    public static string JoinIntoString<T>(this IEnumerable<T> seq) => string.Join("", seq);

    public static T1[] ConvertAll<T, T1>(this T[] a, Func<T, T1> f) => Array.ConvertAll(a, x => f(x));

    public static void RemoveLast<T>(List<T> l) => l.RemoveAt(l.Count - 1);

    public static IEnumerable<int> To(int from, int to) => Enumerable.Range(from, Math.Max(0, to - from + 1));

    public static bool IsLetter(char c) => char.IsLetter(c);

    public static bool IsDigit(char c) => char.IsDigit(c);

    public static string Remove(this string s, string what) => s.Replace(what, "");

    public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> seq, int n)
    {
      var l = seq.ToList();
      return l.Take(Math.Max(0, l.Count - n));
    }
  }
}

namespace PABCExtensions_implementation______
{
  public static class PABCExtensions_implementation______
  {
    /// <summary>The Extensions unit has no state of its own to set up.</summary>
    public static void InitUnit()
    {
    }
  }
}
