/*
 * Represents an addition and subtraction whose operand types are not fixed, with added operands in
 * Positive and subtracted ones in Negative. At run time, GetCalc yields every operand's steps
 * before this node's Calc, which then either joins the results as text or sums them as numbers.
 * Optimize rewrites the children through TransformAllSubExprs. Depending on the operands' node
 * types, it then replaces this node with one operand, an OptSSPlusExpr or an OptNNPlusExpr, or
 * keeps it. Save writes two tag bytes and then each list as a count followed by its operands, and
 * the reader constructor reads the lists back in that order.
 */
using System.IO;

namespace ExprParser
{
	public sealed class OptOPlusExpr : OptOExprBase, IOptPlusExpr
	{
		public System.Collections.Generic.List<OptExprBase> Positive;
		public System.Collections.Generic.List<OptExprBase> Negative;
		
		public void InitLists()
		{
			Positive = new System.Collections.Generic.List<OptExprBase>();
			Negative = new System.Collections.Generic.List<OptExprBase>();
		}
		
		protected internal OptOPlusExpr()
		{
			InitLists();
		}
		
		/// <summary>
		/// Reads each operand's already computed result, so it must run after the operands' own
		/// steps, as GetCalc orders them. If any result in either list is a string, the node
		/// concatenates: results "a" and 1 give "a" followed by ObjToStr(1). Otherwise, results 2
		/// and 3 in Positive with 1 in Negative give 2+3-1 = 4.
		/// </summary>
		internal void Calc()
		{
			if (System.Linq.Enumerable.Any<OptExprBase>(System.Linq.Enumerable.Concat<OptExprBase>(Positive, Negative), delegate(OptExprBase expr)
					{
						return expr.GetRes() is string;
					}))
			{
				// Text cannot be subtracted, so in the string case any subtracted operand throws,
				// even one whose own result is numeric.
				if (System.Linq.Enumerable.Any<OptExprBase>(Negative))
					throw new CannotSubStringExprException(this, Negative);
				var text = new System.Text.StringBuilder();
				for (int i = 0; i <= Positive.Count - 1; i++)
					text.Append(OptExprBase.ObjToStr(Positive[i].GetRes()));
				res = text.ToString();
			}
			else
			{
				double sum = 0;
				var positives = Positive.GetEnumerator();
				while (positives.MoveNext())
				{
					var item = positives.Current;
					sum += OptExprBase.ObjToNumUnsafe(item.GetRes());
				}
				var negatives = Negative.GetEnumerator();
				while (negatives.MoveNext())
				{
					var item = negatives.Current;
					sum -= OptExprBase.ObjToNumUnsafe(item.GetRes());
				}
				res = sum;
			}
		}
		
		/// <summary>
		/// Applies f to every operand and builds a new node only when some operand came back as a
		/// different reference; otherwise it returns this node unchanged. The mapper's need_copy
		/// flag carries that check out of the ConvertAll delegates.
		/// </summary>
		protected internal override IOptExpr TransformAllSubExprs(System.Func<IOptExpr, IOptExpr> f)
		{
			var holder = new TransformHolder(f);
			var mapper = new ExprTransformer() {
				Holder = holder,
				need_copy = false
			};
			var newPositive = Positive.ConvertAll<OptExprBase>(delegate(OptExprBase expr)
				{
					return mapper.MapPositive(expr);
				});
			var newNegative = Negative.ConvertAll<OptExprBase>(delegate(OptExprBase expr)
				{
					return mapper.MapNegative(expr);
				});
			if (mapper.need_copy)
			{
				var copy = new OptOPlusExpr(){Positive = newPositive, Negative = newNegative};
				return copy;
			}
			else
			{
				return this;
			}
			
		}
		
		public System.Collections.Generic.IEnumerable<OptExprBase> GetPositive()
		{
			return Positive;
		}
		
		public System.Collections.Generic.IEnumerable<OptExprBase> GetNegative()
		{
			return Negative;
		}
		
		/// <summary>
		/// Yields the names from each added operand and then from each subtracted one, in list
		/// order, passing the same three name arrays down; duplicates are not removed.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
		{
			var collector = new VarNameCollector(nn, ns, no);
			return System.Linq.Enumerable.Concat<string>(System.Linq.Enumerable.SelectMany<OptExprBase, string>(Positive, collector.CollectPositiveNames), System.Linq.Enumerable.SelectMany<OptExprBase, string>(Negative, collector.CollectNegativeNames));
		}
		
		/// <summary>
		/// Every choice below is made from the node types of the optimized operands, not from
		/// run-time values.
		/// </summary>
		public override IOptExpr Optimize()
		{
			var optimized = TransformAllSubExprs(delegate(IOptExpr expr)
				{
					return expr.Optimize();
				}) as OptOPlusExpr;
			// A string-typed node in Negative throws at once, before any operand is dropped.
			if (System.Linq.Enumerable.Any<OptExprBase>(optimized.Negative, delegate(OptExprBase expr)
					{
						return expr is OptSExprBase;
					}))
				throw new CannotSubStringExprException(null, null);
			// When no operand changed, optimized is this node itself, so removing null literals
			// edits this node's own Positive list.
			optimized.Positive.RemoveAll(delegate(OptExprBase expr)
				{
					return expr is OptNullLiteralExpr;
				});
			// A lone added operand with nothing subtracted replaces the whole node.
			if (optimized.Positive.Count == 1 && optimized.Negative.Count == 0)
			{
				return optimized.Positive[0];
			}
			else
			{
				// Any string-typed added operand turns the node into a string concatenation.
				// Negatives are rejected again here because the earlier check caught only
				// string-typed ones.
				if (System.Linq.Enumerable.Any<OptExprBase>(optimized.Positive, delegate(OptExprBase expr)
							{
								return expr is OptSExprBase;
							}))
				{
					if (System.Linq.Enumerable.Any<OptExprBase>(optimized.Negative))
						throw new CannotSubStringExprException(null, null);
					var stringPlus = new OptSSPlusExpr();
					stringPlus.Positive = optimized.Positive.ConvertAll<OptSExprBase>(OptExprBase.AsStrExpr);
					return stringPlus.Optimize();
				}
				else
				{
					// All is true for empty lists, so a node left with no operands after null
					// literals are removed becomes an empty OptNNPlusExpr.
					if (System.Linq.Enumerable.All<OptExprBase>(System.Linq.Enumerable.Concat<OptExprBase>(optimized.Positive, optimized.Negative), delegate(OptExprBase expr)
								{
									return expr is OptNExprBase || expr is OptNullLiteralExpr;
								}))
					{
						var numPlus = new OptNNPlusExpr();
						numPlus.Positive = optimized.Positive.ConvertAll<OptNExprBase>(delegate(OptExprBase expr)
								{
									return OptExprBase.AsDefinitelyNumExpr(expr, null);
								});
						numPlus.Negative = optimized.Negative.ConvertAll<OptNExprBase>(delegate(OptExprBase expr)
								{
									return OptExprBase.AsDefinitelyNumExpr(expr, null);
								});
						return numPlus.Optimize();
					}
					else
					{
						// Mixed or undetermined operand types keep this general node, whose Calc
						// decides between text and number at run time.
						return optimized;
					}
					
				}
				
			}
			
		}
		
		/// <summary>
		/// Trims each list's capacity to its count and recurses into every operand.
		/// </summary>
		public override void ClampLists()
		{
			Positive.Capacity = Positive.Count;
			Negative.Capacity = Negative.Count;
			var positives = Positive.GetEnumerator();
			while (positives.MoveNext())
			{
				var item = positives.Current;
				item.ClampLists();
			}
			var negatives = Negative.GetEnumerator();
			while (negatives.MoveNext())
			{
				var item = negatives.Current;
				item.ClampLists();
			}
		}
		
		/// <summary>
		/// Yields the operands' steps first, positives then negatives, and this node's Calc last,
		/// so every operand result is set before Calc reads it.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<System.Action> GetCalc()
		{
			var pn = System.Linq.Enumerable.Concat<OptExprBase>(Positive, Negative);
			foreach (var n in pn)
			{
				var cc = n.GetCalc();
				foreach (var c in cc)
					yield return c;
			}
			yield return Calc;
		}
		
		/// <summary>
		/// Layout: two tag bytes, the positive count as a 32-bit int, each positive operand, then
		/// the negative count and each negative operand.
		/// </summary>
		public override void Save(System.IO.BinaryWriter bw)
		{
			bw.Write((byte)2);
			bw.Write((byte)4);
			bw.Write(Positive.Count);
			var positives = Positive.GetEnumerator();
			while (positives.MoveNext())
			{
				var item = positives.Current;
				item.Save(bw);
			}
			bw.Write(Negative.Count);
			var negatives = Negative.GetEnumerator();
			while (negatives.MoveNext())
			{
				var item = negatives.Current;
				item.Save(bw);
			}
		}
		
		/// <summary>
		/// Reads from the positive count onward; the two tag bytes that Save writes are not read
		/// here. Each operand is built through OptExprBase.Load with the same value arrays.
		/// </summary>
		public OptOPlusExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			InitLists();
			int positiveCount = br.ReadInt32();
			for (int i = 1; i <= positiveCount; i++)
				Positive.Add(OptExprBase.Load(br, nv, sv, ov));
			int negativeCount = br.ReadInt32();
			for (int i = 1; i <= negativeCount; i++)
				Negative.Add(OptExprBase.Load(br, nv, sv, ov));
		}
		
		/// <summary>
		/// Renders the positives joined by '+', then each negative prefixed by '-', all inside
		/// parentheses. For example, x and y added with z subtracted gives "(x+y-z)", and z alone
		/// subtracted gives "(-z)".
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
			for (int i = 0; i <= Negative.Count - 1; i++)
			{
				sb.Append("-");
				sb.Append(Negative[i].ToString(nvn, svn, ovn));
			}
			sb.Append(")");
			res = sb.ToString();
			return res;
		}
		
		protected internal bool IsStringExpr(OptExprBase expr)
		{
			return expr.GetRes() is string;
		}
	}
	
	public class NumTransformHolder
	{
		public System.Func<IOptExpr, IOptExpr> Callback;
		
		public NumTransformHolder(System.Func<IOptExpr, IOptExpr> callback)
		{
			Callback = callback;
		}
		
		protected internal NumTransformHolder()
		{
		}
	}
	/// <summary>
	/// Applies Holder's callback and sets need_copy when a result differs by reference from its
	/// input. A callback result that is not an OptNExprBase becomes null through 'as', which also
	/// counts as a change.
	/// </summary>
	public class NumExprTransformer
	{
		public NumTransformHolder Holder;
		public bool need_copy;
		
		public OptNExprBase MapNumPositive(OptNExprBase expr)
		{
			var mapped = Holder.Callback(expr) as OptNExprBase;
			if (!object.ReferenceEquals(expr, mapped))
				need_copy = true;
			return mapped;
		}
		
		public OptNExprBase MapNumNegative(OptNExprBase expr)
		{
			var mapped = Holder.Callback(expr) as OptNExprBase;
			if (!object.ReferenceEquals(expr, mapped))
				need_copy = true;
			return mapped;
		}
	}
	/// <summary>
	/// Forwards the three stored name arrays to each operand's GetVarNames, so its methods can be
	/// passed as method groups to SelectMany.
	/// </summary>
	public class NumVarNameCollector
	{
		public string[] NumVarNames;
		public string[] StrVarNames;
		public string[] ObjVarNames;
		
		public NumVarNameCollector(string[] numVarNames, string[] strVarNames, string[] objVarNames)
		{
			NumVarNames = numVarNames;
			StrVarNames = strVarNames;
			ObjVarNames = objVarNames;
		}
		
		public System.Collections.Generic.IEnumerable<string> CollectNumPositiveNames(OptNExprBase expr)
		{
			return expr.GetVarNames(NumVarNames, StrVarNames, ObjVarNames);
		}
		
		public System.Collections.Generic.IEnumerable<string> CollectNumNegativeNames(OptNExprBase expr)
		{
			return expr.GetVarNames(NumVarNames, StrVarNames, ObjVarNames);
		}
		
		protected internal NumVarNameCollector()
		{
		}
	}
	/// <summary>
	/// Keeps the nine name sets so that Deduce can be applied to one expression at a time with a
	/// single argument.
	/// </summary>
	public class VarTypeDeducer
	{
		public System.Collections.Generic.HashSet<string> AnyNumVars;
		public System.Collections.Generic.HashSet<string> AnyStrVars;
		public System.Collections.Generic.HashSet<string> AnyObjVars;
		public System.Collections.Generic.HashSet<string> GlobalNumVars;
		public System.Collections.Generic.HashSet<string> GlobalStrVars;
		public System.Collections.Generic.HashSet<string> GlobalObjVars;
		public System.Collections.Generic.HashSet<string> LocalNumVars;
		public System.Collections.Generic.HashSet<string> LocalStrVars;
		public System.Collections.Generic.HashSet<string> LocalObjVars;
		
		public VarTypeDeducer(System.Collections.Generic.HashSet<string> anyNumVars, System.Collections.Generic.HashSet<string> anyStrVars, System.Collections.Generic.HashSet<string> anyObjVars, System.Collections.Generic.HashSet<string> globalNumVars, System.Collections.Generic.HashSet<string> globalStrVars, System.Collections.Generic.HashSet<string> globalObjVars, System.Collections.Generic.HashSet<string> localNumVars, System.Collections.Generic.HashSet<string> localStrVars, System.Collections.Generic.HashSet<string> localObjVars)
		{
			AnyNumVars = anyNumVars;
			AnyStrVars = anyStrVars;
			AnyObjVars = anyObjVars;
			GlobalNumVars = globalNumVars;
			GlobalStrVars = globalStrVars;
			GlobalObjVars = globalObjVars;
			LocalNumVars = localNumVars;
			LocalStrVars = localStrVars;
			LocalObjVars = localObjVars;
		}
		
		/// <summary>
		/// Passes the stored sets with CB_N set to true and CB_S set to false.
		/// </summary>
		public void Deduce(IOptExpr expr)
		{
			expr.DeduseVarsTypes(AnyNumVars, AnyStrVars, AnyObjVars, GlobalNumVars, GlobalStrVars, GlobalObjVars, LocalNumVars, LocalStrVars, LocalObjVars, true, false);
		}
		
		protected internal VarTypeDeducer()
		{
		}
	}
}
