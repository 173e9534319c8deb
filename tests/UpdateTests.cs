/*
 * Covers the launcher's update step and the patch install behind it. The first tests run the
 * launcher with no server, a closed port, and a LocalServer with unsigned manifests. In each case
 * updates are skipped with a stated reason and play still works. The news test serves https with a
 * certificate that only this process trusts. An unsigned manifest always stops the update, so the
 * install tests call PatchEngine's non-public Download and Apply through reflection. They use
 * archives built by Zip and PatchInfo records built by Patch. Apply writes files, processes the
 * delete list, patchstate.json, the record and a rollback backup, and undoes all of it when an
 * entry fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The update step and the news, against a server on 127.0.0.1; the install behind the manifest
/// signature is driven from behind it, on archives built here.
/// </summary>
public class UpdateTests
{
    private static string Ready(Driver launcher)
    {
        Client.Wait(() => launcher.Ready, "the check to end");
        return launcher.Status;
    }

    [Fact]
    public void UpdateStepEndsReadyAndSaysWhyUpdatesWereSkipped()
    {
        using (var client = new Client())
        {
            // With no ManifestUrl there is nothing to skip, so the status is the plain text.
            client.Write("play.ini", "DiscordUrl=https://discord.example/\r\n");
            Assert.Equal("Ready to play", Ready(client.Start()));
        }
        // Binding to port 0 gets a free port. Stopping at once leaves a port with no listener, so
        // the connection fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using (var client = new Client())
        {
            // AllowInsecureLocalhost lets the launcher use plain http to 127.0.0.1.
            client.Write("play.ini", "ManifestUrl=http://127.0.0.1:" + closed + "/patch/manifest.json\r\nAllowInsecureLocalhost=true\r\n");
            Assert.Equal("Ready to play - updates skipped (Update server unavailable: ConnectFailure)", Ready(client.Start()));
        }
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            server.Put("/patch/manifest.json", LocalServer.UnsignedManifest("p1", new string('a', 64)));
            // news.json is served over plain http here, and the Asked check below shows it is
            // never requested.
            server.Put("/patch/news.json", "{\"news\":[{\"title\":\"Only over https\"}]}");
            client.Server(server);
            var launcher = client.Start();
            Assert.Equal("Ready to play - updates skipped (Update rejected: Patch manifest signature is invalid)", Ready(launcher));
            // Play still works after a rejected update, and the reason is appended to
            // update-warning.txt once the game starts.
            launcher.Play();
            Client.Wait(() => Client.Games().Length == 1, "the game to start");
            Assert.EndsWith(" Update rejected: Patch manifest signature is invalid\n", client.Read("update-warning.txt"));
            Assert.Equal(new[] { "/patch/manifest.json" }, server.Asked);
        }
    }

    /// <summary>
    /// A certificate for 127.0.0.1 made by openssl, which only the test's own process trusts.
    /// </summary>
    private static X509Certificate2 Certificate()
    {
        // A unique temporary folder per call. It is removed in finally even if openssl fails.
        string dir = Path.Combine(Path.GetTempPath(), "play-cert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var info = new ProcessStartInfo("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 1 -subj /CN=127.0.0.1 && openssl pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            // Standard error is read to the end before waiting, so a full pipe cannot stall
            // openssl.
            using (var openssl = Process.Start(info)) { openssl.StandardError.ReadToEnd(); openssl.WaitForExit(); Assert.Equal(0, openssl.ExitCode); }
            // The bytes are read into memory before finally deletes the folder.
            return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "c.pfx")), "");
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void NewsOverHttpsFillsTheCards()
    {
        var certificate = Certificate();
        using (var server = new LocalServer(certificate))
        using (var client = new Client())
        {
            // Thirteen items, with the item number zero-padded to two digits.
            var items = Enumerable.Range(1, 13).Select(i => "{\"title\":\"News " + i + "\",\"date\":\"2026-12-" + i.ToString("D2") + "\",\"text\":\"Text " + i + "\"}");
            server.Put("/patch/news.json", "{\"news\":[" + string.Join(",", items) + "],\"patchnotes\":[]}");
            client.Server(server);
            // Trust carries the certificate's hash, so only the launcher started from this client
            // accepts the server.
            client.Trust = certificate.GetCertHashString();
            var launcher = client.Start();
            // Items appear as title, date and text on separate lines.
            Client.Wait(() => (launcher.Text("news") ?? "").StartsWith("News 1\n"), "the news");
            string news = launcher.Text("news");
            Assert.Contains("News 12\n2026-12-12\nText 12\n", news);
            // Only the first twelve items are shown.
            Assert.DoesNotContain("News 13", news);
            // An empty patchnotes array shows "No news yet."
            Assert.Equal("No news yet.", launcher.Text("notes"));
        }
    }

    /// <summary>
    /// Builds a zip in memory from alternating name and text arguments. The archive writes its
    /// central directory when disposed, so leaveOpen true keeps the stream usable and ToArray runs
    /// after the inner using.
    /// </summary>
    private static byte[] Zip(params string[] nameThenText)
    {
        using (var data = new MemoryStream())
        {
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
                for (int i = 0; i < nameThenText.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(nameThenText[i]).Open())) writer.Write(nameThenText[i + 1]);
            return data.ToArray();
        }
    }

    /// <summary>
    /// The size and hash match the bytes. BitConverter gives dashed uppercase hex, so dashes are
    /// removed and the text lowercased to the 64-character form.
    /// </summary>
    private static PatchInfo Patch(string id, byte[] zip)
    {
        using (var sha = SHA256.Create())
            return new PatchInfo { id = id, archive = id + ".zip", format = "zip", extractTo = ".", size = zip.Length, sha256 = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant() };
    }

    /// <summary>
    /// Invokes a non-public method by name; engine is null for a static one. The inner exception is
    /// rethrown with its own stack, so Assert.Throws sees its real type.
    /// </summary>
    private static void Call(object engine, string method, params object[] args)
    {
        try { typeof(PatchEngine).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(engine, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    private static void Download(LocalServer server, PatchInfo patch, string output)
    {
        // The archive name is resolved against the manifest URL, so "p1.zip" becomes the server's
        // /patch/p1.zip, the key stored in server.Files.
        var origin = new Uri(server.Url + "patch/manifest.json");
        Call(null, "Download", new Uri(origin, patch.archive), origin, true, patch, output);
    }

    /// <summary>
    /// Creates .play-work if it is absent and returns its full path.
    /// </summary>
    private static string Work(Client client) { return Directory.CreateDirectory(client.PathOf(".play-work")).FullName; }

    [Fact]
    public void DownloadedPatchIsInstalledRecordedAndKeptForRollback()
    {
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            // The archive replaces a fixed file, adds a new one, and brings a launcher. It also
            // has a delete list with a comment line and a backslash path.
            byte[] zip = Zip("data/New.dat", "new", "ini/StrRes.ini", "[StrRes]", "play.exe", "next launcher", "play-delete.txt", "# gone in p1\r\ndata\\ItemType.dat\r\n");
            server.Files["/patch/p1.zip"] = zip;
            string work = Work(client), archive = Path.Combine(work, "download.zip");
            Download(server, Patch("p1", zip), archive);
            Call(new PatchEngine(client.Root, delegate { }), "Apply", archive, "p1", work);
            Assert.Equal("new", client.Read("data/New.dat"));
            Assert.Equal("[StrRes]", client.Read("ini/StrRes.ini"));
            // play.exe from the archive lands as play.exe.new, leaving the current launcher's
            // bytes in place.
            Assert.Equal("next launcher", client.Read("play.exe.new"));
            Assert.Equal((byte)'M', File.ReadAllBytes(client.PathOf("play.exe"))[0]);
            // The delete list removed ItemType.dat: the backslash path matched and the comment
            // line was skipped.
            Assert.False(File.Exists(client.PathOf("data/ItemType.dat")));
            Assert.Equal("{\"lastPatch\":\"p1\"}", client.Read("patchstate.json"));
            var record = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(client.Read("manifest.json"));
            // The record now lists the new and replaced files and no longer the deleted one.
            Assert.Equal(new[] { "Conquer.exe", "data/New.dat", "ini/StrRes.ini" }, record.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Exactly one backup-p1-* folder remains. Its pending-start holds the patch id until a
            // good game start.
            string backup = Directory.GetDirectories(work, "backup-p1-*").Single();
            Assert.Equal("p1", File.ReadAllText(Path.Combine(backup, "pending-start")));
        }
    }

    [Fact]
    public void DownloadRefusesAnArchiveOfTheWrongSizeOrHash()
    {
        using (var server = new LocalServer())
        using (var client = new Client())
        {
            byte[] zip = Zip("data/New.dat", "new");
            server.Files["/patch/p1.zip"] = zip;
            string work = Work(client);
            var patch = Patch("p1", zip);
            // A declared size one byte short gives "Archive size mismatch".
            patch.size--;
            Assert.Equal("Archive size mismatch", Assert.Throws<InvalidDataException>(() => Download(server, patch, Path.Combine(work, "a.zip"))).Message);
            // A declared size one byte over, size+1, gives the combined size-or-hash message
            // instead.
            patch.size += 2;
            Assert.Equal("Archive size or SHA256 mismatch", Assert.Throws<InvalidDataException>(() => Download(server, patch, Path.Combine(work, "b.zip"))).Message);
            patch = Patch("p1", zip);
            // The right size with a wrong hash also gives the combined message.
            patch.sha256 = new string('0', 64);
            Assert.Equal("Archive size or SHA256 mismatch", Assert.Throws<InvalidDataException>(() => Download(server, patch, Path.Combine(work, "c.zip"))).Message);
        }
    }

    [Fact]
    public void FailedEntryRollsBackEveryFile()
    {
        using (var client = new Client())
        {
            string work = Work(client), archive = Path.Combine(work, "download.zip");
            string text = client.Read("ini/StrRes.ini"), record = client.Read("manifest.json");
            // A folder where the archive wants a file makes the third entry fail after the first
            // two are written, forcing a rollback.
            Directory.CreateDirectory(client.PathOf("data/Folder.dat"));
            File.WriteAllBytes(archive, Zip("ini/StrRes.ini", "replaced", "data/New.dat", "new", "data/Folder.dat", "a file over a folder"));
            Assert.ThrowsAny<IOException>(() => Call(new PatchEngine(client.Root, delegate { }), "Apply", archive, "p1", work));
            Assert.Equal(text, client.Read("ini/StrRes.ini"));
            Assert.False(File.Exists(client.PathOf("data/New.dat")));
            Assert.Equal(record, client.Read("manifest.json"));
            Assert.False(File.Exists(client.PathOf("patchstate.json")));
            // The rollback restores the file and the record, writes no patchstate.json, and leaves
            // no backup folder.
            Assert.Empty(Directory.GetDirectories(work, "backup-*"));
        }
    }

    [Fact]
    public void EntriesOutsideTheAllowlistAreRefusedBeforeAnyWrite()
    {
        // Each case gives an entry name, its content, and the expected message. For
        // play-delete.txt the content is the delete list.
        var cases = new[]
        {
            new[] { "../Outside.dat", "x", "Unsafe archive path" },
            new[] { "Conquer.exe", "x", "Archive path is outside the allowlist" },
            new[] { "screenshots/a.dat", "x", "Archive path is outside the allowlist" },
            new[] { "data/run.bat", "x", "Executable file in archive" },
            new[] { "play-delete.txt", "Conquer.exe", "Delete path is outside the allowlist" },
            new[] { "play-delete.txt", "data/../manifest.json", "Unsafe delete path" },
        };
        using (var client = new Client())
        {
            string work = Work(client), archive = Path.Combine(work, "download.zip");
            foreach (var item in cases)
            {
                File.WriteAllBytes(archive, Zip("data/New.dat", "new", item[0], item[1]));
                var error = Assert.Throws<InvalidDataException>(() => Call(new PatchEngine(client.Root, delegate { }), "Apply", archive, "p1", work));
                Assert.Equal(item[2], error.Message);
                // Every archive also holds a valid data/New.dat. Its absence shows that all
                // entries are checked before anything is written.
                Assert.False(File.Exists(client.PathOf("data/New.dat")), item[0]);
            }
        }
    }
}
