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
        public static IEnumerable<StmBlockRef> EnumrNextFileStms(StmBase Block)
        {
            foreach (var s in Block.stms)
            {
                if (s is IFileRefStm ifrs)
                {
                    foreach (var ss in ifrs.GetRefs())
                        yield return ss;
                }
            }
        }

        public static IEnumerable<StmBase> EnumrNextStms(this StmBase Block)
        {
            foreach (var ss in Block.stms)
                yield return ss;

            // Assumes stms is not empty, since an empty list makes the index -1 and throws.
            if (Block.stms[Block.stms.Count - 1] is IJumpCallOper)
                yield return null;  //контрольный переход
            else
            if (Block.next != null)
            {
                foreach (var ss in Block.next.EnumrNextStms())
                    yield return ss;
            }
        }
    }
}
