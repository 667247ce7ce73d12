using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    /// <summary>
    /// MousePos with constant coordinates.
    /// </summary>
    public sealed class OperConstMousePos : OperStmBase
    {
        public int X;
        public int Y;

        internal void Calc(ExecutingContext ec)
        {
            OperMousePos.SetCursorPos(X, Y);
        }

        public OperConstMousePos(int x, int y, StmBlock bl) : base()
        {
            X = x;
            Y = y;
            Block = bl;
            Script = bl.Script;
        }

        private OperConstMousePos() : base()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)(0x80 | 1));
            bw.Write(X);
            bw.Write(Y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var s = new OperConstMousePos();
            s.X = br.ReadInt32();
            s.Y = br.ReadInt32();
            return s;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override string ToString()
        {
            return string.Format("MousePos {0} {1} //Const", X, Y);
        }
    }

    /// <summary>
    /// GetKey with a constant key code, already checked to be in 1..254.
    /// </summary>
    public sealed class OperConstGetKey : OperStmBase
    {
        public byte KeyCode;
        public string vname;

        internal void Calc(ExecutingContext ec)
        {
            // Bit 0x80: the key is held down.
            ec.SetVar(vname, (OperGetKey.GetKeyState(KeyCode) & 128) == 128 ? 1.0 : 0.0);
        }

        public OperConstGetKey(byte key, string vname, StmBlock bl) : base()
        {
            KeyCode = key;
            this.vname = vname;
            Block = bl;
            Script = bl.Script;
        }

        private OperConstGetKey() : base()
        {
        }

        /// <summary>
        /// The variable holds a number afterwards, as OperGetKey.Simplify records.
        /// </summary>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            nvn.Add(vname);
            svn.Remove(vname);
            return this;
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            ovn.Remove(vname);
            return Optimize(nvn, svn);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)(0x80 | 2));
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var s = new OperConstGetKey();
            s.KeyCode = br.ReadByte();
            s.vname = br.ReadString();
            return s;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override string ToString()
        {
            return string.Format("GetKey {0} {1} //Const", KeyCode, vname);
        }
    }

    /// <summary>
    /// GetKeyTrigger with a constant key code, already checked to be in 1..254.
    /// </summary>
    public sealed class OperConstGetKeyTrigger : OperStmBase
    {
        public byte KeyCode;
        public string vname;

        internal void Calc(ExecutingContext ec)
        {
            // Bit 0x01: the key is toggled on.
            ec.SetVar(vname, (OperGetKeyTrigger.GetKeyState(KeyCode) & 1) == 1 ? 1.0 : 0.0);
        }

        public OperConstGetKeyTrigger(byte key, string vname, StmBlock bl) : base()
        {
            KeyCode = key;
            this.vname = vname;
            Block = bl;
            Script = bl.Script;
        }

        private OperConstGetKeyTrigger() : base()
        {
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            nvn.Add(vname);
            svn.Remove(vname);
            return this;
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            ovn.Remove(vname);
            return Optimize(nvn, svn);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)(0x80 | 3));
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            var s = new OperConstGetKeyTrigger();
            s.KeyCode = br.ReadByte();
            s.vname = br.ReadString();
            return s;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override string ToString()
        {
            return string.Format("GetKeyTrigger {0} {1} //Const", KeyCode, vname);
        }
    }

    public sealed partial class OperGetMousePos
    {
        internal unsafe void Calc(ExecutingContext ec)
        {
            MiscData.Point p = default(MiscData.Point);
            GetCursorPos(&p);
            ec.SetVar(XVarName, (double)p.X);
            ec.SetVar(YVarName, (double)p.Y);
        }
    }
}
