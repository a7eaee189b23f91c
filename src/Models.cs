/*
 * Verifies, downloads and installs signed application updates, and defines the JSON shapes for
 * release manifests and advertisements. Check fetches the manifest, and Verify tests its field
 * ranges and an RSA SHA-256 signature over Payload. Check returns the manifest only when its
 * version is newer than Version. Download fetches the executable, checks its length, hash and
 * header, and writes it to a uniquely named file in the update cache. Apply runs from that cached
 * copy and checks itself against the signed fields. It then waits for the old process, swaps
 * itself into the install path with a backup, reinstalls and relaunches, rolling back if a later
 * step fails.
 */
namespace FenbeRo;

using System;
using System.IO;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class ReleaseInfo {
    public const string Version = "1.5.0";
    public static string InstalledPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenbeRo", "FenbeRo.exe");
    public static string CachePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeRo", "updates");
}

internal class ReleaseManifest {
    public string version;
    public string downloadUrl;
    public string updateUrl;
    public string sha256;
    public string signature;
    public bool available;
    public long size;
    public long exeSize;
    /// <summary>
    /// This is the signed text: version, hash, size and update path joined by newlines. Invariant
    /// culture makes the size digits independent of the machine's locale.
    /// </summary>
    public string Payload { get { return version + "\n" + sha256 + "\n" + exeSize.ToString(CultureInfo.InvariantCulture) + "\n" + updateUrl; } }
}

internal class Advertisement {
    public string title, description, ctaText, link, imageUrl;
    public bool active;
}

internal class UpdateClient {
    private readonly string publicKey;
    /// <summary>
    /// The parameterless constructor reads the key XML from an embedded resource. The internal one
    /// accepts any key.
    /// </summary>
    public UpdateClient() : this(ReadKey()) { }
    internal UpdateClient(string key) { publicKey = key; }
    private static string ReadKey() { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml")) using (var reader = new StreamReader(stream)) return reader.ReadToEnd(); }
    internal bool Verify(ReleaseManifest release) {
        Version parsed;
        // Cheap checks run before any crypto. The executable must be between 1 KiB and 20 MiB, the
        // hash exactly 64 lowercase hex characters, the update path one fixed value, and the
        // signature at most 1024 characters.
        if (release == null || !release.available || !Version.TryParse(release.version, out parsed) || release.exeSize < 1024 || release.exeSize > 20971520 || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") || release.updateUrl != "/downloads/AsanDownload-Update.exe" || string.IsNullOrEmpty(release.signature) || release.signature.Length > 1024) return false;
        try {
            using (var rsa = new RSACryptoServiceProvider()) {
                // PersistKeyInCsp false keeps the imported public key out of the machine's key
                // container store.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                // Malformed base64 or key XML throws and is caught below, so Verify returns false.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(release.Payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(release.signature));
            }
        } catch { return false; }
    }
    /// <summary>
    /// Comparison is numeric by component, so "1.10.0" counts as newer than "1.5.0". An unparsable
    /// version on either side returns false.
    /// </summary>
    internal static bool IsNewer(string candidate, string current) { Version c, i; return Version.TryParse(candidate, out c) && Version.TryParse(current, out i) && c > i; }
    internal ReleaseManifest Check(Uri origin, CancellationToken cancellation) {
        // The manifest is capped at 32768 bytes and 1800 ms, with no progress reporting.
        var raw = Get(origin, "/api/public/release", 32768, 1800, cancellation, null);
        var release = new JavaScriptSerializer().Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(raw));
        if (!Verify(release)) throw new InvalidDataException("Invalid signed update manifest");
        // An older or equal signed release returns null. An invalid manifest throws instead.
        return IsNewer(release.version, ReleaseInfo.Version) ? release : null;
    }
    private static byte[] Get(Uri origin, string relative, int maximum, int timeout, CancellationToken cancellation, Action<long, long> report) {
        var request = DownloadEngine.Request(new Uri(origin, relative).AbsoluteUri);
        // With redirects off, a 3xx reply fails the OK status check below.
        request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = timeout;
        // Cancelling aborts the request, which unblocks GetResponse or Read. The registration ends
        // when the using block exits.
        using (cancellation.Register(() => request.Abort()))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var output = new MemoryStream()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) throw new InvalidDataException("Invalid update response");
            var buffer = new byte[32768]; int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                cancellation.ThrowIfCancellationRequested();
                if (output.Length + read > maximum) throw new InvalidDataException("Update exceeds allowed size");
                output.Write(buffer, 0, read);
                // report receives the bytes read so far and the declared total, which is -1 when
                // no length was sent.
                if (report != null) report(output.Length, response.ContentLength);
            }
            cancellation.ThrowIfCancellationRequested();
            return output.ToArray();
        }
    }
    internal string Download(Uri origin, ReleaseManifest release, string cache, CancellationToken cancellation, Action<long, long> report) {
        if (!Verify(release)) throw new InvalidDataException("Invalid update signature");
        // The signed size doubles as the read cap, so an oversized body fails mid-read. The int
        // cast is safe because Verify limits exeSize to 20971520.
        var bytes = Get(origin, release.updateUrl, (int)release.exeSize, 15000, cancellation, report);
        // The first two bytes must be 'M' and 'Z', the executable header. exeSize is at least
        // 1024, so both indices exist.
        if (bytes.LongLength != release.exeSize || Hash(bytes) != release.sha256 || bytes[0] != 77 || bytes[1] != 90) throw new InvalidDataException("Update integrity check failed");
        cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(cache);
        // A random name keeps this download from clashing with earlier ones in the cache.
        var file = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(file, bytes);
        return file;
    }
    internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    internal bool CheckFile(string file, ReleaseManifest release) { return Verify(release) && new FileInfo(file).Length == release.exeSize && Hash(File.ReadAllBytes(file)) == release.sha256; }
    internal static void ReplaceFile(string source, string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Copying first to a temporary file beside the target keeps the later replace on the same
        // volume.
        var replacement = target + ".update-" + Guid.NewGuid().ToString("N");
        var backup = target + ".previous";
        try {
            File.Copy(source, replacement, false);
            // Any earlier backup is deleted first, so .previous holds only the version just
            // replaced.
            if (File.Exists(target)) { if (File.Exists(backup)) File.Delete(backup); File.Replace(replacement, target, backup); }
            else File.Move(replacement, target);
        } finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
    /// <summary>
    /// This restores .previous over target, moving the failed copy aside and deleting it. It does
    /// nothing when no backup exists.
    /// </summary>
    internal static void Rollback(string target) {
        string backup = target + ".previous";
        if (!File.Exists(backup)) return;
        string failed = target + ".failed-" + Guid.NewGuid().ToString("N");
        if (File.Exists(target)) { File.Replace(backup, target, failed); File.Delete(failed); }
        else File.Move(backup, target);
    }
    internal static void Apply(string[] args) {
        string executable = Path.GetFullPath(Application.ExecutablePath), cache = Path.GetFullPath(ReleaseInfo.CachePath) + Path.DirectorySeparatorChar;
        // The trailing separator on cache stops a sibling folder such as "updates2" from passing
        // the prefix test.
        if (args.Length != 7 || !executable.StartsWith(cache, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid updater location");
        int processId; long size;
        // Argument layout: args[1] is the process id, args[2] to args[5] are version, hash, size
        // and signature, and args[6] is the update path. args[0] is not read here.
        if (!int.TryParse(args[1], out processId) || processId <= 0 || !long.TryParse(args[4], out size)) throw new InvalidDataException("Invalid updater arguments");
        var release = new ReleaseManifest { available = true, version = args[2], sha256 = args[3], exeSize = size, signature = args[5], updateUrl = args[6] };
        var client = new UpdateClient();
        // The running copy must be exactly this build's version and match the signed length and
        // hash.
        if (release.version != ReleaseInfo.Version || !client.CheckFile(executable, release)) throw new InvalidDataException("Invalid updater binary");
        try {
            // The wait lasts up to 20 seconds. GetProcessById throws ArgumentException when the
            // old process has already exited, and that case is ignored.
            using (var old = Process.GetProcessById(processId))
                if (!old.WaitForExit(20000)) throw new IOException("Previous application still running");
        } catch (ArgumentException) { }
        string target = ReleaseInfo.InstalledPath; bool replaced = false;
        try {
            // replaced is set only after the swap, so a failed copy never rolls back an untouched
            // install.
            ReplaceFile(executable, target); replaced = true;
            Program.Install(false);
            // The relaunched instance receives "--skip-update".
            Process.Start(new ProcessStartInfo(target, "--skip-update") { UseShellExecute = true });
        } catch {
            if (replaced) Rollback(target);
            throw;
        }
    }
}
