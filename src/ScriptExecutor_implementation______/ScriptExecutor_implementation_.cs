/*
 * Holds DeleteLogFiles, which deletes an error file and three log files by bare relative name, so
 * the paths resolve against the current working directory.
 */
using System;
using System.IO;
using PABCSystem;
using static PABCSystem.PABCSystem;
using static System.Math;

using static ScriptExecutor.ScriptExecutor;

namespace ScriptExecutor_implementation______
{
	public class ScriptExecutorImplMarker : Attribute
	{
	}
	
	[ScriptExecutorImplMarker]
	public class ScriptExecutor_implementation______
	{
		
		public static void DeleteLogFiles()
		{
			
			// File.Delete returns quietly when a file is absent, but an exception on any file
			// stops the deletions after it.
			File.Delete("Errors.txt");
			File.Delete("Log.txt");
			File.Delete("Log2.txt");
			File.Delete("Log3.txt");
			
		}
		
	}
	
}
