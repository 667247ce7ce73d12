/*
 * Defines nodes of an optimizable expression tree: number, string and null literals, and an n-ary
 * numeric sum. It also defines small helper objects that hold a transform function, name arrays or
 * nine type sets, so their methods can be passed as delegates to ConvertAll, SelectMany and
 * ExecuteOnEverySubExpr. The sum node rewrites its children, flattens nested sums, drops zero
 * literals and folds the remaining literals into one. GetCalc emits the children's evaluation
 * steps before the sum's own Calc. Save and the BinaryReader constructor use the same layout: tag
 * bytes, then counts and children.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.IO;
using PABCSystem_implementation______;


namespace ExprParser
{
/// <summary>
/// Keeps references to the nine caller-owned sets, not copies, so anything DeduseVarsTypes adds to
/// them is visible to the caller. DeduceAll passes both trailing flags as true, so the expression
/// it visits may be used as either a number or a string.
/// </summary>
public class TypeDeducer
{
public HashSet<string> AllNumericVars;
public HashSet<string> AllStringVars;
public HashSet<string> AllObjectVars;
public HashSet<string> GlobalNumericVars;
public HashSet<string> GlobalStringVars;
public HashSet<string> GlobalObjectVars;
public HashSet<string> LocalNumericVars;
public HashSet<string> LocalStringVars;
public HashSet<string> LocalObjectVars;

public void InitTypeDeducer()
{
}

public TypeDeducer(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn)
{
InitTypeDeducer();
AllNumericVars = _anvn;
AllStringVars = _asvn;
AllObjectVars = _aovn;
GlobalNumericVars = _gnvn;
GlobalStringVars = _gsvn;
GlobalObjectVars = _govn;
LocalNumericVars = _lnvn;
LocalStringVars = _lsvn;
LocalObjectVars = _lovn;
}

public void DeduceAll(IOptExpr a)
{
a.DeduseVarsTypes(AllNumericVars, AllStringVars, AllObjectVars, GlobalNumericVars, GlobalStringVars, GlobalObjectVars, LocalNumericVars, LocalStringVars, LocalObjectVars, true, true);
}

protected internal TypeDeducer()
{InitTypeDeducer();}
}

/// <summary>
/// Base for nodes whose result is an untyped object: GetRes hands back the res field as it is, and
/// GetResType reports object whatever res holds.
/// </summary>
public abstract class OptOExprBase: OptExprBase
{
public object res;

public void InitOExprBase()
{
}

public override object GetRes()
{
return res;
}

public override Type GetResType()
{
return typeof(object);
}

public OptOExprBase()
{InitOExprBase();}
}

public sealed class OptNLiteralExpr: OptNExprBase, IOptLiteralExpr
{

public void InitNumLiteral()
{
}

public OptNLiteralExpr(double val)
{
InitNumLiteral();
res = val;
}

/// <summary>
/// Writes two tag bytes before the double payload. The first byte is 1 for all three literal kinds
/// here, and the second byte (1, 2 or 3) tells them apart.
/// </summary>
public override void Save(System.IO.BinaryWriter bw)
{
bw.Write((Byte)1);
bw.Write((Byte)1);
bw.Write(res);
}

public override string ToString(string[] nvn, string[] svn, string[] ovn)
{
var s = "";
s = res.ToString(OptExprBase.OptNumberFormat);
return s;
}

protected internal OptNLiteralExpr()
{InitNumLiteral();}
}

public sealed class OptSLiteralExpr: OptSExprBase, IOptLiteralExpr
{

public void InitStrLiteral()
{
}

public OptSLiteralExpr(string val)
{
InitStrLiteral();
res = val;
}

public override void Save(System.IO.BinaryWriter bw)
{
bw.Write((Byte)1);
bw.Write((Byte)2);
// BinaryWriter.Write(string) stores a length prefix before the characters.
bw.Write(res);
}

public override string ToString(string[] nvn, string[] svn, string[] ovn)
{
var s = "";
// Strings of 100 or more characters are cut to their first 100 characters, then "..." and the full
// length are added. A 250-character string prints as "<first 100>..."[250], and a string of
// exactly 100 characters also takes this form.
s = res.Length >= 100 ? String.Format("\"{0}...\"[{1}]", res.Substring(0, 100),res.Length) : String.Format("\"{0}\"",res);
return s;
}

protected internal OptSLiteralExpr()
{InitStrLiteral();}
}

public sealed class OptNullLiteralExpr: OptOExprBase, IOptLiteralExpr
{

public void InitNullLiteral()
{
}

public OptNullLiteralExpr()
{
InitNullLiteral();
res = null;
}

/// <summary>
/// Writes only the two tag bytes, because a null literal has no value to store.
/// </summary>
public override void Save(System.IO.BinaryWriter bw)
{
bw.Write((Byte)1);
bw.Write((Byte)3);
}

public override string ToString(string[] nvn, string[] svn, string[] ovn)
{
var s = "";
s = String.Format("null");
return s;
}
}

/// <summary>
/// Wraps a transform function in an object, so a child mapper can hold it and expose instance
/// methods usable as ConvertAll delegates.
/// </summary>
public class NodeMapper
{
public Func<IOptExpr, IOptExpr> Transform;

public void InitNodeMapper()
{
}

public NodeMapper(Func<IOptExpr, IOptExpr> _f)
{
InitNodeMapper();
Transform = _f;
}

protected internal NodeMapper()
{InitNodeMapper();}
}

/// <summary>
/// Applies the wrapped transform to numeric children and records in need_copy whether any child
/// came back as a different object.
/// </summary>
public class NumericChildMapper
{
public NodeMapper Mapper;
public bool need_copy;

public void InitNumericChildMapper()
{
}

public OptNExprBase MapNegativeChild(OptNExprBase a)
{
OptNExprBase b;
b=Mapper.Transform(a) as OptNExprBase;
// The check compares references, so a transform that returns the same node leaves need_copy alone.
// Nothing here clears the flag, so one changed child in either list is enough to force a copy.
if (a != b) need_copy = true;
return b;
}

public OptNExprBase MapPositiveChild(OptNExprBase a)
{
OptNExprBase b;
b=Mapper.Transform(a) as OptNExprBase;
if (a != b) need_copy = true;
return b;
}

public NumericChildMapper()
{InitNumericChildMapper();}
}

/// <summary>
/// Holds the three name arrays, so GetVarNames can be called through method-group delegates in
/// SelectMany. Both collect methods do the same thing.
/// </summary>
public class NumericVarNameCollector
{
public String[] NumericVarNames;
public String[] StringVarNames;
public String[] ObjectVarNames;

public void InitNumericVarNameCollector()
{
}

public NumericVarNameCollector(String[] _nn, String[] _ns, String[] _no)
{
InitNumericVarNameCollector();
NumericVarNames = _nn;
StringVarNames = _ns;
ObjectVarNames = _no;
}

public IEnumerable<string> CollectNegativeVarNames(OptNExprBase a)
{
return a.GetVarNames(NumericVarNames, StringVarNames, ObjectVarNames);
}

public IEnumerable<string> CollectPositiveVarNames(OptNExprBase a)
{
return a.GetVarNames(NumericVarNames, StringVarNames, ObjectVarNames);
}

protected internal NumericVarNameCollector()
{InitNumericVarNameCollector();}
}

/// <summary>
/// Like TypeDeducer, but it passes the numeric flag as true and the string flag as false, so each
/// visited sub-expression must be usable as a number.
/// </summary>
public class NumericDeducer
{
public HashSet<string> AllNumericVars;
public HashSet<string> AllStringVars;
public HashSet<string> AllObjectVars;
public HashSet<string> GlobalNumericVars;
public HashSet<string> GlobalStringVars;
public HashSet<string> GlobalObjectVars;
public HashSet<string> LocalNumericVars;
public HashSet<string> LocalStringVars;
public HashSet<string> LocalObjectVars;

public void InitNumericDeducer()
{
}

public NumericDeducer(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn)
{
InitNumericDeducer();
AllNumericVars = _anvn;
AllStringVars = _asvn;
AllObjectVars = _aovn;
GlobalNumericVars = _gnvn;
GlobalStringVars = _gsvn;
GlobalObjectVars = _govn;
LocalNumericVars = _lnvn;
LocalStringVars = _lsvn;
LocalObjectVars = _lovn;
}

public void DeduceNumeric(IOptExpr a)
{
a.DeduseVarsTypes(AllNumericVars, AllStringVars, AllObjectVars, GlobalNumericVars, GlobalStringVars, GlobalObjectVars, LocalNumericVars, LocalStringVars, LocalObjectVars, true, false);
}

protected internal NumericDeducer()
{InitNumericDeducer();}
}

/// <summary>
/// An n-ary numeric sum whose value is the total of Positive minus the total of Negative. A node
/// with Positive [a, b] and Negative [c] stands for a+b-c.
/// </summary>
public sealed class OptNNPlusExpr: OptNExprBase, IOptPlusExpr
{
public List<OptNExprBase> Positive;
public List<OptNExprBase> Negative;

public void InitPlusLists()
{
Positive = new List<OptNExprBase>();
Negative = new List<OptNExprBase>();
}

/// <summary>
/// Reads each child's res as it is, so the children must have been evaluated first; GetCalc
/// arranges this. Empty lists give 0.
/// </summary>
public void Calc()
{
res = 0.0;
var jA = Positive.Count - 1;
for (int i = 0; i <= jA; i++)
{
res += Positive[i].res;
}
var jB = Negative.Count - 1;
for (int i = 0; i <= jB; i++)
{
res -= Negative[i].res;
}
}

/// <summary>
/// Returns this unchanged when every child maps to itself. Otherwise it returns a new sum that
/// holds the mapped lists, and the original node's lists are left untouched.
/// </summary>
protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
{
// A single mapper serves both lists, so its need_copy flag gathers changes from Positive and
// Negative together.
NumericChildMapper  mapper = new NumericChildMapper();mapper.Mapper = new NodeMapper(f);mapper.need_copy = false;
var p  = Positive.ConvertAll<OptNExprBase>(                                             mapper.MapPositiveChild );
var n  = Negative.ConvertAll<OptNExprBase>(                                             mapper.MapNegativeChild );
if (mapper.need_copy)
{
var result = new OptNNPlusExpr();
result.Positive = p;
result.Negative = n;
return result;
}
else return this;
}

/// <summary>
/// Exposes the typed lists as base-class sequences for the IOptPlusExpr interface. Cast is lazy and
/// reads the current list.
/// </summary>
public IEnumerable<OptExprBase> GetPositive()
{
return  Positive.Cast<OptExprBase>();
}

public IEnumerable<OptExprBase> GetNegative()
{
return  Negative.Cast<OptExprBase>();
}

/// <summary>
/// Gives the names from Positive first, then from Negative. Duplicates are kept, and the sequence
/// is built lazily when it is enumerated.
/// </summary>
public override IEnumerable<String> GetVarNames(String[] nn, String[] ns, String[] no)
{
var collector = new NumericVarNameCollector(nn, ns, no);
return Positive.SelectMany(                                              collector.CollectPositiveVarNames  ).Concat(
Negative.SelectMany(                                              collector.CollectNegativeVarNames  ));
}

/// <summary>
/// Optimizes the children first, then simplifies this sum. It flattens nested sums, drops literal
/// zeros, unwraps a lone positive child, folds an all-literal sum into one literal, and otherwise
/// merges the literals into one trailing constant.
/// </summary>
public override IOptExpr Optimize()
{
var t = TransformAllSubExprs(
(a) => a.Optimize()
) as OptNNPlusExpr;
OptNNPlusExpr tt;
// Flattens one level only; the children are already optimized at this point. The test is for
// IOptPlusExpr, but only OptNNPlusExpr children are spliced in, and any other kind is added as a
// single child.
if (t.Positive.Concat(t.Negative).Any(a => a is IOptPlusExpr))
{
tt = new OptNNPlusExpr();
foreach(var ij in t.Positive)
{
if (ij is OptNNPlusExpr i)
{
tt.Positive.AddRange(                                                                                                             i.Positive);
tt.Negative.AddRange(                                                                                                             i.Negative);
}
else
{
tt.Positive.Add(ij);
}
}
foreach(var ij in t.Negative)
{
// A nested sum that is subtracted has its signs swapped: a-(b-c) becomes Positive [a, c] and
// Negative [b].
if (ij is OptNNPlusExpr i)
{
tt.Negative.AddRange(                                                                                                             i.Positive);
tt.Positive.AddRange(                                                                                                             i.Negative);
}
else
{
tt.Negative.Add(ij);
}
}
}
else tt = t;
// When nothing was flattened and no child changed, tt is this node itself, so the zero literals
// are removed from this node's own lists.
tt.Positive.RemoveAll(  (a) => (a is IOptLiteralExpr) & (a.res == 0.0)  );
tt.Negative.RemoveAll(  (a) => (a is IOptLiteralExpr) & (a.res == 0.0)  );
// A sum such as (x+0) ends here as the bare child x.
if (tt.Positive.Count == 1 & tt.Negative.Count == 0)
{
return tt.Positive[0];
}
else
{
var PLC = tt.Positive.Count( a => a is IOptLiteralExpr );
var NLC = tt.Negative.Count( a => a is IOptLiteralExpr );
// If every operand is a literal, the whole sum is replaced by one literal. Positive [2, 5] and
// Negative [3] give a literal 4; after zero removal, empty lists give a literal holding res's
// default value. In the branch after this one, at most one positive literal and no negative ones
// means there is nothing to merge, so tt is returned as it is.
if (PLC==tt.Positive.Count & NLC==tt.Negative.Count)
{
var result = new OptNLiteralExpr();
foreach(var c in tt.Positive)
{
result.res = result.res + c.res;
}
foreach(var c in tt.Negative)
{
result.res = result.res - c.res;
}
return result;
}
else
if (PLC<2 & NLC==0) {return tt;}
else
{
// Reaching here means there are at least two positive literals or at least one negative literal,
// together with some non-literal operands. The non-literal operands keep their sides, and the
// literals merge into e.
var result = new OptNNPlusExpr();
var e = (double)0.0;
foreach(var c in tt.Positive)
{
if (c is IOptLiteralExpr)
{
e += c.res;
}
else
{
result.Positive.Add(c);
}
}
foreach(var c in tt.Negative)
{
if (c is IOptLiteralExpr)
{
e -= c.res;
}
else
{
result.Negative.Add(c);
}
}
// Positive [2, x, 5] and Negative [3] give Positive [x, 4]. If e comes to 0 the constant is
// dropped, which can leave a sum with a single child that is not unwrapped.
if (e != (double)0.0) result.Positive.Add(new OptNLiteralExpr(e));
return result;
}
}
}

/// <summary>
/// Shrinks each list's capacity to its count, so no spare slots are kept, and repeats this down the
/// subtree.
/// </summary>
public override void ClampLists()
{
Positive.Capacity = Positive.Count;
Negative.Capacity = Negative.Count;
foreach(  var a in  Positive  )
{
a.ClampLists();
}
foreach(  var a in  Negative  )
{
a.ClampLists();
}
}

/// <summary>
/// A sum is numeric, so a context that forbids numbers (CB_N false) throws before any child is
/// visited. Otherwise each sub-expression is checked through NumericDeducer, which requires it to
/// be numeric.
/// </summary>
public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
{
var deducer = new NumericDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn);
if (!CB_N) throw new ConflictingExprTypesException(null, null);
ExecuteOnEverySubExpr(deducer.DeduceNumeric);
}

/// <summary>
/// Every operand's steps come before this node's Calc, so Calc adds the values just computed.
/// Steps are produced lazily, so each enumeration calls GetCalc on every operand again and yields a
/// fresh sequence.
/// </summary>
public override  IEnumerable<Action> GetCalc()
{
var pn = Positive.Concat(Negative);
foreach (var n in pn)
{
var cc = n.GetCalc();
foreach (var c in cc)
yield return c;
}
yield return Calc;
}

/// <summary>
/// Writes tag bytes 2 and 1, then an Int32 count and the positive children, then an Int32 count and
/// the negative children. Each child writes its own tags.
/// </summary>
public override void Save(System.IO.BinaryWriter bw)
{
bw.Write((Byte)2);
bw.Write((Byte)1);
bw.Write(Positive.Count);
foreach(  var a in  Positive  )
{
a.Save(bw);
}
bw.Write(Negative.Count);
foreach(  var a in  Negative  )
{
a.Save(bw);
}
}

/// <summary>
/// Starts reading at the first count, so the two tag bytes written by Save must already have been
/// read. A count of zero or less adds no children.
/// </summary>
public OptNNPlusExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
{
InitPlusLists();
var jA = (int)br.ReadInt32();
for (int i = 1; i <= jA; i++)
{
// The direct cast throws InvalidCastException if the loaded node is not numeric.
Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
}
var jB = (int)br.ReadInt32();
for (int i = 1; i <= jB; i++)
{
Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
}
}

/// <summary>
/// Positive [a, b] and Negative [c] print as (a+b-c). With no positive operands the result is (-c),
/// and an empty sum prints as ().
/// </summary>
public override string ToString(string[] nvn, string[] svn, string[] ovn)
{
var s = "";
var sb = new StringBuilder();
sb.Append("(");
if (Positive.Count != 0)  
{
sb.Append(Positive[0].ToString(nvn, svn, ovn));
var jA = Positive.Count - 1;
for (int i = 1; i <= jA; i++)
{
sb.Append("+");
sb.Append(Positive[i].ToString(nvn, svn, ovn));
}
}
var jB = Negative.Count - 1;
for (int i = 0; i <= jB; i++)
{
sb.Append("-");
sb.Append(Negative[i].ToString(nvn, svn, ovn));
}
sb.Append(")");
s = sb.ToString();
return s;
}

protected internal OptNNPlusExpr()
{InitPlusLists();}
}

/// <summary>
/// The string-side counterpart of NodeMapper: it holds the transform that StringChildMapper
/// applies.
/// </summary>
public class SimpleNodeMapper
{
public Func<IOptExpr, IOptExpr> Transform;

public void InitSimpleNodeMapper()
{
}

public SimpleNodeMapper(Func<IOptExpr, IOptExpr> _f)
{
InitSimpleNodeMapper();
Transform = _f;
}

protected internal SimpleNodeMapper()
{InitSimpleNodeMapper();}
}

/// <summary>
/// Maps string children and sets need_copy when any child comes back as a different object. Nothing
/// here clears the flag.
/// </summary>
public class StringChildMapper
{
public SimpleNodeMapper Mapper;
public bool need_copy;

public void InitStringChildMapper()
{
}

public OptSExprBase MapStringChild(OptSExprBase a)
{
OptSExprBase b;
// Using as means a transform result that is not an OptSExprBase becomes null, and since that
// differs from a, it also sets need_copy.
b=Mapper.Transform(a) as OptSExprBase;
if (a != b) need_copy = true;
return b;
}

public StringChildMapper()
{InitStringChildMapper();}
}

/// <summary>
/// Holds the three name arrays, so GetVarNames on string children can be passed to SelectMany as a
/// method group.
/// </summary>
public class StringVarNameCollector
{
public String[] NumericVarNames;
public String[] StringVarNames;
public String[] ObjectVarNames;

public void InitStringVarNameCollector()
{
}

public StringVarNameCollector(String[] _nn, String[] _ns, String[] _no)
{
InitStringVarNameCollector();
NumericVarNames = _nn;
StringVarNames = _ns;
ObjectVarNames = _no;
}

public IEnumerable<string> CollectStringVarNames(OptSExprBase a)
{
return a.GetVarNames(NumericVarNames, StringVarNames, ObjectVarNames);
}

protected internal StringVarNameCollector()
{InitStringVarNameCollector();}
}

/// <summary>
/// Passes the numeric flag as false and the string flag as true, so each visited sub-expression
/// must be usable as a string. A numeric sum visited this way throws ConflictingExprTypesException.
/// </summary>
public class StringDeducer
{
public HashSet<string> AllNumericVars;
public HashSet<string> AllStringVars;
public HashSet<string> AllObjectVars;
public HashSet<string> GlobalNumericVars;
public HashSet<string> GlobalStringVars;
public HashSet<string> GlobalObjectVars;
public HashSet<string> LocalNumericVars;
public HashSet<string> LocalStringVars;
public HashSet<string> LocalObjectVars;

public void InitStringDeducer()
{
}

public StringDeducer(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn)
{
InitStringDeducer();
AllNumericVars = _anvn;
AllStringVars = _asvn;
AllObjectVars = _aovn;
GlobalNumericVars = _gnvn;
GlobalStringVars = _gsvn;
GlobalObjectVars = _govn;
LocalNumericVars = _lnvn;
LocalStringVars = _lsvn;
LocalObjectVars = _lovn;
}

public void DeduceString(IOptExpr a)
{
a.DeduseVarsTypes(AllNumericVars, AllStringVars, AllObjectVars, GlobalNumericVars, GlobalStringVars, GlobalObjectVars, LocalNumericVars, LocalStringVars, LocalObjectVars, false, true);
}

protected internal StringDeducer()
{InitStringDeducer();}
}

}
