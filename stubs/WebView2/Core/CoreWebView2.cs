// Stand-in for the WebView2 browser, which runs only on Windows: only the members that
// VelbeTia's MainForm calls. The page is a line channel. Each line on standard input is
// what the page does: a line starting with "{" is a string the page posts, any other line
// a link the page follows. What the program posts to the page, each navigation and each
// reload are written as lines to standard output. No script runs here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions
    {
        // The program is compiled against this constructor, with its defaults.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            // Only the language is kept. The browser arguments and the other options are dropped
            // and have no effect.
            Language = language;
        }

        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "stand-in"; } }

        /// <summary>
        /// Does nothing here, and no loader library is looked for in the folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Ignores both folders and the options and completes at once, whereas the real
            // environment starts a browser process with that user data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

#pragma warning disable 67 // NewWindowRequested and ProcessFailed are never raised here
    public class CoreWebView2
    {
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        readonly List<string> scripts = new List<string>();
        string url;
        Thread reader;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            url = uri;
            Output("navigate " + uri);
            // The title becomes the address itself, whereas the real title comes from the loaded
            // document.
            DocumentTitle = uri;
            DocumentTitleChanged?.Invoke(this, null);
            if (reader != null) return;
            TextReader input = Console.In;
            reader = new Thread(() => Read(input)) { IsBackground = true };
            reader.Start();
        }

        public void Reload() { Output("reload " + url); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Output(webMessageAsJson); }

        static void Output(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }

        void Read(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string l = line.Trim();
                if (l.Length > 0) ui.Post(_ => Page(l), null);
            }
        }

        void Page(string line)
        {
            if (line.StartsWith("{"))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(url, line));
            else
                Navigate(line);
        }
    }
}
