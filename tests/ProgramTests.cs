using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SAC;
using Xunit;

namespace ScriptAutoClicker.Tests
{
    /// <summary>
    /// The program's start as a user runs it: `mono ScriptAutoClicker.exe …` in a folder. Jobs that
    /// end in Halt run as their own process; the library menu runs here on redirected console.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptAutoClicker.exe");

        readonly string dir = Path.Combine(Path.GetTempPath(), "sac" + Guid.NewGuid().ToString("N"));

        public ProgramTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        Process Start(string args, string keys = null)
        {
            var psi = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (keys != null)
                psi.EnvironmentVariables["SAC_KEYSTATE"] = keys;
            return Process.Start(psi);
        }

        // Answers the one "press Enter" the program waits for and gives what it printed.
        string Run(string args)
        {
            using (var p = Start(args))
            {
                p.StandardInput.WriteLine();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void Job1_HelpWithoutLibFolder()
        {
            Assert.Contains("There is no \"lib\" folder here.", Run(""));
        }

        [Theory]
        [InlineData("!x", "Unknown argument \"!x\"")]
        [InlineData("!debug=maybe", "Cannot read \"maybe\" as true, false or an integer")]
        [InlineData("!debug=5 !conf", "Nothing in \"!conf\" start yet")]
        [InlineData("!debug !conf=TRUE", "Nothing in \"!conf\" start yet")]
        public void Job3_CommandLineSwitches(string switches, string expected)
        {
            File.WriteAllText(Path.Combine(dir, "a.sac"), "Output \"a\"\n");
            Assert.Contains(expected, Run("a.sac " + switches));
        }

        [Fact]
        public void Job2_LibraryMenuByNameNumberAndBack()
        {
            foreach (var script in new[] { "lib/Counter", "lib/Tools/Greeting" })
            {
                Directory.CreateDirectory(Path.Combine(dir, script));
                File.WriteAllText(Path.Combine(dir, script, "Main.sac"), "Output \"x\"\n");
            }
            LocaleData.LocaleData.LoadLocale("#SAC");
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader("TOOLS\n5\nnothing\nback\n0\n-1\n1\n"));
            PABCSystem.PABCSystem.CurrentIOSystem = new PABCSystem.IOStandardSystem();
            Program.ConsoleWidth = 60;
            Program.ConsoleHeight = 50;
            try
            {
                var root = new Lib(Path.Combine(dir, "lib"), null);
                var tools = (Lib)root.AskUser();
                Assert.Equal("Tools", tools.name);
                Assert.Same(root, tools.AskUser());
                Assert.Same(tools, root.AskUser());
                Assert.Same(root, tools.AskUser());
                Assert.Equal("Counter", ((ScriptFile)root.AskUser()).name);
                Assert.Contains("There is no entry number 5", output.ToString());
                Assert.Contains("Nothing is named \"nothing\"", output.ToString());
            }
            finally
            {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetIn(new StreamReader(Console.OpenStandardInput()));
            }
        }

        // Needs a display (xvfb-run). The window starts paused; pressing and releasing the pause
        // keys in the key-state file runs the script, whose end ends the program.
        [Fact]
        public void Job4_5_WindowStartsPausedAndPauseKeysRunIt()
        {
            string keys = Path.Combine(dir, "keys");
            var state = new byte[256];
            File.WriteAllBytes(keys, state);
            File.WriteAllText(Path.Combine(dir, "a.sac"), "Output \"a\"\n");
            using (var p = Start("a.sac", keys))
            {
                Assert.False(p.WaitForExit(6000));
                foreach (byte down in new byte[] { 0x80, 0 })
                {
                    state[19] = state[114] = state[145] = down;
                    using (var f = new FileStream(keys, FileMode.Open, FileAccess.Write))
                        f.Write(state, 0, 256);
                    Thread.Sleep(300);
                }
                Assert.True(p.WaitForExit(20000));
                Assert.Equal("", p.StandardOutput.ReadToEnd());
            }
        }
    }
}
