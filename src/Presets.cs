/*
 * Defines the data passed between printing steps, such as paper sizes, page jobs and results, and
 * stores named printer settings as raw byte blobs, one file per preset in a folder per printer.
 * Printer and preset names are made file-name-safe before use. A printer's active preset is the
 * one whose name Config holds under that printer's key. Reads swallow errors and return empty or
 * null, while Save lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelbeTia
{
    /// <summary>
    /// Custom sizes leave out the bracketed Id prefix; width and height are formatted through
    /// Printing.Mm.
    /// </summary>
    internal class Paper { public string Name; public int Id; public double W, H; public bool Custom; public string Desc() { return (Custom ? "" : "[" + Id + "] ") + Name + " (" + Printing.Mm(W) + " x " + Printing.Mm(H) + " mm)"; } }
    internal class PrintPage { public int Index; public int Copies; public byte[] Data; }
    internal class PrintJob
    {
        public string Id, Error;
        public double W, H;
        public int Total;
        public string Drv = "";
        public string PrinterHint = "";
        public readonly List<PrintPage> Pages = new List<PrintPage>();
    }

    internal class PrintResult
    {
        public bool Ok;
        public string Error;
        public string Paper, Detail;
        public int Sheets;
    }

    internal class Preset { public string Name; public byte[] Dm; }

    internal static class Presets
    {
        private const string Ext = ".devmode";

        /// <summary>
        /// Trims, then replaces each invalid file-name character and '=' with '_'; removing '='
        /// lets the result sit inside a Config key without breaking its key=value lines. Null
        /// becomes an empty string.
        /// </summary>
        public static string Safe(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Trim())
                sb.Append(Path.GetInvalidFileNameChars().Contains(c) || c == '=' ? '_' : c);
            return sb.ToString();
        }

        public static string CleanName(string s)
        {
            // Trailing dots are dropped and the result is capped at 40 characters, trimmed again
            // after the cut; e.g. "Glossy 10x15." becomes "Glossy 10x15".
            string n = Safe(s).Trim().TrimEnd('.');
            return n.Length <= 40 ? n : n.Substring(0, 40).Trim();
        }

        private static string Dir(string printer) { return Path.Combine(App.DataDir, "configuracoes", Safe(printer)); }

        private static string FileOf(string printer, string name)
        {
            return Path.Combine(Dir(printer), CleanName(name) + Ext);
        }

        public static string ConfigKey(string printer) { return "config." + Safe(printer); }

        public static List<string> Names(string printer)
        {
            try
            {
                string dir = Dir(printer);
                if (!Directory.Exists(dir)) return new List<string>();
                return Directory.GetFiles(dir, "*" + Ext)
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch { return new List<string>(); }
        }

        public static Preset Load(string printer, string name)
        {
            if (string.IsNullOrEmpty(printer) || string.IsNullOrEmpty(name)) return null;
            try
            {
                string f = FileOf(printer, name);
                return File.Exists(f) ? new Preset { Name = CleanName(name), Dm = File.ReadAllBytes(f) } : null;
            }
            catch { return null; }
        }

        public static void Save(string printer, string name, byte[] dm)
        {
            Directory.CreateDirectory(Dir(printer));
            // Writes to a side file first and only then swaps it in, so a failed write leaves any
            // existing preset untouched.
            string f = FileOf(printer, name), n = f + ".novo";
            File.WriteAllBytes(n, dm);
            if (File.Exists(f)) File.Delete(f);
            File.Move(n, f);
        }

        public static void Delete(string printer, string name)
        {
            try { File.Delete(FileOf(printer, name)); } catch { }
        }

        public static Preset Active(Config cfg, string printer)
        {
            if (string.IsNullOrEmpty(printer)) return null;
            // An unset key yields an empty name, for which Load returns null.
            return Load(printer, cfg.Get(ConfigKey(printer), ""));
        }
    }

    internal class PrintException : Exception { public readonly string Detail; public PrintException(string msg, string detail) : base(msg) { Detail = detail; } }
}
