/*
 * Turns parsed expression trees into optimized, evaluable nodes and defines the built-in functions
 * Length, Num, Ord, DeflyNum, Str and CutStr. OptConverter walks a parsed tree through GetOptExpr,
 * which dispatches on node type and recurses into operands, function arguments and the bounds of
 * "name[a..b]" cuts. Function calls are looked up by lowercase name in a shared factory table.
 * GetOptExprWrapper then binds all variables as object slots and combines every node's calculation
 * steps into one delegate. Each function node writes its own tag on save and evaluates after its
 * base class's steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ExprParser_implementation______
{
  /// <summary>
  /// Records operation spans in Coords, using the shared Counter for positions. Counter and Coords
  /// are not assigned by the constructor, so callers must set both before AddOperation.
  /// </summary>
  public class ExprCoordTracker
  {
    public IndexHolder Counter;
    public List<ExprCoord> Coords;
    public ExprCoord curr;

    public void ResetCurrent()
    {
      this.curr.Initialize();
    }

    /// <summary>
    /// Closes the open span just before the current counter value, stores it, advances the counter
    /// and opens a new span with the operator. For example, with Counter.Index = 5 the stored span
    /// ends at 4, the counter becomes 6, and the new span starts at 6 with Op = a.
    /// </summary>
    public void AddOperation(ArithOp a)
    {
      this.curr.Index2 = Counter.Index - 1;
      this.Coords.Add(this.curr);
      Counter.Index = Counter.Index + 1;
      this.curr.Index1 = Counter.Index;
      this.curr.Op = a;
    }

    public ExprCoordTracker() => this.ResetCurrent();
  }


  public sealed class OptFunc_Length : ExprParser.OptNFuncExpr
  {
    public void InitLength()
    {
    }

    /// <summary>
    /// Leaves argument checking to the base class's CheckParamsBase.
    /// </summary>
    public override void CheckParams()
    {
      CheckParamsBase();
    }

    /// <summary>
    /// A single string parameter.
    /// </summary>
    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(string);
      return a;
    }

    /// <summary>
    /// Only a string gives a result. Any other value, null included, throws with the actual type,
    /// or a null type for null.
    /// </summary>
    public void Calc()
    {
      var a = par[0].GetRes();
      if (a is string)
        res = (a as string).Length;
      else
      {
        throw new ExprParser.InvalidFuncParamTypesException(
          this,
          name,
          0,
          typeof(string),
          a?.GetType()
        );
      }
    }

    /// <summary>
    /// Exposes the base class's steps without this function's own Calc.
    /// </summary>
    public IEnumerable<Action> GetBaseLengthCalc() => base.GetCalc();

    /// <summary>
    /// Runs the base steps first, so Calc always comes last in the sequence.
    /// </summary>
    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    /// <summary>
    /// Writes tag 5 for a built-in function and 1 for Length, then the base data. Loading must read
    /// the same byte pair to choose this type.
    /// </summary>
    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)1);
      base.Save(bw);
    }

    /// <summary>
    /// Loading constructor: the base reads from the stream and receives the name and the shared
    /// number, string and object variable arrays.
    /// </summary>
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

    /// <summary>
    /// Builds a node from converted arguments and validates them at once, so a wrong argument list
    /// fails at construction.
    /// </summary>
    public OptFunc_Length(ExprParser.OptExprBase[] par)
    {
      this.InitLength();
      this.par = par;
      name = "Length";
      this.CheckParams();
    }

    /// <summary>
    /// Gives a fresh Length node over new arguments, with the count check run again.
    /// </summary>
    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      new OptFunc_Length(par);

    protected internal OptFunc_Length() => this.InitLength();
  }

  public sealed class OptFunc_Num : ExprParser.OptNFuncExpr
  {
    public void InitNum()
    {
    }

    /// <summary>
    /// Requires exactly one argument. Any type is allowed, because Calc handles numbers, null and
    /// strings.
    /// </summary>
    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          this,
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

    /// <summary>
    /// A double passes through unchanged and null becomes 0.0. Anything else is parsed as a float,
    /// and a failed parse throws with double as the expected type.
    /// </summary>
    public void Calc()
    {
      var a = par[0].GetRes();
      if (a is double)
        res = (double)a;
      else if (a == null)
        res = 0.0;
      else if (!PABCSystem.PABCSystem.TryStrToFloat(a as string, ref res))
      {
        throw new ExprParser.InvalidFuncParamTypesException(
          this,
          name,
          0,
          typeof(double),
          a?.GetType()
        );
      }
    }

    public IEnumerable<Action> GetBaseNumCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    /// <summary>
    /// Optimizes the argument and reuses this node when the argument is unchanged. A number-typed
    /// argument is returned by itself, since Num would not change it. A literal is evaluated now
    /// and becomes a number literal; for example, Num("2.5") becomes the literal 2.5 if the parse
    /// succeeds.
    /// </summary>
    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase arg =
        par[0].Optimize() as ExprParser.OptExprBase;
      OptFunc_Num func =
        (object)arg == (object)par[0]
          ? this
          : new OptFunc_Num(
            new ExprParser.OptExprBase[1]
            {
              arg
            }
          );
      if (func.par[0] is ExprParser.OptNExprBase)
        return func.par[0];
      else if (func.par[0] is ExprParser.IOptLiteralExpr)
      {
        func.Calc();
        return new ExprParser.OptNLiteralExpr(func.res);
      }
      else
        return func;
    }

    /// <summary>
    /// Tag 5 and function id 2.
    /// </summary>
    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)2);
      base.Save(bw);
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

    /// <summary>
    /// Validates the count immediately, so Num() or Num(a, b) throws here.
    /// </summary>
    public OptFunc_Num(ExprParser.OptExprBase[] par)
    {
      this.InitNum();
      this.par = par;
      name = "Num";
      this.CheckParams();
    }

    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      new OptFunc_Num(par);

    protected internal OptFunc_Num() => this.InitNum();
  }

  public sealed class OptFunc_Ord : ExprParser.OptNFuncExpr
  {
    public void InitOrd()
    {
    }

    public override void CheckParams()
    {
      CheckParamsBase();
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
      if (a is string b && b.Length == 1)
      {
        res = (double)b[0];
      }
      else
      {
        throw new ExprParser.InvalidFuncParamTypesException(
          this,
          name,
          0,
          typeof(string),
          a?.GetType()
        );
      }
    }

    public IEnumerable<Action> GetBaseOrdCalc() => base.GetCalc();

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
      new OptFunc_Ord(par);

    protected internal OptFunc_Ord() => this.InitOrd();
  }

  /// <summary>
  /// Forces its argument to a number. For string input it calls the replaceable ifnot callback
  /// instead of converting.
  /// </summary>
  public sealed class OptFunc_DeflyNum : ExprParser.OptNFuncExpr
  {
    /// <summary>
    /// Called when the argument is a string. By default it throws ExpectedNumValueException.
    /// </summary>
    internal Action ifnot;

    public void InitDeflyNum()
    {
      // Every constructor starts with the default callback, so a loaded node has one too.
      ifnot = this.DefaultIfNot;
    }

    /// <summary>
    /// After the count check, an argument whose type is known to be string triggers ifnot at once.
    /// With the default callback, a string-typed argument is therefore rejected during
    /// construction, not at evaluation.
    /// </summary>
    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          this,
          name,
          1,
          par.Length
        );
      if (par[0] is ExprParser.OptSExprBase)
        ifnot();
    }

    public override Type[] GetTps()
    {
      Type[] a = new Type[1];
      a[0] = typeof(object);
      return a;
    }

    /// <summary>
    /// A runtime string value goes to ifnot. Every other value is turned into a number by
    /// ObjToNumUnsafe.
    /// </summary>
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
      throw new ExprParser.ExpectedNumValueException(this);
    }

    /// <summary>
    /// When the optimized argument differs, builds a new node that keeps the current callback. A
    /// number-typed argument replaces the node, and a null literal folds to 0.0. Every other case
    /// keeps a DeflyNum node.
    /// </summary>
    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase arg =
        par[0].Optimize() as ExprParser.OptExprBase;
      OptFunc_DeflyNum func =
        (object)arg == (object)par[0]
          ? this
          : new OptFunc_DeflyNum(
            new ExprParser.OptExprBase[1]
            {
              arg
            },
            ifnot != null ? new ActionWrapper(ifnot) : null
          );
      this.CheckParams();
      if (func.par[0] is ExprParser.OptNExprBase)
        return func.par[0];
      else if (func.par[0] is ExprParser.OptNullLiteralExpr)
        return new ExprParser.OptNLiteralExpr(0.0);
      else
        return func;
    }

    public IEnumerable<Action> GetBaseDeflyNumCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    /// <summary>
    /// Tag 5 and function id 4. The callback is not written, so a loaded node gets the default from
    /// InitDeflyNum.
    /// </summary>
    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)4);
      base.Save(bw);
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

    /// <summary>
    /// A null wrapper falls back to DefaultIfNot. The callback is stored before CheckParams because
    /// CheckParams may invoke it.
    /// </summary>
    public OptFunc_DeflyNum(ExprParser.OptExprBase[] par, ActionWrapper ifnot)
    {
      this.InitDeflyNum();
      this.par = par;
      name = "DeflyNum";
      var callback = ifnot != null ? ifnot : new ActionWrapper(this.DefaultIfNot);
      this.ifnot = new Action(callback.Invoke);
      this.CheckParams();
    }

    /// <summary>
    /// Copies get the default throwing callback, not this node's callback.
    /// </summary>
    public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par) =>
      new OptFunc_DeflyNum(par, null);

    protected internal OptFunc_DeflyNum() => this.InitDeflyNum();
  }

  public sealed class OptFunc_Str : ExprParser.OptSFuncExpr
  {
    public void InitStr()
    {
    }

    /// <summary>
    /// Exactly one argument of any type, since ObjToStr converts whatever it gets.
    /// </summary>
    public override void CheckParams()
    {
      if (!(par.Length == 1))
        throw new ExprParser.InvalidFuncParamCountException(
          this,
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

    /// <summary>
    /// A string-typed argument replaces the node. A literal is converted to a string literal now.
    /// Anything else stays a Str node evaluated at run time.
    /// </summary>
    public override ExprParser.IOptExpr Optimize()
    {
      ExprParser.OptExprBase arg =
        par[0].Optimize() as ExprParser.OptExprBase;
      OptFunc_Str func =
        (object)arg == (object)par[0]
          ? this
          : new OptFunc_Str(
            new ExprParser.OptExprBase[1]
            {
              arg
            }
          );
      if (func.par[0] is ExprParser.OptSExprBase)
        return func.par[0];
      else if (func.par[0] is ExprParser.IOptLiteralExpr)
        return new ExprParser.OptSLiteralExpr(
          ExprParser.OptExprBase.ObjToStr(func.par[0].GetRes())
        );
      else
        return func;
    }

    public IEnumerable<Action> GetBaseStrCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    /// <summary>
    /// Tag 5 and function id 5.
    /// </summary>
    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)5);
      base.Save(bw);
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
      new OptFunc_Str(par);

    protected internal OptFunc_Str() => this.InitStr();
  }

  /// <summary>
  /// Takes a string and two bounds and returns the characters between the bounds, both ends
  /// included.
  /// </summary>
  public sealed class OptFunc_CutStr : ExprParser.OptSFuncExpr
  {
    public void InitCutStr()
    {
    }

    /// <summary>
    /// Argument checking is left to the base class's CheckParamsBase.
    /// </summary>
    public override void CheckParams()
    {
      CheckParamsBase();
    }

    /// <summary>
    /// The order matters: the string comes first, then the two numeric bounds.
    /// </summary>
    public override Type[] GetTps()
    {
      Type[] a = new Type[3];
      a[0] = typeof(string);
      a[1] = typeof(double);
      a[2] = typeof(double);
      return a;
    }

    /// <summary>
    /// Rejects NaN and infinite bounds before rounding them, since those cannot become integers.
    /// </summary>
    public void Calc()
    {
      var bound1 =
        ExprParser.OptExprBase.ObjToNum(par[1].GetRes());
      var bound2 =
        ExprParser.OptExprBase.ObjToNum(par[2].GetRes());
      if (
      double.IsNaN(bound1) || double.IsInfinity(bound1)
      )
        throw new ExprParser.CannotConvertToIntException(
          this,
          bound1
        );
      if (
      double.IsNaN(bound2) || double.IsInfinity(bound2)
      )
        throw new ExprParser.CannotConvertToIntException(
          this,
          bound2
        );
      // Adds 0.5, then BigInteger truncates toward zero. So 1.4 becomes 1 and 3.6 becomes 4, while
      // -0.7 becomes 0 and only bounds at or below -1.5 turn negative.
      var big1 = new BigInteger(bound1 + 0.5);
      var big2 = new BigInteger(bound2 + 0.5);
      // Bounds may be given in either order. After the swap, big1 is the smaller one.
      if (big2 < big1)
        PABCSystem.PABCSystem.Swap(ref big1, ref big2);
      res = ExprParser.OptExprBase.ObjToStr(par[0].GetRes());
      if (
      big1 < 0 || big2 < 0
      )
        throw new ExprParser.CutOutOfRangeException(
          this,
          res,
          big1,
          big2
        );
      // Bounds are zero-based indexes, and a bound equal to the length is out of range. An empty
      // string therefore always throws.
      if (
      big1 >= res.Length || big2 >= res.Length
      )
        throw new ExprParser.CutOutOfRangeException(
          this,
          res,
          big1,
          big2
        );
      var i1 = (int)big1;
      var i2 = (int)big2;
      // Inclusive range: "hello" with bounds 1 and 3 gives Substring(1, 3) = "ell".
      res = res.Substring(i1, i2 - i1 + 1);
    }

    public IEnumerable<Action> GetBaseCutStrCalc() => base.GetCalc();

    public override IEnumerable<Action> GetCalc()
    {
      foreach (var n in base.GetCalc())
        yield return n;
      yield return Calc;
    }

    /// <summary>
    /// Tag 5 and function id 6.
    /// </summary>
    public override void Save(BinaryWriter bw)
    {
      bw.Write((byte)5);
      bw.Write((byte)6);
      base.Save(bw);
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
      new OptFunc_CutStr(par);

    protected internal OptFunc_CutStr() => this.InitCutStr();
  }

  /// <summary>
  /// Classifies variable names through two sets. The sets are stored by reference, so later changes
  /// made by the caller show up here.
  /// </summary>
  public class VarNameFilter
  {
    public HashSet<string> StringVarNames;
    public HashSet<string> NumVarNames;

    public void InitFilter()
    {
    }

    public VarNameFilter(HashSet<string> _svn, HashSet<string> _nvn)
    {
      this.InitFilter();
      this.StringVarNames = _svn;
      this.NumVarNames = _nvn;
    }

    public bool IsStringVar(string a)
    {
      return StringVarNames.Contains(a);
    }

    public bool IsNumVar(string a)
    {
      return NumVarNames.Contains(a);
    }

    protected internal VarNameFilter() => this.InitFilter();
  }

  /// <summary>
  /// Like VarNameFilter, with an extra set for object-typed variable names.
  /// </summary>
  public class ThreeWayVarNameFilter
  {
    public HashSet<string> StringVarNames;
    public HashSet<string> ObjectVarNames;
    public HashSet<string> NumVarNames;

    public void InitFilter()
    {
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
      return StringVarNames.Contains(a);
    }

    public bool IsObjectVar(string a)
    {
      return ObjectVarNames.Contains(a);
    }

    /// <summary>
    /// Checks the same set as IsObjectVar and gives the same answer.
    /// </summary>
    public bool HasObjectVar(string a)
    {
      return ObjectVarNames.Contains(a);
    }

    public bool IsNumVar(string a)
    {
      return NumVarNames.Contains(a);
    }

    protected internal ThreeWayVarNameFilter() => this.InitFilter();
  }

  /// <summary>
  /// Converts parsed expression nodes into optimized nodes and keeps the function factory table.
  /// </summary>
  public static class OptConverter
  {
    /// <summary>
    /// Maps lowercase function names to factories. Both FuncTypeMap and FuncTypeRegistry read and
    /// replace this one dictionary.
    /// </summary>
    internal static Dictionary<
      string,
      Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
    > FuncTypes;

    public static void InitConverter()
    {
    }

    /// <summary>
    /// Registers each built-in function under its lowercase name. Add throws on a duplicate key, so
    /// each name can appear only once.
    /// </summary>
    static OptConverter()
    {
      FuncTypes = new Dictionary<
        string,
        Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>
      >();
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
    }

    internal static ExprParser.OptNLiteralExpr GetOptLiteralExpr(
      ExprParser.NLiteralExpr e
    ) => new ExprParser.OptNLiteralExpr(e.val);

    internal static ExprParser.OptSLiteralExpr GetOptLiteralExpr(
      ExprParser.SLiteralExpr e
    ) => new ExprParser.OptSLiteralExpr(e.val);

    /// <summary>
    /// Builds an object-typed sum. Positive terms and Negative terms are converted separately,
    /// keeping their order.
    /// </summary>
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
      return a;
    }

    /// <summary>
    /// Builds an object-typed product in the same way, with factors split into Positive and
    /// Negative lists.
    /// </summary>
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
      return a;
    }

    /// <summary>
    /// Used as the callback when a power base turns out to be a string. The exception has no node
    /// attached.
    /// </summary>
    internal static void RaiseCannotPowString()
    {
      throw new ExprParser.CannotPowStringException(null);
    }

    /// <summary>
    /// Any negative exponent part is rejected. Each positive part must be numeric, through
    /// ConvertPowBase.
    /// </summary>
    internal static ExprParser.IOptPowExpr GetOptPowExpr(ExprParser.PowExpr e)
    {
      if (e.Negative.Any<ExprParser.Expr>())
        throw new ExprParser.UnexpectedNegativePow(e);
      ExprParser.OptNPowExpr a =
        new ExprParser.OptNPowExpr();
      a.Positive = e.Positive.ConvertAll<ExprParser.OptNExprBase>(
        new Converter<ExprParser.Expr, ExprParser.OptNExprBase>(
          OptConverter.ConvertPowBase
        )
      );
      return a;
    }

    /// <summary>
    /// Lowercases the name before the lookup, so "LENGTH" and "length" reach the same factory.
    /// Arguments are converted first, and the factory then validates them.
    /// </summary>
    internal static ExprParser.IOptFuncExpr GetOptFuncExpr(
      ExprParser.FuncExpr e
    )
    {
      var name = e.name.ToLower();
      if (FuncTypes.ContainsKey(name))
      {
        var create = FuncTypes[name];
        var args =
          PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll<ExprParser.Expr, ExprParser.OptExprBase>(
            e.Arguments,
            new Func<ExprParser.Expr, ExprParser.OptExprBase>(OptConverter.ConvertArgExpr)
          );
        return create(args);
      }
      else
        throw new ExprParser.UnknownFunctionNameException(
          e,
          e.name
        );
    }

    /// <summary>
    /// The words null, nan and inf, in any letter case, become literals rather than variables.
    /// </summary>
    internal static ExprParser.IOptExpr GetOptVarExpr(ExprParser.VarExpr e)
    {
      if (e.name.ToLower() == "null")
        return new ExprParser.OptNullLiteralExpr();
      else if (e.name.ToLower() == "nan")
        return new ExprParser.OptNLiteralExpr(
          double.NaN
        );
      else if (e.name.ToLower() == "inf")
        return new ExprParser.OptNLiteralExpr(
          double.PositiveInfinity
        );
      else
      {
        ExprParser.UnOptVarExpr a3 =
          new ExprParser.UnOptVarExpr(e.name);
        ExprParser.IOptExpr a = a3;
        // Only an index holding ".." becomes a CutStr. Other bracketed names stay variables that
        // keep their full text, brackets included.
        if (e.name.Contains("["))
        {
          // The arithmetic below treats the returned positions as one-based. For "s[1..3]" this
          // gives i1 = 2 and i2 = 7, which equals the length, so the range is "1..3" and the base
          // name is "s".
          var i1 = ExprParser_implementation______.FindNext(e.name, 1, '[');
          var i2 = ExprParser_implementation______.FindNext(e.name, i1 + 1, ']');
          if (!(i2 == e.name.Length))
            throw new ExprParser.InvalidVarException(
              e.name,
              "Invalid use of indexing"
            );
          var range = e.name.Substring(i1, i2 - i1 - 1);
          if (range.Contains(".."))
          {
            // Exactly two parts are required, so "s[1..2..3]" or "s[..]" variants that split
            // differently are rejected.
            var bounds = ExprParser_implementation______.SmartSplit(range, "..", -1);
            if (!(bounds.Length == 2))
              throw new ExprParser.InvalidVarException(
                e.name,
                "Invalid use of string cuting"
              );
            // Cuts the variable name back to the text before '['. Each bound is parsed from its
            // text and converted recursively.
            a3.name = a3.name.Remove(i1 - 1);
            a = new OptFunc_CutStr(
              new ExprParser.OptExprBase[3]
              {
                a3,
                GetOptExpr(
                  ExprParser.Expr.FromString(
                    bounds[0]
                  )
                ) as ExprParser.OptExprBase,
                GetOptExpr(
                  ExprParser.Expr.FromString(
                    bounds[1]
                  )
                ) as ExprParser.OptExprBase
              }
            );
          }
        }
        // Catches names such as "[1..2]" that are empty after the bracket is cut off.
        if (a3.name.Length == 0)
          throw new ExprParser.InvalidVarException(
            e.name,
            "Var name can't be empty"
          );
        return a;
      }
    }

    /// <summary>
    /// Dispatches on the concrete parsed type. Any other type, or null, throws with the type, which
    /// is null for a null node.
    /// </summary>
    internal static ExprParser.IOptExpr GetOptExpr(ExprParser.Expr e)
    {
      if (e is ExprParser.NLiteralExpr nliteralexpr)
        return GetOptLiteralExpr(nliteralexpr);

      if (e is ExprParser.SLiteralExpr sliteralexpr)
        return GetOptLiteralExpr(sliteralexpr);

      if (e is ExprParser.PlusExpr plusexpr)
        return GetOptPlusExpr(plusexpr);

      if (e is ExprParser.MltExpr mltexpr)
        return GetOptMltExpr(mltexpr);

      if (e is ExprParser.PowExpr powexpr)
        return GetOptPowExpr(powexpr);

      if (e is ExprParser.FuncExpr funcexpr)
        return GetOptFuncExpr(funcexpr);

      if (e is ExprParser.VarExpr varexpr)
        return GetOptVarExpr(varexpr);

      throw new ExprParser.UnexpectedExprTypeException(
        e,
        e != null ? e.GetType() : null
      );
    }

    /// <summary>
    /// Optional conv rewrites the converted tree before wrapping. The wrapper type follows the
    /// result's type, and anything neither number- nor string-typed is wrapped as an object
    /// expression.
    /// </summary>
    internal static ExprParser.OptExprWrapper GetOptExprWrapper(
      ExprParser.Expr e,
      Func<ExprParser.OptExprBase, ExprParser.OptExprBase> conv
    )
    {
      ExprParser.OptExprWrapper wrapper = null;
      var expr = GetOptExpr(e);
      if (conv != null)
        expr = conv(expr as ExprParser.OptExprBase);
      if (expr is ExprParser.OptNExprBase)
        wrapper = new ExprParser.OptNExprWrapper(
          expr as ExprParser.OptNExprBase
        );
      else if (expr is ExprParser.OptSExprBase)
        wrapper = new ExprParser.OptSExprWrapper(
          expr as ExprParser.OptSExprBase
        );
      else
        wrapper = new ExprParser.OptOExprWrapper(
          expr as ExprParser.OptOExprBase
        );
      // All variables are bound as object slots. The number and string tables stay empty, and each
      // object slot starts as null.
      wrapper.n_vars_names = new string[0];
      wrapper.s_vars_names = new string[0];
      wrapper.o_vars_names = expr.GetVarNames(
        null,
        null,
        null
      ).ToArray<string>();
      wrapper.n_vars = new double[0];
      wrapper.s_vars = new string[0];
      wrapper.o_vars = PABCSystem.PABCSystem.ArrFill<object>(
        wrapper.o_vars_names.Length,
        null
      );
      // FixVarExprs may return a different tree bound to these arrays, so the result replaces
      // expr.
      expr = expr.FixVarExprs(
        wrapper.n_vars,
        wrapper.s_vars,
        wrapper.o_vars,
        wrapper.n_vars_names,
        wrapper.s_vars_names,
        wrapper.o_vars_names
      );
      // Combines all calculation steps, in order, into one multicast delegate. If there are no
      // steps, Combine yields null and MainCalcProc stays null.
      wrapper.MainCalcProc = ((Delegate.Combine(expr.GetCalc().Cast<
        Delegate
      >().ToArray<Delegate>()) as Action)
        is Action
          ? new ExprParser.CalcProcDelegate(
            (Delegate.Combine(expr.GetCalc().Cast<Delegate>().ToArray<Delegate>()) as Action).Invoke
          )
          : (ExprParser.CalcProcDelegate)null);
      return wrapper;
    }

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
      return new OptFunc_Length(
        a
      );
    }

    internal static ExprParser.IOptFuncExpr CreateNumFunc(ExprParser.OptExprBase[] a)
    {
      return new OptFunc_Num(a);
    }

    internal static ExprParser.IOptFuncExpr CreateOrdFunc(ExprParser.OptExprBase[] a)
    {
      return new OptFunc_Ord(a);
    }

    internal static ExprParser.IOptFuncExpr CreateDeflyNumFunc(
      ExprParser.OptExprBase[] a
    )
    {
      return new OptFunc_DeflyNum(
        a,
        null
      );
    }

    internal static ExprParser.IOptFuncExpr CreateStrFunc(ExprParser.OptExprBase[] a)
    {
      return new OptFunc_Str(
        a
      );
    }

    internal static ExprParser.IOptFuncExpr CreateCutStrFunc(
      ExprParser.OptExprBase[] a
    )
    {
      return new OptFunc_CutStr(
        a
      );
    }

    internal static ExprParser.OptExprBase ConvertPositiveTerm(ExprParser.Expr a)
    {
      return GetOptExpr(a) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertNegativeTerm(ExprParser.Expr a)
    {
      return GetOptExpr(a) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertPositiveFactor(ExprParser.Expr a)
    {
      return GetOptExpr(a) as ExprParser.OptExprBase;
    }

    internal static ExprParser.OptExprBase ConvertNegativeFactor(ExprParser.Expr a)
    {
      return GetOptExpr(a) as ExprParser.OptExprBase;
    }

    /// <summary>
    /// Forces a power base to be numeric. A string base triggers RaiseCannotPowString.
    /// </summary>
    internal static ExprParser.OptNExprBase ConvertPowBase(ExprParser.Expr a)
    {
      return ExprParser.OptExprBase.AsDefinitelyNumExpr(
        GetOptExpr(a) as ExprParser.OptExprBase,
        new Action(OptConverter.RaiseCannotPowString)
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
      return GetOptExpr(a) as ExprParser.OptExprBase;
    }
  }
}
