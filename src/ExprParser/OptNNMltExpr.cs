using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    /// <summary>
    /// Numeric product: the product of Positive divided by the product of Negative. OptOMltExpr.Optimize
    /// builds it when every factor is numeric, and as the repeat count of OptSNMltExpr.
    /// </summary>
    public sealed class OptNNMltExpr : OptNExprBase, IOptMltExpr
    {
        public List<OptNExprBase> Positive, Negative;

        public void InitFields()
        {
            Positive = new List<OptNExprBase>();
            Negative = new List<OptNExprBase>();
        }

        internal void Calc()
        {
            // Multiplies the cached results of the operands, so every operand's Calc must run
            // before this one.
            res = 1.0;
            foreach (var a in Positive)
                res *= a.res;
            foreach (var a in Negative)
                res /= a.res;
        }

        /// <summary>
        /// Copy-on-write: a new node is built only when f returns a different instance for some
        /// operand.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var mapper = new NumExprTransformer { Holder = new NumTransformHolder(f), need_copy = false };
            var p = Positive.ConvertAll<OptNExprBase>(mapper.MapNumPositive);
            var n = Negative.ConvertAll<OptNExprBase>(mapper.MapNumNegative);
            if (mapper.need_copy)
                return new OptNNMltExpr { Positive = p, Negative = n };
            else
                return this;
        }

        public bool AnyNegative()
        {
            return Negative.Any();
        }

        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive.Cast<OptExprBase>();
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative.Cast<OptExprBase>();
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            var collector = new NumVarNameCollector(nn, ns, no);
            return Positive.SelectMany(collector.CollectNumPositiveNames).Concat(Negative.SelectMany(collector.CollectNumNegativeNames));
        }

        /// <summary>
        /// Optimized operands are flattened, factors of literal 1 are removed, and the literals are
        /// folded into one constant.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var t = TransformAllSubExprs(a => a.Optimize()) as OptNNMltExpr;
            OptNNMltExpr tt;
            // Flattening goes one level, which is enough because the operands are already
            // optimized. A nested product under Negative has its sides swapped: a/(b/c) becomes
            // a*c/b.
            if (t.Positive.Concat(t.Negative).Any(a => a is OptNNMltExpr))
            {
                tt = new OptNNMltExpr();
                foreach (var a in t.Positive)
                    if (a is OptNNMltExpr m)
                    {
                        tt.Positive.AddRange(m.Positive);
                        tt.Negative.AddRange(m.Negative);
                    }
                    else
                    {
                        tt.Positive.Add(a);
                    }

                foreach (var a in t.Negative)
                    if (a is OptNNMltExpr m)
                    {
                        tt.Negative.AddRange(m.Positive);
                        tt.Positive.AddRange(m.Negative);
                    }
                    else
                    {
                        tt.Negative.Add(a);
                    }
            }
            else
            {
                tt = t;
            }

            tt.Positive.RemoveAll(a => a is OptNLiteralExpr && a.res == 1.0);
            tt.Negative.RemoveAll(a => a is OptNLiteralExpr && a.res == 1.0);

            // A single factor with no divisors replaces the node itself.
            if (tt.Positive.Count == 1 && tt.Negative.Count == 0)
                return tt.Positive[0];

            var litCount = tt.Positive.Concat(tt.Negative).Count(a => a is IOptLiteralExpr);
            // When every operand is a literal the product folds into one literal; an empty product
            // gives 1.
            if (litCount == tt.Positive.Count + tt.Negative.Count)
            {
                tt.Calc();
                return new OptNLiteralExpr(tt.res);
            }
            // Folding pays off only with two or more literals.
            if (litCount < 2)
                return tt;

            var n = new OptNNMltExpr();
            var litRes = 1.0;
            foreach (var i in tt.Positive)
                if (i is IOptLiteralExpr)
                    litRes *= i.res;
                else
                    n.Positive.Add(i);
            foreach (var i in tt.Negative)
                if (i is IOptLiteralExpr)
                    litRes /= i.res;
                else
                    n.Negative.Add(i);
            // The folded constant is appended after the other factors, and only when it differs
            // from 1.
            if (litRes != 1.0)
                n.Positive.Add(new OptNLiteralExpr(litRes));
            if (n.Positive.Count == 1 && n.Negative.Count == 0)
                return n.Positive[0];
            return n;
        }

        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive)
                a.ClampLists();
            foreach (var a in Negative)
                a.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            // A product of numbers is always numeric, and so is every operand.
            if (!CB_N)
                throw new ConflictingExprTypesException(null, null);
            ExecuteOnEverySubExpr(new VarTypeDeducer(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn).Deduce);
        }

        public override IEnumerable<Action> GetCalc()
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

        /// <summary>
        /// Tag bytes 3,1, then the Positive count and its operands, then the Negative count and its
        /// operands; the loading constructor reads them in the same order, after the tag bytes.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)3);
            bw.Write((byte)1);
            bw.Write(Positive.Count);
            foreach (var a in Positive)
                a.Save(bw);
            bw.Write(Negative.Count);
            foreach (var a in Negative)
                a.Save(bw);
        }

        public OptNNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitFields();
            for (int i = 1, count = br.ReadInt32(); i <= count; i++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            for (int i = 1, count = br.ReadInt32(); i <= count; i++)
                Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptNNMltExpr() => InitFields();

        /// <summary>
        /// A node with no positive factors is written with a leading "1", so 1/x appears as "(1/x)".
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            if (Positive.Count != 0)
            {
                sb.Append(Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1; i < Positive.Count; i++)
                {
                    sb.Append("*");
                    sb.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            else
                sb.Append("1");
            for (int i = 0; i < Negative.Count; i++)
            {
                sb.Append("/");
                sb.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            sb.Append(")");
            return sb.ToString();
        }
    }
}
