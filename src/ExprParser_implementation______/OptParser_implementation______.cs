using System;
using System.Collections.Generic;

using StmParser_implementation______;

namespace ExprParser_implementation______
{
    public partial class CutStr
    {
        /// <summary>
        /// Steps from the base class come before this node's own Calc, so Calc can rely on whatever
        /// the base steps produce.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class Str
    {
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class DeflyNum
    {
        /// <summary>
        /// The overridden base GetCalc runs first; if it yields nothing, the sequence is just Calc.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class Ord
    {
        /// <summary>
        /// Ordering is the same as in the other overrides here: base steps, then this node's Calc
        /// as the last step.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class Num
    {
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }

    public partial class Length
    {
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in base.GetCalc())
                yield return n;
            yield return Calc;
        }
    }
}
