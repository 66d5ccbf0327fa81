using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace BeldaVel {
    public sealed class SignedEnvelope { public string payload, signature; }
    public sealed class Release { public int format; public string channel; public long revision; public int launcherVersion; public string expiresUtc; public Entry[] files; }
    public sealed class Entry { public string path, sha256; public long size; }
    public sealed class Journal { public string envelope, mode, transaction; public string[] paths; }

    public sealed class Engine {
        internal const string GameExecutable = "Mir4Client/MirMobile/Binaries/Win64/Mir4G.exe";
        internal const string GameConfig = "Mir4Client/MirMobile/Content/additional/buildversion.ini";
        internal const string CefLibrary = "Mir4Client/Engine/Binaries/ThirdParty/CEF3/Win64/libcef.dll";
        static readonly string[] Components = {
            "Mir4Launcher/reg_redirect.dll",
            "Mir4Launcher/mir4_redirect.ini",
            "Mir4Client/MirMobile/Binaries/Win64/gmesdk.dll",
            "Mir4Client/MirMobile/Binaries/Win64/mir4_redirect.ini"
        };
        static readonly HashSet<string> Allowed = new HashSet<string>(new string[] {
            "GalraDor.exe",
            "Mir4Launcher/Mir4Launcher.exe",
            "Mir4Launcher/reg_redirect.dll",
            "Mir4Launcher/mir4_redirect.ini",
            "Mir4Launcher/Mir4Launcher.exe.config",
            "Mir4Launcher/updater/Mir4LauncherUpdater.exe",
            "Mir4Launcher/Resources/UE4PrereqSetup_x64.exe",
            "Mir4Launcher/Microsoft.Bcl.AsyncInterfaces.dll",
            "Mir4Launcher/Newtonsoft.Json.dll",
            "Mir4Launcher/Sentry.dll",
            "Mir4Launcher/Microsoft.Expression.Interactions.dll",
            "Mir4Launcher/System.Windows.Interactivity.dll",
            "Mir4Launcher/Microsoft.Windows.Shell.dll",
            "Mir4Launcher/SharpVectors.Converters.Wpf.dll",
            "Mir4Launcher/SharpVectors.Core.dll",
            "Mir4Launcher/SharpVectors.Css.dll",
            "Mir4Launcher/SharpVectors.Dom.dll",
            "Mir4Launcher/SharpVectors.Model.dll",
            "Mir4Launcher/SharpVectors.Rendering.Wpf.dll",
            "Mir4Launcher/SharpVectors.Runtime.Wpf.dll",
            "Mir4Launcher/System.Buffers.dll",
            "Mir4Launcher/System.Collections.Immutable.dll",
            "Mir4Launcher/System.Memory.dll",
            "Mir4Launcher/System.Numerics.Vectors.dll",
            "Mir4Launcher/System.Reflection.Metadata.dll",
            "Mir4Launcher/System.Runtime.CompilerServices.Unsafe.dll",
            "Mir4Launcher/System.Text.Encodings.Web.dll",
            "Mir4Launcher/System.Text.Json.dll",
            "Mir4Launcher/System.Threading.Tasks.Extensions.dll",
            "Mir4Launcher/System.ValueTuple.dll",
            "Mir4Launcher/assets/bar_fill.png",
            "Mir4Launcher/assets/bar_frame.png",
            "Mir4Launcher/assets/bg.jpg",
            "Mir4Launcher/assets/frame.png",
            "Mir4Client/MirMobile/Binaries/Win64/gmesdk.dll",
            "Mir4Client/MirMobile/Binaries/Win64/mir4_redirect.ini"
        }, StringComparer.Ordinal);
        static readonly string[] StaticGame = {
            GameExecutable, GameConfig, CefLibrary,
            "Mir4Client/Engine/Binaries/Win64/EpicWebHelper.exe",
            "Mir4Client/Engine/Binaries/Win64/CrashReportClient.exe",
            "Mir4Client/MirMobile/Binaries/Win64/ucldr_MirTrilogy4_GL_loader_x64.exe",
            "Mir4Client/MirMobile/Binaries/Win64/gmesdk.dll",
            "Mir4Client/MirMobile/Binaries/Win64/libgmessl-1_1-x64.dll",
            "Mir4Client/MirMobile/Binaries/Win64/libgmecrypto-1_1-x64.dll"
        };
        /// <summary>
        /// Format 2 drops the client-side redirect ini and adds the static game files.
        /// </summary>
        static readonly HashSet<string> StaticAllowed = new HashSet<string>(
            Allowed.Where(p => p != "Mir4Client/MirMobile/Binaries/Win64/mir4_redirect.ini").Concat(StaticGame),
            StringComparer.Ordinal);
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 262144 };
        public Action<string> Log = delegate { };
        public Action<int> AfterCommit;
        public Action<Release> InsideLock;
        public Action<long, long> Progress;
        string root, state, prefix, channel, publicKey;
        Func<string, long, byte[]> fetch;
        bool customFetch;
        int minimumFormat;
        long progressDone, progressTotal;
        /// <summary>
        /// The reported value is clamped so progress never exceeds the total.
        /// </summary>
        void Report(long delta) { progressDone += delta; if (Progress != null) Progress(Math.Min(progressDone, progressTotal), progressTotal); }
        static HashSet<string> PathsFor(int format) { return format == 2 ? StaticAllowed : Allowed; }
        /// <summary>
        /// In format 2 every allowed path counts as a component, not only the redirect set.
        /// </summary>
        static bool IsComponent(Release release, string path) { return release.format == 2 ? StaticAllowed.Contains(path) : Components.Contains(path); }

        public Engine(string installation, string urlPrefix, string channelName, string key, Func<string,long,byte[]> downloader, int requiredFormat = 1) {
            root = Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar);
            // && binds tighter than ||, so the root must be longer than a bare drive like "C:\"
            // and contain Mir4Launcher, plus at least one of the launcher exe, GalraDor.exe or a
            // pending journal. The journal case lets an interrupted update resume after the
            // executables were moved away.
            if (root.Length <= 3 || !Directory.Exists(Path.Combine(root, "Mir4Launcher")) || !File.Exists(Path.Combine(root, "Mir4Launcher", "Mir4Launcher.exe")) && !File.Exists(Path.Combine(root, "GalraDor.exe")) && !File.Exists(Path.Combine(root, ".celestial-updates", "pending.json")))
                throw new InvalidDataException("Installation root is not a launcher package.");
            state = Path.Combine(root, ".celestial-updates");
            prefix = urlPrefix; channel = channelName; publicKey = key;
            if (requiredFormat != 1 && requiredFormat != 2) throw new ArgumentOutOfRangeException("requiredFormat");
            minimumFormat = requiredFormat;
            customFetch = downloader != null; fetch = downloader ?? Download;
            SafePath(root); SafePath(state);
        }

        /// <summary>
        /// Output is lowercase hex, the only form IsHash accepts, so string comparison with
        /// manifest hashes is exact.
        /// </summary>
        public static string Hash(byte[] bytes) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        void SafePath(string path) {
            string full = Path.GetFullPath(path);
            // Appending the separator stops a sibling folder such as "<root>2" from passing the
            // prefix test.
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path escaped the installation.");
            // Every existing ancestor is checked, so a junction anywhere above the path is
            // rejected, not just at the leaf.
            for (string walk = full; walk != null; walk = Path.GetDirectoryName(walk))
                if ((File.Exists(walk) || Directory.Exists(walk)) && (File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Update paths cannot contain junctions or symlinks.");
        }
        string Target(string relative) {
            if (!Allowed.Contains(relative) && !StaticAllowed.Contains(relative)) throw new InvalidDataException("Unapproved component path.");
            string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); SafePath(path); return path;
        }

        public Release Verify(string envelope, bool recovering) {
            if (envelope == null || envelope.Length > 262144) throw new InvalidDataException("Manifest exceeds size limit.");
            SignedEnvelope wrapper = json.Deserialize<SignedEnvelope>(envelope);
            if (wrapper == null || wrapper.payload == null || wrapper.signature == null || wrapper.payload.Length > 180000) throw new InvalidDataException("Invalid signed manifest.");
            byte[] payload = Convert.FromBase64String(wrapper.payload), signature = Convert.FromBase64String(wrapper.signature);
            // PersistKeyInCsp = false keeps the imported public key out of the machine's key
            // container store.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Component manifest signature is invalid."); }
            // The UTF-8 decoder throws on invalid bytes instead of substituting characters, so the
            // text parsed is exactly what was signed.
            Release release = json.Deserialize<Release>(new UTF8Encoding(false, true).GetString(payload));
            DateTime expires;
            // recovering skips only the expiry check, so an accepted or journaled release can
            // still be re-verified after it expires. Channel, format and revision rules still
            // apply.
            if (release == null || (release.format != 1 && release.format != 2) || release.format < minimumFormat || release.channel != channel || release.revision < 1 || release.launcherVersion < 1 || release.launcherVersion > 1000000 || !DateTime.TryParseExact(release.expiresUtc, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires) || (!recovering && expires <= DateTime.UtcNow)) throw new InvalidDataException("Component manifest expired or incompatible.");
            var allowed = PathsFor(release.format);
            // With the membership and duplicate checks below, an equal count means the manifest
            // lists every allowed path exactly once.
            if (release.files == null || release.files.Length != allowed.Count) throw new InvalidDataException("Incomplete component manifest.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Total cap in MiB. Format 2 allows 512 MiB (536870912 bytes) and format 1 allows 192
            // MiB.
            long max = release.format == 2 ? 512L : 192L;
            long totalSize = 0;
            foreach (Entry e in release.files) {
                // The per-file cap is 256 MiB (268435456 bytes) for the game executable and CEF
                // library and 64 MiB for everything else.
                if (e == null || !allowed.Contains(e.path) || !seen.Add(e.path) || !IsHash(e.sha256) || e.size <= 0 || e.size > ((e.path == GameExecutable || e.path == CefLibrary) ? 256L : 64L) * 1024 * 1024) throw new InvalidDataException("Invalid manifest entry.");
                totalSize += e.size;
            }
            if (totalSize > max * 1024 * 1024) throw new InvalidDataException("Component manifest exceeds size limit.");
            return release;
        }
        HttpWebRequest Request(string url) {
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !url.StartsWith(prefix, StringComparison.Ordinal) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || !uri.IsDefaultPort) throw new InvalidDataException("Download is outside the approved HTTPS channel.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects and proxies are disabled so every request goes directly to the approved
            // prefix checked above.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };
            return request;
        }
        public byte[] Download(string url, long maximum) {
            HttpWebRequest request = Request(url); using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // ContentLength is -1 when the server omits it. That passes this check, and the
                // read loop enforces the limit instead.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) throw new InvalidDataException("Unexpected download response.");
                using (Stream stream = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream()) { byte[] chunk = new byte[65536]; int count; while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + count > maximum) throw new InvalidDataException("Download exceeds declared size."); buffer.Write(chunk, 0, count); } return buffer.ToArray(); }
            }
        }
        bool Matches(string path, Entry entry) {
            SafePath(path); if (!File.Exists(path) || new FileInfo(path).Length != entry.size) return false;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == entry.sha256;
        }
        Entry[] Selected(Release release, string mode) {
            if (mode != "components" && mode != "game" && mode != "launcher") throw new InvalidDataException("Invalid update mode.");
            bool installed = File.Exists(Target(GameExecutable)) || (release.format == 2 && File.Exists(Target(GameConfig)));
            if (release.format == 2 && mode == "game" && !installed) throw new IOException("Install the base client through the launcher before starting the game.");
            // Launcher mode takes every entry outside Mir4Client/. Other modes take component
            // entries only: client paths when the game is installed, and non-client paths only in
            // components mode.
            return release.files.Where(e => mode == "launcher" ? !e.path.StartsWith("Mir4Client/", StringComparison.Ordinal) : IsComponent(release, e.path) &&
                (e.path.StartsWith("Mir4Client/", StringComparison.Ordinal) ? installed : mode == "components")).ToArray();
        }
        void StageBlob(string path, Entry entry) {
            if (customFetch) {
                // Custom downloaders return a whole buffer, so size and hash are checked before
                // anything is written.
                byte[] data = fetch(prefix + "blobs/" + entry.sha256, entry.size);
                if (data.LongLength != entry.size || Hash(data) != entry.sha256) throw new InvalidDataException("Component hash or size mismatch.");
                AtomicWrite(path, data); Report(entry.size); return;
            }
            SafePath(path);
            HttpWebRequest request = Request(prefix + "blobs/" + entry.sha256); request.ReadWriteTimeout = 30000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > entry.size) throw new InvalidDataException("Unexpected component response.");
                // CreateNew throws if the staged file already exists. The caller stages only when
                // it is absent.
                using (Stream source = response.GetResponseStream()) using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] chunk = new byte[65536]; int count; long total = 0;
                    while ((count = source.Read(chunk, 0, chunk.Length)) > 0) { total += count; if (total > entry.size) throw new InvalidDataException("Component exceeds declared size."); target.Write(chunk, 0, count); Report(count); }
                    // Flush(true) forces the data to disk before the hash is checked and the
                    // journal is written.
                    if (total != entry.size) throw new InvalidDataException("Truncated component."); target.Flush(true);
                }
            }
            if (!Matches(path, entry)) throw new InvalidDataException("Component hash mismatch.");
        }
        void InstallStaged(string source, Entry entry) {
            string target = Target(entry.path), next = target + ".new-" + Guid.NewGuid().ToString("N");
            SafePath(source); SafePath(next); SafePath(target + ".previous"); Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Copying to a uniquely named file beside the target keeps the later replace on one
            // volume.
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read), output = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output, 65536); output.Flush(true); }
            if (!Matches(next, entry)) throw new InvalidDataException("Staged copy changed before install.");
            // File.Replace keeps the old file as ".previous" instead of deleting it.
            if (File.Exists(target)) File.Replace(next, target, target + ".previous", true); else File.Move(next, target);
        }
        static bool OwnExecutable(string relative, string target) { return (relative == "GalraDor.exe" || relative == "Mir4Launcher/updater/Mir4LauncherUpdater.exe") && string.Equals(target, Assembly.GetEntryAssembly().Location, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Writes to a temporary file and then swaps it in, so readers never see a half-written
        /// file.
        /// </summary>
        void AtomicWrite(string path, byte[] bytes) {
            SafePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); string next = path + ".new-" + Guid.NewGuid().ToString("N");
            SafePath(next); SafePath(path + ".previous");
            using (FileStream stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(next, path, path + ".previous", true); else File.Move(next, path);
        }

        public void Synchronize(string mode) {
            SafePath(state); Directory.CreateDirectory(state); string lock_ = Path.Combine(state, "update.lock"); SafePath(lock_);
            // FileShare.None on the lock file makes concurrent updaters fail instead of
            // interleaving.
            using (FileStream single = new FileStream(lock_, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Recover(); string accepted = Path.Combine(state, "accepted.json"); SafePath(accepted);
                string previous = File.Exists(accepted) ? File.ReadAllText(accepted) : null;
                bool offline = false; string envelope;
                // The fetch limit equals the envelope limit in Verify.
                try { envelope = Encoding.UTF8.GetString(fetch(prefix + "components.json", 262144)); }
                catch (WebException) { if (previous == null) throw; envelope = previous; offline = true; }
                Release candidate = Verify(envelope, false);
                // Rollback rule: a lower revision is refused, and an equal revision is accepted
                // only if the envelope text is byte-identical to the one already accepted.
                if (previous != null) { Release recorded = Verify(previous, true); if (candidate.revision < recorded.revision || (candidate.revision == recorded.revision && envelope != previous)) throw new InvalidDataException("Component manifest rollback or revision conflict rejected."); }
                Entry[] selected = Selected(candidate, mode);
                Entry[] changed = selected.Where(e => !Matches(Target(e.path), e)).ToArray();
                // A cached release can confirm files but never trigger installs, because nothing
                // can be downloaded.
                if (offline && changed.Length != 0) throw new IOException("Offline components do not match the verified release.");
                if (changed.Length != 0) {
                    progressDone = 0; progressTotal = changed.Sum(e => e.size); Report(0);
                    string transaction = Guid.NewGuid().ToString("N"), staging = Path.Combine(state, transaction); Directory.CreateDirectory(staging);
                    // Staged files are named by hash, so two entries with identical content
                    // download once and share one staged file.
                    foreach (Entry entry in changed) { string source = Path.Combine(staging, entry.sha256); if (!File.Exists(source)) StageBlob(source, entry); if (!Matches(source, entry)) throw new InvalidDataException("Shared staged component mismatch."); }
                    // Opening each target exclusively and closing it at once fails early if a file
                    // is in use, before the journal exists. The running updater's own executable
                    // is skipped because it is always locked.
                    foreach (Entry entry in changed) { string target = Target(entry.path); if (File.Exists(target) && !OwnExecutable(entry.path, target)) { using (File.Open(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } }
                    Journal journal = new Journal { envelope = envelope, mode = mode, transaction = transaction, paths = changed.Select(e => e.path).ToArray() };
                    // The journal must be on disk before any target is replaced. From here on, a
                    // crash leaves pending.json for Recover to finish the same transaction.
                    AtomicWrite(Path.Combine(state, "pending.json"), Encoding.UTF8.GetBytes(json.Serialize(journal)));
                    Complete(journal);
                }
                // Recorded before accepted.json, so a failure here leaves the release unaccepted
                // and it is retried.
                if (mode == "launcher") RecordLauncherVersion(candidate.launcherVersion);
                AtomicWrite(accepted, Encoding.UTF8.GetBytes(envelope)); Log("components_ok revision=" + candidate.revision + " changed=" + changed.Length + " cached=" + offline);
                if (InsideLock != null) InsideLock(candidate);
            }
        }
        void Complete(Journal journal) {
            // Requiring the 32-hex-digit "N" format keeps the transaction, used as a staging
            // folder name, free of separators and dots.
            Guid transaction; if (journal == null || !Guid.TryParseExact(journal.transaction, "N", out transaction)) throw new InvalidDataException("Invalid recovery journal.");
            Release expected = Verify(journal.envelope, true);
            if (journal.mode != "components" && journal.mode != "game" && journal.mode != "launcher") throw new InvalidDataException("Invalid recovery mode.");
            // The plan must be non-empty, duplicate-free (ignoring case) and no longer than the
            // release it came from.
            if (journal.paths == null || journal.paths.Length == 0 || journal.paths.Length > expected.files.Length || journal.paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != journal.paths.Length) throw new InvalidDataException("Invalid recovery plan.");
            string accepted = Path.Combine(state, "accepted.json"); SafePath(accepted);
            // Recovery obeys the same rollback rule as Synchronize, checked against whatever was
            // accepted since the journal was written.
            if (File.Exists(accepted)) { string previous = File.ReadAllText(accepted); Release recorded = Verify(previous, true); if (expected.revision < recorded.revision || (expected.revision == recorded.revision && journal.envelope != previous)) throw new InvalidDataException("Recovery cannot roll back accepted components."); }
            string staging = Path.Combine(state, journal.transaction);
            SafePath(staging);
            var chosen = new List<Entry>();
            // These rules repeat those in Selected, so a journal cannot name a path its mode would
            // not have chosen.
            foreach (string planned in journal.paths) { Entry entry = expected.files.SingleOrDefault(e => e.path == planned); if (entry == null || (journal.mode == "launcher" ? planned.StartsWith("Mir4Client/", StringComparison.Ordinal) : !IsComponent(expected, planned) || (journal.mode != "components" && !planned.StartsWith("Mir4Client/", StringComparison.Ordinal)))) throw new InvalidDataException("Recovery plan contains an unapproved component."); chosen.Add(entry); }
            // Targets that already match are skipped, so re-running Complete after a partial
            // install replaces only what is still outdated.
            Entry[] changed = chosen.Where(e => !Matches(Target(e.path), e)).ToArray();
            foreach (Entry entry in changed) if (!Matches(Path.Combine(staging, entry.sha256), entry)) throw new InvalidDataException("Recovery payload is missing or invalid.");
            // Same in-use probe as in Synchronize, repeated because recovery can run in a new
            // process.
            foreach (Entry entry in changed) { string target = Target(entry.path); if (File.Exists(target) && !OwnExecutable(entry.path, target)) { using (File.Open(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } }
            int count = 0;
            foreach (Entry entry in changed) { InstallStaged(Path.Combine(staging, entry.sha256), entry); if (!Matches(Target(entry.path), entry)) throw new IOException("Component verification failed after replacement."); if (AfterCommit != null) AfterCommit(++count); }
            if (journal.mode == "launcher") RecordLauncherVersion(expected.launcherVersion);
            AtomicWrite(Path.Combine(state, "accepted.json"), Encoding.UTF8.GetBytes(journal.envelope));
            // Renaming pending.json is the last step and marks the transaction done. If anything
            // before it throws, the next Synchronize re-runs Complete.
            File.Move(Path.Combine(state, "pending.json"), Path.Combine(state, "completed-" + journal.transaction + ".json"));
        }
        void Recover() {
            string pending = Path.Combine(state, "pending.json"); SafePath(pending); if (!File.Exists(pending)) return;
            Log("recovering_interrupted_update"); Complete(json.Deserialize<Journal>(File.ReadAllText(pending)));
        }
        void RecordLauncherVersion(int version) {
            string path = Path.Combine(root, "userdata", "720_gamedata.mgd");
            SafePath(path);
            // A missing file starts with client_version "0". Existing keys are kept and only
            // launcher_version is overwritten.
            Dictionary<string, object> data = File.Exists(path) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : new Dictionary<string, object> { {"client_version", "0"} };
            if (data == null) throw new InvalidDataException("Invalid local version metadata.");
            data["launcher_version"] = version.ToString(CultureInfo.InvariantCulture);
            AtomicWrite(path, Encoding.UTF8.GetBytes(json.Serialize(data)));
        }
    }
}
