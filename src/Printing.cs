/*
 * Prints a job's page images straight to the Windows spooler, after picking a paper size and
 * building the printer settings the driver gets. Those settings are kept as a raw DEVMODE byte
 * array and read or written at fixed byte offsets. Print lists the printer's papers and picks one
 * with Choose. It starts from a saved preset or the queue default, forces paper, orientation and
 * copies, and has the driver merge them. It then checks the sheet size the device context reports
 * against the job before drawing any page. Each call that needs a printer handle opens it and
 * closes it in its own finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Linq;

namespace VelbeTia {
    static class Printing {
        /// <summary>
        /// Largest difference in mm on either side that Choose accepts, unless the paper's name
        /// matches the driver hint (and the job is not roll paper), which allows 6 mm.
        /// </summary>
        const double Tol = 1.6;

        // ---------------- impressão (spooler do Windows) -------------------

        // ----------------------------------------------------- DEVMODE  (winspool.drv)

        const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8;
        const int IDOK = 1;

        /// <summary>
        /// Bits of the DEVMODE dmFields word. The driver only honours a field whose bit is set
        /// here.
        /// </summary>
        const int DM_ORIENTATION = 0x0001, DM_PAPERSIZE = 0x0002, DM_PAPERLENGTH = 0x0004;
        const int DM_PAPERWIDTH = 0x0008, DM_COPIES = 0x0100, DM_PRINTQUALITY = 0x0400;
        const int DM_COLOR = 0x0800, DM_FORMNAME = 0x10000, DM_MEDIATYPE = 0x02000000;
        const int DC_MEDIATYPENAMES = 34, DC_MEDIATYPES = 35;

        /// <summary>
        /// Byte offsets of the fields within the Unicode DEVMODE, used with I16/I32 and Marshal
        /// reads and writes on the raw buffer.
        /// </summary>
        const int OFS_SIZE = 68, OFS_EXTRA = 70, OFS_FIELDS = 72, OFS_ORIENT = 76;
        const int OFS_PAPER = 78, OFS_LENGTH = 80, OFS_WIDTH = 82, OFS_COPIES = 86;
        const int OFS_QUALITY = 90, OFS_COLOR = 92, OFS_FORM = 102, OFS_MEDIA = 196;
        /// <summary>
        /// Size of the public DEVMODE part. Every offset read here ends before it, so a shorter
        /// buffer is rejected before any field is read.
        /// </summary>
        const int DEVMODE_PUBLIC = 220;

        /// <summary>
        /// GetDeviceCaps indices that Print uses to find the sheet size, the unprintable offset and
        /// the resolution the driver chose.
        /// </summary>
        const int LOGPIXELSX = 88, LOGPIXELSY = 90, PHYSICALWIDTH = 110, PHYSICALHEIGHT = 111;
        const int PHYSICALOFFSETX = 112, PHYSICALOFFSETY = 113;

        /// <summary>
        /// SetLastError is set on the spooler and GDI imports so that Win32() can report the
        /// failing call's error code.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr h, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string device,
            IntPtr pOut, IntPtr pIn, int mode);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateDC(string driver, string device, string output, IntPtr devmode);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr hdc);
        /// <summary>
        /// Passed to StartDoc. cbSize must hold the marshalled size, and a null lpszOutput sends
        /// the job to the printer port rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DOCINFO { public int cbSize; public string lpszDocName, lpszOutput, lpszDatatype; public int fwType; }
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDoc(IntPtr hdc, ref DOCINFO di);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern int EndDoc(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern int AbortDoc(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern int StartPage(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern int EndPage(IntPtr hdc);
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int index);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DeviceCapabilities(string device, string port, int cap,
            IntPtr output, IntPtr devmode);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetPrinter(IntPtr h, int level, IntPtr buf, int size, out int needed);

        /// <summary>Número em milímetros como o Windows o espera (ponto decimal).</summary>
        public static string Mm(double v) {
            // Drops the decimal when the value is within 0.05 of a whole number. For example,
            // 210.02 gives "210" and 210.3 gives "210.3", always with a point whatever the user's
            // culture.
            return v.ToString(Math.Abs(v - Math.Round(v)) < 0.05 ? "0" : "0.0",
                CultureInfo.InvariantCulture);
        }

        /// <summary>Número em milímetros com vírgula decimal.</summary>
        public static string Br(double v) { return Mm(v).Replace('.', ','); }

        /// <summary>
        /// Lower-cases the text and keeps only letters and digits, so "A4 (Sem margens)" becomes
        /// "a4semmargens". Null or empty input gives "".
        /// </summary>
        public static string Norm(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s.ToLowerInvariant())
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        // Menção a sem margens no nome do papel.
        static bool Borderless(string name) {
            // Checks the normalized name for substrings, so spacing, case and punctuation in the
            // driver's paper name do not matter.
            string n = Norm(name);
            return n.Contains("semmarge") || n.Contains("borderless")
                || n.Contains("sinborde") || n.Contains("sansmarge")
                || n.Contains("randlos") || n.Contains("senzamargin");
        }

        /// <summary>Papéis aceites pela impressora, com o código que o Windows usa (DMPAPER_*).</summary>
        public static List<Paper> ListPapers(string printer) {
            List<Paper> res = new List<Paper>();
            // An invalid printer name gives an empty list, which Print treats as "printer did not
            // respond".
            PrinterSettings ps = new PrinterSettings();
            ps.PrinterName = printer;
            if (!ps.IsValid) return res;
            // PaperSize width and height are in hundredths of an inch, and multiplying by 0.254
            // turns them into mm. RawKind is kept as the DEVMODE paper code.
            foreach (PaperSize sz in ps.PaperSizes)
                res.Add(new Paper { Name = sz.PaperName, Id = sz.RawKind,
                    W = sz.Width * 0.254, H = sz.Height * 0.254 });
            return res;
        }

        /// <summary>
        /// Papel da lista mais próximo do tamanho pedido (ou do mesmo tamanho rodado);
        /// sem nenhum, um papel personalizado com a medida pedida.
        /// </summary>
        public static Paper Choose(List<Paper> list, double w, double h, string drv, bool roll) {
            // Scores each paper by its worst-side difference in mm, and the lowest score wins.
            // Turned-over matches add 50, so an upright fit is always preferred. A name that
            // starts with the normalized driver hint takes 5 off, and a borderless name takes 10
            // off.
            string hint = Norm(drv);
            Paper best = null; double bestScore = double.MaxValue;
            foreach (Paper p in list) {
                // "same" compares the paper upright and "swap" compares it turned 90 degrees. For
                // a 210x297 job, a 297x210 paper gives same=87 and swap=0.
                double same = Math.Max(Math.Abs(p.W - w), Math.Abs(p.H - h));
                double swap = Math.Max(Math.Abs(p.W - h), Math.Abs(p.H - w));
                bool named = hint.Length > 0 && Norm(p.Name).StartsWith(hint);
                double tol = named && !roll ? 6.0 : Tol;
                double score;
                if (same <= tol) score = same;
                else if (swap <= tol && (named || !roll)) score = 50 + swap;
                else continue;
                if (named) score -= 5;          // desempata por prefixo
                if (Borderless(p.Name)) score -= 10;  // prefere papel sem margens
                if (score < bestScore) { bestScore = score; best = p; }
            }
            if (best != null) return best;
            // Fallback when no paper fits: DMPAPER_USER with the requested size. Print then writes
            // the length and width explicitly for this case.
            return new Paper { Name = "Personalizado " + Mm(w) + " x " + Mm(h) + " mm",
                Id = 256 /* DMPAPER_USER */, W = w, H = h, Custom = true };
        }

        /// <summary>DEVMODE predefinido da impressora.</summary>
        public static byte[] DefaultDevMode(string printer) {
            IntPtr hPrinter; if (!OpenPrinter(printer, out hPrinter, IntPtr.Zero)) throw Win32("OpenPrinter");
            IntPtr pPdef = IntPtr.Zero;
            try {
                // The first call, with no buffers, returns the DEVMODE size this driver needs. The
                // second call fills a buffer of that size with the queue defaults.
                int need = DocumentProperties(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
                if (need <= 0) throw Win32("DocumentProperties");
                pPdef = Marshal.AllocHGlobal(need);
                if (DocumentProperties(IntPtr.Zero, hPrinter, printer, pPdef, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                    throw Win32("DocumentProperties (padrão)");
                return Bytes(pPdef, need);
            } finally {
                if (pPdef != IntPtr.Zero) Marshal.FreeHGlobal(pPdef);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Abre a janela de Preferências do driver SEM imprimir e devolve o DEVMODE
        /// que o utilizador definiu, ou null se cancelar.
        /// </summary>
        public static byte[] EditDevMode(IntPtr owner, string printer, byte[] start) {
            IntPtr hPrinter; if (!OpenPrinter(printer, out hPrinter, IntPtr.Zero)) throw Win32("OpenPrinter");
            IntPtr pIn = IntPtr.Zero, pOut = IntPtr.Zero;
            try {
                int need = DocumentProperties(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
                if (need <= 0) throw Win32("DocumentProperties");
                // A stored DEVMODE that does not fit this printer is replaced by the defaults, so
                // the dialog always starts from something the driver accepts.
                if (start == null || !Usable(start, printer, 0)) start = DefaultDevMode(printer);
                // The input buffer can be larger than the driver's current size if the stored
                // DEVMODE is longer, so the allocation covers both.
                pIn = Marshal.AllocHGlobal(Math.Max(need, start.Length));
                Marshal.Copy(start, 0, pIn, start.Length);
                pOut = Marshal.AllocHGlobal(need);
                // With DM_IN_PROMPT the driver shows its preferences dialog modally over owner. It
                // returns IDOK only when the user confirms, and any other non-negative value means
                // cancel, which gives null.
                int r = DocumentProperties(owner, hPrinter, printer, pOut, pIn,
                    DM_IN_BUFFER | DM_OUT_BUFFER | DM_IN_PROMPT);
                if (r < 0) throw Win32("DocumentProperties (janela do driver)");
                return r == IDOK ? Bytes(pOut, need) : null;
            } finally {
                if (pIn != IntPtr.Zero) Marshal.FreeHGlobal(pIn);
                if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>DEVMODE válido (devolvido sem erro) ou null.</summary>
        public static byte[] Validate(string printer, byte[] dm) {
            // Every failure, including an unopenable printer, gives null instead of an exception.
            // A non-null result is the driver's own merged copy of dm.
            IntPtr hPrinter; if (!OpenPrinter(printer, out hPrinter, IntPtr.Zero)) return null;
            IntPtr pDm = IntPtr.Zero, pOut = IntPtr.Zero;
            try {
                int need = DocumentProperties(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
                if (need <= 0) return null;
                pDm = Marshal.AllocHGlobal(Math.Max(need, dm.Length));
                Marshal.Copy(dm, 0, pDm, dm.Length);
                pOut = Marshal.AllocHGlobal(need);
                if (DocumentProperties(IntPtr.Zero, hPrinter, printer, pOut, pDm,
                    DM_IN_BUFFER | DM_OUT_BUFFER) < 0) return null;
                return Bytes(pOut, need);
            } finally {
                if (pDm != IntPtr.Zero) Marshal.FreeHGlobal(pDm);
                if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Copies n bytes from unmanaged memory into a new managed array.
        /// </summary>
        static byte[] Bytes(IntPtr p, int n) { byte[] b = new byte[n]; Marshal.Copy(p, b, 0, n); return b; }
        static short I16(byte[] b, int o) { return BitConverter.ToInt16(b, o); }
        static int I32(byte[] b, int o) { return BitConverter.ToInt32(b, o); }
        /// <summary>
        /// dmDeviceName is the first 64 bytes, that is 32 UTF-16 characters, cut at the first NUL.
        /// </summary>
        static string DevName(byte[] dm) {
            string name = Encoding.Unicode.GetString(dm, 0, 64);
            int z = name.IndexOf('\0');
            return z < 0 ? name : name.Substring(0, z);
        }

        /// <summary>
        /// DEVMODE utilizável nesta impressora: tamanho coerente e nome do dispositivo
        /// igual ao da impressora, ou do mesmo tamanho que o do driver.
        /// </summary>
        public static bool Usable(byte[] dm, string printer, int driverSize = 0) {
            // Reads dmSize and dmDriverExtra as unsigned values. Their sum must equal the array
            // length, which rejects truncated or padded buffers.
            if (dm == null || dm.Length < DEVMODE_PUBLIC) return false;
            int size = (ushort)I16(dm, OFS_SIZE);
            int extra = (ushort)I16(dm, OFS_EXTRA);
            if (size < DEVMODE_PUBLIC || size + extra != dm.Length) return false;
            string own = DevName(dm);
            // The device name field holds at most 31 characters plus a terminator, so longer
            // printer names are compared by their first 31 characters or by prefix.
            string want = printer.Length > 31 ? printer.Substring(0, 31) : printer;
            if (string.Equals(own, want, StringComparison.OrdinalIgnoreCase)
                || (own.Length >= 31 && printer.StartsWith(own, StringComparison.OrdinalIgnoreCase)))
                return true;
            // When the name does not match, the DEVMODE is still accepted if its length equals the
            // driver's default size. If the defaults cannot be read, it is rejected.
            if (driverSize <= 0) { try { driverSize = DefaultDevMode(printer).Length; } catch { return false; } }
            return dm.Length == driverSize;
        }

        /// <summary>Porta da impressora (do nível 5), para os DeviceCapabilities.</summary>
        static string PortOf(string printer) {
            IntPtr hPrinter; if (!OpenPrinter(printer, out hPrinter, IntPtr.Zero)) return null;
            IntPtr pInfo = IntPtr.Zero;
            try {
                // A first GetPrinter call with no buffer only reports the needed size in nInfo.
                int nInfo; GetPrinter(hPrinter, 5, IntPtr.Zero, 0, out nInfo);
                if (nInfo <= 0) return null;
                pInfo = Marshal.AllocHGlobal(nInfo);
                // PRINTER_INFO_5: pPrinterName, pPortName, attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout
                if (!GetPrinter(hPrinter, 5, pInfo, nInfo, out nInfo)) return null;
                // The second pointer in PRINTER_INFO_5, one IntPtr.Size past the start, is the
                // port name.
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(pInfo, IntPtr.Size));
            } catch { return null; }
            finally {
                if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Tipos de suporte que o próprio driver anuncia (DC_MEDIATYPES /
        /// DC_MEDIATYPENAMES). Sem essa capacidade devolve lista vazia.
        /// </summary>
        public static List<KeyValuePair<int, string>> MediaTypes(string printer) {
            var res = new List<KeyValuePair<int, string>>();
            IntPtr lps = IntPtr.Zero, pbuf = IntPtr.Zero;
            try {
                string port = PortOf(printer);
                int n = DeviceCapabilities(printer, port, DC_MEDIATYPES, IntPtr.Zero, IntPtr.Zero);
                int names = DeviceCapabilities(printer, port, DC_MEDIATYPENAMES, IntPtr.Zero, IntPtr.Zero);
                // The type count and the name count must agree, and more than 500 entries are
                // treated as bogus, so that the two buffers below are sized consistently.
                if (n <= 0 || n > 500 || names != n) return res;
                // Each media type id is a 4-byte int, and each name slot is 64 UTF-16 characters,
                // which is 128 bytes.
                lps = Marshal.AllocHGlobal(n * 4);  pbuf = Marshal.AllocHGlobal(n * 128);
                if (DeviceCapabilities(printer, port, DC_MEDIATYPES, lps, IntPtr.Zero) != n) return res;
                if (DeviceCapabilities(printer, port, DC_MEDIATYPENAMES, pbuf, IntPtr.Zero) != n) return res;
                for (int i = 0; i < n; i++) {
                    // Reads a fixed 64-character slot and cuts it at the first NUL, because names
                    // shorter than the slot are NUL-padded.
                    string raw = Marshal.PtrToStringUni(pbuf + i * 128, 64);
                    int z = raw.IndexOf('\0');
                    res.Add(new KeyValuePair<int, string>(Marshal.ReadInt32(lps, i * 4),
                        (z < 0 ? raw : raw.Substring(0, z)).Trim()));
                }
            } catch { }
            finally {
                if (lps != IntPtr.Zero) Marshal.FreeHGlobal(lps);
                if (pbuf != IntPtr.Zero) Marshal.FreeHGlobal(pbuf);
            }
            return res;
        }

        public static bool PlainName(string n) {
            // Nomes usados pelos drivers para papel comum.
            string s = Norm(n);
            // Matches on the normalized name, so "Papel Comum" or "Plain Paper" both count as
            // plain paper.
            return s.Contains("comum") || s.Contains("plain") || s.Contains("normal")
                || s.Contains("brightwhite") || s.Contains("standard") || s.Contains("sulfite");
        }

        // --- ler o que o driver gravou no DEVMODE ---
        public class DevInfo {
            public string Media, Quality;
            public bool Plain, Mono;
            /// <summary>
            /// Builds a one-line summary joined with " · ". The media line is always present, and
            /// quality appears only when it was recorded.
            /// </summary>
            public string Text() {
                List<string> a = new List<string>();
                a.Add("Tipo de papel: " + (Media ?? "definido dentro do driver"));
                if (Quality != null) a.Add("Qualidade: " + Quality);
                a.Add(Mono ? "Preto e branco" : "Colorido");
                return string.Join(" · ", a.ToArray());
            }
        }

        public static DevInfo Describe(string printer, byte[] dm, List<KeyValuePair<int, string>> media) {
            DevInfo r = new DevInfo();
            if (dm == null || dm.Length < DEVMODE_PUBLIC) return r;
            // Each field is read only when its dmFields bit is set, so values the driver left
            // unset are ignored.
            int f = I32(dm, OFS_FIELDS);
            if ((f & DM_MEDIATYPE) != 0) {
                int mt = I32(dm, OFS_MEDIA);
                if (media == null) media = MediaTypes(printer);
                var it = media.FirstOrDefault(m => m.Key == mt);
                // The driver's own name for the media id is used first. Without one, ids 1 to 3
                // get generic names, and any other id leaves Media null.
                r.Media = it.Value != null && it.Value.Length > 0 ? it.Value
                    : mt == 1 ? "Papel comum"
                    : mt == 2 ? "Transparência"
                    : mt == 3 ? "Brilhante" : null;
                r.Plain = mt == 1 || (r.Media != null && PlainName(r.Media));
            }
            if ((f & DM_PRINTQUALITY) != 0) {
                int q = I16(dm, OFS_QUALITY);
                // Negative values are the named quality levels, and a positive value is a
                // resolution in dpi. Zero or unknown negatives leave Quality null.
                r.Quality = q == -1 ? "Rascunho"
                    : q == -2 ? "Baixa"
                    : q == -3 ? "Média"
                    : q == -4 ? "Alta" : (q > 0 ? q + " dpi" : null);
            }
            // Reported as monochrome only when the colour field is active and holds 1.
            r.Mono = (f & DM_COLOR) != 0
                && I16(dm, OFS_COLOR) == 1;
            return r;
        }

        /// <summary>Devolve um DEVMODE com os campos indicados activos e gravados.</summary>
        public static byte[] Tweak(byte[] dm, int quality, int color, int media) {
            // Works on a clone, so the caller's array is left unchanged. A zero argument leaves
            // that field and its dmFields bit as they were.
            byte[] r = (byte[])dm.Clone();
            int f = I32(r, OFS_FIELDS);
            if (quality != 0) { f |= DM_PRINTQUALITY; Array.Copy(BitConverter.GetBytes((short)quality), 0, r, OFS_QUALITY, 2); }
            if (color != 0) { f |= DM_COLOR; Array.Copy(BitConverter.GetBytes((short)color), 0, r, OFS_COLOR, 2); }
            if (media != 0) { f |= DM_MEDIATYPE; Array.Copy(BitConverter.GetBytes(media), 0, r, OFS_MEDIA, 4); }
            Array.Copy(BitConverter.GetBytes(f), 0, r, OFS_FIELDS, 4);
            return r;
        }

        static Exception Win32(string what) {
            // Must run right after the failing call. The finally blocks that close the printer run
            // only after this message has been built.
            int e = Marshal.GetLastWin32Error();
            return new Exception(what + " falhou (erro " + e + ": " + new System.ComponentModel.Win32Exception(e).Message + ")");
        }

        // -------------------------------------------------------------- impressão

        /// <summary>
        /// Imprime direto no spooler com o papel escolhido e devolve o papel usado,
        /// as folhas impressas e o detalhe do que foi pedido ao driver.
        /// Se o driver trocar a medida da folha, a impressão pára antes do
        /// documento começar e diz qual foi.
        /// </summary>
        public static PrintResult Print(string printer, PrintJob job, bool roll,
                string outFile, string forced, Preset preset) {
            // Paper choice: a numeric paper id forced in the config wins if the printer lists it.
            // Otherwise Choose picks the nearest size. fromConfig later turns off the size check.
            List<Paper> papers = ListPapers(printer);
            if (papers.Count == 0) throw new Exception("a impressora \"" + printer + "\" não respondeu (sem lista de papéis)");
            Paper chosen = null;
            int fid; bool fromConfig = false;
            if (!string.IsNullOrEmpty(forced) && int.TryParse(forced, out fid)
                    && (chosen = papers.FirstOrDefault(p => p.Id == fid)) != null) fromConfig = true;
            if (chosen == null) chosen = Choose(papers, job.W, job.H, job.Drv, roll);

            IntPtr hPrinter; if (!OpenPrinter(printer, out hPrinter, IntPtr.Zero)) throw Win32("OpenPrinter");
            IntPtr pDm = IntPtr.Zero, pOut = IntPtr.Zero, hdc = IntPtr.Zero;
            try {
                // Ficha de trabalho = o DEVMODE da config. ou o predefinido da fila.
                int need = DocumentProperties(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
                if (need <= 0) throw Win32("DocumentProperties");
                string origin = "padrão do Windows";
                // The preset is only used if Usable accepts it for this printer, judged against
                // the driver's current DEVMODE size.
                bool usePreset = preset != null && Usable(preset.Dm, printer, need);
                if (preset != null && !usePreset)
                    origin = "\"" + preset.Name + "\" não serve para esta impressora → padrão do Windows";
                // Large enough for either the driver's size or a longer preset, because the preset
                // bytes are copied in whole.
                pDm = Marshal.AllocHGlobal(Math.Max(need, usePreset ? preset.Dm.Length : 0));
                pOut = Marshal.AllocHGlobal(need);
                if (usePreset) {
                    Marshal.Copy(preset.Dm, 0, pDm, preset.Dm.Length);
                    origin = "\"" + preset.Name + "\"";
                } else if (DocumentProperties(IntPtr.Zero, hPrinter, printer, pDm, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                    throw Win32("DocumentProperties (padrão)");

                // Runs at most twice. If the driver rejects the preset, the loop reloads the queue
                // defaults and retries once. A second rejection, with usePreset now false, throws.
                for (;;) {
                    int fields = Marshal.ReadInt32(pDm, OFS_FIELDS);
                    // Clears any form name and explicit size from the preset so that only the
                    // paper code set below decides the sheet. They are set again only for custom
                    // paper.
                    fields &= ~(DM_PAPERLENGTH | DM_PAPERWIDTH | DM_FORMNAME);
                    fields |= DM_PAPERSIZE | DM_ORIENTATION | DM_COPIES;
                    // Retrato (DMORIENT_PORTRAIT = 1) e uma cópia.
                    Marshal.WriteInt16(pDm, OFS_ORIENT, 1);
                    Marshal.WriteInt16(pDm, OFS_COPIES, 1);
                    if (chosen.Custom) {
                        fields |= DM_PAPERLENGTH | DM_PAPERWIDTH;
                        Marshal.WriteInt16(pDm, OFS_PAPER, 256 /* DMPAPER_USER */);
                        // DEVMODE sizes are in tenths of a mm. For example, a 100x150 mm job
                        // writes width 1000 and length 1500.
                        Marshal.WriteInt16(pDm, OFS_LENGTH, (short)Math.Round(job.H * 10));
                        Marshal.WriteInt16(pDm, OFS_WIDTH, (short)Math.Round(job.W * 10));
                    } else {
                        Marshal.WriteInt16(pDm, OFS_PAPER, (short)chosen.Id);
                        Marshal.WriteInt16(pDm, OFS_LENGTH, 0); Marshal.WriteInt16(pDm, OFS_WIDTH, 0);
                    }
                    // Blanks dmFormName, 32 wide characters, so no form saved in the preset
                    // overrides the paper code.
                    for (int i = 0; i < 64; i++) Marshal.WriteByte(pDm, OFS_FORM + i, 0);
                    Marshal.WriteInt32(pDm, OFS_FIELDS, fields);
                    if (DocumentProperties(IntPtr.Zero, hPrinter, printer, pOut, pDm, DM_IN_BUFFER | DM_OUT_BUFFER) >= 0) break;
                    if (!usePreset) throw Win32("DocumentProperties (papel)");
                    // O driver recusou a config.: volta à ficha predefinida da
                    // impressora e tenta de novo, registando o motivo.
                    usePreset = false;
                    origin = "\"" + preset.Name + "\" recusada pelo driver → padrão do Windows";
                    if (DocumentProperties(IntPtr.Zero, hPrinter, printer, pDm, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                        throw Win32("DocumentProperties (padrão)");
                }
                // The paper code the driver settled on after the merge, kept for the detail text.
                short paperEcho = Marshal.ReadInt16(pOut, OFS_PAPER);
                DevInfo devi = Describe(printer, Bytes(pOut, need), null);
                // The device context is created from the merged output DEVMODE, so the sizes read
                // from it reflect the driver's choices.
                hdc = CreateDC("WINSPOOL", printer, null, pOut);
                if (hdc == IntPtr.Zero) throw Win32("CreateDC");

                // O que o driver decidiu.
                int pw = GetDeviceCaps(hdc, PHYSICALWIDTH), ph = GetDeviceCaps(hdc, PHYSICALHEIGHT);
                int offX = GetDeviceCaps(hdc, PHYSICALOFFSETX), offY = GetDeviceCaps(hdc, PHYSICALOFFSETY);
                int dpiX = Math.Max(1, GetDeviceCaps(hdc, LOGPIXELSX)), dpiY = Math.Max(1, GetDeviceCaps(hdc, LOGPIXELSY));
                // Converts device pixels to mm. For example, 4961 pixels at 600 dpi gives 210.0
                // mm.
                double printedW = pw * 25.4 / dpiX, printedH = ph * 25.4 / dpiY;

                // Detail: o que foi pedido ao driver e o que ele devolveu.
                string detail = "papel=" + chosen.Desc()
                    + (fromConfig ? " (forçado na config)" : "") + " driver=" + paperEcho
                    + " folha_driver=" + Mm(printedW) + "x" + Mm(printedH)
                    + " mm @" + dpiX + "x" + dpiY + "dpi margem=" + offX + "," + offY + " config=" + origin
                    + " (" + devi.Text() + ")";

                // The larger physical offset in mm, shown to the user when it reaches 0.5 mm.
                double marginMm = Math.Max(offX * 25.4 / dpiX, offY * 25.4 / dpiY);
                // The size difference with the sheet upright or turned, whichever is smaller. For
                // a 100x150 job on a 210x297 sheet, drift is min(147, 160) = 147, which is over
                // 15, so printing stops.
                double drift = Math.Min(
                    Math.Max(Math.Abs(printedW - job.W), Math.Abs(printedH - job.H)),
                    Math.Max(Math.Abs(printedW - job.H), Math.Abs(printedH - job.W)));
                // Se o driver emitiu outra medida e o papel não foi forçado na
                // config., recusa em vez de imprimir cortado.
                if (drift > 15 && !fromConfig)
                    throw new PrintException("A impressora não aceitou o papel de "
                        + Br(job.W) + " x " + Br(job.H) + " mm (o driver trocou para "
                        + Br(printedW) + " x " + Br(printedH) + " mm). Nada foi impresso."
                        + " Crie esse tamanho nas Preferências do driver (Definido pelo utilizador) ou peça ajuda ao suporte.",
                        detail);

                // Used only in the spooler document name, as the total number of sheets requested.
                int copies = job.Pages.Sum(p => p.Copies);
                DOCINFO di = new DOCINFO();
                di.cbSize = Marshal.SizeOf(typeof(DOCINFO));
                di.lpszDocName = "VelbeTia - " + copies + " folha(s) " + Mm(job.W) + "x" + Mm(job.H);
                // A non-empty outFile sends the spooled output to that file instead of the port.
                di.lpszOutput = string.IsNullOrEmpty(outFile) ? null : outFile;
                if (StartDoc(hdc, ref di) <= 0) throw Win32("StartDoc");
                int sheets = 0;
                try {
                    // Pages print in Index order. Each copy becomes its own StartPage/EndPage
                    // pair, and any failure aborts the whole spooled document.
                    foreach (PrintPage pg in job.Pages.OrderBy(x => x.Index)) {
                        using (MemoryStream ms = new MemoryStream(pg.Data))
                        using (Image img0 = Image.FromStream(ms)) {
                            // Se a imagem e a folha estiverem deitadas ao contrário,
                            // roda-se a imagem em vez de pedir paisagem ao driver.
                            bool sameShape = Math.Abs(img0.Width - img0.Height) < 4
                                || Math.Abs(pw - ph) < 4;
                            Image img = img0; Bitmap turned = null;
                            // Rotates a copy only when one is landscape and the other portrait.
                            // The original image is left as it was and is disposed by its using
                            // block.
                            if (!sameShape && (img0.Width > img0.Height) != (pw > ph)) {
                                turned = new Bitmap(img0); turned.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                img = turned;
                            }
                            try {
                                for (int c = 0; c < pg.Copies; c++) {
                                    if (StartPage(hdc) <= 0) throw Win32("StartPage");
                                    // Pixel units at the device resolution. The image is stretched
                                    // to the full physical sheet, so anything inside the
                                    // unprintable margin is cut off.
                                    using (Graphics g = Graphics.FromHdc(hdc)) {
                                        g.PageUnit = GraphicsUnit.Pixel;
                                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                        g.CompositingQuality = CompositingQuality.HighQuality;
                                        // (0,0) é o canto da área imprimível: desloca-se pela
                                        // margem física para desenhar a folha inteira.
                                        g.DrawImage(img, new Rectangle(-offX, -offY, pw, ph));
                                    }
                                    if (EndPage(hdc) <= 0) throw Win32("EndPage");
                                    // Counts only pages the driver accepted, so Sheets reflects
                                    // what reached the spooler.
                                    sheets++;
                                }
                            } finally { if (turned != null) turned.Dispose(); }
                        }
                    }
                    if (EndDoc(hdc) <= 0) throw Win32("EndDoc");
                } catch { AbortDoc(hdc); throw; }

                // Builds the user-facing summary: the paper name, then which settings were used,
                // the media, monochrome, and the margin when it is present.
                string used = chosen.Name;
                if (usePreset) used += " · config. " + preset.Name;
                else if (preset != null) used += " · ATENÇÃO: a configuração \"" + preset.Name + "\" não serviu, usei a do Windows (Ctrl+Shift+P)";
                if (devi.Media != null) used += " · " + devi.Media;
                if (devi.Mono) used += " · PRETO E BRANCO";
                if (marginMm >= 0.5) used += " · com margem de " + Br(Math.Round(marginMm, 1)) + " mm";
                return new PrintResult { Ok = true, Paper = used, Sheets = sheets, Detail = detail };
            } finally {
                if (hdc != IntPtr.Zero) DeleteDC(hdc);
                if (pDm != IntPtr.Zero) Marshal.FreeHGlobal(pDm);
                if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>Impressora instalada: a escolhida na config.; senão a de nome igual à pista;
        /// senão a primeira que contenha uma das pistas (as do site e os trechos da pista com
        /// números); senão a predefinida do Windows.</summary>
        public static string ResolvePrinter(string chosen, string hint, Site site) {
            // Order: the configured printer if installed, then an exact case-insensitive name
            // match with the hint, then a substring token match, then the Windows default.
            var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            if (!string.IsNullOrEmpty(chosen) && installed.Contains(chosen)) return chosen;
            if (!string.IsNullOrEmpty(hint)) {
                string exact = installed.FirstOrDefault(p =>
                    string.Equals(p, hint, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }
            // Pistas: as do site primeiro, depois os trechos da pista que têm números.
            var tokens = new List<string>();
            // Site tokens come first, so they win over pieces of the hint. Hint pieces count only
            // if they contain a digit, such as a model number.
            if (site != null) tokens.AddRange(site.Tokens);
            if (!string.IsNullOrEmpty(hint))
                tokens.AddRange(hint.Split(new[] { ' ', '(', ')', '·' })
                    .Where(t => t.Any(char.IsDigit)));
            foreach (string t0 in tokens) {
                string t = Norm(t0);
                // Normalized tokens shorter than 3 characters are skipped so that short fragments
                // do not match unrelated printers.
                if (t.Length < 3) continue;
                string hit = installed.FirstOrDefault(p => Norm(p).Contains(t));
                if (hit != null) return hit;
            }
            // A new PrinterSettings starts with the default printer's name. If there is none, the
            // result is null.
            string def = new PrinterSettings().PrinterName;  // a predefinida do Windows
            return string.IsNullOrEmpty(def) ? null : def;
        }
    }
}
