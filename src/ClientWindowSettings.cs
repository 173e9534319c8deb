/*
 * Prepares a game's screen settings and then forces its window to borderless fullscreen. Apply
 * reads the launcher options, writes fullscreen and resolution keys into Config.ini and
 * ini/GameSetUp.ini, and records the chosen size. MonitorBounds and ApplyBorderless both switch
 * the calling thread to physical pixels, so monitor bounds and window rectangles are compared in
 * the same units. ApplyBorderless then polls the running process, finds its main window and strips
 * the frame until the window has matched the monitor for a while.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class ClientWindowSettings
{
    private delegate bool EnumProc(IntPtr window, IntPtr param);
    /// <summary>
    /// Start at 1024x768 and are overwritten by each successful Apply.
    /// </summary>
    public static int SelectedWidth = 1024;
    public static int SelectedHeight = 768;
    const int GWL_STYLE = -16, WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_POPUP = unchecked((int)0x80000000);
    const uint SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040, SWP_NOZORDER = 0x0004, MONITOR_DEFAULTTONEAREST = 2, GW_OWNER = 4;
    struct RECT { public int Left, Top, Right, Bottom; }
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    [DllImport("user32.dll", SetLastError=true)] static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll", SetLastError=true)] static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll", SetLastError=true)] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr param);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out RECT rect);
    /// <summary>
    /// Returns the trimmed text after the first '=' on the first line whose key matches
    /// case-insensitively, ignoring sections; lines starting with '=' are skipped, and a missing
    /// file or missing key gives the fallback.
    /// </summary>
    static string Value(string path, string name, string fallback)
    {
        if (!File.Exists(path)) return fallback;
        foreach (var line in File.ReadAllLines(path))
        {
            int j = line.IndexOf('=');
            if (j > 0 && string.Equals(line.Substring(0, j).Trim(), name, StringComparison.OrdinalIgnoreCase)) return line.Substring(j + 1).Trim();
        }
        return fallback;
    }
    /// <summary>
    /// Every line matching the key, in any section, is replaced; with no match the pair is
    /// appended, adding a CRLF first if the text does not end in a newline. A missing file starts
    /// as a "[config]" section.
    /// </summary>
    static void Set(string path, string key, string value)
    {
        string text = File.Exists(path) ? File.ReadAllText(path, Encoding.Default) : "[config]\r\n";
        string pattern = @"(?im)^\s*" + Regex.Escape(key) + @"\s*=[ \t]*[^\r\n]*";
        if (Regex.IsMatch(text, pattern)) text = Regex.Replace(text, pattern, key + "=" + value);
        else text += (text.EndsWith("\n") ? "" : "\r\n") + key + "=" + value + "\r\n";
        File.WriteAllText(path, text, Encoding.Default);
    }
    /// <summary>
    /// Uses the monitor's full rectangle rather than its work area, so the result covers the
    /// taskbar; if GetMonitorInfo fails, it falls back to the WinForms screen bounds.
    /// </summary>
    internal static Rectangle MonitorBounds(IntPtr launcher)
    {
        IntPtr previous = EnterPhysicalPixels();
        try
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(MonitorFromWindow(launcher, MONITOR_DEFAULTTONEAREST), ref info))
                return Screen.FromHandle(launcher).Bounds;
            return Rectangle.FromLTRB(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom);
        }
        finally { if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous); }
    }
    internal static Size RenderSize(int width, int height) { return new Size(1024, 768); }
    /// <summary>
    /// GameSetUp.ini is checked before any write, so a missing file throws with neither ini
    /// changed; Config.ini may be created by Set. In Fullscreen mode the size comes from
    /// RenderSize, so 1024x768 is written whatever the monitor size.
    /// </summary>
    public static string Apply(string root, Rectangle monitor)
    {
        var options = LauncherOptions.Load(root);
        if (options.Mode == "Fullscreen") { var size = RenderSize(monitor.Width, monitor.Height); options.Width = size.Width; options.Height = size.Height; }
        string config = Path.Combine(root, "Config.ini");
        string setup = Path.Combine(root, "ini", "GameSetUp.ini");
        if (!File.Exists(setup)) throw new FileNotFoundException("GameSetUp.ini is missing", setup);
        Set(config, "FullScreen", options.Mode == "Fullscreen" ? "1" : "0");
        // Width 800 writes "0" and any other width writes "2".
        Set(setup, "ScreenModeRecord", options.Width == 800 ? "0" : "2");
        Set(setup, "ScrWidth", options.Width.ToString());
        Set(setup, "ScrHeight", options.Height.ToString());
        SelectedWidth = options.Width; SelectedHeight = options.Height;
        return options.Mode;
    }
    /// <summary>
    /// Among visible, unowned top-level windows of the process whose client area is at least
    /// 640x480, keeps the largest client area; for example 800x600 (480000) beats 640x480 (307200).
    /// Returns zero when none qualifies.
    /// </summary>
    static IntPtr FindGameWindow(int pid)
    {
        IntPtr best = IntPtr.Zero; long bestArea = 0;
        EnumProc callback = delegate(IntPtr window, IntPtr param)
        {
            uint p; GetWindowThreadProcessId(window, out p);
            RECT rect;
            if ((int)p == pid && IsWindowVisible(window) && GetWindow(window, GW_OWNER) == IntPtr.Zero && GetClientRect(window, out rect))
            {
                long area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                if (area > bestArea && rect.Right - rect.Left >= 640 && rect.Bottom - rect.Top >= 480) { best = window; bestArea = area; }
            }
            return true;
        };
        // KeepAlive holds the delegate until EnumWindows returns, so it is not collected while
        // native code still calls it.
        EnumWindows(callback, IntPtr.Zero); GC.KeepAlive(callback); return best;
    }
    /// <summary>
    /// Returns the thread's previous context so callers can restore it; zero means nothing was
    /// changed. If the -4 call returns zero, -3 is tried. On systems without
    /// SetThreadDpiAwarenessContext the missing entry point is caught.
    /// </summary>
    static IntPtr EnterPhysicalPixels()
    {
        try
        {
            // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, available on Windows 10 1703 and later.
            IntPtr previous = SetThreadDpiAwarenessContext(new IntPtr(-4));
            if (previous == IntPtr.Zero) previous = SetThreadDpiAwarenessContext(new IntPtr(-3));
            return previous;
        }
        catch (EntryPointNotFoundException) { return IntPtr.Zero; }
    }
    /// <summary>
    /// Polls every 250 ms for up to 90 seconds or until the process exits. Once a change has been
    /// made, 20 consecutive matching checks (about 5 seconds) end the loop with true. Any drift
    /// resets the count. A window that already matched on the first pass never sets changed, so the
    /// loop runs to the deadline or exit and returns false.
    /// </summary>
    public static bool ApplyBorderless(Process process, Rectangle monitor)
    {
        IntPtr previous = EnterPhysicalPixels();
        try
        {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        bool changed = false;
        int stable = 0;
        while (DateTime.UtcNow < deadline && !process.HasExited)
        {
            IntPtr window = FindGameWindow(process.Id);
            if (window != IntPtr.Zero)
            {
                int style = GetWindowLong(window, GWL_STYLE);
                RECT current;
                // GetWindowRect gives the outer rectangle, which equals the monitor bounds only
                // after the frame is removed.
                if ((style & (WS_CAPTION | WS_THICKFRAME)) != 0 || !GetWindowRect(window, out current) || current.Left != monitor.Left || current.Top != monitor.Top || current.Right != monitor.Right || current.Bottom != monitor.Bottom)
                {
                    // Keep Windows borderless fullscreen behavior, but in physical screen pixels.
                    SetWindowLong(window, GWL_STYLE, (style & ~WS_CAPTION & ~WS_THICKFRAME) | WS_POPUP);
                    SetWindowPos(window, IntPtr.Zero, monitor.Left, monitor.Top, monitor.Width, monitor.Height, SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                    changed = true; stable = 0;
                }
                else if (changed && ++stable >= 20) return true;
            }
            Thread.Sleep(250);
        }
        return changed;
        }
        finally { if (previous != IntPtr.Zero) { try { SetThreadDpiAwarenessContext(previous); } catch (EntryPointNotFoundException) { } } }
    }
}
