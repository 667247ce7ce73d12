using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PABCSystem;
using System.Runtime.InteropServices;

namespace StmParser
{
    /// <summary>
    /// Устанавливает курсор мыши в указанную позицию
    /// </summary>
    public sealed class OperMousePos : OperStmBase
    {
        /// <summary>
        /// X - координата, на которую поставится курсор (координаты отсчитываются от левого верхнего угла)
        /// </summary>
        public InputNValue PosX;
        /// <summary>
        /// Y - координата, на которую поставится курсор (координаты отсчитываются от левого верхнего угла)
        /// </summary>
        public InputNValue PosY;
        
        /// <summary>
        /// Ссылка на библиотечную функцию SetCursorPos
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        [DllImport("User32.dll")]
        public static extern void SetCursorPos(int x, int y);
        
        public void InitializeFields()
        {
        }
        
        internal void Calc(ExecutingContext ec)
        {
            // Coordinates are converted to int from the values computed by the earlier GetCalc
            // steps. Those steps must run first, as GetCalc orders them.
            SetCursorPos(StmBase.NumToInt(null, PosX.res), StmBase.NumToInt(null, PosY.res));
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperMousePos(StmBlock sb, string[] par)
        {
            InitializeFields();
            if (par.Length < 3)
            {
                throw new InsufficientOperParamCount(Script, 3, par);
            }
            PosX = new DInputNValue(par[1]);
            PosY = new DInputNValue(par[2]);
        }
        
        public OperMousePos(InputNValue x, InputNValue y, StmBlock bl)
        {
            InitializeFields();
            this.PosX = x;
            this.PosY = y;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(InputNValue nx, InputNValue ny)
        {
            // Both coordinates must be constants to fold into OperConstMousePos. If only one is
            // constant, the statement stays dynamic.
            if (nx is SInputNValue && ny is SInputNValue)
            {
                return new OperConstMousePos(NumToInt(null, nx.res), NumToInt(null, ny.res), Block);
            }
            else if (ReferenceEquals(PosX, nx) && ReferenceEquals(PosY, ny))
            {
                return this;
            }
            else return new OperMousePos(nx, ny, Block);
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(PosX.Optimize(nvn, svn), PosY.Optimize(nvn, svn));
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(PosX.FinalOptimize(nvn, svn, ovn), PosY.FinalOptimize(nvn, svn, ovn));
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { PosX.FindVarUsages(vn), PosY.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            // The layout is: base data, a group byte 3, a statement byte 1, then X and Y. Load
            // must read the fields in this same order.
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)1);
            PosX.Save(bw);
            PosY.Save(bw);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        public static OperStmBase Load(BinaryReader br)
        {
            OperMousePos s = new OperMousePos();
            s.PosX = InputNValue.Load(br);
            s.PosY = InputNValue.Load(br);
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // Order matters here: both coordinate calculations fill their res fields before Calc
            // reads them.
            return new Action<ExecutingContext>[] { PosX.GetCalc(), PosY.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("MousePos {0} {1}", PosX, PosY);
            
            return res;
        }
        
        protected internal OperMousePos()
        {
            InitializeFields();
        }
        
        static OperMousePos()
        {
        }
    }
    /// <summary>
    /// Возвращает состояние кнопки любого устройства ввода по её коду
    /// </summary>
    public sealed class OperGetKey : OperStmBase
    {
        /// <summary>
        /// Код требуемой кнопки
        /// </summary>
        public InputNValue KeyCode;
        /// <summary>
        /// Переменная, куда будет записано состояние
        /// </summary>
        public string vname;
        
        /// <summary>
        /// Ссылка на библиотечную функцию GetKeyState
        /// </summary>
        /// <param name="nVirtKey"></param>
        /// <returns></returns>
        [DllImport("User32.dll")]
        public static extern byte GetKeyState(byte nVirtKey);
        
        public void InitializeFields()
        {
            if (vname == null)
                vname = "";
        }
        
        internal void Calc(ExecutingContext ec)
        {
            int byte_kk = StmBase.NumToInt(null, KeyCode.res);
            // Key codes are limited to 1..254, which fit the byte parameter of GetKeyState. For
            // example, 300 throws before the cast could wrap it to 44.
            if (byte_kk < 1 || byte_kk > 254)
            {
                throw new InvalidKeyCodeException(Script, byte_kk);
            }
            // Bit 0x80 of the returned state is tested, which means the key is currently held
            // down. The variable receives 1.0 if it is held, 0.0 if not.
            bool held = ((GetKeyState((byte)byte_kk) & 128) == 128);
            ec.SetVar(vname, held ? 1.0 : 0.0);
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperGetKey(StmBlock sb, string[] par)
        {
            InitializeFields();
            if (par.Length < 3)
            {
                throw new InsufficientOperParamCount(Script, 3, par);
            }
            KeyCode = new DInputNValue(par[1]);
            vname = par[2];
        }
        
        public OperGetKey(InputNValue kk, StmBlock bl)
        {
            InitializeFields();
            this.KeyCode = kk;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(InputNValue nkk, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            if (nkk is SInputNValue)
            {
                // A constant key code is range-checked during optimization, so a bad literal fails
                // before the script runs. A computed code is checked in Calc instead.
                int byte_kk = NumToInt(null, nkk.res);
                if (byte_kk < 1 || byte_kk > 254)
                {
                    throw new InvalidKeyCodeException(Script, byte_kk);
                }
                res = new OperConstGetKey((byte)byte_kk, vname, Block);
            }
            else if (ReferenceEquals(KeyCode, nkk))
            {
                res = this;
            }
            else res = new OperGetKey(nkk, Block);
            // The target variable is always written as a number. It is recorded as numeric and
            // dropped from the string and object sets, whichever branch produced res.
            nvn.Add(vname);
            svn.Remove(vname);
            // ovn is null on the first optimization pass and set only on the final one.
            if (ovn != null)
            {
                ovn.Remove(vname);
            }
            return res;
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), nvn, svn, null);
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { KeyCode.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            // The layout is: base data, a group byte 3, a type byte 2, the key code, then the
            // variable name as a length-prefixed string.
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)2);
            KeyCode.Save(bw);
            bw.Write(vname);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        public static OperStmBase Load(BinaryReader br)
        {
            OperGetKey s = new OperGetKey();
            s.KeyCode = InputNValue.Load(br);
            s.vname = br.ReadString();
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The key code is calculated first, so that Calc can read KeyCode.res.
            return new Action<ExecutingContext>[] { KeyCode.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("GetKey {0} {1}", KeyCode, vname);
            
            return res;
        }
        
        protected internal OperGetKey()
        {
            InitializeFields();
        }
        
        static OperGetKey()
        {
        }
    }
    /// <summary>
    /// Определяет находится ли клавиатура (клавиша) в переключённом состоянии (toggled), это значит, что, например, "Caps Lock" активен или Scroll lock включен.
    /// </summary>
    public sealed class OperGetKeyTrigger : OperStmBase
    {
        /// <summary>
        /// Код требуемой кнопки
        /// </summary>
        public InputNValue KeyCode;
        /// <summary>
        /// Переменная, куда будет записано состояние
        /// </summary>
        public string vname;
        
        /// <summary>
        /// Ссылка на библиотечную функцию GetKeyState
        /// </summary>
        /// <param name="nVirtKey"></param>
        /// <returns></returns>
        [DllImport("User32.dll")]
        public static extern byte GetKeyState(byte nVirtKey);
        public void InitializeFields()
        {
            if (vname == null)
                vname = "";
        }
        internal void Calc(ExecutingContext ec)
        {
            int byte_kk = StmBase.NumToInt(null, KeyCode.res);
            if (byte_kk < 1 || byte_kk > 254)
            {
                throw new InvalidKeyCodeException(Script, byte_kk);
            }
            // Bit 0x01 of the returned state is tested, which is the toggle state, as with Caps
            // Lock. The variable receives 1.0 or 0.0.
            bool toggled = ((GetKeyState((byte)byte_kk) & 1) == 1);
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperGetKeyTrigger(StmBlock sb, string[] par)
        {
            InitializeFields();
            if (par.Length < 3)
            {
                throw new InsufficientOperParamCount(Script, 3, par);
            }
            KeyCode = new DInputNValue(par[1]);
            vname = par[2];
        }
        
        public OperGetKeyTrigger(InputNValue kk, StmBlock bl)
        {
            InitializeFields();
            this.KeyCode = kk;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(InputNValue nkk, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase res;
            if (nkk is SInputNValue)
            {
                // The same 1..254 check as in Calc, applied ahead of time when the key code is a
                // constant.
                int byte_kk = NumToInt(null, nkk.res);
                if (byte_kk < 1 || byte_kk > 254)
                {
                    throw new InvalidKeyCodeException(Script, byte_kk);
                }
                res = new OperConstGetKeyTrigger((byte)byte_kk, vname, Block);
            }
            else if (ReferenceEquals(KeyCode, nkk))
            {
                res = this;
            }
            else res = new OperGetKeyTrigger(nkk, Block);
            // The result is always numeric, so the variable moves to the numeric set and leaves
            // the string and object sets.
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null)
            {
                ovn.Remove(vname);
            }
            return res;
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), nvn, svn, null);
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { KeyCode.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            // This shares the layout of GetKey and differs only in type byte 3.
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)3);
            KeyCode.Save(bw);
            bw.Write(vname);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        public static OperStmBase Load(BinaryReader br)
        {
            OperGetKeyTrigger s = new OperGetKeyTrigger();
            s.KeyCode = InputNValue.Load(br);
            s.vname = br.ReadString();
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { KeyCode.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("GetKeyTrigger {0} {1}", KeyCode, vname);
            
            return res;
        }
        
        protected internal OperGetKeyTrigger()
        {
            InitializeFields();
        }
        
        static OperGetKeyTrigger()
        {
        }
    }
    /// <summary>
    /// Возвращает координаты курсора мыши
    /// </summary>
    public sealed partial class OperGetMousePos : OperStmBase
    {
        /// <summary>
        /// Переменная, куда будет записана текущая X - координата курсора мыши (отсчет ведется от левого верхнего угла)
        /// </summary>
        public string XVarName;
        /// <summary>
        /// Переменная, куда будет записана текущая Y - координата курсора мыши (отсчет ведется от левого верхнего угла)
        /// </summary>
        public string YVarName;
        
        /// <summary>
        /// Ссылка на библиотечную функцию GetCursorPos
        /// </summary>
        /// <param name="p"></param>
        [DllImport("User32.dll")]
        public static extern unsafe void GetCursorPos(MiscData.Point* p);
        
        public void InitializeFields()
        {
            if (XVarName == null)
                XVarName = "";
            if (YVarName == null)
                YVarName = "";
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperGetMousePos(StmBlock sb, string[] par)
        {
            InitializeFields();
            if (par.Length < 3)
            {
                throw new InsufficientOperParamCount(Script, 3, par);
            }
            XVarName = par[1];
            YVarName = par[2];
        }
        
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // Nothing here can be folded, so the statement itself is always returned. Only the
            // variable-type sets change.
            StmBase res = this;
            {
                // Both coordinates are written as numbers, so each name is marked numeric and
                // removed from the other sets.
                nvn.Add(XVarName);
                svn.Remove(XVarName);
                if (ovn != null)
                {
                    ovn.Remove(XVarName);
                }
            }
            
            {
                nvn.Add(YVarName);
                svn.Remove(YVarName);
                if (ovn != null)
                {
                    ovn.Remove(YVarName);
                }
            }
            
            return res;
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            // The group is 3 and the type is 4. Only the two variable names follow, with no
            // expressions.
            base.Save(bw);
            bw.Write((byte)StmGroup.device_oper);
            bw.Write((byte)4);
            bw.Write(XVarName);
            bw.Write(YVarName);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        public static OperStmBase Load(BinaryReader br)
        {
            OperGetMousePos s = new OperGetMousePos();
            s.XVarName = br.ReadString();
            s.YVarName = br.ReadString();
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            // The text form always carries the //Const mark, because there are no expressions to
            // compute.
            res = string.Format("GetMousePos {0} {1} //Const", XVarName, YVarName);
            
            return res;
        }
        protected internal OperGetMousePos()
        {
            InitializeFields();
        }
        
        static OperGetMousePos()
        {
        }
    }
    /// <summary>
    /// Переходит на указанный блок. Нельзя возвратиться обратно, однако можно записать в стек указатель на данный оператор
    /// </summary>
    public sealed class OperJump : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Блок, куда нужно перейти
        /// </summary>
        public StmBlockRef CalledBlock;
        
        public void InitializeFields()
        {
        }
        
        internal void Calc(ExecutingContext ec)
        {
            ec.next = CalledBlock.GetBlock(ec.curr);
        }
        
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { CalledBlock };
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperJump(StmBlock sb, string[] par)
        {
            InitializeFields();
            // The block name is taken as a string value and resolved only when the statement runs
            // or is optimized.
            if (par.Length < 2)
                throw new InsufficientOperParamCount(sb.Script, 2, par);
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]));
        }
        
        public OperJump(StmBlockRef CalledBlock, StmBlock bl)
        {
            InitializeFields();
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            StmBase res = null;
            // A static target is resolved here by linking the containing block straight to it.
            // Null is then returned instead of a statement, so nothing is left to run for this
            // jump.
            if (nCalledBlock is StaticStmBlockRef b)
            {
                // This writes to the containing block during optimization, not at run time. The
                // jump is replaced by the block's own fall-through.
                Block.next = b.Block;
            }
            else if (ReferenceEquals(CalledBlock, nCalledBlock))
            {
                res = this;
            }
            else res = new OperJump(nCalledBlock, Block);
            return res;
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(Block, nvn, svn));
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(Block, nvn, svn, ovn));
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { CalledBlock.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            // The group is 4 for jump statements. Type 1 is Jump, 2 is JumpIf and 3 is Call.
            base.Save(bw);
            bw.Write((byte)StmGroup.call_oper);
            bw.Write((byte)1);
            CalledBlock.Save(bw);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        /// <param name="sbs">Массив, из которого будут браться ссылки по индексу в файле</param>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            OperJump s = new OperJump();
            s.CalledBlock = StmBlockRef.Load(br, sbs);
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The reference's own calculation runs before Calc asks it for the block.
            return new Action<ExecutingContext>[] { CalledBlock.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("Jump {0}", CalledBlock.ToString());
            
            return res;
        }
        
        protected internal OperJump()
        {
            InitializeFields();
        }
        
        static OperJump()
        {
        }
    }
    
    /// <summary>
    /// This wraps the numeric and string name sets, so that Optimize can be passed as a single
    /// statement-to-statement function. The sets are shared, not copied.
    /// </summary>
    public class StmOptimizer
    {
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;
        
        public void InitializeFields()
        {
        }
        
        public StmOptimizer(HashSet<string> _nvn, HashSet<string> _svn)
        {
            InitializeFields();
            NumVarNames = _nvn;
            StrVarNames = _svn;
        }
        
        public StmBase OptimizeStmt(StmBase a)
        {
            return a.Optimize(NumVarNames, StrVarNames);
        }
        
        protected internal StmOptimizer()
        {
            InitializeFields();
        }
        
        static StmOptimizer()
        {
        }
    }
    
    /// <summary>
    /// This is the final-pass counterpart of StmOptimizer and also carries the object variable set.
    /// </summary>
    public class FinalStmOptimizer
    {
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;
        public HashSet<string> ObjVarNames;
        
        public void InitializeFields()
        {
        }
        
        public FinalStmOptimizer(HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            InitializeFields();
            NumVarNames = _nvn;
            StrVarNames = _svn;
            ObjVarNames = _ovn;
        }
        
        public StmBase FinalOptimizeStmt(StmBase a)
        {
            return a.FinalOptimize(NumVarNames, StrVarNames, ObjVarNames);
        }
        
        protected internal FinalStmOptimizer()
        {
            InitializeFields();
        }
        
        static FinalStmOptimizer()
        {
        }
    }
    
    /// <summary>
    /// Условный переход. Если Expr1 compr Expr2 (например, 5=5 или "abc">"acb"), то переходит на блок calledBlock1, иначе - на calledBlock2.
    /// </summary>
    public sealed class OperJumpIf : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Первое выражение в условном переходе
        /// </summary>
        public ExprParser.OptExprWrapper Expr1;
        /// <summary>
        /// Второе выражение в условном переходе
        /// </summary>
        public ExprParser.OptExprWrapper Expr2;
        /// <summary>
        /// Тип сравнения: '=', '<' или '>' - которое реализуют сравнение результатов Expr1 и Expr2 как чисел и как строк
        /// </summary>
        public comprT compr;
        /// <summary>
        /// Блок, куда осуществляется переход в случае, если Expr1 compr Expr2 (например, 5=5 или "abc"&gt;"acb")
        /// </summary>
        public StmBlockRef CalledBlock1;
        /// <summary>
        /// Блок, куда осуществляется переход в случае, если Expr1 compr Expr2 = false (например, 4=5 или "abc"&gt;"agb")
        /// </summary>
        public StmBlockRef CalledBlock2;
        
        public void InitializeFields()
        {
        }
        
        internal void Calc(ExecutingContext ec)
        {
            // Both expressions are evaluated every time, even though only their comparison decides
            // the branch.
            object v1 = Expr1.Calc(ec.nvs, ec.svs);
            object v2 = Expr2.Calc(ec.nvs, ec.svs);
            ec.next = (!comp_obj(v1, v2)) ? CalledBlock2.GetBlock(ec.curr) : CalledBlock1.GetBlock(ec.curr);
        }
        
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { CalledBlock1, CalledBlock2 };
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperJumpIf(StmBlock sb, string[] par)
        {
            InitializeFields();
            // Six parts are needed: the name, the first expression, the operator, the second
            // expression, and the true and false targets.
            if (par.Length < 6)
            {
                throw new InsufficientOperParamCount(sb.Script, 6, par);
            }
            if (par[2].Length != 1)
            {
                throw new InvalidCompNameException(sb.Script, par[2]);
            }
            // The operator must be exactly one character, one of '=', '<' or '>'. Anything else,
            // including "<=", throws InvalidCompNameException.
            switch (par[2][0])
            {
                case '=':
                    compr = comprT.Equal;
                    break;
                case '<':
                    compr = comprT.less;
                    break;
                case '>':
                    compr = comprT.more;
                    break;
                default:
                    throw new InvalidCompNameException(sb.Script, par[2]);
            }
            // Expressions are parsed from text when the statement is built, so a syntax error is
            // raised here rather than at run time.
            Expr1 = ExprParser.OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[1]), null);
            Expr2 = ExprParser.OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[3]), null);
            CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]));
            CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]));
        }
        
        internal bool comp_obj(object o1, object o2)
        {
            bool res = default;
            bool PreciseDoubleEquality = true;
            
            // The comparison is numeric only when both values are doubles. A number compared with
            // a string falls back to comparing their string forms.
            if (o1 is double && o2 is double)
            {
                switch (compr)
                {
                    case comprT.Equal:
                        // With PreciseDoubleEquality set, NaN is treated as equal to NaN, unlike
                        // plain ==. For example, NaN = NaN makes the jump go to CalledBlock1.
                        res = ((double)o1 == (double)o2 || (double.IsNaN((double)o1) && PreciseDoubleEquality && double.IsNaN((double)o2)));
                        break;
                    case comprT.less:
                        res = ((double)o1 < (double)o2);
                        break;
                    case comprT.more:
                        res = ((double)o1 > (double)o2);
                        break;
                }
            }
            else
            {
                switch (compr)
                {
                    case comprT.Equal:
                        res = (ObjToStr(o1) == ObjToStr(o2));
                        break;
                    case comprT.less:
                        // Ordinal comparison orders strings by UTF-16 code units, so it ignores
                        // culture and case rules. For example, "B" < "a" because 0x42 < 0x61.
                        res = (string.CompareOrdinal(ObjToStr(o1), ObjToStr(o2)) < 0);
                        break;
                    case comprT.more:
                        res = (string.CompareOrdinal(ObjToStr(o1), ObjToStr(o2)) > 0);
                        break;
                }
            }
            return res;
            
        }
        
        public OperJumpIf(ExprParser.OptExprWrapper e1, ExprParser.OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
        {
            InitializeFields();
            this.Expr1 = e1;
            this.Expr2 = e2;
            this.compr = compr;
            this.CalledBlock1 = CalledBlock1;
            this.CalledBlock2 = CalledBlock2;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(ExprParser.OptExprWrapper ne1, ExprParser.OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            // When both sides are literals, the comparison is decided here, once, and the
            // statement becomes a plain Jump to the chosen branch. That Jump is passed through
            // optf, so it is simplified by the same pass that called this method.
            if (ne1.GetMain() is ExprParser.IOptLiteralExpr && ne2.GetMain() is ExprParser.IOptLiteralExpr)
                return optf(new OperJump((!comp_obj(ne1.GetMain().GetRes(), ne2.GetMain().GetRes())) ? nCalledBlock2 : nCalledBlock1, Block));
            else if (ReferenceEquals(Expr1, ne1) && ReferenceEquals(Expr2, ne2) && ReferenceEquals(CalledBlock1, nCalledBlock1) && ReferenceEquals(CalledBlock2, nCalledBlock2))
                return this;
            else return new OperJumpIf(ne1, ne2, compr, nCalledBlock1, nCalledBlock2, Block);
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            // The optimizer is created to hand Simplify a callback that reuses the same variable
            // sets for the folded Jump.
            var optimizer = new StmOptimizer(nvn, svn);
            return Simplify(Expr1.Optimize(nvn, svn), Expr2.Optimize(nvn, svn), CalledBlock1.Optimize(Block, nvn, svn), CalledBlock2.Optimize(Block, nvn, svn), optimizer.OptimizeStmt);
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // The same as Optimize, but the folded Jump goes through FinalOptimize with the object
            // set.
            var optimizer = new FinalStmOptimizer(nvn, svn, ovn);
            return Simplify(Expr1.FinalOptimize(nvn, svn, ovn), Expr2.FinalOptimize(nvn, svn, ovn), CalledBlock1.FinalOptimize(Block, nvn, svn, ovn), CalledBlock2.FinalOptimize(Block, nvn, svn, ovn), optimizer.FinalOptimizeStmt);
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { Expr1.DoesUseVar(vn) ? Expr1 : null, Expr2.DoesUseVar(vn) ? Expr2 : null, CalledBlock1.FindVarUsages(vn), CalledBlock2.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.call_oper);
            bw.Write((byte)2);
            Expr1.Save(bw);
            // The comparison byte sits between the two expressions. Load reads it in the same
            // position and accepts only 1, 2 or 3.
            bw.Write((byte)compr);
            Expr2.Save(bw);
            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        /// <param name="sbs">Массив, из которого будут браться ссылки по индексу в файле</param>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            OperJumpIf s = new OperJumpIf();
            s.Expr1 = ExprParser.OptExprWrapper.Load(br);
            byte b = br.ReadByte();
            // Only three codes are valid. Any other byte in the file stops the load with
            // InvalidComprTException, instead of leaving a default comparison.
            switch (b)
            {
                case 1:
                    s.compr = comprT.Equal;
                    break;
                case 2:
                    s.compr = comprT.less;
                    break;
                case 3:
                    s.compr = comprT.more;
                    break;
                default:
                    throw new InvalidComprTException(b);
            }
            s.Expr2 = ExprParser.OptExprWrapper.Load(br);
            s.CalledBlock1 = StmBlockRef.Load(br, sbs);
            s.CalledBlock2 = StmBlockRef.Load(br, sbs);
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // Both branch references are prepared before Calc, because either one may be chosen.
            return new Action<ExecutingContext>[] { CalledBlock1.GetCalc(), CalledBlock2.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            // The comparison is printed by its enum name, not by the symbol it was parsed from.
            return string.Format("JumpIf {0} {1} {2} {3} {4}", Expr1, System.Enum.GetName(compr.GetType(), compr), Expr2, CalledBlock1, CalledBlock2);
        }
        
        protected internal OperJumpIf()
        {
            InitializeFields();
        }

        static OperJumpIf()
        {
        }
    }
    /// <summary>
    /// Вызов блока. После выполнения указанного в параметре Block блока выполняется действие после данного оператора
    /// </summary>
    public sealed class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Блок, в который необходимо перейти
        /// </summary>
        public StmBlock CalledBlock;
        
        public void InitializeFields()
        {
        }
        
        internal void Calc(ExecutingContext ec)
        {
            // The return point is the block after the running one, which ends in this call, not
            // this statement. The called block's flow comes back there once the pushed entry is
            // taken.
            ec.Push(ec.curr.next);
            ec.next = CalledBlock;
        }
        
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) };
        }
        
        public OperConstCall(StmBlock CalledBlock, StmBlock bl)
        {
            InitializeFields();
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            Script = bl.Script;
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.call_oper);
            // The high bit 0x80 marks the constant form of the same call type 3 as OperCall. The
            // loader must read a block index here instead of a StmBlockRef.
            bw.Write((byte)(0x80 | 3));
            CalledBlock.SaveId(bw);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        /// <param name="sbs">Массив, из которого будут браться ссылки по индексу в файле</param>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            OperConstCall s = new OperConstCall();
            int idx = br.ReadInt32();
            // An index of -1 leaves CalledBlock null. Any other index must lie within sbs,
            // otherwise loading fails with InvalidStmBlIdException.
            if (idx != -1)
                if (idx >= 0 && idx < sbs.Length)
                    s.CalledBlock = sbs[idx];
                else throw new InvalidStmBlIdException(idx, sbs.Length);
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("Call {0} //Const", (new StaticStmBlockRef(CalledBlock)).ToString());
            
            return res;
        }
        
        protected internal OperConstCall()
        {
            InitializeFields();
        }
        
        static OperConstCall()
        {
        }
    }
    /// <summary>
    /// Вызов блока. После выполнения указанного в параметре Block блока выполняется действие после данного оператора
    /// </summary>
    public sealed class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Блок, в который необходимо перейти
        /// </summary>
        public StmBlockRef CalledBlock;
        
        public void InitializeFields()
        {
        }
        
        internal void Calc(ExecutingContext ec)
        {
            // The return point, the block after the running one, is pushed before the target is
            // resolved. If GetBlock throws, the pushed entry stays on the stack.
            ec.Push(ec.curr.next);
            ec.next = CalledBlock.GetBlock(ec.curr);
        }
        
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[] { CalledBlock };
        }
        
        /// <summary>
        /// Конструктор. Параметры передаются в виде строк
        /// </summary>
        /// <param name="sb">Блок, содержащий оператор</param>
        /// <param name="par">Все параметры</param>
        public OperCall(StmBlock sb, string[] par)
        {
            InitializeFields();
            if (par.Length < 2)
                throw new InsufficientOperParamCount(sb.Script, 2, par);
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]));
        }
        
        public OperCall(StmBlockRef CalledBlock, StmBlock bl)
        {
            InitializeFields();
            this.CalledBlock = CalledBlock;
            this.Block = bl;
            Script = bl.Script;
        }
        
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            // A reference already resolved to a fixed block becomes OperConstCall. It skips
            // resolving the target at run time and is saved with a different type byte.
            if (nCalledBlock is StaticStmBlockRef b)
            {
                return new OperConstCall(b.Block, Block);
            }
            else if (ReferenceEquals(CalledBlock, nCalledBlock))
            {
                return this;
            }
            else return new OperCall(nCalledBlock, Block);
        }
        
        /// <summary>
        /// Оптимизация и возврат нового оператора
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(Block, nvn, svn));
        }
        
        /// <summary>
        /// Финальная оптимизация, как и в ExprParser, возвращает либо другой оператор либо this
        /// </summary>
        /// <param name="nvn">Используемые целочисленные переменные</param>
        /// <param name="svn">Используемые строковые переменные</param>
        /// <param name="ovn"></param>
        /// <returns>Тот же оператор, но оптимизированный</returns>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(Block, nvn, svn, ovn));
        }
        
        /// <summary>
        /// Возвращает все выражения, в которых используется переданная переменная
        /// </summary>
        /// <param name="vn"></param>
        /// <returns></returns>
        public override ExprParser.OptExprWrapper[] FindVarUsages(string vn)
        {
            return new ExprParser.OptExprWrapper[] { CalledBlock.FindVarUsages(vn) };
        }
        
        /// <summary>
        /// Сохраняет оператор в файл
        /// </summary>
        /// <param name="bw">Поток для сохранения в файл</param>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)StmGroup.call_oper);
            bw.Write((byte)3);
            CalledBlock.Save(bw);
        }
        
        /// <summary>
        /// Загружает оператор из файла
        /// </summary>
        /// <param name="br">Поток для загрузки из файла</param>
        /// <param name="sbs">Массив, из которого будут браться ссылки по индексу в файле</param>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            OperCall s = new OperCall();
            s.CalledBlock = StmBlockRef.Load(br, sbs);
            return s;
        }
        
        /// <summary>
        /// Возвращает не выполняем, но компилируемый код
        /// </summary>
        /// <returns>not executable, but compilable code</returns>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The reference is computed before Calc pushes the return block and resolves the
            // target.
            return new Action<ExecutingContext>[] { CalledBlock.GetCalc(), Calc };
        }
        
        /// <summary>
        /// Возвращает строковое представление оператора
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            string res = "";
            
            res = string.Format("Call {0}", CalledBlock);
            
            return res;
        }
        
        protected internal OperCall()
        {
            InitializeFields();
        }
        
        static OperCall()
        {
        }
    }
}
