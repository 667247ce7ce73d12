using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// Called with the text of each Output operator.
    /// </summary>
    public delegate void OutputCallback(string text);

    /// <summary>
    /// Called by the Susp operator.
    /// </summary>
    public delegate void SuspendCallback();

    /// <summary>
    /// Called when Script.Execute has finished.
    /// </summary>
    public delegate void StopCallback();

    /// <summary>
    /// Group byte written after the statement kind.
    /// </summary>
    public enum StmGroup : byte { drct_function = 1, common_oper = 2, device_oper = 3, call_oper = 4 }

    /// <summary>
    /// Operation byte in the call group; Jump, JumpIf, Call and the constant Call write 1, 2, 3 and
    /// 0x83 into the same group, so these start at 4.
    /// </summary>
    public enum call_oper : byte { If = 4, Susp, Return, Halt }

    /// <summary>
    /// Operation byte in the common group; bit 0x80 marks the constant forms.
    /// </summary>
    public enum common_oper : byte { Sleep, Output, Random }

    /// <summary>
    /// Operation byte of a directive.
    /// </summary>
    public enum drct_function : byte { FRef }

    /// <summary>
    /// The statement transfers control (jump, call, return, halt).
    /// </summary>
    public interface IContextJumpOper { }

    /// <summary>
    /// An explicit jump or call.
    /// </summary>
    public interface IJumpCallOper : IContextJumpOper { }

    /// <summary>
    /// A call: the run comes back to the block after the caller's block.
    /// </summary>
    public interface ICallOper : IJumpCallOper { }

    /// <summary>
    /// Base of all operators: a line whose first word names the operator.
    /// </summary>
    public abstract class OperStmBase : StmBase
    {
        public OperStmBase() : base()
        {
        }

        public static OperStmBase FromString(StmBlock sb, string[] par)
        {
            switch (par[0].ToLower())
            {
                case "mousepos": return new OperMousePos(sb, par);
                case "getkey": return new OperGetKey(sb, par);
                case "getkeytrigger": return new OperGetKeyTrigger(sb, par);
                case "getmousepos": return new OperGetMousePos(sb, par);
                case "jump": return new OperJump(sb, par);
                case "jumpif": return new OperJumpIf(sb, par);
                case "call": return new OperCall(sb, par);
                case "callif": return new OperCallIf(sb, par);
                case "susp": return new OperSusp();
                case "return": return new OperReturn();
                case "halt": return new OperHalt();
                case "sleep": return new OperSleep(sb, par);
                case "random": return new OperRandom(sb, par);
                case "output": return new OperOutput(sb, par);
                default: throw new UnknownOperNameException(sb.Script, par[0]);
            }
        }

        /// <summary>
        /// Reads the group and operation bytes that the operators' Save methods write after the
        /// statement kind, then the operator itself.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            var g = br.ReadByte();
            var t = br.ReadByte();
            switch (g)
            {
                case (byte)StmGroup.device_oper:
                    switch (t)
                    {
                        case 1: return OperMousePos.Load(br);
                        case 2: return OperGetKey.Load(br);
                        case 3: return OperGetKeyTrigger.Load(br);
                        case 4: return OperGetMousePos.Load(br);
                        case 0x80 | 1: return OperConstMousePos.Load(br);
                        case 0x80 | 2: return OperConstGetKey.Load(br);
                        case 0x80 | 3: return OperConstGetKeyTrigger.Load(br);
                    }
                    break;
                case (byte)StmGroup.call_oper:
                    switch (t)
                    {
                        case 1: return OperJump.Load(br, sbs);
                        case 2: return OperJumpIf.Load(br, sbs);
                        case 3: return OperCall.Load(br, sbs);
                        case 0x80 | 3: return OperConstCall.Load(br, sbs);
                        case (byte)call_oper.If: return OperCallIf.Load(br, sbs);
                        case (byte)call_oper.Susp: return new OperSusp();
                        case (byte)call_oper.Return: return new OperReturn();
                        case (byte)call_oper.Halt: return new OperHalt();
                    }
                    break;
                case (byte)StmGroup.common_oper:
                    switch (t)
                    {
                        case (byte)common_oper.Sleep: return OperSleep.Load(br);
                        case (byte)common_oper.Sleep | 0x80: return OperConstSleep.Load(br);
                        case (byte)common_oper.Output: return OperOutput.Load(br);
                        case (byte)common_oper.Output | 0x80: return OperConstOutput.Load(br);
                        case (byte)common_oper.Random: return OperRandom.Load(br);
                    }
                    break;
            }
            throw new InvalidOperTException(g, t);
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)StmParser.stmT.OperStm);
        }
    }

    /// <summary>
    /// Base of the directives: lines starting with "!".
    /// </summary>
    public abstract class DrctStmBase : StmBase
    {
        public DrctStmBase() : base()
        {
        }

        /// <summary>
        /// par[0] is the directive's name and the rest are its parameters. An unknown directive
        /// gives null, so the line is skipped.
        /// </summary>
        public static DrctStmBase FromString(StmBlock sb, string[] par)
        {
            switch (par[0].ToLower())
            {
                case "!fref": return new DrctFRef(par.Skip(1).ToArray());
                default: return null;
            }
        }

        public static DrctStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            var g = br.ReadByte();
            var t = br.ReadByte();
            if (g == (byte)StmGroup.drct_function && t == (byte)drct_function.FRef)
                return DrctFRef.Load(br);
            throw new InvalidOperTException(g, t);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[0];
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)StmParser.stmT.DrctStm);
        }
    }

    /// <summary>
    /// What an assignment holds: the variable and the expression.
    /// </summary>
    public sealed class Assignment
    {
        public string vname;
        public OptExprWrapper e;

        public Assignment(string vname, OptExprWrapper e)
        {
            this.vname = vname;
            this.e = e;
        }
    }

    /// <summary>
    /// Assignment statement "vname=expr".
    /// </summary>
    public sealed class ExprStm : StmBase
    {
        public Assignment e;

        internal void Calc(ExecutingContext ec)
        {
            ec.SetVar(e.vname, e.e.Calc(ec.nvs, ec.svs));
        }

        public ExprStm(StmBlock sb, string text) : base()
        {
            var p = ExprParser_implementation______.ExprParser_implementation______.SmartSplit(text, "=", 2);
            e = new Assignment(p[0], OptExprWrapper.FromExpr(Expr.FromString(p[1]), null));
        }

        public ExprStm(Assignment e, StmBlock bl) : base()
        {
            this.e = e;
            this.Block = bl;
            this.Script = bl.Script;
        }

        private ExprStm() : base()
        {
        }

        /// <summary>
        /// After the assignment the variable has the type of the expression's result, so it is
        /// moved into the matching set and out of the others.
        /// </summary>
        private StmBase Simplify(OptExprWrapper ne, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Remove(e.vname);
            svn.Remove(e.vname);
            if (ovn != null) ovn.Remove(e.vname);
            if (ne is OptNExprWrapper) nvn.Add(e.vname);
            else if (ne is OptSExprWrapper) svn.Add(e.vname);
            else if (ovn != null) ovn.Add(e.vname);
            return ReferenceEquals(ne, e.e) ? this : new ExprStm(new Assignment(e.vname, ne), Block);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.e.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.e.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override OptExprWrapper[] FindVarUsages(string vn)
        {
            return new OptExprWrapper[] { e.e.DoesUseVar(vn) ? e.e : null };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)StmParser.stmT.ExprStm);
            bw.Write(e.vname);
            e.e.Save(bw);
        }

        public static ExprStm Load(BinaryReader br, StmBlock[] sbs)
        {
            var r = new ExprStm();
            var vname = br.ReadString();
            r.e = new Assignment(vname, OptExprWrapper.Load(br));
            return r;
        }

        public override string ToString()
        {
            return e.vname + "=" + e.e;
        }
    }
}
