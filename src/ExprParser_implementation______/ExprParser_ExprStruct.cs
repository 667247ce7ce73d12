/*
 * Small mutable holders for parsing: text and an offset for matching a pattern against a copy of
 * the input, an operator with two indexes that locate a sub-expression, and a source text that
 * turns such a coordinate into a parsed expression.
 */
using System;

namespace ExprParser_implementation______
{
    public class TextHolder
    {
        public void EnsureText()
        {
            if (this.str == null) this.str="";
        }
		public string str;
		
		public TextHolder(string _str) : this() { {  this.str = _str; } }
		
		protected internal TextHolder()
		{
			EnsureText();
		}
	}
	public class PatternState
	{
        public void Init()
        {
        }
		public TextHolder Holder;
		
		public int Offset;
		
		public PatternState()
		{
			Init();
		}
	}
	public class PatternMatcher
	{
        public void EnsureCopy()
        {
            if (this.self_copy == null) this.self_copy="";
        }
        /// <summary>
        /// a is 1-based and the offset is shifted as well: with Offset 5 and a 1, self_copy[4] is
        /// compared with Holder.str[0].
        /// </summary>
        public Boolean MatchCharAt(int a)
        {
            return self_copy[Pattern.Offset + a - 2] == Pattern.Holder.str[a - 1];
        }
		public PatternState Pattern;
		
		public string self_copy;
		
		public PatternMatcher()
		{
			EnsureCopy();
		}
	}
    public struct ExprCoord
    {
        public ArithOp Op;
        public int Index1;
        public int Index2;
        public void Initialize()
        {
        }
        public void Finish()
        {
        }
        /// <summary>
        /// Equal only when the operator and both indexes match.
        /// </summary>
        public static Boolean operator ==(ExprCoord a, ExprCoord b)
        {
            return a.Op == b.Op && a.Index1 == b.Index1 && a.Index2 == b.Index2;
        }
        public static Boolean operator !=(ExprCoord a, ExprCoord b)
        {
            return !(a == b);
        }
    }
	public class SimpleExprSource
	{
        public void EnsureTextSet()
        {
            if (this.text == null) this.text="";
        }
        /// <summary>
        /// Pairs the coordinate's operator with the expression that GetSimpleExpr parses from text
        /// at that coordinate.
        /// </summary>
        public Tuple<ArithOp, ExprParser.Expr> GetOpExpr(ExprCoord a)
        {
            return Tuple.Create(a.Op, ExprParser_implementation______.GetSimpleExpr(text, a));
        }
		public string text;
		
		public SimpleExprSource(string _text) : this() { {  this.text = _text; } }
		
		protected internal SimpleExprSource()
		{
			EnsureTextSet();
		}
	}
	public class IndexHolder
	{
        public void Init()
        {
        }
		public int Index;
		
		public IndexHolder(int _i1) : this() { {  this.Index = _i1; } }
		
		protected internal IndexHolder()
		{
			Init();
		}
	}
}
