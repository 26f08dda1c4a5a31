/*
 * Loads each *.dll in a folder through libmcaduser.so, copies that library's error-message table
 * and exposes each function it registered as a TermInfo. The lists functions, errorTables and
 * TermInfoFuncN grow in step, so one index selects a function's name, its native FUNCTIONINFO and
 * its library's messages. NumericEvaluation puts the arguments into fixed slots, calls the native
 * function pointer, then decodes either the error code or the result, and releases what it
 * allocated. LoadLibraries must run before the other methods, since it also sets the log file.
 * FreeLibraries undoes it and invalidates every index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SMath.Math;
using SMath.Math.Numeric;

namespace MathcadEFI
{
    /// <summary>
    /// Loads Mathcad EFI libraries through libmcaduser.so (mcaduser.c) and calls their functions for the plug-in.
    /// </summary>
    public static unsafe class CEFIManager
    {
        /// <summary>
        /// These are the type tags found in returnType and argType. A tag other than these three
        /// leaves its argument slot unset, and for the return type it leaves result unchanged while
        /// the call still returns true.
        /// </summary>
        private const uint COMPLEX_SCALAR = 1;
        private const uint COMPLEX_ARRAY = 2;
        private const uint STRING = 8;
        /// <summary>
        /// This also fixes the call shape: the native function always receives MAX_ARGS argument
        /// pointers plus the result pointer, whatever nArgs is.
        /// </summary>
        private const int MAX_ARGS = 10;

#pragma warning disable CS0649 // the native side fills these

        /// <summary>
        /// Pointers to these structs are handed to and read from native code, so their field order
        /// and types must match the native layout.
        /// </summary>
        private struct COMPLEXSCALAR
        {
            public double real;
            public double imag;
        }

        /// <summary>
        /// hReal and hImag are indexed [column][row]. Either one may be null when that part was not
        /// allocated.
        /// </summary>
        private struct COMPLEXARRAY
        {
            public uint rows;
            public uint cols;
            public double** hReal;
            public double** hImag;
        }

        private struct MCSTRING
        {
            public IntPtr str;
        }

        /// <summary>
        /// This is an inline buffer of MAX_ARGS CULong values, so FUNCTIONINFO holds the array in
        /// place. CULong follows the platform width of C unsigned long.
        /// </summary>
        [InlineArray(MAX_ARGS)]
        private struct ArgTypes
        {
            private CULong element;
        }

        private struct FUNCTIONINFO
        {
            public IntPtr lpstrName;
            public IntPtr lpstrParameters;
            public IntPtr lpstrDescription;
            public IntPtr lpfnMyCFunction;
            public CULong returnType;
            public uint nArgs;
            public ArgTypes argType;
        }
#pragma warning restore CS0649

        [DllImport("libmcaduser.so")]
        private static extern uint MathcadRegisteredFunctions(out FUNCTIONINFO** list);

        [DllImport("libmcaduser.so")]
        private static extern uint MathcadErrorMessageTable(out IntPtr* messages);

        [DllImport("libmcaduser.so")]
        private static extern void MathcadClearRegistry();

        [DllImport("libmcaduser.so")]
        private static extern int MathcadArrayAllocate(COMPLEXARRAY* a, uint rows, uint cols, int allocateReal, int allocateImag);

        [DllImport("libmcaduser.so")]
        private static extern void MathcadArrayFree(COMPLEXARRAY* a);

        /// <summary>
        /// The tests read this list by reflection, and its index is the one NumericEvaluation
        /// takes.
        /// </summary>
        public static List<TermInfo> TermInfoFuncN = new List<TermInfo>();

        /// <summary>
        /// libraries holds one handle per file that loaded, kept for FreeLibraries. Entry i of
        /// functions and errorTables belongs to entry i of TermInfoFuncN.
        /// </summary>
        private static List<IntPtr> libraries = new List<IntPtr>();
        private static List<IntPtr> functions = new List<IntPtr>();
        private static List<string[]> errorTables = new List<string[]>();
        private static string logFile;

        /// <summary>
        /// Appends one line: date, time, [level], text. Callers pass "INFO " with a trailing space
        /// so it is as wide as "ERROR".
        /// </summary>
        private static void Log(string level, string text)
        {
            File.AppendAllText(
                logFile,
                string.Format(
                    "{0} {1} [{2}] {3}{4}",
                    DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(),
                    level,
                    text,
                    Environment.NewLine),
                Encoding.UTF8);
        }

        /// <summary>
        /// Only files directly in the folder are tried. A file that fails to load is logged and
        /// skipped, and the remaining files are still loaded.
        /// </summary>
        public static void LoadLibraries(string folder)
        {
            logFile = Path.Combine(folder, "efi.txt");
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                // The registry is cleared before each file, so the error table and functions read
                // after the load are taken for that file alone.
                MathcadClearRegistry();
                IntPtr library;
                if (!NativeLibrary.TryLoad(file, out library))
                {
                    Log("ERROR", "Skipped " + file + ": not a library");
                    continue;
                }
                libraries.Add(library);
                Log("INFO ", "Loaded " + file);

                IntPtr* messages;
                // The messages are copied into managed strings at once, and every function of this
                // file shares this one array.
                string[] errors = new string[MathcadErrorMessageTable(out messages)];
                for (int i = 0; i < errors.Length; i++)
                {
                    errors[i] = Marshal.PtrToStringAnsi(messages[i]);
                }
                FUNCTIONINFO** list;
                uint count = MathcadRegisteredFunctions(out list);
                for (int i = 0; i < count; i++)
                {
                    // Only the pointer is kept, not a copy, so this FUNCTIONINFO must stay valid
                    // until FreeLibraries.
                    FUNCTIONINFO* info = list[i];
                    TermInfo fn = new TermInfo(
                        Marshal.PtrToStringAnsi(info->lpstrName),
                        TermType.Function,
                        (int)info->nArgs,
                        Marshal.PtrToStringAnsi(info->lpstrDescription));
                    functions.Add((IntPtr)info);
                    errorTables.Add(errors);
                    TermInfoFuncN.Add(fn);
                    Log("INFO ", string.Format("Function {0}({1}) - {2}", fn.Text, info->nArgs, fn.Description));
                }
            }
        }

        /// <summary>
        /// Clears the native registry before unloading, then empties all four lists, so any index
        /// handed out earlier is no longer valid.
        /// </summary>
        public static void FreeLibraries()
        {
            MathcadClearRegistry();
            foreach (IntPtr library in libraries)
            {
                NativeLibrary.Free(library);
            }
            libraries.Clear();
            functions.Clear();
            errorTables.Clear();
            TermInfoFuncN.Clear();
        }

        /// <summary>
        /// index selects the native function and its message table, while value only supplies the
        /// name for the log. args needs at least nArgs entries, and each entry must have the field
        /// its argType reads filled (Value, Matrix or Text). Returns false on a nonzero native
        /// code; otherwise it returns true with result built according to returnType.
        /// </summary>
        public static bool NumericEvaluation(int index, Term value, TNumber[] args, ref TNumber result)
        {
            FUNCTIONINFO* info = (FUNCTIONINFO*)functions[index];
            // Slot 0 is the result, then one per argument; each is large enough for any of the three types.
            COMPLEXARRAY* slots = stackalloc COMPLEXARRAY[MAX_ARGS + 1];
            try
            {
                for (int i = 0; i < info->nArgs; i++)
                {
                    // Argument i goes to slot i + 1 because slot 0 holds the result.
                    void* arg = slots + i + 1;
                    switch (info->argType[i].Value)
                    {
                        case COMPLEX_SCALAR:
                            ((COMPLEXSCALAR*)arg)->real = args[i].Value.Real;
                            ((COMPLEXSCALAR*)arg)->imag = args[i].Value.Imaginary;
                            break;
                        case COMPLEX_ARRAY:
                            ToArray(args[i].Matrix, (COMPLEXARRAY*)arg);
                            break;
                        case STRING:
                            ((MCSTRING*)arg)->str = Marshal.StringToHGlobalAnsi(args[i].Text);
                            break;
                    }
                }
                // The function is always called with eleven pointers, result first. Under cdecl
                // the caller removes the arguments, so a function that declares fewer of them
                // ignores the rest.
                var function = (delegate* unmanaged[Cdecl]<void*, void*, void*, void*, void*, void*, void*, void*, void*, void*, void*, CLong>)info->lpfnMyCFunction;
                long code = function(slots, slots + 1, slots + 2, slots + 3, slots + 4, slots + 5, slots + 6, slots + 7, slots + 8, slots + 9, slots + 10).Value;
                if (code != 0)
                {
                    // The low 16 bits hold the error number and the next 16 bits the argument it
                    // concerns. For example, code 0x10001 is error 1 on argument 1 and is logged
                    // with table entry 0. An error number outside the table logs an empty message.
                    int error = (int)(code & 0xFFFF);
                    Log("ERROR", string.Format(
                        "{0}: {1} (error {2}, argument {3})",
                        value.Text, errorTables[index].ElementAtOrDefault(error - 1), error, (code >> 16) & 0xFFFF));
                    return false;
                }
                switch (info->returnType.Value)
                {
                    case COMPLEX_SCALAR:
                        result = new TNumber { Value = new Complex(((COMPLEXSCALAR*)slots)->real, ((COMPLEXSCALAR*)slots)->imag) };
                        break;
                    // The native function filled this array, so it is freed here once FromArray
                    // has copied it.
                    case COMPLEX_ARRAY:
                        result = new TNumber { Matrix = FromArray(slots) };
                        MathcadArrayFree(slots);
                        break;
                    case STRING:
                        result = new TNumber { Text = Marshal.PtrToStringAnsi(((MCSTRING*)slots)->str) };
                        break;
                }
                return true;
            }
            finally
            {
                // This runs after success, failure or an exception, and frees each argument array
                // and string according to its declared type.
                for (int i = 0; i < info->nArgs; i++)
                {
                    if (info->argType[i].Value == COMPLEX_ARRAY)
                    {
                        MathcadArrayFree(slots + i + 1);
                    }
                    else if (info->argType[i].Value == STRING)
                    {
                        Marshal.FreeHGlobal(((MCSTRING*)(slots + i + 1))->str);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a [row, column] matrix into column-major native storage. The imaginary part is
        /// allocated only if some element has one. The real part is allocated unless the matrix is
        /// purely imaginary, so at least one part always exists. For example, {{i, 2i}} gives imag
        /// true and real false, so only hImag is allocated; an all-zero matrix gets only hReal.
        /// </summary>
        private static void ToArray(Complex[,] matrix, COMPLEXARRAY* a)
        {
            bool imag = matrix.Cast<Complex>().Any(z => z.Imaginary != 0);
            bool real = !imag || matrix.Cast<Complex>().Any(z => z.Real != 0);
            // A return value of zero means the allocation failed.
            if (MathcadArrayAllocate(a, (uint)matrix.GetLength(0), (uint)matrix.GetLength(1), real ? 1 : 0, imag ? 1 : 0) == 0)
            {
                throw new OutOfMemoryException();
            }
            for (int c = 0; c < a->cols; c++)
            {
                for (int r = 0; r < a->rows; r++)
                {
                    if (real)
                    {
                        a->hReal[c][r] = matrix[r, c].Real;
                    }
                    if (imag)
                    {
                        a->hImag[c][r] = matrix[r, c].Imaginary;
                    }
                }
            }
        }

        /// <summary>
        /// A part whose pointer is null reads as zeros, so an array sent with only hImag comes back
        /// with zero real parts.
        /// </summary>
        private static Complex[,] FromArray(COMPLEXARRAY* a)
        {
            Complex[,] matrix = new Complex[a->rows, a->cols];
            for (int c = 0; c < a->cols; c++)
            {
                for (int r = 0; r < a->rows; r++)
                {
                    matrix[r, c] = new Complex(
                        a->hReal == null ? 0 : a->hReal[c][r],
                        a->hImag == null ? 0 : a->hImag[c][r]);
                }
            }
            return matrix;
        }
    }
}
