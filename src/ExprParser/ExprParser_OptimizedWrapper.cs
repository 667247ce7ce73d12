/*
 * Holds a compiled expression tree together with the slot arrays its variable nodes read and the
 * names that map each position to a variable. Calc fills the slots from dictionaries through
 * StartCalc, runs MainCalcProc, and then reads the root's result. MainCalcProc is one delegate
 * combining every action the tree reports from GetCalc. Optimize, FinalOptimize and ReplaceVar
 * share one pipeline: unfix the tree back to names, deduce each name's kind, allocate fresh slot
 * arrays sized to those counts, fix names to the new slots, optimize, then rebuild the delegate.
 * Because the wrapper and its nodes share the arrays by reference, the names, arrays and delegate
 * must always be replaced together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser_implementation______;
using System.IO;
using ex = ExprParser;

namespace ExprParser
{
	public abstract class OptExprWrapper
	{
        public void InitWrapper()
        {
        }
		/// <summary>
		/// Slot i holds the value named by n_vars_names[i]. The string and object arrays pair with
		/// their name arrays the same way.
		/// </summary>
		public double[] n_vars;
		
		public string[] s_vars;
		
		public object[] o_vars;
		
		public string[] n_vars_names;
		
		public string[] s_vars_names;
		
		public string[] o_vars_names;
		
		/// <summary>
		/// Null when the tree reports no calc actions, since Delegate.Combine of an empty array
		/// returns null. In that case StartCalc only fills the slots.
		/// </summary>
		public CalcProcDelegate MainCalcProc;
		
		public abstract OptExprBase GetMain();
		
		public abstract void SetMain(OptExprBase Main);
		
		public abstract object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars);
		
		/// <summary>
		/// nvn and svn are the caller's numeric and string name hints. A name that is numeric here
		/// but hinted as a string, or the reverse, throws. The current name arrays seed
		/// DeduseVarsTypes, so each plain variable keeps its present kind. The result is either
		/// this or a new wrapper whose kind matches the optimized root.
		/// </summary>
		public OptExprWrapper Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
		    OptExprWrapper res;
		    var o = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
		    var cs = new VarNameFilter(svn, nvn);
		    if (n_vars_names.Any(cs.IsStringVar)) throw new ConflictingExprTypesException(typeof(double), typeof(string));
		    if (s_vars_names.Any(cs.IsNumVar)) throw new ConflictingExprTypesException(typeof(string), typeof(double));
		    var CalculatedN_VarsNames = new HashSet<string>();
		    var CalculatedS_VarsNames = new HashSet<string>();
		    var CalculatedO_VarsNames = new HashSet<string>();
		    o.DeduseVarsTypes(new HashSet<string>(n_vars_names), new HashSet<string>(s_vars_names), new HashSet<string>(o_vars_names), cs.NumVarNames, cs.StringVarNames, new HashSet<string>(), CalculatedN_VarsNames, CalculatedS_VarsNames, CalculatedO_VarsNames, true, true);
		    // The new slots start at 0.0, an empty string or null until StartCalc writes them. The
		    // old arrays stay with the old tree.
		    var n_vars = PABCSystem.PABCSystem.ArrFill<double>(CalculatedN_VarsNames.Count, 0.0);
		    var s_vars = PABCSystem.PABCSystem.ArrFill<string>(CalculatedS_VarsNames.Count, "");
		    var o_vars = PABCSystem.PABCSystem.ArrFill<object>(CalculatedO_VarsNames.Count, null);
		    var o_n_vars_names = CalculatedN_VarsNames.ToArray();
		    var o_s_vars_names = CalculatedS_VarsNames.ToArray();
		    var o_o_vars_names = CalculatedO_VarsNames.ToArray();
		    // Must come after DeduseVarsTypes, because slot ids are positions in the name arrays
		    // that call produced.
		    o = o.FixVarExprs(n_vars, s_vars, o_vars, o_n_vars_names, o_s_vars_names,o_o_vars_names);
		    o = o.Optimize();
		    // Compares references. When the root is unchanged, this wrapper is reused and its
		    // arrays are replaced below.
		    if (o==GetMain())
		    {
		    	res = this;
		    }
		    else
		    if (o is OptNExprBase)
		    {
		    	res = new OptNExprWrapper((OptNExprBase)(o));
		    }
		    else
		    if (o is OptSExprBase)
		    {
		    	res = new OptSExprWrapper((OptSExprBase)(o));
		    }
		    else
		    {
		    	// Any root that is neither numeric nor string is wrapped as an object.
		    	res = new OptOExprWrapper(o as OptOExprBase);
		    }
		    res.n_vars_names = o_n_vars_names;
		    res.s_vars_names = o_s_vars_names;
		    res.o_vars_names = o_o_vars_names;
		    res.n_vars = n_vars;
		    res.s_vars = s_vars;
		    res.o_vars = o_vars;
		    o.ClampLists();
		    // The actions run in the order GetCalc yields them. The combined Action is re-wrapped
		    // as a CalcProcDelegate.
		    res.MainCalcProc = Delegate.Combine(o.GetCalc().Cast<Delegate>().ToArray()) is Action a ? new CalcProcDelegate(a.Invoke) : null;
		    return res;
		}
		
		/// <summary>
		/// Unlike Optimize, kinds are seeded from the caller's three hint sets rather than from the
		/// current names. FinalFixVarExprs then turns any variable left without a kind into a null
		/// literal. For example, with nvn = {x} and a tree that uses x and a plain variable y, y
		/// gets no slot and evaluates to null.
		/// </summary>
		public OptExprWrapper FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
		    OptExprWrapper res;
		    var o = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
		    var cs = new ThreeWayVarNameFilter(svn, ovn, nvn);
		    if (n_vars_names.Any(cs.IsStringVar)) throw new ConflictingExprTypesException(typeof(double), typeof(string));
		    if (n_vars_names.Any(cs.HasObjectVar)) throw new ConflictingExprTypesException(typeof(double), typeof(object));
		    if (s_vars_names.Any(cs.IsNumVar)) throw new ConflictingExprTypesException(typeof(string), typeof(double));
		    if (s_vars_names.Any(cs.IsObjectVar)) throw new ConflictingExprTypesException(typeof(string), typeof(object));
		    var CalculatedN_VarsNames = new HashSet<string>();
		    var CalculatedS_VarsNames = new HashSet<string>();
		    var CalculatedO_VarsNames = new HashSet<string>();
		    o.DeduseVarsTypes(new HashSet<string>(cs.NumVarNames), new HashSet<string>(cs.StringVarNames), new HashSet<string>(cs.ObjectVarNames), cs.NumVarNames, cs.StringVarNames, cs.ObjectVarNames, CalculatedN_VarsNames, CalculatedS_VarsNames, CalculatedO_VarsNames, true, true);
		    var n_vars = PABCSystem.PABCSystem.ArrFill<double>(CalculatedN_VarsNames.Count, 0.0);
		    var s_vars = PABCSystem.PABCSystem.ArrFill<string>(CalculatedS_VarsNames.Count, "");
		    var o_vars = PABCSystem.PABCSystem.ArrFill<object>(CalculatedO_VarsNames.Count, null);
		    var o_n_vars_names = CalculatedN_VarsNames.ToArray();
		    var o_s_vars_names = CalculatedS_VarsNames.ToArray();
		    var o_o_vars_names = CalculatedO_VarsNames.ToArray();
		    o = o.FinalFixVarExprs(n_vars, s_vars, o_vars, o_n_vars_names, o_s_vars_names,o_o_vars_names);
		    o = o.Optimize();
		    if (o==GetMain())
		    {
		    	res = this;
		    }
		    else
		    if (o is OptNExprBase)
		    {
		    	res = new OptNExprWrapper((OptNExprBase)(o));
		    }
		    else
		    if (o is OptSExprBase)
		    {
		    	res = new OptSExprWrapper((OptSExprBase)(o));
		    }
		    else
		    {
		    	res = new OptOExprWrapper(o as OptOExprBase);
		    }
		    res.n_vars_names = o_n_vars_names;
		    res.s_vars_names = o_s_vars_names;
		    res.o_vars_names = o_o_vars_names;
		    res.n_vars = n_vars;
		    res.s_vars = s_vars;
		    res.o_vars = o_vars;
		    res.MainCalcProc = Delegate.Combine(o.GetCalc().Cast<Delegate>().ToArray()) is Action a ? new CalcProcDelegate(a.Invoke) : null;
		    return res;
		}
		
		/// <summary>
		/// Substitutes oe for vn in place and returns this. oe holds names, not slots (an unfixed
		/// tree): types are deduced after the substitution, and oe's names start untyped, so they
		/// get slots here too.
		/// </summary>
		public OptExprWrapper ReplaceVar(string vn, OptExprBase oe)
        {
			OptExprWrapper res;
		    var o = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
		    o = o.ReplaceVar(vn, oe);
		    var un_VarsNames = new HashSet<string>();
		    var us_VarsNames = new HashSet<string>();
		    var uo_VarsNames = new HashSet<string>();
		    // oe's names are seeded as object names next to the current ones, so they get slots.
		    // GetVarNames receives nulls, which the name-only leaves ignore.
		    o.DeduseVarsTypes(new HashSet<string>(n_vars_names), new HashSet<string>(s_vars_names), new HashSet<string>(o_vars_names.Concat(oe.GetVarNames(null, null, null))), new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), un_VarsNames, us_VarsNames, uo_VarsNames, true, true);
		    var n_vars = PABCSystem.PABCSystem.ArrFill<double>(un_VarsNames.Count, 0.0);
		    var s_vars = PABCSystem.PABCSystem.ArrFill<string>(us_VarsNames.Count, "");
		    var o_vars = PABCSystem.PABCSystem.ArrFill<object>(uo_VarsNames.Count, null);
		    var o_n_vars_names = un_VarsNames.ToArray();
		    var o_s_vars_names = us_VarsNames.ToArray();
		    var o_o_vars_names = uo_VarsNames.ToArray();
		    o = o.FixVarExprs(n_vars, s_vars, o_vars, o_n_vars_names, o_s_vars_names,o_o_vars_names);
		    o = o.Optimize();
		    // Always mutates and returns this. SetMain casts, so on a number or string wrapper the
		    // optimized root must keep that kind, or the cast throws.
		    res = this;
		    this.SetMain(o as OptExprBase);
		    res.n_vars_names = o_n_vars_names;
		    res.s_vars_names = o_s_vars_names;
		    res.o_vars_names = o_o_vars_names;
		    res.n_vars = n_vars;
		    res.s_vars = s_vars;
		    res.o_vars = o_vars;
		    o.ClampLists();
		    res.MainCalcProc = Delegate.Combine(o.GetCalc().Cast<Delegate>().ToArray()) is Action a ? new CalcProcDelegate(a.Invoke) : null;
		    return res;
		}
		
		/// <summary>
		/// Checks only the current name arrays, so names dropped by the last optimization no longer
		/// count.
		/// </summary>
		public bool DoesUseVar(string vn)
		{
			return n_vars_names.Contains(vn) || s_vars_names.Contains(vn) || o_vars_names.Contains(vn);
		}
		
		/// <summary>
		/// Copies values into the slots by position, then runs the combined delegate. A missing
		/// name gets 0.0, an empty string or null. An object slot takes the numeric dictionary's
		/// value first: if both dictionaries hold "v", object slot "v" gets the double. Each
		/// dictionary must be non-null whenever a name array that consults it is non-empty.
		/// </summary>
		protected internal void StartCalc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
		    var l1 = this.n_vars_names.Length-1;
		    for (var i=0; i<=l1; i+=1)
		    {
		    	var name = this.n_vars_names[i];
		    	if (n_vars.ContainsKey(name))
		    	this.n_vars[i] = n_vars[name];
		    	else
		    	this.n_vars[i] = 0.0;
		    }
		    var l2 = this.s_vars_names.Length-1;
		    for (var i=0; i<=l2; i+=1)
		    {
		    	var name = this.s_vars_names[i];
		    	if (s_vars.ContainsKey(name))
		    	this.s_vars[i] = s_vars[name];
		    	else
		    	this.s_vars[i] = "";
		    }
		    var l3 = this.o_vars_names.Length-1;
		    for (var i=0; i<=l3; i+=1)
		    {
		    	var name = this.o_vars_names[i];
		    	if (n_vars.ContainsKey(name))
		    	o_vars[i] = n_vars[name];
		    	else
		    	if (s_vars.ContainsKey(name))
		    	o_vars[i] = s_vars[name];
		    	else
		    	o_vars[i] = null;
		    }
		    if (MainCalcProc != null) this.MainCalcProc();
		}
		
		public static OptExprWrapper FromExpr(Expr e, Func<ex.OptExprBase, ex.OptExprBase> conv) { return  OptConverter.GetOptExprWrapper(e, conv); }
		
		/// <summary>
		/// Writes three count-prefixed name lists (number, string, object), then the root tree.
		/// Slot values are not written.
		/// </summary>
		public void Save(BinaryWriter bw)
        {
		    bw.Write(this.n_vars_names.Length); foreach (var x in this.n_vars_names) bw.Write(x);
		    bw.Write(this.s_vars_names.Length); foreach (var x in this.s_vars_names) bw.Write(x);
		    bw.Write(this.o_vars_names.Length); foreach (var x in this.o_vars_names) bw.Write(x);
		    GetMain().Save(bw);
		}
		
		/// <summary>
		/// Allocates arrays sized to the stored name counts and hands them to OptExprBase.Load, so
		/// the loaded variable nodes read the same arrays this wrapper fills. The wrapper's kind
		/// follows the loaded root's type.
		/// </summary>
		public static OptExprWrapper Load(BinaryReader br)
        {
		    OptExprWrapper res;
		    var nvn = PABCSystem.PABCSystem.ArrFill<string>(br.ReadInt32(), "");
		    for (var i = 0; i <= nvn.Length - 1; i += 1) nvn[i] = br.ReadString();
		    var svn = PABCSystem.PABCSystem.ArrFill<string>(br.ReadInt32(), "");
		    for (var i = 0; i <= svn.Length - 1; i += 1) svn[i] = br.ReadString();
		    var ovn = PABCSystem.PABCSystem.ArrFill<string>(br.ReadInt32(), "");
		    for (var i = 0; i <= ovn.Length - 1; i += 1) ovn[i] = br.ReadString();
		    var nv = PABCSystem.PABCSystem.ArrFill<double>(nvn.Length, 0.0);
		    var sv = PABCSystem.PABCSystem.ArrFill<string>(svn.Length, "");
		    var ov = PABCSystem.PABCSystem.ArrFill<object>(ovn.Length, null);
		    var o = OptExprBase.Load(br, nv, sv, ov);
		    if (o is OptNExprBase)
		    {
		    	res = new OptNExprWrapper((OptNExprBase)(o));
		    }
		    else
		    if (o is OptSExprBase)
		    {
		    	res = new OptSExprWrapper((OptSExprBase)(o));
		    }
		    else
		    {
		    	res = new OptOExprWrapper(o as OptOExprBase);
		    }
		    res.n_vars_names = nvn;
		    res.s_vars_names = svn;
		    res.o_vars_names = ovn;
		    res.n_vars = nv;
		    res.s_vars = sv;
		    res.o_vars = ov;
		    res.MainCalcProc = Delegate.Combine(o.GetCalc().Cast<Delegate>().ToArray()) is Action a ? new CalcProcDelegate(a.Invoke) : null;
		    return res;
		}
		
		public override string ToString()
        {
		    var res="";
		    res=GetMain().ToString(n_vars_names,s_vars_names,o_vars_names);
		    return res;
		}
		
		public string DebugStr=>this.ToString();
		
		public OptExprWrapper()
		{
			InitWrapper();
		}
	}
	
	public sealed class OptNExprWrapper:OptExprWrapper
	{
        public void InitNumWrapper()
        {
        }
		public OptNExprBase Main;
		
		public override OptExprBase GetMain() { return  Main; }
		
		public override void SetMain(OptExprBase Main) { {  this.Main = (OptNExprBase)(Main); } }
		
		/// <summary>
		/// Main.res is read after StartCalc has run the delegate, so it reflects the values just
		/// supplied.
		/// </summary>
		public double CalcN(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
		    StartCalc(n_vars, s_vars);
		    return Main.res;
		}
		
		public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars) { return  CalcN(n_vars, s_vars); }
		
		public OptNExprWrapper(OptNExprBase Main) : this()
        {
			this.Main = Main;
		}
		
		protected internal OptNExprWrapper()
		{
			InitNumWrapper();
		}
	}
	
	public sealed class OptSExprWrapper:OptExprWrapper
	{
        public void InitStrWrapper()
        {
        }
		public OptSExprBase Main;
		
		public override OptExprBase GetMain() { return  Main; }
		
		public override void SetMain(OptExprBase Main) { {  this.Main = (OptSExprBase)(Main); } }
		
		public string CalcS(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
		    var res="";
		    StartCalc(n_vars, s_vars);
		    res = Main.res;
		    return res;
		}
		
		public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars) { return  CalcS(n_vars, s_vars); }
		
		public OptSExprWrapper(OptSExprBase Main) : this()
        {
			this.Main = Main;
		}
		
		protected internal OptSExprWrapper()
		{
			InitStrWrapper();
		}
	}
	
	public sealed class OptOExprWrapper:OptExprWrapper
	{
        public void InitObjWrapper()
        {
        }
		/// <summary>
		/// Typed as OptExprBase, so SetMain accepts a root of any kind. Calc reads the result
		/// through GetRes.
		/// </summary>
		public OptExprBase Main;
		
		public override OptExprBase GetMain() { return  Main; }
		
		public override void SetMain(OptExprBase Main) { {  this.Main = Main; } }
		
		public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
		    StartCalc(n_vars, s_vars);
		    return Main.GetRes();
		}
		
		public OptOExprWrapper(OptOExprBase Main) : this()
        {
			this.Main = Main;
		}
		
		protected internal OptOExprWrapper()
		{
			InitObjWrapper();
		}
	}
}
