/*
 * Runs a fixed-size launcher window that checks, repairs and updates the client files on a
 * background task and then starts Conquer.exe. At startup it paints a cached backdrop and restores
 * the saved resolution and mode. Once the window is shown, it starts StartCheck and loads the news
 * separately. The background check and the news load change controls only through BeginInvoke.
 * Execute drives the status label and bar, and FinishCheck sets busy and ready, which together
 * gate Launch. Launch saves the selection, prepares window, GPU and compatibility settings, starts
 * the game, hides the form, and watches the game's first minute so it can write a crash report
 * before the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class LauncherForm : Form {
    private const string SiteUrl = "https://game-site.example";
    /// <summary>
    /// Upper limit on processes named Conquer that may run at once; Launch compares it with
    /// RunningGames, which counts every such process, not only those started from this folder.
    /// </summary>
    private const int MaxGames = 3;
    private readonly string root;
    private readonly Label status;
    private readonly GoldBar bar;
    private readonly RichTextBox news = new RichTextBox(), notes = new RichTextBox();
    private readonly ComboBox resolution = new ComboBox(), mode = new ComboBox(), fps = new ComboBox();
    private readonly FancyButton play, repair, website, discord;
    /// <summary>
    /// busy starts true so Launch refuses to run until the first check has finished; ready is set
    /// only by FinishCheck; loading suppresses SaveSettings and the resolution handler while the
    /// combo boxes are filled by code.
    /// </summary>
    private bool busy = true, ready, loading;
    /// <summary>
    /// Set by Execute on the worker task when updating fails softly. FinishCheck shows it, and
    /// Launch appends it to update-warning.txt.
    /// </summary>
    private string offlineWarning;
    private Bitmap backdrop, customBackground;
    /// <summary>
    /// The three card rectangles are shared by BuildBackdrop, which paints them, and PrepareText,
    /// which places the text boxes inside the first two.
    /// </summary>
    private static readonly Rectangle NewsCard = new Rectangle(30, 116, 440, 262);
    private static readonly Rectangle NotesCard = new Rectangle(484, 116, 446, 262);
    private static readonly Rectangle SettingsCard = new Rectangle(30, 394, 686, 138);
    /// <summary>
    /// Remembers the windowed size as an index, where 0 means 800x600 and 1 means 1024x768. It is
    /// kept apart from the combo box because in fullscreen the combo holds only the Auto entry.
    /// </summary>
    private int windowChoice = 1;
    /// <summary>
    /// Invoked on the UI thread right after the game process starts and just before the form hides.
    /// </summary>
    internal Action GameStarted;
    /// <summary>
    /// When non-zero, monitor lookups use this handle instead of the form's own handle.
    /// </summary>
    internal IntPtr DisplayOwner;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint size);

    public LauncherForm() {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Text = "RaldanoConquer";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(960, 560);
        // Pinning both limits to the current size keeps the hard-coded layout and the single
        // cached backdrop bitmap valid.
        MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 13, 28);
        ForeColor = Ui.Text;
        Font = new Font("Segoe UI", 9f);
        DoubleBuffered = true;
        // Must run after ClientSize is set, because the custom image is scaled to that size.
        LoadCustomBackground();

        website = NewButton("Website", 744, 34, 90, 30, false);
        website.Click += (s, e) => OpenLink(SiteUrl);
        discord = NewButton("Discord", 841, 34, 90, 30, false);
        string discordUrl = ReadPlayValue("DiscordUrl");
        Uri discordUri;
        // The Discord button appears only for an absolute https address. Otherwise the Website
        // button moves into its slot at x 841.
        bool showDiscord = Uri.TryCreate(discordUrl, UriKind.Absolute, out discordUri) && discordUri.Scheme == Uri.UriSchemeHttps;
        discord.Visible = showDiscord;
        if (showDiscord) discord.Click += (s, e) => OpenLink(discordUrl);
        else website.Left = 841;

        PrepareText(news, NewsCard);
        PrepareText(notes, NotesCard);
        // Rendering null items at load fills both boxes with the "No news yet." placeholder until
        // LoadNews replaces it.
        Load += (s, e) => { RenderNews(news, null); RenderNews(notes, null); };

        PrepareCombo(resolution, 48, 430, 140, "800x600", "1024x768");
        PrepareCombo(mode, 202, 430, 140, "Fullscreen", "Windowed");
        // The change handlers are attached only after the saved values are applied, so restoring
        // them triggers no save.
        loading = true;
        try {
            LauncherOptions saved = LauncherOptions.Load(root);
            // If the stored size is not one of the two listed entries, the assignment leaves the
            // index at -1, and the checks below fall back to 1024x768 and Fullscreen.
            resolution.SelectedItem = saved.Width + "x" + saved.Height;
            mode.SelectedItem = saved.Mode;
        } catch (Exception) {
            resolution.SelectedIndex = 1;
            mode.SelectedIndex = 0;
        }
        if (resolution.SelectedIndex < 0) resolution.SelectedIndex = 1;
        if (mode.SelectedIndex < 0) mode.SelectedIndex = 0;
        windowChoice = resolution.SelectedIndex;
        loading = false;
        resolution.SelectedIndexChanged += delegate {
            // Skips changes made by code and changes made while the combo is disabled, that is,
            // while it shows only the fullscreen Auto entry.
            if (!loading && resolution.Enabled) {
                windowChoice = resolution.SelectedIndex;
                SaveSettings();
            }
        };
        mode.SelectedIndexChanged += delegate { UpdateResolution(); SaveSettings(); };
        Shown += delegate { UpdateResolution(); };
        // In fullscreen, moving the window can change the monitor, so the Auto label is rebuilt
        // for the monitor the form is now on.
        LocationChanged += delegate { if (IsHandleCreated && !loading && mode.SelectedIndex == 0) UpdateResolution(); };

        repair = NewButton("Repair files", 356, 429, 342, 26, false);
        repair.Enabled = false;
        repair.Click += delegate {
            if (MessageBox.Show("Repair checks every game file and can take a few minutes. Continue?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartCheck(true);
        };
        status = new Label { Text = "Checking files...", ForeColor = Ui.Text, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9f), AutoSize = false };
        status.SetBounds(48, 474, 650, 20);
        Controls.Add(status);
        bar = new GoldBar();
        bar.SetBounds(48, 500, 650, 12);
        Controls.Add(bar);

        play = NewButton("PLAY", 734, 394, 196, 138, true);
        play.Font = new Font("Georgia", 24f, FontStyle.Bold);
        play.Enabled = false;
        play.Click += delegate { Launch(); };
        Shown += delegate {
            // When Play.CaptureOnly is set, the form only shows itself: no file check runs and no
            // news loads.
            if (Play.CaptureOnly) return;
            StartCheck(false);
            // News loads on the thread pool so a slow server never holds up the file check or the
            // UI.
            Task.Run(() => LoadNews());
        };
    }

    /// <summary>
    /// Uses the first of the two file names that exists and is at most 8 MiB. Any decoding or
    /// drawing error leaves the plain gradient backdrop in use.
    /// </summary>
    private void LoadCustomBackground() {
        try {
            foreach (string name in new[] { "launcher-bg.jpg", "launcher-bg.png" }) {
                string path = Path.Combine(root, name);
                if (!File.Exists(path) || new FileInfo(path).Length > 8 * 1024 * 1024) continue;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image image = Image.FromStream(stream)) {
                    customBackground = new Bitmap(ClientSize.Width, ClientSize.Height);
                    using (Graphics g = Graphics.FromImage(customBackground)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // Cover scaling uses the larger ratio so no gap is left. For example, a
                        // 1920x1080 image gives scale = max(0.5, 0.5185) = 0.5185 and a 995x560
                        // image at x = -17, so the sides are cropped equally.
                        float scale = Math.Max(ClientSize.Width / (float)image.Width, ClientSize.Height / (float)image.Height);
                        int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
                        g.DrawImage(image, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
                    }
                }
                break;
            }
        } catch (Exception) {
            customBackground = null;
        }
    }

    /// <summary>
    /// Built once, on first paint, and then cached for the life of the form. The layout never
    /// changes because the size is fixed.
    /// </summary>
    internal Bitmap Backdrop { get { return backdrop ?? (backdrop = BuildBackdrop()); } }
    protected override void OnPaintBackground(PaintEventArgs e) {
        e.Graphics.DrawImageUnscaled(Backdrop, 0, 0);
    }

    /// <summary>
    /// Paints every static decoration into one bitmap: the background, title, tagline, divider,
    /// card frames and setting labels. Only the controls draw themselves on top of it.
    /// </summary>
    private Bitmap BuildBackdrop() {
        Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle full = new Rectangle(Point.Empty, ClientSize);
            if (customBackground != null) {
                g.DrawImageUnscaled(customBackground, 0, 0);
                // A translucent dark gradient, from alpha 150 at the top to 225 at the bottom,
                // keeps text readable over any custom image.
                using (var dark = new System.Drawing.Drawing2D.LinearGradientBrush(full,
                    Color.FromArgb(150, 6, 8, 18), Color.FromArgb(225, 6, 8, 18),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical)) g.FillRectangle(dark, full);
            } else {
                using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(full,
                    Color.FromArgb(20, 26, 52), Color.FromArgb(6, 8, 18), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillRectangle(bg, full);
                Glow(g, new Rectangle(-260, -260, 900, 560), Color.FromArgb(52, Ui.Gold));
                Glow(g, new Rectangle(520, 300, 760, 520), Color.FromArgb(46, 70, 110, 210));
                // Starting at x = -Height lets each 45-degree line, drawn from (x, bottom) to (x +
                // Height, top), reach the left edge, so the stripes cover the whole width.
                using (var sweep = new Pen(Color.FromArgb(9, 255, 255, 255)))
                    for (int x = -ClientSize.Height; x < ClientSize.Width; x += 14)
                        g.DrawLine(sweep, x, ClientSize.Height, x + ClientSize.Height, 0);
            }
            DrawEmblem(g, new Rectangle(30, 22, 52, 52));
            using (Font header = new Font("Georgia", 26f, FontStyle.Bold)) {
                using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                    path.AddString("RALDANO CONQUER", header.FontFamily, (int)FontStyle.Bold, 34f,
                        new Point(94, 20), StringFormat.GenericDefault);
                    using (var shadow = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) {
                        // The shadow is drawn with the path offset by 2,3, and the transform is
                        // reset before the gold fill so the text itself stays in place.
                        g.TranslateTransform(2, 3); g.FillPath(shadow, path); g.ResetTransform();
                    }
                    // The vertical gradient spans y 20 to 62, the height of the title text, so the
                    // lighter gold sits at the top of the letters and the darker gold at the
                    // bottom.
                    using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, 20, 10, 42), Ui.GoldLight, Ui.GoldDark,
                        System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                        g.FillPath(grad, path);
                }
            }
            using (Font tag = new Font("Segoe UI", 9.5f)) using (var t = new SolidBrush(Color.FromArgb(160, 176, 210)))
                g.DrawString("A  WORLD  WORTH  RETURNING  TO", tag, t, 97, 64);
            using (var line = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(30, 100, 900, 2),
                Color.Transparent, Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) {
                // The divider fades in from transparent at both ends and holds alpha 200 between
                // 25% and 75% of its width.
                line.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend {
                    Colors = new[] { Color.FromArgb(0, Ui.Gold), Color.FromArgb(200, Ui.Gold), Color.FromArgb(200, Ui.Gold), Color.FromArgb(0, Ui.Gold) },
                    Positions = new[] { 0f, 0.25f, 0.75f, 1f } };
                g.FillRectangle(line, 30, 100, 900, 1);
            }
            DrawCard(g, NewsCard, "NEWS");
            DrawCard(g, NotesCard, "PATCH NOTES");
            DrawCard(g, SettingsCard, null);
            using (Font label = new Font("Segoe UI Semibold", 8f)) using (var b = new SolidBrush(Ui.Muted)) {
                g.DrawString("RESOLUTION", label, b, 46, 410);
                g.DrawString("MODE", label, b, 200, 410);
                g.DrawString("CLIENT", label, b, 354, 410);
            }
            using (var sep = new Pen(Color.FromArgb(40, Ui.Gold))) g.DrawLine(sep, 46, 465, 698, 465);
        }
        return bmp;
    }

    /// <summary>
    /// Fills an ellipse with a path gradient that runs from the given color at the center to fully
    /// transparent at the edge, giving a soft halo.
    /// </summary>
    private static void Glow(Graphics g, Rectangle area, Color center) {
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
            path.AddEllipse(area);
            using (var glow = new System.Drawing.Drawing2D.PathGradientBrush(path) {
                CenterColor = center, SurroundColors = new[] { Color.FromArgb(0, center) } })
                g.FillPath(glow, path);
        }
    }

    private static void DrawEmblem(Graphics g, Rectangle r) {
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        // The outer diamond touches the midpoint of each side of r. The inner diamond is inset 7
        // pixels, so a gold rim shows between them.
        Point[] outer = { new Point(cx, r.Y), new Point(r.Right, cy), new Point(cx, r.Bottom), new Point(r.X, cy) };
        Point[] inner = { new Point(cx, r.Y + 7), new Point(r.Right - 7, cy), new Point(cx, r.Bottom - 7), new Point(r.X + 7, cy) };
        using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(r, Ui.GoldLight, Ui.GoldDark,
            System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal)) g.FillPolygon(fill, outer);
        using (var top = new SolidBrush(Color.FromArgb(14, 18, 36))) g.FillPolygon(top, inner);
        using (var edge = new Pen(Color.FromArgb(120, Ui.GoldLight))) g.DrawPolygon(edge, inner);
        using (Font letter = new Font("Georgia", 17f, FontStyle.Bold))
        using (var b = new SolidBrush(Ui.Gold)) {
            SizeF sz = g.MeasureString("T", letter);
            // The measured size centers the letter on the diamond, nudged 1 pixel right and down.
            g.DrawString("T", letter, b, cx - sz.Width / 2f + 1, cy - sz.Height / 2f + 1);
        }
    }

    /// <summary>
    /// Draws an offset shadow, a rounded panel with a faint gold edge, and a 1-pixel glint along
    /// the top. The title and its short underline are added only when title is not null, which is
    /// how the settings card is drawn.
    /// </summary>
    private static void DrawCard(Graphics g, Rectangle r, string title) {
        using (var shadow = Ui.Round(new Rectangle(r.X + 2, r.Y + 5, r.Width, r.Height), 8))
        using (var brush = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillPath(brush, shadow);
        using (var path = Ui.Round(r, 8)) {
            using (var fill = new SolidBrush(Ui.Card)) g.FillPath(fill, path);
            using (var edge = new Pen(Color.FromArgb(70, Ui.Gold))) g.DrawPath(edge, path);
        }
        // The glint is brightest at the middle of the top edge and fades out at both ends. It is
        // inset 20 pixels from each corner.
        using (var glint = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, 3),
            Color.FromArgb(0, Ui.Gold), Color.FromArgb(0, Ui.Gold), System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) {
            glint.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend {
                Colors = new[] { Color.FromArgb(0, Ui.Gold), Color.FromArgb(220, Ui.GoldLight), Color.FromArgb(0, Ui.Gold) },
                Positions = new[] { 0f, 0.5f, 1f } };
            g.FillRectangle(glint, r.X + 20, r.Y, r.Width - 40, 1);
        }
        if (title == null) return;
        using (Font t = new Font("Segoe UI Semibold", 11.5f)) using (var b = new SolidBrush(Ui.Gold))
            g.DrawString(title, t, b, r.X + 16, r.Y + 13);
        using (var rule = new SolidBrush(Ui.Gold)) g.FillRectangle(rule, r.X + 19, r.Y + 40, 30, 2);
    }

    private FancyButton NewButton(string text, int x, int y, int w, int h, bool primary) {
        FancyButton b = new FancyButton { Text = text, Primary = primary, ForeColor = Ui.Text, Font = new Font("Segoe UI Semibold", 9f) };
        b.SetBounds(x, y, w, h);
        Controls.Add(b);
        return b;
    }

    private void PrepareText(RichTextBox box, Rectangle card) {
        // Insets the box inside its card below the title, for example NewsCard (30,116,440,262)
        // gives a box at (48,168) sized 410x198.
        box.SetBounds(card.X + 18, card.Y + 52, card.Width - 30, card.Height - 64);
        box.ReadOnly = true;
        box.BorderStyle = BorderStyle.None;
        box.ScrollBars = RichTextBoxScrollBars.Vertical;
        box.BackColor = Ui.Card;
        box.ForeColor = Ui.Text;
        box.Font = new Font("Segoe UI", 10f);
        box.DetectUrls = false;
        box.TabStop = false;
        box.Cursor = Cursors.Arrow;
        Controls.Add(box);
    }

    private void PrepareCombo(ComboBox combo, int x, int y, int w, params string[] values) {
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        combo.BackColor = Ui.Field;
        combo.ForeColor = Color.White;
        combo.Font = new Font("Segoe UI", 9.5f);
        combo.SetBounds(x, y, w, 26);
        combo.Items.AddRange(values);
        combo.Cursor = Cursors.Hand;
        // Owner drawing lets the drop-down list use the dark field color and gold highlight
        // through DrawComboItem.
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.ItemHeight = 20;
        combo.DrawItem += DrawComboItem;
        Controls.Add(combo);
    }

    private static void DrawComboItem(object sender, DrawItemEventArgs e) {
        ComboBox combo = (ComboBox)sender;
        // ComboBoxEdit marks the closed box's display area. The highlight colors are applied only
        // to rows in the open list.
        bool box = (e.State & DrawItemState.ComboBoxEdit) != 0;
        bool selected = !box && (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(selected ? Color.FromArgb(60, 78, 124) : Ui.Field))
            e.Graphics.FillRectangle(back, e.Bounds);
        // Index is -1 when nothing is selected, so only the background is painted.
        if (e.Index < 0) return;
        TextRenderer.DrawText(e.Graphics, combo.Items[e.Index].ToString(), combo.Font,
            new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height),
            selected ? Ui.GoldLight : Color.White, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    private static void OpenLink(string url) {
        // With shell execution the address opens in the user's default handler. Any failure shows
        // a short message instead of throwing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show("Could not open the link."); }
    }

    /// <summary>
    /// Reads play.ini as key=value lines. The key is matched case-insensitively, the first match
    /// wins, and the value comes back trimmed, so "Key = value" yields "value". It returns null if
    /// the file is missing, the key is absent or reading throws IOException.
    /// </summary>
    private string ReadPlayValue(string key) {
        string path = Path.Combine(root, "play.ini");
        if (!File.Exists(path)) return null;
        try {
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                int i = line.IndexOf('=');
                // i > 0 skips lines that have no '=' and lines that start with '=', since those
                // have an empty key.
                if (i > 0 && string.Equals(line.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(i + 1).Trim();
            }
        } catch (IOException) { }
        return null;
    }

    /// <summary>
    /// Rebuilds the resolution list for the current mode. Fullscreen gets a single disabled "Auto
    /// (WxH)" entry for the monitor. Windowed gets the two sizes, with windowChoice selected.
    /// loading stays set throughout so the refill neither overwrites windowChoice nor saves.
    /// </summary>
    private void UpdateResolution() {
        bool fullscreen = mode.SelectedIndex == 0;
        loading = true;
        try {
            Rectangle display = ClientWindowSettings.MonitorBounds(DisplayOwner == IntPtr.Zero ? Handle : DisplayOwner);
            string auto = "Auto (" + display.Width + "x" + display.Height + ")";
            resolution.Enabled = !fullscreen;
            // Returns early when fullscreen already shows the same Auto entry, so repeated
            // LocationChanged events while dragging do not clear and refill the list.
            if (fullscreen && resolution.Items.Count == 1 && (string)resolution.Items[0] == auto) return;
            resolution.Items.Clear();
            if (fullscreen) {
                resolution.Items.Add(auto);
                resolution.SelectedIndex = 0;
            } else {
                resolution.Items.AddRange(new object[] { "800x600", "1024x768" });
                resolution.SelectedIndex = windowChoice == 0 ? 0 : 1;
            }
        } finally { loading = false; }
    }

    /// <summary>
    /// Builds the options to store from windowChoice rather than the combo box, which in fullscreen
    /// holds only the Auto entry. FpsLimit is re-read from the saved file so it is written back
    /// unchanged. A failing Load throws to the caller.
    /// </summary>
    private LauncherOptions Selection() {
        LauncherOptions options = new LauncherOptions();
        options.Width = windowChoice == 0 ? 800 : 1024;
        options.Height = windowChoice == 0 ? 600 : 768;
        options.Mode = mode.SelectedItem == null ? "Fullscreen" : mode.SelectedItem.ToString();
        options.FpsLimit = LauncherOptions.Load(root).FpsLimit;
        return options;
    }

    private void SaveSettings() {
        if (loading) return;
        // A failed save disables Play, so the game is not started with settings that were not
        // written.
        try { Selection().Save(root); }
        catch (Exception ex) { SetStatus("Could not save settings: " + ex.Message, true); play.Enabled = false; }
    }

    private void SetStatus(string text, bool error) {
        status.Text = text;
        status.ForeColor = error ? Color.FromArgb(240, 118, 104) : Ui.Text;
    }

    private void Progress(string message, int percent) {
        // Called from worker tasks. The update is queued on the UI thread, and
        // InvalidOperationException is ignored when the handle goes away between the check and
        // BeginInvoke.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => { SetStatus(message, false); bar.Value = percent; })); }
        catch (InvalidOperationException) {}
    }

    /// <summary>
    /// These internal members expose the status, progress and the check, play and repair actions so
    /// code outside the form can drive it and read its state.
    /// </summary>
    internal string UiStatus { get { return status.Text; } }
    internal int UiPercent { get { return bar.Value; } }
    internal bool UiReady { get { return play.Enabled && ready && !busy; } }
    internal bool UiRepair { get { return repair.Enabled; } }
    /// <summary>
    /// Reading Handle forces the window handle to exist, which the BeginInvoke calls in Progress
    /// and Execute depend on.
    /// </summary>
    internal void UiStart() { var _ = Handle; StartCheck(false); }
    internal void UiPlay() { Launch(); }
    internal void UiFix() {
        if (UiRepair && MessageBox.Show("Check and repair the game files?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            StartCheck(true);
    }
    internal string UiConfig(string key) { return ReadPlayValue(key); }
    /// <summary>
    /// Selects the mode by its text and stores the windowed index before rebuilding the list and
    /// saving, the same sequence the mode change handler follows.
    /// </summary>
    internal void UiOptions(string value, int index) {
        mode.SelectedItem = value;
        windowChoice = index;
        UpdateResolution();
        SaveSettings();
    }

    private void StartCheck(bool fullRepair) {
        if (busy && ready) return;
        // Play and Repair stay disabled until FinishCheck runs on the UI thread.
        busy = true; ready = false;
        play.Enabled = repair.Enabled = false;
        Task.Run(() => Execute(fullRepair));
    }

    /// <summary>
    /// Runs on a worker task. Any failure up to and including verification becomes error, while
    /// soft update failures become offlineWarning. The result is always passed to FinishCheck
    /// through BeginInvoke if the form still has a handle.
    /// </summary>
    private void Execute(bool fullRepair) {
        string error = null;
        offlineWarning = null;
        try {
            if (root.TrimEnd(Path.DirectorySeparatorChar).EndsWith(".last-good", StringComparison.OrdinalIgnoreCase))
                throw new IOException("This is the launcher's backup folder. Close this and start play.exe from the normal game folder (the one without \".last-good\")."); 
            // Writing and deleting a probe file detects a read-only folder before any repair or
            // update tries to write.
            try { string probe = Path.Combine(root, ".write-test"); File.WriteAllText(probe, "x"); File.Delete(probe); }
            catch (UnauthorizedAccessException) {
                throw new IOException("This folder is read-only. Move the game to a folder like C:\\Games\\RaldanoConquer (not Program Files) and start play.exe again.");
            }
            // File checking fills the first 40% of the bar, for example 250 of 1000 files gives
            // 10. A total of 0 reports 40.
            Action<int,int> Check = (done, total) => Progress("Checking files " + done.ToString("N0") + " / " + total.ToString("N0"),
                total == 0 ? 40 : (done * 40) / total);
            ClientIntegrity.CleanupLegacy(root);
            ClientIntegrity.EnsureRuntime(root, new PatchEngine(root, Progress));
            // When Play.SwapIfPending reports true, the form closes from the UI thread and no
            // further checks run.
            if (Play.SwapIfPending(root)) { BeginInvoke(new Action(Close)); return; }
            PatchEngine repairEngine = new PatchEngine(root, Progress);
            if (fullRepair) ClientIntegrity.Repair(root, repairEngine, true);
            // An InvalidDataException from verification triggers a repair, then a second
            // verification with the full flag set. If that also fails, the exception reaches the
            // outer catch.
            try { ClientIntegrity.Verify(root, Check, fullRepair); }
            catch (InvalidDataException) {
                ClientIntegrity.Repair(root, repairEngine, false);
                ClientIntegrity.Verify(root, Check, true);
            }
            // Update progress is remapped into the rest of the bar. "Installing" messages fill 90
            // to 100 (50% gives 95), "Up to date" or 100% gives 100, and everything else fills 40
            // to 90 (60% gives 70).
            try { new PatchEngine(root, (message, percent) => Progress(message,
                message.StartsWith("Installing", StringComparison.Ordinal) ? 90 + percent / 10 :
                message == "Up to date" || percent >= 100 ? 100 : 40 + percent / 2)).Run(); }
            catch (WebException ex) { offlineWarning = "Update server unavailable: " + ex.Status; }
            catch (InvalidDataException ex) { offlineWarning = "Update rejected: " + ex.Message; }
            catch (IOException ex) {
                // Only IOExceptions whose message starts with "Update download failed;" count as a
                // skipped update. Any other IOException becomes error.
                if (ex.Message.StartsWith("Update download failed;", StringComparison.Ordinal))
                    offlineWarning = ex.Message;
                else throw;
            }
        } catch (Exception ex) { error = ex.Message; }
        if (!IsDisposed && IsHandleCreated) {
            try {
                BeginInvoke(new Action(() => FinishCheck(error)));
            } catch (InvalidOperationException) {
            }
        }
    }

    private void FinishCheck(string error) {
        busy = false;
        // A missing Conquer.exe outranks every other result: Play stays off and only Repair is
        // offered.
        if (!File.Exists(Path.Combine(root, "Conquer.exe"))) {
            ready = false; play.Enabled = false; repair.Enabled = true;
            SetStatus("Conquer.exe is missing. Please repair the client.", true);
            return;
        }
        // After an error the game can still be started. The bar is left where the check stopped.
        if (error != null) {
            ready = true; play.Enabled = repair.Enabled = true;
            SetStatus("Check/repair incomplete: " + error + " You can still play.", false);
            return;
        }
        ready = true; bar.Value = 100;
        SetStatus(offlineWarning == null ? "Ready to play" : "Ready to play - updates skipped (" + offlineWarning + ")", false);
        // When the folder is under a OneDrive path, this status replaces the one set just above.
        if (InOneDrive(root))
            SetStatus("Ready to play - tip: move the game out of OneDrive (for example to C:\\Games) for smoother loading.", false);
        play.Enabled = repair.Enabled = true;
        // When Play.TestNoGame is set, a successful check goes straight to Launch.
        if (Play.TestNoGame) Launch();
    }

    // Tell Windows to run the client on the high-performance GPU instead of
    // the integrated one. Only set if nothing has expressed a preference yet.
    private static void PreferHighPerformanceGpu(string exe) {
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences")) {
                if (key != null && key.GetValue(exe) == null)
                    key.SetValue(exe, "GpuPreference=2;");
            }
        } catch (Exception) { }
    }

    private void Launch() {
        // Runs only after a finished, successful check, so clicks during a check do nothing.
        if (!ready || busy) return;
        try {
            Selection().Save(root);
            if (offlineWarning != null) {
                try { File.AppendAllText(Path.Combine(root, "update-warning.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + offlineWarning + Environment.NewLine); }
                catch (IOException) { }
            }
            // A pending swap found at launch time closes the launcher instead of starting the
            // game.
            if (Play.SwapIfPending(root)) { Close(); return; }
            if (Play.TestNoGame) {
                File.WriteAllText(Path.Combine(root, "game-start-reached.txt"), "yes");
                Close();
                return;
            }
            string exe = Path.Combine(root, "Conquer.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Conquer.exe was not found in this folder.");
            // The count includes every process named Conquer, for example two already open with
            // MaxGames 3 still allows one more.
            if (RunningGames() >= MaxGames)
                throw new IOException("You can have at most " + MaxGames + " game windows open at the same time.");
            Rectangle monitor = ClientWindowSettings.MonitorBounds(DisplayOwner == IntPtr.Zero ? Handle : DisplayOwner);
            string windowMode = ClientWindowSettings.Apply(root, monitor);
            // The game is started through a short path when the real path has spaces or non-ASCII
            // characters. The GPU preference and working directory use that same path.
            string gameDir = SafeStartPath(root.TrimEnd(Path.DirectorySeparatorChar));
            PreferHighPerformanceGpu(Path.Combine(gameDir, "Conquer.exe"));
            ClearCompatFlags();
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(gameDir, "Conquer.exe"), "blacknull");
            startInfo.WorkingDirectory = gameDir;
            startInfo.UseShellExecute = false;
            // The game always gets fullscreen turned off through the environment. In Fullscreen
            // mode it is made borderless on the monitor afterwards, with the render size passed as
            // chosen.
            startInfo.EnvironmentVariables["RALDANO_FULLSCREEN"] = "0";
            startInfo.EnvironmentVariables["RALDANO_RENDER_W"] = ClientWindowSettings.SelectedWidth.ToString();
            startInfo.EnvironmentVariables["RALDANO_RENDER_H"] = ClientWindowSettings.SelectedHeight.ToString();
            DateTime started = DateTime.UtcNow;
            Process game = Process.Start(startInfo);
            if (game == null) throw new IOException("The game did not start.");
            int pid = game.Id;
            if (windowMode == "Fullscreen") Task.Run(() => {
                // The start-time check, allowing one second of slack, ensures the process found by
                // id is the one just started and not a later process that reused the id.
                try { using (Process p = Process.GetProcessById(pid)) if (p.StartTime.ToUniversalTime() >= started.AddSeconds(-1)) ClientWindowSettings.ApplyBorderless(p, monitor); }
                catch (Exception) { }
            });
            if (GameStarted != null) GameStarted();
            Hide();
            // Watch the game's first minute; if it crashed, save a report (plus
            // Windows' own dump when there is one) into the client folder.
            Task.Run(() => {
                try {
                    // The wait covers what remains of 60 seconds counted from started, for example
                    // 2.5 seconds after the start it waits 57500 ms.
                    int observed = Math.Max(0, 60000 - (int)(DateTime.UtcNow - started).TotalMilliseconds);
                    // Only a non-zero exit within the first minute counts as a crash. If the game
                    // is still running or exited cleanly, the patch backups are completed instead.
                    if (game.WaitForExit(observed) && game.ExitCode != 0 && game.ExitTime.ToUniversalTime() <= started.AddSeconds(60)) {
                        string report = SaveCrash(game, started, monitor, windowMode);
                        MessageBox.Show("The game closed unexpectedly. Please send " + report + " to staff.",
                            "RaldanoConquer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    } else ClientIntegrity.CompletePatchBackups(root);
                } catch (Exception) {}
                finally { game.Dispose(); try { BeginInvoke(new Action(Close)); } catch (InvalidOperationException) {} }
            });
        } catch (Exception ex) {
            MessageBox.Show("Game launch failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Writes crash-report.txt into the game folder with the exit code, OS, monitor and mode, the
    /// SHA-256 of each runtime file, and the name of any copied dump. It returns the file name for
    /// the message box.
    /// </summary>
    private string SaveCrash(Process game, DateTime started, Rectangle screen, string modeName) {
        StringBuilder report = new StringBuilder();
        report.AppendLine("Time (UTC): " + DateTime.UtcNow.ToString("o"));
        // The exit code is written as eight hex digits, for example exit code 1 becomes
        // 0x00000001.
        report.AppendLine("Exit code: 0x" + game.ExitCode.ToString("X8"));
        report.AppendLine("Windows: " + Environment.OSVersion.VersionString);
        report.AppendLine("Monitor: " + screen.Width + "x" + screen.Height + "; mode: " + modeName + "; requested render size: " + ClientWindowSettings.SelectedWidth + "x" + ClientWindowSettings.SelectedHeight);
        foreach (string file in ClientIntegrity.RuntimeFiles) {
            try { report.AppendLine(file + " SHA-256: " + ClientIntegrity.Hash(Path.Combine(root, file))); }
            catch (Exception) { report.AppendLine(file + ": missing or unreadable"); }
        }
        try {
            DirectoryInfo local = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"));
            if (local.Exists) {
                // Keeps only Conquer.exe dumps written since the game started, sorts them newest
                // first, and copies the newest one into the game folder, overwriting any earlier
                // copy.
                FileInfo[] dumps = Array.FindAll(local.GetFiles("Conquer.exe*.dmp"), d => d.LastWriteTimeUtc >= started);
                Array.Sort(dumps, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                if (dumps.Length > 0) {
                    File.Copy(dumps[0].FullName, Path.Combine(root, dumps[0].Name), true);
                    report.AppendLine("Crash dump: " + dumps[0].Name);
                }
            }
        } catch (Exception) { report.AppendLine("No readable crash dump was available."); }
        File.WriteAllText(Path.Combine(root, "crash-report.txt"), report.ToString());
        return "crash-report.txt";
    }

    /// <summary>
    /// A path needs the short form if it has a space or any character above code 126, that is,
    /// anything outside printable ASCII.
    /// </summary>
    private static bool NeedsSafePath(string path) {
        foreach (char ch in path) if (ch == ' ' || ch > 126) return true;
        return false;
    }

    private static string SafeStartPath(string path) {
        if (!NeedsSafePath(path)) return path;
        StringBuilder shortPath = new StringBuilder(1024);
        uint result = GetShortPathName(path, shortPath, (uint)shortPath.Capacity);
        // GetShortPathName returns 0 on failure, or a value at least the buffer size when the
        // buffer is too small. Either way the original path is kept.
        string candidate = result > 0 && result < shortPath.Capacity ? shortPath.ToString() : null;
        // The short form is used only if it is itself free of spaces and non-ASCII characters and
        // names an existing directory.
        return candidate != null && !NeedsSafePath(candidate) && Directory.Exists(candidate) ? candidate : path;
    }

    /// <summary>
    /// Removes per-user compatibility-layer entries for any file under the game folder, matched by
    /// either the long or the short folder path.
    /// </summary>
    private void ClearCompatFlags() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true)) {
                if (key == null) return;
                // The trailing separator stops a folder such as C:\Game from matching entries
                // under C:\Games.
                string longPath = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string shortPath = SafeStartPath(root.TrimEnd(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
                foreach (string name in key.GetValueNames())
                    if (name.StartsWith(longPath, StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith(shortPath, StringComparison.OrdinalIgnoreCase))
                        key.DeleteValue(name, false);
            }
        } catch (Exception) {}
    }

    private static bool InOneDrive(string path) {
        foreach (string variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }) {
            string value = Environment.GetEnvironmentVariable(variable);
            // Appending a backslash to the variable's value makes the match whole folders only,
            // for example C:\Users\A\OneDrive2 does not count as C:\Users\A\OneDrive.
            if (!string.IsNullOrEmpty(value) && path.StartsWith(value.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static int RunningGames() {
        Process[] games = Process.GetProcessesByName("Conquer");
        int count = games.Length;
        foreach (Process game in games) game.Dispose();
        return count;
    }

    /// <summary>
    /// Runs on the thread pool. It fetches news.json from the same https host and port as
    /// ManifestUrl and fills both boxes on the UI thread. Any failure, redirect or oversized reply
    /// leaves the placeholder text.
    /// </summary>
    private void LoadNews() {
        string url = ReadPlayValue("ManifestUrl"); Uri manifest; if (!Uri.TryCreate(url, UriKind.Absolute, out manifest) || manifest.Scheme != Uri.UriSchemeHttps) return;
        // news.json is resolved relative to the manifest address, so it replaces the last segment
        // of the manifest path. The host and port check rejects anything that resolves elsewhere.
        Uri uri = new Uri(manifest, "news.json"); if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != manifest.Host || uri.Port != manifest.Port) return;
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 3000;
            request.UserAgent = "Raldano-Play/1.5";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream data = new MemoryStream()) {
                // ContentLength is -1 when the server does not send it, so the 64 KiB limit is
                // also enforced while reading.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ContentLength > 65536) return;
                byte[] buffer = new byte[4096];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    if (data.Length + n > 65536) return;
                    data.Write(buffer, 0, n);
                }
                NewsDocument document = new JavaScriptSerializer().Deserialize<NewsDocument>(Encoding.UTF8.GetString(data.ToArray()));
                NewsItem[] items = document == null ? null : document.news;
                NewsItem[] changes = document == null ? null : document.patchnotes;
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(() => { RenderNews(news, items); RenderNews(notes, changes); }));
            }
        } catch (Exception) {}
    }

    /// <summary>
    /// Shows at most 12 non-null items, each as a gold title, a muted date and the body, with a
    /// blank line between items. The title is cut to 120 characters, the date to 32 and the text to
    /// 4000. Setting the selection font and color before each AppendText styles the text that
    /// follows.
    /// </summary>
    private static void RenderNews(RichTextBox box, NewsItem[] items) {
        box.Clear();
        int shown = 0;
        if (items != null) for (int i = 0; i < items.Length && shown < 12; i++) {
            if (items[i] == null) continue;
            if (shown > 0) box.AppendText(Environment.NewLine);
            box.SelectionFont = new Font("Segoe UI Semibold", 10.5f);
            box.SelectionColor = Ui.Gold;
            box.AppendText(Short(items[i].title, 120) + Environment.NewLine);
            box.SelectionFont = new Font("Segoe UI", 8.5f);
            box.SelectionColor = Ui.Muted;
            box.AppendText(Short(items[i].date, 32) + Environment.NewLine);
            box.SelectionFont = new Font("Segoe UI", 10f);
            box.SelectionColor = Ui.Text;
            box.AppendText(Short(items[i].text, 4000) + Environment.NewLine);
            shown++;
        }
        if (shown == 0) {
            box.SelectionFont = new Font("Segoe UI", 10f);
            box.SelectionColor = Ui.Muted;
            box.AppendText("No news yet.");
        }
        // Moves the caret to the start so the newest content is visible rather than the end.
        box.SelectionStart = 0;
        box.ScrollToCaret();
    }

    private static string Short(string value, int max) {
        // Null or empty input becomes "". Otherwise the string is cut to at most max characters.
        return string.IsNullOrEmpty(value) ? "" : value.Substring(0, Math.Min(value.Length, max));
    }

    // Screenshot the launcher's client area from the screen into a PNG file.
    internal void CaptureTo(string path) {
        using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height)) {
            // CopyFromScreen reads whatever is on screen, so the form is brought to the front and
            // given 400 ms and two message pumps to finish painting first.
            TopMost = true;
            Activate();
            Refresh();
            Application.DoEvents();
            Thread.Sleep(400);
            Application.DoEvents();
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
