/*
 * Defines script statements for conditional calls, suspending, returning, halting, sleeping,
 * drawing a random number and printing text, plus two small wrappers that let a statement's
 * optimizer be passed as a delegate. Each statement can be rewritten by Optimize, a forward pass
 * over the known numeric and string variable names, and by FinalOptimize, which also tracks object
 * names; most do this through a Simplify step. Simplify swaps in a constant variant when its
 * inputs fold to literals, returns the node itself when nothing changed, and otherwise builds a
 * new node. At run time GetCalc yields the actions to execute against an ExecutingContext, with
 * sub-value actions ahead of the statement's own Calc. Save writes the base data, a group byte and
 * an operation byte, and each static Load reads only the fields that follow those bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Threading;
using ExprParser;
using PABCSystem;
using System.Linq.Expressions;
using System.Numerics;
using ScriptExecutor;

using StmParser_implementation______;

namespace StmParser
{
	/// <summary>
	/// Holds the numeric and string name sets so that OptimizeStm can be handed to Simplify as a
	/// Func&lt;StmBase,StmBase&gt;; the sets are stored by reference, so statements that add or
	/// remove names while optimizing change the caller's sets too.
	/// </summary>
	public class ForwardOptimizer{
		public HashSet<string> NumericVarNames;
		public HashSet<string> StringVarNames;
		public void Initialize(){}
		public ForwardOptimizer(HashSet<string> _nvn, HashSet<string> _svn){
			Initialize();
			NumericVarNames=_nvn;
			StringVarNames=_svn;
		}
		public StmBase OptimizeStm(StmBase a){
			return a.Optimize(NumericVarNames,StringVarNames);
		}
		/// <summary>
		/// The parameterless form leaves both sets null, and OptimizeStm then passes nulls to the
		/// statement.
		/// </summary>
		protected internal ForwardOptimizer()=>Initialize();
	}
	/// <summary>
	/// The final-pass counterpart of ForwardOptimizer; it also carries the object name set, which
	/// FinalOptimize receives.
	/// </summary>
	public class FinalOptimizer{
		public HashSet<string> NumericVarNames;
		public HashSet<string> StringVarNames;
		public HashSet<string> ObjectVarNames;
		public void Initialize(){}
		public FinalOptimizer(HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn){
			Initialize();
			NumericVarNames=_nvn;
			StringVarNames=_svn;
			ObjectVarNames=_ovn;
		}
		public StmBase FinalOptimizeStm(StmBase a){
			return a.FinalOptimize(NumericVarNames,StringVarNames,ObjectVarNames);
		}
		protected internal FinalOptimizer()=>Initialize();
	}
	/// <summary>
	/// Compares two expressions at run time and calls one of two blocks, returning afterwards to
	/// the statement that follows it.
	/// </summary>
	public sealed class OperCallIf: OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm{
		public ExprParser.OptExprWrapper LeftExpr;
		public ExprParser.OptExprWrapper RightExpr;
		public comprT compr;
		/// <summary>
		/// Called when the comparison holds; CalledBlock2 is called when it does not.
		/// </summary>
		public StmBlockRef CalledBlock1;
		public StmBlockRef CalledBlock2;
		public void Initialize(){}
		#region Calc
		internal void Calc(ExecutingContext ec){
			// The caller's continuation, the block after the running one, is pushed before the
			// branch is chosen, so the called block returns to the statement after this one.
			ec.Push(ec.curr.next);
			// Both operands are evaluated against the numeric and string stores before comparing;
			// the jump happens by setting ec.next, not by running the block here.
			var o1=LeftExpr.Calc(ec.nvs,ec.svs);
			var o2=RightExpr.Calc(ec.nvs,ec.svs);
			if(!comp_obj(o1,o2)){
				ec.next=CalledBlock2.GetBlock(ec.curr);
			}else{
				ec.next=CalledBlock1.GetBlock(ec.curr);
			}
		}
		#endregion
		#region getRefs
		/// <summary>
		/// Both references are returned, even when optimization could prove one branch is never
		/// taken.
		/// </summary>
		public System.Collections.Generic.IEnumerable<StmBlockRef> GetRefs(){
			return new StmBlockRef[]{CalledBlock1,CalledBlock2};
		}
		#endregion getRefs
		/// <summary>
		/// Parser form. It reads par[1] as the left expression, par[2] as the operator, par[3] as
		/// the right expression and par[4] and par[5] as the true and false block names; par[0] is
		/// not read. For example, tokens x &lt; 10 A B call A while x is below 10 and B otherwise.
		/// </summary>
		public OperCallIf(StmBlock sb,string[] par): base(){
			Initialize();
			if(par.Length<6) throw new InsufficientOperParamCount(sb.Script,6,par);
			// The operator must be exactly one character, so "<=" or "==" is rejected here rather
			// than in the switch.
			if(par[2].Length!=1) throw new InvalidCompNameException(sb.Script,par[2]);
			switch(par[2][0]){
			case '=':compr=comprT.Equal;break;
			case '<':compr=comprT.less;break;
			case '>':compr=comprT.more;break;
			default:throw new InvalidCompNameException(sb.Script,par[2]);
			}
			LeftExpr=ExprParser.OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[1]),null);
			RightExpr=ExprParser.OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[3]),null);
			// Block names are kept as dynamic string values and resolved against the current block
			// at run time unless optimization replaces the reference.
			CalledBlock1=new DynamicStmBlockRef(new DInputSValue(par[4]));
			CalledBlock2=new DynamicStmBlockRef(new DInputSValue(par[5]));
		}
		/// <summary>
		/// Compares numerically only when both values are double: with less, 5.0 and 10.0 give
		/// true. If either side is not a double, both go through ObjToStr and are compared as
		/// strings. An unknown compr leaves r at false, which selects CalledBlock2.
		/// </summary>
		internal bool comp_obj(object o1, object o2){
				bool r=default(bool);
				if(o1 is double && o2 is double){
							switch(compr){
								case comprT.Equal:
									r=(double)o1==(double)o2;
									break;
								case comprT.less:
									r=(double)o1<(double)o2;
									break;
								case comprT.more:
									r=(double)o1>(double)o2;
									break;
							}
						}else{
							switch(compr){
								case comprT.Equal:
									r=ObjToStr(o1)==ObjToStr(o2);
									break;
								case comprT.less:
									r=PABCSystem.PABCSystem.StrLess(ObjToStr(o1),ObjToStr(o2));
									break;
								case comprT.more:
									r=PABCSystem.PABCSystem.StrGreater(ObjToStr(o1),ObjToStr(o2));
									break;
							}
						}
						return r;
		}
		#region Simplify
		public OperCallIf(ExprParser.OptExprWrapper e1,ExprParser.OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1,StmBlockRef CalledBlock2,StmBlock bl):base(){
											Initialize();
											this.LeftExpr=e1;
											this.RightExpr=e2;
											this.compr=compr;
											this.CalledBlock1=CalledBlock1;
											this.CalledBlock2=CalledBlock2;
											this.Block=bl;
											this.Script=bl.Script;}
		/// <summary>
		/// When both expressions are literals, the condition is decided now and the node becomes an
		/// unconditional OperCall to the chosen block; that replacement is passed through optf, so
		/// it gets the same optimization pass.
		/// </summary>
		public StmBase Simplify(ExprParser.OptExprWrapper ne1, ExprParser.OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase,StmBase> optf){
			if(ne1.GetMain() is IOptLiteralExpr && ne2.GetMain() is IOptLiteralExpr){
					return optf(new OperCall(comp_obj(ne1.GetMain().GetRes(),ne2.GetMain().GetRes())?nCalledBlock1:nCalledBlock2,Block));
			}else if(LeftExpr==ne1&RightExpr==ne2&CalledBlock1==nCalledBlock1&CalledBlock2==nCalledBlock2) return this;//compareble
			return new OperCallIf(ne1,ne2,compr,nCalledBlock1,nCalledBlock2,Block);
		}
		#endregion Simplify
		#region optimize
			/// <summary>
			/// Both expressions and both block references are optimized first, with the references
			/// resolved relative to this statement's Block, and the results are then handed to
			/// Simplify.
			/// </summary>
			public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			var optimizer=new ForwardOptimizer(nvn,svn);
			return Simplify(LeftExpr.Optimize(nvn,svn),RightExpr.Optimize(nvn,svn),CalledBlock1.Optimize(Block,nvn,svn),CalledBlock2.Optimize(Block,nvn,svn),optimizer.OptimizeStm);
		}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn){
			var optimizer=new FinalOptimizer(nvn,svn,ovn);
			return Simplify(LeftExpr.FinalOptimize(nvn,svn,ovn),RightExpr.FinalOptimize(nvn,svn,ovn),CalledBlock1.FinalOptimize(Block,nvn,svn,ovn),CalledBlock2.FinalOptimize(Block,nvn,svn,ovn),optimizer.FinalOptimizeStm);
		}
		#endregion optimize
		/// <summary>
		/// The array always has four entries; an expression that does not use vn contributes null,
		/// and the references' results are passed through as they come.
		/// </summary>
		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[]{LeftExpr.DoesUseVar(vn)?LeftExpr:null,RightExpr.DoesUseVar(vn)?RightExpr:null,CalledBlock1.FindVarUsages(vn),CalledBlock2.FindVarUsages(vn)};
		}
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			// Load expects the group and operation bytes to have been read already.
			bw.Write((byte)StmGroup.call_oper);
			bw.Write((byte)call_oper.If);
			LeftExpr.Save(bw);
			// Load accepts only the bytes 1, 2 and 3 and maps them to Equal, less and more, so a
			// round trip depends on the enum keeping those values.
			bw.Write((byte)compr);
			RightExpr.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
		}
		/// <summary>
		/// The instance comes from the parameterless constructor, so Block and Script are not set
		/// here; sbs is only used to resolve the saved block references.
		/// </summary>
		public static OperStmBase Load(BinaryReader br,StmBlock[] sbs){
			var r=new OperCallIf();
			r.LeftExpr=ExprParser.OptExprWrapper.Load(br);
			var i=br.ReadByte();
			switch(i){
				case 1:r.compr=comprT.Equal;break;
				case 2:r.compr=comprT.less;break;
				case 3:r.compr=comprT.more;break;
				default:throw new InvalidComprTException(i);
			}
			r.RightExpr=ExprParser.OptExprWrapper.Load(br);
			r.CalledBlock1=StmBlockRef.Load(br,sbs);
			r.CalledBlock2=StmBlockRef.Load(br,sbs);
			return r;
		}
		/// <summary>
		/// Both references' actions run before Calc, which is the step that pushes the continuation
		/// and picks the next block.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{CalledBlock1.GetCalc(),CalledBlock2.GetCalc(),Calc};
		}
		public override string ToString(){
			var r="";
			r=String.Format("CallIf {0} {1} {2} {3} {4}",LeftExpr,Enum.GetName(compr.GetType(),compr),RightExpr,CalledBlock1,CalledBlock2);
			return r;
		}
		protected internal OperCallIf()=>Initialize();
	}
	/// <summary>
	/// Pauses the script by calling the script's susp_called callback when one is set; otherwise it
	/// suspends the current thread.
	/// </summary>
	public sealed class OperSusp: OperStmBase{
		public void Initialize(){}
		#region Calc
		internal static void Calc(ExecutingContext ec){
					if(ec.scr.susp_called==null) Thread.CurrentThread.Suspend();
					else ec.scr.susp_called();
		}
		#endregion Calc
		public OperSusp() : base() {Initialize();}
			public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.call_oper);
			bw.Write((byte)call_oper.Susp);
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r="Susp //Const";
			return r;
		}
	}
	/// <summary>
	/// Produces no run-time actions, since GetCalc is empty. Optimize clears the owning block's
	/// next link and returns null instead of a replacement statement.
	/// </summary>
	public sealed class OperReturn: OperStmBase, IContextJumpOper{
		public void Initialize(){}
		public OperReturn() : base() {Initialize();}
			public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.call_oper);
			bw.Write((byte)call_oper.Return);
		}
		#region optimize
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			Block.next=null;
			return null;
		}
		#endregion optimize
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r="Return //Const";
			return r;
		}
	}
	/// <summary>
	/// Ends the program through PABCSystem.Halt when its single action runs.
	/// </summary>
	public sealed class OperHalt: OperStmBase, IContextJumpOper{
		public void Initialize(){}
		public OperHalt() : base() {Initialize();}
		#region Calc
		internal static void Calc(ExecutingContext ec){
					PABCSystem.PABCSystem.Halt();
		}
		#endregion Calc
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.call_oper);
			bw.Write((byte)call_oper.Halt);
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r="Halt //Const";
			return r;
		}
	}
	/// <summary>
	/// A sleep whose duration was fixed at optimization time; OperSleep.Simplify creates it only
	/// after rejecting negative lengths.
	/// </summary>
	public sealed class OperConstSleep: OperStmBase{
		public int Duration;
		public void Initialize(){}
		#region Calc
		internal void Calc(ExecutingContext ec){
					PABCSystem.PABCSystem.Sleep(Duration);
		}
		#endregion Calc
				public OperConstSleep(int l,StmBlock bl):base(){
		Initialize();
		this.Duration=l;
this.Block=bl;
this.Script=bl.Script;
		}
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.common_oper);
			// It shares the Sleep operation code with OperSleep but sets the high bit 128 to mark
			// the constant form, whose payload is a raw Int32 rather than a saved input value.
			bw.Write((byte)((byte)common_oper.Sleep|128));
			bw.Write(Duration);
		}
		public static OperStmBase Load(BinaryReader br){
			var r=new OperConstSleep();
			r.Duration=br.ReadInt32();
			return r;
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r=String.Format("Sleep {0} //Const",Duration);
			return r;
		}
		protected internal OperConstSleep()=>Initialize();
	}
	/// <summary>
	/// Prints fixed text; OperOutput.Simplify produces it when the source folds to a static string.
	/// </summary>
	public sealed class OperConstOutput: OperStmBase{
		public string Text;
		/// <summary>
		/// This runs before any field is assigned, so Text starts as "" and the constructor or Load
		/// then overwrites it.
		/// </summary>
		public void Initialize(){
			if(String.IsNullOrEmpty(Text))Text="";
		}
		#region Calc
		internal void Calc(ExecutingContext ec){
					OutputCallback otp=ec.scr.Output;// local for speed
					// When the script has no output callback, the text is dropped without error.
					if(otp!=null)otp(this.Text);
		}
		#endregion Calc
				public OperConstOutput(string otp,StmBlock bl):base(){
		Initialize();
		this.Text=otp;
this.Block=bl;
this.Script=bl.Script;
		}
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.common_oper);
			bw.Write((byte)((byte)common_oper.Output|128));
			bw.Write(Text);
		}
		public static OperStmBase Load(BinaryReader br){
			var r=new OperConstOutput();
			r.Text=br.ReadString();
			return r;
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r=String.Format("Output \"{0}\" //Const",Text);
			return r;
		}
		protected internal OperConstOutput()=>Initialize();
	}
	/// <summary>
	/// Sleeps for a length computed at run time from a numeric input value.
	/// </summary>
	public sealed class OperSleep: OperStmBase{
		public InputNValue Length;
		public void Initialize(){}
		#region Calc
		internal void Calc(ExecutingContext ec){
					// The evaluated length is converted to an int, and a negative result throws
					// with the running script attached.
					int l=NumToInt(null,this.Length.res);
					if(l<0)throw new InvalidSleepLengthException(ec.scr,l);
					PABCSystem.PABCSystem.Sleep(l);
		}
		#endregion Calc
		public OperSleep(StmBlock sb,string[] par): base(){
			Initialize();
			if(par.Length<2) throw new InsufficientOperParamCount(sb.Script,2,par);
			Length=new DInputNValue(par[1]);
		}
		public OperSleep(InputNValue l,StmBlock bl):base(){
													Initialize();
													this.Length=l;
													this.Block=bl;
													this.Script=bl.Script;}
		#region Simplify
		/// <summary>
		/// A static length folds to OperConstSleep: Sleep 100 becomes a constant 100 ms sleep. A
		/// negative literal throws at optimization time with no script attached.
		/// </summary>
		public StmBase Simplify(InputNValue nl){
				if(nl is SInputNValue){
					int l=NumToInt(null,nl.res);
					if(l<0)throw new InvalidSleepLengthException(null,l);
					return new OperConstSleep(l,Block);
				}
				else if(nl==Length) return this;
				return new OperSleep(nl,Block);
		}
		#endregion Simplify
		#region optimize
			public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			return Simplify(Length.Optimize(nvn,svn));
		}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn){
			return Simplify(Length.FinalOptimize(nvn,svn,ovn));
		}
		#endregion optimize
		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[]{Length.FindVarUsages(vn)};
		}
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.common_oper);
			bw.Write((byte)common_oper.Sleep);
			Length.Save(bw);
		}
		public static OperStmBase Load(BinaryReader br){
			var r=new OperSleep();
			r.Length=InputNValue.Load(br);
			return r;
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			// The Length action runs first, so Length.res is filled before Calc reads it.
			return new Action<ExecutingContext>[]{Length.GetCalc(),Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r=String.Format("Sleep {0}",Length);
			return r;
		}
		protected internal OperSleep()=>Initialize();
	}
	/// <summary>
	/// Stores a value from PABCSystem.Random into the variable vname at run time.
	/// </summary>
	public sealed class OperRandom: OperStmBase{
		public string vname;
		public void Initialize(){
			if(String.IsNullOrEmpty(vname))vname="";
		}
		#region Calc
		internal void Calc(ExecutingContext ec){
					ec.SetVar(vname,PABCSystem.PABCSystem.Random());
		}
		#endregion Calc
		public OperRandom(StmBlock sb,string[] par): base(){
			Initialize();
			if(par.Length<2) throw new InsufficientOperParamCount(sb.Script,2,par);
			vname=par[1];
		}
		protected internal OperRandom():base(){Initialize();}
		#region Simplify
		/// <summary>
		/// Records vname as numeric and removes it from the string and object sets, so later
		/// statements in the pass treat it as a number; the node itself is never replaced. The
		/// forward pass has no object set, hence the null check.
		/// </summary>
		public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string>ovn){
			nvn.Add(vname);
			svn.Remove(vname);
			if(ovn!=null)ovn.Remove(vname);
			return this;
		}
		#endregion Simplify
		#region optimize
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			return Simplify(nvn,svn,null);
		}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn){
			return Simplify(nvn,svn,ovn);
		}
		#endregion optimize
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.common_oper);
			bw.Write((byte)common_oper.Random);
			bw.Write(vname);
		}
		public static OperStmBase Load(BinaryReader br){
			var r=new OperRandom();
			r.vname=br.ReadString();
			return r;
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r=String.Format("Random {0} //Const",vname);
			return r;
		}
	}
	/// <summary>
	/// Prints a string value computed at run time.
	/// </summary>
	public sealed class OperOutput: OperStmBase{
		public InputSValue Source;
		public void Initialize(){}
		#region Calc
		internal  void Calc(ExecutingContext ec){
					OutputCallback otp=ec.scr.Output;// local for speed
					if(otp!=null)otp(this.Source.res);
		}
		#endregion Calc
		public OperOutput(StmBlock sb,string[] par): base(){
			Initialize();
			if(par.Length<2) throw new InsufficientOperParamCount(sb.Script,2,par);
			Source=new DInputSValue(par[1]);
		}
		public OperOutput(InputSValue otp,StmBlock bl):base(){
													Initialize();
													this.Source=otp;
													this.Block=bl;
													this.Script=bl.Script;}
		#region Simplify
		public StmBase Simplify(InputSValue notp){
				// A static string source turns the node into OperConstOutput carrying that text;
				// an unchanged source keeps this node.
				if(notp is SInputSValue)return new OperConstOutput(notp.res,Block);
				else if(Source==notp) return this;//compareble
				return new OperOutput(notp,Block);
		}
		#endregion Simplify
		#region optimize
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn){
			return Simplify(Source.Optimize(nvn,svn));
		}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn){
			return Simplify(Source.FinalOptimize(nvn,svn,ovn));
		}
		#endregion optimize
		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[]{Source.FindVarUsages(vn)};
		}
		public override void Save(BinaryWriter bw){
			base.Save(bw);
			bw.Write((byte)StmGroup.common_oper);
			bw.Write((byte)common_oper.Output);
			Source.Save(bw);
		}
		public static OperStmBase Load(BinaryReader br){
			var r=new OperOutput();
			r.Source=InputSValue.Load(br);
			return r;
		}
		#region getCalc
		public override System.Collections.Generic.IEnumerable<Action<ExecutingContext>> GetCalc(){
			return new Action<ExecutingContext>[]{Source.GetCalc(),Calc};
		}
		#endregion getCalc
		public override string ToString(){
			var r="";
			r=String.Format("Output {0}",Source);
			return r;
		}
		protected internal OperOutput()=>Initialize();
	}
}

namespace StmParser_implementation______
{
	/// <summary>
	/// Pairs one fixed Statement with each expression it is given, so CreatePair can serve as a
	/// selector over expressions.
	/// </summary>
	public class StmExprPairFactory{public global::StmParser.StmBase Statement;
	public void Initialize(){}
	public Tuple<global::StmParser.StmBase,ExprParser.OptExprWrapper> CreatePair(ExprParser.OptExprWrapper ae){return Tuple.Create(Statement,ae);}
	public StmExprPairFactory()=>Initialize();}
	public class ExprStmFilter{public global::StmParser.ExprStm Expr;
	public void Initialize(){}
	/// <summary>
	/// Both sides are cast to object so the test is reference identity and bypasses any overloaded
	/// == on the statement types.
	/// </summary>
	public bool IsNotExprStm(global::StmParser.StmBase a){return (object)a!=(object)Expr;}
	public ExprStmFilter()=>Initialize();}
}
