using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser_implementation______;


namespace ExprParser
{
    public partial class BinaryOptExprMult : BinaryExpr, OptExprBase
    {
        /// <summary>
        /// Yields every operand's steps before this node's own Calc, so Calc runs only after all
        /// operands have been computed.
        /// </summary>
        public IEnumerable<Action> GetCalc()
        {
            // Positive operands come before Negative ones; the order of steps follows this
            // concatenation, so swapping it changes evaluation order.
            var pn = Positive.Concat(Negative);
            foreach (var n in pn)
            {
                var cc = n.GetCalc();
                foreach (var c in cc)
                    yield return c;
            }
            yield return Calc;
        }
    }

    public partial class BinaryOptExprDiv : BinaryExpr, OptExprBase
    {
        /// <summary>
        /// The base operand's steps come first, then the divisor's, then Calc; with Base a and
        /// Positive b, a's steps, b's steps, then the division.
        /// </summary>
        public IEnumerable<Action> GetCalc()
        {
            foreach (var n in Base.GetCalc())
                yield return n;
            foreach (var n in Positive.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class OptNExprMult : NExprBase, OptNExprBase
    {
        public IEnumerable<Action> GetCalc()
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
    }

    public partial class MinusSignInt : BinaryExpr, OptExprBase
    {
        /// <summary>
        /// Only Positive operands are walked here; Negative is not read.
        /// </summary>
        public IEnumerable<Action> GetCalc()
        {
            foreach (var n in Positive)
            {
                var cc = n.GetCalc();
                foreach (var c in cc)
                    yield return c;
            }
            yield return Calc;
        }
    }

    public partial class OptNExprSum : NExprBase, OptNExprBase
    {
        /// <summary>
        /// Steps are produced lazily, so each enumeration calls GetCalc on every operand again and
        /// yields a fresh sequence.
        /// </summary>
        public IEnumerable<Action> GetCalc()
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
    }

    public partial class OptExprSum : ExprBase, OptExprBase
    {
        public IEnumerable<Action> GetCalc()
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
    }
}
