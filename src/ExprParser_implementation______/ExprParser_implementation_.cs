/*
 * Turns expression text into an Expr tree, using 1-based inclusive positions that are shifted by
 * one when the string is indexed. FindNext, SmartSplit and SmartCheckAll scan the text but skip
 * quoted and parenthesized spans, and FindNext and SmartCheckAll also skip bracketed ones, so
 * separators inside those spans are ignored. GetSimpleExpr parses one operand. ParseOrderedOps
 * takes operands, each tagged with the operator before it, folds runs of pow and then runs of
 * multiply and divide into nested nodes, and builds the top PlusExpr or MltExpr. LoadFunc rebuilds
 * saved function nodes from a tag byte.
 */
using System;
using System.IO;
using System.Linq;
using PABCSystem;
using System.Collections.Generic;
using static PABCSystem.PABCSystem;
using static System.Math;

using ExprParser;
using PABCImpl = PABCSystem_implementation______.PABCSystem_implementation______;

namespace ExprParser_implementation______
{
	public enum ArithOp { none, plus, minus, Multiply, divide, pow }
	
	public class ExprParserMarker : Attribute
	{
	}
	
	[ExprParserMarker]
	public class ExprParser_implementation______
	{
		
		public const ArithOp none = ArithOp.none;
		
		public const ArithOp plus = ArithOp.plus;
		
		public const ArithOp minus = ArithOp.minus;
		
		public const ArithOp Multiply = ArithOp.Multiply;
		
		public const ArithOp divide = ArithOp.divide;
		
		public const ArithOp pow = ArithOp.pow;
		
		/// <summary>
		/// Returns the 1-based position of ch at or after from. When it meets an opening (, " or [,
		/// it recurses to that group's match and goes on after it. Example: in "a(b,c),d", looking
		/// for ',' from 1, the ( at 2 jumps to its ) at 6, and the result is 7. The ch test comes
		/// before the group tests, so a closing quote is found before it could be read as a new
		/// opener. Running off the end throws with the original start.
		/// </summary>
		public static int FindNext(string self, int from, char ch)
		{
			int result;
			int SelfFrom = from;
			while (true)
			{
				if (from > self.Length) throw new ExprParser.CorrespondingCharNotFoundException(self, ch, SelfFrom);
				if (self[from - 1] == ch)
				{
					result = from; break;
				}
				if (self[from - 1] == '(') from = FindNext(self, from + 1, ')'); else if (self[from - 1] == '\"') from = FindNext(self, from + 1, '\"'); else if (self[from - 1] == '[') from = FindNext(self, from + 1, ']');
				from = from + 1;
			}
			return result;
		}
		
		/// <summary>
		/// Splits the text on str outside quoted and parenthesized spans; square brackets are not
		/// skipped here. An empty text or c = 0 gives one empty part, c = 1 gives the whole text,
		/// and a negative c means no limit. Example: "f(a,b),c" split on "," gives "f(a,b)" and
		/// "c".
		/// </summary>
		public static string[] SmartSplit(string self, string str = " ", int c = -1)
		{
			
			string[] res;
			
			int n = 1;
			List<int> indexes;
			if (self == "" || c == 0)
			{
				res = new string[] { "" };
			}
			else if (c == 1)
			{
				res = new string[] { self };
			}
			else
			{
				c = c - 1;
				indexes = new List<int>();
				// The bound keeps the whole separator inside the text when it is compared at
				// position n.
				while (n + str.Length - 1 <= self.Length)
				{
					if (self[n - 1] == '\"') n = FindNext(self, n + 1, '\"'); else if (self[n - 1] == '(') n = FindNext(self, n + 1, ')'); else if (PABCImpl.To(1, str.Length).All(i => self[n + i - 2] == str[i - 1]))
					{
						indexes.Add(n);
						// Since c was reduced by one, the scan stops after c-1 separators and the
						// last part keeps the rest. Example: "a b c" with c = 2 gives "a" and "b
						// c".
						if (indexes.Count == c) break;
					}
					n = n + 1;
				}
				if (indexes.Count == 0)
				{
					res = new string[] { self };
				}
				else
				{
					res = new string[indexes.Count + 1];
					// A separator at the very start or end of the text yields an empty first or
					// last part.
					res[0] = self.Substring(0, indexes[0] - 1);
					for (int i = 0, _to = indexes.Count - 2; i <= _to; i++)
					{
						res[i + 1] = self.Substring(indexes[i] + str.Length - 1, indexes[i + 1] - indexes[i] - str.Length);
					}
					res[res.Length - 1] = self.Substring(indexes[indexes.Count - 1] + str.Length - 1);
				}
			}
			return res;
		}
		
		/// <summary>
		/// True when every character outside a group passes f or is in allowed_chars. The opening
		/// (, " or [ of a group is itself tested, then the scan jumps to its match, and the loop
		/// step moves past the closing character.
		/// </summary>
		public static bool SmartCheckAll(string self, Func<char, bool> f, params char[] allowed_chars)
		{
			for (int i = 1, _to = self.Length; i <= _to; i++)
			{
				if (!(f(self[i - 1]) || allowed_chars.Contains(self[i - 1])))
				{
					return false;
				}
				if (self[i - 1] == '(') i = FindNext(self, i + 1, ')'); else if (self[i - 1] == '\"') i = FindNext(self, i + 1, '\"'); else if (self[i - 1] == '[') i = FindNext(self, i + 1, ']');
			}
			return true;
		}
		
		/// <summary>
		/// Parses the inclusive 1-based range si1..si2 as one operand, and throws
		/// EmptyExprException when the range is empty.
		/// </summary>
		public static Expr GetSimpleExpr(string text, int si1, int si2)
		{
			if (si1 > si2) throw new EmptyExprException(text, si1);
			{
				Expr result = null;
				if (text[si1 - 1] == '(')
				{
					// A group that is followed by a [a..b] slice ending at si2 becomes
					// cutstr(group text with its parentheses, a, b). Example: for "(s)[1..2]",
					// closeInd is 3, strPart is "(s)" and the bounds are "1" and "2".
					if (text[si2 - 1] == ']')
					{
						int closeInd = FindNext(text, si1 + 1, ')');
						string strPart = text.Substring(si1 - 1, closeInd - si1 + 1);
						var bounds = SmartSplit(text.Substring(closeInd + 1, si2 - closeInd - 1 - 1), "..", -1);
						// The slice must hold exactly one top-level "..", or InvalidUseOfStrCut is
						// thrown.
						if (bounds.Length != 2) throw new InvalidUseOfStrCut(text);
						result = new FuncExpr("cutstr", new string[3]
						{
							strPart,
							bounds[0],
							bounds[1]
						});
					}
					else
					{
						// Otherwise only the inside of the parentheses, si1+1..si2-1, is parsed
						// again.
						result = Expr.FromString(text, si1 + 1, si2 - 1);
					}
				}
				else if (text[si1 - 1] == '\"')
				{
					int closeQuote = FindNext(text, si1 + 1, '\"');
					// A string literal followed by [ is sliced into cutstr the same way, but its ]
					// has to close exactly at si2.
					if (closeQuote != si2 && text[closeQuote + 1 - 1] == '[')
					{
						if (FindNext(text, closeQuote + 2, ']') != si2) throw new ExtraCharsException(text, si1, si2, FindNext(text, closeQuote + 2, ']'));
						string strPart = text.Substring(si1 - 1, closeQuote - si1 + 1);
						var bounds = SmartSplit(text.Substring(closeQuote + 1, si2 - closeQuote - 1 - 1), "..", -1);
						if (bounds.Length != 2) throw new InvalidUseOfStrCut(text);
						result = new FuncExpr("cutstr", new string[3]
						{
							strPart,
							bounds[0],
							bounds[1]
						});
					}
					else
					{
						if (closeQuote != si2) throw new ExtraCharsException(text, si1, si2, closeQuote);
						// Takes the characters between the quotes, with no escape handling.
						// Example: "ab" at positions 1..4 gives Substring(1, 2), which is ab.
						result = new SLiteralExpr(text.Substring(si1, si2 - si1 - 1));
					}
				}
				else
				{
					string part = text.Substring(si1 - 1, si2 - si1 + 1);
					double number;
					// A fresh NumberFormatInfo is culture-independent with '.' as the decimal
					// point, and AllowDecimalPoint alone rejects signs, exponents, spaces and
					// group separators. Such text falls through to the checks for a name or a
					// call.
					if (double.TryParse(part, System.Globalization.NumberStyles.AllowDecimalPoint, new System.Globalization.NumberFormatInfo(), out number))
						return new NLiteralExpr(number);
					else if (SmartCheckAll(part, a => PABCImpl.IsLetter(a) || PABCImpl.IsDigit(a), '_', '[', '.')) return new VarExpr(part); else if (!SmartCheckAll(part, a => a != '(') && (FindNext(part, FindNext(part, 1, '(') + 1, ')') == si2 - si1 + 1))
					{
						int openInd = FindNext(part, 1, '(');
						// The name is the text before the (, and the arguments are its top-level
						// comma parts, so f() gets one empty argument.
						return new FuncExpr(part.Substring(0, openInd - 1), SmartSplit(part.Substring(openInd, part.Length - openInd - 1), ",", -1));
					}
					else throw new CanNotParseException(part);
				}
				return result;
			}
		}
		
		public static Expr GetSimpleExpr(string text, ExprCoord ec)
		{
			return GetSimpleExpr(text, ec.Index1, ec.Index2);
		}
		
		/// <summary>
		/// The loops start at the second node, so the first operand's tag is never read as a binary
		/// operator during grouping. A run of pow tags takes the operand before the first ^ and
		/// every ^ operand into one flat PowExpr. The PowExpr carries that first operand's tag and
		/// replaces the run in place. Example: 2*a^b becomes [(none,2),(Multiply,Pow[a,b])] and
		/// then one MltExpr [2, Pow].
		/// </summary>
		public static ComplexExpr ParseOrderedOps(string text, List<ExprCoord> cl)
		{
			LinkedList<Tuple<ArithOp, Expr>> operations = new LinkedList<Tuple<ArithOp, Expr>>(from ec in cl select Tuple.Create<ArithOp, Expr>(ec.Op, GetSimpleExpr(text, ec)));
			{
				List<Tuple<ArithOp, Expr>> powGroup = new List<Tuple<ArithOp, Expr>>(); bool inPows = false;
				LinkedListNode<Tuple<ArithOp, Expr>> powNode = operations.First.Next;
				while (powNode != null)
				{
					if (inPows)
					{
						if (powNode.Value.Item1 == pow)
						{
							powGroup.Add(powNode.Value);
						}
						else
						{
							inPows = false;
							{
								PowExpr pe = new PowExpr();
								pe.Positive.AddRange(from elem in powGroup select elem.Item2);
								operations.AddBefore(powNode, Tuple.Create<ArithOp, Expr>(powGroup[0].Item1, pe));
								foreach (var to_del in powGroup) operations.Remove(to_del);
							}
							powGroup.Clear();
						}
					}
					else if (powNode.Value.Item1 == pow)
					{
						inPows = true;
						powGroup.Add(powNode.Previous.Value);
						powGroup.Add(powNode.Value);
					}
					powNode = powNode.Next;
				}
				if (inPows)
				{
					inPows = false;
					PowExpr pe = new PowExpr();
					pe.Positive.AddRange(from elem in powGroup select elem.Item2);
					operations.AddLast(Tuple.Create<ArithOp, Expr>(powGroup[0].Item1, pe));
					foreach (var to_del in powGroup) operations.Remove(to_del);
				}
				powGroup.Clear();
			}
			{
				List<Tuple<ArithOp, Expr>> mltGroup = new List<Tuple<ArithOp, Expr>>(); bool inMlts = false;
				LinkedListNode<Tuple<ArithOp, Expr>> mltNode = operations.First.Next;
				while (mltNode != null)
				{
					if (inMlts)
					{
						if ((mltNode.Value.Item1 == Multiply) || (mltNode.Value.Item1 == divide))
						{
							mltGroup.Add(mltNode.Value);
						}
						else
						{
							inMlts = false;
							{
								// The first operand of a run is always a factor, and later
								// operands go to Positive for * and Negative for /. Example: a/b*c
								// gives Positive [a, c] and Negative [b].
								MltExpr me = new MltExpr();
								me.Positive.Add(mltGroup.First().Item2);
								me.Positive.AddRange((from el in mltGroup.Skip(1) where el.Item1 == Multiply select el.Item2));
								me.Negative.AddRange((from el in mltGroup.Skip(1) where el.Item1 == divide select el.Item2));
								operations.AddBefore(mltNode, Tuple.Create<ArithOp, Expr>(mltGroup[0].Item1, me));
								foreach (var to_del in mltGroup) operations.Remove(to_del);
							}
							mltGroup.Clear();
						}
					}
					else if ((mltNode.Value.Item1 == Multiply) || (mltNode.Value.Item1 == divide))
					{
						inMlts = true;
						mltGroup.Add(mltNode.Previous.Value);
						mltGroup.Add(mltNode.Value);
					}
					mltNode = mltNode.Next;
				}
				if (inMlts)
				{
					MltExpr me = new MltExpr();
					me.Positive.Add(mltGroup.First().Item2);
					me.Positive.AddRange((from el in mltGroup.Skip(1) where el.Item1 == Multiply select el.Item2));
					me.Negative.AddRange((from el in mltGroup.Skip(1) where el.Item1 == divide select el.Item2));
					operations.AddLast(Tuple.Create<ArithOp, Expr>(mltGroup[0].Item1, me));
					foreach (var to_del in mltGroup) operations.Remove(to_del);
				}
				mltGroup.Clear();
			}
			ComplexExpr result;
			// After grouping, a lone node whose tag isn't minus becomes the result through an as
			// cast. When every tag is above minus (Multiply, divide, pow), the nodes form a
			// product. Otherwise they form a sum in which minus tags go to Negative and all other
			// tags, the first included, go to Positive. Example: a-b*c ends as a PlusExpr with
			// Positive [a] and Negative [Mlt[b, c]].
			if (operations.Count == 1 && operations.First.Value.Item1 != minus) result = operations.First.Value.Item2 as ComplexExpr; else if ((from a in operations select (int)a.Item1 > 2).All(a => a))
			{
				result = new MltExpr();
				LinkedListNode<Tuple<ArithOp, Expr>> memNode = operations.First;
				while (memNode != null)
				{
					if (memNode.Value.Item1 == divide) (result as MltExpr).Negative.Add(memNode.Value.Item2); else(result as MltExpr).Positive.Add(memNode.Value.Item2);
					memNode = memNode.Next;
				}
			}
			else
			{
				result = new PlusExpr();
				LinkedListNode<Tuple<ArithOp, Expr>> memNode = operations.First;
				while (memNode != null)
				{
					if (memNode.Value.Item1 == minus) (result as PlusExpr).Negative.Add(memNode.Value.Item2); else(result as PlusExpr).Positive.Add(memNode.Value.Item2);
					memNode = memNode.Next;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Maps each known tag to one function class, whose constructor reads the rest of the node
		/// from br using nv, sv and ov. Any other tag throws InvalidFuncTException.
		/// </summary>
		public static IOptFuncExpr LoadFunc(System.IO.BinaryReader br, byte t, double[] nv, string[] sv, object[] ov)
		{
			switch (t)
			{
				case 1:
				return new OptFunc_Length(br, nv, sv, ov);
				case 2:
				return new OptFunc_Num(br, nv, sv, ov);
				case 3:
				return new OptFunc_Ord(br, nv, sv, ov);
				case 4:
				return new OptFunc_DeflyNum(br, nv, sv, ov);
				case 5:
				return new OptFunc_Str(br, nv, sv, ov);
				case 6:
				return new OptFunc_CutStr(br, nv, sv, ov);
				
				default:
				throw new InvalidFuncTException(t);
				
			}
		}
		
	}
	
	/// <summary>
	/// Extension form of ExprParser_implementation______.SmartSplit, for line.SmartSplit(" ", 2).
	/// </summary>
	public static class SmartSplitExtension
	{
		public static string[] SmartSplit(this string self, string str = " ", int c = -1) => ExprParser_implementation______.SmartSplit(self, str, c);
	}
	
	/// <summary>
	/// Holds an Action by reference, such as the DeflyNum "ifnot" callback.
	/// </summary>
	public class ActionWrapper
	{
		public Action a;
		
		public ActionWrapper(Action a)
		{
			this.a = a;
		}
		
		public void Invoke() => a();
	}
	
}
