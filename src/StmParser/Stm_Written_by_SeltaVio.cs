/*
 * Defines a directive that names other script files, plus a parameters struct for execution. File
 * names must fold to constants when the directive is parsed; the files are read when the directive
 * runs or, during optimization, read at once, after which the directive yields no replacement
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using ExprParser;
using PABCSystem;
using System.Linq.Expressions;
using System.Numerics;
using ScriptExecutor;

namespace StmParser
{
	#region DrctFRef
	public sealed class DrctFRef: DrctStmBase,IFileRefStm{
		public string[] FileNames;
		public void Initialize(){}
		/// <summary>
		/// Parses and optimizes the argument; a name built only from literals folds into one
		/// string, while anything that stays non-literal, such as a variable, throws.
		/// </summary>
		protected internal string ConvertFileName(string a){
						var d=OptExprWrapper.FromExpr(Expr.FromString(a),null).GetMain();
						// optimize
						d=d.Optimize() as OptExprBase;
						if(!(d is IOptLiteralExpr)) throw new DrctFRefNotConstException(a,d);
						// finish
						return ObjToStr(d.GetRes());
		}
		#region Calc
		internal void Calc(ExecutingContext ec){
					foreach(var fn in FileNames){
						Script.ReadFile(null,fn);
					}
		}
		#endregion Calc
		#region getRefs
		public IEnumerable<StmBlockRef> GetRefs(){
			return FileNames.Select(fn=>new DynamicStmBlockRef(new SInputSValue(fn)).Optimize(Block));
		}
		#endregion getRefs
		public DrctFRef(string[] par): base(){
			Initialize();
			FileNames=PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll<string,string>(par,ConvertFileName);
		}
		protected internal DrctFRef()=>Initialize();
		#region optimize
		/// <summary>
		/// Reads every named file now with no executing context and returns null instead of a
		/// statement.
		/// </summary>
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			this.Calc(null);
			return null;
		}
		#endregion optimize
		#region getCalc
		public override IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.drct_function);
			bw.Write((byte)drct_function.FRef);
			// The count precedes the names, and Load reads an Int32 count and then exactly that
			// many strings.
			bw.Write(FileNames.Length);// array count!
			foreach(var fn in FileNames){
				bw.Write(fn);
			}
		}
		public static DrctStmBase Load(BinaryReader br){
			var r=new DrctFRef();
			var count=br.ReadInt32();
			r.FileNames=new string[count];
			for(int i=0;i<count;i++){
				r.FileNames[i]=br.ReadString();
			}
			return r;
		}
		public override string ToString(){
			return "!FRef"+PABCSystem_implementation______.PABCSystem_implementation______.JoinIntoString(FileNames.Select(fn=>" "+fn));
		}
	}
	#endregion DrctFRef
}

namespace ScriptExecutor{
	public struct ExecParams{
		public bool debug;public void ResetDebug()=>debug=false;
		public void Initialize(){}
		/// <summary>
		/// Equality compares only the debug flag.
		/// </summary>
		public static bool operator==(ExecParams a,ExecParams b){
			if(a.debug!=b.debug)return false;
	return true;
		}
		public static bool operator!=(ExecParams a,ExecParams b){
			if(a.debug!=b.debug)return true;
	return false;
		}
	}
}
