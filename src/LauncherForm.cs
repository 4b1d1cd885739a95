/*
 * Draws and runs the launcher window: a left column of cover-scaled art under a fade, and a card
 * holding status text, a progress rail, a compatibility checkbox and two buttons. When the form is
 * shown, it either checks for a newer version or, on reopen or repair, starts the update at once.
 * Both jobs run NtoUpdate work on a pool thread and await it, so the UI stays responsive. The busy
 * flag keeps the check and the update from overlapping, and applying turns a window close into a
 * cancel request during the update. Progress reports from NtoUpdate reach the labels and the rail
 * through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Thin bar that fills with a gradient from the left in proportion to Value, which is a percentage.
/// </summary>
internal class UpdateRail : Control {
    private int value;

    public int Value {
        get { return value; }
        // Clamps to 0..100 so the painted width never goes negative or past the control; for
        // example, 130 is stored as 100.
        set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
    }

    public UpdateRail() {
        DoubleBuffered = true; Height = 8;
        BackColor = Color.FromArgb(48, 39, 47);
        AccessibleName = "Progresso da atualização";
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        if (value > 0) {
            using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(157, 67, 90), Color.FromArgb(224, 146, 157), 0f)) {
                // Integer arithmetic truncates: a 424-pixel rail at 33 fills 13992 / 100 = 139
                // pixels.
                e.Graphics.FillRectangle(b, 0, 0, Width * value / 100, Height);
            }
        }
    }
}

/// <summary>
/// Flat button drawn entirely in OnPaint. Primary selects the accent palette, and a caller that
/// changes it must call Invalidate for the new colors to appear.
/// </summary>
internal class UpdateButton : Button {
    public bool Primary;
    private bool hover;

    public UpdateButton() {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e) {
        // Primary buttons have separate enabled, hover and disabled fills. Secondary ones only
        // lighten on hover while enabled, and otherwise show BackColor.
        Color fill = Primary
            ? (Enabled ? (hover ? Color.FromArgb(174, 83, 105) : Color.FromArgb(142, 57, 79)) : Color.FromArgb(57, 43, 54))
            : (hover && Enabled ? Color.FromArgb(43, 34, 44) : BackColor);
        e.Graphics.Clear(fill);
        using (Pen border = new Pen(Primary && Enabled ? Color.FromArgb(202, 127, 144) : Color.FromArgb(69, 54, 67)))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? (Primary ? Color.White : Color.FromArgb(214, 199, 209)) : Color.FromArgb(153, 137, 149),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (Focused && Enabled) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8),
            Color.FromArgb(222, 172, 185), fill);
    }
}

internal class LauncherForm : Form {
    private static readonly Color Surface = Color.FromArgb(25, 20, 28);
    private static readonly Color Muted = Color.FromArgb(177, 160, 175);
    private static readonly Color Ink = Color.FromArgb(242, 230, 232);
    private Label status, headline, percentage, detail;
    private UpdateRail progress;
    private UpdateButton play, retry;
    private CheckBox gl;
    private NtoUpdate update;
    /// <summary>
    /// busy is true while either the check or the update runs, and it blocks starting another.
    /// applying is true only during the update. available decides what the retry button does.
    /// </summary>
    private bool busy, applying, autoLaunch, explicitUpdate, available;
    private Image art, logo;
    private Panel card;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int key, ref int value, int size);

    private Image ResourceImage(string name) {
        // The decoded image is copied into a new Bitmap so the stream can be disposed, because an
        // Image from FromStream needs its stream kept open.
        using (var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream(name))
        using (var source = Image.FromStream(stream)) return new Bitmap(source);
    }

    private Label LabelAt(Control parent, string text, int x, int y, int width, int height,
        float size, FontStyle style, Color color) {
        var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height),
            Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent };
        parent.Controls.Add(label); return label;
    }

    public LauncherForm(string root, bool reopen = false, int waitPid = 0, bool preferGl = false,
        bool repair = false) {
        // Reopen both skips the check and launches after updating; repair only skips the check.
        autoLaunch = reopen; explicitUpdate = reopen || repair;
        Text = "Bloodline Reborn - Launcher"; ClientSize = new Size(860, 480);
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(13, 13, 19); ForeColor = Ink;
        Font = new Font("Segoe UI", 10);
        DoubleBuffered = true; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        art = ResourceImage("launcher-art.png");
        logo = ResourceImage("launcher-logo.png");

        Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(25, 53), Size = new Size(292, 216), BackColor = Color.Transparent });
        LabelAt(this, "Sua próxima conquista\ncomeça aqui.", 35, 285, 280, 64, 16,
            FontStyle.Bold, Color.FromArgb(242, 219, 212));
        LabelAt(this, "E X A M P L E  S T U D I O", 37, 427, 270, 22, 8,
            FontStyle.Bold, Color.FromArgb(192, 159, 166));

        card = new Panel { Location = new Point(350, 28), Size = new Size(480, 424), BackColor = Surface };
        Controls.Add(card);
        LabelAt(card, "BLOODLINE REBORN  /  LAUNCHER", 28, 25, 424, 22, 8,
            FontStyle.Bold, Color.FromArgb(208, 139, 154));
        headline = LabelAt(card, "Preparando sua jornada", 28, 62, 424, 40, 20,
            FontStyle.Bold, Ink);
        status = LabelAt(card, "Procurando atualizações...", 28, 118, 424, 57, 11,
            FontStyle.Regular, Color.FromArgb(211, 198, 211));

        progress = new UpdateRail { Location = new Point(28, 185), Size = new Size(424, 8) };
        card.Controls.Add(progress);
        detail = LabelAt(card, "Aguarde só um instante", 28, 207,
            350, 24, 9, FontStyle.Regular, Muted);
        percentage = LabelAt(card, "0%", 383, 205, 69, 26,
            10, FontStyle.Bold, Ink);
        percentage.TextAlign = ContentAlignment.TopRight;
        card.Controls.Add(new Panel { Location = new Point(28, 249), Size = new Size(424, 1), BackColor = Color.FromArgb(57, 44, 58) });

        gl = new CheckBox { Text = "Modo de compatibilidade (OpenGL)", Location = new Point(28, 264),
            Size = new Size(424, 26), Font = new Font("Segoe UI", 9), ForeColor = Muted,
            BackColor = Surface, Cursor = Cursors.Hand };
        card.Controls.Add(gl); gl.Checked = preferGl;

        play = new UpdateButton { Text = "JOGAR", Primary = true,
            Location = new Point(28, 306), Size = new Size(424, 49),
            Font = new Font("Segoe UI", 11, FontStyle.Bold), BackColor = Surface,
            Enabled = false, TabIndex = 1 };
        // Launch gets the checkbox state at click time. On failure, the error is shown in the card
        // and the form stays open.
        play.Click += (s, e) => {
            try { update.Launch(gl.Checked); Close(); }
            catch (Exception ex) { ShowError(ex.Message); }
        };
        card.Controls.Add(play);

        retry = new UpdateButton { Text = "Verificar novamente",
            Location = new Point(28, 368), Size = new Size(424, 30),
            Font = new Font("Segoe UI", 9), BackColor = Surface, TabIndex = 2 };
        // One button serves both actions: once a check finds an update, it applies it; otherwise
        // it checks again.
        retry.Click += (s, e) => { if (available) BeginUpdate(); else BeginCheck(); };
        card.Controls.Add(retry);

        update = new NtoUpdate(root);
        // Called from the worker thread, so the update is marshalled to the UI thread. The catch
        // covers a handle destroyed between the check and BeginInvoke.
        update.Progress = (text, value) => {
            if (!IsDisposed && IsHandleCreated) {
                try { BeginInvoke(new Action(() => SetProgress(text, value))); } catch (InvalidOperationException) { }
            }
        };
        update.WaitPid = waitPid;
        // Set once from the constructor argument; later checkbox changes only reach Launch.
        update.ExpectedRenderer = preferGl ? "gl" : "dx";
        // While the update runs, closing only sets the shared Cancelled flag and keeps the window
        // open, so BeginUpdate ends through its cancellation branch.
        FormClosing += (s, e) => {
            if (busy && applying) {
                NtoUpdate.Cancelled = true;
                e.Cancel = true;
                status.Text = "Cancelando download...";
            }
        };
        // Work starts on Shown so the window handle already exists when progress calls
        // BeginInvoke.
        Shown += (s, e) => { if (explicitUpdate) BeginUpdate(); else BeginCheck(); };
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        int dark = 1;
        // Failures of this native call are ignored.
        try { DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Rectangle artArea = new Rectangle(0, 0, 350, ClientSize.Height);
        if (art != null) {
            // Cover scaling: the larger ratio makes the image fill both the 350-pixel column and
            // the client height, then the image is centered. For example, a 700x480 image in a
            // 480-high window scales by 1 and starts at x = -175.
            float scale = Math.Max(350f / art.Width, ClientSize.Height / (float)art.Height);
            float width = art.Width * scale, height = art.Height * scale;
            e.Graphics.DrawImage(art, (350f - width) / 2f, (ClientSize.Height - height) / 2f, width, height);
        }
        using (LinearGradientBrush fade = new LinearGradientBrush(artArea,
            Color.FromArgb(60, 22, 6, 18), Color.FromArgb(238, 13, 13, 19), 0f))
            e.Graphics.FillRectangle(fade, artArea);
        using (Pen frame = new Pen(Color.FromArgb(70, 45, 58)))
            e.Graphics.DrawRectangle(frame, 349, 27, 481, 425);
    }

    private void SetProgress(string text, int value) {
        // Progress text may arrive without accents, so this word is corrected before display.
        status.Text = text.Replace("atualizacoes", "atualizações");
        progress.Value = value; percentage.Text = progress.Value + "%";
    }

    private void ShowError(string text) {
        LauncherLog.Write(text);
        headline.Text = "Precisamos de sua atenção";
        status.Text = text;
        status.ForeColor = Color.FromArgb(238, 164, 170);
        detail.Text = "Verifique a mensagem e tente novamente.";
    }

    private async void BeginCheck() {
        if (busy) return;
        busy = true; available = false;
        // Play stays enabled during the check whenever an installation already exists, so the
        // player need not wait.
        bool canPlay = update.HasUsableInstallation();
        play.Enabled = canPlay; retry.Enabled = false;
        retry.Text = "Verificando versão...";
        headline.Text = canPlay ? "Sua jornada continua" : "Bem-vindo ao Bloodline";
        status.ForeColor = Color.FromArgb(211, 198, 211);
        status.Text = canPlay ? "Você pode jogar enquanto consultamos a versão."
                              : "Conferindo a versão disponível para instalar.";
        detail.Text = "Nenhum arquivo será alterado sem você escolher.";
        progress.Value = 0; percentage.Text = "";
        try {
            // Code after await resumes on the UI thread, and IsDisposed guards against a form
            // closed meanwhile.
            available = await Task.Run(() => update.CheckAvailable());
            if (IsDisposed) return;
            headline.Text = available ? (canPlay ? "Atualização disponível" : "Vamos começar?") : "Cliente atualizado";
            status.Text = available ? (canPlay ? "Uma nova versão está disponível. Você escolhe quando atualizar." : "Clique em Instalar jogo para baixar os arquivos.")
                                    : "Você já está na versão mais recente.";
            detail.Text = "Versão disponível: " + update.ClientVersion + (canPlay ? " | Multicliente liberado" : "");
            retry.Text = available ? (canPlay ? "ATUALIZAR (RECOMENDADO)" : "INSTALAR JOGO") : "JÁ ESTÁ ATUALIZADO";
            // When already up to date, retry is disabled; otherwise it becomes the primary install
            // or update button.
            retry.Primary = available; retry.Invalidate(); retry.Enabled = available;
            progress.Value = 100; percentage.Text = available ? "NOVO" : "OK";
        } catch (Exception ex) {
            if (IsDisposed) return;
            LauncherLog.Write("Availability: " + ex.Message);
            status.Text = canPlay
                ? "Não foi possível consultar a versão. Seu cliente continua disponível para jogar."
                : "Não foi possível consultar a versão. Verifique sua conexão e tente novamente.";
            detail.Text = "Nenhuma atualização foi aplicada.";
            // With available false, the re-enabled button reruns the check.
            retry.Text = "Verificar novamente"; retry.Enabled = true;
        } finally { busy = false; }
    }

    private async void BeginUpdate() {
        if (busy) return;
        busy = true; applying = true;
        play.Enabled = false; retry.Enabled = false;
        // Cancelled is static and shared, so it is cleared first; otherwise an earlier cancel
        // would stop this run.
        NtoUpdate.Cancelled = false;
        headline.Text = "Preparando sua jornada";
        status.ForeColor = Color.FromArgb(211, 198, 211); detail.Text = "Aguarde só um instante";
        try {
            // Run's integer result is unused; finishing without an exception counts as success.
            await Task.Run(() => update.Run(false));
            headline.Text = "Sua jornada continua";
            detail.Text = "Cliente " + update.ClientVersion + " | Arquivos conferidos";
            available = false; retry.Text = "JÁ ESTÁ ATUALIZADO"; retry.Primary = false; retry.Invalidate();
            if (autoLaunch) {
                status.Text = "Atualização concluída. Abrindo o jogo...";
                await Task.Delay(500);
                // During the delay, busy and applying are still set, so a close sets Cancelled and
                // leads to the cancellation branch instead of a launch.
                if (NtoUpdate.Cancelled) throw new OperationCanceledException();
                // busy is cleared before Close so the FormClosing handler lets the window close.
                update.Launch(gl.Checked); busy = false; Close();
            }
        } catch (OperationCanceledException) {
            // available goes back to true so retry resumes the update.
            available = true; status.Text = "Download cancelado. Seus arquivos foram preservados.";
            headline.Text = "Atualização pausada";
        } catch (Exception ex) {
            available = true; ShowError(ex.Message);
        } finally {
            busy = false; applying = false;
            // Play follows whether a usable installation exists after the attempt, which may
            // differ from before it.
            if (!IsDisposed) { play.Enabled = update.HasUsableInstallation(); retry.Enabled = available; }
        }
    }

    protected override void Dispose(bool disposing) {
        // The form owns both resource images and releases them with itself.
        if (disposing) { if (art != null) art.Dispose(); if (logo != null) logo.Dispose(); }
        base.Dispose(disposing);
    }
}
