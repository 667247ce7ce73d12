using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// A reference to a block known before the run.
    /// </summary>
    public sealed class StaticStmBlockRef : StmBlockRef
    {
        public StmBlock Block;

        public StaticStmBlockRef() : base()
        {
        }

        public StaticStmBlockRef(StmBlock bl) : base()
        {
            Block = bl;
        }

        public override StmBlock GetBlock(StmBlock curr)
        {
            return Block;
        }

        /// <summary>
        /// The kind byte and the block's id, or -1 when there is no block, as StmBlockRef.Load
        /// reads them.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)StmParser.StmBlockRefT.StaticStmBlockRef);
            if (Block == null)
                bw.Write(-1);
            else
                Block.SaveId(bw);
        }

        public override string ToString()
        {
            return Block == null ? "" : Block.fname + Block.Label;
        }
    }

    /// <summary>
    /// A reference given by a string: "#label" in the current file, "file.sac#label" or
    /// "file.sac" (its first block) in another one.
    /// </summary>
    public sealed class DynamicStmBlockRef : StmBlockRef
    {
        public InputSValue Source;

        public DynamicStmBlockRef(InputSValue source) : base()
        {
            Source = source;
        }

        /// <summary>
        /// Finds the block that name refers to from the block curr. Another file is read first
        /// when it is not loaded yet; its blocks are keyed, as Script.ReadFile keys them, by the
        /// file's full path followed by "#" and the label.
        /// </summary>
        internal static StmBlock Resolve(StmBlock curr, string name)
        {
            var scr = curr.Script;
            string key;
            if (name.StartsWith("#"))
                key = curr.fname + name;
            else
            {
                var p = name.Split(new[] { '#' }, 2);
                var path = Path.GetFullPath(p[0]);
                scr.ReadFile(scr, path);
                key = path + "#" + (p.Length > 1 ? p[1] : "");
            }
            StmBlock res;
            if (!scr.sbs.TryGetValue(key, out res))
                throw new LabelNotFoundException(scr, name);
            return res;
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return Source.GetCalc();
        }

        public override StmBlock GetBlock(StmBlock curr)
        {
            return Resolve(curr, Source.res);
        }

        /// <summary>
        /// A name that is constant becomes a static reference to its block, once its file is read.
        /// A block of another file stays referred to by its name, as the saved form needs it: a
        /// saved block id counts only within its own file.
        /// </summary>
        private StmBlockRef Simplify(StmBlock bl, InputSValue ns)
        {
            if (ns is SInputSValue)
            {
                var b = Resolve(bl, ns.res);
                if (b.fname == bl.fname)
                    return new StaticStmBlockRef(b);
            }
            return ReferenceEquals(ns, Source) ? this : new DynamicStmBlockRef(ns);
        }

        public override StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(bl, Source.Optimize(nvn, svn));
        }

        public StmBlockRef Optimize(StmBlock bl)
        {
            return Optimize(bl, new HashSet<string>(), new HashSet<string>());
        }

        public override StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(bl, Source.FinalOptimize(nvn, svn, ovn));
        }

        public override OptExprWrapper FindVarUsages(string vn)
        {
            return Source.FindVarUsages(vn);
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)StmParser.StmBlockRefT.DynamicStmBlockRef);
            Source.Save(bw);
        }

        public override string ToString()
        {
            return Source.ToString();
        }
    }
}
