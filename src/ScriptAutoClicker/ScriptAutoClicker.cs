using SAC;

namespace ScriptAutoClicker
{
  public class Program
  {
    public static int ConsoleWidth;
    public static int ConsoleHeight;
    public static System.Object[] ArgBuffer1;
    public static System.Object[] ArgBuffer2;
    public static System.Object[] ArgBuffer3;
    public static System.Object[] ArgBuffer4;
    public static System.Object[] ArgBuffer5;
    public static System.Object[] ArgBuffer6;
    public static System.Object[] ArgBuffer7;
    public static System.Object[] ArgBuffer8;
    public static System.Object[] ArgBuffer9;
    public static System.Boolean IsInitialized;
    
    [System.STAThread]
    public static void Main()
    {
      // Initialisation must come before RunApplication, which relies on the locale and parser
      // setup done there.
      InitializeOnce();
      ReservedHook();
      RunApplication();
      PABCSystem_implementation______.PABCSystem_implementation______.FinalizeUnit();
    }
    
    public static void OpenLib()
    {
      PABCSystem.PABCSystem.Writeln();
      System.Console.Clear();
      // The window is shrunk before the buffer because the buffer may not be set smaller than the
      // current window. Doing it the other way round throws.
      try
      {
        System.Console.SetWindowSize(60, 50);
        System.Console.SetBufferSize(60, 50);
      }
      // A terminal that can't be resized (as under Mono) keeps the size it has.
      catch (System.NotImplementedException) { }
      // The size actually granted is cached for other code to lay out the console.
      ConsoleWidth = System.Console.BufferWidth;
      ConsoleHeight = System.Console.BufferHeight;
      Lib CurrentLib = new Lib("lib", null);
      System.Object Choice;
      // This loop has no exit of its own; it runs until something called from it ends the program.
      while (true)
      {
        Choice = CurrentLib.AskUser();
        // A choice is either a script, which is started, or is taken as the next library to show.
        // A value of any other type makes CurrentLib null through the "as" cast.
        if (Choice is ScriptFile SelectedScript)
        {
          SelectedScript.Start();
        }
        else
          CurrentLib = Choice as Lib;
      }
    }
    
    public static void WriteHelp()
    {
      PABCSystem.PABCSystem.Writeln(LocaleData.LocaleData.Translate("NoLibHelp"));
      PABCSystem.PABCSystem.Readln();
      PABCSystem.PABCSystem.Halt();
    }
    
    public static void HelpWithArgs(ScriptExecutor.ExecParams ep)
    {
      PABCSystem.PABCSystem.Writeln("Nothing in \"!conf\" start yet");
      PABCSystem.PABCSystem.Writeln("Press Enter to continue without config");
      PABCSystem.PABCSystem.Readln();
      PABCSystem.PABCSystem.Halt();
    }
    
    public static void StartScript()
    {
      System.Boolean conf = false;
      ScriptExecutor.ExecParams _eps = default(ScriptExecutor.ExecParams);
      // Debug is reset before parsing so that a "!debug" switch can override it.
      _eps.ResetDebug();
      // The first argument is the script path given to the execution form below, so only the rest
      // are parsed as switches.
      foreach (System.String _arg in System.Linq.Enumerable.Skip(PABCSystem.PABCSystem.CommandLineArgs, 1))
      {
        // Each switch is split on '=' into name and value. A bare "!conf" or "!debug" counts as
        // true; otherwise the value goes through ParseBoolArg, which halts on text it cannot
        // parse.
        System.String[] arg = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(_arg, "=", 2);
        if (arg[0] == "!conf")
          conf = arg.Length == 1 || ParseBoolArg(arg[1]);
        else if (arg[0] == "!debug")
          _eps.debug = arg.Length == 1 || ParseBoolArg(arg[1]);
        else
        {
          // An unknown switch is reported and the program waits for Enter before halting, so the
          // message stays visible.
          PABCSystem.PABCSystem.WritelnFormat(LocaleData.LocaleData.Translate("UnknownArg"), new System.Object[] { _arg });
          PABCSystem.PABCSystem.Readln();
          PABCSystem.PABCSystem.Halt();
        }
      }
      // HelpWithArgs halts, so with "!conf" set the execution form is never created.
      if (conf)
        HelpWithArgs(_eps);
      ScriptExecutor.ScriptExecutionForm SEF = new ScriptExecutor.ScriptExecutionForm(PABCSystem.PABCSystem.CommandLineArgs[0], _eps);
      PABCSystem.PABCSystem.Halt();
    }
    
    public static System.Boolean ParseBoolArg(System.String v)
    {
      System.Boolean Res = false;
      // Accepts true or false in any letter case. Failing that, an integer of any size is accepted
      // and compared with 0.
      if (!System.Boolean.TryParse(v, out Res))
      {
        System.Numerics.BigInteger BI;
        if (System.Numerics.BigInteger.TryParse(v, out BI))
          Res = BI != 0;
        else
        {
          PABCSystem.PABCSystem.WritelnFormat(LocaleData.LocaleData.Translate("CanNotParseBoolArg"), new System.Object[] { v });
          PABCSystem.PABCSystem.Readln();
          PABCSystem.PABCSystem.Halt();
        }
      }
      return Res;
    }
    
    public static void RunApplication()
    {
      try
      {
        // Locale and settings are loaded before dispatch because every branch below prints
        // translated text.
        LocaleData.LocaleData.LoadLocale("#SAC");
        // The settings path is built from the ProgramFiles environment variable.
        SettingsData.SettingsData.LoadSettings(System.Environment.GetEnvironmentVariable("ProgramFiles") + "\\ScriptAutoClicker\\Settings.ini");
        // Any command-line argument means a script run. Otherwise a "lib" folder in the working
        // directory opens the browser, and with neither, help is shown.
        if (System.Linq.Enumerable.Any(PABCSystem.PABCSystem.CommandLineArgs))
          StartScript();
        else if (System.IO.Directory.Exists("lib"))
          OpenLib();
        else
          WriteHelp();
      }
      catch (System.Exception e)
      {
        // Any failure is printed, and the program waits for Enter so the console stays open long
        // enough to read it.
        PABCSystem.PABCSystem.Writeln(e);
        PABCSystem.PABCSystem.Readln();
      }
    }
    
    public static void InitializeOnce()
    {
      // The flag makes repeated calls no-ops. It is set first, so a call made during
      // initialisation does not start initialising again.
      if (!IsInitialized)
      {
        IsInitialized = true;
        PABCSystem.PABCSystem.IsConsoleApplication = false;
        // Dictionary Add throws on a duplicate key, so these entries must be added only once; the
        // guard above ensures that.
        PABCSystem.PABCSystem.__CONFIG__.Add("locale", "ru");
        PABCSystem.PABCSystem.__CONFIG__.Add("full_locale", "ru-RU");
        PABCSystem_implementation______.PABCSystem_implementation______.InitUnit();
        PABCExtensions_implementation______.PABCExtensions_implementation______.InitUnit();
        StmParser_implementation______.StmParser_implementation______.LoadParsingLocale();
        // Log files are deleted on every start, so each run begins with no old logs.
        ScriptExecutor_implementation______.ScriptExecutor_implementation______.DeleteLogFiles();
      }
    }
    
    public static void ReservedHook()
    {
    }
  }
}

namespace PABCSystem
{
  public class IOStandardSystem : IOSystem
  {
    
    internal System.Int32 state;
    
    internal System.Int32 peekedSymbol;
    
    public void ResetState()
    {
      this.state = 0;
    }
    
    public IOStandardSystem() : base()
    {
      ResetState();
    }
    
    public virtual System.Int32 peek()
    {
      // The console is allocated on first use, because this program does not run as a console
      // application.
      if (!PABCSystem_implementation______.PABCSystem_implementation______.console_alloc)
        PABCSystem_implementation______.PABCSystem_implementation______.AllocConsole();
      // state 1 means peekedSymbol holds a character already taken from the console. Repeated
      // peeks return it without reading again until read_symbol consumes it.
      if (this.state == 1)
        return this.peekedSymbol;
      else
      {
        this.state = 1;
        this.peekedSymbol = System.Console.Read();
        return this.peekedSymbol;
      }
    }
    
    public virtual System.Char read_symbol()
    {
      if (!PABCSystem_implementation______.PABCSystem_implementation______.console_alloc)
        PABCSystem_implementation______.PABCSystem_implementation______.AllocConsole();
      System.Char Result = ((System.Char)0);
      if (this.state == 1)
      {
        // Consuming the peeked character resets the slot, so the next call reads from the console
        // again.
        this.state = 0;
        Result = ((System.Char)this.peekedSymbol);
        this.peekedSymbol = -1;
      }
      else
        Result = ((System.Char)System.Console.Read());
      return Result;
    }
    
    public virtual void read(ref System.Int32 x)
    {
      x = System.Convert.ToInt32(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.Double x)
    {
      x = System.Convert.ToDouble(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem(), PABCSystem_implementation______.PABCSystem_implementation______.nfi);
    }
    
    public virtual void read(ref System.Char x)
    {
      x = PABCSystem.CurrentIOSystem.read_symbol();
    }
    
    public virtual void read(ref System.String x)
    {
      // Console.Read returns -1 at end of input, 65535 as a char: the text ends there too.
      System.Char eof = unchecked(((System.Char)65535));
      if (PABCSystem_implementation______.PABCSystem_implementation______.IsWDE())
      {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // The first character is consumed before any test. On an empty line the line break's first
        // character is used up and the result is empty.
        System.Char c = this.read_symbol();
        if (c != '\r' && c != '\n' && c != eof)
          sb.Append(c);
        for (; c != '\r' && c != '\n' && c != eof;)
        {
          c = this.read_symbol();
          if (c != '\r' && c != '\n' && c != eof)
            sb.Append(c);
          c = ((System.Char)this.peek());
        }
        x = sb.ToString();
      }
      else
      {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Char c = ((System.Char)this.peek());
        // Stops at CR, LF or the end of input without consuming it. The terminator stays in the
        // peek slot, so a following readln or read_symbol takes it first.
        for (; c != '\r' && c != '\n' && c != eof;)
        {
          c = this.read_symbol();
          if (c != '\r' && c != '\n')
            sb.Append(c);
          c = ((System.Char)this.peek());
        }
        x = sb.ToString();
      }
    }
    
    public virtual void read(ref System.Byte x)
    {
      x = System.Convert.ToByte(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.SByte x)
    {
      x = System.Convert.ToSByte(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.Int16 x)
    {
      x = System.Convert.ToInt16(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.UInt16 x)
    {
      x = System.Convert.ToUInt16(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.UInt32 x)
    {
      x = System.Convert.ToUInt32(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.Int64 x)
    {
      x = System.Convert.ToInt64(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.UInt64 x)
    {
      x = System.Convert.ToUInt64(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem());
    }
    
    public virtual void read(ref System.Single x)
    {
      x = System.Convert.ToSingle(PABCSystem_implementation______.PABCSystem_implementation______.read_lexem(), PABCSystem_implementation______.PABCSystem_implementation______.nfi);
    }
    
    public virtual void read(ref System.Boolean x)
    {
      // Lower-casing makes the match case-insensitive. Any other text throws FormatException.
      System.String lexem = PABCSystem_implementation______.PABCSystem_implementation______.read_lexem().ToLower();
      if (lexem == "true")
        x = true;
      else if (lexem == "false")
        x = false;
      else
        throw new System.FormatException("Входная строка имела неверный формат");
    }
    
    public virtual void readln()
    {
      for (; true;)
      {
        System.Char c = PABCSystem.CurrentIOSystem.read_symbol();
        // Console.Read returns -1 at end of input, and -1 cast to char is 65535. So this loop also
        // ends when input runs out.
        if (c == '\n' || c == unchecked(((System.Char)65535)))
          break;
      }
    }
    
    public virtual void write(System.Object obj)
    {
      if (!PABCSystem_implementation______.PABCSystem_implementation______.console_alloc)
        PABCSystem_implementation______.PABCSystem_implementation______.AllocConsole();
      System.Console.Write(PABCSystem_implementation______.PABCSystem_implementation______.StructuredObjectToString(obj, 0));
    }
    
    public virtual unsafe void write(void* p)
    {
      this.write(PABCSystem.PointerToString(p));
    }
    
    public virtual void writeln()
    {
      if (!PABCSystem_implementation______.PABCSystem_implementation______.console_alloc)
        PABCSystem_implementation______.PABCSystem_implementation______.AllocConsole();
      System.Console.WriteLine();
      // Each console line break is mirrored as an empty line on the debug output.
      System.Diagnostics.Debug.WriteLine("");
    }
  }
  public sealed class Text : global::System.Object
  {
    
    internal System.IO.StreamWriter writer;
    
    internal System.IO.FileInfo fileInfo;
    
    internal System.IO.StreamReader reader;
    
    public void InitializeText()
    {
    }
    
    public Text() : base()
    {
      InitializeText();
    }
  }
  public sealed class TypedSet : global::System.Object, global::System.Collections.IEnumerable
  {
    
    internal System.Collections.Hashtable table;
    
    internal System.Int32 len;
    
    internal global::System.Object low_bound;
    
    internal global::System.Object upper_bound;
    
    public void InitializeFields()
    {
    }
    
    public System.Boolean Contains(global::System.Object elem)
    {
      System.Boolean Result = false;
      // Enum elements are looked up as they are. Other elements are first normalised with
      // convert_elem, and a char also matches a key holding its one-character string.
      if (elem.GetType().IsEnum)
        Result = this.table[elem] != null;
      else
      {
        elem = PABCSystem_implementation______.PABCSystem_implementation______.convert_elem(elem);
        Result = this.table.ContainsKey(elem);
        if (!Result && elem is System.Char)
          Result = this.table.ContainsKey(System.Convert.ToString(elem));
      }
      return Result;
    }
    
    public TypedSet() : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
    }
    
    public TypedSet(System.Int32 len) : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
      this.len = len;
    }
    
    public TypedSet(global::System.Object low_bound, global::System.Object upper_bound) : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
      this.low_bound = low_bound;
      this.upper_bound = upper_bound;
    }
    
    public TypedSet(System.Byte[] vals) : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
      // The 32 bytes hold 256 membership bits, most significant bit first: bit 7 of vals[i] is
      // element i*8 and bit 0 is i*8+7. For example, vals[1] = 129 adds 8 and 15. vals must have
      // at least 32 entries.
      System.Int32 i = 0;
      for (; i < 32;)
        //Записываем
      {
        if ((vals[i] & 128) == 128)
          this.table.Add(i * 8, i * 8);
        if ((vals[i] & 64) == 64)
          this.table.Add(i * 8 + 1, i * 8 + 1);
        if ((vals[i] & 32) == 32)
          this.table.Add(i * 8 + 2, i * 8 + 2);
        if ((vals[i] & 16) == 16)
          this.table.Add(i * 8 + 3, i * 8 + 3);
        if ((vals[i] & 8) == 8)
          this.table.Add(i * 8 + 4, i * 8 + 4);
        if ((vals[i] & 4) == 4)
          this.table.Add(i * 8 + 5, i * 8 + 5);
        if ((vals[i] & 2) == 2)
          this.table.Add(i * 8 + 6, i * 8 + 6);
        if ((vals[i] & 1) == 1)
          this.table.Add(i * 8 + 7, i * 8 + 7);
        i++;
      }
    }
    //Обрезает множество до длины строки
    
    public void Clip(System.Int32 len)
    {
      // Every key becomes a string and is cut to len characters. Keys that share their first len
      // characters collide, and Hashtable.Add then throws. For example, "abc" and "abd" with len 2
      // both become "ab".
      System.Collections.Hashtable new_ht = new System.Collections.Hashtable();
      global::System.Object k;
      System.Collections.IEnumerator En = this.table.Keys.GetEnumerator();
      try
      {
        while (En.MoveNext())
        {
          k = En.Current;
          System.String s = System.Convert.ToString(k);
          if (s.Length > len)
          {
            System.String sl = s.Substring(0, len);
            new_ht.Add(sl, sl);
          }
          else
            new_ht.Add(s, s);
        }
      }
      finally
      {
        En = null;
      }
      this.table = new_ht;
    }
    //Определяет, принадлежит ли объект диапазону, если он ненулевой - работает для целых, вещественных, множеств
    
    public System.Boolean IsInDiapason(global::System.Object elem)
    {
      System.Boolean Result = false;
      // With either bound missing, a null element or a non-IComparable element counts as in range.
      // Types not listed below count as in range too. Both bounds are inclusive: with bounds 1 and
      // 10, element 10 is in range.
      if (this.low_bound != null && this.upper_bound != null && elem is System.IComparable)
      {
        switch (System.Type.GetTypeCode(((elem) != null ? (System.Type)elem.GetType() : typeof(void)))) 
        {
          // The bounds are converted to the element's own type before comparing, because CompareTo
          // on a boxed primitive requires an argument of the same type.
          case System.TypeCode.Char: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToChar(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToChar(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.Int32: 
            if (!(elem is System.Int32))
              elem = System.Convert.ToInt32(elem);
            if ((elem as System.IComparable).CompareTo(System.Convert.ToInt32(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToInt32(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.Byte: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToByte(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToByte(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.SByte: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToSByte(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToSByte(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.Int16: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToInt16(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToInt16(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.UInt16: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToUInt16(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToUInt16(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.UInt32: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToUInt32(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToUInt32(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.Int64: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToInt64(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToInt64(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          case System.TypeCode.UInt64: 
            if ((elem as System.IComparable).CompareTo(System.Convert.ToUInt64(this.low_bound)) >= 0 && (elem as System.IComparable).CompareTo(System.Convert.ToUInt64(this.upper_bound)) <= 0)
              Result = true;
            else
              Result = false;
          break;
          default: 
            // Enums are compared by their Int32 value.
            if (elem.GetType().IsEnum)
            {
              if (System.Convert.ToInt32(elem).CompareTo(System.Convert.ToInt32(this.low_bound)) >= 0 && System.Convert.ToInt32(elem).CompareTo(System.Convert.ToInt32(this.upper_bound)) <= 0)
                Result = true;
              else
                Result = false;
            }
            else
              Result = true;
          break;
        }
      }
      else
        Result = true;
      return Result;
    }
    //Обрезает множество до диапазона, но только для перечислимых, целых, обычных и длинных строк
    //Если len<0 - обрезаем по диапазону, если последний не nil
    
    public void Clip()
    {
      // A positive len selects cutting by string length; otherwise the keys are filtered by range.
      if (this.len > 0)
      {
        this.Clip(this.len);
        return;
      }
      System.Collections.Hashtable new_ht = new System.Collections.Hashtable();
      global::System.Object k;
      System.Collections.IEnumerator En = this.table.Keys.GetEnumerator();
      try
      {
        while (En.MoveNext())
        {
          k = En.Current;
          if (this.IsInDiapason(k))
            if (this.low_bound != null)
            {
              System.Object conv = PABCSystem_implementation______.PABCSystem_implementation______.convert_elem(k);
              new_ht.Add(conv, conv);
            }
            else
              new_ht.Add(k, k);
        }
      }
      finally
      {
        En = null;
      }
      this.table = new_ht;
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public void AssignSetFrom(TypedSet s)
    {
      // The Hashtable is cloned so later changes to either set do not affect the other. The copy
      // is then cut to this set's own len or bounds.
      this.table = s.table.Clone() as System.Collections.Hashtable;
      this.Clip();
    }
    
    public TypedSet(TypedSet initValue) : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
      this.AssignSetFrom(initValue);
      // len is copied only after AssignSetFrom, so Clip sees len 0 here. With no bounds, every key
      // is kept unchanged and the copy is not cut by length.
      this.len = initValue.len;
    }
    
    public TypedSet(global::System.Object low_bound, global::System.Object upper_bound, TypedSet initValue) : base()
    {
      InitializeFields();
      this.table = new System.Collections.Hashtable();
      this.low_bound = low_bound;
      this.upper_bound = upper_bound;
      this.AssignSetFrom(initValue);
    }
    
    public System.Collections.IEnumerator GetEnumerator()
    {
      return this.table.Keys.GetEnumerator();
    }
    
    public override string ToString()
    {
      System.Boolean Sort = true;
      System.String Result = "";
      System.Collections.IEnumerator En = this.GetEnumerator();
      System.Collections.ArrayList als = new System.Collections.ArrayList();
      System.Type Last_elem = null;
      System.Boolean written = false;
      // Comparable elements of the first comparable type seen are collected and sorted.
      // Non-comparable elements, and comparable ones of any other type, are written in enumeration
      // order and come before the sorted group. For example, integer keys 3 and 1 give "[1,3]",
      // and an empty set gives "[]".
      if (En.MoveNext())
      {
        if (!(En.Current is System.IComparable))
        {
          Result = "" + PABCSystem_implementation______.PABCSystem_implementation______.FormatStr(En.Current) + "";
          written = true;
        }
        else
        {
          als.Add(En.Current);
          Last_elem = En.Current.GetType();
        }
      }
      while (En.MoveNext())
      {
        if (!(En.Current is System.IComparable))
        {
          Result = (written ? Result + "," : "") + PABCSystem_implementation______.PABCSystem_implementation______.FormatStr(En.Current);
          written = true;
        }
        else
        {
          if (Last_elem != null && Sort && Last_elem != En.Current.GetType())
          {
            Result = (written ? Result + "," : "") + PABCSystem_implementation______.PABCSystem_implementation______.FormatStr(En.Current);
            written = true;
          }
          else
          {
            Last_elem = En.Current.GetType();
            als.Add(En.Current);
          }
        }
      }
      if (als.Count > 0)
      {
        als.Sort();
        System.Int32 i = 1;
        // If nothing was written yet, the first sorted element goes in without a leading comma and
        // the loop starts at 1.
        if (!written)
          Result = "" + PABCSystem_implementation______.PABCSystem_implementation______.FormatStr(als[0]) + "";
        else
          i = 0;
        for (; i <= als.Count - 1;)
        {
          Result = Result + "," + PABCSystem_implementation______.PABCSystem_implementation______.FormatStr(als[i]);
          i++;
        }
      }
      Result = "[" + Result + "]";
      return Result;
    }
  }
  public class AbstractBinaryFile : global::System.Object
  {
    
    internal System.IO.FileInfo fileInfo;
    
    internal System.IO.FileStream stream;
    
    internal System.IO.BinaryReader reader;
    
    internal System.IO.BinaryWriter writer;
    
    public void InitializeAbstractFile()
    {
    }
    
    public AbstractBinaryFile() : base()
    {
      InitializeAbstractFile();
    }
  }
  public sealed class TypedFile : AbstractBinaryFile
  {
    
    public System.Type ElementType;
    
    internal System.Int64 ElementSize;
    
    internal System.Int32[] offsets;
    
    internal System.Int32 offset;
    
    public void InitializeTypedFile()
    {
    }
    
    public TypedFile(System.Type ElementType, System.Int32 offs, params System.Int32[] offsets) : base()
    {
      InitializeTypedFile();
      this.ElementType = ElementType;
      //Размер хранит или размер в памяти или, если offs>0, то тот же размер + длину записываемого int  
      this.ElementSize = PABCSystem.RunTimeSizeOf(ElementType);
      this.offsets = offsets;
      if (offs != 0)
      {
        this.ElementSize += offs;
        this.offset = offs;
      }
    }
    
    internal System.Int64 GetFilePos()
    {
      return PABCSystem.FilePos(this);
    }
    
    public System.Int64 Position
    {
      get
      {
        return this.GetFilePos();
      }
      set
      {
        this.Seek(value);
      }
    }
    
    public void Seek(System.Int64 n)
    {
      PABCSystem.Seek(this, n);
    }
    
    public TypedFile(System.Type ElementType) : base()
    {
      InitializeTypedFile();
      this.ElementType = ElementType;
      this.ElementSize = PABCSystem.RunTimeSizeOf(ElementType);
    }
    
    protected internal TypedFile() : base()
    {
      InitializeTypedFile();
    }
    
    public override System.String ToString()
    {
      return PABCSystem.Format("file of {0}", new System.Object[] { this.ElementType });
    }
  }
  public sealed class BinaryFile : AbstractBinaryFile
  {
    
    public void InitializeBinaryFile()
    {
    }
    
    public BinaryFile() : base()
    {
      InitializeBinaryFile();
    }
    
    internal System.Int64 GetFilePos()
    {
      return PABCSystem.FilePos(this);
    }
    
    public System.Int64 Position
    {
      get
      {
        return this.GetFilePos();
      }
      set
      {
        this.Seek(value);
      }
    }
    
    public void Seek(System.Int64 n)
    {
      PABCSystem.Seek(this, n);
    }
    
    public override System.String ToString()
    {
      return "file";
    }
  }
}
namespace PABCSystem_implementation______
{
  public class ValueConverter<T, T1> : global::System.Object
  {
    /// <summary>
    /// As static fields of a generic class, these codes are shared by every instance with the same
    /// T and T1, not per instance.
    /// </summary>
    public static System.Byte InputTypeCode;
    public static System.Byte ResultTypeCode;
    
    public System.Func<T, T1> converter;
    
    public void InitializeConverter()
    {
    }
    
    public ValueConverter(System.Func<T, T1> _converter) : base()
    {
      InitializeConverter();
      this.converter = _converter;
    }
    
    public T1 ConvertValue(T a)
    {
      T1 result = default(T1);
      // A nonzero type code means the default value needs runtime initialisation before use.
      if (ResultTypeCode != 0)
        result = ((T1) PABCSystem.PABCSystem.RuntimeInitialize(ResultTypeCode, result));
      T value = default(T);
      if (InputTypeCode != 0)
        value = ((T) PABCSystem.PABCSystem.RuntimeInitialize(InputTypeCode, value));
      value = a;
      result = this.converter(value);
      return result;
    }
    
    protected internal ValueConverter() : base()
    {
      InitializeConverter();
    }
  }
}

namespace MiscData
{
  public class ErrorLogger : global::System.Object
  {
    
    public global::System.Object[] obj;
    
    public void InitializeLogger()
    {
    }
    
    public ErrorLogger(global::System.Object[] _obj) : base()
    {
      InitializeLogger();
      this.obj = _obj;
    }
    
    public void PlayBeep()
    {
      System.Console.Beep(1000, 1000);
    }
    
    public void WriteErrorLog()
    {
      // A string literal is interned, so every call locks the same object. This serialises writers
      // of Errors.txt within the process.
      System.Object fileLock = "Errors.txt";
      System.Threading.Monitor.Enter(fileLock);
      try
      {
        // The one-second beep runs on its own thread so writing the log is not held up by it.
        System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(() => System.Console.Beep(1000, 1000)));
        th.Start();
        // The "Started|" header with the start time is written only when the log file does not
        // exist yet.
        if (!System.IO.File.Exists("Errors.txt"))
          MiscData.WriteToFile("Errors.txt", new System.Object[] { "Started|", MiscData.StartTime });
        System.Boolean retry;
        // Retries while another writer holds the file, a moment apart; any other failure, such as
        // a read-only file, goes to the caller.
        for (retry = true; retry;)
        {
          try
          {
            // The entry written is built from the current time, a '|' separator and obj.
            MiscData.WriteToFile("Errors.txt", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new System.Object[] { System.DateTime.Now, '|' }, obj)));
            retry = false;
          }
          catch (System.IO.IOException) { System.Threading.Thread.Sleep(100); }
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(fileLock);
      }
    }
    
    protected internal ErrorLogger() : base()
    {
      InitializeLogger();
    }
  }
  public struct Point
  {
    
    public System.Int32 X;
    
    public System.Int32 Y;
    
    public void ResetValues()
    {
    }
    public void ValidateValues(){}
    
    public Point(System.Int32 X, System.Int32 Y)
    {
      this.X = X;
      this.Y = Y;
    }
    
    /// <summary>
    /// Points are equal only when both X and Y match. != is the exact negation.
    /// </summary>
    public static System.Boolean operator == (Point a, Point b)
    {
      if (a.X != b.X)
        return false;
      if (a.Y != b.Y)
        return false;
      return true;
    }
    
    public static System.Boolean operator != (Point a, Point b)
    {
      if (a.X != b.X)
        return true;
      if (a.Y != b.Y)
        return true;
      return false;
    }
  }
}
namespace ExprParser
{
  public abstract class ExprContextArea : global::System.Object
  {
    
    public System.String debug_name;
    
    public abstract System.Collections.Generic.IList<ExprContextArea> GetSubAreas();
    
    public void InitializeDebugName()
    {
      // A null debug name becomes empty, so code that reads it never sees null.
      if (string.IsNullOrEmpty(this.debug_name))
        this.debug_name = "";
    }
    
    public ExprContextArea() : base()
    {
      InitializeDebugName();
    }
  }
  public abstract class InnerException : System.Exception
  {
    
    public global::System.Object Sender;
    
    public System.Collections.Generic.Dictionary<System.String, global::System.Object> ExtraInfo;
    
    public void InitializeExtraInfo()
    {
      this.ExtraInfo = new System.Collections.Generic.Dictionary<System.String, global::System.Object>();
    }
    
    /// <summary>
    /// The message is "Inner exception in {Sender}: text", and a null Sender formats as empty. A
    /// key repeated in d makes Dictionary.Add throw ArgumentException.
    /// </summary>
    public InnerException(global::System.Object Sender, System.String text, params System.Collections.Generic.KeyValuePair<System.String, global::System.Object>[] d) : base("Inner exception in " + string.Format("{0}: ", Sender) + text)
    {
      InitializeExtraInfo();
      this.Sender = Sender;
      foreach (System.Collections.Generic.KeyValuePair<System.String, global::System.Object> x in d)
        this.ExtraInfo.Add(x.Key, x.Value);
    }
    
    protected internal InnerException() : base()
    {
      InitializeExtraInfo();
    }
  }
  public class CannotCalcLoadedExpr : InnerException
  {
    
    public void InitializeCalcState()
    {
    }
  }
  public class ReadingOutOfRangeException : InnerException
  {
    
    public void InitializeReadRange()
    {
    }
    
    protected internal ReadingOutOfRangeException() : base()
    {
      InitializeReadRange();
    }
    
    public ReadingOutOfRangeException(System.String text, int i) : base(text, string.Format(LocaleData.LocaleData.Translate("Expr|ReadingOutOfRange"), i))
    {
      InitializeReadRange();
    }
  }
  public class UnexpectedNegativePow : InnerException
  {
    
    public void InitializeNegativePow()
    {
    }
    
    protected internal UnexpectedNegativePow() : base()
    {
      InitializeNegativePow();
    }
    
    public UnexpectedNegativePow(global::System.Object source) : base(source, LocaleData.LocaleData.Translate("Expr|NegativePow"))
    {
      InitializeNegativePow();
    }
  }
  public class UnexpectedExprTypeException : InnerException
  {
    
    public void InitializeExprType()
    {
    }
    
    protected internal UnexpectedExprTypeException() : base()
    {
      InitializeExprType();
    }
    
    public UnexpectedExprTypeException(global::System.Object source, System.Type t) : base(source, string.Format(LocaleData.LocaleData.Translate("Expr|UnexpectedExprType"), t))
    {
      InitializeExprType();
    }
  }
  public class UnexpectedOExprBaseException : InnerException
  {
    
    public void InitializeExprBase()
    {
    }
    
    protected internal UnexpectedOExprBaseException() : base()
    {
      InitializeExprBase();
    }
  }
  public class SaveNotImplementedException : InnerException
  {
    
    public void InitializeSaveState()
    {
    }
    
    protected internal SaveNotImplementedException() : base()
    {
      InitializeSaveState();
    }
    
    public SaveNotImplementedException(global::System.Object sender) : base(sender, LocaleData.LocaleData.Translate("Expr|SaveNotImplemented"))
    {
      InitializeSaveState();
    }
  }
  public class ConflictingExprTypesException : InnerException
  {
    
    public void InitializeConflictTypes()
    {
    }
    
    protected internal ConflictingExprTypesException() : base()
    {
      InitializeConflictTypes();
    }
    
    public ConflictingExprTypesException(System.Type t1, System.Type t2) : base(null, t1 == null && t2 == null ? LocaleData.LocaleData.Translate("Expr|ConflictingTypes") : string.Format(LocaleData.LocaleData.Translate("Expr|ConflictingTypesOf"), t1, t2))
    {
      InitializeConflictTypes();
    }
  }
  public abstract class ContextCreationException : System.Exception
  {
    
    public global::System.Object Sender;
    
    public System.Collections.Generic.Dictionary<System.String, global::System.Object> ExtraInfo;
    
    public void InitializeContextExtraInfo()
    {
      this.ExtraInfo = new System.Collections.Generic.Dictionary<System.String, global::System.Object>();
    }
    
    /// <summary>
    /// The message is "Error {Sender}: text". A key repeated in d throws ArgumentException.
    /// </summary>
    public ContextCreationException(global::System.Object Sender, System.String text, params System.Collections.Generic.KeyValuePair<System.String, global::System.Object>[] d) : base("Error " + string.Format("{0}: ", Sender) + text)
    {
      InitializeContextExtraInfo();
      this.Sender = Sender;
      foreach (System.Collections.Generic.KeyValuePair<System.String, global::System.Object> x in d)
        this.ExtraInfo.Add(x.Key, x.Value);
    }
    
    protected internal ContextCreationException() : base()
    {
      InitializeContextExtraInfo();
    }
  }
  public class UnexpectedExprContextDataException : 
    ContextCreationException
  {
    
    public void InitializeContextData()
    {
    }
    
    protected internal UnexpectedExprContextDataException() : base()
    {
      InitializeContextData();
    }
    
    public UnexpectedExprContextDataException(ExprContextArea data) : base(data, LocaleData.LocaleData.Translate("Expr|ContextData"))
    {
      InitializeContextData();
    }
  }
  public abstract class ExprParsingException : System.Exception
  {
    
    public global::System.Object Sender;
    
    public System.Collections.Generic.Dictionary<System.String, global::System.Object> ExtraInfo;
    
    public void InitializeParsingExtraInfo()
    {
      this.ExtraInfo = new System.Collections.Generic.Dictionary<System.String, global::System.Object>();
    }
    
    /// <summary>
    /// For example, Sender "2+" and text "x" give the message "Error parsing [&gt; 2+ &lt;]: x". A
    /// key repeated in d throws ArgumentException.
    /// </summary>
    public ExprParsingException(global::System.Object Sender, System.String text, params System.Collections.Generic.KeyValuePair<System.String, global::System.Object>[] d) : base("Error parsing [> " + string.Format("{0}", Sender) + " <]: " + text)
    {
      InitializeParsingExtraInfo();
      this.Sender = Sender;
      foreach (System.Collections.Generic.KeyValuePair<System.String, global::System.Object> x in d)
        this.ExtraInfo.Add(x.Key, x.Value);
    }
    
    protected internal ExprParsingException() : base()
    {
      InitializeParsingExtraInfo();
    }
  }
  public class CorrespondingCharNotFoundException : 
    ExprParsingException
  {
    
    public void InitializeCorrespondingChar()
    {
    }
    
    protected internal CorrespondingCharNotFoundException() : base()
    {
      InitializeCorrespondingChar();
    }
    
    public CorrespondingCharNotFoundException(System.String str, char ch, int from) : base(str, string.Format(LocaleData.LocaleData.Translate("Expr|CharNotFound"), ch, from))
    {
      InitializeCorrespondingChar();
    }
  }
  public class InvalidCharException : ExprParsingException
  {
    
    public void InitializeInvalidChar()
    {
    }
    
    protected internal InvalidCharException() : base()
    {
      InitializeInvalidChar();
    }
    
    public InvalidCharException(System.String str, int pos) : base(str, string.Format(LocaleData.LocaleData.Translate("Expr|InvalidChar"), str[pos - 1], pos))
    {
      InitializeInvalidChar();
    }
  }
}
