using System;
using System.Collections.Generic;
using ExprParser;

namespace StmParser
{
    internal static class StmTexts
    {
        /// <summary>
        /// The text under "Stm|" + key in the "#Parsing" locale, formatted with args.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            // Building any of these exceptions throws KeyNotFoundException instead when no loaded
            // locale has the text. The "#Parsing" locale must be loaded before scripts are read or
            // run.
            return string.Format(LocaleData.LocaleData.Translate("Stm|" + key), args);
        }
    }

    /// <summary>
    /// Base of the errors found in a script while reading or running it.
    /// </summary>
    public abstract class StmParsingException : Exception
    {
        /// <summary>
        /// Null when the error is found without a script at hand, as DrctFRefNotConstException
        /// builds it.
        /// </summary>
        public object Sender;
        public Dictionary<string, object> ExtraInfo = new Dictionary<string, object>();

        public StmParsingException(object Sender, string text, params KeyValuePair<string, object>[] d) : base(text)
        {
            this.Sender = Sender;
            // Dictionary.Add throws on a key given twice, so each pair in d needs its own key.
            foreach (var x in d)
                ExtraInfo.Add(x.Key, x.Value);
        }
    }

    public class RefFileNotFound : StmParsingException
    {
        public RefFileNotFound(object source, string fname)
            : base(source, StmTexts.Get("RefFileNotFound", fname), new KeyValuePair<string, object>("fname", fname)) { }
    }

    public class InvalidLabelCharactersException : StmParsingException
    {
        public InvalidLabelCharactersException(StmBlock source, string label, char ch)
            : base(source, StmTexts.Get("InvalidLabelCharacters", label, ch), new KeyValuePair<string, object>("label", label), new KeyValuePair<string, object>("ch", ch)) { }
    }

    public class DuplicateLabelNameException : StmParsingException
    {
        public DuplicateLabelNameException(object source, string label)
            : base(source, StmTexts.Get("DuplicateLabelName", label), new KeyValuePair<string, object>("label", label)) { }
    }

    public class InsufficientOperParamCount : StmParsingException
    {
        /// <summary>
        /// par[0] is used as the operator name, so par must hold at least one element. The text
        /// gets the name, the expected count, the given count and the whole line rejoined with
        /// spaces.
        /// </summary>
        public InsufficientOperParamCount(Script source, int expected, string[] par)
            : base(source, StmTexts.Get("InsufficientOperParamCount", par[0], expected, par.Length, string.Join(" ", par)), new KeyValuePair<string, object>("expected", expected), new KeyValuePair<string, object>("par", par)) { }
    }

    public class InvalidKeyCodeException : StmParsingException
    {
        public InvalidKeyCodeException(Script source, int key)
            : base(source, StmTexts.Get("InvalidKeyCode", key), new KeyValuePair<string, object>("key", key)) { }
    }

    public class InvalidCompNameException : StmParsingException
    {
        public InvalidCompNameException(Script source, string comp)
            : base(source, StmTexts.Get("InvalidCompName", comp), new KeyValuePair<string, object>("comp", comp)) { }
    }

    public class InvalidSleepLengthException : StmParsingException
    {
        public InvalidSleepLengthException(Script source, int length)
            : base(source, StmTexts.Get("InvalidSleepLength", length), new KeyValuePair<string, object>("length", length)) { }
    }

    public class DrctFRefNotConstException : StmParsingException
    {
        /// <summary>
        /// No script is available here, so Sender is null.
        /// </summary>
        public DrctFRefNotConstException(string par, OptExprBase optimized)
            : base(null, StmTexts.Get("DrctFRefNotConst", par, optimized), new KeyValuePair<string, object>("par", par), new KeyValuePair<string, object>("optimized", optimized)) { }
    }

    public class UnknownOperNameException : StmParsingException
    {
        public UnknownOperNameException(Script source, string name)
            : base(source, StmTexts.Get("UnknownOperName", name), new KeyValuePair<string, object>("name", name)) { }
    }

    public class LabelNotFoundException : StmParsingException
    {
        public LabelNotFoundException(Script source, string label)
            : base(source, StmTexts.Get("LabelNotFound", label), new KeyValuePair<string, object>("label", label)) { }
    }

    public class MaxRecursionException : StmParsingException
    {
        public MaxRecursionException(Script source, int max)
            : base(source, StmTexts.Get("MaxRecursion", max), new KeyValuePair<string, object>("max", max)) { }
    }

    /// <summary>
    /// The load errors below have no sender; they carry only the unexpected byte or id, read from a
    /// saved file.
    /// </summary>
    public class InvalidStmTException : LoadException
    {
        public InvalidStmTException(byte t)
            : base(StmTexts.Get("InvalidStmT", t), new KeyValuePair<string, object>("t", t)) { }
    }

    public class InvalidStmBlIdException : LoadException
    {
        /// <summary>
        /// id is the one read and count the number of blocks it had to fall within.
        /// </summary>
        public InvalidStmBlIdException(int id, int count)
            : base(StmTexts.Get("InvalidStmBlId", id, count), new KeyValuePair<string, object>("id", id), new KeyValuePair<string, object>("count", count)) { }
    }

    public class InvalidBlRefTException : LoadException
    {
        public InvalidBlRefTException(byte t)
            : base(StmTexts.Get("InvalidBlRefT", t), new KeyValuePair<string, object>("t", t)) { }
    }

    public class InvalidComprTException : LoadException
    {
        public InvalidComprTException(byte t)
            : base(StmTexts.Get("InvalidComprT", t), new KeyValuePair<string, object>("t", t)) { }
    }

    public class InvalidOperTException : LoadException
    {
        /// <summary>
        /// group picks the operator family and t the operator within it, both as read.
        /// </summary>
        public InvalidOperTException(byte group, byte t)
            : base(StmTexts.Get("InvalidOperT", group, t), new KeyValuePair<string, object>("group", group), new KeyValuePair<string, object>("t", t)) { }
    }

    public class InvalidInputValueTException : LoadException
    {
        public InvalidInputValueTException(byte t)
            : base(StmTexts.Get("InvalidInputValueT", t), new KeyValuePair<string, object>("t", t)) { }
    }
}
