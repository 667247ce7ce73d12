using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ExprParser_implementation______
{
  public class ExprCoordTracker
  {
    /// <summary>
    /// Shared position counter; AddOperation advances it by one per operation.
    /// </summary>
    public IndexHolder Counter;
    public List<ExprCoord> Coords;
    public ExprCoord curr;

    public void ResetCurrent()
    {
      this.curr.Initialize();
      return;
    }

    /// <summary>
    /// Closes the current coordinate at the index just before the counter and stores it. The
    /// counter then advances, and the next coordinate starts at the new index with the given
    /// operation.
    /// </summary>
    public void AddOperation(ArithOp a)
    {
      var i1_1 = a;
      this.curr.Index2 = Counter.Index - 1;
      this.Coords.Add(this.curr);
      Counter.Index = Counter.Index + 1;
      this.curr.Index1 = Counter.Index;
      this.curr.Op = i1_1;
    }

    public ExprCoordTracker() => this.ResetCurrent();
  }


  public sealed class OptFunc_Length : ExprParser.OptNFuncExpr
  {
    public void InitLength()
    {
      return;
    }

    public override void CheckParams()
    {
      var verbatim_temp = this;
      verbatim_temp.CheckParamsBase();
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(string);
      return a;
    }

    public void Calc()
    {
      var a = par[0].GetRes();
      // A null or non-string argument throws instead of yielding 0.
      if (a is string)
        res = (a as string).Length;
      else
      {
        var obj_1 = a;
        throw new ExprParser.InvalidFuncParamTypesException(
          (object)this,
          name,
          0,
          typeof(string),
          obj_1 != null ? obj_1.GetType() : null
        );
      }

      return;
    }

    public IEnumerable<Action> GetBaseLengthCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override void Save(BinaryWriter bw)
    {
      // The first byte is the shared built-in-function tag and the second selects the function (1
      // Length, 2 Num, 3 Ord, 4 DeflyNum, 5 Str, 6 CutStr). The reader must use the same pairs.
      bw.Write((byte)5);
      bw.Write((byte)1);
      base.Save(bw);
      return;
    }

    public OptFunc_Length(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(
        br,
        "Length",
        nvn,
        svn,
        ovn
      ) => this.InitLength();

    public OptFunc_Length(ExprParser.OptExprBase[] par)
    {
      this.InitLength();
      this.par = par;
      name = "Length";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_Length(par);

    /// <summary>
    /// Leaves par unset, so parameters must be assigned before any check or calculation.
    /// </summary>
    protected internal OptFunc_Length() => this.InitLength();
  }

  public sealed class OptFunc_Num : ExprParser.OptNFuncExpr
  {
    public void InitNum()
    {
      return;
    }

    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          (object)this,
          name,
          1,
          par.Length
        );
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(object);
      return a;
    }

    public void Calc()
    {
      var a = par[0].GetRes();
      // Numbers pass through unchanged, null becomes 0, and strings are parsed. Any other type, or
      // a string that fails to parse, throws.
      if (a is double)
        res = (double)a;
      else if (a == null)
        res = 0.0;
      else if (!PABCSystem.PABCSystem.TryStrToFloat((string)(a as string), ref res))
      {
        var obj_1 = a;
        throw new ExprParser.InvalidFuncParamTypesException(
          (object)this,
          name,
          0,
          typeof(double),
          obj_1 != null ? obj_1.GetType() : null
        );
      }

      return;
    }

    public IEnumerable<Action> GetBaseNumCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase obj_8 =
        par[0].Optimize() as ExprParser.OptExprBase;
      // A new node is built only when optimizing the argument produced a different object;
      // otherwise this instance is reused.
      OptFunc_Num obj_7_1 =
        (object)obj_8 == (object)par[0]
          ? this
          : new OptFunc_Num(
            new ExprParser.OptExprBase[1]
            {
              obj_8
            }
          );
      // A numeric argument makes the call a no-op, so the argument itself is returned.
      if (obj_7_1.par[0] is ExprParser.OptNExprBase)
        return obj_7_1.par[0];
      else if (obj_7_1.par[0] is ExprParser.IOptLiteralExpr)
      {
        obj_7_1.Calc();
        return (ExprParser.IOptExpr)new ExprParser.OptNLiteralExpr(obj_7_1.res);
      }
      else
        return (ExprParser.IOptExpr)obj_7_1;
    }

    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)2);
      base.Save(bw);
      return;
    }

    public OptFunc_Num(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(
        br,
        "Num",
        nvn,
        svn,
        ovn
      ) => this.InitNum();

    public OptFunc_Num(ExprParser.OptExprBase[] par)
    {
      this.InitNum();
      this.par = par;
      name = "Num";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_Num(par);

    protected internal OptFunc_Num() => this.InitNum();
  }

  public sealed class OptFunc_Ord : ExprParser.OptNFuncExpr
  {
    public void InitOrd()
    {
      return;
    }

    public override void CheckParams()
    {
      var verbatim_temp = this;
      verbatim_temp.CheckParamsBase();
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(string);
      return a;
    }

    public void Calc()
    {
      var a = par[0].GetRes();
      var stringr_1 = "";
      var b = "";
      var matched_1 = false;
      if (PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<string>(a, ref stringr_1))
      {
        matched_1 = true;
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<string>(
          stringr_1,
          ref b
        );
      }
      // Only a string of exactly one character is accepted; empty, longer and non-string values
      // all throw. The result is that character's UTF-16 code unit, so "A" gives 65.
      if (matched_1 && b.Length == 1)
      {
        res = (double)b[0];
      }
      else
      {
        var obj_1 = a;
        throw new ExprParser.InvalidFuncParamTypesException(
          (object)this,
          name,
          0,
          typeof(string),
          obj_1 != null ? obj_1.GetType() : null
        );
      }

      return;
    }

    public IEnumerable<Action> GetBaseOrdCalc() => base.GetCalc();

    /// <summary>
    /// Ordering is the same as in the other overrides here: base steps, then this node's Calc
    /// as the last step.
    /// </summary>
    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)3);
      base.Save(bw);
      return;
    }

    public OptFunc_Ord(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(br, "Ord", nvn, svn, ovn) => this.InitOrd();

    public OptFunc_Ord(ExprParser.OptExprBase[] par)
    {
      this.InitOrd();
      this.par = par;
      name = "Ord";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_Ord(par);

    protected internal OptFunc_Ord() => this.InitOrd();
  }

  public sealed class OptFunc_DeflyNum : ExprParser.OptNFuncExpr
  {
    /// <summary>
    /// Runs whenever a string reaches this function, either at construction, during optimization or
    /// in Calc.
    /// </summary>
    internal Action ifnot;

    public void InitDeflyNum()
    {
      // Every constructor starts with the default callback, so a loaded node has one too.
      ifnot = this.DefaultIfNot;
    }

    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          (object)this,
          name,
          1,
          par.Length
        );
      // A statically string-typed argument is rejected when the object is built. Calc repeats the
      // check at run time for values that turn out to be strings.
      if (par[0] is ExprParser.OptSExprBase)
        ifnot();
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(object);
      return a;
    }

    public void Calc()
    {
      var a = par[0].GetRes();
      if (a is string)
        ifnot();
      else
        res = ExprParser.OptExprBase.ObjToNumUnsafe(a);
    }

    internal void DefaultIfNot()
    {
      throw new ExprParser.ExpectedNumValueException((object)this);
    }

    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase obj_7 =
        par[0].Optimize() as ExprParser.OptExprBase;
      OptFunc_DeflyNum obj_6_1 =
        (object)obj_7 == (object)par[0]
          ? this
          : new OptFunc_DeflyNum(
            new ExprParser.OptExprBase[1]
            {
              obj_7
            },
            ifnot != null ? new ActionWrapper(ifnot) : (ActionWrapper)null
          );
      // This checks this instance, not the rebuilt copy. When the original argument is
      // string-typed, ifnot runs during optimization and by default throws.
      this.CheckParams();
      // An argument that is already numeric replaces the call entirely.
      if (obj_6_1.par[0] is ExprParser.OptNExprBase)
        return obj_6_1.par[0];
      else if (obj_6_1.par[0] is ExprParser.OptNullLiteralExpr)
        return (ExprParser.IOptExpr)new ExprParser.OptNLiteralExpr(0.0);
      else
        return (ExprParser.IOptExpr)obj_6_1;
    }

    public IEnumerable<Action> GetBaseDeflyNumCalc() => base.GetCalc();

    /// <summary>
    /// The overridden base GetCalc runs first; if it yields nothing, the sequence is just Calc.
    /// </summary>
    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)4);
      base.Save(bw);
      return;
    }

    public OptFunc_DeflyNum(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(
        br,
        "DeflyNum",
        nvn,
        svn,
        ovn
      ) => this.InitDeflyNum();

    public OptFunc_DeflyNum(ExprParser.OptExprBase[] par, ActionWrapper ifnot)
    {
      this.InitDeflyNum();
      this.par = par;
      name = "DeflyNum";
      var a = this;
      var cb_t = ifnot;
      // A null callback falls back to DefaultIfNot, which throws ExpectedNumValueException. The
      // callback must be assigned before CheckParams, because CheckParams may invoke it.
      var i1_1 = cb_t != null ? ifnot : new ActionWrapper(this.DefaultIfNot);
      a.ifnot = i1_1 != null ? new Action(i1_1.Invoke) : (Action)null;
      this.CheckParams();
    }

    /// <summary>
    /// Copies always get the default callback, so a custom ifnot passed to the original is not
    /// carried over.
    /// </summary>
    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_DeflyNum(par, (ActionWrapper)null);

    protected internal OptFunc_DeflyNum() => this.InitDeflyNum();
  }

  public sealed class OptFunc_Str : ExprParser.OptSFuncExpr
  {
    public void InitStr()
    {
      return;
    }

    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          (object)this,
          name,
          1,
          par.Length
        );
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(object);
      return a;
    }

    public void Calc() =>
      res = ExprParser.OptExprBase.ObjToStr(par[0].GetRes());

    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase obj_6 =
        par[0].Optimize() as ExprParser.OptExprBase;
      OptFunc_Str obj_5_1 =
        (object)obj_6 == (object)par[0]
          ? this
          : new OptFunc_Str(
            new ExprParser.OptExprBase[1]
            {
              obj_6
            }
          );
      // A string-typed argument is returned as is; literals are converted to a string literal at
      // optimization time.
      if (obj_5_1.par[0] is ExprParser.OptSExprBase)
        return obj_5_1.par[0];
      else if (obj_5_1.par[0] is ExprParser.IOptLiteralExpr)
        return (ExprParser.IOptExpr)new ExprParser.OptSLiteralExpr(
          ExprParser.OptExprBase.ObjToStr(obj_5_1.par[0].GetRes())
        );
      else
        return (ExprParser.IOptExpr)obj_5_1;
    }

    public IEnumerable<Action> GetBaseStrCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)5);
      base.Save(bw);
      return;
    }

    public OptFunc_Str(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(
        br,
        "Str",
        nvn,
        svn,
        ovn
      ) => this.InitStr();

    public OptFunc_Str(ExprParser.OptExprBase[] par)
    {
      this.InitStr();
      this.par = par;
      name = "Str";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_Str(par);

    protected internal OptFunc_Str() => this.InitStr();
  }

  public sealed class OptFunc_CutStr : ExprParser.OptSFuncExpr
  {
    public void InitCutStr()
    {
      return;
    }

    public override void CheckParams()
    {
      var verbatim_temp = this;
      verbatim_temp.CheckParamsBase();
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[3];
      a[0] = typeof(string);
      a[1] = typeof(double);
      a[2] = typeof(double);
      return a;
    }

    /// <summary>
    /// Calculates the cut in this order: convert both bounds, reject NaN and infinity, round, order
    /// the bounds, check them against the string, then take the substring.
    /// </summary>
    public void Calc()
    {
      var left_12 = false;
      var num1_1 =
        ExprParser.OptExprBase.ObjToNum(par[1].GetRes());
      var num1_2 =
        ExprParser.OptExprBase.ObjToNum(par[2].GetRes());
      if (
      double.IsNaN(num1_1) ? true : (left_12 |= double.IsInfinity(num1_1))
      )
        throw new ExprParser.CannotConvertToIntException(
          (object)this,
          (object)num1_1
        );
      if (
      double.IsNaN(num1_2) ? true : (left_12 |= double.IsInfinity(num1_2))
      )
        throw new ExprParser.CannotConvertToIntException(
          (object)this,
          (object)num1_2
        );
      // Rounds half up by adding 0.5, then the BigInteger constructor truncates toward zero: 2.4
      // gives 2, 2.5 gives 3, and -0.7 gives 0. The NaN and infinity checks above must run first,
      // because that constructor throws OverflowException on them.
      var bi1_1 = new BigInteger(num1_1 + 0.5);
      var bi2_1 = new BigInteger(num1_2 + 0.5);
      // Reversed bounds are accepted and swapped, so a 4..1 cut on "hello" gives the same result
      // as 1..4, which is "ello".
      if (bi2_1 < bi1_1)
        PABCSystem.PABCSystem.Swap(ref bi1_1, ref bi2_1);
      // The source string is converted only after both bounds have been validated, and the range
      // checks below test against the converted string's length.
      res = ExprParser.OptExprBase.ObjToStr(par[0].GetRes());
      if (
      PABCSystem.PABCSystem.ajh(bi1_1, 0) ? true : (left_12 |= PABCSystem.PABCSystem.ajh(bi2_1, 0))
      )
        throw new ExprParser.CutOutOfRangeException(
          (object)this,
          res,
          bi1_1,
          bi2_1
        );
      if (
      PABCSystem.PABCSystem.aji(bi1_1, res.Length) ? true : (left_12 |= PABCSystem.PABCSystem.aji(bi2_1, res.Length))
      )
        throw new ExprParser.CutOutOfRangeException(
          (object)this,
          res,
          bi1_1,
          bi2_1
        );
      // These casts rely on the two range checks above having already bounded both values by zero
      // and the string length.
      var i1_1 = (int)bi1_1;
      var i2_1 = (int)bi2_1;
      // Both ends are inclusive, so the length is i2 - i1 + 1. For "hello" with bounds 1 and 3
      // this yields "ell"; with equal bounds it yields one character.
      res = res.Substring(i1_1, i2_1 - i1_1 + 1);
    }

    public IEnumerable<Action> GetBaseCutStrCalc() => base.GetCalc();

    /// <summary>
    /// Steps from the base class come before this node's own Calc, so Calc can rely on whatever
    /// the base steps produce.
    /// </summary>
    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)6);
      base.Save(bw);
      return;
    }

    public OptFunc_CutStr(
      BinaryReader br,
      double[] nvn,
      string[] svn,
      object[] ovn
    )
      : base(
        br,
        "CutStr",
        nvn,
        svn,
        ovn
      ) => this.InitCutStr();

    public OptFunc_CutStr(ExprParser.OptExprBase[] par)
    {
      this.InitCutStr();
      this.par = par;
      name = "CutStr";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      (ExprParser.IOptFuncExpr)new OptFunc_CutStr(par);

    protected internal OptFunc_CutStr() => this.InitCutStr();
  }

  /// <summary>
  /// Sorts variable names into string and numeric sets. A name in neither set matches neither
  /// check; a name in both sets matches both.
  /// </summary>
  public class VarNameFilter
  {
    public HashSet<string> StringVarNames;
    public HashSet<string> NumVarNames;

    public void InitFilter()
    {
      return;
    }

    public VarNameFilter(HashSet<string> _svn, HashSet<string> _nvn)
    {
      this.InitFilter();
      this.StringVarNames = _svn;
      this.NumVarNames = _nvn;
    }

    public bool IsStringVar(string a)
    {
      var string_1 = a;
      return StringVarNames.Contains(string_1);
    }

    public bool IsNumVar(string a)
    {
      var string_1 = a;
      return NumVarNames.Contains(string_1);
    }

    protected internal VarNameFilter() => this.InitFilter();
  }

  /// <summary>
  /// Like VarNameFilter, with a third set for object-typed names. Each check consults only its own
  /// set.
  /// </summary>
  public class ThreeWayVarNameFilter
  {
    public HashSet<string> StringVarNames;
    public HashSet<string> ObjectVarNames;
    public HashSet<string> NumVarNames;

    public void InitFilter()
    {
      return;
    }

    public ThreeWayVarNameFilter(HashSet<string> _svn, HashSet<string> _ovn, HashSet<string> _nvn)
    {
      this.InitFilter();
      this.StringVarNames = _svn;
      this.ObjectVarNames = _ovn;
      this.NumVarNames = _nvn;
    }

    public bool IsStringVar(string a)
    {
      var string_1 = a;
      return StringVarNames.Contains(string_1);
    }

    public bool IsObjectVar(string a)
    {
      var string_1 = a;
      return ObjectVarNames.Contains(string_1);
    }

    /// <summary>
    /// Behaves the same as IsObjectVar.
    /// </summary>
    public bool HasObjectVar(string a)
    {
      var string_1 = a;
      return ObjectVarNames.Contains(string_1);
    }

    public bool IsNumVar(string a)
    {
      var string_1 = a;
      return NumVarNames.Contains(string_1);
    }

    protected internal ThreeWayVarNameFilter() => this.InitFilter();
  }

  public static class OptConverter
  {
    internal static Dictionary<
      string,
      Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
    > FuncTypes;

    public static void InitConverter()
    {
      return;
    }

    static OptConverter()
    {
      FuncTypes = new Dictionary<
        string,
        Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
      >();
      // Dictionary.Add throws on a duplicate key, so each name may be registered only once.
      FuncTypes.Add("length", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateLengthFunc));
      FuncTypes.Add("num", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateNumFunc));
      FuncTypes.Add("ord", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateOrdFunc));
      FuncTypes.Add("deflynum", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateDeflyNumFunc));
      FuncTypes.Add("str", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateStrFunc));
      FuncTypes.Add("cutstr", new Func<
        ExprParser.OptExprBase[],
        ExprParser.IOptFuncExpr
      >(OptConverter.CreateCutStrFunc));
      return;
    }

    internal static ExprParser.OptNLiteralExpr GetOptLiteralExpr(
      ExprParser.NLiteralExpr e
    ) => new ExprParser.OptNLiteralExpr(e.val);

    internal static ExprParser.OptSLiteralExpr GetOptLiteralExpr(
      ExprParser.SLiteralExpr e
    ) => new ExprParser.OptSLiteralExpr(e.val);

    internal static ExprParser.IOptPlusExpr GetOptPlusExpr(
      ExprParser.PlusExpr e
    )
    {
      ExprParser.OptOPlusExpr a =
        new ExprParser.OptOPlusExpr();
      a.Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptExprBase>(
          OptConverter.ConvertPositiveTerm
        )
      );
      a.Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptExprBase>(
          OptConverter.ConvertNegativeTerm
        )
      );
      return (ExprParser.IOptPlusExpr)a;
    }

    internal static ExprParser.IOptMltExpr GetOptMltExpr(ExprParser.MltExpr e)
    {
      ExprParser.OptOMltExpr a =
        new ExprParser.OptOMltExpr();
      a.Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptExprBase>(
          OptConverter.ConvertPositiveFactor
        )
      );
      a.Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptExprBase>(
          OptConverter.ConvertNegativeFactor
        )
      );
      return (ExprParser.IOptMltExpr)a;
    }

    internal static void temp_raise_exp1()
    {
      throw new ExprParser.CannotPowStringException((object)null);
    }

    internal static ExprParser.IOptPowExpr GetOptPowExpr(ExprParser.PowExpr e)
    {
      // Negative exponent terms are rejected before any base is converted.
      if (e.Negative.Any<ExprParser.Expr>())
        throw new ExprParser.UnexpectedNegativePow((object)e);
      ExprParser.OptNPowExpr a =
        new ExprParser.OptNPowExpr();
      a.Positive = e.Positive.ConvertAll<ExprParser.OptNExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptNExprBase>(
          OptConverter.ConvertPowBase
        )
      );
      return (ExprParser.IOptPowExpr)a;
    }

    internal static ExprParser.IOptFuncExpr GetOptFuncExpr(
      ExprParser.FuncExpr e
    )
    {
      // Lookup is case-insensitive because the registered keys are all lower case; a new function
      // must be added with a lower-case key.
      var name_1 = e.name.ToLower();
      if (FuncTypes.ContainsKey(name_1))
      {
        var func_3 = FuncTypes[name_1];
        var args_1 =
          PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll<ExprParser.Expr, ExprParser.OptExprBase>(
            e.Arguments,
            new Func<ExprParser.Expr, ExprParser.OptExprBase>(OptConverter.ConvertArgExpr)
          );
        return (ExprParser.IOptFuncExpr)func_3(args_1);
      }
      else
        throw new ExprParser.UnknownFunctionNameException(
          (object)e,
          (string)e.name
        );
    }

    internal static ExprParser.IOptExpr GetOptVarExpr(ExprParser.VarExpr e)
    {
      // "null", "nan" and "inf" are reserved in any letter case and never become variables.
      if (e.name.ToLower() == "null")
        return (ExprParser.IOptExpr)new ExprParser.OptNullLiteralExpr();
      else if (e.name.ToLower() == "nan")
        return (ExprParser.IOptExpr)new ExprParser.OptNLiteralExpr(
          double.NaN
        );
      else if (e.name.ToLower() == "inf")
        return (ExprParser.IOptExpr)new ExprParser.OptNLiteralExpr(
          double.PositiveInfinity
        );
      else
      {
        ExprParser.UnOptVarExpr a3 =
          new ExprParser.UnOptVarExpr(e.name);
        ExprParser.IOptExpr a = a3;
        // Indexing is recognized only by a '[' and must close exactly at the end of the name;
        // otherwise the name is rejected.
        if (e.name.Contains("["))
        {
          var i1_1 = ExprParser_implementation______.FindNext(e.name, 1, '[');
          var i2_1 = ExprParser_implementation______.FindNext(e.name, i1_1 + 1, ']');
          if (!(i2_1 == e.name.Length))
            throw new ExprParser.InvalidVarException(
              (string)e.name,
              "Invalid use of indexing"
            );
          var text_1 = e.name.Substring(i1_1, i2_1 - i1_1 - 1);
          // Only a range containing ".." becomes a CutStr call. Any other bracket content leaves
          // the name unchanged, brackets included.
          if (text_1.Contains(".."))
          {
            var arr_1 = ExprParser_implementation______.SmartSplit(text_1, "..", -1);
            // Exactly two parts are required, so forms such as "a[1..2..3]" are rejected.
            if (!(arr_1.Length == 2))
              throw new ExprParser.InvalidVarException(
                (string)e.name,
                "Invalid use of string cuting"
              );
            // The bracket part is removed from the variable name, so the CutStr node reads the
            // bare variable.
            a3.name = a3.name.Remove(i1_1 - 1);
            a = (ExprParser.IOptExpr)new OptFunc_CutStr(
              new ExprParser.OptExprBase[3]
              {
                a3,
                GetOptExpr(
                  ExprParser.Expr.FromString(
                    arr_1[0]
                  )
                ) as ExprParser.OptExprBase,
                GetOptExpr(
                  ExprParser.Expr.FromString(
                    arr_1[1]
                  )
                ) as ExprParser.OptExprBase
              }
            );
          }
        }
        // This runs after the bracket part has been stripped, so a name that is only a range such
        // as "[1..2]" is rejected here.
        if (a3.name.Length == 0)
          throw new ExprParser.InvalidVarException(
            (string)e.name,
            "Var name can't be empty"
          );
        return a;
      }
    }

    /// <summary>
    /// Dispatches on the parsed node type. A null or unrecognized node throws
    /// UnexpectedExprTypeException.
    /// </summary>
    internal static ExprParser.IOptExpr GetOptExpr(ExprParser.Expr e)
    {
      var nliteralexpr_1 = default(ExprParser.NLiteralExpr);
      var nliteralexpr_2 = default(ExprParser.NLiteralExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.NLiteralExpr>(
          e,
          ref nliteralexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.NLiteralExpr>(
          nliteralexpr_1,
          ref nliteralexpr_2
        );
        return (ExprParser.IOptExpr)GetOptLiteralExpr(nliteralexpr_2);
      }

      var sliteralexpr_1 = default(ExprParser.SLiteralExpr);
      var sliteralexpr_2 = default(ExprParser.SLiteralExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.SLiteralExpr>(
          e,
          ref sliteralexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.SLiteralExpr>(
          sliteralexpr_1,
          ref sliteralexpr_2
        );
        return (ExprParser.IOptExpr)GetOptLiteralExpr(sliteralexpr_2);
      }

      var plusexpr_1 = default(ExprParser.PlusExpr);
      var plusexpr_2 = default(ExprParser.PlusExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.PlusExpr>(
          e,
          ref plusexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.PlusExpr>(
          plusexpr_1,
          ref plusexpr_2
        );
        return (ExprParser.IOptExpr)GetOptPlusExpr(plusexpr_2);
      }

      var mltexpr_1 = default(ExprParser.MltExpr);
      var mltexpr_2 = default(ExprParser.MltExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.MltExpr>(
          e,
          ref mltexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.MltExpr>(
          mltexpr_1,
          ref mltexpr_2
        );
        return (ExprParser.IOptExpr)GetOptMltExpr(mltexpr_2);
      }

      var powexpr_1 = default(ExprParser.PowExpr);
      var powexpr_2 = default(ExprParser.PowExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.PowExpr>(
          e,
          ref powexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.PowExpr>(
          powexpr_1,
          ref powexpr_2
        );
        return (ExprParser.IOptExpr)GetOptPowExpr(powexpr_2);
      }

      var funcexpr_1 = default(ExprParser.FuncExpr);
      var funcexpr_2 = default(ExprParser.FuncExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.FuncExpr>(
          e,
          ref funcexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.FuncExpr>(
          funcexpr_1,
          ref funcexpr_2
        );
        return (ExprParser.IOptExpr)GetOptFuncExpr(funcexpr_2);
      }

      var varexpr_1 = default(ExprParser.VarExpr);
      var varexpr_2 = default(ExprParser.VarExpr);
      if (
        PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<ExprParser.VarExpr>(
          e,
          ref varexpr_1
        )
      )
      {
        PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<ExprParser.VarExpr>(
          varexpr_1,
          ref varexpr_2
        );
        return GetOptVarExpr(varexpr_2);
      }

      throw new ExprParser.UnexpectedExprTypeException(
        (object)e,
        e != null ? e.GetType() : null
      );
    }

    internal static ExprParser.OptExprWrapper GetOptExprWrapper(
      ExprParser.Expr e,
      Func<ExprParser.OptExprBase, ExprParser.OptExprBase> conv
    )
    {
      ExprParser.OptExprWrapper optexprwrapper_1 = null;
      var ioptexpr_1 = GetOptExpr(e);
      // The optional conv is applied before the wrapper kind is chosen, so a conversion that
      // changes the expression's type also changes which wrapper is built.
      if (conv != null)
        ioptexpr_1 = conv(ioptexpr_1 as ExprParser.OptExprBase);
      // Anything neither numeric nor string falls through to the object wrapper.
      if (ioptexpr_1 is ExprParser.OptNExprBase)
        optexprwrapper_1 = new ExprParser.OptNExprWrapper(
          ioptexpr_1 as ExprParser.OptNExprBase
        );
      else if (ioptexpr_1 is ExprParser.OptSExprBase)
        optexprwrapper_1 = new ExprParser.OptSExprWrapper(
          ioptexpr_1 as ExprParser.OptSExprBase
        );
      else
        optexprwrapper_1 = new ExprParser.OptOExprWrapper(
          ioptexpr_1 as ExprParser.OptOExprBase
        );
      // Every variable is registered as an object variable. The numeric and string name and value
      // arrays stay empty, and each object slot starts as null.
      optexprwrapper_1.n_vars_names = new string[0];
      optexprwrapper_1.s_vars_names = new string[0];
      optexprwrapper_1.o_vars_names = ioptexpr_1.GetVarNames(
        (string[])null,
        (string[])null,
        (string[])null
      ).ToArray<string>();
      optexprwrapper_1.n_vars = new double[0];
      optexprwrapper_1.s_vars = new string[0];
      optexprwrapper_1.o_vars = PABCSystem.PABCSystem.ArrFill<object>(
        optexprwrapper_1.o_vars_names.Length,
        (object)null
      );
      // FixVarExprs must run after the name and value arrays exist, since it receives those same
      // array instances.
      ioptexpr_1 = ioptexpr_1.FixVarExprs(
        optexprwrapper_1.n_vars,
        optexprwrapper_1.s_vars,
        optexprwrapper_1.o_vars,
        optexprwrapper_1.n_vars_names,
        optexprwrapper_1.s_vars_names,
        optexprwrapper_1.o_vars_names
      );
      // GetCalc is enumerated twice, once for the type test and once to build the delegate.
      // Delegate.Combine returns null for an empty sequence, in which case MainCalcProc stays
      // null.
      optexprwrapper_1.MainCalcProc = ((Delegate.Combine(ioptexpr_1.GetCalc().Cast<
        Delegate
      >().ToArray<Delegate>()) as Action)
        is Action
          ? new ExprParser.CalcProcDelegate(
            (Delegate.Combine(ioptexpr_1.GetCalc().Cast<Delegate>().ToArray<Delegate>()) as Action).Invoke
          )
          : (ExprParser.CalcProcDelegate)null);
      return optexprwrapper_1;
    }

    /// <summary>
    /// Both this property and FuncTypeRegistry expose the same dictionary, so replacing it through
    /// either one affects lookups everywhere.
    /// </summary>
    internal static Dictionary<
      string,
      Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
    > FuncTypeMap
    {
      get => FuncTypes;
      set => FuncTypes = value;
    }

    internal static ExprParser.IOptFuncExpr CreateLengthFunc(ExprParser.OptExprBase[] a)
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_Length(
        optexprbase_1
      );
    }

    internal static ExprParser.IOptFuncExpr CreateNumFunc(ExprParser.OptExprBase[] a)
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_Num(optexprbase_1);
    }

    internal static ExprParser.IOptFuncExpr CreateOrdFunc(ExprParser.OptExprBase[] a)
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_Ord(optexprbase_1);
    }

    internal static ExprParser.IOptFuncExpr CreateDeflyNumFunc(
      ExprParser.OptExprBase[] a
    )
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_DeflyNum(
        optexprbase_1,
        (ActionWrapper)null
      );
    }

    internal static ExprParser.IOptFuncExpr CreateStrFunc(ExprParser.OptExprBase[] a)
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_Str(
        optexprbase_1
      );
    }

    internal static ExprParser.IOptFuncExpr CreateCutStrFunc(
      ExprParser.OptExprBase[] a
    )
    {
      ExprParser.OptExprBase[] optexprbase_1 =
        a;
      return (ExprParser.IOptFuncExpr)new OptFunc_CutStr(
        optexprbase_1
      );
    }

    internal static ExprParser.OptExprBase ConvertPositiveTerm(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      return GetOptExpr(expr_1) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertNegativeTerm(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      return GetOptExpr(expr_1) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertPositiveFactor(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      return GetOptExpr(expr_1) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertNegativeFactor(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      return GetOptExpr(expr_1) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptNExprBase ConvertPowBase(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      // Each power operand must be numeric. A string operand raises CannotPowStringException,
      // which carries no source expression.
      return ExprParser.OptExprBase.AsDefinitelyNumExpr(
        GetOptExpr(expr_1) as ExprParser.OptExprBase,
        new Action(OptConverter.temp_raise_exp1)
      );
    }

    internal static Dictionary<
      string,
      Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
    > FuncTypeRegistry
    {
      get => FuncTypes;
      set => FuncTypes = value;
    }

    internal static ExprParser.OptExprBase ConvertArgExpr(ExprParser.Expr a)
    {
      ExprParser.Expr expr_1 = a;
      return GetOptExpr(expr_1) as ExprParser.OptExprBase;
    }
  }
}
