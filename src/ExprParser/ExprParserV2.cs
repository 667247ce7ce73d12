/*
 * Defines the expression parser's error types, its bookkeeping of source character ranges, the
 * tree parsed from text, and the base of the optimized, evaluable tree. Expr.FromString scans a
 * 1-based inclusive character range, skipping bracketed and quoted spans and handing each
 * remaining operator character to a coordinate tracker; the collected coordinates go to
 * ParseOrderedOps or GetSimpleExpr to become nodes. Context areas record which character ranges an
 * element covers, and Combine flattens and merges them into as few ranges as possible. OptExprBase
 * routes its recursive passes (optimizing, variable substitution, type deduction) through
 * TransformAllSubExprs, and Load rebuilds nodes from a two-byte tag read from a BinaryReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

using PABCSystem_implementation______;
using ExprParser_implementation______;
using static ExprParser_implementation______.ExprParser_implementation______;

namespace ExprParser
{
    /// <summary>
    /// Raised when characters are left over after an expression; the message receives the offending
    /// slice and a position.
    /// </summary>
    public class ExtraCharsException : ExprParsingException
    {
        protected internal ExtraCharsException()
        {
        }

        /// <summary>
        /// i1 and i2 are a 1-based inclusive range, hence Substring(i1 - 1, i2 - i1 + 1): for i1 =
        /// 3 and i2 = 5 this is Substring(2, 3), the characters at positions 3 to 5. im is only
        /// passed into the message format.
        /// </summary>
        public ExtraCharsException(string str, int i1, int i2, int im)
        :
        base(str, string.Format(LocaleData.LocaleData.Translate("Expr|ExtraChars"), str.Substring(i1 - 1, i2 - i1 + 1), im)) { }
    }

    public class EmptyExprException : ExprParsingException
    {
        protected internal EmptyExprException()
        {
        }

        /// <summary>
        /// pos is the 1-based position where an expression should start; FromString throws this
        /// when its range starts past its end, as with an empty string.
        /// </summary>
        public EmptyExprException(string str, int pos)
        :
        base(str, string.Format(LocaleData.LocaleData.Translate("Expr|EmptyExpr"), pos)) { }
    }

    public class CanNotParseException : ExprParsingException
    {
        protected internal CanNotParseException()
        {
        }

        public CanNotParseException(string str)
        :
        base(str, LocaleData.LocaleData.Translate("Expr|CanNotParse")) { }
    }

    public class InvalidUseOfStrCut : ExprParsingException
    {
        protected internal InvalidUseOfStrCut()
        {
        }

        public InvalidUseOfStrCut(string str)
        :
        base(str, LocaleData.LocaleData.Translate("Expr|InvalidStrCut")) { }
    }

    public class InvalidVarException : ExprParsingException
    {
        protected internal InvalidVarException()
        {
        }

        /// <summary>
        /// vname is passed as the base's first argument in place of source text, and why fills the
        /// message placeholder.
        /// </summary>
        public InvalidVarException(string vname, string why)
        :
        base(vname, string.Format(LocaleData.LocaleData.Translate("Expr|InvalidVar"), why)) { }
    }

    /// <summary>
    /// Base for errors raised against an expression object rather than against source text: Sender
    /// is the offending element and ExtraInfo carries named values for whoever handles the error.
    /// </summary>
    public abstract class ExprCompilingException : Exception
    {
        protected internal ExprCompilingException()
        {
        }

        public object Sender;
        public Dictionary<string, object> ExtraInfo = new Dictionary<string, object>();

        /// <summary>
        /// The message embeds Sender through its ToString, so an Expr sender prints in the rebuilt
        /// form its ToString gives. Args are copied with Dictionary.Add, so two args with the same
        /// key throw ArgumentException from this constructor.
        /// </summary>
        public ExprCompilingException(object Sender, string text, params KeyValuePair<string, object>[] args)
        :
        base($"Compiling exception in [> {Sender} <]: " + text)
        {
            this.Sender = Sender;

            foreach (var i in args)
                ExtraInfo.Add(i.Key, i.Value);
        }
    }

    public class UnknownFunctionNameException : ExprCompilingException
    {
        protected internal UnknownFunctionNameException()
        {
        }

        public UnknownFunctionNameException(object sender, string func_name)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|UnknownFunction"), func_name)) { }
    }

    public class InvalidFuncParamCountException : ExprCompilingException
    {
        protected internal InvalidFuncParamCountException()
        {
        }

        public InvalidFuncParamCountException(object sender, string func_name, int exp_c, int fnd_c)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|FuncParamCount"), func_name, exp_c, fnd_c)) { }
    }

    public class InvalidFuncParamTypesException : ExprCompilingException
    {
        protected internal InvalidFuncParamTypesException()
        {
        }

        /// <summary>
        /// param_n is zero-based and is shown plus one; a null found type prints as "null" instead
        /// of the empty text string.Format gives for null.
        /// </summary>
        public InvalidFuncParamTypesException(object sender, string func_name, int param_n, Type exp_t, Type fnd_t)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|FuncParamType"), func_name, param_n + 1, exp_t, (object)fnd_t ?? "null")) { }
    }

    public class CannotSubStringExprException : ExprCompilingException
    {
        protected internal CannotSubStringExprException()
        {
        }

        /// <summary>
        /// The offending operand goes into ExtraInfo under the key "sub" instead of into the
        /// message text; the division and multiplication exceptions below do the same under their
        /// own keys.
        /// </summary>
        public CannotSubStringExprException(object sender, object sub)
        :
        base(sender, LocaleData.LocaleData.Translate("Expr|CannotSubString"), new KeyValuePair<string, object>("sub", sub)) { }
    }

    public class CannotDivStringExprException : ExprCompilingException
    {
        protected internal CannotDivStringExprException()
        {
        }

        public CannotDivStringExprException(object sender, object numr, object denomr)
        :
        base(sender, LocaleData.LocaleData.Translate("Expr|CannotDivString"), new KeyValuePair<string, object>("numr", numr), new KeyValuePair<string, object>("denomr", denomr)) { }
    }

    public class CannotMltALotStringsException : ExprCompilingException
    {
        protected internal CannotMltALotStringsException()
        {
        }

        public CannotMltALotStringsException(object sender, object strs)
        :
        base(sender, LocaleData.LocaleData.Translate("Expr|CannotMltStrings"), new KeyValuePair<string, object>("strs", strs)) { }
    }

    public class CannotPowStringException : ExprCompilingException
    {
        protected internal CannotPowStringException()
        {
        }

        public CannotPowStringException(object sender)
        :
        base(sender, LocaleData.LocaleData.Translate("Expr|CannotPowString")) { }
    }

    public class TooBigStringException : ExprCompilingException
    {
        protected internal TooBigStringException()
        {
        }

        public TooBigStringException(object sender, System.Numerics.BigInteger str_l)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|TooBigString"), str_l)) { }
    }

    public class CanNotMltNegStringException : ExprCompilingException
    {
        protected internal CanNotMltNegStringException()
        {
        }

        public CanNotMltNegStringException(object sender, System.Numerics.BigInteger k)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|CanNotMltNegString"), k)) { }
    }

    public class ExpectedNumValueException : ExprCompilingException
    {
        protected internal ExpectedNumValueException()
        {
        }

        public ExpectedNumValueException(object sender)
        :
        base(sender, LocaleData.LocaleData.Translate("Expr|ExpectedNum")) { }
    }

    public class CannotConvertToIntException : ExprCompilingException
    {
        protected internal CannotConvertToIntException()
        {
        }

        public CannotConvertToIntException(object sender, object val)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|CannotConvertToInt"), val)) { }
    }

    public class CutOutOfRangeException : ExprCompilingException
    {
        protected internal CutOutOfRangeException()
        {
        }

        /// <summary>
        /// s.Length is passed as a fourth format argument, so the message can show the valid length
        /// next to the requested i1 and i2.
        /// </summary>
        public CutOutOfRangeException(object sender, string s, System.Numerics.BigInteger i1, System.Numerics.BigInteger i2)
        :
        base(sender, string.Format(LocaleData.LocaleData.Translate("Expr|CutOutOfRange"), s, i1, i2, s.Length)) { }
    }

    /// <summary>
    /// Base for errors raised while reading a saved tree; it passes null as the first argument to
    /// InnerException and prefixes the text with "LoadException: ".
    /// </summary>
    public abstract class LoadException : InnerException
    {
        public LoadException(string text, params KeyValuePair<string, object>[] args)
        :
        base(null, $"LoadException: {text}", args) { }

        protected internal LoadException()
        {
        }
    }

    public class InvalidExprTException : LoadException
    {
        protected internal InvalidExprTException()
        {
        }

        /// <summary>
        /// t1 and t2 are the two tag bytes OptExprBase.Load read; any pair Load does not map to a
        /// node type ends up here.
        /// </summary>
        public InvalidExprTException(byte t1, byte t2)
        :
        base(string.Format(LocaleData.LocaleData.Translate("Expr|InvalidExprT"), t1, t2)) { }
    }

    public class InvalidFuncTException : LoadException
    {
        protected internal InvalidFuncTException()
        {
        }

        /// <summary>
        /// t is the function tag byte; which values are valid is decided by LoadFunc.
        /// </summary>
        public InvalidFuncTException(byte t)
        :
        base(string.Format(LocaleData.LocaleData.Translate("Expr|InvalidFuncT"), t)) { }
    }

    /// <summary>
    /// A single contiguous range of character positions from StartPos to EndPos, both ends
    /// included, as the arithmetic in TryCombine treats them.
    /// </summary>
    public sealed class SimpleExprContextArea : ExprContextArea
    {
        protected internal SimpleExprContextArea()
        {
        }

        public int StartPos, EndPos;

        /// <summary>
        /// A simple area is its own only sub-area, which is where the recursive flattening below
        /// stops.
        /// </summary>
        public override IList<ExprContextArea> GetSubAreas() => new ExprContextArea[] { this };
        /// <summary>
        /// Flattens any area tree into its simple leaves: complex areas recurse through
        /// ExpandToSimpleAreas and simple ones yield themselves, so nesting of any depth ends in
        /// one flat sequence.
        /// </summary>
        public static IEnumerable<SimpleExprContextArea> GetAllSimpleAreas(ExprContextArea a) => a.GetSubAreas().SelectMany(ExpandToSimpleAreas);
        protected internal static IEnumerable<SimpleExprContextArea> ExpandToSimpleAreas(ExprContextArea a) => (a is SimpleExprContextArea) ? (new SimpleExprContextArea[] { a as SimpleExprContextArea }).Cast<SimpleExprContextArea>() : GetAllSimpleAreas(a);

        /// <summary>
        /// Merges a2 into a1 when they overlap or touch. a1 is replaced by a new area rather than
        /// modified, so other references to the old a1 keep its values; a2 is never changed. When
        /// the ranges are apart it returns false and leaves a1 as it was.
        /// </summary>
        public static bool TryCombine(ref SimpleExprContextArea a1, SimpleExprContextArea a2)
        {
            bool res = false;

            // The first two tests widen a2 by one on each side, so adjacent ranges also merge: a1
            // = [5,7] and a2 = [8,10] give 7 >= 7 and 7 <= 11, producing [5,10]. The third test
            // catches a2 lying inside a1, where neither end of a1 falls within a2. [1,2] and [5,6]
            // fail all three.
            if
            (
                (a1.StartPos >= a2.StartPos - 1) & (a1.StartPos <= a2.EndPos + 1)
                ||
                (a1.EndPos >= a2.StartPos - 1) & (a1.EndPos <= a2.EndPos + 1)
                ||
                (a2.StartPos >= a1.StartPos) & (a2.EndPos <= a1.EndPos)
            )
            {
                a1 = new SimpleExprContextArea
                (
                    p1: PABCSystem.PABCSystem.Min(a1.StartPos, a2.StartPos),
                    p2: PABCSystem.PABCSystem.Max(a1.EndPos, a2.EndPos),
                    debug_name: new[] { a1.debug_name, a2.debug_name }.Where(a => a != "").JoinIntoString("+")
                );
                res = true;
            }

            return res;
        }

        /// <summary>
        /// The fields are set before the p2 &lt; p1 check, so the thrown exception carries the
        /// rejected area with its positions; a one-character area has p1 == p2.
        /// </summary>
        public SimpleExprContextArea(int p1, int p2, string debug_name = "")
        {
            this.StartPos = p1;
            this.EndPos = p2;

            this.debug_name = debug_name;

            if (p2 < p1)
                throw new UnexpectedExprContextDataException(this);
        }
    }

    /// <summary>
    /// A list of separate simple ranges, held in SubAreas, for an element whose source is not one
    /// contiguous span; Combine builds it when the merged ranges stay apart.
    /// </summary>
    public sealed class ComplexExprContextArea : ExprContextArea
    {
        public ComplexExprContextArea()
        {
        }

        public IList<ExprContextArea> SubAreas;
        public override IList<ExprContextArea> GetSubAreas() => SubAreas;

        /// <summary>
        /// Flattens every given area into simple ranges, merges them until none overlap or touch,
        /// and returns a single SimpleExprContextArea if everything joined into one range, or a
        /// ComplexExprContextArea otherwise. With no areas given, the result is a complex area with
        /// an empty list.
        /// </summary>
        public static ExprContextArea Combine(string debug_name, params ExprContextArea[] a)
        {
            ExprContextArea res;

            List<SimpleExprContextArea> lst = new List<SimpleExprContextArea>(a.SelectMany(SimpleExprContextArea.GetAllSimpleAreas));
            // Copies without debug names are merged, so the caller's areas keep theirs.
            lst = lst.ConvertAll(area => new SimpleExprContextArea(area.StartPos, area.EndPos));
            while (MergeOverlappingAreas(lst)) ;

            if (lst.Count == 1)
            {
                res = lst[0];
                // Renaming affects only the copy made above, never one of the caller's areas.
                res.debug_name = debug_name;
            }
            else
            {
                res = new ComplexExprContextArea { SubAreas = lst.ConvertAll(area => area as ExprContextArea), debug_name = debug_name };
            }

            return res;
        }

        /// <summary>
        /// Finds one pair that TryCombine can join, stores the merged area at the lower index,
        /// removes the higher one and returns true at once. It returns false when no pair joins,
        /// which includes lists of zero or one area. Only one merge happens per call, so the caller
        /// loops.
        /// </summary>
        public static bool MergeOverlappingAreas(List<SimpleExprContextArea> lst)
        {
            for (int i = lst.Count - 2; i >= 0; i--)
            {
                for (int j = lst.Count - 1; j >= i + 1; j--)
                {
                    // TryCombine takes its first argument by ref, so the list element is copied
                    // into a local and written back only when the merge succeeds.
                    var area = lst[i];
                    if (SimpleExprContextArea.TryCombine(ref area, lst[j]))
                    {
                        lst[i] = area;
                        lst.RemoveAt(j);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Names the result by joining the non-empty debug names of the given areas with "+"; names
        /// of areas nested inside them are not included.
        /// </summary>
        public static ExprContextArea Combine(params ExprContextArea[] a) => Combine(a.Select(_ => _.debug_name).Where(_ => _ != "").JoinIntoString("+"), a);
    }

    /// <summary>
    /// Node of the tree parsed from source text.
    /// </summary>
    public abstract class Expr
    {
        /// <summary>
        /// A NumberFormatInfo made with its constructor is culture-independent, so numbers print
        /// with "." as the decimal separator whatever the current culture is.
        /// </summary>
        public static NumberFormatInfo InvariantNumberFormat = new NumberFormatInfo();

        public Expr()
        {
        }

        /// <summary>
        /// Parses the whole string; positions are 1-based and inclusive, so the range is 1 to
        /// text.Length, and an empty string fails with EmptyExprException.
        /// </summary>
        public static Expr FromString(string text) => FromString(text, 1, text.Length);

        /// <summary>
        /// Parses text from position i1 to i2, 1-based and inclusive. A leading sign or opening
        /// quote is consumed to set the first coordinate's operator and start; the rest is scanned
        /// character by character, jumping over bracketed and quoted spans and passing every other
        /// operator character to the tracker. The last coordinate is closed at i2, then several
        /// coordinates go to ParseOrderedOps and a single one to GetSimpleExpr.
        /// </summary>
        public static Expr FromString(string text, int i1, int i2)
        {
            bool neg_sec = false;

            // The scan position lives in this IndexHolder, which becomes the tracker's Counter, so
            // the tracker's own methods such as AddOperation work on the same position as this
            // method.
            IndexHolder fcr = new IndexHolder(i1);

            ExprCoordTracker uses_other_expr = new ExprCoordTracker();
            uses_other_expr.Counter = fcr;
            uses_other_expr.Coords = new List<ExprCoord>();

            // A range that starts past its end, such as 1 to 0 for an empty string, holds no
            // expression.
            if (uses_other_expr.Counter.Index > i2)
                throw new EmptyExprException(text, uses_other_expr.Counter.Index);

            // The first character is handled separately because a leading + or - is a sign on the
            // first term, not a binary operator; the string index is Index - 1 because positions
            // are 1-based.
            switch (text[uses_other_expr.Counter.Index - 1])
            {
                case '+':
                    {
                        uses_other_expr.curr.Op = ArithOp.none;
                        uses_other_expr.Counter.Index++;
                        uses_other_expr.curr.Index1 = uses_other_expr.Counter.Index;
                    }
                    break;

                case '-':
                    {
                        // Example: "-x" with range 1 to 2 sets Op to minus and Index1 to 2; the
                        // loop then steps past x to 3 and stops, and the single coordinate [2,2]
                        // ends up in the Negative list of a PlusExpr.
                        uses_other_expr.curr.Op = ArithOp.minus;
                        uses_other_expr.Counter.Index++;
                        uses_other_expr.curr.Index1 = uses_other_expr.Counter.Index;
                    }
                    break;

                case '"':
                    {
                        uses_other_expr.curr.Op = ArithOp.none;
                        // A leading string literal starts at its quote, which stays inside the
                        // term, and the scan resumes after the closing quote that FindNext finds,
                        // so operator characters inside the literal are never passed to the
                        // tracker.
                        uses_other_expr.curr.Index1 = uses_other_expr.Counter.Index;
                        uses_other_expr.Counter.Index = FindNext(text, uses_other_expr.Counter.Index + 1/*До закр. кавычек*/, '"') + 1/*Включая закр. кавычки*/;
                    }
                    break;

                default:
                    {
                        // Other allowed first characters start a term without being consumed, so
                        // an opening bracket is then jumped over whole by the loop. Anything else,
                        // such as a leading '*', throws InvalidCharException with its position.
                        if
                        (
                            char.IsDigit(text[uses_other_expr.Counter.Index - 1]) ||
                            neg_sec ||
                            char.IsLetter(text[uses_other_expr.Counter.Index - 1]) ||
                            text[uses_other_expr.Counter.Index - 1] == '_' ||
                            text[uses_other_expr.Counter.Index - 1] == '(' ||
                            text[uses_other_expr.Counter.Index - 1] == ')'
                        )
                        {
                            uses_other_expr.curr.Op = ArithOp.none;
                            uses_other_expr.curr.Index1 = uses_other_expr.Counter.Index;
                        }
                        else
                            throw new InvalidCharException(text, uses_other_expr.Counter.Index);
                    }
                    break;
            }

            // Each operator character found below is passed to the tracker's AddOperation through
            // this delegate.
            OpCollector insert = new OpCollector(uses_other_expr.AddOperation);

            // The loop stops only at exactly i2 + 1; if a jump over brackets or quotes lands
            // further on, the index check inside the switch throws ReadingOutOfRangeException
            // instead of reading past the range.
            while (uses_other_expr.Counter.Index != i2 + 1)
                switch (text[uses_other_expr.Counter.Index < i2 + 1 ? uses_other_expr.Counter.Index - 1 : throw new ReadingOutOfRangeException(text, uses_other_expr.Counter.Index)])
                {
                    case '(':
                        {
                            // The jump runs from the character after '(' to just past the ')' that
                            // FindNext returns, so operators inside a group or a function call
                            // stay in the current term.
                            uses_other_expr.Counter.Index = FindNext(text, uses_other_expr.Counter.Index + 1/*До закр. скобки*/, ')') + 1/*Включая закр. скобку*/;
                        }
                        break;

                    case '"':
                        {
                            uses_other_expr.Counter.Index = FindNext(text, uses_other_expr.Counter.Index + 1/*До закр. кавычек*/, '"') + 1/*Включая закр. кавычки*/;
                        }
                        break;

                    case '[':
                        {
                            // Square-bracketed spans are skipped the same way, so their contents
                            // are never taken as operators.
                            uses_other_expr.Counter.Index = FindNext(text, uses_other_expr.Counter.Index + 1/*До закр. скобки*/, ']') + 1/*Включая закр. скобку*/;
                        }
                        break;

                    case '+':
                        {
                            // Unlike the default case, these branches do not move the position
                            // themselves; that is left to AddOperation.
                            insert(ArithOp.plus);
                        }
                        break;

                    case '-':
                        {
                            insert(ArithOp.minus);
                        }
                        break;

                    case '*':
                        {
                            insert(ArithOp.Multiply);
                        }
                        break;

                    case '/':
                        {
                            insert(ArithOp.divide);
                        }
                        break;

                    case '^':
                        {
                            insert(ArithOp.pow);
                        }
                        break;

                    default:
                        {
                            uses_other_expr.Counter.Index = uses_other_expr.Counter.Index + 1;
                        }
                        break;
                }

            // The last term always runs to i2 and is added here, since no operator follows it.
            uses_other_expr.curr.Index2 = i2;
            uses_other_expr.Coords.Add(uses_other_expr.curr);

            // More than one coordinate means at least one operator was collected, and
            // ParseOrderedOps builds the operator nodes from them.
            if (uses_other_expr.Coords.Count > 1)
                return ParseOrderedOps(text, uses_other_expr.Coords);
            else if (uses_other_expr.Coords[0].Op == ArithOp.minus)
            {
                // A lone negated term becomes a PlusExpr with an empty Positive list and the term
                // in Negative.
                var res = new PlusExpr();
                res.Negative.Add(GetSimpleExpr(text, uses_other_expr.Coords[0]));
                return res;
            }
            else
                return GetSimpleExpr(text, uses_other_expr.Coords[0]);
        }
    }

    /// <summary>
    /// Numeric constant; ToString uses the invariant format, so 1.5 prints as "1.5".
    /// </summary>
    public sealed class NLiteralExpr : Expr
    {
        protected internal NLiteralExpr()
        {
        }

        internal double val;
        internal NLiteralExpr(double val)
        {
            this.val = val;
        }

        public override string ToString()
        {
            string res = "";
            res = val.ToString(Expr.InvariantNumberFormat);
            return res;
        }
    }

    /// <summary>
    /// String constant stored without its quotes; ToString puts them back around it.
    /// </summary>
    public sealed class SLiteralExpr : Expr
    {
        protected internal SLiteralExpr()
        {
        }

        internal string val = "";
        internal SLiteralExpr(string val)
        {
            this.val = val;
        }

        public override string ToString()
        {
            string res = "";
            res = $@"""{val}""";
            return res;
        }
    }

    /// <summary>
    /// Base for nodes that split their operands into Positive and Negative lists; what each list
    /// means depends on the subclass, as their ToString methods show.
    /// </summary>
    public abstract class ComplexExpr : Expr
    {
        public ComplexExpr()
        {
        }

        internal List<Expr> Positive = new List<Expr>();
        internal List<Expr> Negative = new List<Expr>();
    }

    public sealed class PlusExpr : ComplexExpr
    {
        public override string ToString()
        {
            string res = "";
            // Positive [a, b] with Negative [c, d] prints as (a+b-c-d).
            res = $"({Positive.JoinIntoString("+")}-{Negative.JoinIntoString("-")})";
            return res;
        }
    }

    public sealed class MltExpr : ComplexExpr
    {
        public override string ToString()
        {
            string res = "";
            // Positive [a, b] with Negative [c] prints as (a*b/c).
            res = $@"({Positive.JoinIntoString("*")}/{Negative.JoinIntoString("/")})";
            return res;
        }
    }

    public sealed class PowExpr : ComplexExpr
    {
        public override string ToString()
        {
            string res = "";
            // Only Positive is used: the first element is the base and the rest are joined by '^',
            // so [a, b, c] prints as (a^b^c). First() throws InvalidOperationException if Positive
            // is empty.
            res = $"({Positive.First()}^{Positive.Skip(1).JoinIntoString("^")})";
            return res;
        }
    }

    public sealed class FuncExpr : Expr
    {
        protected internal FuncExpr()
        {
        }

        internal string name = "";
        internal Expr[] Arguments;
        /// <summary>
        /// Each argument string is parsed at once through Expr.FromString, so a bad argument fails
        /// while the FuncExpr is being built.
        /// </summary>
        internal FuncExpr(string name, string[] par)
        {
            this.name = name;
            this.Arguments = par.ConvertAll(a => Expr.FromString(a));
        }

        public override string ToString()
        {
            string res = "";
            res = $"{name}({Arguments.JoinIntoString(",")})";
            return res;
        }
    }

    public sealed class VarExpr : Expr
    {
        protected internal VarExpr()
        {
        }

        internal string name = "";
        internal VarExpr(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            string res = "";
            res = name;
            return res;
        }
    }

    /// <summary>
    /// Base of the optimized, evaluable tree. Its passes default to recursing into children through
    /// TransformAllSubExprs, so a node with children can override that one method and inherit the
    /// recursion of every pass that goes through it.
    /// </summary>
    public abstract class OptExprBase : IOptExpr
    {
        /// <summary>
        /// Culture-independent format used by ObjToStr, so numbers turn into text with "." as the
        /// decimal separator.
        /// </summary>
        protected internal static NumberFormatInfo OptNumberFormat = new NumberFormatInfo();

        public OptExprBase()
        {
        }

        public abstract object GetRes();
        public abstract Type GetResType();

        internal Type DebugType => GetType();

        /// <summary>
        /// Wraps o in a function node that requires a numeric result; ifnot is wrapped in an
        /// ActionWrapper, and a null ifnot is passed on as null.
        /// </summary>
        public static OptNExprBase AsDefinitelyNumExpr(OptExprBase o, Action ifnot) => new OptFunc_DeflyNum(new[] { o }, ifnot != null ? new ActionWrapper(ifnot) : null);
        public static OptSExprBase AsStrExpr(OptExprBase o) => new OptFunc_Str(new[] { o });

        /// <summary>
        /// null becomes "", a string passes through, and any other value is unboxed as double, so a
        /// boxed value of another type such as int throws InvalidCastException.
        /// </summary>
        public static string ObjToStr(object o)
        {
            string res = "";

            if (o == null)
                res = "";
            else if (o is string)
                res = o as string;
            else
                res = ((double)o).ToString(OptNumberFormat);

            return res;
        }

        /// <summary>
        /// null reads as 0, a string throws ExpectedNumValueException with the string as its
        /// sender, and anything else is unboxed as double.
        /// </summary>
        public static double ObjToNum(object o)
        {
            double res = default;

            if (o != null)
            {
                if (o is string)
                    throw new ExpectedNumValueException(o);

                res = (double)o;
            }

            return res;
        }

        /// <summary>
        /// Skips the string check, so a string reaches the cast and throws InvalidCastException
        /// instead of ExpectedNumValueException.
        /// </summary>
        public static double ObjToNumUnsafe(object o)
        {
            double res = default;

            if (o != null)
                res = (double)o;

            return res;
        }

        /// <summary>
        /// Default for leaves: there are no children, so f is never called and the node itself is
        /// returned. Nodes with children override this to apply f to them, and the virtual passes
        /// below rely on that.
        /// </summary>
        protected internal virtual IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f) => this;

        protected internal virtual void ExecuteOnEverySubExpr(Action<IOptExpr> p)
        {
            // Reuses TransformAllSubExprs with a lambda that calls p and returns its argument
            // unchanged, so visiting needs no traversal code of its own.
            TransformAllSubExprs(a => { p(a); return a; });
        }
        /// <summary>
        /// Default reports no variable names and does not recurse, so any node with children must
        /// override it to report theirs.
        /// </summary>
        public virtual IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => new string[0];
        /// <summary>
        /// Each of these passes has every child apply the same pass to itself and returns what
        /// TransformAllSubExprs gives back; on a leaf that is the node unchanged.
        /// </summary>
        public virtual IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
        public virtual IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));
        public virtual IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(a => a.FinalFixVarExprs(sn, ss, so, nn, ns, no));
        public virtual IOptExpr Optimize() => TransformAllSubExprs(a => a.Optimize());
        /// <summary>
        /// ClampLists returns nothing, so it goes through ExecuteOnEverySubExpr instead of a
        /// transform.
        /// </summary>
        public virtual void ClampLists() => ExecuteOnEverySubExpr(a => a.ClampLists());
        public virtual IOptExpr ReplaceVar(string vn, OptExprBase oe) => TransformAllSubExprs(a => a.ReplaceVar(vn, oe));
        /// <summary>
        /// CB_N and CB_S tell whether a numeric or a string result is acceptable here; a node of
        /// the excluded kind throws ConflictingExprTypesException before anything is recorded.
        /// After that, every child is passed to a TypeDeducer built over the nine name sets.
        /// </summary>
        public virtual void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            if ((this is OptNExprBase) & !CB_N)
                throw new ConflictingExprTypesException(null, null);
            if ((this is OptSExprBase) & !CB_S)
                throw new ConflictingExprTypesException(null, null);

            ExecuteOnEverySubExpr(new TypeDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn).DeduceAll);
        }

        /// <summary>
        /// Default refuses to save, so every node type that can be written overrides this.
        /// </summary>
        public virtual void Save(BinaryWriter bw)
        {
            throw new SaveNotImplementedException(this);
        }
        /// <summary>
        /// Reads a two-byte tag, a kind and then a variant, and builds the matching node;
        /// constructors given br go on reading from it, so the tag must be followed by the data
        /// that constructor reads. Kind 1 builds literals, 2 the Plus nodes, 3 the Mlt nodes, 4
        /// OptNPowExpr, 5 goes to LoadFunc and 6 builds the Var nodes. Any unmapped pair throws
        /// InvalidExprTException.
        /// </summary>
        public static OptExprBase Load(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            OptExprBase res;

            byte a = br.ReadByte();
            byte b = br.ReadByte();

            switch (a)
            {
                case 1:
                    {
                        // Literals carry their value inline: variant 1 a double, 2 a string, and 3
                        // nothing, for the null literal.
                        switch (b)
                        {
                            case 1:
                                res = new OptNLiteralExpr(br.ReadDouble());
                                break;

                            case 2:
                                res = new OptSLiteralExpr(br.ReadString());
                                break;

                            case 3:
                                res = new OptNullLiteralExpr();
                                break;

                            default:
                                throw new InvalidExprTException(a, b);
                        }
                    }
                    break;

                case 2:
                    {
                        switch (b)
                        {
                            case 1:
                                res = new OptNNPlusExpr(br, nv, sv, ov);
                                break;

                            case 2:
                                res = new OptSSPlusExpr(br, nv, sv, ov);
                                break;

                            case 4:
                                res = new OptOPlusExpr(br, nv, sv, ov);
                                break;

                            default:
                                throw new InvalidExprTException(a, b);
                        }
                    }
                    break;

                case 3:
                    {
                        switch (b)
                        {
                            case 1:
                                res = new OptNNMltExpr(br, nv, sv, ov);
                                break;

                            case 2:
                                res = new OptSNMltExpr(br, nv, sv, ov);
                                break;

                            case 4:
                                res = new OptOMltExpr(br, nv, sv, ov);
                                break;

                            default:
                                throw new InvalidExprTException(a, b);
                        }
                    }
                    break;

                case 4:
                    {
                        switch (b)
                        {
                            case 1:
                                res = new OptNPowExpr(br, nv, sv, ov);
                                break;

                            default:
                                throw new InvalidExprTException(a, b);
                        }
                    }
                    break;

                case 5:
                    // For functions the second byte is passed to LoadFunc, which picks the
                    // function node.
                    res = LoadFunc(br, b, nv, sv, ov) as OptExprBase;
                    break;

                case 6:
                    // Each variable node gets only the value array of its own type: nv for
                    // numbers, sv for strings and ov for objects.
                    switch (b)
                    {
                        case 1:
                            res = new OptNVarExpr(br, nv);
                            break;

                        case 2:
                            res = new OptSVarExpr(br, sv);
                            break;

                        case 3:
                            res = new OptOVarExpr(br, ov);
                            break;

                        default:
                            throw new InvalidExprTException(a, b);
                    }
                    break;

                default:
                    throw new InvalidExprTException(a, b);
            }

            return res;
        }

        /// <summary>
        /// Default contributes no actions; node types that compute something override this.
        /// </summary>
        public virtual IEnumerable<Action> GetCalc()
        {
            return new Action[0];
        }

        /// <summary>
        /// Fallback for node types without a readable form: it prints the runtime type name
        /// followed by a marker.
        /// </summary>
        public virtual string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            string res = "";
            res = $"{GetType()}(.ToString not found)";
            return res;
        }
    }

    /// <summary>
    /// Numeric node: res holds its double value, and GetRes boxes it so ObjToNum and ObjToStr can
    /// unbox it.
    /// </summary>
    public abstract class OptNExprBase : OptExprBase
    {
        public double res;
        public override object GetRes() => res;
        public override Type GetResType() => typeof(double);
    }

    /// <summary>
    /// String node: res starts as an empty string and GetRes returns it as it is.
    /// </summary>
    public abstract class OptSExprBase : OptExprBase
    {
        public string res = "";
        public override object GetRes() => res;
        public override Type GetResType() => typeof(string);
    }
}
