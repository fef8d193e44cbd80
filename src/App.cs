/*
 * Sets up the per-user data folder, keeps a size-capped log there, reads a small key=value
 * settings file, and unpacks embedded libraries into a folder named by version and CPU
 * architecture. ExtractBinaries must run before Extract or Resolve is used, because only it
 * assigns BinDir, which both build their paths from. Config loads its settings once into a
 * dictionary and rewrites the whole file on every Set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VelbeTia
{
    internal static class App
    {
        public const string Version = "1.1.1";
        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeTia");
        /// <summary>
        /// Null until ExtractBinaries assigns it, so every path built from it depends on that call
        /// coming first.
        /// </summary>
        public static string BinDir;
        private static readonly object logLock = new object();

        public static void Log(string msg)
        {
            // Any failure, such as a missing data folder, is swallowed, so a log call never throws
            // into its caller.
            try
            {
                lock (logLock)
                {
                    string file = Path.Combine(DataDir, "registro.txt");
                    var fi = new FileInfo(file);
                    // Once the log passes 2 MiB (2,097,152 bytes), it replaces the single backup
                    // file, so at most the current log plus one old log are kept.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                    {
                        if (File.Exists(file + ".antigo")) File.Delete(file + ".antigo");
                        File.Move(file, file + ".antigo");
                    }
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static string Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        private static void Extract(string res, string file)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
            {
                if (s == null) throw new Exception("recurso ausente: " + res);
                string dst = Path.Combine(BinDir, file);
                // An existing file of the same byte length is kept as it is; only the length is
                // compared, not the content.
                if (File.Exists(dst) && new FileInfo(dst).Length == s.Length) return;
                using (var f = File.Create(dst)) s.CopyTo(f);
            }
        }

        private static string Arch()
        {
            // ARM64 is read from the environment variable; otherwise the process bitness picks x64
            // or x86, which matches the loader resource suffix used in ExtractBinaries.
            string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            if (a == "ARM64") return "arm64";
            return Environment.Is64BitProcess ? "x64" : "x86";
        }

        public static void ExtractBinaries()
        {
            // Keeping version and architecture in the path separates extractions from different
            // builds, e.g. bin\1.1.1-x64.
            BinDir = Path.Combine(DataDir, "bin", Version + "-" + Arch());
            Directory.CreateDirectory(BinDir);
            Extract("LP.Core.dll", "Microsoft.Web.WebView2.Core.dll");
            Extract("LP.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll");
            Extract("LP.Loader." + Arch() + ".dll", "WebView2Loader.dll");
        }

        /// <summary>
        /// Has the ResolveEventHandler shape and supplies only the two WebView2 managed assemblies
        /// from BinDir; returning null leaves any other name to the runtime.
        /// </summary>
        public static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string n = new AssemblyName(e.Name).Name;
            if (n == "Microsoft.Web.WebView2.Core" || n == "Microsoft.Web.WebView2.WinForms")
                return Assembly.LoadFrom(Path.Combine(BinDir, n + ".dll"));
            return null;
        }

        public static void OpenExternal(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log("não abriu " + url + ": " + e.Message); }
        }
    }

    internal class Config
    {
        private readonly string path = Path.Combine(App.DataDir, "config.txt");
        private readonly Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Config Load()
        {
            var c = new Config();
            try
            {
                foreach (var ln in File.ReadAllLines(c.path, Encoding.UTF8))
                {
                    int i = ln.IndexOf('=');
                    // Splits at the first '=', so values may contain '='; lines without '=' or
                    // starting with it are skipped, and a later duplicate key overwrites an
                    // earlier one. Example: " zoom = 1.2 " gives key "zoom" and value "1.2".
                    if (i > 0) c.v[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// A stored empty value counts as absent, so def is returned for it too.
        /// </summary>
        public string Get(string k, string def) { string s; return (v.TryGetValue(k, out s) && s.Length > 0) ? s : def; }

        public void Set(string k, string val)
        {
            // Null or empty removes the key, then the whole dictionary is written back; a write
            // error is only logged, so memory and disk can differ afterwards.
            if (string.IsNullOrEmpty(val)) v.Remove(k); else v[k] = val;
            try { File.WriteAllLines(path, v.Select(kv => kv.Key + "=" + kv.Value).ToArray(), Encoding.UTF8); }
            catch (Exception e) { App.Log("config: " + e.Message); }
        }
    }
}
