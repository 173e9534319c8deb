/*
 * Holds the launcher's per-user resolution, window mode and frame limit, persisted in window.ini
 * under the local application data folder. Load starts from the defaults and accepts only
 * whitelisted stored values, taking the frame limit from the game's wdf-buffer.ini [screen]
 * section when window.ini has none. Save rejects any combination Load would not produce, then
 * writes each key in turn.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class LauncherOptions
{
    public int Width = 1024;
    public int Height = 768;
    public int FpsLimit = 60;
    public string Mode = "Fullscreen";
    static string SettingsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raldano", "window.ini"); } }
    /// <summary>
    /// With a null section, headers are ignored and the first matching key anywhere in the file
    /// wins. Returns null when the file or key is missing.
    /// </summary>
    static string Read(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        bool wanted = section == null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("["))
            {
                if (section != null) wanted = string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                int j = line.IndexOf('=');
                if (wanted && j > 0 && string.Equals(line.Substring(0, j).Trim(), key, StringComparison.OrdinalIgnoreCase)) return line.Substring(j + 1).Trim();
            }
        }
        return null;
    }
    /// <summary>
    /// Replaces the first matching key inside the section. Otherwise it inserts before the next
    /// section header, or directly after the section's own header when no other section follows. If
    /// the section does not exist, it appends the header and the key. With a null section, headers
    /// are not treated specially, and a new key is appended at the end.
    /// </summary>
    static void Set(string path, string section, string key, string value)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        var result = new System.Collections.Generic.List<string>(lines);
        bool wanted = section == null, done = false, found = section == null;
        int insert = result.Count;
        for (int i = 0; i < result.Count && !done; i++)
        {
            var line = result[i].Trim();
            if (line.StartsWith("[") && section != null)
            {
                if (wanted && !done && section != null) { insert = i; break; }
                wanted = string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase);
                if (wanted) { found = true; insert = i + 1; }
                continue;
            }
            int j = line.IndexOf('=');
            if (wanted && j > 0 && string.Equals(line.Substring(0, j).Trim(), key, StringComparison.OrdinalIgnoreCase)) { result[i] = key + "=" + value; done = true; }
        }
        if (!done)
        {
            if (section != null && !found) { result.Add("[" + section + "]"); insert = result.Count; }
            result.Insert(insert, key + "=" + value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writes UTF-8 without a byte-order mark and with CRLF line endings, creating the folder
        // if needed.
        File.WriteAllText(path, string.Join("\r\n", result) + "\r\n", new UTF8Encoding(false));
    }
    public static LauncherOptions Load(string root)
    {
        var result = new LauncherOptions();
        int n;
        string settings = SettingsPath;
        string legacy = Path.Combine(root, "wdf-buffer.ini");
        // Only 800 or 1024 is accepted, and the height is derived from it: 800 gives 600, 1024
        // gives 768.
        if (int.TryParse(Read(settings, null, "Width"), out n) && (n == 800 || n == 1024)) { result.Width = n; result.Height = n == 800 ? 600 : 768; }
        string modeChosen = Read(settings, null, "ModeChosen");
        // A stored Mode is honoured only when ModeChosen is exactly "1"; otherwise the mode is
        // Fullscreen.
        string value = modeChosen == "1" ? Read(settings, null, "Mode") : null;
        result.Mode = string.Equals("Windowed", value, StringComparison.OrdinalIgnoreCase) ? "Windowed" : "Fullscreen";
        string fps = Read(settings, null, "FpsLimit") ?? Read(legacy, "screen", "FpsLimit");
        if (int.TryParse(fps, out n) && new[] { 0, 30, 40, 60 }.Contains(n)) result.FpsLimit = n;
        return result;
    }
    /// <summary>
    /// Each Set call re-reads and rewrites the file, so the five keys are written one after
    /// another. ModeChosen=1 makes the next Load honour the saved Mode.
    /// </summary>
    public void Save(string root)
    {
        if ((Width != 800 && Width != 1024) || Height != (Width == 800 ? 600 : 768) || !new[] { "Windowed", "Fullscreen" }.Contains(Mode) || !new[] { 0, 30, 40, 60 }.Contains(FpsLimit)) throw new InvalidDataException("Invalid launcher settings");
        string settings = SettingsPath;
        Set(settings, null, "Mode", Mode); Set(settings, null, "ModeChosen", "1"); Set(settings, null, "Width", Width.ToString()); Set(settings, null, "Height", Height.ToString()); Set(settings, null, "FpsLimit", FpsLimit.ToString());
    }
}
