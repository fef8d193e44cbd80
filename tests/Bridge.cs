using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelbeTia.Tests
{
    // MainForm as the program creates it, over the WebView2 stand-in: the page's lines go
    // in through Console.In, what the program sends the page comes out of Console.Out.
    sealed class Bridge : IDisposable
    {
        /// <summary>
        /// ReadLine blocks until the test queues a line. Once CompleteAdding is called and the
        /// queue is empty, it returns null, which the reader sees as end of input.
        /// </summary>
        sealed class Lines : TextReader
        {
            public readonly BlockingCollection<string> Queue = new BlockingCollection<string>();
            public override string ReadLine() { string l; return Queue.TryTake(out l, -1) ? l : null; }
        }

        readonly Lines page = new Lines();
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Captured before SetIn/SetOut so Dispose can put the real console back.
        /// </summary>
        readonly TextReader oldIn = Console.In;
        readonly TextWriter oldOut = Console.Out;
        readonly string[] settings;
        int seen;
        public readonly MainForm Form;

        // settings: "key=value" set in config.txt for this form, and cleared after it.
        public Bridge(string url, params string[] settings)
        {
            Directory.CreateDirectory(App.DataDir);
            this.settings = settings;
            foreach (string kv in settings)
                Config.Load().Set(kv.Split('=')[0], kv.Substring(kv.IndexOf('=') + 1));
            Console.SetIn(page);
            Console.SetOut(output);
            // Loaded after the settings are written, so the form starts with them.
            Form = new MainForm(Config.Load(), url, false);
            Form.Show();
            // The constructor returns only after the page was sent to url. That line is consumed
            // here.
            Wait("navigate " + url);
        }

        public void Say(string line) { page.Queue.Add(line); }

        public string Say(string line, string answer) { Say(line); return Wait(answer); }

        // Pumps the form's messages until a line the page got holds the text; returns it.
        public string Wait(string text)
        {
            // Polls every 10 ms for up to 30 s, pumping messages so the form can handle queued
            // lines. On timeout it throws with all output so far.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
                string[] all = output.ToString().Split('\n');
                // The last split piece is a line not yet ended by a newline, so it is skipped.
                // Lines before seen are never rescanned, and each line can satisfy only one Wait.
                for (int i = seen; i < all.Length - 1; i++)
                    if (all[i].Contains(text)) { seen = i + 1; return all[i].Trim(); }
            }
            throw new Exception("the page got no \"" + text + "\":\n" + output);
        }

        public string Output { get { return output.ToString(); } }

        public void Dispose()
        {
            // Stops the queue first so a ReadLine waiting on it returns null instead of blocking.
            page.Queue.CompleteAdding();
            Form.Dispose();
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            // An empty value reads back as the default, which is how settings are cleared.
            foreach (string kv in settings) Config.Load().Set(kv.Split('=')[0], "");
        }
    }
}
