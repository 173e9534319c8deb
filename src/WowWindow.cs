/*
 * Draws a borderless 16:9 launcher on a fixed 1120×630 canvas that a Viewbox scales to the window,
 * and hands play, repair and option choices to a LauncherForm instance. A one-second tick timer
 * copies that object's status, percent and readiness into the progress bar and buttons. The same
 * tick rotates tips, recomputes the next-event countdown and, every sixtieth tick, probes the game
 * server over TCP. A 15 fps frame timer animates glows and sparks, but only on render tier 2, and
 * both timers run only while the window is loaded, visible, not minimized, not closed and the game
 * has not started. News, events, tips and link targets come from JSON fetched over https beside
 * the configured manifest URL, with a local cache file as fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

internal sealed class WowWindow : Window
{
    /// <summary>
    /// When true, the game is never launched, the status shown is fixed at 100%, no remote feed is
    /// fetched and the server is never probed.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Every coordinate in this class is in this 1120×630 design space, and the Viewbox scales it
    /// uniformly to the real window size.
    /// </summary>
    private readonly Canvas canvas = new Canvas { Width = 1120, Height = 630, ClipToBounds = true };
    private readonly LauncherForm logic = new LauncherForm();
    private readonly DispatcherTimer frame = new DispatcherTimer();
    private readonly DispatcherTimer tick = new DispatcherTimer();
    private readonly Random rand = new Random();
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// started is set once the game launches and stops the timers. options guards the resolution
    /// handlers while Settings rebuilds the list. probing keeps two server probes from overlapping.
    /// </summary>
    private bool started, closed, options, probing;
    /// <summary>
    /// choice is the saved resolution index (0 = 800x600, 1 = 1024x768). seconds counts Pulse calls
    /// and drives the tip rotation and the probe cadence.
    /// </summary>
    private int choice, seconds;
    /// <summary>
    /// elapsed is the animation clock in seconds. nextFlash and nextEye are the clock times at
    /// which the next flash and eye glow peak.
    /// </summary>
    private double elapsed, nextFlash = 6, nextEye = 9;
    private TextBlock state, pct, tip, pill, count;
    private Button play, repair;
    private ComboBox mode, res;
    private Border fill, sheen, eye, core, flash, fog1, fog2;
    private Image logo;
    private Feed feed = new Feed();
    /// <summary>
    /// Shown in rotation whenever the feed supplies no tips.
    /// </summary>
    private readonly string[] defaults = { "Talk to the Guide in Twin City.", "Join a guild to play together.", "Use Repair files if a client file is missing.", "Keep your account password private.", "Check the event countdown for the next tournament." };
    /// <summary>
    /// Holds the news cards. RefreshFeed clears and refills it on each successful load.
    /// </summary>
    private Canvas cards = new Canvas();
    /// <summary>
    /// One transform per spark, moved upward by Animate each frame.
    /// </summary>
    private readonly System.Collections.Generic.List<TranslateTransform> sparks = new System.Collections.Generic.List<TranslateTransform>();

    private static FontFamily displayFont;
    /// <summary>
    /// Resolves the display font lazily on first use and caches it in the static field.
    /// </summary>
    private static FontFamily DisplayFont { get { return displayFont ?? (displayFont = ChooseFont()); } }
    private static FontFamily ChooseFont()
    {
        Uri fonts = new Uri("pack://application:,,,/");
        // Looks for an embedded font family with the expected family name and uses Georgia when
        // none is found.
        return Fonts.GetFontFamilies(fonts, "/play;component/fonts/").FirstOrDefault(delegate(FontFamily f) { return f.FamilyNames.Values.Contains("Cinzel"); }) ?? new FontFamily("Georgia");
    }
    /// <summary>
    /// Parses a XAML string at run time. A malformed string throws here, and during construction
    /// that ends in TryRun's catch.
    /// </summary>
    private static ControlTemplate Template(string x) { return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(x); }
    private static void StyleFields(ComboBox box)
    {
        // The transparent ToggleButton covers the whole box, so clicking anywhere opens the
        // drop-down through the two-way IsDropDownOpen binding. The popup keeps the PART_Popup
        // name that ComboBox looks up.
        box.Template = Template("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\"><Grid><Border Background=\"#101925\" BorderBrush=\"#987439\" BorderThickness=\"1\" CornerRadius=\"3\"/><ToggleButton Focusable=\"False\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"Transparent\"/></ControlTemplate></ToggleButton.Template></ToggleButton><TextBlock Margin=\"8,0,18,0\" Foreground=\"#f3e3c5\" VerticalAlignment=\"Center\" IsHitTestVisible=\"False\" Text=\"{TemplateBinding SelectionBoxItem}\"/><TextBlock Text=\"▾\" HorizontalAlignment=\"Right\" Margin=\"0,0,6,0\" Foreground=\"#dcaf60\" VerticalAlignment=\"Center\" IsHitTestVisible=\"False\"/><Popup Name=\"PART_Popup\" Placement=\"Bottom\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Focusable=\"False\" AllowsTransparency=\"True\"><Border MinWidth=\"{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}\" Background=\"#101925\" BorderBrush=\"#987439\" BorderThickness=\"1\"><ItemsPresenter/></Border></Popup></Grid></ControlTemplate>");
        Style item = new Style(typeof(ComboBoxItem));
        item.Setters.Add(new Setter(Control.ForegroundProperty, B("#ffe6bc")));
        item.Setters.Add(new Setter(Control.BackgroundProperty, B("#111c2a")));
        // Items get a flat look whose background changes while IsHighlighted is true.
        item.Setters.Add(new Setter(Control.TemplateProperty, Template("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBoxItem\"><Border Name=\"b\" Background=\"{TemplateBinding Background}\" Padding=\"8,5\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Background\" Value=\"#394155\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
        box.ItemContainerStyle = item;
    }
    /// <summary>
    /// Parses color strings, where the eight-digit #aarrggbb form carries alpha, as in "#dd101a29".
    /// </summary>
    private static Brush B(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
    /// <summary>
    /// Both strings must parse to solid colors. Angle 0 runs the gradient left to right and 90 runs
    /// it top to bottom.
    /// </summary>
    private static LinearGradientBrush Grad(string a, string b, double degrees) { return new LinearGradientBrush(((SolidColorBrush)B(a)).Color, ((SolidColorBrush)B(b)).Color, degrees); }
    private static BitmapImage Embedded(string n)
    {
        // OnLoad reads the whole stream before the using block disposes it, and Freeze makes the
        // bitmap immutable.
        using (Stream s = typeof(WowWindow).Assembly.GetManifestResourceStream(n))
        {
            BitmapImage b = new BitmapImage();
            b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.StreamSource = s; b.EndInit(); b.Freeze(); return b;
        }
    }

    private WowWindow(bool test)
    {
        preview = test;
        Title = "RaldanoConquer";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Rect work = SystemParameters.WorkArea;
        // Takes the larger of 960 and 58% of the work-area width, capped so a 16:9 window still
        // fits. Example: for a 1920×1040 work area, min(1920, 1848.9) = 1848.9 and max(960,
        // 1113.6) = 1113.6, so Width = 1113.6 and Height = 626.4.
        Width = Math.Min(Math.Min(work.Width, work.Height * 16 / 9), Math.Max(960, work.Width * .58));
        Height = Width * 9 / 16;
        Background = B("#050b16");
        Content = new Viewbox { Child = canvas };
        // Order matters because each helper appends to the canvas, so later elements draw on top:
        // backdrop first, then header, then controls.
        BuildBackdrop(); BuildHeader(); BuildControls(); BindWindow();
    }
    /// <summary>
    /// Sizes and places the element in design coordinates, appends it to the root canvas and
    /// returns it with its own type so callers can keep configuring it.
    /// </summary>
    private T At<T>(T el, double x, double y, double w, double h) where T : FrameworkElement
    {
        el.Width = w; el.Height = h; Canvas.SetLeft(el, x); Canvas.SetTop(el, y); canvas.Children.Add(el); return el;
    }
    /// <summary>
    /// Boxes ignore hit testing, so clicks fall through to the canvas for dragging or to the
    /// controls beneath.
    /// </summary>
    private Border Box(double x, double y, double w, double h, Brush b) { return At(new Border { Background = b, IsHitTestVisible = false }, x, y, w, h); }
    private TextBlock Label(string s, double x, double y, double w, double h, int size, string color)
    {
        // Only the MODE and RESOLUTION captions use the display font. Every other label uses Segoe
        // UI.
        return At(new TextBlock { Text = s, FontFamily = s == "MODE" || s == "RESOLUTION" ? DisplayFont : new FontFamily("Segoe UI"), FontSize = size, Foreground = B(color), TextTrimming = TextTrimming.CharacterEllipsis }, x, y, w, h);
    }
    private Button Btn(string s, double x, double y, double w, double h, Action fn)
    {
        Button b = At(new Button { Content = s, Foreground = B("#ffe2a0"), Background = B("#dd101a29"), BorderBrush = B("#866231"), Cursor = Cursors.Hand }, x, y, w, h);
        b.Click += delegate { fn(); };
        return b;
    }
    private Border Glow(double x, double y, double w, double h, string color)
    {
        // Fades from the color to the same RGB at zero alpha, so the glow edge blends in without a
        // dark fringe.
        return Box(x, y, w, h, new RadialGradientBrush(((SolidColorBrush)B(color)).Color, Color.FromArgb(0, ((SolidColorBrush)B(color)).Color.R, ((SolidColorBrush)B(color)).Color.G, ((SolidColorBrush)B(color)).Color.B)));
    }

    private void BuildBackdrop()
    {
        ImageBrush hero = new ImageBrush(Embedded("hero.jpg")) { Stretch = Stretch.UniformToFill };
        canvas.Background = hero;
        // Dragging starts only when the press lands on the canvas itself, not on any child
        // element.
        canvas.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) { if (e.OriginalSource == canvas) DragMove(); };
        // Shading layers: a left-to-right darkening, a top band behind the header and a bottom
        // band behind the controls.
        Box(0, 0, 1120, 630, Grad("#ba050b16", "#00050b16", 0));
        Box(0, 0, 1120, 115, Grad("#ce050b16", "#00050b16", 90));
        Box(0, 335, 1120, 295, Grad("#00050b16", "#fb050b16", 90));
        Border outer = Box(5, 5, 1110, 620, null); outer.BorderBrush = B("#bbd9a948"); outer.BorderThickness = new Thickness(1);
        // Four corner ornaments come from one path mirrored by ScaleTransform about its centre and
        // placed at x 0 or 1074 and y 0 or 584, which is the canvas size minus 46.
        foreach (int x in new int[] { 0, 1 }) foreach (int y in new int[] { 0, 1 })
        {
            var corner = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 1,44 L 1,1 44,1 M 5,33 L 5,5 33,5 M 6,6 L 19,11 11,19 Z"), Stroke = B("#dfb963"), Fill = B("#91672b"), IsHitTestVisible = false, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(x == 0 ? 1 : -1, y == 0 ? 1 : -1) };
            At(corner, x * 1074, y * 584, 46, 46);
        }
        fog1 = Glow(-100, 290, 780, 170, "#276b91cb"); fog2 = Glow(380, 205, 850, 190, "#1c86a4dc");
        flash = Glow(520, -120, 700, 440, "#8199c8ff"); eye = Glow(468, 173, 70, 70, "#dc3f7bff"); core = Glow(460, 305, 120, 120, "#bb3f7bff");
        // The glows start hidden and only Animate raises their opacity, so below tier 2 they stay
        // invisible.
        foreach (Border fog in new[] { fog1, fog2, flash, eye, core }) fog.Opacity = 0;
        // RenderCapability.Tier keeps the tier in its high word, so shifting right by 16 yields 0,
        // 1 or 2. Sparks are created only at tier 2.
        bool advanced = ((int)RenderCapability.Tier >> 16) >= 2;
        if (advanced) for (int i = 0; i < 70; i++)
        {
            // Each spark starts at a random point. Every fifth one uses the bluish brush and the
            // rest the warm one.
            var motion = new TranslateTransform(rand.Next(1120), rand.Next(630)); sparks.Add(motion);
            Border spark = Box(0, 0, 1 + rand.Next(3), 2, i % 5 == 0 ? B("#ad85b5ff") : B("#b6ffcf84")); spark.CornerRadius = new CornerRadius(2); spark.RenderTransform = motion;
        }
    }

    private void BuildHeader()
    {
        logo = At(new Image { Source = Embedded("logo-s.png"), Stretch = Stretch.Uniform, IsHitTestVisible = false }, 26, 10, 290, 125);
        // The link is resolved at click time, so it reflects the feed loaded by the latest
        // refresh.
        Btn("WEBSITE", 706, 20, 82, 28, delegate { Link(Site("WebsiteUrl", feed.website)); });
        Btn("DISCORD", 792, 20, 82, 28, delegate { Link(Site("DiscordUrl", feed.discord)); });
        Btn("SUPPORT", 878, 20, 86, 28, delegate { Link(Site("SupportUrl", feed.support)); });
        Btn("−", 1015, 17, 32, 30, delegate { WindowState = WindowState.Minimized; });
        Btn("×", 1051, 17, 32, 30, Close);
        Border clock = Box(848, 84, 245, 31, B("#be081221")); clock.BorderBrush = B("#97753a"); clock.BorderThickness = new Thickness(1); clock.CornerRadius = new CornerRadius(16);
        pill = Label("●  Checking server", 858, 89, 225, 24, 14, "#a4afc3"); pill.TextAlignment = TextAlignment.Center;
        Border countPanel = Box(788, 123, 305, 98, B("#d0091523")); countPanel.BorderBrush = B("#765a32"); countPanel.BorderThickness = new Thickness(1);
        // The panel is stored in Tag so that Next can collapse it together with the countdown
        // text.
        count = Label("", 798, 129, 285, 88, 17, "#ffe2a0"); count.Tag = countPanel; count.FontFamily = DisplayFont; count.FontWeight = FontWeights.Bold; count.TextAlignment = TextAlignment.Right;
        // The cards canvas sits inside the root canvas at this position, and RefreshFeed fills it.
        At(cards, 28, 150, 331, 248);
    }
    private void BuildControls()
    {
        state = Label("Checking client files…", 29, 489, 685, 24, 15, "#d4dce8");
        pct = Label("0%", 733, 487, 67, 26, 18, "#ffe2a0");
        Border barShell = Box(43, 520, 744, 14, B("#ff101c2b")); barShell.BorderBrush = B("#97753a"); barShell.BorderThickness = new Thickness(1);
        // Starts at zero width. Pulse widens it up to 742 as progress rises, and the sheen slides
        // across it.
        fill = Box(44, 521, 0, 12, Grad("#ffe7ad", "#ab721e", 90));
        sheen = Box(44, 521, 18, 12, Grad("#00ffffff", "#aaffffff", 0));
        Label("◆", 26, 511, 24, 30, 20, "#eabe66"); Label("◆", 785, 511, 25, 30, 20, "#eabe66");
        tip = Label("", 29, 544, 750, 26, 14, "#f0dfba");
        Label("MODE", 28, 587, 48, 22, 12, "#bbc5d2"); mode = At(new ComboBox(), 76, 580, 117, 30); mode.Items.Add("Fullscreen"); mode.Items.Add("Windowed");
        Label("RESOLUTION", 198, 587, 98, 20, 12, "#bbc5d2"); res = At(new ComboBox(), 296, 580, 159, 30);
        StyleFields(mode); StyleFields(res);
        // In preview this button stays disabled, because Pulse enables it only when not in preview
        // and a repair is available.
        repair = Btn("Repair files", 472, 580, 105, 30, logic.UiFix);
        repair.Template = Template("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\"><Border Name=\"box\" Background=\"#121b29\" BorderBrush=\"#986f31\" BorderThickness=\"1\" CornerRadius=\"3\"><ContentPresenter VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"box\" Property=\"Background\" Value=\"#263044\"/></Trigger><Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"box\" Property=\"Background\" Value=\"#090f19\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"box\" Property=\"Background\" Value=\"#171b24\"/><Setter Property=\"Foreground\" Value=\"#b6afa0\"/><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#605137\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        Label("Launcher v7  ·  Client 5517", 595, 586, 205, 25, 13, "#a4afc3");
        // Starts disabled until Pulse sees UiReady. In preview a click does nothing.
        play = Btn("PLAY", 835, 514, 248, 82, delegate { if (!preview) logic.UiPlay(); });
        play.FontFamily = DisplayFont; play.FontWeight = FontWeights.Bold; play.FontSize = 39; play.Foreground = B("#34210c"); play.Background = Grad("#fff0b2", "#c2872e", 90); play.BorderThickness = new Thickness(3); play.IsEnabled = false;
    }
    private void BindWindow()
    {
        // Any saved width other than 800 maps to index 1. The handlers are attached after the
        // initial selection, so restoring it does not save.
        var options = LauncherOptions.Load(root);
        choice = options.Width == 800 ? 0 : 1;
        mode.SelectedItem = options.Mode;
        // Rebuilds the resolution list for the new mode first, so that choice and the enabled
        // state are current when Save runs.
        mode.SelectionChanged += delegate { Settings(); Save(); };
        // Ignores selection changes raised while Settings repopulates the list and while the list
        // holds only the disabled Auto entry.
        res.SelectionChanged += delegate { if (!this.options && res.IsEnabled) { choice = res.SelectedIndex; Save(); } };
        Loaded += delegate
        {
            // The native handle exists by Loaded, so logic and Settings can use it here.
            logic.DisplayOwner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Settings needs the handle to read monitor bounds. GameStarted hides the window, and
            // the started flag then keeps the timers stopped.
            Settings(); logic.GameStarted = delegate { started = true; Hide(); }; logic.FormClosed += delegate { Close(); };
            if (!preview) logic.UiStart();
            // Pulse runs once immediately so the status is filled before the first tick. RunTimers
            // then starts the timers if the window is visible.
            RefreshFeed(); Pulse(); RunTimers();
            // Screen capture runs in preview or when the test-output environment variable is set.
            if (preview || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RALDANO_V7_TEST_OUTPUT"))) PreviewCheck();
        };
        // The closed flag is checked by the async continuations so they stop touching the UI.
        Closed += delegate { closed = true; frame.Stop(); tick.Stop(); };
        StateChanged += delegate { RunTimers(); };
        IsVisibleChanged += delegate { RunTimers(); };
        // Moving to another monitor refreshes the Auto entry with that monitor's size.
        this.LocationChanged += delegate { if (IsLoaded) Settings(); };
        tick.Interval = TimeSpan.FromSeconds(1); tick.Tick += delegate { Pulse(); };
        frame.Interval = TimeSpan.FromSeconds(1.0 / 15); frame.Tick += delegate { Animate(); };
    }
    private void Animate()
    {
        // Advances by the fixed interval rather than wall-clock time, so a stalled frame slows the
        // animation instead of making it jump.
        elapsed += frame.Interval.TotalSeconds;
        // The logo fades in from 0.15 to full opacity over about 1.36 seconds.
        logo.Opacity = Math.Min(1, .15 + elapsed / 1.6);
        fog1.Opacity = .6; fog2.Opacity = .55; Canvas.SetLeft(fog1, -80 + 65 * Math.Sin(elapsed / 32)); Canvas.SetLeft(fog2, 380 + 80 * Math.Cos(elapsed / 43)); core.Opacity = .23 + .12 * Math.Sin(elapsed * 1.25);
        // Once the clock is a second past a flash peak, the next peak is scheduled 5 to 11 seconds
        // ahead.
        if (elapsed > nextFlash + 1) nextFlash = elapsed + 5 + rand.Next(7);
        // A triangular pulse 0.2 seconds wide on each side, peaking at 0.65. For example, 0.1
        // seconds from the peak gives 0.325.
        flash.Opacity = Math.Max(0, 1 - Math.Abs(elapsed - nextFlash) * 5) * .65;
        // The eye glow ramps over one second on each side of its peak, from 0.07 to 0.35, and is
        // rescheduled 7 to 11 seconds ahead.
        if (elapsed > nextEye + 2) nextEye = elapsed + 7 + rand.Next(5);
        eye.Opacity = .07 + .28 * Math.Max(0, 1 - Math.Abs(elapsed - nextEye));
        // Rise speed runs from 6 to 20 design pixels per second depending on i % 6. A spark
        // leaving the top re-enters at the bottom at a new random x.
        for (int i = 0; i < sparks.Count; i++) { TranslateTransform motion = sparks[i]; motion.Y -= (6 + (i % 6) * 2.8) * frame.Interval.TotalSeconds; if (motion.Y < 0) { motion.Y = 630; motion.X = rand.Next(1120); } }
        // The sheen is hidden while the bar is 25 or narrower, and otherwise sweeps across the
        // filled width once every 3 seconds.
        sheen.Opacity = fill.Width > 25 ? .48 : 0; Canvas.SetLeft(sheen, 44 + (elapsed % 3) / 3 * Math.Max(0, fill.Width - 18));
        // An enabled PLAY button pulses between 0.84 and 1.0 opacity.
        play.Opacity = play.IsEnabled ? .92 + .08 * Math.Cos(elapsed * 2) : .62;
    }
    private async void PreviewCheck()
    {
        string dir = Environment.GetEnvironmentVariable("RALDANO_V7_TEST_OUTPUT");
        if (string.IsNullOrEmpty(dir)) return;
        // Outside preview, waits up to 180 seconds for logic to report a repair state, stopping
        // early if the window closes.
        if (!preview) for (int n = 0; n < 180 && !logic.UiRepair && !closed; n++) await Task.Delay(1000);
        await Task.Delay(2200);
        if (closed) return;
        // Renders the canvas through a VisualBrush at design size, so the image does not depend on
        // the window's real size.
        var b = new RenderTargetBitmap(1120, 630, 96, 96, PixelFormats.Pbgra32);
        var v = new DrawingVisual();
        using (var d = v.RenderOpen()) d.DrawRectangle(new VisualBrush(canvas), null, new Rect(0, 0, 1120, 630));
        b.Render(v);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(b));
        using (var stream = File.Create(Path.Combine(dir, "launcher-v7d.png"))) encoder.Save(stream);
        // A normal run records its live status and stops here. Preview goes on to test how the
        // timers react to minimizing.
        if (!preview)
        {
            File.WriteAllText(Path.Combine(dir, "normal-status.txt"), "PLAY enabled=" + play.IsEnabled + "; progress=" + pct.Text + "; countdown=" + count.Text + "; status=" + state.Text);
            return;
        }
        // Minimizing should make RunTimers stop both timers. Restoring should restart the tick
        // timer, which the status file then records.
        WindowState = WindowState.Minimized; await Task.Delay(300);
        bool stopped = !frame.IsEnabled && !tick.IsEnabled;
        WindowState = WindowState.Normal; await Task.Delay(300);
        File.WriteAllText(Path.Combine(dir, "preview-status.txt"), "Tier=" + ((int)RenderCapability.Tier >> 16) + "; stopped while minimized=" + stopped + "; timers resumed=" + tick.IsEnabled + "; font=" + DisplayFont.Source);
    }
    private void RunTimers()
    {
        // Every condition must hold, and the frame timer also requires render tier 2.
        bool visible = IsLoaded && IsVisible && WindowState != WindowState.Minimized && !started && !closed;
        if (visible) { tick.Start(); if (((int)RenderCapability.Tier >> 16) >= 2) frame.Start(); }
        else { tick.Stop(); frame.Stop(); }
    }
    /// <summary>
    /// Saving is skipped while Settings rebuilds the list and in preview.
    /// </summary>
    private void Save() { if (!options && !preview) logic.UiOptions((string)mode.SelectedItem, choice); }
    private void Settings()
    {
        // The finally block clears the flag even if reading monitor bounds throws. That exception
        // still propagates to the caller.
        options = true;
        try
        {
            System.Drawing.Rectangle screen = ClientWindowSettings.MonitorBounds(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // Clearing and reselecting fire SelectionChanged, and the options flag makes the
            // handler ignore those events. Windowed mode (index 1) offers the fixed sizes, while
            // any other mode shows one Auto entry with the monitor size.
            res.Items.Clear(); res.IsEnabled = mode.SelectedIndex == 1;
            if (res.IsEnabled) { res.Items.Add("800x600"); res.Items.Add("1024x768"); res.SelectedIndex = choice; }
            else { res.Items.Add("Auto (" + screen.Width + "x" + screen.Height + ")"); res.SelectedIndex = 0; }
        }
        finally { options = false; }
    }
    private void Pulse()
    {
        int percent = preview ? 100 : logic.UiPercent;
        // The bar scales to 742 pixels. For example, 37% gives a width of 274.54.
        state.Text = preview ? "Preview — game launch disabled" : logic.UiStatus; state.ToolTip = state.Text; pct.Text = percent + "%"; fill.Width = 742 * percent / 100.0;
        play.IsEnabled = preview || logic.UiReady; repair.IsEnabled = !preview && logic.UiRepair;
        // The tip changes every six ticks. For example, seconds = 13 with five tips gives (13 / 6)
        // % 5 = 2.
        string[] ideas = feed.tips != null && feed.tips.Length > 0 ? feed.tips : defaults; tip.Text = "TIP    " + ideas[(seconds / 6) % ideas.Length];
        // The post-increment makes the probe run on ticks 0, 60, 120 and so on, including the very
        // first Pulse.
        if (seconds++ % 60 == 0 && !preview) Probe();
        Next();
    }
    private void Next()
    {
        // DateTime.MaxValue marks that no event has been found yet, and name stays null in that
        // case.
        DateTime now = DateTime.UtcNow, best = DateTime.MaxValue; string name = null;
        foreach (Event e in feed.events ?? new Event[0])
        {
            TimeSpan time;
            // Skips null entries, entries without days and times not in exact hh:mm form. Times
            // count as UTC because now comes from UtcNow.
            if (e == null || e.days == null || !TimeSpan.TryParseExact(e.time, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out time)) continue;
            // Checks today through seven days ahead, so an event already past today is still found
            // on the same weekday next week.
            for (int day = 0; day <= 7; day++)
            {
                DateTime d = now.Date.AddDays(day);
                // Day names are matched case-insensitively against the English DayOfWeek names,
                // such as "friday". The earliest future occurrence wins.
                if (e.days.Any(s => string.Equals(s, d.DayOfWeek.ToString(), StringComparison.OrdinalIgnoreCase))) { DateTime when = d + time; if (when > now && when < best) { best = when; name = e.name; } }
            }
        }
        ((Border)count.Tag).Visibility = name == null ? Visibility.Collapsed : Visibility.Visible;
        // Days are shown separately because hh wraps at 24. For example, 1 day 3:05:09 shows as
        // "1d 03:05:09".
        TimeSpan left = best - now; count.Text = name == null ? "" : "NEXT EVENT\n" + name + "\n" + (left.Days > 0 ? left.Days + "d " : "") + left.ToString("hh\\:mm\\:ss");
    }
    /// <summary>
    /// Resolves the file relative to the manifest URL, so a last path segment such as a manifest
    /// name is replaced. Returns null when the manifest URL is not a valid https address.
    /// </summary>
    private T Data<T>(string file) where T : class
    {
        Uri uri;
        if (!Url(logic.UiConfig("ManifestUrl"), out uri)) return null;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(new Uri(uri, file));
        // Redirects are refused and requests time out after 3 seconds. Exceptions propagate to
        // RefreshFeed and Probe, which catch them.
        r.AllowAutoRedirect = false; r.Timeout = r.ReadWriteTimeout = 3000;
        using (WebResponse w = r.GetResponse())
        using (Stream s = w.GetResponseStream())
        using (MemoryStream m = new MemoryStream())
        {
            byte[] bytes = new byte[8192]; int n;
            while ((n = s.Read(bytes, 0, bytes.Length)) > 0)
            {
                // A body larger than 64 KiB yields null instead of a partially read document.
                if (m.Length + n > 65536) return null;
                m.Write(bytes, 0, n);
            }
            // JSON keys map to the public fields of the same name in the target class.
            return new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(m.ToArray()));
        }
    }
    private async void RefreshFeed()
    {
        Feed remote = null;
        // The remote fetch runs on the thread pool. Any failure leaves remote null so the local
        // cache is tried.
        try { if (!preview) remote = await Task.Run<Feed>(LoadFeed); } catch { }
        // The cache file in the app directory is read only when it is under 64 KiB, and parse
        // errors are ignored.
        try { string cache = Path.Combine(root, "news.json"); if (remote == null && File.Exists(cache) && new FileInfo(cache).Length < 65536) remote = new JavaScriptSerializer().Deserialize<Feed>(File.ReadAllText(cache)); } catch { }
        // When nothing loaded, the previous feed and the default tips stay in use.
        if (closed || remote == null) return;
        feed = remote; cards.Children.Clear(); int shown = 0;
        // Takes at most the first three non-null cards and places them 73 apart from y = 24,
        // leaving the top row for the heading.
        foreach (Card n in (remote.news ?? new Card[0]).Where(IsPresent).Take(3))
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal };
            // Shows the embedded hero image unless the card names a valid https image.
            Image image = new Image { Width = 85, Height = 57, Stretch = Stretch.UniformToFill, Source = Embedded("hero.jpg") }; Uri url; if (Url(n.image, out url)) image.Source = new BitmapImage(url); p.Children.Add(image);
            StackPanel text = new StackPanel { Width = 222, Margin = new Thickness(9, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = n.tag ?? "NEWS", Foreground = B("#e6bd71"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = n.title, Foreground = Brushes.White, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = n.text, Foreground = B("#edf0f3"), TextTrimming = TextTrimming.CharacterEllipsis }); p.Children.Add(text);
            // The card's url is preferred over link, and Link ignores anything that is not https.
            Button b = new Button { Width = 330, Height = 66, Content = p, Background = B("#d0091523"), BorderBrush = B("#765a32") }; string link = n.url ?? n.link;
            b.Click += delegate(object o, RoutedEventArgs e) { Link(link); };
            Canvas.SetTop(b, 24 + (shown++) * 73); cards.Children.Add(b);
        }
        // The heading is added only when at least one card is shown.
        if (shown > 0) cards.Children.Add(new TextBlock { Text = "LATEST NEWS", FontFamily = DisplayFont, FontWeight = FontWeights.Bold, Foreground = B("#e9c071") });
    }
    private async void Probe()
    {
        // Uses the configured status host, or else the host of the manifest URL.
        if (probing) return; string host = logic.UiConfig("StatusHost"); Uri uri;
        if (string.IsNullOrWhiteSpace(host) && Url(logic.UiConfig("ManifestUrl"), out uri)) host = uri.Host;
        // A missing, unparsable or out-of-range port falls back to the fixed default.
        int port; if (!int.TryParse(logic.UiConfig("StatusPort"), out port) || port < 1 || port > 65535) port = 9958;
        // With no host there is nothing to probe, so the pill shows offline at once.
        if (string.IsNullOrWhiteSpace(host)) { pill.Text = "●  Server offline"; pill.Foreground = B("#eb8281"); return; }
        probing = true; bool online = false; string extra = "";
        try
        {
            using (var client = new TcpClient())
            {
                // Races the connect against a 3-second delay. If the delay wins, online stays
                // false and the client is disposed when the using block ends.
                Task connect = client.ConnectAsync(host, port), wait = await Task.WhenAny(connect, Task.Delay(3000));
                if (ReferenceEquals(wait, connect)) { await connect; online = true; }
            }
            if (online)
            {
                // The player count is shown only when it is non-negative and its timestamp is no
                // later than now and under five minutes old.
                Population live = await Task.Run<Population>(LoadPopulation);
                DateTimeOffset at;
                if (live != null && live.online.HasValue && live.online.Value >= 0 && DateTimeOffset.TryParse(live.time, out at) && DateTimeOffset.UtcNow >= at && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(5)) extra = " · " + live.online + " players";
            }
        }
        catch { }
        finally { probing = false; }
        // Any exception leaves online false, so errors show as offline. Nothing is updated once
        // the window has closed.
        if (!closed) { pill.Text = online ? "●  Server online" + extra : "●  Server offline"; pill.Foreground = B(online ? "#6de3a1" : "#eb8281"); }
    }
    /// <summary>
    /// Both loaders block on the network and are run through Task.Run.
    /// </summary>
    private Feed LoadFeed() { return Data<Feed>("news.json"); }
    private Population LoadPopulation() { return Data<Population>("status.json"); }
    private static bool IsPresent(Card v) { return v != null; }
    /// <summary>
    /// Plain data classes whose public field names match the JSON keys the serializer fills.
    /// </summary>
    public sealed class Card { public string tag, title, text, image, url, link; }
    public sealed class Event { public string name, time; public string[] days; }
    public sealed class Feed { public Card[] news; public Event[] events; public string[] tips; public string website, discord, support; }
    public sealed class Population { public int? online; public string time; }
    /// <summary>
    /// Opens the link through the shell only when it is https. Launch failures are ignored.
    /// </summary>
    private void Link(string s) { Uri u; if (Url(s, out u)) { try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { } } }
    /// <summary>
    /// Accepts only absolute https URIs without user info.
    /// </summary>
    private static bool Url(string s, out Uri u) { return Uri.TryCreate(s, UriKind.Absolute, out u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo); }
    /// <summary>
    /// Precedence: the configured value, then the feed's value, then a fixed fallback address.
    /// </summary>
    private string Site(string k, string json) { Uri parsed; string remote = logic.UiConfig(k); if (Url(remote, out parsed)) return remote; return Url(json, out parsed) ? json : "https://raldanoconquer.example/"; }

    internal static bool TryRun(string[] args)
    {
        try
        {
            // Render tier 0 means no hardware acceleration, so the method returns false without
            // showing a window.
            if (RenderCapability.Tier == 0) return false;
            // ShowDialog blocks until the window closes, and Scope then disposes logic. Passing
            // --v7-preview on the command line selects preview mode.
            using (Scope home = new Scope(new WowWindow(args.Contains("--v7-preview")))) home.win.ShowDialog(); return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Ties the lifetime of the window's LauncherForm to the dialog's using block.
    /// </summary>
    private sealed class Scope : IDisposable { public WowWindow win; public Scope(WowWindow w) { win = w; } public void Dispose() { win.logic.Dispose(); } }
}
