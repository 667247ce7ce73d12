using System.Collections.Generic;

namespace StmParser
{
    /// <summary>
    /// The state of one Script.Execute run: the current and next block, the variables and the
    /// blocks to return to after calls.
    /// </summary>
    public sealed class ExecutingContext
    {
        public Script scr;
        public StmBlock curr;
        public StmBlock next;
        public Dictionary<string, double> nvs = new Dictionary<string, double>();
        public Dictionary<string, string> svs = new Dictionary<string, string>();
        public Stack<StmBlock> calls = new Stack<StmBlock>();
        public int max_recursion;

        public ExecutingContext(Script scr, StmBlock entry_point, int max_recursion)
        {
            this.scr = scr;
            this.curr = entry_point;
            this.max_recursion = max_recursion;
        }

        /// <summary>
        /// Puts the block to return to on the call stack; more than max_recursion pending
        /// returns throw.
        /// </summary>
        public void Push(StmBlock bl)
        {
            if (calls.Count >= max_recursion)
                throw new MaxRecursionException(scr, max_recursion);
            calls.Push(bl);
        }

        /// <summary>
        /// A number goes to nvs and a string to svs, each leaving the other dictionary; null
        /// leaves both.
        /// </summary>
        public void SetVar(string vname, object val)
        {
            if (val is double)
            {
                nvs[vname] = (double)val;
                svs.Remove(vname);
            }
            else if (val is string)
            {
                svs[vname] = (string)val;
                nvs.Remove(vname);
            }
            else
            {
                nvs.Remove(vname);
                svs.Remove(vname);
            }
        }

        /// <summary>
        /// Runs one block. A block that ends with no next block returns to the last pushed one;
        /// false once there is none left, which ends the run.
        /// </summary>
        public bool ExecuteNext()
        {
            if (curr == null)
            {
                if (calls.Count == 0)
                    return false;
                curr = calls.Pop();
                return true;
            }
            next = curr.next;
            if (curr.Execute != null)
                curr.Execute(this);
            curr = next;
            return true;
        }
    }
}
