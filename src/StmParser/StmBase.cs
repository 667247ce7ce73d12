/*
 * Models a parsed script as statements grouped into linked blocks. Statements are built from text
 * by StmBase.FromString, which attaches each to its block and script, and blocks are saved with
 * Save and rebuilt with Load. In the saved form a next-block link or static block reference is an
 * index into the block array of one file. Seal must run once a block's statement list is final,
 * because it freezes that list into the single Execute delegate. The optimization hooks here
 * return the object unchanged unless a subclass overrides them.
 */
namespace StmParser {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Numerics;
    using ExprParser;
    using System.Globalization;
    
    public abstract class StmBase {
        internal static System.Globalization.NumberFormatInfo NumberFormat = new System.Globalization.NumberFormatInfo();
        internal static List<System.Type> TypeList = new System.Collections.Generic.List<System.Type>();
        public StmBlock Block;
        public Script Script;
        /// <summary>
        /// A statement may yield zero, one or several actions; StmBlock.Seal flattens them all into
        /// the block's Execute chain.
        /// </summary>
        public abstract IEnumerable<System.Action<ExecutingContext>> GetCalc();
        public abstract void Save(System.IO.BinaryWriter bw);
        
        public StmBase() {
            this.Initialize();
        }
        
        public void Initialize() {
        }
        
        public virtual StmBase Optimize(HashSet<string> nvn, HashSet<string> svn) {
            return this;
        }
        
        /// <summary>
        /// By default the final pass ignores ovn and falls back to Optimize, so a subclass that
        /// overrides only Optimize changes both passes.
        /// </summary>
        public virtual StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) {
            return this.Optimize(nvn, svn);
        }
        
        public virtual OptExprWrapper[] FindVarUsages(string vn) {
            return new OptExprWrapper[0];
        }
        
        public static StmBase FromString(StmBlock sb, string s, string[] par) {
            // A leading "!" marks a directive; otherwise a first parameter containing "=" marks an
            // expression statement, as in "x=1", and anything else goes to the operator parser.
            var res = s.StartsWith("!")
              ? DrctStmBase.FromString(sb, par)
              : (par[0].Contains("=") ? new ExprStm(sb, s) as StmBase : OperStmBase.FromString(sb, par));
            
            // The directive and operator factories may return null; the null is passed back
            // without a block or script being attached.
            if (res == null)
                return res;
            res.Block = sb;
            res.Script = sb.Script;
            return res;
        }
        
        public static string ObjToStr(object o) {
            return ExprParser.OptExprBase.ObjToStr(o);
        }
        
        public static double ObjToNum(object o) {
            return ExprParser.OptExprBase.ObjToNum(o);
        }
        
        public static int NumToInt(object context, double n) {
            // NaN and infinities are rejected before the BigInteger conversion, which cannot
            // represent them.
            if (double.IsNaN(n) || double.IsInfinity(n))
                throw new ExprParser.CannotConvertToIntException(context, n);
            // The conversion truncates toward zero, so 3.9 becomes 3 and -3.9 becomes -3.
            var bi = new System.Numerics.BigInteger(n);
            // The range check runs on the BigInteger, so a value like 3e9 raises an error instead
            // of wrapping in the int cast.
            if (bi < int.MinValue || bi > int.MaxValue)
                throw new ExprParser.CannotConvertToIntException(context, bi);
            return (int)bi;
        }
        
        public static StmBase Load(System.IO.BinaryReader br, StmBlock[] sbs) {
            // One tag byte selects the statement kind, and that kind's loader reads the rest of
            // the record.
            var c = br.ReadByte();
            switch (c) {
                case (byte) StmParser.stmT.ExprStm: return ExprStm.Load(br, sbs);
                case (byte) StmParser.stmT.OperStm: return OperStmBase.Load(br, sbs);
                case (byte) StmParser.stmT.DrctStm: return DrctStmBase.Load(br, sbs);
                default: throw new InvalidStmTException(c);
            }
        }
    }
    
    public abstract class StmBlockRef {
        
        public StmBlockRef() {
            this.Initialize();
        }
        
        public void Initialize() {
        }
        
        public abstract StmBlock GetBlock(StmBlock curr);
        
        public abstract void Save(System.IO.BinaryWriter bw);
        
        public virtual System.Action<ExecutingContext> GetCalc() {
            return null;
        }
        
        public virtual StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn) {
            return this;
        }
        
        public virtual StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) {
            return this;
        }
        
        public virtual OptExprWrapper FindVarUsages(string vn) {
            return null;
        }
        
        public static StmBlockRef Load(System.IO.BinaryReader br, StmBlock[] sbs) {
            var c = br.ReadByte();
            switch (c) {
                case (byte) StmParser.StmBlockRefT.StaticStmBlockRef: {
                        var res = new StaticStmBlockRef();
                        var r = br.ReadInt32();
                        // -1 is written for a static reference with no target, so Block is left
                        // unset.
                        if (r == -1)
                            return res;
                        // Casting to uint turns negative ids into large values, so one comparison
                        // rejects both r < 0 and r >= sbs.Length; for example, -2 becomes
                        // 4294967294.
                        if ((uint) r >= (uint) sbs.Length)
                            throw new InvalidStmBlIdException(r, sbs.Length);
                        res.Block = sbs[r];
                        return res;
                    }
                case (byte) StmParser.StmBlockRefT.DynamicStmBlockRef: return new DynamicStmBlockRef(InputSValue.Load(br));
                default: throw new InvalidBlRefTException(c);
            }
        }
    }
    
    public sealed class StmBlock {
        public bool StartPos;
        public List<StmBase> Statements;
        /// <summary>
        /// The block that runs after this one; null means the block ends by returning, as Save and
        /// ToString show.
        /// </summary>
        public StmBlock next;
        public System.Action<ExecutingContext> Execute;
        public string fname;
        public string Label;
        public Script Script;
        
        /// <summary>
        /// StartPos and Statements are reset, while an existing fname or Label is kept and only
        /// null becomes empty.
        /// </summary>
        public void Initialize() {
            StartPos = false;
            Statements = new List<StmBase>();
            if (string.IsNullOrEmpty(fname))
                this.fname = "";
            if (string.IsNullOrEmpty(Label))
                this.Label = "";
        }
        
        public IEnumerable<StmBlockRef> GetAllFRefs() {
            return StmParser_implementation______.StmParser.EnumrNextFileStms(this);
        }
        
        /// <summary>
        /// Yields this block's statements and then those of each following block, in the order they
        /// run.
        /// </summary>
        public IEnumerable<StmBase> EnumrNextStms() {
            StmBlock t = this;
            while (t != null) {
                foreach (var item in t.Statements) yield return item;
                t = t.next;
            }
        }
        
        public void Seal() {
            // Delegate.Combine keeps array order, so Execute runs every step of every statement in
            // list order. When no statement yields a step, Combine returns null and Execute
            // becomes null.
            this.Execute = System.Delegate.Combine(this.Statements.SelectMany(this.GetStatementCalcs).Cast<System.Delegate>().ToArray()) as System.Action<ExecutingContext>;
        }

        public StmBlock(Script scr) {
            this.Initialize();
            this.Script = scr;
        }

        protected internal StmBlock() {
            this.Initialize();
        }

        protected internal IEnumerable<System.Action<ExecutingContext>> GetStatementCalcs(StmBase stm) {
            return stm.GetCalc();
        }

        /// <summary>
        /// Record layout is the start flag, the statement count, each statement, then the next
        /// block's id or -1; Load reads the fields in the same order.
        /// </summary>
        public void Save(System.IO.BinaryWriter bw) {
            bw.Write(StartPos);
            bw.Write(Statements.Count);
            foreach (var item in Statements)
                item.Save(bw);
            if (next == null)
                bw.Write(-1);
            else
                next.SaveId(bw);
        }

        public void SaveId(System.IO.BinaryWriter bw) {
            // The id is the block's zero-based position among the blocks of its own file in
            // Script.sbs.Values, which is the order Script.Save writes them in and the array
            // Script.Load resolves ids against. A block not found there makes First throw.
            bw.Write(PABCSystem_implementation______.PABCSystem_implementation______.Numerate(Script.sbs.Values.Where(a => a.fname == fname), 0).First(a => a.Item2 == this).Item1);
        }

        public void Load(System.IO.BinaryReader br, StmBlock[] sbs) {
            StartPos = br.ReadBoolean();
            var cnt = br.ReadInt32();
            Statements = new List<StmBase>(cnt);
            for (int i = 0; i < cnt; ++i) {
                var stm = StmBase.Load(br, sbs);
                // The statement loaders receive only the reader and the block array, so ownership
                // is attached here. This block's Script must already be set before Load.
                stm.Block = this;
                stm.Script = Script;
                Statements.Add(stm);
            }
            var r = br.ReadInt32();
            if (r == -1)
                return;
            // The same uint check as in StmBlockRef.Load rejects negative ids other than -1 as
            // well as ids past the array.
            if ((uint) r >= (uint) sbs.Length)
                throw new InvalidStmBlIdException(r, sbs.Length);
            next = sbs[r];
        }

        public string GetBodyString() {
            string res = "";
            res += StartPos ? "!StartPos //Const\n" : "";
            res += PABCSystem_implementation______.PABCSystem_implementation______.JoinIntoString(this.Statements, "\n");
            return res;
        }

        public override string ToString() {
            var res = "";
            // A block with a successor ends with a Jump to next's file name joined directly to its
            // label; a block without one ends with Return.
            res += this.GetBodyString() + (this.next != null ? $"{'\n'}Jump {this.next.fname + this.next.Label} //Const" : "\nReturn //Const");
            return res;
        }
    }
}
