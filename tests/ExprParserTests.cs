using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using Xunit;

namespace ScriptAutoClicker.Tests
{
    /// <summary>
    /// Expressions as the script runs them: an ExprStm or an operand builds its wrapper with
    /// OptExprWrapper.FromExpr(Expr.FromString(s), conv), optimises it with the variable types
    /// known so far and computes it from the nvs/svs dictionaries; a precompiled script saves and
    /// loads the wrapper.
    /// </summary>
    public class ExprParserTests
    {
        public ExprParserTests() => LocaleData.LocaleData.LoadLocale("#Parsing");

        static readonly Dictionary<string, double> Nvs = new Dictionary<string, double> { ["a"] = 3 };
        static readonly Dictionary<string, string> Svs = new Dictionary<string, string> { ["b"] = "xy" };

        // The first pass knows no variable types; typed adds the final pass that knows a as a
        // number and b as a string (as after "a=3" and "b="xy"" in a script), which gives typed
        // nodes, while untyped variables are only resolved at run time.
        static OptExprWrapper Compile(string s, bool typed)
        {
            var w = OptExprWrapper.FromExpr(Expr.FromString(s), null).Optimize(new HashSet<string>(), new HashSet<string>());
            return typed ? w.FinalOptimize(new HashSet<string> { "a" }, new HashSet<string> { "b" }, new HashSet<string>()) : w;
        }

        static OptExprWrapper SaveAndLoad(OptExprWrapper w)
        {
            var ms = new MemoryStream();
            w.Save(new BinaryWriter(ms));
            ms.Position = 0;
            return OptExprWrapper.Load(new BinaryReader(ms));
        }

        [Fact]
        public void Job9_ScriptComputesAssignedExpressions()
        {
            var f = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sac");
            File.WriteAllText(f, "a=3\nb=\"xy\"\nc=a+2*a^2\nOutput b*a\nOutput c\n");
            var lines = new List<string>();
            var scr = new StmParser.Script(f);
            scr.Output = lines.Add;
            scr.Execute();
            File.Delete(f);
            Assert.Equal(new[] { "xyxyxy", "21" }, lines);
        }

        [Theory]
        [InlineData("a+2*a^2", 21.0)]
        [InlineData("-a*2", -6.0)]
        [InlineData("(a+1)/2", 2.0)]
        [InlineData("2^3^2", 64.0)]
        [InlineData("b+\"z\"", "xyz")]
        [InlineData("b*a", "xyxyxy")]
        [InlineData("b*2.5", "xyxyxy")]
        [InlineData("\"ab\"*(a-1)", "abab")]
        [InlineData("length(b)", 2.0)]
        [InlineData("num(\"4.5\")+1", 5.5)]
        [InlineData("ord(\"A\")", 65.0)]
        [InlineData("\"hello\"[2..4]", "llo")]
        [InlineData("\"hello\"[4..1]", "ello")]
        [InlineData("b[1..1]+str(a)", "y3")]
        [InlineData("null+1", 1.0)]
        // A base that folds to 1, and exponents on a negative base: (x^2)^0.5 is |x|.
        [InlineData("(2-1)^a", 1.0)]
        [InlineData("(0-a)^2^0.5", 3.0)]
        [InlineData("(0-a)^2^(a-2.5)^2", 9.0)]
        public void Evaluates(string s, object expected)
        {
            foreach (var typed in new[] { false, true })
            {
                var w = Compile(s, typed);
                Assert.Equal(expected, w.Calc(Nvs, Svs));
                Assert.Equal(expected, SaveAndLoad(w).Calc(Nvs, Svs));
            }
        }

        [Fact]
        public void OperandWrappersConvertTheirResult()
        {
            // DInputNValue and DInputSValue: the whole expression is made a number or a string.
            var n = (OptNExprWrapper)OptExprWrapper.FromExpr(Expr.FromString("(a+1)/2"), o => OptExprBase.AsDefinitelyNumExpr(o, null)).Optimize(new HashSet<string>(), new HashSet<string>());
            Assert.Equal(2.0, n.CalcN(Nvs, Svs));
            var s = (OptSExprWrapper)OptExprWrapper.FromExpr(Expr.FromString("a*2"), OptExprBase.AsStrExpr).Optimize(new HashSet<string>(), new HashSet<string>());
            Assert.Equal("6", s.CalcS(Nvs, Svs));
            var bad = OptExprWrapper.FromExpr(Expr.FromString("b+1"), o => OptExprBase.AsDefinitelyNumExpr(o, null)).Optimize(new HashSet<string>(), new HashSet<string>());
            Assert.Throws<ExpectedNumValueException>(() => bad.Calc(Nvs, Svs));
            Assert.Throws<ExpectedNumValueException>(() => SaveAndLoad(bad).Calc(Nvs, Svs));
        }

        // Optimising leaves the source tree as it was, so it gives the same value again.
        [Fact]
        public void OptimisingKeepsTheSourceTree()
        {
            var src = OptExprWrapper.FromExpr(Expr.FromString("2^a^3"), null);
            foreach (var pass in new[] { 1, 2 })
                Assert.Equal(512.0, src.Optimize(new HashSet<string>(), new HashSet<string>()).Calc(Nvs, Svs));
        }

        [Theory]
        [InlineData("foo(a)", false, typeof(UnknownFunctionNameException))]
        [InlineData("length(b,b)", false, typeof(InvalidFuncParamCountException))]
        [InlineData("ord(b)", false, typeof(InvalidFuncParamTypesException))]
        [InlineData("b-1", false, typeof(CannotSubStringExprException))]
        [InlineData("b-1", true, typeof(CannotSubStringExprException))]
        [InlineData("\"hello\"[2..5]", false, typeof(CutOutOfRangeException))]
        [InlineData("b[1..2]", true, typeof(CutOutOfRangeException))]
        [InlineData("2/b", false, typeof(CannotDivStringExprException))]
        [InlineData("2/b", true, typeof(ExpectedNumValueException))]
        [InlineData("b*b", false, typeof(CannotMltALotStringsException))]
        [InlineData("b*(0-a)", true, typeof(CanNotMltNegStringException))]
        [InlineData("b*nan", true, typeof(CannotConvertToIntException))]
        [InlineData("b*2^40", true, typeof(TooBigStringException))]
        [InlineData("a+", false, typeof(EmptyExprException))]
        [InlineData("#a", false, typeof(InvalidCharException))]
        [InlineData("(a", false, typeof(CorrespondingCharNotFoundException))]
        [InlineData("a+b$", false, typeof(CanNotParseException))]
        public void Fails(string s, bool typed, Type error)
        {
            var e = Record.Exception(() => Compile(s, typed).Calc(Nvs, Svs));
            Assert.IsType(error, e);
        }
    }
}
