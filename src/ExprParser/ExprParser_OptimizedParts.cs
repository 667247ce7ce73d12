/*
 * Represents variable references in an optimized expression tree in two states: UnOptVarExpr
 * carries only a name, while OptNVarExpr, OptSVarExpr and OptOVarExpr carry an index into a
 * numeric, string or object slot array. FixVarExprs and FinalFixVarExprs turn a named reference
 * into a slotted one, and UnFixVarExprs turns it back into a name, so a tree can be re-typed and
 * re-slotted many times. A slotted node keeps the array it was given as source, and its Calc
 * copies source[id] into res when it runs. Whoever fills that array before the calc actions run
 * therefore supplies the variable values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
	#region UnOptVarExpr
	/// <summary>
	/// A reference that has a name but no slot yet. It exists between unfixing and fixing, and its
	/// ToString marks it as unfixed.
	/// </summary>
	public sealed class UnOptVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
	{
        public void EnsureName()
        {
            if (this.name == null) this.name="";
        }
		public string name;
		
		public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) { return new[] { name }; }
		
		/// <summary>
		/// Checks nn first, then ns, so a name listed in both becomes numeric. A name in neither
		/// becomes an object reference indexed by its position in no. For example, "x" with nn =
		/// {"a","x"} gives an OptNVarExpr with id 1 that reads sn[1].
		/// </summary>
		public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
			if (nn.Contains(name))
			{
				var res = new OptNVarExpr();
				res.source = sn;
				res.id = Array.IndexOf(nn, name);
				return res;
			}
			else
			if (ns.Contains(name))
			{
				var res = new OptSVarExpr();
				res.source = ss;
				res.id = Array.IndexOf(ns, name);
				return res;
			}
			else
			{
				var res = new OptOVarExpr();
				res.source = so;
				res.id = Array.IndexOf(no, name);
				return res;
			}
		}
		
		/// <summary>
		/// Uses the same lookup order as FixVarExprs, but a name found in none of the three lists
		/// becomes a null literal instead of an object reference.
		/// </summary>
		public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
			if (nn.Contains(name))
			{
				var res = new OptNVarExpr();
				res.source = sn;
				res.id = Array.IndexOf(nn, name);
				return res;
			}
			else
			if (ns.Contains(name))
			{
				var res = new OptSVarExpr();
				res.source = ss;
				res.id = Array.IndexOf(ns, name);
				return res;
			}
			else
			if (no.Contains(name))
			{
				var res = new OptOVarExpr();
				res.source = so;
				res.id = Array.IndexOf(no, name);
				return res;
			}
			else
			return new OptNullLiteralExpr();
		}
		
		/// <summary>
		/// Matches by string value. Only this leaf is swapped, and the caller gets oe itself.
		/// </summary>
		public override IOptExpr ReplaceVar(string vn, OptExprBase oe)
        {
			return vn==name ? oe : this;
		}
		
		/// <summary>
		/// Records this name's kind in lnvn, lsvn or lovn. A name counts as numeric if it is in
		/// anvn, or in aovn while CB_S is false. It counts as a string if it is in asvn, or in aovn
		/// while CB_N is false. Otherwise, if it is in aovn, it stays an object. Names in none of
		/// anvn, asvn or aovn are recorded nowhere. For example, a name only in aovn, with CB_N
		/// true and CB_S false, leaves lovn, joins lnvn, and moves from govn to gnvn if it was
		/// there.
		/// </summary>
		public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
			if (anvn.Contains(name) || (aovn.Contains(name) && !CB_S))
			{
				// A numeric name where CB_N is false is a type conflict.
				if (!CB_N) throw new ConflictingExprTypesException(null, null);
				lovn.Remove(name);
				lnvn.Add(name);
				
				// With CB_S false the name can only be numeric, so any string record of it is a
				// conflict, and a record in govn is promoted to gnvn.
				if (!CB_S)
				{
					if (asvn.Contains(name) || gsvn.Contains(name) || lsvn.Contains(name)) throw new ConflictingExprTypesException(null, null);
					if (govn.Remove(name)) gnvn.Add(name);
				}
			}
			else
			if (asvn.Contains(name) || (aovn.Contains(name) && !CB_N))
			{
				if (!CB_S) throw new ConflictingExprTypesException(null, null);
				lovn.Remove(name);
				lsvn.Add(name);
				
				if (!CB_N)
				{
					if (anvn.Contains(name) || gnvn.Contains(name) || lnvn.Contains(name)) throw new ConflictingExprTypesException(null, null);
					if (govn.Remove(name)) gsvn.Add(name);
				}
			}
			else
			if (aovn.Contains(name))
			{
				// With both flags true, an object name stays an object and is added without any
				// conflict check.
				lovn.Add(name);
			}
		}
		
        public UnOptVarExpr(string name) : this()
        {
            this.name = name;
        }
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
		    var res="";
		    res = new System.Text.StringBuilder().Append("(%UnFixed+").Append(name).Append(")").ToString();
		    return res;
		}
		
		protected internal UnOptVarExpr()
		{
			EnsureName();
		}
	}
	#endregion
	
	#region OptNVarExpr
	public sealed class OptNVarExpr : OptNExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
	{
        public void Initialize()
        {
        }
		public double[] source;
		
		public int id;
		
		public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) { return new[] { nn[id] }; }
		
		public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
			// Unfixing passes the named node through OptExprBase.AsDefinitelyNumExpr, whereas the
			// object variant returns the bare name.
			return OptExprBase.AsDefinitelyNumExpr(new UnOptVarExpr(nn[id]), null);
		}
		
		/// <summary>
		/// Reads the slot when it runs, so the value seen is whatever sits in source[id] when the
		/// combined calc delegate runs.
		/// </summary>
		public void Calc()
        {
			res = source[id];
		}
		
		public override IEnumerable<Action> GetCalc() { return new Action[] { Calc }; }
		
		/// <summary>
		/// Writes tag byte 6, then kind byte 1 (the string and object classes use 2 and 3), then
		/// the id. Only the slot index is stored, not the name.
		/// </summary>
		public override void Save(BinaryWriter bw)
        {
			bw.Write((byte)(6));
			bw.Write((byte)(1));
			bw.Write((int)(id));
		}
		
		/// <summary>
		/// Reads only the id, so the two leading bytes must already be consumed. nv becomes the
		/// shared slot array this node reads.
		/// </summary>
		public OptNVarExpr(BinaryReader br, double[] nv) : this()
        {
			this.source = nv;
			this.id = br.ReadInt32();
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
		    var res="";
		    res = new System.Text.StringBuilder().Append("(").Append(nvn[id]).Append("+%Num)").ToString();
		    return res;
		}
		
		protected internal OptNVarExpr()
		{
			Initialize();
		}
	}
	#endregion
	
	#region OptSVarExpr
	public sealed class OptSVarExpr : OptSExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
	{
        public void Initialize()
        {
        }
		public string[] source;
		
		public int id;
		
		public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) { return new[] { ns[id] }; }
		
		public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
			return OptExprBase.AsStrExpr(new UnOptVarExpr(ns[id]));
		}
		
		public void Calc()
        {
			res = source[id];
		}
		
		public override IEnumerable<Action> GetCalc() { return new Action[] { Calc }; }
		
		public override void Save(BinaryWriter bw)
        {
			bw.Write((byte)(6));
			bw.Write((byte)(2));
			bw.Write((int)(id));
		}
		
		public OptSVarExpr(BinaryReader br, string[] sv) : this()
        {
			this.source = sv;
			this.id = br.ReadInt32();
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
		    var res="";
		    res = new System.Text.StringBuilder().Append("(").Append(svn[id]).Append("+%Str)").ToString();
		    return res;
		}
		
		protected internal OptSVarExpr()
		{
			Initialize();
		}
	}
	#endregion
	
	#region OptOVarExpr
	public sealed class OptOVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
	{
        public void Initialize()
        {
        }
		public object[] source;
		
		public int id;
		
		public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) { return new[] { no[id] }; }
		
		public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
			return new UnOptVarExpr(no[id]);
		}
		
		public void Calc()
        {
			res = source[id];
		}
		
		public override IEnumerable<Action> GetCalc() { return new Action[] { Calc }; }
		
		public override void Save(BinaryWriter bw)
        {
			bw.Write((byte)(6));
			bw.Write((byte)(3));
			bw.Write((int)(id));
		}
		
		public OptOVarExpr(BinaryReader br, object[] ov) : this()
        {
			this.source = ov;
			this.id = br.ReadInt32();
		}
		
		/// <summary>
		/// Unlike the number and string variants, prints the bare name with no kind marker.
		/// </summary>
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
		    var res="";
		    res = ovn[id];
		    return res;
		}
		
		protected internal OptOVarExpr()
		{
			Initialize();
		}
	}
	#endregion
}
