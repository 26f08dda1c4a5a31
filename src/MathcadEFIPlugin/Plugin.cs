/*
 * Exposes functions from native user EFI libraries to SMath Studio as SMath functions. Initialize
 * unpacks an embedded archive next to the plug-in assembly. If the userefi folder already holds
 * DLLs, it loads mcaduser.dll and uses reflection to have its CEFIManager type load those
 * libraries and publish a list of TermInfo entries. That list, kept in the functions field, is
 * what GetTermsHandled reports and what both evaluation methods search by name and argument count,
 * so Initialize must run before any of them. NumericEvaluation passes a match on to CEFIManager by
 * its list index. Dispose asks the manager to free the libraries, then deletes efi.txt and the log
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Permissions;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Manager;
using MathcadEFIPlugin.Properties;

namespace MathcadEFIPlugin
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginMathNumericEvaluation, IPluginHandleEvaluation
    {
        /// <summary>
        /// Null until Initialize runs, which sets it to an empty list and replaces it with the
        /// manager's list only when libraries load. Entry positions are the indexes
        /// NumericEvaluation hands to CEFIManager, so the order must stay as the manager produced
        /// it.
        /// </summary>
        private List<TermInfo> functions;
        /// <summary>
        /// Assigned in Initialize, so Dependences returns null if it is read earlier.
        /// </summary>
        private AssemblyInfo[] dependences;

        /// <summary>
        /// This method returns a resume of all terms that are handle by the plug-in,
        /// call the method to add them to the SMath Studio internal tables.
        /// </summary>
        /// <param name="sessionProfile">Contain the SMAth Studio profile (for compatibility with old plug-ins).</param>
        /// <returns>A list of Term to be added into SMath Studio tables.</returns>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            // Each entry is logged with its name, argument count and description, tagged with the
            // Initialize label.
            TermInfo[] result = functions.ToArray();
            foreach (TermInfo fn in result)
            {
                LogInfo(
                    string.Format(
                        "[Plugin.Initialize()] {0}({1}) - {2}",
                        fn.Text, ((Term)fn).ArgsCount, fn.Description));
            }
            return result;
        }

        #region IPlugin Members ... the code that your must write/edit for any plug-in

        /// <summary>
        /// Returns a collection of dll that this plug-in requires.
        /// </summary>
        public AssemblyInfo[] Dependences
        {
            get
            {
                return dependences;
            }
        }

        /// <summary>
        /// Folder of the plug-in assembly, taken from its CodeBase URI converted to a local path.
        /// The userefi folder, mcaduser.dll and log.txt paths are all built from it.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                return Path.GetDirectoryName(codeBase);
            }
        }

        /// <summary>
        /// Falls back to the assembly file name without extension when the title attribute is
        /// missing or empty.
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string UserEfiDirectory
        {
            get
            {
                // The appended separator makes the result end in a directory separator, such as a
                // trailing backslash on Windows.
                return Path.Combine(AssemblyDirectory, "userefi" + Path.DirectorySeparatorChar);
            }
        }

        public static string LogFile
        {
            get
            {
                return Path.Combine(AssemblyDirectory, "log.txt");
            }
        }

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this reports the process
        /// bitness rather than the operating system's.
        /// </summary>
        private static bool Is64Bit
        {
            get
            {
                return System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) == 8;
            }
        }

        /// <summary>
        /// Uses a code access security demand for write access to the path. Any exception from the
        /// demand counts as not writable, so the logging methods return quietly instead of
        /// throwing.
        /// </summary>
        private static bool CanWrite(string path)
        {
            FileIOPermission p = new FileIOPermission (FileIOPermissionAccess.Write, path);
            try
            {
                p.Demand();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each call opens the file, appends one UTF-8 line of short date, long time, level tag and
        /// text, and closes it again.
        /// </summary>
        public static void LogInfo(string text)
        {
            if (!CanWrite(LogFile))
            {
                return;
            }
            File.AppendAllText(
                LogFile,
                string.Format(
                    "{0} {1} [INFO ] {2}{3}",
                    DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(),
                    text,
                    Environment.NewLine),
                Encoding.UTF8);

        }
        /// <summary>
        /// Same line format as LogInfo; the ERROR tag has the same width as the padded INFO tag, so
        /// columns stay aligned.
        /// </summary>
        public static void LogError(string text)
        {
            if (!CanWrite(LogFile))
            {
                return;
            }
            File.AppendAllText(
                LogFile,
                string.Format(
                    "{0} {1} [ERROR] {2}{3}",
                    DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString(),
                    text,
                    Environment.NewLine),
                Encoding.UTF8);
        }

        /// <summary>
        /// Extracts a zip archive held in memory into DestPath. SharpZipLib is loaded from an
        /// embedded resource and driven entirely through reflection, so the plug-in needs no
        /// compile-time reference to it.
        /// </summary>
        public static void Unzip(byte[] ByteArray, string DestPath)
        {
            Assembly a = Assembly.Load(Resources.SharpZipLib);
            Type zipInputStreamType = a.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
            Type zipEntryType = a.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");

            // Selects the parameterless overload, which returns null once no entries remain; that
            // null ends the loop below.
            MethodInfo methodGetNextEntry = zipInputStreamType.GetMethod("GetNextEntry", new Type[] { });

            //instantiate Params
            object zipStream = Activator.CreateInstance(zipInputStreamType, new object[] { new MemoryStream(ByteArray) });
            object zipEntry;

            // This is just to retrieve the 'IsFile' property
            PropertyInfo isFileProperty = zipEntryType.GetProperty("IsFile");
            PropertyInfo isDirectoryProperty = zipEntryType.GetProperty("IsDirectory");
            PropertyInfo nameProperty = zipEntryType.GetProperty("Name");

            while (true) // here we go!
            {
                zipEntry = methodGetNextEntry.Invoke(zipStream, null);
                if (zipEntry == null)
                    break;

                bool isFile = (Boolean)isFileProperty.GetValue(zipEntry, null);
                bool isDirectory = (Boolean)isDirectoryProperty.GetValue(zipEntry, null);
                String entryFileName = (String)nameProperty.GetValue(zipEntry, null);

                // Entries with no name are skipped. Other names are joined onto DestPath, missing
                // directories are created, and files are written only when no file of that name
                // exists, so files already on disk are left as they are.
                if (!String.IsNullOrEmpty(entryFileName))
                {
                    entryFileName = System.IO.Path.Combine(DestPath, entryFileName);

                    // A failure on one entry is swallowed and extraction continues with the next
                    // entry.
                    try
                    {
                        if (isDirectory)
                        {
                            if (!Directory.Exists(entryFileName))
                            (new DirectoryInfo(entryFileName)).Create();
                        }
                        else if (isFile)
                        {
                            if (!File.Exists(entryFileName))
                            {
                                int size = 2048;
                                byte[] bdata = new byte[2048];
                                FileStream streamWriter = File.Create(entryFileName);

                                do
                                {
                                    // Copies the current entry in chunks of up to 2048 bytes until
                                    // Read returns 0; the last Write, with size 0, writes nothing.
                                    size = (int)zipInputStreamType.InvokeMember("Read", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, zipStream, new object[] { bdata, 0, bdata.Length });
                                    streamWriter.Write(bdata, 0, size);
                                } while (size > 0);

                                streamWriter.Close();
                            }
                        }
                    }
                    catch
                    { 
                    }
                }
            }

            // Close the streams
            zipInputStreamType.InvokeMember("Close", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, zipStream, null);
        }
        
        public void Initialize()
        {
            functions = new List<TermInfo>();

            // The build number counts days and the revision counts two-second units from the base
            // date. For example, Build 100 with Revision 1800 gives 100 days plus 3600 seconds
            // (one hour) after the base.
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime date = new DateTime(2000, 1, 1);
            date = date.AddDays(v.Build);
            date = date.AddSeconds(2 * v.Revision);

            LogInfo(
                string.Format(
                    "[Plugin.Initialize()] {0}, version {1}, {2} {3}",
                    AssemblyTitle,
                    v,
                    date.ToLongDateString(),
                    date.ToLongTimeString()));

            // Declares SMath Studio, version 0.98, as the single dependency.
            dependences = new AssemblyInfo[] { 
                new AssemblyInfo("SMath Studio", new Version(0,98), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")),
            };

            try
            {
                LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);

                // In a 64-bit process this exception skips the unpacking and loading. The catch
                // logs it, and functions stays empty, so the plug-in handles no terms.
                if (Is64Bit)
                {
                    throw new Exception ("64bit platform not supported.");
                }
                // Unpacking comes before the userefi checks, so the folder and any bundled files
                // exist before they are looked for.
                Unzip(Resources.userefi, AssemblyDirectory);

                // A missing folder is created, and a folder with no DLLs is accepted as is. Both
                // cases return early with functions empty and skip the final success log line.
                if (!Directory.Exists(UserEfiDirectory))
                {
                    Directory.CreateDirectory(UserEfiDirectory);
                    return;
                }
                if (Directory.GetFiles(UserEfiDirectory, "*.dll").Length == 0)
                {
                    return;
                }
                // The static LoadLibraries receives the userefi path; afterwards the static
                // TermInfoFuncN field supplies the list that replaces functions. If the type is
                // not found, the list stays empty.
                Assembly a = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll"));
                Type managerType = a.GetType("MathcadEFI.CEFIManager");
                if (managerType != null)
                {
                    managerType.InvokeMember("LoadLibraries", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { UserEfiDirectory });
                    functions = (List<TermInfo>)managerType.GetField("TermInfoFuncN", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField).GetValue(null);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Execution then falls through to the count report, so
                // a failed load still logs a success line with however many functions are present.
                LogError("[Plugin.Initialize()] " + ex.Message);
            }
            LogInfo(string.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", functions.Count));
        }

        public void Dispose()
        {
            try
            {
                Assembly a = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll"));
                Type managerType = a.GetType("MathcadEFI.CEFIManager");
                if (managerType != null)
                {
                    // Releases the native libraries that LoadLibraries brought in; efi.txt is then
                    // removed from the userefi folder.
                    managerType.InvokeMember("FreeLibraries", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                }
                string efiPath= Path.Combine(UserEfiDirectory, "efi.txt");
                if (File.Exists(efiPath))
                {
                    File.Delete(efiPath);
                }
            }
            catch (Exception ex)
            {
                LogError("[Plugin.Initialize()] " + ex.Message);
            }
            // log.txt is deleted last and any error is ignored, so nothing logged in this session,
            // including an error from the block above, remains after Dispose.
            try
            {
                if (File.Exists(LogFile))
                {
                    File.Delete(LogFile);
                }
            }
            catch
            { 
            }
        }

        #endregion

        #region IPluginLowLevelEvaluation Members ... the code that your must write/edit to add low level evaluation capacity.

        /// <summary>
        /// This method must return true if the root is a term defined in this plug-in,
        /// it must return false to allow the plug-in manager to call another registered plug-in.
        /// </summary>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Only function terms are considered; anything else is left to other plug-ins.
            if (root.Type != TermType.Function)
            {
                return false;
            }
            Assembly a = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll"));
            Type managerType = a.GetType("MathcadEFI.CEFIManager");

            // A root matches when a function term built from an entry's name and argument count
            // equals it. Returning true claims the term for this plug-in, while result and context
            // are left unchanged.
            foreach (TermInfo fn in functions)
            {
                Term term = new Term(fn.Text, TermType.Function, ((Term)fn).ArgsCount);
                if (term.Equals(root))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region IPluginMathNumericEvaluation Members ... the code to support numeric evaluation.

        /// <summary>
        /// This method must return true if the root is a term defined in this plug-in,
        /// it must return false to allow the plug-in manager to call another registered plug-in.
        /// </summary>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Same type check and name-plus-argument-count matching as ExpressionEvaluation, but a
            // match here is also evaluated.
            if (value.Type != TermType.Function)
            {
                return false;
            }
            Assembly a = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll"));
            Type managerType = a.GetType("MathcadEFI.CEFIManager");

            for (int i = 0; i < functions.Count; i++)
            {
                Term term = new Term(functions[i].Text, TermType.Function, ((Term)functions[i]).ArgsCount);
                if (term.Equals(value))
                {
                    // The values are packed into an array so the updated result can be read back
                    // from p[3] after the reflective call. If the call throws, result keeps the
                    // value it came in with.
                    object[] p = new object[] { i, value, args, result };
                    bool ok = false;
                    try
                    {
                        ok = (bool)managerType.InvokeMember("NumericEvaluation", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, p);
                        result = (TNumber)p[3];
                    }
                    catch (Exception ex)
                    {
                        // After an exception ok stays false, so the term is reported as not
                        // handled once its name, argument count and message are logged.
                        LogError("[Plugin.NumericEvaluation()] " + string.Format("{0}({1}) {2}", value.Text, value.ArgsCount, ex.Message));
                    }
                    return ok;
                }
            }
            return false;
        }

        #endregion
    }
}
