using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A client folder of its own, laid out from stubs/client with the built play.exe and the game
/// client stand-in, with its own settings (XDG_DATA_HOME) and registry (HOME) folders.
/// </summary>
public sealed class Client : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Root;
    public string Trust;
    public string Data { get { return Root + ".data"; } }
    public string Home { get { return Root + ".home"; } }
    public string Settings { get { return Path.Combine(Data, "Raldano", "window.ini"); } }
    private AppDomain domain;
    private Driver driver;
    private bool mounted;

    public Client(string suffix = "")
    {
        Root = Path.Combine(Path.GetTempPath(), "play-test-" + Guid.NewGuid().ToString("N") + suffix);
        Copy(Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs", "client")), Root);
        File.Copy(Path.Combine(Bin, "play.exe"), Path.Combine(Root, "play.exe"));
        File.Copy(Path.Combine(Bin, "Conquer.exe"), Path.Combine(Root, "Conquer.exe"));
        Directory.CreateDirectory(Data); Directory.CreateDirectory(Home);
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    public string PathOf(string name) { return Path.Combine(Root, name); }
    public string Read(string name) { return File.ReadAllText(PathOf(name)); }
    public void Write(string name, string text) { Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))); File.WriteAllText(PathOf(name), text); }
    public void Server(LocalServer server) { Write("play.ini", "ManifestUrl=" + server.Url + "patch/manifest.json\r\nAllowInsecureLocalhost=true\r\n"); }

    /// <summary>
    /// Mounts the folder over itself read-only, as a client in a protected folder is.
    /// </summary>
    public void MakeReadOnly()
    {
        Sh("mount --bind '" + Root + "' '" + Root + "' && mount -o remount,bind,ro '" + Root + "'");
        mounted = true;
    }

    private static void Sh(string command)
    {
        using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>
    /// Runs `mono play.exe ARGS` in the folder, as the start does.
    /// </summary>
    public Process Run(params string[] args)
    {
        var info = new ProcessStartInfo("mono", "play.exe " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { WorkingDirectory = Root, UseShellExecute = false };
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        info.EnvironmentVariables["HOME"] = Home;
        return Process.Start(info);
    }

    /// <summary>
    /// Runs Play.Main in an application domain based in this folder, so that the launcher works
    /// on it as when started from here, and returns what reads and drives its window.
    /// </summary>
    public Driver Start(params string[] args)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("HOME", Home);
        domain = AppDomain.CreateDomain(Root, null, new AppDomainSetup { ApplicationBase = Root });
        driver = (Driver)domain.CreateInstanceFromAndUnwrap(typeof(Driver).Assembly.Location, typeof(Driver).FullName);
        driver.Start(args, Trust);
        return driver;
    }

    public static void Wait(Func<bool> condition, string what, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100)) if (condition()) return;
        Assert.True(condition(), "Timed out waiting for " + what);
    }

    /// <summary>
    /// The running game client stand-ins.
    /// </summary>
    public static Process[] Games() { return Process.GetProcessesByName("Conquer"); }

    /// <summary>
    /// Ends the game as a player does, with a clean exit.
    /// </summary>
    public static void End(Process game)
    {
        Process.Start("kill", "-TERM " + game.Id).WaitForExit();
        game.WaitForExit(5000);
    }

    /// <summary>
    /// The command line and environment that the process got, from /proc.
    /// </summary>
    public static string[] Received(Process game, string part) { return File.ReadAllText("/proc/" + game.Id + "/" + part).Split('\0'); }

    public void Dispose()
    {
        foreach (var game in Games()) using (game) End(game);
        if (driver != null) driver.Stop();
        if (domain != null) AppDomain.Unload(domain);
        if (mounted) Sh("umount '" + Root + "'");
        foreach (string dir in new[] { Root, Data, Home }) try { ClientIntegrity.DeleteTree(dir); } catch (Exception) { }
    }
}

/// <summary>
/// Lives in the client's application domain: runs the program there, and reads and drives its
/// window on the window's own thread, as a user would.
/// </summary>
public sealed class Driver : MarshalByRefObject
{
    private Thread thread;

    public void Start(string[] args, string trust)
    {
        if (trust != null) ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == trust;
        thread = new Thread(() => typeof(global::Play).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Closes what the program has open, so that its thread ends before the domain goes.
    /// </summary>
    public void Stop()
    {
        foreach (Form form in Forms().Reverse())
            try { form.Invoke(new Action(form.Close)); } catch (Exception) { }
        thread.Join(10000);
    }

    /// <summary>
    /// The open windows; the list can change under a reader while a window closes itself.
    /// </summary>
    private static Form[] Forms()
    {
        while (true) try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { }
    }

    private static LauncherForm Form { get { return Forms().OfType<LauncherForm>().FirstOrDefault(); } }
    private static T Field<T>(string name) { return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }

    private static T On<T>(Func<LauncherForm, T> read)
    {
        var form = Form;
        if (form == null || !form.IsHandleCreated) return default(T);
        try { return (T)form.Invoke(new Func<T>(() => read(form))); }
        catch (Exception) { return default(T); }
    }

    private static void Post(Action<LauncherForm> action) { var form = Form; form.BeginInvoke(new Action(() => action(form))); }

    public bool Open { get { return Form != null; } }
    public bool Visible { get { return On(f => f.Visible); } }
    public string Status { get { return On(f => f.UiStatus); } }
    public bool Ready { get { return On(f => f.UiReady); } }
    public bool Repair { get { return On(f => f.UiRepair); } }
    public int Percent { get { return On(f => f.UiPercent); } }
    public void Play() { Post(f => Field<Button>("play").PerformClick()); }
    public void ClickRepair() { Post(f => Field<Button>("repair").PerformClick()); }
    public string Text(string box) { return On(f => Field<RichTextBox>(box).Text); }

    /// <summary>
    /// Where a button of the top bar stands: its left edge, or "hidden".
    /// </summary>
    public string Place(string button) { return On(f => { var b = Field<Control>(button); return b.Visible ? b.Left.ToString() : "hidden"; }); }

    /// <summary>
    /// The programs that have a compatibility mode set, as this domain's registry holds them.
    /// </summary>
    public string[] Layers(params string[] add)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
        {
            foreach (string exe in add) key.SetValue(exe, "WIN7RTM");
            return key.GetValueNames();
        }
    }

    /// <summary>
    /// The items of a list, the selected one first, and whether it is enabled.
    /// </summary>
    public string List(string combo) { return On(f => { var c = Field<ComboBox>(combo); return (c.Enabled ? "" : "disabled ") + c.SelectedItem + ": " + string.Join(", ", c.Items.Cast<object>()); }); }
    public void Select(string combo, int index) { On(f => Field<ComboBox>(combo).SelectedIndex = index); }

    private static Form Box { get { return Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"); } }

    /// <summary>
    /// The text of the message box on screen, or null.
    /// </summary>
    public string Message { get { var box = Box; return box == null ? null : (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); } }

    public void Answer(string button)
    {
        var box = Box;
        var buttons = (Button[])box.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        var choice = buttons.First(b => b != null && b.Text.Replace("&", "") == button);
        box.BeginInvoke(new Action(choice.PerformClick));
    }
}

/// <summary>
/// A patch server on 127.0.0.1 and a free port, over HTTPS when given a certificate: answers each
/// path in Files with 200 and anything else with 404, and keeps the paths asked for.
/// </summary>
public sealed class LocalServer : IDisposable
{
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly X509Certificate2 certificate;
    public string Url { get { return (certificate == null ? "http" : "https") + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; } }

    public LocalServer(X509Certificate2 certificate = null)
    {
        this.certificate = certificate;
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Put(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); }

    private void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Stream stream = client.GetStream();
                    try
                    {
                        if (certificate != null) { var tls = new SslStream(stream); tls.AuthenticateAsServer(certificate); stream = tls; }
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string path = reader.ReadLine().Split(' ')[1];
                        while (reader.ReadLine().Length > 0) { }
                        lock (Requests) Requests.Add(path);
                        byte[] body;
                        bool found = Files.TryGetValue(path, out body);
                        body = body ?? new byte[0];
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                    catch (IOException) { }
                    finally { stream.Dispose(); }
                }
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    public string[] Asked { get { lock (Requests) return Requests.ToArray(); } }

    /// <summary>
    /// A manifest that reads well but whose signature was made by no key.
    /// </summary>
    public static string UnsignedManifest(string id, string hash)
    {
        return "{\"version\":\"" + id + "\",\"packages\":[{\"id\":\"" + id + "\",\"archive\":\"" + id + ".zip\",\"format\":\"zip\",\"extractTo\":\".\",\"size\":10,\"sha256\":\"" + hash + "\"}],\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
    }

    public void Dispose() { listener.Stop(); }
}
