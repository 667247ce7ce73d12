using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExprParser;
using PABCSystem;
using PABCSystem_implementation______;
using StmParser_implementation______;
using ExprParser_implementation______;

namespace StmParser
{
    /// <summary>
    /// Представляет скрипт, загруженный из одного или нескольких файлов.
    /// </summary>
    public sealed class Script
    {
        internal static System.Globalization.NumberFormatInfo NumberFormat = new System.Globalization.NumberFormatInfo();
        /// <summary>
        /// Имя метки входной точки скрипта.
        /// </summary>
        public string read_start_lbl_name;

        /// <summary>
        /// Возвращает True, если запуск процесса выполнения начинается с метки из <see cref="read_start_lbl_name">read_start_lbl_name</see>.
        /// </summary>
        public bool start_pos_def;

        /// <summary>
        /// Метод, вызываемый, когда скрипт выводит что-либо на экран.
        /// </summary>
        public OutputCallback Output;

        /// <summary>
        /// Метод, вызываемый, когда скрипт приостанавливается из-за ключевого слова WAIT.
        /// </summary>
        public SuspendCallback susp_called;

        /// <summary>
        /// Метод, вызываемый, когда скрипт завершил выполнение.
        /// </summary>
        public StopCallback stoped;

        /// <summary>
        /// Перечень имён файлов, содержащих скрипт.
        /// </summary>
        public HashSet<String> LoadedFiles;

        /// <summary>
        /// Словарь, отображающий метки на их тела. Тело метки фактически представлено StmBlock-ом, начинающимся с данной метки.
        /// </summary>
        public Dictionary<String, StmBlock> sbs;

        public static char[] LineSeparators;
        public static char[] PathSeparators;
        public static char[] TokenSeparators;
        public static char[] QuoteChars;
        public static char[] ValueSeparators;
        public static char[] SpaceChars;
        public static char[] CommentChars;
        public static char[] EscapeChars;
        public static char[] TrimChars;

        /// <summary>
        /// Приводит скрипт в пустое состояние.
        /// </summary>
        public void Initialize()
        {
            if (read_start_lbl_name == null)
                read_start_lbl_name = "";
            start_pos_def = false;
            LoadedFiles = new HashSet<string>();
            sbs = new Dictionary<string, StmBlock>();
        }

        /// <summary>
        /// Создаёт пустой скрипт.
        /// </summary>
        protected internal Script()
        {
            Initialize();
        }

        /// <summary>
        /// Returns false when the file was already loaded, so each file is read at most once;
        /// anything after '#' in lbl is ignored and a file is known by its full path. Throws
        /// RefFileNotFound when the file does not exist.
        /// </summary>
        internal bool ReadFile(object context, string lbl)
        {
            lbl = Path.GetFullPath(lbl.Split('#')[0]);
            if (!LoadedFiles.Add(lbl))
                return false;
            var fi = new FileInfo(lbl);
            if (!fi.Exists)
                throw new RefFileNotFound(context, fi.FullName);
            var fname = fi.FullName;
            var fs = fi.OpenRead();
            var sr = new StreamReader(fs);
            var precomp_mark = "!PreComp=";
            var buf = new char[precomp_mark.Length];
            sr.ReadBlock(buf, 0, buf.Length);
            if (new string(buf) == precomp_mark)
            {
                // The StreamReader may have buffered past the marker, so the stream is
                // repositioned explicitly before the binary reader takes over; the marker is
                // ASCII, so its char count equals its byte count.
                fs.Position = buf.Length;
                BinaryReader br = new BinaryReader(fs);
                Load(fname, br);
                br.Close();
            }
            else
            {
                // Text path: rewind and use a fresh reader so the first characters consumed by the
                // marker check are read again.
                fs.Position = 0;
                sr = new StreamReader(fs);
                string file = sr.ReadToEnd();
                //Убираем символы \r, чтобы разбивать текст только по \n
                string[] lines = file.Remove("\r").Split('\n');
                sr.Close();

                var sb = new StmBlock(this);
                var lbls_prefix = fname + "#";
                int tmpi = 0;
                var starts_with_ref = false;
                foreach (var line in lines)
                {
                    if (line == "")
                        continue;
                    string first_token = line.SmartSplit(" ", 2)[0];
                    //разбираем очередную строку
                    if (first_token.StartsWith("#"))
                    { //Новая метка
                        // '%' is reserved for the synthetic labels generated after call
                        // statements, so user labels cannot collide with them.
                        if (first_token.Contains("%"))
                            throw new InvalidLabelCharactersException(sb, first_token, '%');
                        // A label line closes the current block, which is registered under the
                        // previous label key; the first block in a file gets the key "fname#",
                        // which is what Execute resolves a bare file name to.
                        sbs.Add(lbls_prefix, sb);
                        sb.fname = fname;
                        sb.Label = lbls_prefix.Remove(0, lbls_prefix.IndexOf('#'));
                        // After a context jump the block has no fall-through, so the new block is
                        // not chained as next; otherwise execution falls through from this block
                        // into the labelled one.
                        if (starts_with_ref)
                        {
                            sb.Seal();
                            sb = new StmBlock(this);
                            starts_with_ref = false;
                        }
                        else
                        {
                            sb.Seal();
                            sb.next = new StmBlock(this);
                            sb = sb.next;
                        }
                        lbls_prefix = fname + first_token; //Здесь изменяется имя метки на следующее
                        // The check runs after the previous block was added, so a label repeated
                        // in the same file throws DuplicateLabelNameException.
                        if (sbs.ContainsKey(lbls_prefix))
                            throw new DuplicateLabelNameException(context, first_token);
                        continue;
                    }
                    // Statements after a context jump and before the next label are unreachable
                    // and are skipped.
                    if (first_token == "" || starts_with_ref)
                        continue;

                    var curr_stm = StmBase.FromString(sb, first_token, line.SmartSplit(" ", -1));
                    if (curr_stm == null)
                        continue;
                    sb.Statements.Add(curr_stm);
                    // A call ends the block so the return point starts its own block, registered
                    // under a synthetic label "#%0", "#%1", and so on.
                    if (curr_stm is ICallOper)
                    {
                        sbs.Add(lbls_prefix, sb);
                        sb.fname = fname;
                        sb.Label = lbls_prefix.Remove(0, lbls_prefix.IndexOf('#'));
                        sb.Seal();
                        sb.next = new StmBlock(this); //Возможно, лишняя выделенная память
                        sb = sb.next;
                        lbls_prefix = string.Format("{0}#%{1}", fname, tmpi);
                        tmpi++;
                    }
                    else if (curr_stm is IContextJumpOper)
                        starts_with_ref = true;
                }
                // The trailing block is always registered, even when it holds no statements.
                sb.fname = fname;
                sb.Label = lbls_prefix.Remove(0, lbls_prefix.IndexOf('#'));
                sb.Seal();
                sbs.Add(lbls_prefix, sb);
            }
            return true;
        }

        /// <summary>
        /// Each leading "..\" strips one directory from p1; for example p1 = "C:\a\b", p2 =
        /// "..\c.txt" gives "C:\a\c.txt". Only backslash separators are recognised; the
        /// backslashes left in p2 become the system's separator.
        /// </summary>
        internal static string CombinePaths(string p1, string p2)
        {
            string res = "";
            while (p2.StartsWith(@"..\"))
            {
                p1 = Path.GetDirectoryName(p1);
                p2 = p2.Remove(0, 3);
            }
            res = Path.Combine(p1, p2.Replace('\\', Path.DirectorySeparatorChar));
            return res;
        }

        /// <summary>
        /// Builds a path from directory p1 to p2 using backslash segments ('/' separates too).
        /// For example p1 = "C:\a\b" and p2 = "C:\a\c\f.txt" share the leading "C:" and "a",
        /// so ni = 2 and the result is "..\c\f.txt".
        /// </summary>
        internal static string GetRelativePath(string p1, string p2)
        {
            string res = "";
            var sb = new StringBuilder();
            var pp1 = p1.Split('\\', '/');
            var pp2 = p2.Split('\\', '/');
            int ni = pp1.Numerate(0).TakeWhile(a => a.Item1 < pp2.Length && a.Item2 == pp2[a.Item1]).Count();
            for (int i = 1; i <= pp1.Length - ni; i++)
                sb.Append("..\\");
            foreach (var s in pp2.Skip(ni))
            {
                sb.Append(s);
                sb.Append(@"\");
            }
            // Drops the trailing backslash; pp2 always has at least one segment, so the builder is
            // never empty here.
            sb.Length -= 1;
            res = sb.ToString();
            return res;
        }

        /// <summary>
        /// Создаёт скрипт, загружая его из файла fname, и оптимизирует его.
        /// </summary>
        public Script(string fname)
        {
            Initialize();
            read_start_lbl_name = Path.GetFullPath(fname);
            ReadFile(null, read_start_lbl_name);
            Optimize();
        }

        /// <summary>
        /// Используется после загрузки кода скрипта для оптимизации кода (находит конечное множество инструкций, начиная со стартовой).
        /// </summary>
        public void Optimize()
        {
            // Repeats until a pass changes nothing: prunes blocks not reached from the roots, then
            // inlines or moves single-assignment expressions, since each inlining can enable more.
            var allow_remove = true;
            var run = true;
            var prev_refs = new List<StmBlockRef>();
            while(run)
            {
                HashSet<StmBlock> UsedDic = new HashSet<StmBlock>();
                // With a defined start position only start blocks are roots; otherwise every block
                // is kept as a root.
                var UnUsedDic = new HashSet<StmBlock>(
                    start_pos_def
                    ? sbs.Values.Where(a => a.StartPos)
                    : sbs.Values);

                var init_start_pos_def = start_pos_def;
                var curr_refs =
                    UnUsedDic.SelectMany(a => a.GetAllFRefs()).Where(a => a is DynamicStmBlockRef).ToList();
                // Dynamic references are targets computed at run time; looping stops once their
                // set no longer changes between passes. Optimizing gives new objects each pass,
                // so the references are compared by their text.
                run = curr_refs.Count > 0 && !prev_refs.Select(a => a.ToString()).SequenceEqual(curr_refs.Select(a => a.ToString()));
                prev_refs = curr_refs;
                var ret_copy = new List<StmBlock>();
                // Blocks that no other block references statically or by fall-through are marked
                // for GetBlockChain.
                if (prev_refs.Count == 0)
                {
                    ret_copy.AddRange(UnUsedDic);
                    foreach (var b in UnUsedDic)
                    {
                        foreach (StaticStmBlockRef r in b.GetAllFRefs())
                            ret_copy.Remove(r.Block);
                        ret_copy.Remove(b.next);
                    }
                }
                while (UnUsedDic.Count > 0)
                {
                    var tmp1 = UnUsedDic.Last();
                    UnUsedDic.Remove(tmp1);
                    if (tmp1 == null)
                        continue;
                    if (!UsedDic.Add(tmp1))
                        continue;
                    var lst = new List<StmBase>();
                    // A chain that ran to its end is now wholly in tmp1's statements, so nothing
                    // follows tmp1.
                    if (StmParser_implementation______.StmParser_implementation______.GetBlockChain(tmp1, new List<StmBlock>(), lst, new List<int>(), ret_copy.Contains(tmp1)))
                        tmp1.next = null;
                    tmp1.Statements = lst;
                    // Reachability is followed only while every reference seen is static; the
                    // first dynamic reference stops further expansion, because its target cannot
                    // be known.
                    if (!init_start_pos_def)
                        continue;
                    var refs = tmp1.GetAllFRefs().ToArray();
                    init_start_pos_def = refs.All(a => a is StaticStmBlockRef);
                    if (init_start_pos_def == false)
                        continue;
                    UnUsedDic.Add(tmp1);
                    foreach (var r in refs.Select(a => (a as StaticStmBlockRef).Block))
                        UnUsedDic.Add(r);
                    UnUsedDic.Add(tmp1.next);
                }
                // Without a start position every block is a root and stays, also the blocks of
                // files read during this pass, which were not among the roots yet.
                foreach (var pair in sbs.ToList())
                {
                    if (start_pos_def && !UsedDic.Contains(pair.Value))
                        sbs.Remove(pair.Key);
                }
                foreach (var sb in sbs.Values)
                {
                    var exprs = sb.Statements.Select(a => a as ExprStm).Where(a => a != null).ToList();
                    foreach (var expr in exprs)
                    {
                        var var_usg = new List<Tuple<StmBase, OptExprWrapper>>();
                        var stms = sb.Statements.SkipWhile(a => a != expr).Skip(1);
                        // A block that ends in a jump or call may go where the value is read,
                        // and one with no next block returns to where it was called from.
                        var force_res = sb.next == null || sb.Statements.Last() is IJumpCallOper;
                        foreach (var curr_stm in stms)
                        {
                            var_usg.AddRange(curr_stm.FindVarUsages(expr.e.vname).Where(a => a != null).Select(a => Tuple.Create(curr_stm, a)));
                            // A reassignment of the same variable ends the scan, since later uses
                            // see the new value.
                            if (curr_stm is ExprStm && allow_remove && ((ExprStm)curr_stm).e.vname == expr.e.vname)
                                break;
                            // Past a change of a variable the expression reads, later uses can no
                            // longer take the expression, so they keep reading the assignment.
                            if (curr_stm is ExprStm && expr.e.e.DoesUseVar(((ExprStm)curr_stm).e.vname))
                            {
                                force_res = true;
                                break;
                            }
                        }
                        if (sb.next != null)
                        {
                            var rnxts_mem = new HashSet<StmBase>();
                            foreach (var rn_stm in StmParser_implementation______.StmParser.EnumrNextStms(sb.next))
                            {
                                // A null statement or a use in a following block means the value
                                // is still needed after this block, so the assignment must stay.
                                if (rn_stm == null || force_res | rn_stm.FindVarUsages(expr.e.vname).Any(a => a != null))
                                {
                                    force_res = true;
                                    break;
                                }
                                // Stops on revisiting a statement, so loops in the fall-through
                                // chain terminate.
                                if (!rnxts_mem.Add(rn_stm))
                                    break;
                                if (allow_remove && rn_stm is ExprStm && ((ExprStm)rn_stm).e.vname == expr.e.vname)
                                    break;
                            }
                        }
                        // An assignment that stays and reads its own variable cannot be copied
                        // into the uses, which run after it.
                        if (force_res && expr.e.e.DoesUseVar(expr.e.vname))
                            continue;
                        var main_expr = expr.e.e.GetMain();
                        // Simple values, or values used at most once, are substituted into their
                        // uses; the assignment is removed only when no later block reads it.
                        if (main_expr is IOptSimpleExpr || var_usg.Count < 2) //Частный случай, который нужен для выражений на простых типах
                        {
                            // The uses take the expression by its variables' names, not by the
                            // slots of the assignment's own wrapper.
                            foreach(var us in var_usg)
                                us.Item2.ReplaceVar(expr.e.vname, (OptExprBase)((IOptExpr)main_expr).UnFixVarExprs(expr.e.e.n_vars_names, expr.e.e.s_vars_names, expr.e.e.o_vars_names));
                            if (allow_remove && !force_res) //Убираем значение переменной, если оно больше не используется
                                sb.Statements.Remove(expr);
                            if (var_usg.Count != 0 || !force_res)
                                run = true;
                        }
                        else
                        {
                            // Otherwise the assignment is moved to just before its first use,
                            // which shortens the span where the value is live.
                            var r = var_usg[0];
                            var l = sb.Statements;
                            var uu_idx = l.IndexOf(r.Item1);
                            if (l.IndexOf(expr) + 1 != uu_idx) {
                                l.Remove(expr);
                                l.Insert(uu_idx - 1, expr);
                                run = true;
                            }
                        }
                    }
                }
            }
            // With no dynamic references left, no file can be needed at run time, so the loaded
            // file list is dropped; Save relies on null to skip resolving files.
            if(sbs.Values.SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef))
                LoadedFiles = null;
            foreach (var sb in sbs.Values)
                sb.Seal();
        }

        /// <summary>
        /// Выполняет начиная с точки входа <see cref="read_start_lbl_name">read_start_lbl_name</see>.
        /// </summary>
        public void Execute()
        {
            Execute(read_start_lbl_name);
        }

        /// <summary>
        /// Выполняет начиная с точки входа entry_point.
        /// </summary>
        public void Execute(string entry_point)
        {
            if (!entry_point.Contains("#"))
                entry_point += "#";
            // 10000 caps how deeply calls may nest; the loop runs one block per step until
            // execution reports completion.
            var sc = new ExecutingContext(this, sbs[entry_point], 10000);
            while (sc.ExecuteNext())
                ;
            if (stoped != null)
                stoped(); //Вызываем метод завершения, если определён
        }

        /// <summary>
        /// Сохраняет бинарный код программы.
        /// </summary>
        public void Save(Stream str)
        {
            #region Оптимизация бинарников с зависимостями от динамических путей
            // Resolves dynamic references whose source reduces to a constant path and reads those
            // files, repeating while any new file was added, so the saved form holds every
            // reachable file.
            if (LoadedFiles != null)
            {
                bool run;
                do
                {
                    run = true;
                    var dyn_list =
                        sbs.Values.SelectMany(a => a.GetAllFRefs()).Select(a => a as DynamicStmBlockRef).Where(a => a != null).Select(a => a.Source).ToList();
                    foreach (var s in dyn_list)
                    {
                        var res = s.Optimize(new HashSet<string>(), new HashSet<string>());
                        if (!(res is SInputSValue))
                            continue;
                        if (ReadFile(null, res.res))
                            run = false;
                    }
                } while (!run);
            }
            #endregion

            StreamWriter buf_writer = new StreamWriter(str);
            // The marker is what ReadFile checks to pick the binary format; it is flushed before
            // BinaryWriter writes so the bytes stay in order.
            buf_writer.Write("!PreComp=");
            buf_writer.Flush();
            BinaryWriter bw = new BinaryWriter(str);
            string start_file_path = read_start_lbl_name.Split('#')[0];

            string startspath_nofname = start_file_path.Split('\\', '/').SkipLast(1).JoinIntoString(@"\");
            bw.Write(start_file_path.Split('\\', '/').Last());

            // Keys are "path#label"; blocks are grouped by file and each file path is stored
            // relative to the start file's directory.
            var names = (from a in sbs
                         let b = a.Key.Split(new[] { '#' }, 2)
                         group Tuple.Create(b[1], a.Value) by b[0]).ToList();
            bw.Write(names.Count);
            foreach (var l in names)
            {
                bw.Write(GetRelativePath(startspath_nofname, l.Key));
                var lst = l.ToList();
                bw.Write(lst.Count);
                foreach (var s in lst)
                {
                    bw.Write(s.Item1);
                    s.Item2.Save(bw);
                }
            }
            // Closes the caller's stream.
            str.Close();
        }
        
        /// <summary>
        /// Загружает бинарный код программы.
        /// </summary>
        public void Load(string main_path, BinaryReader br)
        {
            string saved_start_name = br.ReadString();
            string opened_name = main_path.Split('\\', '/').Last();
            main_path = Path.GetDirectoryName(main_path);
            int ldr;
            for (ldr = br.ReadInt32(); ldr > 0; ldr--)
            {
                string fname = br.ReadString();
                // The entry file's stored name is replaced by the name of the file actually
                // opened, so a renamed precompiled file still loads.
                if (fname == saved_start_name)
                    fname = opened_name;
                fname = CombinePaths(main_path, fname);
                // The file counts as read, so a reference to it finds these blocks.
                LoadedFiles.Add(fname);
                int b = br.ReadInt32();
                StmBlock[] blks = new StmBlock[b];
                // All blocks of a file are created before any is loaded, so StmBlock.Load can
                // resolve references to blocks later in the array.
                for (int i = 0; i < b; i++)
                    blks[i] = new StmBlock(this);
                for (int i = 0; i < b; i++)
                {
                    blks[i].fname = fname;
                    blks[i].Label = "#" + br.ReadString();
                    sbs.Add(fname + blks[i].Label, blks[i]);
                    blks[i].Load(br, blks);
                    blks[i].Seal();
                }
            }
            // Loading reruns Optimize, so references that were dynamic at save time can now
            // resolve against the loaded blocks.
            Optimize();
        }

        /// <summary>
        /// Возвращает строку приблизительного исходного кода программы (с точностью до эквивалентности).
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = "";
            StringBuilder sb = new StringBuilder();
            var grp = from s in sbs.Values
                      group s by s.fname into g
                      select g;
            foreach (var gp in grp)
            {
                sb.Append(string.Format(" (file {0})", gp.Key));
                sb.Append("\n");
                foreach (var item in gp)
                {
                    sb.Append(item.Label);
                    sb.Append("\n");
                    sb.Append(item.ToString());
                    sb.Append("\n");
                    sb.Append("\n");
                }
            }
            res = sb.ToString();
            return res;
        }
    }
}
