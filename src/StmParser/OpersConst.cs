/*
 * Holds the operator forms whose operands are constants, plus the run step of OperGetMousePos.
 * OperConstMousePos moves the cursor to fixed coordinates. The two key-state classes share one
 * base that reads a fixed key code and stores 0 or 1 in a variable. Each class writes its group
 * byte and an operation byte with bit 0x80 set, and OperStmBase.Load uses those bytes to choose
 * its Load. Each Load reads the fields back in the order Save wrote them.
 */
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

        /// <summary>
        /// Reads bl.Script with no null check, so bl must not be null here, unlike the key-state
        /// base below.
        /// </summary>
        public OperConstMousePos(int x, int y, StmBlock bl) : base()
        {
            X = x;
            Y = y;
            Block = bl;
            Script = bl.Script;
        }

        /// <summary>
        /// Only Load uses this, and it fills X and Y but never sets Block or Script.
        /// </summary>
        private OperConstMousePos() : base()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            // Operation byte 0x81 is bit 0x80 plus MousePos's own 1, which OperStmBase.Load sends
            // to OperConstMousePos.Load.
            bw.Write((byte)(0x80 | 1));
            bw.Write(X);
            bw.Write(Y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            // Runs after OperStmBase.Load has already consumed the group and operation bytes, so
            // the stream is at X.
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
    /// GetKey and GetKeyTrigger with a constant key code, already checked to be in 1..254: the
    /// variable gets 1 when the key's state has the bit Mask, else 0.
    /// </summary>
    public abstract class OperConstKeyStateBase : OperStmBase
    {
        public byte KeyCode;
        public string vname;

        protected abstract byte Mask { get; }
        protected abstract byte TypeByte { get; }
        protected abstract string Name { get; }

        internal void Calc(ExecutingContext ec)
        {
            // GetKey with state 0x81 gives 0x81 & 0x80 = 0x80, equal to Mask, so the variable gets
            // 1. GetKeyTrigger with state 0x80 gives 0x80 & 1 = 0, so it gets 0.
            ec.SetVar(vname, (OperGetKey.GetKeyState(KeyCode) & Mask) == Mask ? 1.0 : 0.0);
        }

        protected OperConstKeyStateBase(byte key, string vname, StmBlock bl) : base()
        {
            KeyCode = key;
            this.vname = vname;
            Block = bl;
            // bl may be null because the subclasses' Load methods pass null for the block.
            Script = bl?.Script;
        }

        /// <summary>
        /// Each subclass passes a new instance of its own type, so one reader fills both kinds; the
        /// field order matches Save.
        /// </summary>
        protected static OperStmBase Load(OperConstKeyStateBase s, BinaryReader br)
        {
            s.KeyCode = br.ReadByte();
            s.vname = br.ReadString();
            return s;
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
            // Takes the variable out of the untyped set first, because Optimize then records it as
            // a number.
            ovn.Remove(vname);
            return Optimize(nvn, svn);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            // Gives 0x82 for GetKey and 0x83 for GetKeyTrigger, the bytes that OperStmBase.Load
            // dispatches on.
            bw.Write((byte)(0x80 | TypeByte));
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} //Const", Name, KeyCode, vname);
        }
    }

    /// <summary>
    /// GetKey with a constant key code: bit 0x80, the key is held down.
    /// </summary>
    public sealed class OperConstGetKey : OperConstKeyStateBase
    {
        protected override byte Mask => 128;
        protected override byte TypeByte => 2;
        protected override string Name => "GetKey";

        public OperConstGetKey(byte key, string vname, StmBlock bl) : base(key, vname, bl)
        {
        }

        /// <summary>
        /// Key 0 and a null name are only placeholders, because the shared Load overwrites both;
        /// Block and Script stay null.
        /// </summary>
        public static OperStmBase Load(BinaryReader br) => Load(new OperConstGetKey(0, null, null), br);
    }

    /// <summary>
    /// GetKeyTrigger with a constant key code: bit 0x01, the key is toggled on.
    /// </summary>
    public sealed class OperConstGetKeyTrigger : OperConstKeyStateBase
    {
        protected override byte Mask => 1;
        protected override byte TypeByte => 3;
        protected override string Name => "GetKeyTrigger";

        public OperConstGetKeyTrigger(byte key, string vname, StmBlock bl) : base(key, vname, bl)
        {
        }

        public static OperStmBase Load(BinaryReader br) => Load(new OperConstGetKeyTrigger(0, null, null), br);
    }

    public sealed partial class OperGetMousePos
    {
        internal unsafe void Calc(ExecutingContext ec)
        {
            // p is a local on the stack, so its address can go to GetCursorPos without pinning;
            // the call fills both coordinates.
            MiscData.Point p = default(MiscData.Point);
            GetCursorPos(&p);
            ec.SetVar(XVarName, (double)p.X);
            ec.SetVar(YVarName, (double)p.Y);
        }
    }
}
