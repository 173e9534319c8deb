/*
 * Tests ClientIntegrity directly, without the launcher window. The tests cover which relative
 * paths count as fixed content and how Verify's two modes differ. They also check what
 * RecordCurrent writes to manifest.json and when EnsureRuntime contacts the patch server. With its
 * last argument true, Verify compares hashes against the record. With false it only looks for
 * missing files. Either way it throws InvalidDataException with a count of bad files. The tests
 * call RecordCurrent before checking when they need the record to match the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The rules of ClientIntegrity that the check, the repair and the patch install rest on.
/// </summary>
public class IntegrityTests
{
    [Fact]
    public void FixedFilesArePatchContentThatNothingRewrites()
    {
        // Fixedness is decided per path rather than per folder. Content under data, c3, map, ani
        // and sound is fixed, and so are several named root files.
        foreach (string name in new[] { "data/ItemType.dat", "c3/effect/fire.c3", "ini/StrRes.ini", "map/map/plain.dmap", "ani/common.ani", "sound/hit.wav", "Main.dat", "d3d8.dll", "Conquer.exe", "dgVoodoo.conf" })
            Assert.True(ClientIntegrity.IsFixed(name), name);
        // Files that the launcher, the game or the player write are not fixed. This includes
        // ini/GameSetUp.ini, even though ini/StrRes.ini is fixed.
        foreach (string name in new[] { "ini/GameSetUp.ini", "Config.ini", "play.ini", "wdf-buffer.ini", "play.exe", "play.exe.new", "manifest.json", "patchstate.json", "crash-report.txt", "my.plugin.dll", "screenshots/a.dat", ".play-work/backup-p1/00000.bak" })
            Assert.False(ClientIntegrity.IsFixed(name), name);
    }

    [Fact]
    public void QuickCheckFindsMissingFilesAndFullCheckChangedOnes()
    {
        using (var client = new Client())
        {
            var seen = new List<string>();
            // The callback gets (done, total) once before the first file and once after each file.
            // The fresh client records two files, so the calls are 0/2, 1/2 and 2/2.
            ClientIntegrity.Verify(client.Root, (done, total) => seen.Add(done + "/" + total), true);
            Assert.Equal(new[] { "0/2", "1/2", "2/2" }, seen);
            client.Write("ini/StrRes.ini", "changed");
            // With false, a changed but present file passes, because this mode only looks for
            // missing files.
            ClientIntegrity.Verify(client.Root, delegate { }, false);
            // The full check hashes every file and finds the one change, so the message uses the
            // singular form.
            Assert.Equal("1 game file is missing or damaged.", Assert.Throws<InvalidDataException>(() => ClientIntegrity.Verify(client.Root, delegate { }, true)).Message);
            File.Delete(client.PathOf("data/ItemType.dat"));
            // With one file changed and one deleted, the quick check counts only the missing one,
            // while the full check counts both and switches to the plural wording.
            Assert.Equal("1 game file is missing or damaged.", Assert.Throws<InvalidDataException>(() => ClientIntegrity.Verify(client.Root, delegate { }, false)).Message);
            Assert.Equal("2 game files are missing or damaged.", Assert.Throws<InvalidDataException>(() => ClientIntegrity.Verify(client.Root, delegate { }, true)).Message);
        }
    }

    [Fact]
    public void RecordCurrentRecordsTheFixedFilesThatAreThere()
    {
        using (var client = new Client())
        {
            // New.dat is a fixed path that is present, so it joins the record. Config.ini is not
            // fixed, so it stays out. The deleted StrRes.ini drops out.
            client.Write("data/New.dat", "new");
            client.Write("Config.ini", "[config]");
            File.Delete(client.PathOf("ini/StrRes.ini"));
            ClientIntegrity.RecordCurrent(client.Root);
            var record = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(client.Read("manifest.json"));
            // Keys are sorted with ordinal comparison, so the expected order depends neither on
            // culture nor on dictionary order.
            Assert.Equal(new[] { "Conquer.exe", "data/ItemType.dat", "data/New.dat" }, record.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Each record value is the file's SHA-256 written as 64 lowercase hex characters.
            Assert.Equal("11507a0e2f5e69d5dfa40a62a1bd7b6ee57e6bcd85c67c9b8431b36fff21c437", record["data/New.dat"]);
            // Because the record was just rewritten, the full check passes even though StrRes.ini
            // is gone.
            ClientIntegrity.Verify(client.Root, delegate { }, true);
        }
    }

    [Fact]
    public void EnsureRuntimeRepairsTheRecordedRuntimeFilesThatDiffer()
    {
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            server.Put("/patch/repair-v6/manifest.json", LocalServer.UnsignedManifest("conquer-exe", new string('a', 64)));
            client.Server(server);
            var engine = new PatchEngine(client.Root, delegate { });
            // Recording first makes every runtime file match, so EnsureRuntime finds nothing to
            // repair and sends no request.
            ClientIntegrity.RecordCurrent(client.Root);
            ClientIntegrity.EnsureRuntime(client.Root, engine);
            Assert.Empty(server.Asked);
            // Appending bytes changes the hash of Conquer.exe. EnsureRuntime then asks the repair
            // catalog and passes its signature error up unchanged.
            File.AppendAllText(client.PathOf("Conquer.exe"), "damaged");
            Assert.Equal("Patch manifest signature is invalid", Assert.Throws<InvalidDataException>(() => ClientIntegrity.EnsureRuntime(client.Root, engine)).Message);
            Assert.Equal(new[] { "/patch/repair-v6/manifest.json" }, server.Asked);
        }
    }
}
