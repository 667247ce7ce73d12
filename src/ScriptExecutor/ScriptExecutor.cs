/*
 * Declares an empty marker attribute and applies it to the empty ScriptExecutor class.
 */
using System;
using PABCSystem;
using static PABCSystem.PABCSystem;
using static System.Math;

namespace ScriptExecutor
{
	public class ScriptExecutorMarker : Attribute
	{
	}
	
	[ScriptExecutorMarker]
	public class ScriptExecutor { }
}
