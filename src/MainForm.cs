/*
 * Hosts a WebView2 browser inside a WinForms window and acts as a bridge between the loaded site's
 * JavaScript and the local printers. Once the window is shown, Init creates the browser
 * environment, locks down its settings, keeps navigation on allowed hosts, injects a script and
 * navigates to the site. The page sends JSON messages: a "job" header, then "page" messages that
 * buffer base64 sheets in the jobs dictionary under an id, then "go", which removes the job and
 * prints it on a background thread. That thread posts a "done" reply back through BeginInvoke, and
 * the printing counter lets closing warn while jobs are still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelbeTia
{
    /// <summary>Janela principal: hospeda o site e faz a ponte com a impressora.</summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Settings store read for the printer, output file, per-size paper overrides and preset,
        /// and written when the site URL changes in settings.
        /// </summary>
        readonly Config cfg;
        readonly bool debug;
        string siteUrl;
        /// <summary>
        /// Kept in step with siteUrl; may be null, which StartPrint treats as roll printing.
        /// </summary>
        Site site;
        readonly WebView2 web;
        /// <summary>
        /// The length limit is raised because each page message carries a whole sheet as base64
        /// text.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Pending jobs keyed by the page's id and touched only from the message handler; a
        /// repeated "job" with the same id replaces the earlier one and drops its buffered pages.
        /// </summary>
        readonly Dictionary<string, PrintJob> jobs = new Dictionary<string, PrintJob>();
        /// <summary>
        /// Number of print threads still running; changed with Interlocked because worker threads
        /// decrement it, and read by FormClosing.
        /// </summary>
        int printing;
        bool fullscreen;
        FormWindowState prevState;

        public MainForm(Config cfg, string url, bool debug)
        {
            this.cfg = cfg;
            this.debug = debug;
            siteUrl = url;
            site = Sites.ForUrl(url);

            Text = "VelbeTia";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(26, 26, 26);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 800);
            MinimumSize = new Size(800, 560);
            WindowState = FormWindowState.Maximized;

            web = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(26, 26, 26)
            };
            Controls.Add(web);

            // Init starts only after the window is displayed, so its message boxes have a visible
            // owner.
            Shown += async (s, e) => await Init();

            FormClosing += (s, e) =>
            {
                // Closing is cancelled only while a print is running and the user does not answer
                // Yes.
                if (printing > 0 && MessageBox.Show(this,
                        "Ainda está enviando fotos para a impressora.\n\nFechar mesmo assim?",
                        "VelbeTia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            };
        }

        async Task Init()
        {
            CoreWebView2Environment env;
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(App.BinDir);
                var opts = new CoreWebView2EnvironmentOptions { Language = "pt-BR" };
                // Browser user data lives in a WebView2 folder under App.DataDir.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDir, "WebView2"), opts);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the runtime, the form offers the download page and then closes.
                if (MessageBox.Show(this,
                        "Este computador precisa do componente gratuito \"Microsoft Edge WebView2\".\n\nAbrir a página da Microsoft para instalar?",
                        "VelbeTia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    App.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }
            catch (Exception ex)
            {
                App.Log("ERRO ao abrir o WebView2: " + ex);
                MessageBox.Show(this, "Não foi possível abrir o VelbeTia:\n\n" + ex.Message, "VelbeTia",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var core = web.CoreWebView2;
            // Dev tools, default context menus and browser shortcut keys are available only in
            // debug mode.
            core.Settings.AreDevToolsEnabled = debug;
            core.Settings.AreDefaultContextMenusEnabled = debug;
            core.Settings.AreBrowserAcceleratorKeysEnabled = debug;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            core.WebMessageReceived += OnMessage;
            // Pop-ups never open inside the app; they go to OpenOutside.
            core.NewWindowRequested += (s, e) => { e.Handled = true; OpenOutside(e.Uri); };
            core.NavigationStarting += (s, e) =>
            {
                Uri u;
                // Only absolute URIs rejected by Sites.Allowed are cancelled and handed to the
                // external browser; unparseable ones are let through.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && !Sites.Allowed(u, siteUrl))
                {
                    e.Cancel = true;                 // nunca escapa para uma página de terceiro
                    OpenOutside(e.Uri);
                }
            };
            core.DocumentTitleChanged += (s, e) =>
            {
                string t = core.DocumentTitle;
                // The title falls back to "VelbeTia" when it is blank or looks like a URL or host
                // name.
                Text = string.IsNullOrWhiteSpace(t) || t.Contains("://") || t.Contains(".velbetia.")
                    ? "VelbeTia" : t;
            };
            core.ProcessFailed += (s, e) =>
            {
                App.Log("processo do navegador falhou: " + e.ProcessFailedKind);
                // Other failures reload the page; an exit of the browser process itself is only
                // logged.
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    try { core.Reload(); } catch { }
                }
            };

            // Registered before Navigate so the script runs in every document, including the
            // first.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(App.Resource("LP.shim.js"));

            App.Log("abriu " + siteUrl + " · WebView2 " + env.BrowserVersionString + " · VelbeTia " + App.Version);
            core.Navigate(siteUrl);
        }

        /// <summary>Links de fora do ateliê abrem no navegador normal, nunca dentro do app.</summary>
        static void OpenOutside(string url)
        {
            Uri u;
            // Only the listed schemes are passed on; anything else, including unparseable text, is
            // dropped without notice.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            string s = u.Scheme.ToLowerInvariant();
            if (s == "http" || s == "https" || s == "mailto" || s == "tel" || s == "whatsapp")
                App.OpenExternal(url);
        }

        // ---------------------------------------------------------------- ponte com o site

        static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            // A missing or null key yields ""; numbers are formatted invariantly, so 2.5 becomes
            // "2.5".
            if (!m.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static double Num(Dictionary<string, object> m, string k)
        {
            object v;
            // A missing, null or unconvertible value yields 0; an absent "total", for example,
            // becomes 0 and later makes the job fail.
            if (!m.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        void Send(Dictionary<string, object> o)
        {
            // Failures are only logged, so the page gets no reply in that case.
            try { web.CoreWebView2.PostWebMessageAsJson(json.Serialize(o)); }
            catch (Exception e) { App.Log("não respondeu ao site: " + e.Message); }
        }

        string Printer(string hint)
        {
            // Combines the configured "impressora" with the page's hint and the site; the result
            // may be null.
            return Printing.ResolvePrinter(cfg.Get("impressora", ""), hint, site);
        }

        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            // Messages from origins that Sites.Allowed rejects are ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !Sites.Allowed(src, siteUrl)) return;

            string raw;
            // The page must post its JSON as a string; anything else throws here and is silently
            // ignored.
            try { raw = e.TryGetWebMessageAsString(); } catch { return; }

            Dictionary<string, object> msg;
            // Invalid JSON or a non-object payload is dropped without a reply.
            try { msg = json.Deserialize<Dictionary<string, object>>(raw); } catch { return; }
            if (msg == null) return;

            string t = Str(msg, "t");
            string id = Str(msg, "id");

            switch (t)
            {
                case "hello":
                    Send(new Dictionary<string, object>
                    {
                        { "t", "hello" }, { "app", "VelbeTia Windows" }, { "version", App.Version },
                        { "printer", Printer("") ?? "" }
                    });
                    break;

                case "job":
                    jobs[id] = new PrintJob
                    {
                        Id = id,
                        W = Num(msg, "w"), H = Num(msg, "h"),
                        Drv = Str(msg, "drv"),
                        PrinterHint = Str(msg, "printer"),
                        Total = (int)Num(msg, "total")
                    };
                    break;

                case "page":
                {
                    PrintJob j;
                    if (jobs.TryGetValue(id, out j))
                        try
                        {
                            // Pages for an unknown id are dropped. Copies is at least 1, so 0 or
                            // missing becomes 1. Bad base64 sets the job's Error, which fails the
                            // whole job at "go".
                            j.Pages.Add(new PrintPage
                            {
                                Index = (int)Num(msg, "i"),
                                Copies = Math.Max(1, (int)Num(msg, "copies")),
                                Data = Convert.FromBase64String(Str(msg, "data"))
                            });
                        }
                        catch (Exception ex) { j.Error = "folha inválida (" + ex.Message + ")"; }
                    break;
                }

                case "go":
                {
                    PrintJob j;
                    // A "go" for an unknown id gets an immediate failed "done".
                    if (!jobs.TryGetValue(id, out j))
                    {
                        Send(Done(id, false, "trabalho de impressão desconhecido", null, null, 0));
                        break;
                    }
                    // Removed before printing, so a second "go" with the same id is answered as
                    // unknown.
                    jobs.Remove(id);
                    StartPrint(j);
                    break;
                }

                // BeginInvoke lets the modal dialog open after this handler has returned.
                case "settings": BeginInvoke(new Action(OpenSettings)); break;
                case "fullscreen": ToggleFullscreen(); break;
                case "reload": try { web.CoreWebView2.Reload(); } catch { } break;
            }
        }

        /// <summary>
        /// Null strings become "", so every reply carries all seven fields.
        /// </summary>
        static Dictionary<string, object> Done(string id, bool ok, string error, string printer, string paper, int sheets)
        {
            return new Dictionary<string, object>
            {
                { "t", "done" }, { "id", id }, { "ok", ok }, { "error", error ?? "" },
                { "printer", printer ?? "" }, { "paper", paper ?? "" }, { "sheets", sheets }
            };
        }

        // ---------------------------------------------------------------- impressão em segundo plano

        void StartPrint(PrintJob job)
        {
            // Printer, config values and preset are resolved on the UI thread; the worker thread
            // uses only these captured values.
            string printer = Printer(job.PrinterHint);
            bool roll = site == null || site.Roll;
            string outFile = cfg.Get("saida", null);
            // Per-size paper override looked up under "papel." + Mm(W) + "x" + Mm(H).
            string forced = cfg.Get("papel." + Printing.Mm(job.W) + "x" + Printing.Mm(job.H), null);
            Preset preset = Presets.Active(cfg, printer);

            Interlocked.Increment(ref printing);
            new Thread(() =>
            {
                PrintResult r;
                // The checks run in order: a page error, then a page count that is zero or differs
                // from Total (3 of 4 gives "faltaram folhas (3 de 4)"), then a missing printer,
                // and only then the real print.
                if (job.Error != null)
                    r = new PrintResult { Error = job.Error };
                else if (job.Pages.Count == 0 || job.Pages.Count != job.Total)
                    r = new PrintResult { Error = "faltaram folhas (" + job.Pages.Count + " de " + job.Total + ")" };
                else if (printer == null)
                    r = new PrintResult { Error = "nenhuma impressora instalada neste computador" };
                else
                {
                    try { r = Printing.Print(printer, job, roll, outFile, forced, preset); }
                    catch (Exception e)
                    {
                        var pe = e as PrintException;
                        // A PrintException supplies its own Detail; any other exception reports
                        // its type name.
                        r = new PrintResult { Error = e.Message, Detail = pe != null ? pe.Detail : e.GetType().Name };
                    }
                }

                App.Log("IMPRESSÃO " + (r.Ok ? "ok" : "ERRO") + " · impressora=" + printer +
                        " · pedido=" + Printing.Mm(job.W) + "x" + Printing.Mm(job.H) +
                        " drv=\"" + job.Drv + "\" · folhas=" + r.Sheets +
                        " · " + (r.Ok ? r.Detail : r.Error + (r.Detail != null ? " [" + r.Detail + "]" : "")));

                // The counter drops before the reply is posted, so a close right after "done" does
                // not warn.
                Interlocked.Decrement(ref printing);
                // The reply is marshalled to the UI thread; if the form's handle is gone,
                // BeginInvoke throws and the reply is dropped.
                try { BeginInvoke(new Action(() => Send(Done(job.Id, r.Ok, r.Error, printer, r.Paper, r.Sheets)))); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                prevState = WindowState;
                // Passing through Normal before Maximized makes the now borderless window maximize
                // again at full size.
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Leaving fullscreen restores the border and the state saved on entry.
                WindowState = prevState;
            }
            fullscreen = !fullscreen;
        }

        void OpenSettings()
        {
            using (var f = new SettingsForm(cfg, siteUrl, Printer("")))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The browser navigates, and "site" is saved, only on OK with a different URL.
                if (f.NewUrl != null && f.NewUrl != siteUrl)
                {
                    siteUrl = f.NewUrl;
                    site = Sites.ForUrl(siteUrl);
                    cfg.Set("site", siteUrl);
                    web.CoreWebView2.Navigate(siteUrl);
                }
            }
        }
    }
}
