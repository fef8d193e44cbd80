/*
 * Settings dialog where the user picks the site model, the Windows printer and a named print
 * configuration, which is stored driver data for that printer; it also lists the papers the driver
 * offers. Changing the printer reloads the paper list and the configuration list, and changing the
 * configuration refreshes the description label, which also enables or disables the edit and
 * delete buttons. New and edit open the driver dialog through RunDriver, which saves the returned
 * bytes under the chosen name and then reloads the list with that name selected. The printer and
 * configuration choices reach Config only in Save, which also sets NewUrl and closes with OK. The
 * one exception is deleting a configuration, which clears a stored choice that pointed at it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelbeTia
{
    // ------------------------------------------------------------------
    //  Tela de configuração: escolher o modelo e a impressora, e ver/criar
    //  papéis e configurações próprias do VelbeTia.
    // ------------------------------------------------------------------
    class SettingsForm : Form
    {
        /// <summary>
        /// Always item 0 of cbCfg; SelectedConfig treats index 0 (or -1) as "no stored
        /// configuration" and returns null.
        /// </summary>
        const string WinDefault = "Padrão do Windows (Preferências de impressão)";

        readonly ComboBox cbSite = new ComboBox();
        readonly ComboBox cbPrinter = new ComboBox();
        readonly ComboBox cbCfg = new ComboBox();
        readonly ListView lv = new ListView();
        readonly Label lblDesc = new Label();         
        /// <summary>
        /// Readonly, so assigned in the constructor; ShowDesc enables both only while a named
        /// configuration is selected.
        /// </summary>
        readonly Button bEdit, bDel;
        readonly Config cfg;
        /// <summary>
        /// Printer used when the "Automática" entry (index 0) is chosen; it may be null, and then
        /// the paper and configuration lists stay empty.
        /// </summary>
        readonly string autoPrinter;

        /// <summary>
        /// Set only by Save: the chosen Site's Url, or the raw string when the starting URL matched
        /// no known site.
        /// </summary>
        public string NewUrl;

        public SettingsForm(Config cfg, string siteUrl, string autoPrinter)
        {
            this.cfg = cfg;
            this.autoPrinter = autoPrinter;
            Text = "VelbeTia — impressora";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(660, 650);

            AddLabel("Modelo (site do VelbeTia)", 16, 14);
            cbSite.DropDownStyle = ComboBoxStyle.DropDownList;
            cbSite.SetBounds(16, 36, 628, 28);
            // An unknown siteUrl is appended as a plain string, so the current value stays
            // selected and Save can hand it back unchanged.
            foreach (Site s in Sites.All) cbSite.Items.Add(s);
            Site found = Sites.ForUrl(siteUrl);
            if (found != null) cbSite.SelectedItem = found;
            else { cbSite.Items.Add(siteUrl); cbSite.SelectedItem = siteUrl; }
            Controls.Add(cbSite);

            AddLabel("Impressora no Windows", 16, 74);
            cbPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPrinter.SetBounds(16, 96, 628, 28);
            // Item 0 is the automatic choice and shows which printer it currently resolves to;
            // SelectedPrinter and Save both read index 0 as "no explicit printer".
            cbPrinter.Items.Add("Automática (" + (autoPrinter ?? "nenhuma encontrada") + ")");
            foreach (string p in PrinterSettings.InstalledPrinters) cbPrinter.Items.Add(p);
            // The stored name must equal an installed printer exactly; an empty name, or one no
            // longer installed, falls back to index 0 (automatic).
            string want = cfg.Get("impressora", "");
            bool did = false;
            if (want.Length > 0)
            {
                int idx = cbPrinter.Items.IndexOf(want);
                if (idx >= 0) { cbPrinter.SelectedIndex = idx; did = true; }
            }
            if (!did) cbPrinter.SelectedIndex = 0;
            Controls.Add(cbPrinter);

            // ---- configuração da impressão ----
            GroupBox gb = new GroupBox();
            gb.Text = "Papel e qualidade das impressões do VelbeTia";
            gb.SetBounds(16, 136, 628, 178);
            Controls.Add(gb);

            gb.Controls.Add(new Label { Text = "Configuração usada:",
                AutoSize = true, Location = new Point(12, 28) });
            cbCfg.DropDownStyle = ComboBoxStyle.DropDownList;
            cbCfg.SetBounds(140, 24, 474, 28);
            gb.Controls.Add(cbCfg);

            lblDesc.SetBounds(12, 60, 602, 58);
            gb.Controls.Add(lblDesc);

            Button bNew = new Button { Text = "Nova configuração…" };
            bNew.SetBounds(12, 128, 170, 32);
            bNew.Click += (s, e) => NewConfig();
            gb.Controls.Add(bNew);

            bEdit = new Button { Text = "Alterar…" };
            bEdit.SetBounds(190, 128, 100, 32);
            bEdit.Click += (s, e) => EditConfig();
            gb.Controls.Add(bEdit);

            bDel = new Button { Text = "Apagar" };
            bDel.SetBounds(298, 128, 90, 32);
            bDel.Click += (s, e) => DeleteConfig();
            gb.Controls.Add(bDel);

            Label hint = new Label {
                Text = "Abre a janela do driver: escolha tipo de papel, qualidade e sem margens. " +
                       "Vale só para o VelbeTia.",
                Location = new Point(396, 124), Size = new Size(222, 46),
                ForeColor = Color.DimGray };
            hint.Font = new Font("Segoe UI", 8f);
            gb.Controls.Add(hint);

            AddLabel("Papéis que o driver oferece (o programa escolhe sozinho pelo tamanho)",
                16, 326);
            lv.View = System.Windows.Forms.View.Details;
            lv.FullRowSelect = true;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.SetBounds(16, 348, 628, 230);
            lv.Columns.Add("Nome", 380);
            lv.Columns.Add("Medida (mm)", 150);
            lv.Columns.Add("Código", 70);
            Controls.Add(lv);

            Button bPapel = AddButton("Preferências do Windows…", 16, 588, 190);
            // Opens the Windows printing preferences of the selected printer through printui;
            // double quotes are removed from the name so it cannot break out of the quoted
            // argument.
            bPapel.Click += (s, e) => {
                string p = SelectedPrinter();
                if (p != null)
                    System.Diagnostics.Process.Start("rundll32.exe",
                        "printui.dll,PrintUIEntry /e /n \"" + p.Replace("\"", "") + "\"");
            };

            Button bReg = AddButton("Registro…", 214, 588, 100);
            bReg.Click += (s, e) => {
                // Opens the program's log file in Notepad, only when it already exists.
                string f = Path.Combine(App.DataDir, "registro.txt");
                if (File.Exists(f)) System.Diagnostics.Process.Start("notepad.exe", "\"" + f + "\"");
            };
            Button bSave = AddButton("Salvar", 448, 588, 94);
            bSave.Click += (s, e) => Save();
            Button bCancel = AddButton("Cancelar", 550, 588, 94);
            // Cancel closes the dialog without Save, so the printer and configuration choices are
            // left as they were.
            bCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = bSave; CancelButton = bCancel;

            AddLabel("VelbeTia para Windows " + App.Version + " · Ctrl+Shift+P abre esta tela · F11 tela cheia",
                16, 626).ForeColor = Color.Gray;

            // The first load is explicit because the printer index was already set before the
            // handler below is attached; on each later printer change, LoadConfigs(null) reselects
            // the choice stored for that printer.
            LoadPapers();
            LoadConfigs(null);
            cbPrinter.SelectedIndexChanged += (s, e) => { LoadPapers(); LoadConfigs(null); };
            cbCfg.SelectedIndexChanged += (s, e) => ShowDesc();
        }

        Label AddLabel(string text, int x, int y)
        {
            Label l = new Label { Text = text, AutoSize = true, Location = new Point(x, y) };
            Controls.Add(l);
            return l;
        }
        Button AddButton(string text, int x, int y, int w)
        {
            Button b = new Button { Text = text };
            b.SetBounds(x, y, w, 30);
            Controls.Add(b);
            return b;
        }

        string SelectedPrinter()
        {
            // Index 0 ("Automática") or no selection yields autoPrinter, which may be null.
            return cbPrinter.SelectedIndex <= 0 ? autoPrinter :
                (string)cbPrinter.SelectedItem;
        }

        /// <summary>
        /// Fills one row per driver paper with name, size in mm and numeric id. If listing fails, a
        /// single row shows the error, and with no printer the list stays empty. BeginUpdate and
        /// EndUpdate batch the redraw.
        /// </summary>
        void LoadPapers()
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            string p = SelectedPrinter();
            if (p != null)
            {
                try
                {
                    foreach (Paper pa in Printing.ListPapers(p))
                        lv.Items.Add(new ListViewItem(new[] {
                            pa.Name,
                            Printing.Mm(pa.W) + " x " + Printing.Mm(pa.H),
                            pa.Id.ToString()
                        }));
                }
                catch (Exception ex) { lv.Items.Add("erro: " + ex.Message); }
            }
            lv.EndUpdate();
        }

        // ------------------------------------------------------------------
        //  configurações do VelbeTia
        // ------------------------------------------------------------------

        // Reconstrói a lista de configurações do programa para a impressora atual.
        void LoadConfigs(string select)
        {
            string p = SelectedPrinter();
            cbCfg.Items.Clear();
            cbCfg.Items.Add(WinDefault);
            if (p != null)
                foreach (string n in Presets.Names(p)) cbCfg.Items.Add(n);

            // A non-null select overrides the stored choice, and an empty string picks WinDefault.
            // A name not in the list gives -1, which becomes 0. For example, a stored name whose
            // preset was deleted falls back to WinDefault.
            string want = select ?? (p != null ? cfg.Get(Presets.ConfigKey(p), "") : "");
            int idx = want.Length > 0 ? cbCfg.Items.IndexOf(want) : 0;
            cbCfg.SelectedIndex = idx < 0 ? 0 : idx;
            // Without a printer only WinDefault is listed and the combo is disabled.
            cbCfg.Enabled = p != null;
            ShowDesc();
        }

        // Nome da configuração escolhida, ou null para o padrão do Windows.
        string SelectedConfig()
        {
            return cbCfg.SelectedIndex <= 0 ? null : (string)cbCfg.SelectedItem;
        }

        // Mostra em linguagem de gente o que a configuração escolhida faz.
        void ShowDesc()
        {
            string p = SelectedPrinter();
            string nome = SelectedConfig();
            // Edit and delete make no sense for WinDefault, so they are enabled only for a named
            // configuration.
            bEdit.Enabled = bDel.Enabled = nome != null;
            lblDesc.ForeColor = SystemColors.ControlText;
            // The buttons and colour are set before this early return, so they stay consistent
            // even with no printer.
            if (p == null) { lblDesc.Text = "Nenhuma impressora encontrada."; return; }

            byte[] dm;
            string origem;
            try
            {
                if (nome == null)
                {
                    // For WinDefault the description comes from the printer's current default
                    // driver data, which changes whenever the Windows preferences do.
                    dm = Printing.DefaultDevMode(p);
                    origem = "Usa o que estiver nas Preferências de impressão do Windows "
                           + "(muda se alguém mexer lá).";
                }
                else
                {
                    Preset pre = Presets.Load(p, nome);
                    dm = pre != null ? pre.Dm : null;
                    // A preset that is missing, has no data, or is rejected by Printing.Usable for
                    // this printer is flagged in red and not described. Edit stays enabled so the
                    // user can redo it.
                    if (dm == null || !Printing.Usable(dm, p, 0))
                    {
                        lblDesc.ForeColor = Color.Firebrick;
                        lblDesc.Text = "Esta configuração não serve para esta impressora. "
                                     + "Clique em Alterar… para refazer.";
                        return;
                    }
                    origem = "Guardada no VelbeTia: não muda se alguém mexer nas "
                           + "Preferências do Windows.";
                }
                Printing.DevInfo d = Printing.Describe(p, dm, null);
                // Monochrome takes precedence over plain paper, so at most one warning is shown,
                // and any warning turns the text orange.
                string aviso = d.Mono ? "\nATENÇÃO: está em PRETO E BRANCO."
                             : d.Plain ? "\nATENÇÃO: papel comum. Para foto, escolha o papel fotográfico."
                             : "";
                lblDesc.Text = origem + "\n" + d.Text() + aviso;
                if (aviso.Length > 0) lblDesc.ForeColor = Color.DarkOrange;
            }
            catch (Exception ex)
            {
                // Any failure while reading or describing the data is reported in the label
                // instead of propagating.
                lblDesc.Text = "Não consegui ler a configuração: " + ex.Message;
            }
        }

        // Cria uma configuração nova: pede o nome, abre o driver e salva.
        void NewConfig()
        {
            string p = SelectedPrinter();
            if (p == null) return;
            // Suggests "Foto", then "Foto 2", "Foto 3" and so on, taking the first name not
            // already used, compared case-insensitively. For example, with existing "foto" and
            // "Foto 2" the suggestion is "Foto 3".
            List<string> existentes = Presets.Names(p);
            string sugestao = "Foto";
            for (int n = 2; existentes.Contains(sugestao, StringComparer.OrdinalIgnoreCase); n++)
                sugestao = "Foto " + n;

            string nome = AskName.Ask(this, "Nome da configuração (ex.: Foto brilho, "
                                     + "Papel comum):", sugestao);
            // Null means the prompt was cancelled or the cleaned name came out empty.
            if (nome == null) return;
            // A name that already exists, ignoring case, needs confirmation, because saving under
            // it replaces that configuration.
            if (existentes.Contains(nome, StringComparer.OrdinalIgnoreCase)
                && MessageBox.Show(this, "Já existe \"" + nome + "\". Substituir?", "VelbeTia",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Partir da configuração atual evita refazer tudo do zero.
            Preset atual = SelectedConfig() != null
                ? Presets.Load(p, SelectedConfig())
                : null;
            // The driver starts from the selected preset's data, or from null when WinDefault is
            // selected. On success the list is reloaded with the new name selected, but it becomes
            // the stored choice only when Save runs.
            if (RunDriver(p, nome, atual != null ? atual.Dm : null)) LoadConfigs(nome);
        }

        // Abre a configuração escolhida no driver e grava o resultado por cima.
        void EditConfig()
        {
            string p = SelectedPrinter();
            string nome = SelectedConfig();
            if (p == null || nome == null) return;
            // If the preset cannot be loaded, the driver is opened with null as the starting data.
            Preset pre = Presets.Load(p, nome);
            if (RunDriver(p, nome, pre != null ? pre.Dm : null)) LoadConfigs(nome);
        }

        /// <summary>
        /// Returns true only when the driver dialog returned data and it was saved under name. A
        /// null result from EditDevMode counts as cancelled, and an exception is shown in an error
        /// box and also returns false.
        /// </summary>
        bool RunDriver(string p, string name, byte[] start)
        {
            try
            {
                byte[] dm = Printing.EditDevMode(Handle, p, start);
                if (dm == null) return false;
                Presets.Save(p, name, dm);
                App.Log("configuração \"" + name + "\" salva para " + p + " · "
                        + Printing.Describe(p, dm, null).Text());
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não consegui abrir a configuração do driver:\n\n"
                    + ex.Message, "VelbeTia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        void DeleteConfig()
        {
            string p = SelectedPrinter();
            string name = SelectedConfig();
            if (p == null || name == null) return;
            if (MessageBox.Show(this, "Apagar a configuração \"" + name + "\"?",
                    "VelbeTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;
            // Deletes the preset and, if the stored choice for this printer names it (ignoring
            // case), clears that choice immediately rather than waiting for Save. LoadConfigs("")
            // then selects WinDefault.
            Presets.Delete(p, name);
            if (string.Equals(cfg.Get(Presets.ConfigKey(p), ""), name,
                              StringComparison.OrdinalIgnoreCase))
                cfg.Set(Presets.ConfigKey(p), "");
            LoadConfigs("");
        }

        void Save()
        {
            // The automatic entry is stored as an empty string, so a later start falls back to
            // index 0.
            cfg.Set("impressora", cbPrinter.SelectedIndex <= 0 ? "" :
                  (string)cbPrinter.SelectedItem);
            string p = SelectedPrinter();
            // The choice is stored per printer under Presets.ConfigKey, with WinDefault stored as
            // an empty string; nothing is stored when no printer resolves.
            if (p != null) cfg.Set(Presets.ConfigKey(p), SelectedConfig() ?? "");

            Site s = cbSite.SelectedItem as Site;
            NewUrl = s != null ? s.Url : cbSite.SelectedItem as string;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // Caixinha pequena para o usuário digitar um nome.
    class AskName : Form
    {
        /// <summary>
        /// MaxLength limits typed names to 40 characters.
        /// </summary>
        readonly TextBox tb = new TextBox();

        AskName(string prompt, string def)
        {
            Text = "VelbeTia";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(420, 130);
            Controls.Add(new Label { Text = prompt, AutoSize = true, Location = new Point(14, 14) });
            tb.SetBounds(14, 40, 392, 28);
            tb.Text = def;
            tb.MaxLength = 40;
            Controls.Add(tb);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            ok.SetBounds(220, 84, 90, 30);
            Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(316, 84, 90, 30);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Shows the prompt modally and returns the name after Presets.CleanName, or null if the
        /// user cancelled or nothing remains after cleaning. The text is read before the using
        /// block disposes the form.
        /// </summary>
        public static string Ask(IWin32Window owner, string prompt, string def)
        {
            using (AskName f = new AskName(prompt, def))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                string name = Presets.CleanName(f.tb.Text);
                return name.Length == 0 ? null : name;
            }
        }
    }
}
