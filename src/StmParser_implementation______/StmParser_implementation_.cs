using System;
using System.Linq;
using PABCSystem;
using System.Collections.Generic;
using static PABCSystem.PABCSystem;
using static System.Math;

using StmParser;
using static StmParser.StmParser;
using PABCImpl = PABCSystem_implementation______.PABCSystem_implementation______;

using LocaleData;

namespace StmParser_implementation______
{
	public class StmParserImplMarker : Attribute
	{
	}
	
	[StmParserImplMarker]
	public class StmParser_implementation______
	{
		
		/// <summary>
		/// Flattens the optimized statements of a chain of blocks into stm_lst, following the next
		/// links and constant calls. Returns false once a loop or a jump ends the chain. ind_lst
		/// records where each block's statements end. An inlined called chain goes on with the
		/// caller's variable types, nvn, svn and ovn.
		/// </summary>
		public static bool GetBlockChain(StmBlock bl, List<StmBlock> bl_lst, List<StmBase> stm_lst, List<int> ind_lst, bool allow_final_opt, HashSet<string> nvn = null, HashSet<string> svn = null, HashSet<string> ovn = null)
		{
			bool result = true;
			StmBlock CurrBlock = bl;
			nvn = nvn ?? new HashSet<string>(); svn = svn ?? new HashSet<string>(); ovn = ovn ?? new HashSet<string>();
			while (CurrBlock != null)
			{
				int ind = bl_lst.IndexOf(CurrBlock);
				// A block that an earlier pass already copied into this chain is a loop too: the
				// chain is cut back to where the copy began, and bl.next points to the block.
				int copied = ind == -1 ? stm_lst.FindIndex(a => a.Block == CurrBlock) : -1;
				if (copied != -1)
				{
					bl.next = CurrBlock;
					stm_lst.RemoveRange(copied, stm_lst.Count - copied);
					result = false;
					break;
				}
				if (ind != -1)
					if (ind != 0)
					{
						// A block seen again means a loop. The chain is cut back to where that
						// block began, and bl.next points to it.
						bl.next = bl_lst[ind];
						int c = ind_lst[ind - 1];
						stm_lst.RemoveRange(c, stm_lst.Count - c);
						bl_lst.RemoveRange(ind, bl_lst.Count - ind);
						result = false;
						break;
					}
					else
					{
						// Back at the first block: its statements now hold the whole loop, which
						// starts over at that block.
						bl.next = bl_lst[0];
						result = false;
						break;
					}
				else
					bl_lst.Add(CurrBlock);
				foreach (StmBase CurrStm in CurrBlock.Statements)
				{
					
					var optimized = !allow_final_opt ? CurrStm.Optimize(nvn, svn) : CurrStm.FinalOptimize(nvn, svn, ovn);
					// A null result from a context jump stops this block and redirects bl.next.
					if (optimized != null) stm_lst.Add(optimized); else if (CurrStm is IContextJumpOper)
					{
						bl.next = CurrStm.Block.next;
						break;
					}
				}
				if (stm_lst.Count != 0)
				{
					if (stm_lst[stm_lst.Count - 1] is OperConstCall call)
					{
						// The call is replaced by the statements of the called block, inlined
						// recursively, when they run to their end. A called chain that jumps or
						// loops comes back only through its Return, so the call stays. The
						// called block keeps its own next either way.
						var kept = stm_lst.ToList();
						var called_next = call.CalledBlock.next;
						PABCImpl.RemoveLast<StmBase>(stm_lst);
						ind_lst.Add(stm_lst.Count);
						var returned = GetBlockChain(call.CalledBlock, bl_lst, stm_lst, ind_lst, allow_final_opt, nvn, svn, ovn);
						call.CalledBlock.next = called_next;
						if (!returned)
						{
							stm_lst.Clear();
							stm_lst.AddRange(kept);
						}
					}
					else
						ind_lst.Add(stm_lst.Count);
					// A final jump or call ends the chain, so bl.next is cleared; after a call it
					// becomes where the call returns, the next of the block that ends in the call,
					// which is what the call pushes when bl runs.
					if (stm_lst.Count != 0 && stm_lst[stm_lst.Count - 1] is IJumpCallOper)
					{
						bl.next = stm_lst[stm_lst.Count - 1] is ICallOper ? CurrBlock.next : null;
						result = false;
						break;
					}
				}
				else
					ind_lst.Add(0);
				CurrBlock = CurrBlock.next;
			}
			return result;
		}
		
		public static void LoadParsingLocale()
		{
			
			try
			{
				// On failure, the error is printed and the method waits for input before going on.
				LocaleData.LocaleData.LoadLocale("#Parsing");
			}
			catch (Exception ex)
			{
				Writeln(ex);
				PABCSystem.PABCSystem.Readln();
			}
			
		}
		
		public static object[] FirstScratchObjects;
		
		public static object[] SecondScratchObjects;
		
		public static object[] ThirdScratchObjects;
		
	}
	
}
