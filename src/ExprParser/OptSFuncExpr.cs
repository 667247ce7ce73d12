using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

namespace ExprParser
{
	/// <summary>
	/// Оптимизируемый класс строкового нестандартного унарного выражения
	/// </summary>
	public abstract class OptSFuncExpr: OptSExprBase, IOptFuncExpr
	{
	/// <summary>
	/// Имя функции
	/// </summary>
	public string name;
	/// <summary>
	/// Параметры данной функции
	/// </summary>
	public OptExprBase[] par;
	
	/// <summary>
	/// Конструктор, конструирующий из двоичного потока
	/// </summary>
	/// <param name="br">Поток</param>
	/// <param name="name">Имя данной функции</param>
	/// <param name="nv">Значения переменных-чисел</param>
	/// <param name="sv">Значения переменных-строк</param>
	/// <param name="ov">Значения переменных-объектов</param>
	public OptSFuncExpr(BinaryReader br, string name, double[] nv, string[] sv, object[] ov)
	{
	this.name = name;
	// The parameter count is an Int32 prefix, matching what Save writes. The name is not in the
	// stream and comes from the caller.
	par = new OptExprBase[br.ReadInt32()];
	for (int i = 0; i<par.Length; ++i)
	par[i] = OptExprBase.Load(br, nv, sv, ov);
	}
	
	/// <summary>
	/// Конструктор, конструирующий еще не сконструированный объект
	/// </summary>
	protected internal OptSFuncExpr()
	{
	// This ensures name is never null for objects built through this constructor.
	if (string.IsNullOrEmpty(name))
	name = "";
	}
	
	/// <summary>
	/// Возвращает типы параметров данной функции
	/// </summary>
	/// <returns>Типы параметров данной функции</returns>
	public abstract Type[] GetTps();
	
	/// <summary>
	/// Проверяет параметры данной функции (вызывается после Optimize в ней, оптимизирующей параметры)
	/// </summary>
	public abstract void CheckParams();
	
	/// <summary>
	/// Применяет для всех подвыражений функцию f, и возвращает копию исходного выражения с
	/// замненными подвыражениями на те, которые возвращает функия f.
	/// </summary>
	/// <param name="f">Функция преобразования</param>
	/// <returns>Скопированное выражение</returns>
	protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
	{
	bool need_copy = false; 
	// A new node is built through the subclass's Copy only when some parameter came back as a
	// different object. Otherwise this node is returned and shared.
	var optpar = Array.ConvertAll(par, a=>{var t = f(a) as OptExprBase; if (a!=t) need_copy=true; return t;});
	return need_copy ? Copy(optpar) : this;
	}

	/// <summary>
	/// Возвращает копию данного выражения с заданными параметрами
	/// </summary>
	/// <param name="par">Параметры функции</param>
	/// <returns>Скопированное выражение</returns>
	public abstract IOptFuncExpr Copy(OptExprBase[] par);
	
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
	return par.SelectMany(a=>a.GetVarNames(nn, ns, no));
	}
	
	/// <summary>
	/// Проверка параметров данной функции
	/// </summary>
	protected internal void CheckParamsBase()
	{
	var tps = GetTps();//получаем типы параметров
	// The count is checked first, so the type loop below can index par safely.
	if (par.Length!=tps.Length)
	throw new InvalidFuncParamCountException(this, name, tps.Length, par.Length);
	for (int i = 0; i<tps.Length;++i)
	{
	// A parameter whose result type is object is accepted in place of any expected type. Any other
	// mismatch throws, reporting the index of the parameter.
	if (par[i].GetResType()!=tps[i]
	&&par[i].GetResType()!=typeof(object))
	throw new InvalidFuncParamTypesException(this,
	name, i, tps[i], par[i].GetResType());
	}
	}
	
	/// <summary>
	/// Возвращает оптимизированную версию выражения
	/// </summary>
	/// <returns>Оптимизированная версия выражения</returns>
	public override IOptExpr Optimize()
	{
	var optc = this.TransformAllSubExprs(a=>a.Optimize())
	as OptSFuncExpr;
	// The check runs after the parameters are optimized, so folded parameters are checked by their
	// final types.
	optc.CheckParams();
	// When all parameters are literals, the call is folded to a string literal at optimize time.
	if (optc.par.All(a=>a is IOptLiteralExpr))
	{
	// The GetCalc shown here yields only the parameters' actions. res is set only if a subclass
	// override adds the function's own action.
	foreach (var q in optc.GetCalc())
	q();
	return new OptSLiteralExpr(optc.res);
	}
	return optc;
	}
	
	/// <summary>
	/// Делает все невместимые списки вместимыми
	/// </summary>
	public override void ClampLists()
	{
	foreach (var q in par)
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
	// The result is always a string, so a context that needs no string is a type conflict.
	if (!CB_S)
	throw new ConflictingExprTypesException(null, null);
	var tps = GetTps();
	// A parameter typed string is deduced as string only, and one typed double as number only. Any
	// other type is deduced as both.
	for (int i = 0; i<tps.Length; ++i)
	par[i].DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, tps[i]!=typeof(string), tps[i]!=typeof(double));
	}
	
	/// <summary>
	/// Выдает перечислитель для вычисления выражения.
	/// </summary>
	/// <returns>Перечислитель для вычисления выражения</returns>
	public override IEnumerable<Action> GetCalc()
	{
	// Only the parameters' actions are yielded here, in parameter order.
	return par.SelectMany(a=>a.GetCalc());
	}
	
	/// <summary>
	/// Сохраняет выражение в двоичном потоке
	/// </summary>
	/// <param name="bw">Двоичный поток</param>
	public override void Save(BinaryWriter bw)
	{
	// Only the count and the parameters are written; the name is not.
	bw.Write(par.Count());//количество параметров
	foreach (var q in par)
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
	sb.Append(name);
	sb.Append("(");
	if (par.Length>0)
	sb.Append(par[0].ToString(nvn, svn, ovn));
	for (int i = 1; i<par.Length; ++i)
	{
	sb.Append(",");
	sb.Append(par[i].ToString(nvn, svn, ovn));
	}
	sb.Append(")");
	ret = sb.ToString();
	return ret;
	}
	}
}
