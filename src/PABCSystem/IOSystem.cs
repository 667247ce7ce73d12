/*
 * Declares the I/O operations a provider supplies: peek returning an int, read_symbol returning a
 * char, a read overload per primitive type that fills its ref argument, readln, write for any
 * object or a raw pointer in unsafe code, and writeln.
 */
using ScriptExecutor;
using static PABCSystem.PABCSystem;

namespace PABCSystem
{
    public interface IOSystem
    {
        int peek();
        char read_symbol();
        void read(ref int x);
        void read(ref double x);
        void read(ref char x);
        void read(ref string x);
        void read(ref byte x);
        void read(ref sbyte x);
        void read(ref short x);
        void read(ref ushort x);
        void read(ref uint x);
        void read(ref long x);
        void read(ref ulong x);
        void read(ref float x);
        void read(ref bool x);
        void readln();
        void write(object obj);
        unsafe void write(void* p);
        void writeln();
    }
}
