/*
 * Drives a MainForm through Bridge with lines as the page would send them. Each test checks either
 * the answer line or the form state that follows. A line holding only an address asks the form to
 * navigate.
 */
using System.Windows.Forms;
using Xunit;

namespace VelbeTia.Tests
{
    public class BridgeTests
    {
        const string Site = "https://d1070.velbetia.example/";

        [Fact]
        public void HelloAnswersVersionAndPrinter()
        {
            using (var b = new Bridge(Site))
            {
                // The hello answer carries the program version and the printer queue name.
                string a = b.Say("{\"t\":\"hello\"}", "\"t\":\"hello\"");
                Assert.Contains("\"version\":\"1.1.1\"", a);
                Assert.Contains("\"printer\":\"EPSON-SL-D1000\"", a);
            }
        }

        [Fact]
        public void FullscreenTogglesTheBorder()
        {
            using (var b = new Bridge(Site))
            {
                b.Say("{\"t\":\"fullscreen\"}");
                // Fullscreen sends no answer, so a hello round trip is awaited before the border
                // is read.
                b.Say("{\"t\":\"hello\"}", "\"t\":\"hello\"");
                Assert.Equal(FormBorderStyle.None, b.Form.FormBorderStyle);
                b.Say("{\"t\":\"fullscreen\"}");
                b.Say("{\"t\":\"hello\"}", "\"t\":\"hello\"");
                Assert.Equal(FormBorderStyle.Sizable, b.Form.FormBorderStyle);
            }
        }

        [Fact]
        public void OnlyVelbeTiaPagesOpenInside()
        {
            using (var b = new Bridge(Site))
            {
                b.Say("https://example.org/");
                // The second navigation is awaited so the first line has been handled. The outside
                // address must then appear nowhere in the output.
                b.Say("https://d1070.velbetia.example/x", "navigate https://d1070.velbetia.example/x");
                Assert.DoesNotContain("example.org", b.Output);
            }
        }

        [Fact]
        public void GoForAnUnknownJobIsRefused()
        {
            using (var b = new Bridge(Site))
            {
                string a = b.Say("{\"t\":\"go\",\"id\":\"j9\"}", "\"t\":\"done\"");
                Assert.Contains("\"ok\":false", a);
                Assert.Contains("trabalho de impressão desconhecido", a);
            }
        }

        [Fact]
        public void AJobShortOfPagesIsRefused()
        {
            using (var b = new Bridge(Site))
            {
                b.Say("{\"t\":\"job\",\"id\":\"j1\",\"w\":102,\"h\":152,\"total\":2}");
                b.Say("{\"t\":\"page\",\"id\":\"j1\",\"i\":0,\"data\":\"AA==\"}");
                // The job promised two pages but received one, so go refuses it and reports the
                // count received out of the total.
                string a = b.Say("{\"t\":\"go\",\"id\":\"j1\"}", "\"t\":\"done\"");
                Assert.Contains("faltaram folhas (1 de 2)", a);
            }
        }
    }
}
