using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StmParser;
using Xunit;

namespace ScriptAutoClicker.Tests
{
    /// <summary>
    /// Scripts as the script window runs them: new Script(path) reads, optimises and links the
    /// files, the window binds Output, susp_called and stoped, and Execute runs the blocks.
    /// Scripts are written to a temporary folder; "@" in a script stands for that folder.
    /// </summary>
    public class StmParserTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "stm" + Guid.NewGuid().ToString("N"));

        public StmParserTests()
        {
            LocaleData.LocaleData.LoadLocale("#Parsing");
            Directory.CreateDirectory(dir);
        }

        public void Dispose() => Directory.Delete(dir, true);

        // Writes name/text pairs and gives the full path of the first file.
        string Write(params string[] files)
        {
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1].Replace("@", dir));
            return Path.Combine(dir, files[0]);
        }

        static List<string> Run(Script scr)
        {
            var lines = new List<string>();
            scr.Output = (OutputCallback)Delegate.Combine(scr.Output, (OutputCallback)lines.Add);
            scr.Execute();
            return lines;
        }

        const string Job = "n=0\n#loop\nn=n+1\nOutput \"n=\"+str(n)\nJumpIf n < 3 \"#loop\" \"#next\"\n" +
            "#next\nCall \"#sub\"\nOutput \"back\"\nSusp\nSleep 20\nRandom r\nJumpIf r < 0 \"#bad\" \"#ok\"\n" +
            "#ok\nJumpIf r < 1 \"#end\" \"#bad\"\n#bad\nOutput \"bad r\"\n#end\nOutput \"end \"+str(r*0)\nReturn\n" +
            "#sub\nOutput \"in sub\"\nReturn\n";

        [Fact]
        public void Job4_10_11_ScriptWindowRunsAScript()
        {
            var scr = new Script(Write("main.sac", Job));
            int susp = 0, stop = 0;
            scr.susp_called = (SuspendCallback)Delegate.Combine(scr.susp_called, (SuspendCallback)(() => susp++));
            scr.stoped = (StopCallback)Delegate.Combine(scr.stoped, (StopCallback)(() => stop++));
            var start = DateTime.Now;
            var lines = Run(scr);
            Assert.Equal(new[] { "n=1", "n=2", "n=3", "in sub", "back", "end 0" }, lines);
            Assert.Equal(1, susp);
            Assert.Equal(1, stop);
            Assert.True((DateTime.Now - start).TotalMilliseconds >= 15);
        }

        const string Calls = "CallIf 1 = 1 \"#s1\" \"#s2\"\nOutput \"after1\"\nRandom r\nCallIf r > 1 \"#s1\" \"#s2\"\nOutput \"after2\"\n" +
            "Call \"#s\"+str(r*0+1)\nOutput \"after3\"\nJump \"#e\"\n#s1\nOutput \"s1\"\nReturn\n#s2\nOutput \"s2\"\nReturn\n#e\n";

        [Theory]
        // JumpIf compares strings in ordinal order ("B" < "b"), numbers as numbers.
        [InlineData("s=\"b\"\nJumpIf s > \"a\" \"#y\" \"#n\"\n#y\nOutput \"y\"\nJumpIf \"B\" < s \"#y2\" \"#n\"\n#y2\nOutput \"y2\"\nJumpIf 10 < 9 \"#n\" \"#e\"\n#n\nOutput \"n\"\n#e\n", "y|y2")]
        // A block without a jump falls through into the next label.
        [InlineData("Output \"a\"\n#b\nOutput \"b\"\n#c\nOutput \"c\"\n", "a|b|c")]
        // A line may end in a space.
        [InlineData("x=1 \nOutput str(x) \n", "1")]
        // Call and CallIf, decided before the run or at run time, come back to the next line.
        [InlineData(Calls, "s1|after1|s2|after2|s1|after3")]
        // A loop that enters its first label by falling through from an earlier one.
        [InlineData("i=0\n#a\nOutput \"a\"+str(i)\n#b\ni=i+1\nOutput \"b\"\nJumpIf i < 2 \"#a\" \"#e\"\n#e\n", "a0|b|a1|b")]
        // A value set inside a loop is still there after the loop has jumped out.
        [InlineData("i=0\n#l\nsq=i*i\ni=i+1\nJumpIf i < 3 \"#l\" \"#e\"\n#e\nOutput str(sq)+\" \"+str(i)\n", "4 3")]
        // A value is read before a variable it was computed from changes.
        [InlineData("a=1\nb=a*10\na=5\nOutput str(b)\nOutput str(a)\n", "10|5")]
        // A label computed at run time.
        [InlineData("Random r\nJump \"#l\"+str(r*0+2)\n#l1\nOutput \"one\"\n#l2\nOutput \"two\"\n", "two")]
        // A value set in a called block is still there after its Return.
        [InlineData("x=1\nRandom r\nCallIf r < 1 \"#s\" \"#s\"\nOutput str(x)\nJump \"#e\"\n#s\nx=x+1\nReturn\n#e\n", "2")]
        // A call decided before the run reads the caller's values in the called block.
        [InlineData("x=1\nCallIf x = 1 \"#s\" \"#n\"\nOutput str(x)\nJump \"#e\"\n#s\nx=x+1\nReturn\n#n\nReturn\n#e\n", "2")]
        // An expression copied into a use in another block reads its own variables.
        [InlineData("Random r\nt=str(r*0)\nCall \"#s\"\nJumpIf t = \"0b\" \"#ok\" \"#bad\"\n#s\nt=t+\"b\"\nReturn\n#ok\nOutput \"ok\"\nJump \"#e\"\n#bad\nOutput \"bad\"\n#e\n", "ok")]
        // An assignment read twice after an inlined call moves to its first use in the same block.
        [InlineData("Random r\nt=str(r*0)\nCall \"#s\"\nOutput t\n#s\nt=t+\"b\"\nReturn\n", "0b")]
        // A called block that jumps on comes back after its Return.
        [InlineData("Call \"#r\"\nOutput \"done\"\nJump \"#e\"\n#r\nRandom q\nJumpIf q > 2 \"#x\" \"#y\"\n#x\nOutput \"x\"\nReturn\n#y\nOutput \"y\"\nReturn\n#e\n", "y|done")]
        // A block copied into a call keeps falling through into the next label.
        [InlineData("Random r\nCallIf r < 2 \"#b\" \"#b\"\n#a\nOutput \"a\"\n#b\nOutput \"b\"\nReturn\n#d\nCall \"#a\"\n", "b|a|b")]
        // A call returns to the line after it, also where its block was copied elsewhere.
        [InlineData("Random r\nJump \"#main\"\n#s\nOutput \"a\"\n#t\nOutput \"b\"\nReturn\n#main\nCall \"#s\"\nCallIf r < 2 \"#s\" \"#t\"\nOutput \"c\"\n", "a|b|a|b|c")]
        // A called block that only returns.
        [InlineData("Call \"#b\"\nOutput \"a\"\nJump \"#e\"\n#b\nReturn\n#e\n", "a")]
        // A loop whose condition is known before the run loads as soon as a short one.
        [InlineData("n=0\n#a\nn=n+1\nJumpIf n < 3000 \"#a\" \"#b\"\n#b\nOutput str(n)\n", "3000")]
        public void ControlFlow(string script, string expected)
        {
            // A script that never ends loading fails here instead of holding up the test run.
            var run = Task.Run(() => string.Join("|", Run(new Script(Write("main.sac", script)))));
            Assert.True(run.Wait(20000), "loaded and ran in 20 s");
            Assert.Equal(expected, run.Result);
        }

        const string Lib = "Output \"lib\"\n#hello\nOutput \"hello\"\nReturn\n#loop\nk=k+1\nJumpIf k < 2 \"#loop\" \"#e\"\n#e\nOutput \"k\"+str(k)\n";

        [Fact]
        public void Job10_JumpsIntoAnotherFile()
        {
            var f = Write("main.sac", "!FRef \"@/lib.sac\"\nOutput \"main\"\nCall \"@/lib.sac#hello\"\nOutput \"back\"\nJump \"@/lib.sac\"\n", "lib.sac", Lib);
            Assert.Equal(new[] { "main", "hello", "back", "lib", "hello" }, Run(new Script(f)));
        }

        [Theory]
        [InlineData(Job)]
        [InlineData(Calls)]
        [InlineData("Output \"main\"\nCall \"@/lib.sac#hello\"\nOutput \"back\"\nJump \"@/lib.sac#loop\"\n")]
        // The device operators are saved and loaded but not run.
        [InlineData("!FRef \"@/lib.sac\"\nRandom r\nCallIf r < 1 \"#s\" \"@/lib.sac#hello\"\nOutput \"after\"\nJumpIf r < 1 \"#e\" \"#dev\"\n#s\nOutput \"s\"\nSleep 1\nReturn\n" +
            "#dev\nMousePos 1+r 2\nMousePos 1 2\nGetKey 65+r k\nGetKey 65 k\nGetKeyTrigger 20+r t\nGetKeyTrigger 20 t\nGetMousePos x y\nSusp\nHalt\n#e\nOutput \"e\"\n")]
        public void Job7_8_PrecompiledScriptRunsAsItsSource(string script)
        {
            var src = new Script(Write("main.sac", script, "lib.sac", Lib));
            src.susp_called = () => { };
            var expected = Run(src);
            var pre = Path.Combine(dir, "pre.sac");
            src.Save(File.Create(pre));
            Assert.StartsWith("!PreComp=", File.ReadAllText(pre));
            File.Delete(Path.Combine(dir, "main.sac"));
            var loaded = new Script(pre);
            loaded.susp_called = () => { };
            Assert.Equal(expected, Run(loaded));
        }

        // The saved path of a file in a sub-folder holds '\', which must load on this system too.
        [Fact]
        public void Job8_PrecompiledFileInASubFolder()
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            var src = new Script(Write("main.sac", "a=4\nJump \"@/sub/util.sac#twice\"\n#back\nOutput t\n", "sub/util.sac", "#twice\nt=str(a*2)\nJump \"@/main.sac#back\"\n"));
            src.Save(File.Create(Path.Combine(dir, "pre.sac")));
            Directory.Delete(Path.Combine(dir, "sub"), true);
            Assert.Equal(new[] { "8" }, Run(new Script(Path.Combine(dir, "pre.sac"))));
        }

        // A file two folders above the start file is saved as "..\..\lib.sac".
        [Fact]
        public void Job7_8_PrecompiledFileInAParentFolder()
        {
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            var src = new Script(Write("a/b/main.sac", "Call \"@/lib.sac#hello\"\nOutput \"back\"\n", "lib.sac", Lib));
            src.Save(File.Create(Path.Combine(dir, "a", "b", "pre.sac")));
            Assert.Equal(new[] { "hello", "back" }, Run(new Script(Path.Combine(dir, "a", "b", "pre.sac"))));
        }

        [Theory]
        [InlineData("Sleep\n", typeof(InsufficientOperParamCount), "Sleep")]
        [InlineData("JumpIf 1 <= 2 \"#a\" \"#b\"\n", typeof(InvalidCompNameException), "<=")]
        [InlineData("JumpIf 1 ! 2 \"#a\" \"#b\"\n", typeof(InvalidCompNameException), "!")]
        [InlineData("#a\nOutput \"x\"\n#a\n", typeof(DuplicateLabelNameException), "#a")]
        [InlineData("#a%b\n", typeof(InvalidLabelCharactersException), "#a%b")]
        [InlineData("!FRef \"@/missing.sac\"\n", typeof(RefFileNotFound), "missing.sac")]
        [InlineData("Jump \"#nowhere\"\n", typeof(LabelNotFoundException), "#nowhere")]
        [InlineData("Sleep -5\n", typeof(InvalidSleepLengthException), "-5")]
        [InlineData("Random r\nSleep 0-2-r*0\n", typeof(InvalidSleepLengthException), "-2")]
        [InlineData("Frobnicate 1\n", typeof(UnknownOperNameException), "Frobnicate")]
        [InlineData("GetKey 300 v\n", typeof(InvalidKeyCodeException), "300")]
        [InlineData("#r0\nRandom x\nCall \"#r\"+str(x*0)\n", typeof(MaxRecursionException), "10000")]
        public void Job13_ScriptErrorsEndInTheirOwnException(string script, Type type, string part)
        {
            var f = Write("main.sac", script);
            var ex = Record.Exception(() => Run(new Script(f)));
            Assert.IsType(type, ex);
            Assert.Contains(part, ex.Message);
        }

        [Fact]
        public void Job13_MissingStartFile()
        {
            var ex = Assert.Throws<RefFileNotFound>(() => new Script(Path.Combine(dir, "none.sac")));
            Assert.Contains("none.sac", ex.Message);
        }

        [Fact]
        public void Job8_UnknownStatementKindInPrecompiledFile()
        {
            var f = Path.Combine(dir, "bad.sac");
            using (var s = File.Create(f))
            {
                var w = new StreamWriter(s);
                w.Write("!PreComp=");
                w.Flush();
                var bw = new BinaryWriter(s);
                bw.Write("bad.sac"); bw.Write(1); bw.Write("bad.sac"); bw.Write(1); bw.Write("");
                bw.Write(false); bw.Write(1); bw.Write((byte)9);
            }
            Assert.Contains("9", Assert.Throws<InvalidStmTException>(() => new Script(f)).Message);
        }

        // A script that waits in a loop of its own loads and keeps running.
        [Fact]
        public void Job10_WaitingLoop()
        {
            var scr = new Script(Write("main.sac", "#wait\nJump \"#wait\"\n"));
            var ec = new ExecutingContext(scr, scr.sbs[scr.read_start_lbl_name + "#"], 1);
            for (int i = 0; i < 100; i++)
                Assert.True(ec.ExecuteNext());
        }

        // Halt ends the process, so it is not run here: the lines after it are dropped and its
        // block has nothing to go on to.
        [Fact]
        public void Job10_HaltEndsItsBlock()
        {
            var scr = new Script(Write("main.sac", "Output \"a\"\nHalt\nOutput \"b\"\n#c\nOutput \"c\"\n"));
            var first = scr.sbs[Path.Combine(dir, "main.sac") + "#"];
            Assert.IsType<OperHalt>(first.Statements.Last());
            Assert.Null(first.next);
            Assert.DoesNotContain("\"b\"", first.ToString());
        }
    }
}
