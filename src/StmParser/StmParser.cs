using System;
using PABCSystem;
using System.Collections;
using System.Collections.Generic;
using static PABCSystem.PABCSystem;
using static System.Math;

using ExprParser;

namespace StmParser
{
    /// <summary>
    /// Equal starts at 1, so less is 2 and more is 3; a default of 0 matches no member.
    /// </summary>
    public enum comprT { Equal = 1, less, more }
    public interface IFileRefStm
    {
        IEnumerable<StmBlockRef> GetRefs();
    }
	public class StmParserMarker : Attribute
	{
	}
	[StmParserMarker]
	public class StmParser
	{
		public const comprT Equal = comprT.Equal;
		
		public const comprT less = comprT.less;
		
		public const comprT more = comprT.more;
		
		/// <summary>
		/// First byte of every saved statement; StmBase.Load dispatches on it.
		/// </summary>
		public enum stmT : byte { ExprStm, OperStm, DrctStm }
		
		/// <summary>
		/// First byte of a saved block reference; StmBlockRef.Load dispatches on it.
		/// </summary>
		public enum StmBlockRefT : byte { StaticStmBlockRef, DynamicStmBlockRef }
	}
}
