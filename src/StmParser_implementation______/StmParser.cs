using System.Collections.Generic;
using System.Windows.Forms;

using ExprParser;
using ExprParser_implementation______;
using StmParser;

namespace StmParser_implementation______
{
    public static class StmParser
    {
        
        /// <summary>
        /// Collects references only from the statements of this block itself; statements in
        /// Block.next are not visited.
        /// </summary>
        public static IEnumerable<StmBlockRef> EnumrNextFileStms(StmBlock Block)
        {
            foreach (var s in Block.Statements)
            {
                if (s is IFileRefStm ifrs)
                {
                    foreach (var ss in ifrs.GetRefs())
                        yield return ss;
                }
            }
        }

        public static IEnumerable<StmBase> EnumrNextStms(this StmBlock Block)
        {
            foreach (var ss in Block.Statements)
                yield return ss;

            // An empty block has no last statement, so it only passes on to its next block.
            if (Block.Statements.Count != 0 && Block.Statements[Block.Statements.Count - 1] is IJumpCallOper)
                yield return null;  //контрольный переход
            else
            if (Block.next != null)
            {
                // Called by its class: as an extension call, StmBlock's own EnumrNextStms, which
                // never yields the mark, would be chosen.
                foreach (var ss in EnumrNextStms(Block.next))
                    yield return ss;
            }
        }
    }
}
