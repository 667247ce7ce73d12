using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace ExprParser
{
    /// <summary>
    /// A string repeated a number of times: Base is the text and Positive the count. OptOMltExpr.Optimize
    /// builds it when exactly one factor of a product is a string.
    /// </summary>
    public sealed class OptSNMltExpr : OptSExprBase, IOptMltExpr
    {
        public OptSExprBase Base;
        public OptNExprBase Positive;

        internal void Calc()
        {
            var k = Positive.res;
            // The rules are those of the text mode of OptOMltExpr.Calc: NaN and infinity cannot be
            // a count, the count is rounded half up (2.5 gives 3), it must not be negative, and the
            // result must fit in a string.
            if (double.IsNaN(k) || double.IsInfinity(k))
                throw new CannotConvertToIntException(this, k);
            var n = new BigInteger(k + 0.5);
            if (n < 0) throw new CanNotMltNegStringException(this, n);
            var len = n * Base.res.Length;
            if (len > int.MaxValue) throw new TooBigStringException(this, len);
            var sb = new StringBuilder((int)len);
            // An empty text gives "" whatever the count, so the count is cast only when it is
            // bounded by the length.
            if (len != 0)
                for (int i = 1, count = (int)n; i <= count; i++)
                    sb.Append(Base.res);
            res = sb.ToString();
        }

        /// <summary>
        /// Copy-on-write: a new node is built only when f returns a different instance for an
        /// operand.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var b = f(Base) as OptSExprBase;
            var p = f(Positive) as OptNExprBase;
            if (ReferenceEquals(b, Base) && ReferenceEquals(p, Positive))
                return this;
            else
                return new OptSNMltExpr { Base = b, Positive = p };
        }

        public bool AnyNegative()
        {
            return false;
        }

        public IEnumerable<OptExprBase> GetPositive()
        {
            return new OptExprBase[] { Base, Positive };
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return new OptExprBase[0];
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            return Base.GetVarNames(nn, ns, no).Concat(Positive.GetVarNames(nn, ns, no));
        }

        /// <summary>
        /// A literal text with a literal count is repeated now; a literal count of 1 leaves the text
        /// itself.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var t = TransformAllSubExprs(a => a.Optimize()) as OptSNMltExpr;
            if (t.Base is IOptLiteralExpr && t.Positive is IOptLiteralExpr)
            {
                t.Calc();
                return new OptSLiteralExpr(t.res);
            }
            if (t.Positive is OptNLiteralExpr && t.Positive.res == 1.0)
                return t.Base;
            return t;
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            // The result is a string; Base is deduced as a string only and the count as a number
            // only.
            if (!CB_S)
                throw new ConflictingExprTypesException(null, null);
            Base.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, false, true);
            Positive.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false);
        }

        /// <summary>
        /// The base operand's steps come first, then the count's, then Calc; with Base a and
        /// Positive b, a's steps, b's steps, then the repetition.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var n in Base.GetCalc())
                yield return n;
            foreach (var n in Positive.GetCalc())
                yield return n;
            yield return Calc;
        }

        /// <summary>
        /// Tag bytes 3,2, then Base, then Positive; the loading constructor reads them in the same
        /// order, after the tag bytes.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)3);
            bw.Write((byte)2);
            Base.Save(bw);
            Positive.Save(bw);
        }

        public OptSNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            Base = (OptSExprBase)OptExprBase.Load(br, nv, sv, ov);
            Positive = (OptNExprBase)OptExprBase.Load(br, nv, sv, ov);
        }

        protected internal OptSNMltExpr()
        {
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return "(" + Base.ToString(nvn, svn, ovn) + "*" + Positive.ToString(nvn, svn, ovn) + ")";
        }
    }
}
