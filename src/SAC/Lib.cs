/*
 * Builds a menu tree from a folder and lets the console user walk it one level at a time.
 * Constructing a Lib scans its folder. Each subfolder holding Main.sac becomes a ScriptFile, and
 * every other subfolder becomes a child Lib, built recursively, whose root points back to its
 * parent. AskUser prints one level and returns the chosen child Lib, the parent or a ScriptFile,
 * so the caller has to tell these types apart. ScriptFile.Start then passes that folder's Main.sac
 * to the execution window.
 */
using LocaleData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static PABCSystem.PABCSystem;

namespace SAC
{
    /// <summary>
    /// A script is a folder, not a file: path holds the folder's full path and name its last
    /// segment, which AskUser matches typed names against.
    /// </summary>
    public class ScriptFile
    {
        internal string path;

        internal string name;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern void FreeConsole();

        /// <summary>
        /// Detaches from the console, then opens the execution window. The form's constructor runs
        /// the message loop, so Halt, which ends the process, is reached only after the window
        /// closes.
        /// </summary>
        internal void Start()
        {
            FreeConsole();
            new ScriptExecutor.ScriptExecutionForm(Path.Combine(path, "Main.sac"));
            Halt();
        }

        internal ScriptFile(string fname)
        {
            FileInfo fileInfo = new FileInfo(fname);
            path = fileInfo.FullName;
            name = fileInfo.Name;
        }
    }

    /// <summary>
    /// One folder level of the library. SubLibs and Scripts share one numbering in the menu, with
    /// sub-libraries first.
    /// </summary>
    public class Lib
    {
        internal string path;

        internal string name;

        internal Lib root;

        internal List<Lib> SubLibs = new List<Lib>();

        internal List<ScriptFile> Scripts = new List<ScriptFile>();

        /// <summary>
        /// Returns a Lib or a ScriptFile, or the parent for back or -1. It loops until one of these
        /// is chosen, so it never returns null. Names match case-insensitively and the first hit
        /// wins. With a parent, "back" is taken before any child of that name.
        /// </summary>
        internal object AskUser()
        {
            object obj = null;
            // Counts the rows printed so far, so it ends as the zero-based row of the prompt.
            int row = 0;
            // Wipes from the prompt row to the end of the window, so a retry overwrites the
            // previous error and prompt instead of scrolling. A listing longer than the window has
            // scrolled it, so the prompt is then on its last row.
            void ClearRow()
            {
                row = Min(row, ScriptAutoClicker.Program.ConsoleHeight - 1);
                Console.SetCursorPosition(0, row);
                Write(new string(' ', (ScriptAutoClicker.Program.ConsoleHeight - row) * ScriptAutoClicker.Program.ConsoleWidth - 1));
                Console.SetCursorPosition(0, row);
            }
            Console.Clear();
            WritelnFormat(LocaleData.LocaleData.Translate("LibView|CurrLib"), name);
            if (root != null)
            {
                WritelnFormat(LocaleData.LocaleData.Translate("LibView|RootLib"), root.name);
            }
            Write(new string('=', ScriptAutoClicker.Program.ConsoleWidth));
            // Worked count with a parent, two sub-libraries and three scripts: row goes 3, 6, 11,
            // 13, then 14 after the closing rule.
            row = (root != null) ? 3 : 2;
            bool nothingListed = true;
            if (SubLibs.Count > 0)
            {
                Writeln(LocaleData.LocaleData.Translate("LibView|SubLibs"));
                for (int x = 0; x < SubLibs.Count; x++)
                {
                    WritelnFormat(LocaleData.LocaleData.Translate("LibView|LibElement"), x, SubLibs[x].name);
                }
                row += 1 + SubLibs.Count;
                nothingListed = false;
            }
            if (Scripts.Count > 0)
            {
                if (!nothingListed)
                {
                    Write(new string('-', ScriptAutoClicker.Program.ConsoleWidth));
                }
                Writeln(LocaleData.LocaleData.Translate("LibView|Scripts"));
                for (int x = 0; x < Scripts.Count; x++)
                {
                    // Script numbers continue after the sub-libraries, so with two sub-libraries
                    // the first script is listed as 2.
                    WritelnFormat(LocaleData.LocaleData.Translate("LibView|LibElement"), x + SubLibs.Count, Scripts[x].name);
                }
                row += Scripts.Count + (!nothingListed ? 2 : 1);
                nothingListed = false;
            }
            if (root != null)
            {
                if (!nothingListed)
                {
                    Write(new string('-', ScriptAutoClicker.Program.ConsoleWidth));
                }
                Writeln(LocaleData.LocaleData.Translate("LibView|LibBack"));
                row += (!nothingListed) ? 2 : 1;
                nothingListed = false;
            }
            if (!nothingListed)
            {
                Write(new string('=', ScriptAutoClicker.Program.ConsoleWidth));
                row += 1;
            }
            while (true)
            {
                string answer = ReadlnString(LocaleData.LocaleData.Translate("LibView|Read")).ToLower();
                if (answer == "back")
                {
                    obj = root;
                }
                if (obj == null)
                {
                    obj = SubLibs.Where((Lib a) => a.name.ToLower() == answer).FirstOrDefault();
                }
                if (obj == null)
                {
                    obj = Scripts.Where((ScriptFile a) => a.name.ToLower() == answer).FirstOrDefault();
                }
                if (obj != null)
                {
                    break;
                }
                int n = 0;
                if (TryStrToInt(answer, ref n))
                {
                    // Without a parent the valid range is 0 to the item count minus one. With a
                    // parent, -1 is also allowed and means back.
                    if (n < ((root != null) ? (-1) : 0) || n >= SubLibs.Count + Scripts.Count)
                    {
                        ClearRow();
                        WritelnFormat(LocaleData.LocaleData.Translate("LibView|InvalidId"), n);
                        continue;
                    }
                    if (n == -1)
                    {
                        obj = root;
                    }
                    else
                    {
                        obj = ((n < SubLibs.Count) ? ((object)SubLibs[n]) : ((object)Scripts[n - SubLibs.Count]));
                    }
                    break;
                }
                ClearRow();
                WritelnFormat(LocaleData.LocaleData.Translate("LibView|AnsNotDef"), answer);
            }
            return obj;
        }

        /// <summary>
        /// Scans dir once, so later changes on disk are not seen. A missing dir makes
        /// Directory.EnumerateDirectories throw. name is the last path segment, for example lib for
        /// the default.
        /// </summary>
        internal Lib(string dir = "lib", Lib root = null)
        {
            path = dir;
            name = Path.GetFileName(dir);
            this.root = root;
            foreach (string subDir in Directory.EnumerateDirectories(dir))
            {
                if (File.Exists(Path.Combine(subDir, "Main.sac")))
                {
                    Scripts.Add(new ScriptFile(subDir));
                }
                else
                {
                    SubLibs.Add(new Lib(subDir, this));
                }
            }
            // Capacity is trimmed to the count because nothing is added after the scan.
            SubLibs.Capacity = SubLibs.Count;
            Scripts.Capacity = Scripts.Count;
        }

        internal string Name
        {
            get => name;
            set => name = value;
        }

        internal Lib Root
        {
            get => root;
            set => root = value;
        }

        internal List<Lib> SubLibraries
        {
            get => SubLibs;
            set => SubLibs = value;
        }

        internal List<ScriptFile> ScriptFiles
        {
            get => Scripts;
            set => Scripts = value;
        }
    }
}
