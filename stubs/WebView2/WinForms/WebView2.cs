// Stand-in for the WebView2 browser control, which runs only on Windows: only the members
// that VelbeTia's MainForm calls. It paints the address of the page it is at; the page
// itself is the line channel of CoreWebView2 (Core/CoreWebView2.cs).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.DocumentTitleChanged += (s, e) => Invalidate();
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null && CoreWebView2.DocumentTitle != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle, Font, ClientRectangle, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
