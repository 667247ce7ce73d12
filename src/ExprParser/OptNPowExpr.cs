using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

namespace ExprParser
{
	/// <summary>
	/// Оптимизируемый класс выражения, представляющего возведение в степень
	/// </summary>
	public sealed class OptNPowExpr: OptNExprBase, IOptPowExpr
	{
	
	/// <summary>
	/// Все выражения, возводимые в степень, по очереди слева-направо
	/// </summary>
	public List<OptNExprBase> Positive;
	
	/// <summary>
	/// Конструктор, конструирующий из двоичного потока
	/// </summary>
	/// <param name="br">Поток</param>
	/// <param name="nv">Значения переменных-чисел</param>
	/// <param name="sv">Значения переменных-строк</param>
	/// <param name="ov">Значения переменных-объектов</param>
	public OptNPowExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
	{
	// The count is an Int32, followed by that many operands in stream order. A count of zero or
	// less leaves the list empty.
	Positive = new List<OptNExprBase>();
	int n = br.ReadInt32();
	for (int i = 1; i <= n; i++)
	Positive.Add((OptNExprBase)(OptExprBase.Load(br, nv, sv, ov)));
	}
	
	/// <summary>
	/// Конструктор, конструирующий еще не сконструированный объект
	/// </summary>
	protected internal OptNPowExpr()
	{
	Positive = new List<OptNExprBase>();
	}
	
	/// <summary>
	/// Вычисляет значение выражения. Использовать в оптимизированном коде.
	/// </summary>
	internal void Calc()
	{
	// The chain is evaluated left to right: operands 2, 3, 2 give (2^3)^2 = 64, not 2^(3^2). Each
	// operand's res must already be computed by the actions that GetCalc yields before this one.
	res = Positive[0].res;
	for (int i = 1; i < Positive.Count; i++)
	res = Math.Pow(res, Positive[i].res);
	}
	
	/// <summary>
	/// Применяет для всех подвыражений функцию f, и возвращает копию исходного выражения с
	/// замненными подвыражениями на те, которые возвращает функия f.
	/// </summary>
	/// <param name="f">Функция преобразования</param>
	/// <returns>Скопированное выражение</returns>
	protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
	{
	bool need_copy = false; 
	// need_copy becomes true when any child comes back as a different object. Otherwise this same
	// node is returned, so unchanged subtrees are shared rather than copied.
	var posres = Positive.ConvertAll(a=>{var t = f(a) as OptNExprBase; if (a!=t) need_copy=true; return t;});
	return need_copy ? new OptNPowExpr{Positive = posres} : this;
	}
	
	/// <summary>
	/// Возвращает все свои непосредственные подвыражения, которые возводятся в степень
	/// </summary>
	/// <returns>i-е возводимое выражение</returns>
	public IEnumerable<OptExprBase> GetPositive()
	{
	return Positive.Select(a=>(a as OptExprBase));
	}
	
	/// <summary>
	/// Возвращает имена всех переменных во всех подвыражениях
	/// относительно именной таблицы символов
	/// </summary>
	/// <param name="nn">Имена переменных-чисел</param>
	/// <param name="ns">Имена переменных-строк</param>
	/// <param name="no">Имена переменных-объектов</param>
	/// <returns>Имена всех переменных во всех подвыражениях относительно именной таблицы символов</returns>
	public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
	{
	return Positive.SelectMany(a=>a.GetVarNames(nn, ns, no));
	}
	
	/// <summary>
	/// Возвращает оптимизированную версию выражения
	/// </summary>
	/// <returns>Оптимизированная версия выражения</returns>
	public override IOptExpr Optimize()
	{
	var optc = this.TransformAllSubExprs(a=>a.Optimize())
	as OptNPowExpr;
	OptNPowExpr opt1res;
	// Flattening is valid only because the chain is left-associative. The nested power's own
	// operands become the leading operands, and the remaining exponents follow them.
	if (optc.Positive[0] is IOptPowExpr pe)//(a^b)^c -> a^b^c
	{
	opt1res = new OptNPowExpr();
	foreach (var q in pe.GetPositive())
	opt1res.Positive.Add(OptExprBase.AsDefinitelyNumExpr(q, null).Optimize() as OptNExprBase);
	opt1res.Positive.AddRange(optc.Positive.Skip(1));
	}
	else
	opt1res = optc;
	// Literal exponents equal to 1 are dropped, since x^1 = x. The base, the first operand, is
	// never removed.
	opt1res.Positive.RemoveAll(a=>a!=opt1res.Positive[0]&&a is OptNLiteralExpr&&a.res==1);
	// With one operand left, the power reduces to that operand.
	if (opt1res.Positive.Count==1) return opt1res.Positive[0];
	var n = opt1res.Positive.Count(a=>a is IOptLiteralExpr);
	// When every operand is a literal, the whole chain folds to one number, e.g. 2, 3, 2 gives 64.
	if (n==opt1res.Positive.Count)
	{
	double m = opt1res.Positive[0].res;
	foreach (var q in opt1res.Positive.Skip(1))
	m = Math.Pow(m, q.res);
	return new OptNLiteralExpr(m);
	}
	// With fewer than two literals there is nothing left to merge.
	if (n<2) return opt1res;
	// A literal base absorbs each literal exponent as it is met, while non-literal exponents stay
	// in the chain. This relies on (a^x)^b being equal to (a^b)^x.
	if (opt1res.Positive[0] is OptNLiteralExpr lit)
	{//подставляем показатели-константы в основание-константу
	// A new literal takes the powers, so the source tree keeps its own.
	lit = new OptNLiteralExpr(lit.res);
	var opt2res = new OptNPowExpr();
	opt2res.Positive.Add(lit);
	foreach (var q in opt1res.Positive.Skip(1))
	{
	if (q is IOptLiteralExpr)
	lit.res = Math.Pow(lit.res, q.res);
	else
	opt2res.Positive.Add(q);
	}
	return opt2res;
	}
	else
	{
	var opt2res = new OptNPowExpr();
	// Neighbouring finite integer literal exponents on a non-literal base are multiplied
	// together, since (x^a)^b = x^(a*b) for integers a and b, whatever the sign of x; e.g. x^2^3
	// becomes x^6. Other exponents stay as separate operands in their place, as x^2^0.5 is |x|.
	double opt3dres = 1;
	opt2res.Positive.Add(opt1res.Positive[0]);
	foreach (var q in opt1res.Positive.Skip(1))
	if (q is IOptLiteralExpr&&!double.IsInfinity(q.res)&&Math.Floor(q.res)==q.res)
	opt3dres*=q.res;
	else
	{
	if (opt3dres!=1)
	opt2res.Positive.Add(new OptNLiteralExpr(opt3dres));
	opt3dres = 1;
	opt2res.Positive.Add(q);
	}
	// A product of 1 is left out, since x^1 = x.
	if (opt3dres!=1)
	opt2res.Positive.Add(new OptNLiteralExpr(opt3dres));
	if (opt2res.Positive.Count==1)
	return opt2res.Positive[0];
	return opt2res;
	}
	}
	
	/// <summary>
	/// Делает все невместимые списки вместимыми
	/// </summary>
	public override void ClampLists()
	{
	// This trims spare list capacity to the current count, then repeats that for each operand.
	Positive.Capacity = Positive.Count;
	foreach (var q in Positive)
	q.ClampLists();
	}
	
	/// <summary>
	/// Выводит тип всех переменных
	/// </summary>
	/// <param name="anvn">Множество всех переменных-чисел, для которых выводится тип</param>
	/// <param name="asvn">Множество всех переменных-строк, для которых выводится тип</param>
	/// <param name="aovn">Множество всех переменных-всех, для которых выводится тип</param>
	/// <param name="gnvn">Множество всех глобальных переменных-чисел, для которых выводится тип</param>
	/// <param name="gsvn">Множество всех глобальных переменных-строк, для которых выводится тип</param>
	/// <param name="govn">Множество всех глобальных переменных-всех, для которых выводится тип</param>
	/// <param name="lnvn">Множество всех локальных переменных-чисел, для которых выводится тип</param>
	/// <param name="lsvn">Множество всех локальных переменных-строк, для которых выводится тип</param>
	/// <param name="lovn">Множество всех локальных переменных-всех, для которых выводится тип</param>
	/// <param name="CB_N">Нужно ли выражение как число</param>
	/// <param name="CB_S">Нужно ли выражение как строку</param>
	public override void DeduseVarsTypes(
	HashSet<string> anvn, HashSet<string> asvn,  HashSet<string> aovn, 
	HashSet<string> gnvn, HashSet<string> gsvn,  HashSet<string> govn, 
	HashSet<string> lnvn, HashSet<string> lsvn,  HashSet<string> lovn,
	bool CB_N, bool CB_S)
	{
	// A power is always numeric, so a context that needs no number is a type conflict. Every
	// operand is then deduced as a number only.
	if (!CB_N)
	throw new ConflictingExprTypesException(null, null);
	ExecuteOnEverySubExpr(new Action<IOptExpr>(a=>(a as OptNExprBase)
	.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn,
	true, false)));
	}
	
	/// <summary>
	/// Выдает перечислитель для вычисления выражения.
	/// </summary>
	/// <returns>Перечислитель для вычисления выражения</returns>
	public override IEnumerable<Action> GetCalc()
	{
	// Operand actions come first so that their res values are ready when Calc runs.
	var positt = Positive.SelectMany(a=>a.GetCalc());
	foreach (var q in positt)
	yield return q;
	yield return Calc;
	}
	
	/// <summary>
	/// Сохраняет выражение в двоичном потоке
	/// </summary>
	/// <param name="bw">Двоичный поток</param>
	public override void Save(BinaryWriter bw)
	{
	// The kind byte and the type byte precede the count. The stream constructor starts reading at
	// the count.
	bw.Write((byte)4);//выражение - степень
	bw.Write((byte)1);//численный тип
	bw.Write(Positive.Count);//n
	foreach (var q in Positive)
	q.Save(bw);
	}
	
	/// <summary>
	/// Возвращает текст данного выражения
	/// </summary>
	/// <param name="nvn">Названия пременных-чисел</param>
	/// <param name="svn">Названия пременных-строк</param>
	/// <param name="ovn">Названия пременных-объектов</param>
	/// <returns>Текст данного выражения</returns>
	public override String ToString(string[] nvn, string[] svn, string[] ovn)
	{
	string ret = "";
	StringBuilder sb = new StringBuilder();
	sb.Append("(");
	// At least one operand is assumed. An empty list throws here.
	sb.Append(Positive[0].ToString(nvn, svn, ovn));
	for (int i = 1; i<Positive.Count; ++i)
	{
	sb.Append("^");
	sb.Append(Positive[i].ToString(nvn, svn, ovn));
	}
	sb.Append(")");
	ret = sb.ToString();
	return ret;
	}
	}
}
