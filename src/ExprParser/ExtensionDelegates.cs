/*
 * Small holder objects that carry arguments for calls into expression nodes: one wraps a transform
 * function, one applies it and records whether any result differs by reference, one keeps three
 * name arrays for variable-name lookup, and one keeps nine name sets for type deduction. Each
 * holder is filled through its constructor and passes its stored values unchanged on every call.
 */
using System;
using System.Collections.Generic;
using PABCSystem;

namespace ExprParser
{
    public class PowTransform
    {
        public Func<IOptExpr,IOptExpr> f;
        public void InitFields() 
        {
            
        }
        
        public PowTransform(Func<IOptExpr,IOptExpr> _f) 
        {
            InitFields();
            f = _f;
        }
        
        protected internal PowTransform() => InitFields();
    }
    
    /// <summary>
    /// Transform reads Outer.f on each call, so Outer must be set before use; need_copy only ever
    /// turns true, so one instance tells whether any of several transformed items changed.
    /// </summary>
    public class PowArgVisitor
    {
        public PowTransform Outer;
        public Boolean need_copy;
        public void InitFields() 
        {
            
        }
        
        /// <summary>
        /// The result is cast with as, so a transform that returns something other than an
        /// OptNExprBase yields null, which also differs from a and sets need_copy.
        /// </summary>
        public OptNExprBase Transform(OptNExprBase a) 
        {var result = Outer.f.Invoke(a) as OptNExprBase;if (!Object.ReferenceEquals(a, result)) need_copy = true;return result;}
        
        
        public PowArgVisitor() => InitFields();
    }
    
    public class PowVarNames
    {
        public string[] nn;
        public string[] ns;
        public string[] no;
        public void InitFields() 
        {
            
        }
        
        public PowVarNames(string[] _nn,string[] _ns,string[] _no) 
        {
            InitFields();
            nn = _nn;
            ns = _ns;
            no = _no;
        }
        
        /// <summary>
        /// The three arrays are passed in field order on every call, so one instance serves any
        /// number of nodes.
        /// </summary>
        public IEnumerable<String> GetVarNames(OptNExprBase a) 
        {return a.GetVarNames(nn, ns, no);}
        
        
        protected internal PowVarNames() => InitFields();
    }
    
    public class PowTypeDeducer
    {
        public HashSet<String> anvn;
        public HashSet<String> asvn;
        public HashSet<String> aovn;
        public HashSet<String> gnvn;
        public HashSet<String> gsvn;
        public HashSet<String> govn;
        public HashSet<String> lnvn;
        public HashSet<String> lsvn;
        public HashSet<String> lovn;
        public void InitFields() 
        {
            
        }
        
        public PowTypeDeducer(HashSet<String> _anvn,HashSet<String> _asvn,HashSet<String> _aovn,HashSet<String> _gnvn,HashSet<String> _gsvn,HashSet<String> _govn,HashSet<String> _lnvn,HashSet<String> _lsvn,HashSet<String> _lovn) 
        {
            InitFields();
            anvn = _anvn;
            asvn = _asvn;
            aovn = _aovn;
            gnvn = _gnvn;
            gsvn = _gsvn;
            govn = _govn;
            lnvn = _lnvn;
            lsvn = _lsvn;
            lovn = _lovn;
        }
        
        /// <summary>
        /// Passes the nine sets in field order, followed by the fixed flags true and false.
        /// </summary>
        public void DeduceTypes(IOptExpr a) 
        {a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false);}
        
        
        protected internal PowTypeDeducer() => InitFields();
    }
    

}
