/*
 * Checks a signed remote patch catalog and brings the client directory up to its latest package,
 * and can also restore single files. Run reads play.ini and fetches the manifest through Fetch,
 * then checks its RSA signature and metadata and compares it with the last applied id in
 * patchstate.json. For each newer package, Download streams the zip with size and SHA-256 checks
 * and Apply installs it with backups and rollback. RepairOne chooses between a separate signed
 * repair catalog for runtime files and re-downloading installed patches newest-first. Local paths
 * pass through Target, which keeps writes inside root and refuses reparse points, and patch URLs
 * pass through ValidateUrl, which ties them to the configured host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class PatchEngine
{
	/// <summary>
	/// Top-level folders that a nested archive entry may start with, and the only roots a
	/// delete-list line may name; matching ignores case.
	/// </summary>
	internal static readonly HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ini", "data", "c3", "map", "ani", "sound" };
	/// <summary>
	/// Extensions ValidateEntry rejects anywhere in an archive; the root-level entry named exactly
	/// play.exe is the sole exception.
	/// </summary>
	private static readonly HashSet<string> forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".bat", ".ps1", ".sys" };
	/// <summary>
	/// Apply gives these two DLLs an ordering rule and an exclusive-open probe, so a locked copy
	/// turns into a "close the game" message instead of a half-written install.
	/// </summary>
	private static bool IsGraphicsDll(string name) { return name.Equals("d3d8.dll", StringComparison.OrdinalIgnoreCase) || name.Equals("d3d8to9.dll", StringComparison.OrdinalIgnoreCase); }
	/// <summary>
	/// The single key that VerifySignature checks manifests against.
	/// </summary>
	internal const string PublicKeyXml = "<RSAKeyValue><Modulus>lyumXJ7ynj/nNh0snADVMkQuMy1Q8x/VJn6P3h0EJomeBt38D9pB8jTfT7B0Hedf6iW46RIccLBNGSE7LLPgm26cGkVT976DSIbawKWsmKbnW0Uxfz0vzCVh5sx6npqXNjfNV78MfqrOKlWfkS2E1Vek40WRdxGrN9VzR/RlUSJH/wzXq/CB+rCTrRZwVmRuHt1d6mnorNmZZUTvzN0RNG/HmWWiMYUsh30FcCsGBAkGPT67cYTlMs91QdySxhPf1+KbBHd5BDfNZrjhOyTQIYvboXtT0KBMmD8wYvp+Ncj+XDdQkervshZZC16Wu9epLQznU8mW7p6L09LvP9jj+qmUoUVQozx3xRYBQXPM1aKLJRNuDtAj4eNp+60ZVpOClyJ3BEofyCgf6lveU1P8tMjOrdGUAx827rg6RNApLs2gvgkwW9TPUDfiRzZx4FVE0+bBTwmW8Kfsp6UqWMTMoPmS7gtETSrzbFRRmCSKA2bVHLZ940WOqGiNB1VDi9Xt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	/// <summary>
	/// Builds the exact text that is signed: version, baseUrl, then six fields per package in a
	/// fixed order, each followed by a newline, with null strings written as empty. Changing the
	/// order or separator makes every already-signed manifest fail. Example: version "p2", no
	/// baseUrl and one package give "p2\n\n" followed by six lines for that package.
	/// </summary>
	internal static string Canonical(Manifest m)
	{
		var b = new StringBuilder();
		b.Append(m.version ?? "").Append('\n').Append(m.baseUrl ?? "").Append('\n');
		foreach (var p in m.packages)
			b.Append(p.id ?? "").Append('\n').Append(p.archive ?? "").Append('\n').Append(p.size).Append('\n').Append(p.sha256 ?? "").Append('\n').Append(p.format ?? "").Append('\n').Append(p.extractTo ?? "").Append('\n');
		return b.ToString();
	}
	/// <summary>
	/// Hashes the canonical text as UTF-8 with SHA-256 and verifies the Base64 signature against
	/// PublicKeyXml; every failure surfaces as InvalidDataException.
	/// </summary>
	private static void VerifySignature(Manifest m)
	{
		// Checked first because Canonical iterates packages and would fail on null.
		if (m == null || m.packages == null || string.IsNullOrWhiteSpace(m.signature)) throw new InvalidDataException("Patch manifest has no valid signature");
		// Undecodable Base64 is reported with the same message as a wrong signature.
		byte[] sig; try { sig = Convert.FromBase64String(m.signature); } catch (FormatException) { throw new InvalidDataException("Patch manifest signature is invalid"); }
		using (var rsa = new RSACryptoServiceProvider())
		{
			rsa.FromXmlString(PublicKeyXml);
			using (var sha = SHA256.Create())
			{
				var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Canonical(m)));
				if (!rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("Patch manifest signature is invalid");
			}
		}
	}
	/// <summary>
	/// Full path ending in exactly one separator, so Target's prefix test cannot match a sibling
	/// directory whose name merely begins the same way.
	/// </summary>
	private readonly string root;
	/// <summary>
	/// patchstate.json records the id of the last package applied.
	/// </summary>
	private readonly string statePath;
	/// <summary>
	/// Receives a status text and a progress percentage from 0 to 100.
	/// </summary>
	private readonly Action<string, int> report;
	/// <summary>
	/// Filled on the first RepairRuntime call and reused by later repairs on the same engine, so
	/// the repair catalog is fetched and verified once.
	/// </summary>
	private Manifest repairCatalog; private Uri repairUrl; private bool repairLocal;
	private readonly JavaScriptSerializer json = new JavaScriptSerializer();
	/// <summary>
	/// Routes a repair: manifest.json and runtime files go to the repair catalog, everything else
	/// to RepairFromPatches. Calling Target first rejects an escaping or linked path before any
	/// network access.
	/// </summary>
	internal void RepairOne(string name, string expected)
	{
		Target(name);
		if (name == "manifest.json" || ClientIntegrity.RuntimeFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
		{
			try { RepairRuntime(name, expected); }
			catch (WebException ex) { var response = ex.Response as HttpWebResponse; if (name == "manifest.json" || response == null || response.StatusCode != HttpStatusCode.NotFound) throw; response.Close(); RepairFromPatches(name, expected); }
			return;
		}
		RepairFromPatches(name, expected);
	}
	/// <summary>
	/// Walks installed packages from the current one back to the first and installs the first copy
	/// of name whose hash matches expected, or any copy when expected is empty, so the newest
	/// version wins. Example: state "p3" at index 2 tries p3, then p2, then p1.
	/// </summary>
	private void RepairFromPatches(string name, string expected)
	{
		if (!ClientIntegrity.IsFixed(name)) throw new InvalidDataException("Mutable file cannot be repaired: " + name);
		if (GameRunningHere()) throw new IOException("Close the game before repairing files.");
		var cfg = ReadIni(Path.Combine(root, "play.ini"));
		string value; Uri url;
		if (!cfg.TryGetValue("ManifestUrl", out value) || !Uri.TryCreate(value, UriKind.Absolute, out url)) throw new IOException("No patch server is configured.");
		bool allowLocal = cfg.TryGetValue("AllowInsecureLocalhost", out value) && value == "true";
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		var manifest = json.Deserialize<Manifest>(Encoding.UTF8.GetString(Fetch(url, url, allowLocal, 1048576)));
		VerifySignature(manifest); ValidateManifest(manifest);
		// With no state file ReadState gives null, which no id matches because SafeId forbids
		// empty ids, so start becomes -1.
		int start = Array.FindIndex(manifest.packages, p => p.id == ReadState());
		if (start < 0) throw new IOException("No installed patch can supply " + name + ". Re-extract the full client download.");
		// A fresh GUID name per repair keeps temporary files from colliding; Target validates the
		// location.
		var archive = Target(".play-work/repair-" + Guid.NewGuid().ToString("N") + ".zip");
		Directory.CreateDirectory(Path.GetDirectoryName(archive));
		var output = archive + ".part";
		try
		{
			for (int i = start; i >= 0; i--)
			{
				var patch = manifest.packages[i];
				report("Repairing " + name + " from " + patch.id, 20);
				// The archive path is reused each iteration and Download opens it with CreateNew,
				// so the previous file must be gone.
				File.Delete(archive);
				Download(new Uri(url, patch.archive), url, allowLocal, patch, archive);
				using (var zip = ZipFile.OpenRead(archive))
				{
					var matches = zip.Entries.Where(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase)).ToArray();
					// A package that does not contain the file is simply skipped.
					if (matches.Length == 0) continue;
					// More than one case-insensitive match, or an entry above 400 MiB, is rejected
					// rather than chosen between.
					if (matches.Length != 1 || matches[0].Length > MaxExpanded) throw new InvalidDataException("Invalid repair archive entry");
					// Applies the same path allowlist as installation; the returned path is not
					// needed because name was already matched.
					ValidateEntry(matches[0]);
					matches[0].ExtractToFile(output);
				}
				// A copy with the wrong hash is discarded and the next older package is tried.
				if (!String.IsNullOrEmpty(expected) && !String.Equals(ClientIntegrity.Hash(output), expected, StringComparison.OrdinalIgnoreCase)) { File.Delete(output); continue; }
				var final = Target(name);
				// File.Replace needs an existing destination, so a missing file is moved in after
				// creating its folder.
				if (File.Exists(final)) File.Replace(output, final, null); else { Directory.CreateDirectory(Path.GetDirectoryName(final)); File.Move(output, final); }
				return;
			}
			// Reached only when no installed package held a matching copy.
			throw new IOException("The patch server has no repair copy of " + name + ". Re-extract the full client download.");
		}
		finally { File.Delete(output); File.Delete(archive); }
	}
	/// <summary>
	/// Uses the repair catalog at repair-v6/manifest.json next to ManifestUrl, with the same
	/// signature and metadata checks. The package id is the file name lowercased with dots turned
	/// into hyphens, so "play.exe" looks up "play-exe", and its archive must hold exactly that one
	/// entry.
	/// </summary>
	private void RepairRuntime(string name, string expected)
	{
		if (name != "manifest.json" && !ClientIntegrity.RuntimeFiles.Contains(name, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Unknown repair file.");
		if (repairCatalog == null)
		{
			var cfg = ReadIni(Path.Combine(root, "play.ini"));
			string value; Uri url; if (!cfg.TryGetValue("ManifestUrl", out value) || !Uri.TryCreate(value, UriKind.Absolute, out url)) throw new InvalidDataException("No patch server is configured."); repairLocal = cfg.TryGetValue("AllowInsecureLocalhost", out value) && value == "true";
			repairUrl = new Uri(url, "repair-v6/manifest.json"); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var m = json.Deserialize<Manifest>(Encoding.UTF8.GetString(Fetch(repairUrl, url, repairLocal, 1048576))); VerifySignature(m); ValidateManifest(m); repairCatalog = m;
		}
		// No package for the derived id means the file cannot be repaired this way.
		var patch = Array.Find(repairCatalog.packages, x => x.id == name.ToLowerInvariant().Replace('.', '-')); if (patch == null) throw new InvalidDataException("Repair file is unavailable: " + name);
		if (GameRunningHere()) throw new IOException("Close the game before repairing files.");
		var archive = Target(".play-work/repair-" + Guid.NewGuid().ToString("N") + ".zip"); Directory.CreateDirectory(Path.GetDirectoryName(archive)); var output = archive + ".part";
		try
		{
			// repairUrl is the origin, so the archive must share its scheme, host and port.
			Download(new Uri(repairUrl, patch.archive), repairUrl, repairLocal, patch, archive);
			using (var zip = ZipFile.OpenRead(archive))
			{
				// The single entry must carry exactly the requested name (case-sensitive) and be 1
				// byte to 32 MiB.
				if (zip.Entries.Count != 1 || zip.Entries[0].FullName != name || zip.Entries[0].Length <= 0 || zip.Entries[0].Length > 33554432) throw new InvalidDataException("Invalid repair package: " + name);
				zip.Entries[0].ExtractToFile(output);
			}
			// Unlike RepairFromPatches, a hash mismatch here is an error instead of a reason to
			// try another source; null expected skips the check.
			if (expected != null && !String.Equals(ClientIntegrity.Hash(output), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Repair checksum mismatch: " + name);
			// play.exe is staged as play.exe.new, the same name Apply uses, rather than replaced
			// in place.
			var final = Target(name == "play.exe" ? "play.exe.new" : name);
			if (File.Exists(final)) File.Replace(output, final, null); else File.Move(output, final);
		}
		finally { File.Delete(output); File.Delete(archive); }
	}
	public PatchEngine(string root, Action<string, int> report)
	{
		this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		statePath = Path.Combine(root, "patchstate.json");
		this.report = report;
		// Caps JSON input at 1 MiB, the same limit Fetch applies to manifests.
		json.MaxJsonLength = 1048576;
	}
	/// <summary>
	/// Updates from the package after the recorded id to the end of the manifest; no play.ini or an
	/// empty ManifestUrl skips updating. Progress is 10 + i*70/n while downloading and 20 + i*70/n
	/// while installing; with n=4 and i=2 that is 45 then 55.
	/// </summary>
	public void Run()
	{
		var ini = Path.Combine(root, "play.ini");
		if (!File.Exists(ini)) { report("Starting game", 100); return; }
		var cfg = ReadIni(ini);
		string value;
		if (!cfg.TryGetValue("ManifestUrl", out value) || String.IsNullOrWhiteSpace(value)) { report("Starting game", 100); return; }
		bool allowLocal = cfg.ContainsKey("AllowInsecureLocalhost") && String.Equals(cfg["AllowInsecureLocalhost"], "true", StringComparison.OrdinalIgnoreCase);
		Uri url;
		if (!Uri.TryCreate(value, UriKind.Absolute, out url)) throw new InvalidDataException("Invalid ManifestUrl");
		// Validating the configured URL against itself still enforces HTTPS or permitted loopback
		// and rejects query, fragment and user info.
		ValidateUrl(url, url, allowLocal);
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		report("Checking updates", 5);
		var bytes = Fetch(url, url, allowLocal, 1048576);
		var manifest = json.Deserialize<Manifest>(Encoding.UTF8.GetString(bytes));
		VerifySignature(manifest);
		ValidateManifest(manifest);
		string last = ReadState();
		int start = 0;
		// No state installs everything from index 0; a recorded id missing from the manifest stops
		// the update instead of guessing. Example: ids [a,b,c] with last "b" gives start 2,
		// installing only c.
		if (!String.IsNullOrEmpty(last)) { start = Array.FindIndex(manifest.packages, p => p.id == last); if (start < 0) throw new InvalidDataException("Current patch is missing from manifest"); start++; }
		// Also covers an empty package list with no state, since 0 equals 0.
		if (start == manifest.packages.Length) { report("Up to date", 100); return; }
		if (GameRunningHere()) throw new IOException("Close the running game before installing updates");
		try {
		for (int i = start; i < manifest.packages.Length; i++)
		{
			var patch = manifest.packages[i]; report("Downloading update " + (i + 1) + "/" + manifest.packages.Length, 10 + (i * 70 / manifest.packages.Length));
			var uri = new Uri(url, patch.archive); ValidateUrl(url, uri, allowLocal);
			var work = Path.Combine(root, ".play-work");
			// Rechecked for each package so a root or work folder that has become a link cannot
			// redirect writes.
			if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || (Directory.Exists(work) && (File.GetAttributes(work) & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("Client update directory is a link");
			Directory.CreateDirectory(work);
			var archive = Path.Combine(work, "download.zip");
			try {
				Download(uri, url, allowLocal, patch, archive);
				report("Installing update " + (i + 1) + "/" + manifest.packages.Length, 20 + (i * 70 / manifest.packages.Length));
				// Apply records the id on success, so an interrupted run resumes after the last
				// completed package.
				Apply(archive, patch.id, work);
			} finally { if (File.Exists(archive)) File.Delete(archive); }
		}
		} catch (WebException ex) { throw new IOException("Update download failed; retry before launching", ex); }
		report("Up to date", 100);
	}
	/// <summary>
	/// Parses key=value lines; blank lines and lines starting with # or ; are skipped, keys ignore
	/// case, a later duplicate overwrites an earlier one, and any other line without '=' after at
	/// least one character throws.
	/// </summary>
	private static Dictionary<string,string> ReadIni(string path)
	{
		var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		foreach (var line in File.ReadAllLines(path))
		{
			var t = line.Trim();
			if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
			int i = t.IndexOf('=');
			if (i <= 0) throw new InvalidDataException("Invalid play.ini line");
			d[t.Substring(0,i).Trim()] = t.Substring(i+1).Trim();
		}
		return d;
	}
	private static void ValidateUrl(Uri origin, Uri uri, bool local)
	{
		if (uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0) throw new InvalidDataException("Patch URL contains unsupported fields");
		bool https = uri.Scheme == Uri.UriSchemeHttps;
		bool loopback = local && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1";
		if ((!https && !loopback) || uri.Host != origin.Host || uri.Port != origin.Port || uri.Scheme != origin.Scheme) throw new InvalidDataException("Patch URL must stay on the configured host");
	}
	/// <summary>
	/// Redirects are disabled so a response cannot move the download to another host after
	/// validation; any non-200 answer, such as a 3xx, becomes an IOException. Connect and read
	/// timeouts are 10 seconds.
	/// </summary>
	private static HttpWebResponse Open(Uri uri)
	{
		var request = (HttpWebRequest)WebRequest.Create(uri);
		request.AllowAutoRedirect = false;
		request.Timeout = 10000;
		request.ReadWriteTimeout = 10000;
		request.UserAgent = "Raldano-Play/1.2";
		var response = (HttpWebResponse)request.GetResponse();
		if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Update server returned " + (int)response.StatusCode); }
		return response;
	}
	/// <summary>
	/// Buffers the whole body in memory. A declared Content-Length above limit fails early, and
	/// bytes are also counted because the header may be missing (-1) or understated.
	/// </summary>
	private static byte[] Fetch(Uri uri, Uri origin, bool local, int limit)
	{
		ValidateUrl(origin, uri, local);
		using (var response = Open(uri)) using (var stream = response.GetResponseStream()) using (var ms = new MemoryStream())
		{
			if (response.ContentLength > limit) throw new InvalidDataException("Manifest too large");
			var buffer = new byte[16384]; int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				ms.Write(buffer, 0, read);
				if (ms.Length > limit) throw new InvalidDataException("Manifest too large");
			}
			return ms.ToArray();
		}
	}
	/// <summary>
	/// Limits: 100 MiB per archive and per entry, 400 MiB total expanded size per package, and
	/// 10000 for packages, entries and delete lines.
	/// </summary>
	const long MaxArchive = 104857600;
	const long MaxExpanded = 419430400;
	const int MaxFiles = 10000;
	/// <summary>
	/// 1 to 80 ASCII letters, digits, underscores or hyphens, so an id can be used directly in file
	/// names such as backup-&lt;id&gt;-... and &lt;id&gt;.zip.
	/// </summary>
	private static bool SafeId(string s) { return !String.IsNullOrEmpty(s) && Regex.IsMatch(s, @"\A[a-zA-Z0-9_-]{1,80}\z"); }
	private static bool SafeHash(string s) { return !String.IsNullOrEmpty(s) && Regex.IsMatch(s, @"\A[0-9a-fA-F]{64}\z"); }
	/// <summary>
	/// Each package must name "&lt;id&gt;.zip" in the manifest's own directory, use format "zip"
	/// and extractTo ".", have size 1 byte to 100 MiB and a 64-digit hex SHA-256, and carry a
	/// unique id (compared ordinally). version must equal the last id, so [p1,p2] needs version
	/// "p2".
	/// </summary>
	private static void ValidateManifest(Manifest manifest)
	{
		if (manifest == null || manifest.packages == null || manifest.packages.Length > MaxFiles) throw new InvalidDataException("Invalid patch manifest");
		if (!String.IsNullOrEmpty(manifest.baseUrl)) throw new InvalidDataException("baseUrl is unsupported; archives must share the manifest host and directory");
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var p in manifest.packages)
		{
			if (p == null || !SafeId(p.id) || !ids.Add(p.id) || p.archive != p.id + ".zip" || p.format != "zip" || p.extractTo != "." || p.size <= 0 || p.size > MaxArchive || !SafeHash(p.sha256))
				throw new InvalidDataException("Invalid patch metadata");
		}
		if (manifest.packages.Length > 0 && manifest.version != manifest.packages[manifest.packages.Length - 1].id) throw new InvalidDataException("Manifest version mismatch");
	}
	/// <summary>
	/// Returns null when there is no state file; a corrupt or unsafe id throws instead of silently
	/// reinstalling everything.
	/// </summary>
	private string ReadState()
	{
		if (!File.Exists(statePath)) return null;
		var state = json.Deserialize<PatchState>(File.ReadAllText(statePath));
		if (state == null || !SafeId(state.lastPatch)) throw new InvalidDataException("Invalid patchstate.json");
		return state.lastPatch;
	}
	/// <summary>
	/// Lowercase hex with no separators; comparisons against manifest hashes ignore case.
	/// </summary>
	internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
	/// <summary>
	/// Streams into output, which must not yet exist (CreateNew), hashing as it writes and failing
	/// as soon as more than the declared size arrives. A partial file stays behind on failure, so
	/// callers delete it in finally.
	/// </summary>
	private static void Download(Uri uri, Uri origin, bool local, PatchInfo patch, string output)
	{
		ValidateUrl(origin, uri, local);
		using (var response = Open(uri)) using (var stream = response.GetResponseStream()) using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var sha = SHA256.Create())
		{
			if (response.ContentLength > patch.size) throw new InvalidDataException("Archive size mismatch");
			long total = 0;
			int read;
			var buffer = new byte[32768];
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				total += read;
				if (total > patch.size) throw new InvalidDataException("Archive size mismatch");
				file.Write(buffer, 0, read);
				sha.TransformBlock(buffer, 0, read, buffer, 0);
			}
			sha.TransformFinalBlock(new byte[0], 0, 0);
			// The exact-size test also catches a truncated download that stayed under the limit.
			if (total != patch.size || !String.Equals(Hex(sha.Hash), patch.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive size or SHA256 mismatch");
		}
	}
	/// <summary>
	/// Accepts only relative forward-slash paths inside the allowlist and returns them with
	/// platform separators; any rule broken throws InvalidDataException.
	/// </summary>
	private static string ValidateEntry(ZipArchiveEntry entry)
	{
		var name = entry.FullName;
		if (String.IsNullOrEmpty(name) || name.StartsWith("/") || name.StartsWith("\\") || name.IndexOf(':') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf('\0') >= 0 || name.EndsWith("/")) throw new InvalidDataException("Unsafe archive path");
		var parts = name.Split('/');
		// Rejects empty, "." and ".." segments, names ending in a dot or space (which Windows
		// strips, letting two names reach one file), invalid characters, and device names even
		// with an extension, such as "nul.txt".
		foreach (var part in parts) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe archive path");
		// These three root files are allowed whatever their extension.
		if (parts.Length == 1 && parts[0].Equals("play-delete.txt", StringComparison.OrdinalIgnoreCase)) return name;
		if (parts.Length == 1 && parts[0].Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) return name;
		if (parts.Length == 1 && parts[0].Equals("dgVoodoo.conf", StringComparison.OrdinalIgnoreCase)) return name;
		// A root file must be a dot-free name ending in .ini, .dll or .dat, or play.exe; a nested
		// file must start in one of folders. Example: "data/x.dat" passes, "foo/x.dat" and root
		// "a.b.dll" fail.
		if (parts.Length == 1 ? !Regex.IsMatch(parts[0], @"\A[^.]+\.(ini|dll|dat)\z", RegexOptions.IgnoreCase) && !parts[0].Equals("play.exe", StringComparison.OrdinalIgnoreCase) : !folders.Contains(parts[0])) throw new InvalidDataException("Archive path is outside the allowlist");
		if (forbidden.Contains(Path.GetExtension(parts[parts.Length - 1])) && !name.Equals("play.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Executable file in archive");
		// The upper 16 bits hold a Unix mode when one was recorded; file-type 0x8000 is a regular
		// file and 0 means none, so a symlink (0xA000) fails. 0x400 is the Windows reparse-point
		// attribute.
		int mode = (entry.ExternalAttributes >> 16) & 0xF000;
		if (mode != 0 && mode != 0x8000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Links and special files are forbidden");
		return String.Join(Path.DirectorySeparatorChar.ToString(), parts);
	}
	/// <summary>
	/// Resolves rel under root, rejects results outside the root prefix (e.g. "../x"), then walks
	/// every existing ancestor up to and including root, and finally the target itself, refusing
	/// reparse points.
	/// </summary>
	private string Target(string rel)
	{
		var full = Path.GetFullPath(Path.Combine(root, rel));
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive path escapes client");
		var dir = Path.GetDirectoryName(full);
		while (dir != null && dir.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length)
		{
			if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Client directory contains a link");
			dir = Path.GetDirectoryName(dir);
		}
		if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Client file is a link");
		return full;
	}
	/// <summary>
	/// Only a process whose main module is the game executable inside this root counts; copies
	/// running from other folders are ignored. A process whose module cannot be read (access denied
	/// or already exited) is treated as not matching.
	/// </summary>
	public bool GameRunningHere()
	{
		var expected = Path.GetFullPath(Path.Combine(root, "Conquer.exe"));
		foreach (var process in Process.GetProcessesByName("Conquer"))
		{
			using (process)
			{
				try { if (String.Equals(Path.GetFullPath(process.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase)) return true; }
				catch (Win32Exception) { }
				catch (InvalidOperationException) { }
			}
		}
		return false;
	}
	/// <summary>
	/// Validates every entry and delete line and resolves all targets before touching disk, then
	/// installs entries through temp files, moves deleted items into a backup folder, snapshots
	/// manifest.json and patchstate.json, runs RecordCurrent and records the id. Any exception
	/// undoes the recorded changes in reverse. The backup folder survives only on success or an
	/// incomplete rollback.
	/// </summary>
	private void Apply(string archivePath, string id, string work)
	{
		var entries = new List<ZipArchiveEntry>();
		var targets = new List<string>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var changes = new List<Change>();
		var deletes = new List<string>();
		// A GUID suffix gives each attempt its own backup folder.
		var backup = Path.Combine(work, "backup-" + id + "-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(backup);
		File.SetAttributes(work, File.GetAttributes(work) | FileAttributes.Hidden);
		bool committed = false;
		try
		{
			using (var zip = ZipFile.OpenRead(archivePath))
			{
				long expanded = 0;
				foreach (var entry in zip.Entries)
				{
					var rel = ValidateEntry(entry);
			// Paths are compared case-insensitively after normalization, so "Data/a" and "data/a"
			// count as duplicates.
			if (!seen.Add(rel)) throw new InvalidDataException("Duplicate archive path");
			if (rel.Equals("play-delete.txt", StringComparison.OrdinalIgnoreCase))
			{
				if (entry.Length > 1048576) throw new InvalidDataException("Delete list too large");
				using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
					for (string line; (line = reader.ReadLine()) != null; )
					{
						// Backslashes become slashes and outer slashes are trimmed, so
						// "\data\old.dat" becomes "data/old.dat".
						line = line.Trim().Replace('\\', '/').Trim('/');
						if (line.Length == 0 || line.StartsWith("#")) continue;
						if (line.Split('/').Any(p => p == ".." || p == "." || p.Length == 0) || Path.IsPathRooted(line)) throw new InvalidDataException("Unsafe delete path");
						var first = line.Split('/')[0];
						// A delete must lie inside an allowlisted folder, so root-level files can
						// never be deleted.
						if (line.IndexOf('/') < 0 || !folders.Contains(first)) throw new InvalidDataException("Delete path is outside the allowlist");
						if (line.Equals("play.exe", StringComparison.OrdinalIgnoreCase) || line.Equals("Conquer.exe", StringComparison.OrdinalIgnoreCase) || line.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) || line.Equals("patchstate.json", StringComparison.OrdinalIgnoreCase) || first.Equals(".play-work", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Protected delete path");
						deletes.Add(line);
					}
				// Checked only after the whole list has been read.
				if (deletes.Count > MaxFiles) throw new InvalidDataException("Delete list too long");
				continue;
			}
			if (++expanded < 0) throw new InvalidDataException("Archive too large");
			entries.Add(entry);
			// play.exe is written as play.exe.new rather than over itself.
			targets.Add(Target(rel.Equals("play.exe", StringComparison.OrdinalIgnoreCase) ? "play.exe.new" : rel));
		}
				// A package must change something: at least one file or one delete.
				if (entries.Count == 0 && deletes.Count == 0 || entries.Count > MaxFiles) throw new InvalidDataException("Invalid file count");
				int firstD3d8 = entries.FindIndex(e => String.Equals(e.FullName, "d3d8.dll", StringComparison.OrdinalIgnoreCase));
				int firstD3d8to9 = entries.FindIndex(e => String.Equals(e.FullName, "d3d8to9.dll", StringComparison.OrdinalIgnoreCase));
				// Entries install in archive order, so this puts d3d8to9.dll on disk before
				// d3d8.dll.
				if (firstD3d8 >= 0 && firstD3d8to9 >= 0 && firstD3d8to9 > firstD3d8) throw new InvalidDataException("d3d8to9.dll must precede d3d8.dll");
				if (firstD3d8 >= 0 || firstD3d8to9 >= 0) { if (GameRunningHere()) throw new IOException("Close the game and start play.exe again"); }
				// An exclusive open fails while another process holds the DLL, giving a clear
				// message before any file is written.
				for (int j = 0; j < entries.Count; j++) if (IsGraphicsDll(entries[j].FullName) && File.Exists(targets[j])) { try { using (new FileStream(targets[j], FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } catch (IOException ex) { throw new IOException("Close the game and start play.exe again", ex); } }
				// Sums declared sizes, comparing by subtraction to avoid overflowing long.
				// Example: 300 MiB then 150 MiB fails on the second because 300 exceeds 400 - 150.
				expanded = 0; foreach (var entry in entries) { if (entry.Length < 0 || entry.Length > MaxArchive || expanded > MaxExpanded - entry.Length) throw new InvalidDataException("Archive expands too much"); expanded += entry.Length; }
				for (int i = 0; i < entries.Count; i++)
				{
					var target = targets[i];
					var parent = Path.GetDirectoryName(target);
					Directory.CreateDirectory(parent);
					// Rechecked right before each write, after CreateDirectory, so a link made
					// meanwhile is still caught.
					if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Client root is a link");
					if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Client directory contains a link");
					// The temp file sits beside the target so the later Replace or Move stays on
					// one volume.
					var temp = target + ".play-tmp-" + Guid.NewGuid().ToString("N");
					try
					{
						using (var input = entries[i].Open())
						using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
						{
							long copied = 0;
							var buffer = new byte[32768];
							int read;
							while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
							{
								copied += read;
								// The declared length is enforced while streaming, not just
								// trusted.
								if (copied > entries[i].Length) throw new InvalidDataException("Invalid entry length");
								output.Write(buffer, 0, read);
							}
							if (copied != entries[i].Length) throw new InvalidDataException("Incomplete entry");
							// Flushed to disk before the swap so the replaced file is never left
							// partial.
							output.Flush(true);
						}
						var change = new Change { Target = target, Existed = File.Exists(target) };
						try
						{
							// The index-based name, e.g. 00007.bak, keeps backups unique within
							// the folder.
							if (change.Existed) { change.Backup = Path.Combine(backup, i.ToString("D5") + ".bak"); File.Replace(temp, target, change.Backup); }
							else File.Move(temp, target);
						}
						catch (IOException ex) { int h = ex.HResult & 0xFFFF; if (IsGraphicsDll(entries[i].FullName) && (h == 32 || h == 33)) throw new IOException("Close the game and start play.exe again", ex); throw; }
						changes.Add(change);
					}
					finally { if (File.Exists(temp)) File.Delete(temp); }
				}
				// Deletes run after all writes and move items into the backup folder instead of
				// deleting them, so rollback can restore them.
				for (int i = 0; i < deletes.Count; i++)
				{
					var target = Target(deletes[i]);
					bool isDir = Directory.Exists(target);
					if (isDir || File.Exists(target))
					{
						if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Delete target is a link");
						var b = Path.Combine(backup, "del-" + i.ToString("D5"));
						if (isDir) Directory.Move(target, b); else File.Move(target, b);
						changes.Add(new Change { Target = target, Backup = b, Existed = true, Removed = true, IsFolder = isDir });
					}
				}
			}
			// Snapshotted so rollback can restore these files if RecordCurrent or WriteState fails
			// after changing them; a file that did not exist is deleted on rollback.
			foreach (var item in new[] { "manifest.json", "patchstate.json" })
			{
				var target = Target(item);
				var change = new Change { Target = target, Existed = File.Exists(target) };
				if (change.Existed) { change.Backup = Path.Combine(backup, item + ".bak"); File.Copy(target, change.Backup); }
				changes.Add(change);
			}
			ClientIntegrity.RecordCurrent(root);
			WriteState(id);
			// Written last, after the state is saved, to mark the committed package in the kept
			// backup folder.
			File.WriteAllText(Path.Combine(backup, "pending-start"), id);
			committed = true;
		}
		catch (Exception ex)
		{
			Exception rollbackFailure = null;
			// Undoes in reverse: moved-aside items return, replaced files get their backup back,
			// new files are deleted. Each step is attempted even after one fails, keeping the last
			// error.
			for (int i = changes.Count - 1; i >= 0; i--) try
			{
				var c = changes[i];
				if (c.Removed) { if (c.IsFolder) Directory.Move(c.Backup, c.Target); else File.Move(c.Backup, c.Target); }
				else if (c.Existed) File.Replace(c.Backup, c.Target, null);
				else if (File.Exists(c.Target)) File.Delete(c.Target);
			} catch (Exception rollbackEx) { rollbackFailure = rollbackEx; }
			// Setting committed keeps the backup folder so a partly restored client can be
			// recovered by hand.
			if (rollbackFailure != null) { committed = true; throw new IOException("Rollback incomplete; backups kept in " + backup, ex); }
			throw;
		}
		finally
		{
			// A failed, fully rolled-back attempt removes its backup; cleanup errors are ignored
			// so the original exception surfaces.
			if (!committed && Directory.Exists(backup)) try { ClientIntegrity.DeleteTree(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}
	/// <summary>
	/// Writes the id to a temp file and swaps it in with File.Replace or Move, so a crash leaves
	/// either the old or the new state file; leftover temp and old copies are removed with IO
	/// errors ignored.
	/// </summary>
	private void WriteState(string id)
	{
		var temp = statePath + ".play-tmp-" + Guid.NewGuid().ToString("N");
		var old = statePath + ".play-old-" + Guid.NewGuid().ToString("N");
		try
		{
			File.WriteAllText(temp, json.Serialize(new PatchState { lastPatch = id }), new UTF8Encoding(false));
			if (File.Exists(statePath)) File.Replace(temp, statePath, old); else File.Move(temp, statePath);
		}
		finally
		{
			try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
			try { if (File.Exists(old)) File.Delete(old); } catch (IOException) { }
		}
	}
}
