/*
 * Checks the rules beneath the bridge: site keys and addresses, which pages may open, paper
 * choice, device buffers, presets and config. Tests share the config and preset data, and Bridge
 * swaps Console.In and Console.Out. For that reason the assembly attribute turns off parallel runs
 * for all test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeTia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SitesTurnKeysAndAddressesIntoUrls()
        {
            // ToUrl trims and lowercases a key into its address and adds a trailing slash to an
            // http address. It gives null for an unknown word or another scheme.
            Assert.Equal("https://d1070.velbetia.example/", Sites.ToUrl(" D1070 "));
            Assert.Equal("http://localhost:8080/", Sites.ToUrl("http://localhost:8080"));
            Assert.Null(Sites.ToUrl("lixo"));
            Assert.Null(Sites.ToUrl("ftp://d1070.velbetia.example/"));
            // ForUrl finds the site from either host form, ignoring the path.
            Assert.Equal("d800", Sites.ForUrl("https://velbetia-d800.netlify.app/x").Key);
            Assert.Equal("d1070", Sites.ForUrl("https://d1070.velbetia.example/fotos").Key);
            Assert.Null(Sites.ForUrl("https://example.org/"));
        }

        [Fact]
        public void SitesAllowOnlyVelbeTiaPages()
        {
            string site = "https://d1070.velbetia.example/";
            // Any https velbetia.example page, the velbetia netlify form and about:blank are
            // allowed. Plain http, other hosts and other netlify sites are refused.
            Assert.True(Sites.Allowed(new Uri("https://d800.velbetia.example/x"), site));
            Assert.True(Sites.Allowed(new Uri("https://velbetia-d800.netlify.app/"), site));
            Assert.True(Sites.Allowed(new Uri("about:blank"), site));
            Assert.False(Sites.Allowed(new Uri("http://d1070.velbetia.example/"), site));
            Assert.False(Sites.Allowed(new Uri("https://example.org/"), site));
            Assert.False(Sites.Allowed(new Uri("https://other.netlify.app/"), site));
            Assert.True(Sites.Allowed(new Uri("http://127.0.0.1:5000/x"), "http://localhost:8080/"));
            Assert.False(Sites.Allowed(new Uri("http://localhost:8080/"), site));
        }

        static Paper P(string name, int id, double w, double h) { return new Paper { Name = name, Id = id, W = w, H = h }; }

        [Fact]
        public void ChooseTakesThePaperOfTheSize()
        {
            var list = new List<Paper> { P("A4", 9, 210, 297), P("10x15", 300, 101.6, 152.4) };
            // The last argument marks a roll printer. Here 101.6 x 152.4 is close enough to 102 x
            // 152 to be taken.
            Assert.Equal(300, Printing.Choose(list, 102, 152, "", true).Id);

            // Rodado: serve numa impressora de folhas, não num rolo.
            var turned = new List<Paper> { P("15x10", 301, 152.4, 101.6) };
            Assert.Equal(301, Printing.Choose(turned, 102, 152, "", false).Id);
            // A sideways paper fits a sheet printer, but a roll gets a custom paper instead.
            Assert.True(Printing.Choose(turned, 102, 152, "", true).Custom);

            // A pista do driver alarga a tolerância.
            var near = new List<Paper> { P("Foto 10x15", 302, 100, 150) };
            // 100 x 150 falls 2 mm short each way, so it is accepted only with the driver hint
            // foto.
            Assert.Equal(302, Printing.Choose(near, 102, 152, "foto", false).Id);
            Assert.True(Printing.Choose(near, 102, 152, "", false).Custom);

            // Sem margens ganha do tamanho exato.
            var both = new List<Paper> { P("10x15", 300, 102, 152), P("10x15 (sem margem)", 303, 101.6, 152.4) };
            // Both papers fit, and the borderless one wins over the exact size.
            Assert.Equal(303, Printing.Choose(both, 102, 152, "", true).Id);
        }

        [Fact]
        public void ChooseWithNothingNearGivesACustomPaper()
        {
            // With nothing near, Choose builds a custom paper of the exact size asked, id 256,
            // named in millimetres.
            Paper p = Printing.Choose(new List<Paper> { P("A4", 9, 210, 297) }, 102, 152, "", true);
            Assert.True(p.Custom);
            Assert.Equal(256, p.Id);
            Assert.Equal("Personalizado 102 x 152 mm", p.Name);
            Assert.Equal(102, p.W);
            Assert.Equal(152, p.H);
        }

        // DEVMODEW público (220 bytes) com o nome do dispositivo e os campos dados.
        internal static byte[] DevMode(string device, int fields = 0, short quality = 0, short color = 0, int media = 0)
        {
            // Fields sit at DEVMODEW offsets: the name from 0, dmSize at 68, dmFields at 72,
            // dmPrintQuality at 90, dmColor at 92 and dmMediaType at 196.
            byte[] dm = new byte[220];
            Encoding.Unicode.GetBytes(device).CopyTo(dm, 0);
            BitConverter.GetBytes((short)220).CopyTo(dm, 68);
            BitConverter.GetBytes(fields).CopyTo(dm, 72);
            BitConverter.GetBytes(quality).CopyTo(dm, 90);
            BitConverter.GetBytes(color).CopyTo(dm, 92);
            BitConverter.GetBytes(media).CopyTo(dm, 196);
            return dm;
        }

        [Fact]
        public void UsableChecksSizeAndDevice()
        {
            // A buffer passes when its device name matches the queue ignoring case, or when its
            // length equals the size given. A buffer longer than its dmSize, or null, fails.
            Assert.True(Printing.Usable(DevMode("EPSON-SL-D1000"), "epson-sl-d1000", 300));
            Assert.True(Printing.Usable(DevMode("Outra"), "EPSON-SL-D1000", 220));
            Assert.False(Printing.Usable(DevMode("Outra"), "EPSON-SL-D1000", 300));
            byte[] longer = DevMode("EPSON-SL-D1000").Concat(new byte[4]).ToArray();
            Assert.False(Printing.Usable(longer, "EPSON-SL-D1000", 224));
            Assert.False(Printing.Usable(null, "EPSON-SL-D1000", 220));
        }

        [Fact]
        public void DescribeReadsMediaQualityAndColour()
        {
            var media = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(257, "Brilhante") };
            // The fields mask marks media, quality and colour as set. Quality -4 then reads as
            // Alta, colour 1 as black and white, and media 257 by its driver name.
            Printing.DevInfo d = Printing.Describe("p", DevMode("p", 0x02000000 | 0x0400 | 0x0800, -4, 1, 257), media);
            Assert.Equal("Brilhante", d.Media);
            Assert.Equal("Alta", d.Quality);
            Assert.True(d.Mono);
            Assert.False(d.Plain);
            Assert.Equal("Tipo de papel: Brilhante · Qualidade: Alta · Preto e branco", d.Text());

            // Media 1 reads as plain paper, and a positive quality reads as dpi.
            d = Printing.Describe("p", DevMode("p", 0x02000000 | 0x0400 | 0x0800, 360, 2, 1), media);
            Assert.Equal("Papel comum", d.Media);
            Assert.True(d.Plain);
            Assert.Equal("360 dpi", d.Quality);
            Assert.False(d.Mono);

            // With no field marked, the media is left to the driver and the colour reads as
            // Colorido.
            d = Printing.Describe("p", DevMode("p"), media);
            Assert.Equal("Tipo de papel: definido dentro do driver · Colorido", d.Text());
        }

        [Fact]
        public void PresetsAreSavedChosenAndDeleted()
        {
            Directory.CreateDirectory(App.DataDir);
            var cfg = Config.Load();
            byte[] dm = DevMode("Fila");
            // CleanName trims, turns the slash into an underscore and drops the trailing dot. Save
            // and Load clean alike, so the raw name finds the preset.
            Assert.Equal("Foto_brilho", Presets.CleanName(" Foto/brilho. "));
            Presets.Save("Fila", "Foto/brilho", dm);
            Assert.Equal(new[] { "Foto_brilho" }, Presets.Names("Fila"));
            Assert.Equal(dm, Presets.Load("Fila", "Foto/brilho").Dm);

            // Active stays null until the queue's key names a preset. It turns null again after
            // that preset is deleted, though the key still names it.
            Assert.Null(Presets.Active(cfg, "Fila"));
            cfg.Set(Presets.ConfigKey("Fila"), "Foto_brilho");
            Assert.Equal("Foto_brilho", Presets.Active(Config.Load(), "Fila").Name);

            Presets.Delete("Fila", "Foto_brilho");
            Assert.Empty(Presets.Names("Fila"));
            Assert.Null(Presets.Active(cfg, "Fila"));
            cfg.Set(Presets.ConfigKey("Fila"), "");
        }

        [Fact]
        public void ConfigKeepsWhatIsSet()
        {
            Directory.CreateDirectory(App.DataDir);
            // A value holding an equals sign comes back whole, and an empty value makes Get return
            // its default.
            Config.Load().Set("saida", "/tmp/x = y.pdf");
            Assert.Equal("/tmp/x = y.pdf", Config.Load().Get("saida", null));
            Config.Load().Set("saida", "");
            Assert.Equal("nenhuma", Config.Load().Get("saida", "nenhuma"));
        }

        [Fact]
        public void SiteFormOkGivesTheChosenModelsUrl()
        {
            using (var f = new SiteForm())
            {
                f.Show();
                // Choosing d800 and accepting closes the form with OK and that site's address.
                f.Controls.OfType<ListBox>().Single().SelectedItem = Sites.All.First(s => s.Key == "d800");
                ((Button)f.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Equal("https://d800.velbetia.example/", f.Url);
            }
        }
    }
}
