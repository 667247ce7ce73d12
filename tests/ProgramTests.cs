using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SAC;
using Xunit;

namespace ScriptAutoClicker.Tests
{
    /// <summary>
    /// The program's start as a user runs it: `mono ScriptAutoClicker.exe …` in a folder. Jobs that
    /// end in Halt run as their own process; the library menu runs here on redirected console.
    /// </summary>
    [Collection("SAC_KEYSTATE")]
    public class ProgramTests : IDisposable
    {
        static readonly string Exe = typeof(Program).Assembly.Location;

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

        // Holds the keys down in the key-state file, then releases them.
        static void Press(string keys, byte[] state, params int[] codes)
        {
            foreach (byte down in new byte[] { 0x80, 0 })
            {
                foreach (int k in codes)
                    state[k] = down;
                using (var f = new FileStream(keys, FileMode.Open, FileAccess.Write))
                    f.Write(state, 0, 256);
                Thread.Sleep(300);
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
            // The last answer ends the input without a line break.
            Console.SetIn(new StringReader("TOOLS\n5\nback\n0\nnothing\n-1\n1"));
            PABCSystem.PABCSystem.CurrentIOSystem = new PABCSystem.IOStandardSystem();
            Program.ConsoleWidth = 60;
            Program.ConsoleHeight = 50;
            try
            {
                var root = new Lib(Path.Combine(dir, "lib"), null);
                var tools = (Lib)root.AskUser();
                Assert.Equal("Tools", tools.name);
                Assert.Same(root, tools.AskUser());
                // A retry clears the window from the row under the listing, which takes 8 rows of
                // 60 in Tools, after the prompt's ": ".
                Assert.Contains(": " + new string(' ', (50 - 8) * 60 - 1) + "There is no entry number 5", output.ToString());
                // A window with fewer rows than the listing.
                Program.ConsoleHeight = 5;
                Assert.Same(tools, root.AskUser());
                Assert.Same(root, tools.AskUser());
                var last = Task.Run(root.AskUser);
                Assert.True(last.Wait(10000), "the last answer was read");
                Assert.Equal("Counter", ((ScriptFile)last.Result).name);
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
                Press(keys, state, 19, 114, 145);
                Assert.True(p.WaitForExit(20000));
                Assert.Equal("", p.StandardOutput.ReadToEnd());
            }
        }

        // Needs a display. The window as the program builds it, in this process: a script under a
        // lib folder is titled from "lib" on; "Set hotkey" records every key held in the next
        // gesture, lists them, and they then toggle Running. The window's threads never end but
        // through Halt, so they are left to the process's end: the tests run in one AppDomain
        // (xunit.runner.json), which is never unloaded. Controls refuse other threads, as under a
        // debugger.
        [Fact]
        public void Job4_6_WindowTitleAndSetHotkey()
        {
            string keys = Path.Combine(dir, "keys"), main = Path.Combine(dir, "lib", "X", "Main.sac");
            var state = new byte[256];
            File.WriteAllBytes(keys, state);
            Directory.CreateDirectory(Path.GetDirectoryName(main));
            File.WriteAllText(main, "#a\nOutput \"run\"\nSusp\nJump \"#a\"\n");
            LocaleData.LocaleData.LoadLocale("#SAC");
            Environment.SetEnvironmentVariable("SAC_KEYSTATE", keys);
            Control.CheckForIllegalCrossThreadCalls = true;
            var ui = new Thread(() => new ScriptExecutor.ScriptExecutionForm(main));
            ui.Start();
            ScriptExecutor.ScriptExecutionForm form = null;
            try
            {
                while ((form = Application.OpenForms.OfType<ScriptExecutor.ScriptExecutionForm>().FirstOrDefault()) == null || !form.IsHandleCreated)
                    Thread.Sleep(50);
                string Text(Control c) => (string)form.Invoke(new Func<string>(() => c.Text));
                Assert.Equal("SAC: lib\\X\\Main.sac", Text(form));
                var boxes = form.Controls.OfType<RichTextBox>().ToList();
                form.Invoke(new Action(form.Controls.OfType<Button>().First().PerformClick));
                Thread.Sleep(300);
                Press(keys, state, 17, 65);
                Assert.Equal("17 : Ctrl\n65 : A\n", Text(boxes[1]));
                Press(keys, state, 17, 65);
                for (int i = 0; i < 100 && !Text(boxes[0]).Contains("run"); i++)
                    Thread.Sleep(50);
                Assert.Equal("run\n", Text(boxes[0]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SAC_KEYSTATE", null);
                if (form != null)
                {
                    form.ScriptThread.IsBackground = form.PauseThread.IsBackground = true;
                    form.Invoke(new Action(form.Close));
                }
                ui.Join();
            }
        }
    }
}
