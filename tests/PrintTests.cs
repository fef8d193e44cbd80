/*
 * Sends whole print jobs through Bridge as job, page and go lines. Each test checks the done
 * answer, the PDF written to the path set under the saida key, or the settings form. Jobs get
 * unique ids so one test's pages never join another's. Presets and config keys a test sets are
 * cleared at its end, since the data folder is shared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace VelbeTia.Tests
{
    // Printing through the bridge, on the stand-in queue that stubs/setup adds.
    public class PrintTests
    {
        const string Site = "https://d1070.velbetia.example/";
        const string Queue = "EPSON-SL-D1000";
        readonly string pdf = Path.Combine(App.DataDir, "saida.pdf");

        /// <summary>
        /// Returns a solid w by h image as base64 PNG, the form a page line carries in data.
        /// </summary>
        static string Png(int w, int h)
        {
            using (var b = new Bitmap(w, h))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.SkyBlue);
                b.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // A job of one page a copies count, the first portrait and the others landscape.
        static string Print(Bridge b, double w, double h, params int[] copies)
        {
            string id = "j" + Guid.NewGuid().ToString("N");
            // Page i is asked for copies[i] times, so total counts page lines, not sheets. For
            // example, copies 2, 1 gives total 2 and three sheets.
            b.Say("{\"t\":\"job\",\"id\":\"" + id + "\",\"w\":" + w + ",\"h\":" + h + ",\"total\":" + copies.Length + "}");
            for (int i = 0; i < copies.Length; i++)
                b.Say("{\"t\":\"page\",\"id\":\"" + id + "\",\"i\":" + i + ",\"copies\":" + copies[i] +
                      ",\"data\":\"" + (i == 0 ? Png(60, 90) : Png(90, 60)) + "\"}");
            return b.Say("{\"t\":\"go\",\"id\":\"" + id + "\"}", "\"t\":\"done\"");
        }

        [Fact]
        public void AJobPrintsItsSheetsOnThePaperOfItsSize()
        {
            File.Delete(pdf);
            using (var b = new Bridge(Site, "saida=" + pdf))
            {
                string a = Print(b, 102, 152, 2, 1);
                Assert.Contains("\"ok\":true", a);
                Assert.Contains("\"sheets\":3", a);
                Assert.Contains("\"paper\":\"Personalizado 102 x 152 mm", a);
            }
            // Latin-1 maps each byte to one char, so the binary PDF can be searched as text.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pdf));
            // 102 x 152 mm at 72 points per 25.4 mm is 289.134 x 430.866 points. There is one
            // MediaBox per sheet, so there are three.
            Assert.Equal(3, Regex.Matches(text, @"/MediaBox \[ 0 0 289\.13\d* 430\.86\d* \]").Count);
        }

        [Fact]
        public void AJobWiderThanThePrinterIsRefused()
        {
            File.Delete(pdf);
            using (var b = new Bridge(Site, "saida=" + pdf))
            {
                // A 250 mm width is refused and no PDF is written.
                string a = Print(b, 250, 300, 1);
                Assert.Contains("\"ok\":false", a);
                Assert.Contains("A impressora não aceitou o papel de 250 x 300 mm", a);
            }
            Assert.False(File.Exists(pdf));
        }

        [Fact]
        public void APaperForcedInConfigIsUsed()
        {
            // The papel.102x152 key forces the paper used for 102 x 152 mm jobs, here Letter
            // instead of a custom size.
            using (var b = new Bridge(Site, "saida=" + pdf, "papel.102x152=1"))
            {
                string a = Print(b, 102, 152, 1);
                Assert.Contains("\"ok\":true", a);
                Assert.Contains("\"paper\":\"Letter", a);
            }
        }

        [Fact]
        public void TheChosenConfigurationIsPrintedWith()
        {
            byte[] dm = Printing.EditDevMode(IntPtr.Zero, Queue, null);
            // The queue's buffer, changed by Tweak, is saved as preset Foto. Its config key makes
            // the job print with it, and the answer names it with its paper type.
            Presets.Save(Queue, "Foto", Printing.Tweak(dm, 0, 0, 258));
            using (var b = new Bridge(Site, "saida=" + pdf, Presets.ConfigKey(Queue) + "=Foto"))
            {
                string a = Print(b, 102, 152, 1);
                Assert.Contains("\"ok\":true", a);
                Assert.Contains("config. Foto · Fosco", a);
            }
            Presets.Delete(Queue, "Foto");
        }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void SettingsListPapersDescribeAndSave()
        {
            Directory.CreateDirectory(App.DataDir);
            Presets.Save(Queue, "Foto", Printing.Tweak(Printing.DefaultDevMode(Queue), 0, 0, 257));
            var cfg = Config.Load();
            using (var f = new SettingsForm(cfg, Site, null))
            {
                f.Show();
                var printers = Field<ComboBox>(f, "cbPrinter");
                // Picking the queue fills the paper list, which must hold Letter.
                printers.SelectedItem = Queue;
                Assert.Contains(Field<ListView>(f, "lv").Items.Cast<ListViewItem>(), i => i.Text == "Letter");
                Field<ComboBox>(f, "cbCfg").SelectedItem = "Foto";
                Assert.Contains("Tipo de papel: Acetinado", Field<Label>(f, "lblDesc").Text);
                ((Button)f.AcceptButton).PerformClick();
            }
            // Accept stores the queue under impressora and the preset under the queue's key. A
            // fresh Load shows the preset choice was written out.
            Assert.Equal(Queue, cfg.Get("impressora", null));
            Assert.Equal("Foto", Config.Load().Get(Presets.ConfigKey(Queue), null));
            cfg.Set("impressora", "");
            cfg.Set(Presets.ConfigKey(Queue), "");
            Presets.Delete(Queue, "Foto");
        }
    }
}
