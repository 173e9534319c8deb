/*
 * Drives the launcher window through the start-up file check and the Repair files button. Each
 * test builds a fresh client folder, may point it at a LocalServer that serves an unsigned
 * manifest, breaks one thing, and waits for the check to end. It then asserts the status line,
 * whether play is allowed, and which paths the server was asked for. The served manifests are
 * never signed, so any repair that reaches the server stops at the same signature error. That
 * makes the Asked list show only which manifest the check chose.
 */
using System.IO;
using Xunit;

/// <summary>
/// The file check at start and "Repair files", through LauncherForm.
/// </summary>
public class CheckTests
{
    /// <summary>
    /// Starts the launcher and waits for the Repair button to become available, which is the sign
    /// that the check has ended, whether it passed or failed.
    /// </summary>
    private static Driver Checked(Client client)
    {
        var launcher = client.Start();
        Client.Wait(() => launcher.Repair, "the check to end");
        return launcher;
    }

    [Fact]
    public void StartCheckAsksThePatchServerForAMissingFile()
    {
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            server.Put("/patch/manifest.json", LocalServer.UnsignedManifest("p1", new string('a', 64)));
            client.Server(server);
            // Removing a fixed game file makes the quick start-up check fail, which sends the
            // launcher to the main patch manifest.
            File.Delete(client.PathOf("data/ItemType.dat"));
            var launcher = Checked(client);
            Assert.Equal("Check/repair incomplete: Patch manifest signature is invalid You can still play.", launcher.Status);
            // Play stays allowed after a failed repair, as the "You can still play" text promises.
            Assert.True(launcher.Ready);
            // Exactly one request is made: the repair stops at the manifest and never asks for
            // archives.
            Assert.Equal(new[] { "/patch/manifest.json" }, server.Asked);
        }
    }

    [Fact]
    public void MissingRecordIsAskedOfTheRepairCatalogFirst()
    {
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            server.Put("/patch/repair-v6/manifest.json", LocalServer.UnsignedManifest("manifest-json", new string('a', 64)));
            client.Server(server);
            // Removing the record itself sends the repair to the repair-v6 catalog instead of the
            // main patch manifest.
            File.Delete(client.PathOf("manifest.json"));
            Assert.Equal("Check/repair incomplete: Patch manifest signature is invalid You can still play.", Checked(client).Status);
            Assert.Equal(new[] { "/patch/repair-v6/manifest.json" }, server.Asked);
        }
    }

    [Fact]
    public void RepairFilesFindsAChangedFileThatTheQuickCheckPasses()
    {
        using (var client = new Client())
        {
            // The quick check only looks for missing files, so this changed content passes at
            // start. play.ini has no ManifestUrl, so no server is configured.
            client.Write("data/ItemType.dat", "changed");
            client.Write("play.ini", "DiscordUrl=https://discord.example/\r\n");
            var launcher = client.Start();
            Client.Wait(() => launcher.Ready, "the check to end");
            Assert.Equal("Ready to play", launcher.Status);
            launcher.ClickRepair();
            Client.Wait(() => launcher.Message != null, "the question");
            Assert.Equal("Repair checks every game file and can take a few minutes. Continue?", launcher.Message);
            launcher.Answer("Yes");
            // Waits for the status to leave "Ready to play" and for Repair to return, so the
            // assertion sees the end of the full check and not the earlier state.
            Client.Wait(() => launcher.Status != "Ready to play" && launcher.Repair, "the repair to end");
            // The full check catches the changed hash, but with no patch server nothing can be
            // fetched.
            Assert.Equal("Check/repair incomplete: No patch server is configured. You can still play.", launcher.Status);
        }
    }

    [Fact]
    public void MissingGameExeLeavesOnlyRepair()
    {
        using (var client = new Client())
        {
            File.Delete(client.PathOf("Conquer.exe"));
            var launcher = Checked(client);
            // Without the game executable, play stays off and only Repair is left.
            Assert.Equal("Conquer.exe is missing. Please repair the client.", launcher.Status);
            Assert.False(launcher.Ready);
        }
    }

    [Fact]
    public void BackupAndReadOnlyFoldersStopTheCheck()
    {
        // A folder made with ".last-good" counts as the launcher's backup folder, and the check
        // refuses to work in it.
        using (var client = new Client(".last-good"))
            Assert.StartsWith("Check/repair incomplete: This is the launcher's backup folder.", Checked(client).Status);
        using (var client = new Client())
        {
            // A read-only folder stops the check, because a repair could not write there.
            client.MakeReadOnly();
            Assert.StartsWith("Check/repair incomplete: This folder is read-only.", Checked(client).Status);
        }
    }
}
