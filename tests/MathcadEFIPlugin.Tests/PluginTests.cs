/*
 * These are xUnit tests of Plugin and, through reflection, of the CEFIManager loaded from
 * mcaduser.dll. PluginTests checks two things. First, that Initialize in a 64-bit process loads
 * nothing and Dispose deletes the log. Second, that Unzip creates folders and files without
 * overwriting existing ones. EfiLibraryTests performs by hand the load that Initialize skips,
 * using whatever libraries sit in Plugin.UserEfiDirectory. It then checks the listing, matching by
 * name and argument count, scalar, array and string calls, and error logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Reflection;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

// The tests share the plug-in's folder, its log and mcaduser's statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MathcadEFIPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void InitializeRefusesThis64BitProcessAndLoadsNothing()
        {
            Plugin plugin = new Plugin();
            plugin.Initialize();
            string log = File.ReadAllText(Plugin.LogFile);
            Assert.Contains("Is64Bit() = True", log);
            Assert.Contains("64bit platform not supported.", log);
            Assert.Contains("0 functions loaded", log);
            Assert.Empty(plugin.GetTermsHandled(null));
            Assert.Equal("SMath Studio", plugin.Dependences[0].Title);
            Assert.Equal(new Version(0, 98), plugin.Dependences[0].Version);

            Term recip = new Term("recip", TermType.Function, 1);
            Store context = null;
            Term[] terms = null;
            TNumber result = null;
            Assert.False(plugin.ExpressionEvaluation(recip, new Term[1][], ref context, ref terms));
            Assert.False(plugin.NumericEvaluation(recip, new[] { new TNumber { Value = 4 } }, ref result));
            plugin.Dispose();
            // Dispose deletes the log file.
            Assert.False(File.Exists(Plugin.LogFile));
        }

        [Fact]
        public void UnzipUnpacksFoldersAndFilesAndKeepsThoseAlreadyThere()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "kept.txt"), "old");
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("dir/");
                foreach (string name in new[] { "dir/a.txt", "kept.txt" })
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("new " + name);
                    }
                }
            }
            // The archive was disposed before ToArray so that it is fully written.
            // MemoryStream.ToArray still works after the stream is closed.
            Plugin.Unzip(zip.ToArray(), folder);
            Assert.Equal("new dir/a.txt", File.ReadAllText(Path.Combine(folder, "dir", "a.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "kept.txt")));
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Behind the 64-bit check: loads the sample EFI library the way Initialize does after it.
    /// </summary>
    public class EfiLibraryTests : IDisposable
    {
        private readonly Plugin plugin = new Plugin();
        private readonly List<TermInfo> loaded;
        /// <summary>
        /// This is the log that LoadLibraries writes in the folder it loads, not Plugin.LogFile.
        /// </summary>
        private readonly string efiLog = Path.Combine(Plugin.UserEfiDirectory, "efi.txt");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test initializes a fresh plug-in and
        /// loads again. notes.dll is written first so that LoadLibraries meets a file that is not a
        /// library.
        /// </summary>
        public EfiLibraryTests()
        {
            File.WriteAllText(Path.Combine(Plugin.UserEfiDirectory, "notes.dll"), "not a library");
            plugin.Initialize();
            // As Plugin does: a reference to mcaduser would be another copy with its own statics.
            Type manager = Assembly.LoadFile(Path.Combine(Plugin.AssemblyDirectory, "mcaduser.dll")).GetType("MathcadEFI.CEFIManager");
            manager.GetMethod("LoadLibraries").Invoke(null, new object[] { Plugin.UserEfiDirectory });
            loaded = (List<TermInfo>)manager.GetField("TermInfoFuncN").GetValue(null);
            // Plugin's private field is set to the manager's own list object. GetTermsHandled and
            // the evaluations then see what LoadLibraries filled, and FreeLibraries emptying that
            // list shows in loaded.
            typeof(Plugin).GetField("functions", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, loaded);
        }

        public void Dispose()
        {
            plugin.Dispose();
        }

        /// <summary>
        /// Asserts that the one-argument call succeeds and returns its result.
        /// </summary>
        private TNumber Compute(string name, TNumber arg)
        {
            TNumber result = null;
            Assert.True(plugin.NumericEvaluation(new Term(name, TermType.Function, 1), new[] { arg }, ref result));
            return result;
        }

        [Fact]
        public void LoadsTheLibraryAndSkipsAFileThatIsNotOne()
        {
            Assert.Equal(
                new[] { "recip(1) - 1/z", "transpose(1) - M transposed", "reverse(1) - s reversed" },
                plugin.GetTermsHandled(null).Select(fn => string.Format("{0}({1}) - {2}", fn.Text, ((Term)fn).ArgsCount, fn.Description)));
            Assert.Contains("Skipped " + Path.Combine(Plugin.UserEfiDirectory, "notes.dll"), File.ReadAllText(efiLog));

            Store context = null;
            Term[] terms = null;
            Assert.True(plugin.ExpressionEvaluation(new Term("recip", TermType.Function, 1), new Term[1][], ref context, ref terms));
            // The same name with two arguments is rejected, so matching uses the argument count
            // too.
            Assert.False(plugin.ExpressionEvaluation(new Term("recip", TermType.Function, 2), new Term[2][], ref context, ref terms));

            plugin.Dispose();
            Assert.Empty(loaded);
            Assert.False(File.Exists(efiLog));
        }

        [Fact]
        public void ComputesScalarArrayAndStringFunctions()
        {
            // 1 / (2i) = -0.5i.
            Assert.Equal(new Complex(0, -0.5), Compute("recip", new TNumber { Value = new Complex(0, 2) }).Value);
            Complex[,] transposed = Compute("transpose", new TNumber { Matrix = new Complex[,] { { 1, new Complex(0, 2), 3 }, { 4, 5, 6 } } }).Matrix;
            // 2×3 goes in and 3×2 comes out, so element [0, 1] = 2i moves to [1, 0].
            Assert.Equal(new Complex[,] { { 1, 4 }, { new Complex(0, 2), 5 }, { 3, 6 } }, transposed);
            // A purely imaginary matrix travels without its real part.
            Complex[,] imaginary = { { new Complex(0, 1), new Complex(0, 2) } };
            Assert.Equal(new Complex[,] { { new Complex(0, 1) }, { new Complex(0, 2) } }, Compute("transpose", new TNumber { Matrix = imaginary }).Matrix);
            Assert.Equal("cba", Compute("reverse", new TNumber { Text = "abc" }).Text);
        }

        [Fact]
        public void AnErrorCodeFailsTheEvaluationAndLogsTheLibrarysMessage()
        {
            TNumber result = null;
            // Zero makes recip return a nonzero code. The log line shows it split into error 1 and
            // argument 1, with message table entry 0 as the text.
            Assert.False(plugin.NumericEvaluation(new Term("recip", TermType.Function, 1), new[] { new TNumber { Value = 0 } }, ref result));
            Assert.Contains("recip: can't divide by zero (error 1, argument 1)", File.ReadAllText(efiLog));
        }
    }
}
