/*
 * Declares the contracts for optimized expression nodes. Each node reports its value and result
 * type, lists its variables from the number, string and object name arrays, binds or unbinds those
 * variables, can be optimized, and yields Action steps. Sub-interfaces add access to positive and
 * negative operands for products and sums, to positive operands for powers, and a parameter check
 * for function nodes. Literals and variables are the leaves.
 */
using System;
using PABCSystem;
using System.Collections;
using System.Collections.Generic;
using static PABCSystem.PABCSystem;
using static System.Math;

using static ScriptExecutor.ScriptExecutor;

namespace ExprParser
{
    public interface IOptExpr
    {
        object GetRes();
        Type GetResType();
        IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no);
        /// <summary>
        /// Fix, UnFix, FinalFix, ReplaceVar and Optimize all return an IOptExpr, so a call can hand
        /// back a node other than the one it was made on, and the caller has to keep the returned
        /// node.
        /// </summary>
        IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
        IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no);
        IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
        IOptExpr ReplaceVar(string vn, OptExprBase oe);
        void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S);
        IOptExpr Optimize(); void ClampLists();
        IEnumerable<Action> GetCalc();
        string ToString(string[] nvn, string[] svn, string[] ovn);
    }
    public interface IOptFuncExpr : IOptExpr
    {
        void CheckParams();
    }
    public interface IOptMltExpr : IOptExpr
    {
        bool AnyNegative();
        IEnumerable<OptExprBase> GetPositive();
        IEnumerable<OptExprBase> GetNegative();
    }
    public interface IOptPlusExpr : IOptExpr
    {
        IEnumerable<OptExprBase> GetPositive();
        IEnumerable<OptExprBase> GetNegative();
    }
    public interface IOptPowExpr : IOptExpr
    {
        IEnumerable<OptExprBase> GetPositive();
    }
    /// <summary>
    /// A leaf: a literal or a variable.
    /// </summary>
    public interface IOptSimpleExpr : IOptExpr
    {
    }
    public interface IOptLiteralExpr : IOptSimpleExpr
    {
    }
    public interface IOptVarExpr : IOptSimpleExpr
    {
    }
    /// <summary>
    /// The chained Calc steps of a whole tree.
    /// </summary>
    public delegate void CalcProcDelegate();
    public delegate void OpCollector(ExprParser_implementation______.ArithOp op);
    /// <summary>
    /// Save tags of OptOMltExpr: category 3 (product), kind 4 (object).
    /// </summary>
    public enum ExpressionType : byte { OtherTypeExpr = 3 }
    public enum OtherTypeExpressionType : byte { MltExpr = 4 }
}
