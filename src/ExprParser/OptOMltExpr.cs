/*
 * Represents a product of expressions whose items may be numbers, strings or other values, kept as
 * a list of factors and a list of divisors. Optimize simplifies children, flattens nested products
 * and drops factors of one. Depending on the item kinds, it then hands the result to a
 * string-repeat node or a numeric product node, or folds literals in place. At run time GetCalc
 * orders child calculations before this node's Calc, which either multiplies and divides
 * numerically or repeats a single string a rounded number of times. Save and the BinaryReader
 * constructor write and read the same two-list layout, and ToString prints it in a/b form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using PABCSystem;

namespace ExprParser
{
    /// <summary>
    /// The value is the product of every Positive item divided by every Negative item; for example,
    /// Positive [a, b] and Negative [c] mean a*b/c.
    /// </summary>
    public sealed class OptOMltExpr : OptOExprBase, IOptMltExpr
    {
        public List<OptExprBase> Positive, Negative;

        public void InitFields()
        {
            Positive = (new List<OptExprBase>());
            Negative = (new List<OptExprBase>());

        }

        /// <summary>
        /// Reads each operand through GetRes, so the operands must already be calculated, which the
        /// order from GetCalc ensures; if any operand yields a string the node repeats that string,
        /// otherwise it stores a double.
        /// </summary>
        internal void Calc()
        {
            if (
                Enumerable.Any(Enumerable.Concat((this).Positive, (this).Negative), a =>
                {
                    return a.GetRes() is string;
                })
            )
            {
                var res_number = 1.0;
                string res_string = null;

                foreach (var a in (this).Positive)
                {
                    var o = a.GetRes();
                    if (o is string)
                    {
                        // Only one string may appear among Positive; a second one throws, listing
                        // every string result found there.
                        if (res_string == null)
                            res_string = (string)(o);
                        else
                            throw new CannotMltALotStringsException(this, (this).Positive.Select(x => x.GetRes()).Where(x => x is string));
                    }
                    else if (o == null)
                    {
                        // A null factor makes the repeated result empty, and the method stops
                        // before reading any later operand.
                        res = "";
                        return;
                    }
                    else res_number *= (double)(o);

                }

                foreach (var a in (this).Negative)
                {
                    var o = a.GetRes();
                    // Strings cannot be divisors; the first loop collects strings only from
                    // Positive, so in this branch any string in Negative throws here.
                    if (o is string) throw new CannotDivStringExprException(this, null, null);
                    res_number /= OptExprBase.ObjToNumUnsafe(o);
                }

                // NaN and infinity cannot become a repeat count.
                if (double.IsNaN(res_number) || double.IsInfinity(res_number))
                    throw new CannotConvertToIntException(this, res_number);

                // Adding 0.5 before BigInteger truncates rounds the count, so 2.5 becomes 3 and
                // 2.4 becomes 2.
                var n = new BigInteger(res_number + 0.5);

                if (n < 0) throw new CanNotMltNegStringException(this, n);

                // The length is checked as a BigInteger before the builder is sized, so an
                // oversized product throws instead of overflowing int; for example, "ab" with n =
                // 3 gives length 6 and "ababab".
                var len = n * res_string.Length;
                if ((len > int.MaxValue)) throw new TooBigStringException(this, len);
                StringBuilder sb = new StringBuilder((int)len);
                for (int i = 1, count = (int)n; i <= count; i++)
                    sb.Append(res_string);

                res = sb.ToString();

            }
            else
            {

                var res_number = 1.0;
                foreach (var a in (this).Positive)
                {
                    var o = a.GetRes();
                    // A null operand counts as zero: as a factor it zeroes the product, and as a
                    // divisor it gives double division by zero, so 5/null yields positive infinity
                    // and 0/null yields NaN, with no exception.
                    if (o == null)
                        res_number *= 0;
                    else
                        res_number *= (double)(o);
                }

                foreach (var a in (this).Negative)
                {
                    var o = a.GetRes();
                    if (o == null) { res_number /= 0; }
                    else { res_number /= (double)(o); }
                }


                res = res_number;
            }


        }
        /// <summary>
        /// Applies f to every item of both lists and always visits all of them; a new node is built
        /// only when at least one result is a different object, otherwise this same instance is
        /// returned, so callers can detect "no change" by reference.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var Positive = (this).Positive.ConvertAll<OptExprBase>(a =>
            {
                var transformed = f.Invoke(a) as OptExprBase;

                if (Object.ReferenceEquals(a, transformed) == false) need_copy = true;

                return transformed;

            });

            var Negative = (this).Negative.ConvertAll<OptExprBase>(a =>
            {
                var transformed = f.Invoke(a) as OptExprBase;

                if (Object.ReferenceEquals(a, transformed) == false) need_copy = true;

                return transformed;

            });

            if (need_copy)
                return new OptOMltExpr { Positive = Positive, Negative = Negative };
            else
                return this;
        }

        public bool AnyNegative()
        {
            return this.Negative.Any();
        }

        /// <summary>
        /// Returns the list itself rather than a copy; Optimize uses these to splice a nested
        /// product's items into its parent.
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive;
        }
        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative;
        }

        /// <summary>
        /// Yields names from the Positive items first, then from the Negative items, keeping any
        /// duplicates.
        /// </summary>
        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            return Enumerable.SelectMany((this).Positive, a => a.GetVarNames(nn, ns, no)).Concat(Enumerable.SelectMany((this).Negative, a => a.GetVarNames(nn, ns, no)));
        }
        public override IOptExpr Optimize()
        {
            OptOMltExpr base_res;

            //Нужно стараться оптимизировать по максимуму
            {
                var transformed = (this).TransformAllSubExprs(a => a.Optimize()) as OptOMltExpr;

                // Nested products are spliced in: a positive child keeps its Positive and Negative
                // on the same sides, while a negative child's sides swap, since a/(b/c) equals
                // a*c/b.
                if (Enumerable.Any(Enumerable.Concat((transformed).Positive, (transformed).Negative), a => a is IOptMltExpr))
                {
                    base_res = new OptOMltExpr();
                    foreach (var a in transformed.Positive)
                        if (a is IOptMltExpr m)
                        {
                            base_res.Positive.AddRange(m.GetPositive());
                            base_res.Negative.AddRange(m.GetNegative());

                        }
                        else
                        {
                            base_res.Positive.Add(a);
                        }

                    foreach (var a in transformed.Negative)
                        if (a is IOptMltExpr m)
                        {
                            base_res.Negative.AddRange(m.GetPositive());
                            base_res.Positive.AddRange(m.GetNegative());

                        }
                        else
                        {
                            base_res.Negative.Add(a);
                        }


                }
                else
                {
                    base_res = transformed;
                }

                // Numeric literal factors of 1 are dropped from both sides.
                base_res.Positive.RemoveAll(a => a is OptNLiteralExpr && (double)a.GetRes() == 1.0);
                base_res.Negative.RemoveAll(a => a is OptNLiteralExpr && (double)a.GetRes() == 1.0);

            }


            // A lone positive item needs no product node and is returned itself.
            if ((base_res).Positive.Count == 1 && (base_res).Negative.Count == 0)
            {
                return (base_res).Positive[0];
            }
            var exprs = Enumerable.Concat((base_res).Positive, (base_res).Negative);
            var stringCount = (Enumerable.Count(exprs, x => x is OptSExprBase));

            if (stringCount > 1) throw new CannotMltALotStringsException(this, Enumerable.Where(exprs, x => x is OptSExprBase));
            // With exactly one string item, the other items are converted to numbers and grouped
            // into a numeric product that becomes the repeat count of an OptSNMltExpr; only a
            // string found in Positive becomes its Base.
            if (stringCount == 1)
            {//Если есть строка
                var a = new OptSNMltExpr();
                var ni = new OptNNMltExpr();
                foreach (var i in (base_res).Positive)
                    if (i is OptSExprBase s)
                    {
                        a.Base = s;
                        continue;
                    }
                    else
                    {
                        ni.Positive.Add(OptExprBase.AsDefinitelyNumExpr(i, null));
                    }
                ni.Negative.AddRange(Enumerable.Select((base_res).Negative, x => OptExprBase.AsDefinitelyNumExpr(x, null)));
                a.Positive = ni;
                return a.Optimize();
            }
            else if (Enumerable.All(exprs, x => x is OptNExprBase || x is OptNullLiteralExpr))
            {
                // When every item is numeric or a null literal, the whole product is rebuilt as a
                // numeric-only product and optimized further.
                var b = new OptNNMltExpr();
                b.Positive = (base_res).Positive.ConvertAll<OptNExprBase>(x => OptExprBase.AsDefinitelyNumExpr(x, null));
                b.Negative = (base_res).Negative.ConvertAll<OptNExprBase>(x => OptExprBase.AsDefinitelyNumExpr(x, null));
                return b.Optimize();
            }
            else
            {
                // This case mixes items of other kinds; folding pays off only with two or more
                // literals, otherwise the flattened node is returned as it is.
                if (Enumerable.Count(exprs, x => x is IOptLiteralExpr) < 2) return base_res;
                var n = new OptOMltExpr();
                // Numeric and null literals are folded into one factor, with null counting as
                // zero, so 2*x/4 becomes x*0.5; the folded factor is appended last to Positive
                // only when it differs from 1.
                var litRes = (1.0);
                foreach (var i in (base_res).Positive)
                    if (i is OptNLiteralExpr r)
                    {
                        litRes *= r.res;
                        continue;
                    }
                    else
                    {
                        if (i is OptNullLiteralExpr)
                            litRes *= 0;
                        else
                            n.Positive.Add(i);
                    }

                foreach (var i in (base_res).Negative)
                    if (i is OptNLiteralExpr r)
                    {
                        litRes /= (r.res);
                        continue;
                    }
                    else
                    {
                        if (i is OptNullLiteralExpr)
                            litRes /= 0;
                        else
                            n.Negative.Add(i);
                    }

                if (litRes != 1.0) n.Positive.Add(new OptNLiteralExpr(litRes));
                return n;
            }
        }

        /// <summary>
        /// Trims the spare capacity of each list down to its count and recurses into every child,
        /// so the whole subtree is compacted.
        /// </summary>
        public override void ClampLists()
        {
            (this).Positive.Capacity = (this).Positive.Count;
            (this).Negative.Capacity = (this).Negative.Count;
            foreach (var a in (this).Positive)
            {
                a.ClampLists();
            }
            foreach (var a in (this).Negative)
            {
                a.ClampLists();
            }
        }
        /// <summary>
        /// Yields the children's actions first, Positive then Negative, and this node's Calc last,
        /// so running the actions in sequence computes each operand before Calc reads it.
        /// </summary>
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
        /// Writes two type tag bytes, then the Positive count and items, then the Negative count
        /// and items; the reading constructor must consume them in this same order.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((Byte)ExpressionType.OtherTypeExpr);
            bw.Write((Byte)OtherTypeExpressionType.MltExpr);
            bw.Write((this).Positive.Count);
            foreach (var a in (this).Positive)
            {
                a.Save(bw);
            }
            bw.Write((this).Negative.Count);
            foreach (var a in (this).Negative)
            {
                a.Save(bw);
            }
        }
        /// <summary>
        /// Reads the Positive count and items, then the Negative count and items, matching the
        /// order Save uses after its two tag bytes, which this constructor does not read; nv, sv
        /// and ov are passed through to each child load.
        /// </summary>
        public OptOMltExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        { InitFields(); for (int i = 1, Positive_Count = br.ReadInt32(); i <= Positive_Count; i++) { Positive.Add(OptExprBase.Load(br, nv, sv, ov)); }; for (int i = 1, Negative_Count = br.ReadInt32(); i <= Negative_Count; i++) { Negative.Add(OptExprBase.Load(br, nv, sv, ov)); }; }

        protected internal OptOMltExpr() => InitFields();

        /// <summary>
        /// Renders the node as a parenthesized chain, so Positive [x, y] with Negative [z] gives
        /// "(x*y/z)"; with no Positive items the text starts with 1, so Negative [z] alone gives
        /// "(1/z)".
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var result = "";
            var sb = new StringBuilder();
            sb.Append("(");
            if ((this).Positive.Count != 0)
            {
                sb.Append((this).Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1, count = (this).Positive.Count;
                    i < count;
                    i++)//Счётчик цикла
                {
                    sb.Append("*");
                    sb.Append((this).Positive[(i)].ToString(nvn, svn, ovn));
                }//Конец цикла
            }
            else
                sb.Append("1");
            for (int i = 0, count = (this).Negative.Count;
                i < count;
                i++)//Счётчик цикла
            {
                sb.Append("/");
                sb.Append((this).Negative[(i)].ToString(nvn, svn, ovn));
            }//Конец цикла
            sb.Append(")");
            result = (sb).ToString();
            return result;
        }

    }

}
