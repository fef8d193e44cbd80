/*
 * Creates desktop and Start-menu shortcuts to the running executable, at most once per executable
 * path. The path is recorded under the config key "atalho" only after both shortcuts are written,
 * so a failure is just logged and the next call tries again. Create drives the WScript.Shell COM
 * object late-bound through dynamic.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace VelbeTia
{
    // ------------------------------------------------------------------
    //  Shortcut on the desktop and in the Start menu (once per program location)
    // ------------------------------------------------------------------
    static class Shortcuts
    {
        public static void Ensure(Config cfg)
        {
            string exe = Application.ExecutablePath;
            // Already done for this exact path; running the program from another location creates
            // the shortcuts again.
            if (cfg.Get("atalho", "") == exe) return;
            try
            {
                Create(Path.Combine(Environment.GetFolderPath(
                       Environment.SpecialFolder.DesktopDirectory), "VelbeTia.lnk"), exe);
                Create(Path.Combine(Environment.GetFolderPath(
                       Environment.SpecialFolder.Programs), "VelbeTia.lnk"), exe);
                // Reached only if both Create calls succeeded.
                cfg.Set("atalho", exe);
            }
            catch (Exception ex) { App.Log("atalho: " + ex.Message); }
        }

        // Build the .lnk through the Windows Shell, no InteropServices needed.
        static void Create(string lnk, string exe)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(t);
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            // Uses icon index 0 of the executable itself.
            link.IconLocation = exe + ",0";
            link.Description = "VelbeTia";
            link.Save();
        }
    }
}
