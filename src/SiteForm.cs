/*
 * First-run dialog that lists every Site and returns the chosen one's Url. Double-clicking an
 * entry or pressing Continuar sets Url and closes with OK; closing any other way leaves Url null
 * without an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelbeTia
{
    // ------------------------------------------------------------------
    //  First run: choose the printer model
    // ------------------------------------------------------------------
    class SiteForm : Form
    {
        public string Url;
        readonly ListBox lb = new ListBox();

        public SiteForm()
        {
            Text = "VelbeTia — qual é a impressora?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 10.5f);
            ClientSize = new Size(460, 330);
            // A failure to extract the icon is ignored and the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            Controls.Add(new Label {
                Text = "Escolha o modelo da impressora deste laboratório:",
                AutoSize = true, Location = new Point(16, 14) });
            lb.SetBounds(16, 44, 428, 220);
            lb.IntegralHeight = false;
            foreach (Site s in Sites.All) lb.Items.Add(s);
            // The first site is preselected so Continuar works immediately.
            lb.SelectedIndex = 0;
            lb.DoubleClick += (s, e) => Ok();
            Controls.Add(lb);
            Button ok = new Button { Text = "Continuar" };
            ok.SetBounds(324, 278, 120, 34);
            ok.Click += (s, e) => Ok();
            Controls.Add(ok);
            AcceptButton = ok;
        }

        void Ok()
        {
            Site s = lb.SelectedItem as Site;
            // Ignores the action when nothing is selected, keeping the dialog open.
            if (s == null) return;
            Url = s.Url;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
