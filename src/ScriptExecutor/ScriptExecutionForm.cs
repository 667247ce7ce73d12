/*
 * Runs one script in a window that shows its output and lets the user pause and resume it. The
 * constructor does all the work. It loads the script, builds the controls and wires the script's
 * output, suspend and stop events. It then starts a script thread that suspends itself at once and
 * a thread that polls the keyboard, and runs the message loop, so it returns only when the window
 * closes. The script thread is paused and resumed from three places: the Running check box, the
 * pause-key combination and the script's own suspend request. Running.Checked is the shared record
 * of whether the script runs. The polling thread and the key-recording thread share one pause-key
 * list.
 */
using StmParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LocaleData;
using static PABCSystem.PABCSystem;

namespace ScriptExecutor
{
    public class ScriptExecutionForm : System.Windows.Forms.Form
    {
        internal StmParser.Script scr = null;

        internal Thread scr_thr = null;

        internal Thread pause_thr = null;

        /// <summary>
        /// Default combination. Toggling needs all of these held at the same time, not any one of
        /// them.
        /// </summary>
        internal static byte[] DefaultPauseKeys = new byte[3] { (byte)Keys.Pause, (byte)Keys.F3, (byte)Keys.Scroll };

        /// <summary>
        /// Keys that must all be down together to toggle the script. Recording a new combination
        /// rewrites this same list in place.
        /// </summary>
        internal List<byte> pause_keys = Lst(DefaultPauseKeys);

        internal Thread form_thr = null;

        /// <summary>
        /// Only bit 128 of the result is used, as the key-down flag.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Ansi)]
        public static extern byte GetKeyState(byte nVirtKey);

        internal ScriptExecutionForm(string entry_point, ExecParams ep = default)
        {
            Button SetKey;
            Func<byte, byte> NGetKeyState = GetKeyState;
            CheckBox Running;
            RichTextBox Output;
            RichTextBox KeyList;
            List<byte> n_pause_keys;
            Action UpdateKeyList;
            // Runs forever on pause_thr as a two-phase cycle. While paused, it waits for every
            // pause key to be down at once, then for all of them to be released, and only then
            // resumes. While running, it does the same and then suspends. Acting on release keeps
            // one press from toggling twice. Each wait also ends if Running.Checked changes, so a
            // click on the box moves the cycle to the matching phase, and the if checks skip the
            // toggle the click already made.
            void PollPauseKeys()
            {
                try
                {
                    while (true)
                    {
                        List<byte> pressedKeys = new List<byte>();
                        // Lazy query: each ToList below re-reads all 256 virtual-key codes, so
                        // pressedKeys is a fresh snapshot on every pass.
                        IEnumerable<byte> keys = SeqGen(256, (int a) => (byte)a).Where((byte a) => (NGetKeyState(a) & 128) == 128);
                        while (pause_keys.Any((byte a) => !pressedKeys.Contains(a)) & !Running.Checked)
                        {
                            Sleep(1);
                            pressedKeys = keys.ToList();
                        }
                        while (pause_keys.Any((byte a) => pressedKeys.Contains(a)) & !Running.Checked)
                        {
                            Sleep(1);
                            pressedKeys = keys.ToList();
                        }
                        if (!Running.Checked)
                        {
                            scr_thr.Resume();
                            // The check box belongs to the UI thread, so its state is set through
                            // Invoke.
                            Running.Invoke((MethodInvoker)delegate
                            {
                                Running.Checked = true;
                            });
                        }
                        while (pause_keys.Any((byte a) => !pressedKeys.Contains(a)) & Running.Checked)
                        {
                            Sleep(1);
                            pressedKeys = keys.ToList();
                        }
                        while (pause_keys.Any((byte a) => pressedKeys.Contains(a)) & Running.Checked)
                        {
                            Sleep(1);
                            pressedKeys = keys.ToList();
                        }
                        if (Running.Checked)
                        {
                            scr_thr.Suspend();
                            Running.Invoke((MethodInvoker)delegate
                            {
                                Running.Checked = false;
                            });
                        }
                    }
                }
                catch (Exception value)
                {
                    // Any exception ends the process after printing it and waiting for a line, as
                    // in the other handlers below.
                    Writeln(value);
                    Readln();
                    Halt();
                }
            }

            // Records a new combination on a separate thread so the UI thread stays free to
            // repaint the key list while polling; the controls are changed on the UI thread.
            void SetKeyClick(object sender, EventArgs e)
            {
                new Thread((ThreadStart)delegate
                {
                    // A click while recording is in progress finds SetKey disabled and returns, so
                    // only one recording runs.
                    if (!SetKey.Enabled)
                    {
                        return;
                    }
                    lock (n_pause_keys)
                    {
                        SetKey.Invoke((MethodInvoker)delegate
                        {
                            SetKey.Enabled = false;
                            Running.Enabled = false;
                            Running.AutoCheck = false;
                            KeyList.Focus();
                        });
                        // The poller is suspended so that the keys pressed while recording do not
                        // also toggle the script.
                        pause_thr.Suspend();
                        IEnumerable<byte> downKeys = SeqGen(256, (int n) => (byte)n).Where((byte p) => (NGetKeyState(p) & 128) == 128);
                        // Waits until nothing is down, so nothing still held from the click is
                        // recorded, then waits until something is pressed.
                        while (downKeys.Any())
                        {
                            Sleep(1);
                        }
                        while (!downKeys.Any())
                        {
                            Sleep(1);
                        }
                        List<byte> pressed_keys = downKeys.ToList();
                        HashSet<byte> used_keys = new HashSet<byte>();
                        // Adds every key seen down until all are released, so the combination is
                        // everything held at any point, sorted by code. For example, holding A
                        // (65) and then pressing 1 (49) records 49 and 65. The list and its
                        // display are rewritten on each pass, so the display grows live.
                        while (pressed_keys.Any())
                        {
                            used_keys.UnionWith(pressed_keys);
                            n_pause_keys.Clear();
                            n_pause_keys.AddRange(used_keys.OrderBy((byte k) => k));
                            KeyList.Invoke(UpdateKeyList);
                            Sleep(10);
                            pressed_keys = downKeys.ToList();
                        }
                        // The new keys take effect on resume because n_pause_keys is the same list
                        // object as pause_keys.
                        pause_thr.Resume();
                        SetKey.Invoke((MethodInvoker)delegate
                        {
                            Running.AutoCheck = true;
                            SetKey.Enabled = true;
                            Running.Enabled = true;
                        });
                    }
                }).Start();
            }

            // AutoCheck has already flipped Checked when Click fires, so Checked is the new state
            // to apply. The Enabled check ignores clicks during key recording.
            void RunningClick(object sender, EventArgs e)
            {
                if (!Running.Enabled)
                { return; }
                if (Running.Checked)
                {
                    scr_thr.Resume();
                }
                else
                {
                    scr_thr.Suspend();
                }
            }

            // Writes the loaded script through Script.Save into the file the user picks.
            // Cancelling the dialog does nothing.
            void PreCompileClick(object sender, EventArgs e)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = LocaleData.LocaleData.Translate("PreCompFileFilter");
                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                scr.Save(saveFileDialog.OpenFile());
            }

            // The thread suspends itself before executing, so the script starts paused. It first
            // runs when Running is checked or the pause keys are pressed.
            void RunScript()
            {
                try
                {
                    scr_thr.Suspend();
                    scr.Execute();
                }
                catch (Exception value)
                {
                    Writeln(value);
                    Readln();
                    Halt();
                }
            }

            // The append is marshalled through Invoke so it runs on the thread that owns Output,
            // whichever thread raises the event. A null string becomes an empty line.
            void AppendOutput(string s)
            {
                void AppendLine()
                {
                    Output.Text += s + "\n";
                }

                if (String.IsNullOrEmpty(s)) s = "";
                Output.Invoke((MethodInvoker)AppendLine);
            }

            // Handles the script's own suspend request. It clears Running on the UI thread first,
            // so the box and the poller's phase agree, and then suspends the thread that raised
            // the event.
            void SuspendOnCallback()
            {
                Running.Invoke((MethodInvoker)delegate
                {
                    Running.Checked = false;
                });
                Thread.CurrentThread.Suspend();
            }

            // Renders n_pause_keys as one "code : label" line per key. Letters and digits use
            // their character, codes 96 to 105 become NUMPAD0 to NUMPAD9, and codes listed here
            // without a label print nothing after the colon. Anything else prints ?. For example,
            // 65 gives "65 : A".
            void RefreshKeyList()
            {
                string kl = "";
                foreach (byte pkit in n_pause_keys)
                {
                    kl += $"{pkit} : ";
                    switch (pkit)
                    {
                        case 19:
                            kl += "Pause";
                            break;
                        case 114:
                            kl += "F3";
                            break;
                        case 145:
                            kl += "ScrLk";
                            break;
                        case 8:
                            kl += "BackSpace";
                            break;
                        case 9:
                            kl += "Tab";
                            break;
                        case 20:
                            kl += "CapsLock";
                            break;
                        case 13:
                            kl += "Enter";
                            break;
                        case 27:
                            kl += "Esc";
                            break;
                        case 91:
                            kl += "Win";
                            break;
                        case 111:
                            kl += "/";
                            break;
                        case 106:
                            kl += "*";
                            break;
                        case 109:
                            kl += "-";
                            break;
                        case 107:
                            kl += "+";
                            break;
                        case 110:
                            kl += ".";
                            break;
                        case 16:
                            kl += "Shift";
                            break;
                        case 160:
                            kl += "LShift";
                            break;
                        case 161:
                            kl += "RShift";
                            break;
                        case 17:
                            kl += "Ctrl";
                            break;
                        case 162:
                            kl += "LCtrl";
                            break;
                        case 163:
                            kl += "RCtrl";
                            break;
                        case 18:
                            kl += "Alt";
                            break;
                        case 164:
                            kl += "LAlt";
                            break;
                        case 165:
                            kl += "RAlt";
                            break;
                        case 144:
                            kl += "NumLock";
                            break;
                        case 34:
                            kl += "PageDown";
                            break;
                        case 33:
                            kl += "PageUp";
                            break;
                        case 36:
                            kl += "Home";
                            break;
                        case 35:
                            kl += "End";
                            break;
                        case 46:
                            kl += "Del";
                            break;
                        case 45:
                            kl += "Ins";
                            break;
                        case 37:
                            kl += "Left";
                            break;
                        case 39:
                            kl += "Right";
                            break;
                        case 38:
                            kl += "Up";
                            break;
                        case 40:
                            kl += "Down";
                            break;
                        case 192:
                            kl += "~";
                            break;
                        default:
                            if ((pkit >= 65 && pkit <= 90) || (pkit >= 48 && pkit <= 57))
                            {
                                kl += ChrAnsi(pkit).ToString();
                            }
                            else if (pkit >= 96 && pkit <= 105)
                            {
                                kl += $"NUMPAD{pkit - 96}";
                            }
                            else
                            {
                                kl += "?";
                            }
                            break;
                        case 10:
                        case 11:
                        case 12:
                        case 14:
                        case 15:
                        case 21:
                        case 22:
                        case 23:
                        case 24:
                        case 25:
                        case 26:
                            break;
                    }
                    kl += "\n";
                }
                // Allows 13 pixels per line plus 5, counting the empty piece after the final
                // newline, and caps the height so the box ends no lower than Output's bottom.
                // Three keys give 4 * 13 + 5 = 57.
                KeyList.Height = Min(kl.Split('\n').Length * 13 + 5, Output.Height - KeyList.Top + Output.Top);
                KeyList.Text = kl;
            }
            try
            {
                // The script is parsed before any control exists. A failure here goes to the
                // catch, which ends the process before a window shows.
                scr = new StmParser.Script(entry_point);
                scr_thr = new Thread(RunScript);
                form_thr = Thread.CurrentThread;
                Output = new RichTextBox();
                Controls.Add(Output);
                Output.ReadOnly = true;
                Output.WordWrap = false;
                Output.Font = new System.Drawing.Font("Courier New", 8f);
                Output.Multiline = true;
                // Output is sized to 80 by 30 character cells of the fixed-width font, measured
                // from a single space.
                using (var g = CreateGraphics())
                    Output.Bounds = new System.Drawing.Rectangle(10, 10, Ceil(g.MeasureString(" ", Output.Font).Width * 80f), Ceil(g.MeasureString(" ", Output.Font).Height * 30f));
                Running = new CheckBox();
                Controls.Add(Running);
                Running.AutoSize = true;
                Running.Text = LocaleData.LocaleData.Translate("Running");
                Running.Checked = false;
                Running.Top = 10;
                Running.Left = Output.Right + 10;
                Controls.Add(SetKey = new Button());
                SetKey.AutoSize = true;
                SetKey.Text = LocaleData.LocaleData.Translate("SetKey");
                SetKey.Top = 10;
                SetKey.Left = Running.Right + 10;
                // Centres the check box vertically against the button beside it.
                Running.Top += (SetKey.Height - Running.Height) / 2;
                Button PreCompile = new Button();
                Controls.Add(PreCompile);
                SetKey.AutoSize = true;
                PreCompile.Text = LocaleData.LocaleData.Translate("PreCompile");
                PreCompile.Top = SetKey.Bottom + 10;
                PreCompile.Left = Running.Left;
                PreCompile.Width = SetKey.Right - PreCompile.Left;
                PreCompile.Click += PreCompileClick;
                Controls.Add(KeyList = new RichTextBox());
                KeyList.Top = PreCompile.Bottom + 10;
                KeyList.Left = PreCompile.Left;
                KeyList.Width = PreCompile.Width;
                KeyList.ReadOnly = true;
                KeyList.WordWrap = false;
                KeyList.Multiline = true;
                Running.Click += RunningClick;
                // From here on, n_pause_keys and pause_keys name the same list, which is how
                // recording changes the poller's keys.
                n_pause_keys = pause_keys;
                UpdateKeyList = RefreshKeyList;
                // Fills the key list once before the form is shown.
                UpdateKeyList();
                SetKey.Click += SetKeyClick;
                Width = SetKey.Right + 25;
                Height = Output.Bottom + 48;
                // Only the text before the first # is treated as the file path for the title.
                Text = Path.GetFullPath(entry_point.Split(new char[1] { '#' }, 2)[0]);
                if (Text.ToLower().Replace('/', '\\').Contains("\\lib\\"))
                {
                    // Scripts under a lib folder are titled from "lib" onward, for example
                    // C:\x\lib\a\main.sac becomes "SAC: lib\a\main.sac"; otherwise only the file
                    // name is shown. '/' separates too.
                    Text = "SAC: " + string.Join("\\", Text.Split(new char[2] { '\\', '/' }).SkipWhile((string a) => a.ToLower() != "lib"));
                }
                else
                {
                    Text = "SAC: " + Text.Split(new char[2] { '\\', '/' }).Last();
                }
                pause_thr = new Thread(PollPauseKeys);
                // stoped is wired to Halt, so the whole process ends when the script stops.
                scr.Output += AppendOutput;
                scr.susp_called += SuspendOnCallback;
                scr.stoped += Halt;
                // The script thread suspends itself at once, so starting it only makes it ready.
                // Application.Run then blocks until the window closes.
                scr_thr.Start();
                pause_thr.Start();
                System.Windows.Forms.Application.Run(this);
            }
            catch (Exception value)
            {
                Writeln(value);
                Readln();
                Halt();
            }
        }

        protected internal StmParser.Script Script
        {
            get => scr;
            set => scr = value;
        }

        protected internal Thread ScriptThread
        {
            get => scr_thr;
            set => scr_thr = value;
        }

        protected internal Thread FormThread
        {
            get => form_thr;
            set => form_thr = value;
        }

        protected internal List<byte> PauseKeys
        {
            get => pause_keys;
            set => pause_keys = value;
        }

        protected internal Thread PauseThread
        {
            get => pause_thr;
            set => pause_thr = value;
        }
    }
}
