/*
 * Runs play.exe as a separate process in a client folder and checks the start-up path from the
 * command line. With --test-no-game, a passing check runs up to the game start, marks it in
 * game-start-reached.txt, and starts no game. With --capture, the program writes a picture and
 * exits. The tests also cover removal of play.exe.old, the swap-in of play.exe.new with the same
 * arguments, and where the website and discord buttons sit.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// play.exe as started from a client folder: `mono play.exe ARGS`.
/// </summary>
public class StartTests
{
    [Fact]
    public void CheckThatEndsReadyGoesOnToLaunch()
    {
        using (var client = new Client())
        {
            // A leftover from an earlier swap is deleted during start-up.
            client.Write("play.exe.old", "left by a swap");
            using (var play = client.Run("--test-no-game")) Assert.True(play.WaitForExit(60000));
            Assert.Equal("yes", client.Read("game-start-reached.txt"));
            Assert.False(File.Exists(client.PathOf("play.exe.old")));
            // Start-up writes the settings file with the default fullscreen mode.
            Assert.Contains("Mode=Fullscreen", File.ReadAllText(client.Settings));
            Assert.Empty(Client.Games());
        }
    }

    [Fact]
    public void CheckThatFailsDoesNotLaunch()
    {
        using (var client = new Client())
        {
            File.Delete(client.PathOf("data/ItemType.dat"));
            using (var play = client.Run("--test-no-game"))
            {
                // With a game file missing the check fails and play.exe keeps running. Eight
                // seconds without an exit counts as staying open, so the process must be killed.
                Assert.False(play.WaitForExit(8000));
                play.Kill();
            }
            Assert.False(File.Exists(client.PathOf("game-start-reached.txt")));
        }
    }

    [Fact]
    public void CaptureWritesThePictureAndEnds()
    {
        using (var client = new Client())
        {
            string shot = client.PathOf("shot.png");
            using (var play = client.Run("--capture", shot))
            {
                Assert.True(play.WaitForExit(60000));
                Assert.Equal(0, play.ExitCode);
            }
            // The picture is 960 by 560 pixels, and the capture path never reaches the game start.
            using (var image = Image.FromFile(shot)) Assert.Equal(new Size(960, 560), image.Size);
            Assert.False(File.Exists(client.PathOf("game-start-reached.txt")));
        }
    }

    [Theory]
    [InlineData("https://discord.example/invite/abc", "744", "841")]
    [InlineData("http://discord.example/invite/abc", "841", "hidden")]
    public void DiscordButtonStandsBesideWebsiteOnlyForAnHttpsLink(string link, string website, string discord)
    {
        using (var client = new Client())
        {
            client.Write("play.ini", "DiscordUrl=" + link + "\r\n");
            var launcher = client.Start();
            Client.Wait(() => launcher.Visible, "the window");
            Assert.Equal(website, launcher.Place("website"));
            Assert.Equal(discord, launcher.Place("discord"));
        }
    }

    [Fact]
    public void PendingLauncherIsSwappedInAndStartedWithTheSameArguments()
    {
        using (var client = new Client())
        {
            // The pending launcher is the current file plus three bytes, so a byte comparison
            // proves the swap took place.
            byte[] next = File.ReadAllBytes(client.PathOf("play.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray();
            File.WriteAllBytes(client.PathOf("play.exe.new"), next);
            // The first process exits after the swap. The swapped-in launcher then runs with the
            // same argument, hence the separate wait for the marker file.
            using (var play = client.Run("--test-no-game")) Assert.True(play.WaitForExit(60000));
            Client.Wait(() => File.Exists(client.PathOf("game-start-reached.txt")), "the swapped-in launcher to reach the game start");
            Assert.Equal(next, File.ReadAllBytes(client.PathOf("play.exe")));
            Assert.False(File.Exists(client.PathOf("play.exe.new")));
        }
    }
}
