// Does SMath Studio's part: loads the plug-in, asks it to compute one function, prints its log.
// Usage: Example FUNCTION NUMBER...
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using MathcadEFIPlugin;
using SMath.Math;
using SMath.Math.Numeric;

// Initializes the plug-in and prints each function it reports. It then builds a call from the
// command line: the first argument names the function and the rest become complex numbers with
// zero imaginary part. NumericEvaluation runs only if ExpressionEvaluation accepts the term.
Plugin plugin = new Plugin();
plugin.Initialize();
foreach (TermInfo fn in plugin.GetTermsHandled(null))
{
    Console.WriteLine("{0}({1}) - {2}", fn.Text, ((Term)fn).ArgsCount, fn.Description);
}

TNumber[] numbers = args.Skip(1).Select(a => new TNumber { Value = new Complex(double.Parse(a), 0) }).ToArray();
Term function = new Term(args[0], TermType.Function, numbers.Length);
Store context = new Store();
Term[] terms = null;
TNumber result = null;
if (plugin.ExpressionEvaluation(function, new Term[numbers.Length][], ref context, ref terms)
    && plugin.NumericEvaluation(function, numbers, ref result))
{
    Console.WriteLine("{0} = {1}", args[0], result.Value);
}
else
{
    Console.WriteLine("{0}({1}) is not handled by the plug-in", args[0], numbers.Length);
}

// The log is read before Dispose because Dispose deletes it, as the tests check.
Console.Write(File.ReadAllText(Plugin.LogFile));
plugin.Dispose();
