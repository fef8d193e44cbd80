/*
 * Hooks assembly resolution and extracts bundled binaries before any window exists. It then loads
 * the config and picks the site from the first argument that is not "--debug", falling back to the
 * saved "site" setting. Only when neither yields a URL does it ask through SiteForm, and then it
 * runs MainForm.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VelbeTia
{
    // ------------------------------------------------------------------
    //  Início: VelbeTia.exe [site ou endereço] [--debug]
    // ------------------------------------------------------------------
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += App.Resolve;
            App.ExtractBinaries();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Config cfg = Config.Load();
            bool debug = args.Contains("--debug");
            // When Sites.ToUrl gives null for the argument, or there is no argument, the saved
            // site is tried next.
            string url = Sites.ToUrl(args.FirstOrDefault(a => a != "--debug"))
                ?? Sites.ToUrl(cfg.Get("site", null));
            if (url == null)
            {
                using (var f = new SiteForm())
                {
                    // Cancelling the dialog ends the program without saving anything or showing
                    // the main window.
                    if (f.ShowDialog() != DialogResult.OK) return;
                    url = f.Url;
                }
                // Only a site picked in the dialog is stored, and a URL from the command line is
                // not saved here.
                cfg.Set("site", url);
            }
            Shortcuts.Ensure(cfg);
            Run(cfg, url, debug);
        }

        // Fora do Main: o WebView2 só pode ser carregado depois do App.Resolve ligado.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(Config cfg, string url, bool debug)
        {
            Application.Run(new MainForm(cfg, url, debug));
        }
    }
}
