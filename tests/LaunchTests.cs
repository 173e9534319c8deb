/*
 * Starts the game from the launcher window and checks what the game process receives and what
 * follows. PlayAndWait waits for the check, clicks Play, and waits for a single game process and a
 * hidden launcher. The tests read the game's command line and environment through Client.Received.
 * They also inspect Config.ini, GameSetUp.ini and the launcher settings file, which are rewritten
 * before the start. A normal exit closes the launcher and clears pending patch backups. A kill
 * writes crash-report.txt and shows a warning. Refusal covers launches that are turned down while
 * the window stays visible.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// PLAY: LauncherForm.Launch starting the game client stand-in, and what it watches.
/// </summary>
public class LaunchTests
{
    /// <summary>
    /// Primary screen bounds, used to build the expected "Auto (WxH)" label and the monitor line of
    /// the crash report.
    /// </summary>
    private static readonly System.Drawing.Rectangle Screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;

    /// <summary>
    /// Play is clicked only after Ready, and exactly one game process must appear. Tests that use
    /// this therefore cannot have other games already running.
    /// </summary>
    private static Process PlayAndWait(Driver launcher)
    {
        Client.Wait(() => launcher.Ready, "the check to end");
        launcher.Play();
        Client.Wait(() => Client.Games().Length == 1, "the game to start");
        Client.Wait(() => !launcher.Visible, "the launcher to hide");
        return Client.Games()[0];
    }

    [Fact]
    public void PlayStartsTheGameAndAGoodStartCompletesPatchBackups()
    {
        using (var client = new Client())
        {
            // A backup folder holding pending-start waits for a good game start and is then
            // removed. The p1-b backup has no such marker and must survive.
            client.Write(".play-work/backup-p2-a/pending-start", "p2");
            client.Write(".play-work/backup-p1-b/00000.bak", "kept after a failed rollback");
            // GameSetUp.ini starts out windowed at 800x600 with an empty ScreenModeRecord, and the
            // launcher must rewrite it for the default fullscreen mode.
            client.Write("ini/GameSetUp.ini", "[ScreenMode]\nScreenModeRecord=\nColorDepth=32\nScrWidth=800\nScrHeight=600\n");
            // The FpsLimit here is carried into the launcher settings file, as checked below.
            client.Write("wdf-buffer.ini", "[screen]\nFpsLimit=30\n");
            var launcher = client.Start();
            string sibling = client.Root + "2/Conquer.exe";
            // Seeds three layer entries: this folder's game, another executable inside the folder,
            // and a Conquer.exe in a sibling folder whose path begins with the same text as
            // client.Root. Only the sibling survives Play, so the entries are removed by folder
            // and not by string prefix.
            launcher.Layers(client.PathOf("Conquer.exe"), client.PathOf("data/tool.exe"), sibling);
            Client.Wait(() => launcher.Ready, "the check to end");
            Assert.Equal("Ready to play", launcher.Status);
            Assert.Equal(100, launcher.Percent);
            using (var game = PlayAndWait(launcher))
            {
                // The game gets its own full path, then "blacknull", then an empty argument.
                Assert.Equal(new[] { client.PathOf("Conquer.exe"), "blacknull", "" }, Client.Received(game, "cmdline"));
                string[] environment = Client.Received(game, "environ");
                // In the default fullscreen mode the environment carries RALDANO_FULLSCREEN=0 and
                // a 1024x768 render size, while Config.ini gets FullScreen=1.
                Assert.Contains("RALDANO_FULLSCREEN=0", environment);
                Assert.Contains("RALDANO_RENDER_W=1024", environment);
                Assert.Contains("RALDANO_RENDER_H=768", environment);
                Assert.Contains("FullScreen=1", client.Read("Config.ini"));
                // ScreenModeRecord goes from empty to 2 and ColorDepth is kept. GameSetUp.ini
                // keeps its \n line endings, while the settings file uses \r\n.
                Assert.Contains("ScreenModeRecord=2\nColorDepth=32\nScrWidth=1024\nScrHeight=768", client.Read("ini/GameSetUp.ini"));
                Assert.Contains("Mode=Fullscreen\r\nModeChosen=1\r\nWidth=1024\r\nHeight=768\r\nFpsLimit=30", File.ReadAllText(client.Settings));
                Assert.Equal(new[] { sibling }, launcher.Layers().Where(name => name.StartsWith(client.Root)));
                Client.End(game);
            }
            // After a normal exit the launcher closes, removes the confirmed backup, keeps the one
            // without a marker, and writes no crash report.
            Client.Wait(() => !launcher.Open, "the launcher to close");
            Assert.False(Directory.Exists(client.PathOf(".play-work/backup-p2-a")));
            Assert.True(Directory.Exists(client.PathOf(".play-work/backup-p1-b")));
            Assert.False(File.Exists(client.PathOf("crash-report.txt")));
        }
    }

    [Fact]
    public void CrashInTheFirstMinuteIsReported()
    {
        using (var client = new Client())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(client.Settings));
            File.WriteAllText(client.Settings, "Mode=Windowed\r\nModeChosen=1\r\nWidth=800\r\nHeight=600\r\n");
            client.Write(".play-work/backup-p2-a/pending-start", "p2");
            var launcher = client.Start();
            using (var game = PlayAndWait(launcher))
            {
                string[] environment = Client.Received(game, "environ");
                Assert.Contains("RALDANO_RENDER_W=800", environment);
                Assert.Contains("RALDANO_RENDER_H=600", environment);
                Assert.Contains("FullScreen=0", client.Read("Config.ini"));
                Assert.Contains("ScreenModeRecord=0\nScrWidth=800\nScrHeight=600", client.Read("ini/GameSetUp.ini"));
                // Killing the game right after start gives a nonzero exit code within the first
                // minute, which counts as a crash.
                game.Kill();
            }
            Client.Wait(() => launcher.Message != null, "the warning");
            Assert.Equal("The game closed unexpectedly. Please send crash-report.txt to staff.", launcher.Message);
            string report = client.Read("crash-report.txt");
            // The exit code is written in hex and must not be all zeros.
            Assert.Matches("Exit code: 0x0*[1-9A-F]", report);
            Assert.Contains("Monitor: " + Screen.Width + "x" + Screen.Height + "; mode: Windowed; requested render size: 800x600", report);
            Assert.Contains("Conquer.exe SHA-256: " + ClientIntegrity.Hash(client.PathOf("Conquer.exe")), report);
            // The client folder has no d3d8.dll, so the report lists it as missing or unreadable.
            Assert.Contains("d3d8.dll: missing or unreadable", report);
            // A crash does not confirm the pending patch, so its marker stays.
            Assert.True(File.Exists(client.PathOf(".play-work/backup-p2-a/pending-start")));
            launcher.Answer("OK");
            // The launcher closes only after the warning has been answered.
            Client.Wait(() => !launcher.Open, "the launcher to close");
        }
    }

    [Fact]
    public void ModeAndResolutionListsSaveAtOnce()
    {
        using (var client = new Client())
        {
            var launcher = client.Start();
            Client.Wait(() => launcher.Ready, "the check to end");
            string auto = "Auto (" + Screen.Width + "x" + Screen.Height + ")";
            // In fullscreen the resolution list is disabled and offers only Auto at the monitor
            // size. List returns "disabled" before "selected: items" in that case.
            Assert.Equal("disabled " + auto + ": " + auto, launcher.List("resolution"));
            // Index 1 is windowed, which offers 800x600 and 1024x768 with 1024x768 selected. Each
            // selection is saved at once.
            launcher.Select("mode", 1);
            Assert.Equal("1024x768: 800x600, 1024x768", launcher.List("resolution"));
            Assert.Contains("Mode=Windowed", File.ReadAllText(client.Settings));
            launcher.Select("resolution", 0);
            Assert.Contains("Width=800\r\nHeight=600", File.ReadAllText(client.Settings));
            launcher.Select("mode", 0);
            Assert.Equal("disabled " + auto + ": " + auto, launcher.List("resolution"));
            Assert.Contains("Mode=Fullscreen", File.ReadAllText(client.Settings));
            // Switching back to windowed restores the 800x600 chosen earlier, not the 1024x768
            // default.
            launcher.Select("mode", 1);
            Assert.Equal("800x600: 800x600, 1024x768", launcher.List("resolution"));

            File.Delete(client.Settings);
            // A folder in place of the settings file makes the next save fail. The error goes to
            // the status line and play is turned off.
            Directory.CreateDirectory(client.Settings);
            launcher.Select("mode", 0);
            Assert.StartsWith("Could not save settings: ", launcher.Status);
            Assert.False(launcher.Ready);
        }
    }

    /// <summary>
    /// Clicks Play, expects a message box, reads it and dismisses it. The window must still be
    /// visible afterwards, which shows no game was started.
    /// </summary>
    private static string Refusal(Driver launcher)
    {
        launcher.Play();
        Client.Wait(() => launcher.Message != null, "the refusal");
        string message = launcher.Message;
        launcher.Answer("OK");
        Client.Wait(() => launcher.Message == null, "the box to close");
        Assert.True(launcher.Visible);
        return message;
    }

    [Fact]
    public void LaunchIsRefusedWithoutItsFilesOrPastThreeGames()
    {
        using (var client = new Client())
        {
            // This Config.ini is captured so the test can show that a refused launch leaves it
            // untouched.
            client.Write("Config.ini", "[config]\r\nFullScreen=0\r\n");
            string setup = client.Read("ini/GameSetUp.ini");
            var launcher = client.Start();
            Client.Wait(() => launcher.Ready, "the check to end");

            // The file is removed after the check has passed, so only the launch-time checks can
            // catch it.
            File.Delete(client.PathOf("ini/GameSetUp.ini"));
            Assert.Equal("Game launch failed: GameSetUp.ini is missing", Refusal(launcher));
            Assert.Equal("[config]\r\nFullScreen=0\r\n", client.Read("Config.ini"));
            client.Write("ini/GameSetUp.ini", setup);

            // The executable is renamed rather than deleted, so it can be put back for the next
            // case.
            File.Move(client.PathOf("Conquer.exe"), client.PathOf("game"));
            Assert.Equal("Game launch failed: Conquer.exe was not found in this folder.", Refusal(launcher));
            File.Move(client.PathOf("game"), client.PathOf("Conquer.exe"));

            // Three games are started outside the launcher. A fourth launch is refused and the
            // count stays at three.
            for (int i = 0; i < 3; i++) Process.Start(new ProcessStartInfo(client.PathOf("Conquer.exe")) { UseShellExecute = false }).Dispose();
            Client.Wait(() => Client.Games().Length == 3, "three games");
            Assert.Equal("Game launch failed: You can have at most 3 game windows open at the same time.", Refusal(launcher));
            Assert.Equal(3, Client.Games().Length);
        }
    }
}
