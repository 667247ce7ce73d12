using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// Numeric operand of an operator: a constant (SInputNValue) or an expression (DInputNValue).
    /// The action from GetCalc fills res before the operator reads it.
    /// </summary>
    public abstract class InputNValue
    {
        /// <summary>
        /// For a constant, res is set when it is built. For an expression, it holds only what the
        /// last run of the GetCalc action stored.
        /// </summary>
        public double res;

        public abstract InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn);

        public abstract InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);

        public virtual OptExprWrapper FindVarUsages(string vn)
        {
            return null;
        }

        public abstract void Save(BinaryWriter bw);

        /// <summary>
        /// Null for a constant, which has nothing to compute.
        /// </summary>
        public virtual Action<ExecutingContext> GetCalc()
        {
            // Callers must check for null before adding the action to a block.
            return null;
        }

        /// <summary>
        /// A kind byte, 0 for a constant followed by the number, 1 for an expression followed by
        /// its wrapper.
        /// </summary>
        public static InputNValue Load(BinaryReader br)
        {
            var t = br.ReadByte();
            switch (t)
            {
                // ReadDouble reads the 8 bytes BinaryWriter.Write(double) writes, so Save and Load
                // stay paired.
                case 0: return new SInputNValue(br.ReadDouble());
                case 1: return new DInputNValue(OptExprWrapper.Load(br));
                default: throw new InvalidInputValueTException(t);
            }
        }
    }

    public sealed class SInputNValue : InputNValue
    {
        public SInputNValue(double val)
        {
            res = val;
        }

        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)0);
            bw.Write(res);
        }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal point whatever the machine's locale.
            return res.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class DInputNValue : InputNValue
    {
        public OptExprWrapper e;

        internal void Calc(ExecutingContext ec)
        {
            // Every run reads the current variables, so res follows them from step to step.
            res = StmBase.ObjToNum(e.Calc(ec.nvs, ec.svs));
        }

        public DInputNValue(string s) : this(OptExprWrapper.FromExpr(Expr.FromString(s), o => OptExprBase.AsDefinitelyNumExpr(o, null)))
        {
        }

        public DInputNValue(OptExprWrapper e)
        {
            this.e = e;
        }

        /// <summary>
        /// An expression that folds to a literal becomes a constant.
        /// </summary>
        private InputNValue Simplify(OptExprWrapper ne)
        {
            // A literal is saved afterwards as kind 0, a plain number, no longer as an expression.
            if (ne.GetMain() is IOptLiteralExpr)
                return new SInputNValue(StmBase.ObjToNum(ne.GetMain().GetRes()));
            // Returning this when nothing changed lets callers detect "no change" by reference, as
            // DynamicStmBlockRef does.
            return ReferenceEquals(ne, e) ? this : new DInputNValue(ne);
        }

        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override OptExprWrapper FindVarUsages(string vn)
        {
            // Null, as for constants, when the expression does not read vn.
            return e.DoesUseVar(vn) ? e : null;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            e.Save(bw);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return Calc;
        }

        public override string ToString()
        {
            return e.ToString();
        }
    }

    /// <summary>
    /// String operand of an operator (Output text, block names): a constant (SInputSValue) or an
    /// expression (DInputSValue).
    /// </summary>
    public abstract class InputSValue
    {
        public string res = "";

        public abstract InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn);

        public abstract InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);

        public virtual OptExprWrapper FindVarUsages(string vn)
        {
            return null;
        }

        public abstract void Save(BinaryWriter bw);

        public virtual Action<ExecutingContext> GetCalc()
        {
            return null;
        }

        /// <summary>
        /// Same layout as InputNValue.Load, with a string for the constant.
        /// </summary>
        public static InputSValue Load(BinaryReader br)
        {
            var t = br.ReadByte();
            switch (t)
            {
                case 0: return new SInputSValue(br.ReadString());
                case 1: return new DInputSValue(OptExprWrapper.Load(br));
                default: throw new InvalidInputValueTException(t);
            }
        }
    }

    public sealed class SInputSValue : InputSValue
    {
        public SInputSValue(string val)
        {
            res = val;
        }

        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)0);
            // BinaryWriter.Write(string) writes a length prefix that ReadString in Load reads
            // back.
            bw.Write(res);
        }

        public override string ToString()
        {
            // Quotes are added around the text; quotes inside it are written as they are.
            return "\"" + res + "\"";
        }
    }

    public sealed class DInputSValue : InputSValue
    {
        public OptExprWrapper e;

        internal void Calc(ExecutingContext ec)
        {
            // The expression result is turned into text whatever its type, so a number still
            // serves as a string operand.
            res = StmBase.ObjToStr(e.Calc(ec.nvs, ec.svs));
        }

        public DInputSValue(string s) : this(OptExprWrapper.FromExpr(Expr.FromString(s), OptExprBase.AsStrExpr))
        {
        }

        public DInputSValue(OptExprWrapper e)
        {
            this.e = e;
        }

        private InputSValue Simplify(OptExprWrapper ne)
        {
            // A folded literal becomes a constant string, which DynamicStmBlockRef.Simplify can
            // then turn into a static reference.
            if (ne.GetMain() is IOptLiteralExpr)
                return new SInputSValue(StmBase.ObjToStr(ne.GetMain().GetRes()));
            return ReferenceEquals(ne, e) ? this : new DInputSValue(ne);
        }

        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override OptExprWrapper FindVarUsages(string vn)
        {
            return e.DoesUseVar(vn) ? e : null;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            e.Save(bw);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return Calc;
        }

        public override string ToString()
        {
            return e.ToString();
        }
    }
}
