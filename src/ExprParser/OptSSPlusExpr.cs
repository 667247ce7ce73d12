/*
 * Represents a concatenation of string-typed operands held in one Positive list, with no
 * subtracted part. GetCalc yields each operand's steps and then Calc, which appends the operands'
 * results in order. Optimize optimizes the operands, flattens nested plus nodes, drops empty
 * literals and merges adjacent literals, which can reduce the node to one operand or one literal.
 * Save and the reader constructor share a layout of a count followed by the operands. The holder,
 * transformer and collector classes below wrap a callback or name arrays for OptOPlusExpr's
 * ConvertAll and SelectMany calls.
 */
using System.IO;

namespace ExprParser
{
	public sealed class OptSSPlusExpr : OptSExprBase, IOptPlusExpr
	{
		public System.Collections.Generic.List<OptSExprBase> Positive;
		
		public void InitLists()
		{
			Positive = new System.Collections.Generic.List<OptSExprBase>();
		}
		
		protected internal OptSSPlusExpr()
		{
			InitLists();
		}
		
		/// <summary>
		/// Starts from "", so an empty list yields an empty string; results "ab" and "c" give
		/// "abc".
		/// </summary>
		internal void Calc()
		{
			res = "";
			for (int i = 0; i <= Positive.Count - 1; i++)
				res += Positive[i].res;
		}
		
		/// <summary>
		/// Returns a new node only when mapper reports need_copy after every operand is mapped;
		/// otherwise this node itself comes back.
		/// </summary>
		protected internal override IOptExpr TransformAllSubExprs(System.Func<IOptExpr, IOptExpr> f)
		{
			var holder = new SimpleNodeMapper(f);
			var mapper = new StringChildMapper() {
				Mapper = holder,
				need_copy = false
			};
			var newPositive = Positive.ConvertAll<OptSExprBase>(delegate(OptSExprBase expr)
				{
					return mapper.MapStringChild(expr);
				});
			if (mapper.need_copy)
			{
				var copy = new OptSSPlusExpr(){Positive = newPositive};
				return copy;
			}
			else
			{
				return this;
			}
			
		}
		
		/// <summary>
		/// Exposes the operands as OptExprBase so this node fits IOptPlusExpr; the negative side is
		/// always empty.
		/// </summary>
		public System.Collections.Generic.IEnumerable<OptExprBase> GetPositive()
		{
			return System.Linq.Enumerable.Cast<OptExprBase>(Positive);
		}
		
		public System.Collections.Generic.IEnumerable<OptExprBase> GetNegative()
		{
			return new OptExprBase[]{};
		}
		
		public override System.Collections.Generic.IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
		{
			var collector = new StringVarNameCollector(nn, ns, no);
			return System.Linq.Enumerable.SelectMany<OptSExprBase, string>(Positive, collector.CollectStringVarNames);
		}
		
		public override IOptExpr Optimize()
		{
			IOptExpr result;
			var optimized = TransformAllSubExprs(delegate(IOptExpr expr)
				{
					return expr.Optimize();
				}) as OptSSPlusExpr;
			OptSSPlusExpr flattened;
			// Operands that are themselves plus nodes are spliced in through their positive
			// operands, one level deep, each converted with AsStrExpr. Their negative lists are
			// not consulted.
			if (System.Linq.Enumerable.Any<OptSExprBase>(optimized.Positive, delegate(OptSExprBase expr)
					{
						return expr is IOptPlusExpr;
					}))
			{
				flattened = new OptSSPlusExpr();
				var items = optimized.Positive.GetEnumerator();
				while (items.MoveNext())
				{
					var item = items.Current;
					var plusExpr = item as IOptPlusExpr;
					if (plusExpr != null)
					{
						flattened.Positive.AddRange(System.Linq.Enumerable.Select<OptExprBase, OptSExprBase>(plusExpr.GetPositive(), delegate(OptExprBase expr)
								{
									return OptExprBase.AsStrExpr(expr);
								}));
					}
					else
					{
						flattened.Positive.Add(item);
					}
				}
			}
			else
			{
				// With no nested plus node, optimized is reused. When nothing changed, it is this
				// node, so the RemoveAll below may edit this node's own list.
				flattened = optimized;
			}
			// Empty string literals add nothing to the result, so they are dropped.
			flattened.Positive.RemoveAll(delegate(OptSExprBase expr)
				{
					return expr is IOptLiteralExpr && expr.res == "";
				});
			// A single remaining operand stands in for the whole node.
			if (flattened.Positive.Count == 1)
			{
				result = flattened.Positive[0];
			}
			else
			{
				int literalCount;
				// If every operand is a literal, they fold into one literal. This also covers an
				// empty list, where 0 equals 0 and the result is a literal of "".
				if ((literalCount = System.Linq.Enumerable.Count<OptSExprBase>(flattened.Positive, delegate(OptSExprBase expr)
							{
								return expr is IOptLiteralExpr;
							})) == flattened.Positive.Count)
				{
					var text = new System.Text.StringBuilder();
					var literals = flattened.Positive.GetEnumerator();
					while (literals.MoveNext())
					{
						var literal = literals.Current;
						text.Append(literal.res);
					}
					result = new OptSLiteralExpr(text.ToString());
				}
				else
				{
					// With two or more literals among non-literals, each run of adjacent literals
					// merges into one: "a", x, "b", "c" becomes "a", x, "bc". With fewer than two
					// literals nothing can merge, so the flattened node is kept.
					if (literalCount >= 2)
					{
						var merged = new OptSSPlusExpr();
						var pending = new System.Text.StringBuilder();
						var hasPending = false;
						var parts = flattened.Positive.GetEnumerator();
						while (parts.MoveNext())
						{
							var part = parts.Current;
							if (part is IOptLiteralExpr)
							{
								hasPending = true;
								pending.Append((part as OptSLiteralExpr).res);
							}
							else
							{
								if (hasPending)
								{
									hasPending = false;
									if (pending.Length != 0)
										merged.Positive.Add(new OptSLiteralExpr(pending.ToString()));
									pending.Clear();
								}
								merged.Positive.Add(part);
							}
						}
						// Flushes a run of literals that ends the list.
						if (hasPending)
						{
							if (pending.Length != 0)
								merged.Positive.Add(new OptSLiteralExpr(pending.ToString()));
							pending.Clear();
						}
						result = merged;
					}
					else
					{
						result = flattened;
					}
				}
			}
			return result;
		}
		
		public override void ClampLists()
		{
			Positive.Capacity = Positive.Count;
			var items = Positive.GetEnumerator();
			while (items.MoveNext())
			{
				var item = items.Current;
				item.ClampLists();
			}
		}
		
		/// <summary>
		/// CB_S must be true, or ConflictingExprTypesException is thrown before any operand is
		/// visited; after that, the deducer is applied to every sub-expression.
		/// </summary>
		public override void DeduseVarsTypes(System.Collections.Generic.HashSet<string> anvn, System.Collections.Generic.HashSet<string> asvn, System.Collections.Generic.HashSet<string> aovn, System.Collections.Generic.HashSet<string> gnvn, System.Collections.Generic.HashSet<string> gsvn, System.Collections.Generic.HashSet<string> govn, System.Collections.Generic.HashSet<string> lnvn, System.Collections.Generic.HashSet<string> lsvn, System.Collections.Generic.HashSet<string> lovn, bool CB_N, bool CB_S)
		{
			var deducer = new StringDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn);
			if (!CB_S)
				throw new ConflictingExprTypesException(null, null);
			ExecuteOnEverySubExpr(deducer.DeduceString);
		}
		
		/// <summary>
		/// Only Positive operands are walked here; there is no Negative list.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<System.Action> GetCalc()
		{
			foreach (var n in Positive)
			{
				var cc = n.GetCalc();
				foreach (var c in cc)
					yield return c;
			}
			// This node's Calc comes after all operand steps, so each operand's res is ready when
			// it runs.
			yield return Calc;
		}
		
		/// <summary>
		/// Writes two tag bytes, the second being 2 where OptOPlusExpr writes 4, then the operand
		/// count and each operand.
		/// </summary>
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write((byte)2);
			bw.Write((byte)2);
			bw.Write(Positive.Count);
			var items = Positive.GetEnumerator();
			while (items.MoveNext())
			{
				var item = items.Current;
				item.Save(bw);
			}
		}
		
		/// <summary>
		/// Reads from the count onward. Each loaded operand is cast to OptSExprBase, so a
		/// non-string node in the stream throws InvalidCastException.
		/// </summary>
		public OptSSPlusExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			InitLists();
			int count = br.ReadInt32();
			for (int i = 1; i <= count; i++)
				Positive.Add((OptSExprBase)OptExprBase.Load(br, nv, sv, ov));
		}
		
		/// <summary>
		/// Joins the operands with '+' inside parentheses; an empty list gives "()".
		/// </summary>
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			string res = "";
			var sb = new System.Text.StringBuilder();
			sb.Append("(");
			if (Positive.Count != 0)
			{
				sb.Append(Positive[0].ToString(nvn, svn, ovn));
				for (int i = 1; i <= Positive.Count - 1; i++)
				{
					sb.Append("+");
					sb.Append(Positive[i].ToString(nvn, svn, ovn));
				}
			}
			sb.Append(")");
			res = sb.ToString();
			return res;
		}
	}
	
	public class TransformHolder
	{
		public System.Func<IOptExpr, IOptExpr> Callback;
		
		public TransformHolder(System.Func<IOptExpr, IOptExpr> callback)
		{
			Callback = callback;
		}
		
		protected internal TransformHolder()
		{
		}
	}
	/// <summary>
	/// Applies Holder's callback and sets need_copy once any result differs by reference from its
	/// input. A result that is not an OptExprBase becomes null and also counts as a change.
	/// OptOPlusExpr reads need_copy only after mapping both of its lists.
	/// </summary>
	public class ExprTransformer
	{
		public TransformHolder Holder;
		public bool need_copy;
		
		public OptExprBase MapNegative(OptExprBase expr)
		{
			var mapped = Holder.Callback(expr) as OptExprBase;
			if (!object.ReferenceEquals(expr, mapped))
				need_copy = true;
			return mapped;
		}
		
		public OptExprBase MapPositive(OptExprBase expr)
		{
			var mapped = Holder.Callback(expr) as OptExprBase;
			if (!object.ReferenceEquals(expr, mapped))
				need_copy = true;
			return mapped;
		}
	}
	/// <summary>
	/// Forwards the stored name arrays to each operand's GetVarNames, giving OptOPlusExpr method
	/// groups to pass to SelectMany.
	/// </summary>
	public class VarNameCollector
	{
		public string[] NumVarNames;
		public string[] StrVarNames;
		public string[] ObjVarNames;
		
		public VarNameCollector(string[] numVarNames, string[] strVarNames, string[] objVarNames)
		{
			NumVarNames = numVarNames;
			StrVarNames = strVarNames;
			ObjVarNames = objVarNames;
		}
		
		public System.Collections.Generic.IEnumerable<string> CollectNegativeNames(OptExprBase expr)
		{
			return expr.GetVarNames(NumVarNames, StrVarNames, ObjVarNames);
		}
		
		public System.Collections.Generic.IEnumerable<string> CollectPositiveNames(OptExprBase expr)
		{
			return expr.GetVarNames(NumVarNames, StrVarNames, ObjVarNames);
		}
		
		protected internal VarNameCollector()
		{
		}
	}
}
