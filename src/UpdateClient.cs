/*
 * Checks for, downloads and applies game updates across two processes. In the launcher, Check
 * confirms the registered installation, fetches and signature-checks a release notice under a
 * short deadline, and asks the player; DownloadDialog then runs StageRelease to download and
 * hash-check the installer into a fresh cache folder. A copy of this executable runs Apply from
 * that folder: it verifies the signed notice again, waits for the launcher to exit, takes a
 * per-folder mutex, backs up known game files, runs the installer silently and restores the backup
 * if the new version cannot be confirmed. Failures surface as exceptions that callers turn into
 * keeping the current version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class UpdateClient {
    private static readonly Regex VersionPattern = new Regex(
        @"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z");
    /// <summary>
    /// Lowercase-only hex form of a SHA-256 digest; VerifyOpenPackage lowercases its computed hash
    /// so an ordinal comparison against this form can succeed.
    /// </summary>
    private static readonly Regex DigestPattern = new Regex(@"\A[0-9a-f]{64}\z");
    /// <summary>
    /// No byte-order mark, and throwOnInvalidBytes is set, so GetString and GetByteCount throw on
    /// malformed input instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Extra entropy passed to both ProtectedData.Protect and Unprotect; a blob saved with
    /// different entropy cannot be unprotected by ReadAccess.
    /// </summary>
    private static readonly byte[] AccessEntropy =
        Encoding.UTF8.GetBytes("MackTier GitHub private release access v1");
    /// <summary>
    /// Per-user uninstall registry key that InstalledVersion reads to prove a folder is the
    /// registered installation, and that Restore writes the previous version back into.
    /// </summary>
    private const string InstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MackTierPlaytest_is1";
    /// <summary>
    /// 64 KiB cap, applied to the envelope's UTF-8 size, as the serializer's MaxJsonLength and as
    /// the manifest download limit.
    /// </summary>
    private const int MaximumManifest = 65536;
    private const int MaximumReleaseMetadata = 262144;
    /// <summary>
    /// 256 MiB; it still fits in an int, which matters because ParseManifest reads installer_bytes
    /// through Integer.
    /// </summary>
    private const long MaximumPackage = 256L * 1024L * 1024L;

    /// <summary>
    /// Values taken from a verified manifest. Envelope keeps the original signed JSON so Apply can
    /// verify it again from the handoff file instead of relying on copied fields.
    /// </summary>
    internal sealed class Release {
        internal string Version, Url, DownloadUrl, Sha256, Envelope;
        internal long Bytes;
        public override string ToString() { return Version; }
    }

    /// <summary>
    /// Shared cancellation state for one network operation. Cancelled is volatile because a UI
    /// thread or timer sets it while a worker thread polls it; Response replaces Request on each
    /// attempt, so Cancel aborts the request currently in flight.
    /// </summary>
    private sealed class Transfer {
        internal volatile bool Cancelled;
        internal HttpWebRequest Request;
        internal string Token;
        internal void Cancel() {
            Cancelled = true;
            // Abort makes a blocked GetResponse or stream Read on the worker thread throw, which
            // is how a cancel interrupts a transfer; exceptions from Abort are ignored so Cancel
            // can run from any closing handler.
            try { if (Request != null) Request.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Result of ParseReleaseMetadata: the release tag and the API URLs of its manifest and
    /// installer assets.
    /// </summary>
    internal sealed class ReleaseMetadata {
        internal string Tag, ManifestUrl, InstallerUrl;
        public override string ToString() {
            return Tag + "|" + ManifestUrl + "|" + InstallerUrl;
        }
    }

    internal static bool UsesCloudflare() {
        return true;
    }

    private static string CloudflareRoot() {
        Uri uri;
        if (!HttpsUri("https://mack-tier-updates.lanbemex.workers.dev",
                out uri) ||
            uri.Query.Length != 0 ||
            uri.AbsolutePath != "/" ||
            "https://mack-tier-updates.lanbemex.workers.dev" !=
            "https://" + uri.Host ||
            !Regex.IsMatch(uri.Host,
                @"\Amack-tier-updates\.[a-z0-9][a-z0-9-]{0,61}" +
                @"[a-z0-9]\.workers\.dev\z")) {
            throw new InvalidDataException();
        }
        return "https://mack-tier-updates.lanbemex.workers.dev";
    }

    internal static string ManifestUrl() {
        if (UsesCloudflare()) return CloudflareRoot() + "/MackTierUpdate.json";
        throw new InvalidDataException();
    }

    /// <summary>
    /// Runs VersionPattern first so System.Version never sees signs, spaces or a fourth part, then
    /// rejects parts above 65535; for example "70000.0.0" passes the regex but throws here.
    /// </summary>
    private static Version CanonicalVersion(string value) {
        if (value == null || !VersionPattern.IsMatch(value)) throw new InvalidDataException();
        Version version = new Version(value);
        if (version.Major > 65535 || version.Minor > 65535 ||
            version.Build > 65535) {
            throw new InvalidDataException();
        }
        return version;
    }

    /// <summary>
    /// Three-part versions compare numerically part by part, so "1.10.0" is newer than "1.9.0". A
    /// malformed side, including a null installed version, yields false, so a bad value never
    /// starts an update.
    /// </summary>
    internal static bool IsNewerVersion(string candidate, string installed) {
        try {
            return CanonicalVersion(candidate).CompareTo(CanonicalVersion(installed)) > 0;
        } catch { return false; }
    }

    /// <summary>
    /// Deserializes JSON that must be an object at the top level; arrays, strings or numbers fail
    /// the cast and throw. The length check and MaxJsonLength bound size in characters, and
    /// RecursionLimit bounds nesting to 8 levels.
    /// </summary>
    private static Dictionary<string, object> Object(string json, int limit) {
        if (json == null || json.Length > limit) throw new InvalidDataException();
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = limit;
        serializer.RecursionLimit = 8;
        Dictionary<string, object> value = serializer.DeserializeObject(json) as Dictionary<string, object>;
        if (value == null) throw new InvalidDataException();
        return value;
    }

    private static string Text(Dictionary<string, object> value, string key) {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is string)) throw new InvalidDataException();
        return (string)item;
    }

    /// <summary>
    /// JavaScriptSerializer yields int for whole numbers that fit, so larger or fractional numbers,
    /// strings, booleans and missing keys all throw here.
    /// </summary>
    private static int Integer(Dictionary<string, object> value, string key) {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is int)) throw new InvalidDataException();
        return (int)item;
    }

    /// <summary>
    /// The envelope must hold exactly schema, payload and signature; payload is base64 JSON and
    /// signature a base64 RSA signature over the raw payload bytes. Only after the signature checks
    /// out is the payload parsed, and it must then hold exactly nine fields with fixed app, channel
    /// and platform values.
    /// </summary>
    internal static Release ParseManifest(string envelope) {
        // Measured in UTF-8 bytes because the serializer limit below counts characters; a null
        // envelope throws here.
        if (StrictUtf8.GetByteCount(envelope) > MaximumManifest) throw new InvalidDataException();
        Dictionary<string, object> signed = Object(envelope, MaximumManifest);
        if (signed.Count != 3 || Integer(signed, "schema") != 1) throw new InvalidDataException();
        byte[] payload = Convert.FromBase64String(Text(signed, "payload"));
        byte[] signature = Convert.FromBase64String(Text(signed, "signature"));
        // 256 bytes is the length of a signature from the 2048-bit key that KeySize is checked
        // against below.
        if (payload.Length == 0 || payload.Length > 16384 || signature.Length != 256) {
            throw new InvalidDataException();
        }
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported public key out of the persistent key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(UpdateConfig.PublicKeyXml);
            // VerifyData hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature; a
            // mismatch throws before any payload field is read.
            if (rsa.KeySize != 2048 || !rsa.VerifyData(payload,
                    CryptoConfig.MapNameToOID("SHA256"), signature)) {
                throw new InvalidDataException();
            }
        }
        // Decodes the exact verified bytes; strict UTF-8 rejects invalid sequences rather than
        // mapping them.
        Dictionary<string, object> fields = Object(StrictUtf8.GetString(payload), 16384);
        // Requiring exactly nine keys makes the fields read here the whole payload: schema,
        // app_id, channel, platform, version, minimum_launcher, installer_url, installer_sha256
        // and installer_bytes.
        if (fields.Count != 9 || Integer(fields, "schema") != 1 ||
            Text(fields, "app_id") != "MackTierPlaytest" ||
            Text(fields, "channel") != "playtest" ||
            Text(fields, "platform") != "windows-x64") {
            throw new InvalidDataException();
        }
        string version = Text(fields, "version");
        Version current = CanonicalVersion(version);
        Version required = CanonicalVersion(Text(fields, "minimum_launcher"));
        // minimum_launcher may exceed neither this updater's own fixed version nor the release's
        // version; for example a release 1.0.0 with minimum_launcher 1.2.0 is rejected.
        if (required.CompareTo(CanonicalVersion(UpdateConfig.Version)) > 0 ||
            required.CompareTo(current) > 0) {
            throw new InvalidDataException();
        }
        string url = Text(fields, "installer_url");
        // The URL must equal one rebuilt from the signed version, so a payload cannot point at
        // another release's installer; ValidReleaseUrl repeats the shape check that Response
        // applies before downloading.
        string expectedUrl = UsesCloudflare()
            ? CloudflareRoot() + "/releases/v" + version + "/MackTierSetup.exe"
            : "https://github.com/GarteRo/MakTier-Sellalia/releases/download/v" +
                version + "/MackTierSetup.exe";
        string digest = Text(fields, "installer_sha256");
        int bytes = Integer(fields, "installer_bytes");
        // Sizes below 1024 bytes are rejected as well as those above the package cap.
        if (url != expectedUrl || !ValidReleaseUrl(url) ||
            !DigestPattern.IsMatch(digest) || bytes < 1024 || bytes > MaximumPackage) {
            throw new InvalidDataException();
        }
        return new Release { Version = version, Url = url, Sha256 = digest,
            Bytes = bytes, Envelope = envelope };
    }

    /// <summary>
    /// Accepts only absolute https URLs on port 443 with no user info, fragment or backslash, at
    /// most 8192 characters; uri can be set even when false is returned, so callers must check the
    /// result.
    /// </summary>
    private static bool HttpsUri(string url, out Uri uri) {
        uri = null;
        if (url == null || url.Length > 8192 ||
            !Uri.TryCreate(url, UriKind.Absolute, out uri) ||
            uri.Scheme != "https" || uri.Port != 443 ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            url.Contains("\\")) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts only the root plus "/releases/v", a canonical version and the setup file name. If
    /// the URL is shorter than prefix plus suffix, Substring gets a negative length and throws,
    /// which the catch turns into false.
    /// </summary>
    internal static bool ValidReleaseUrl(string url) {
        if (!UsesCloudflare()) return false;
        try {
            string prefix = CloudflareRoot() + "/releases/v";
            const string suffix = "/MackTierSetup.exe";
            if (url == null || !url.StartsWith(prefix, StringComparison.Ordinal) ||
                !url.EndsWith(suffix, StringComparison.Ordinal)) {
                return false;
            }
            string version = url.Substring(prefix.Length,
                url.Length - prefix.Length - suffix.Length);
            CanonicalVersion(version);
            return url == prefix + version + suffix;
        } catch { return false; }
    }

    /// <summary>
    /// Allowlist that Response checks before every request: the root manifest, any installer URL
    /// accepted by ValidReleaseUrl, or a manifest under a versioned releases path such as
    /// .../releases/v1.2.3/ followed by the manifest name.
    /// </summary>
    internal static bool ValidDownloadUrl(string url) {
        if (!UsesCloudflare()) return false;
        try {
            if (url == ManifestUrl() || ValidReleaseUrl(url)) return true;
            string prefix = CloudflareRoot() + "/releases/v";
            const string suffix = "/MackTierUpdate.json";
            if (url == null || !url.StartsWith(prefix, StringComparison.Ordinal) ||
                !url.EndsWith(suffix, StringComparison.Ordinal)) {
                return false;
            }
            string version = url.Substring(prefix.Length,
                url.Length - prefix.Length - suffix.Length);
            CanonicalVersion(version);
            return true;
        } catch { return false; }
    }

    private static string ApiRoot() {
        return "https://api.github.com/repos/GarteRo/MakTier-Sellalia";
    }

    /// <summary>
    /// Accepts the fixed repository API root, its latest-release URL, or an asset URL ending in a
    /// positive decimal id. The comparison with the rebuilt URL rejects any form Uri would
    /// normalize, such as escapes or dot segments. The regex allows 19 digits, so TryParse still
    /// rejects values past Int64.MaxValue such as 9999999999999999999.
    /// </summary>
    internal static bool ValidGitHubApiUrl(string url) {
        Uri uri;
        if (!HttpsUri(url, out uri) || uri.Host != "api.github.com" ||
            uri.Query.Length != 0 || url != "https://api.github.com" + uri.AbsolutePath) {
            return false;
        }
        string root = ApiRoot();
        if (url == root || url == root + "/releases/latest") return true;
        string prefix = root + "/releases/assets/";
        if (!url.StartsWith(prefix, StringComparison.Ordinal)) return false;
        string idText = url.Substring(prefix.Length);
        long id;
        return Regex.IsMatch(idText, @"\A[1-9][0-9]{0,18}\z") &&
             Int64.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out id) &&
             id > 0;
    }

    internal static bool ShouldAuthorize(string url) {
        return false;
    }

    /// <summary>
    /// Shape check only: ghp_, gho_ or ghu_ followed by 20 to 200 letters or digits, or github_pat_
    /// followed by 20 to 245 letters, digits or underscores, within 256 characters overall.
    /// </summary>
    internal static bool ValidAccessToken(string token) {
        return token != null && token.Length <= 256 &&
            Regex.IsMatch(token,
                @"\A(?:gh[pou]_[A-Za-z0-9]{20,200}|github_pat_[A-Za-z0-9_]{20,245})\z");
    }

    /// <summary>
    /// Returns an open 200 response that the caller must dispose. Each pass re-checks cancellation
    /// and the download allowlist before building a request, so a followed Location is held to the
    /// same allowlist as the first URL; after six passes it throws.
    /// </summary>
    private static HttpWebResponse Response(string url, Transfer operation, int timeout,
            string accept = "application/octet-stream") {
        // ServicePointManager.SecurityProtocol is process-wide, so this affects every later
        // request in the process, not just this one.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        for (int i = 0; i <= 5; i++) {
            if (operation.Cancelled || !ValidDownloadUrl(url)) throw new InvalidDataException();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Published before GetResponse so Transfer.Cancel on another thread can abort this
            // exact request.
            operation.Request = request;
            // The framework does not follow redirects, so any Location must pass through this
            // loop's own checks.
            request.AllowAutoRedirect = false;
            request.Credentials = null;
            request.Method = "GET";
            request.UseDefaultCredentials = false;
            request.Proxy = null;
            request.UserAgent = "MackTierUpdater/" + UpdateConfig.Version;
            request.Accept = accept;
            if (ShouldAuthorize(url)) {
                request.Headers["X-GitHub-Api-Version"] = "2026-03-10";
                if (ValidAccessToken(operation.Token)) {
                    request.Headers[HttpRequestHeader.Authorization] =
                        "Bearer " + operation.Token;
                }
            }
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            // Closes the gap where Cancel ran before Request was assigned above and so had nothing
            // to abort.
            if (operation.Cancelled) {
                request.Abort();
                throw new OperationCanceledException();
            }
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            int status = (int)response.StatusCode;
            if (status == 200) return response;
            if (UsesCloudflare()) {
                response.Close();
                throw new InvalidDataException();
            }
            if (status != 301 && status != 302 && status != 303 &&
                status != 307 && status != 308) {
                response.Close();
                throw new InvalidDataException();
            }
            // A relative Location is resolved against the current URL before the next pass checks
            // it.
            string location = response.Headers["Location"];
            response.Close();
            Uri next;
            if (String.IsNullOrEmpty(location) ||
                !Uri.TryCreate(new Uri(url), location, out next)) {
                throw new InvalidDataException();
            }
            url = next.AbsoluteUri;
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Reads a small text body with a 3-second timeout. A declared Content-Length over the limit
    /// fails at once; when the length is undeclared (-1) the running total is checked per 4 KiB
    /// chunk before writing, so at most limit bytes are buffered.
    /// </summary>
    private static string FetchText(string url, Transfer operation, int limit, string accept) {
        using (HttpWebResponse response = Response(url, operation, 3000, accept))
        using (Stream input = response.GetResponseStream())
        using (MemoryStream output = new MemoryStream()) {
            if (response.ContentLength > limit) throw new InvalidDataException();
            byte[] buffer = new byte[4096];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                if (operation.Cancelled || output.Length + count > limit) throw new InvalidDataException();
                output.Write(buffer, 0, count);
            }
            // Invalid UTF-8 throws rather than decoding to replacement characters.
            return StrictUtf8.GetString(output.ToArray());
        }
    }

    private static bool Flag(Dictionary<string, object> value, string key) {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is bool)) throw new InvalidDataException();
        return (bool)item;
    }

    /// <summary>
    /// Ids arrive as int or long depending on magnitude; both become an invariant decimal string,
    /// and zero or negative ids throw.
    /// </summary>
    private static string AssetId(Dictionary<string, object> value) {
        object item;
        if (!value.TryGetValue("id", out item) || !(item is int || item is long)) {
            throw new InvalidDataException();
        }
        long number = Convert.ToInt64(item, CultureInfo.InvariantCulture);
        if (number <= 0) throw new InvalidDataException();
        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A release must not be a draft or prerelease, and its tag must be "v" plus a canonical
    /// version. Among at most 100 assets, exactly one manifest and one installer must appear, each
    /// in the uploaded state with download and API URLs equal to the ones rebuilt from tag, name
    /// and id; other assets are ignored.
    /// </summary>
    internal static ReleaseMetadata ParseReleaseMetadata(string json) {
        Dictionary<string, object> value = Object(json, MaximumReleaseMetadata);
        string tag = Text(value, "tag_name");
        if (Flag(value, "draft") || Flag(value, "prerelease") ||
            !tag.StartsWith("v", StringComparison.Ordinal)) {
            throw new InvalidDataException();
        }
        // Throws unless the rest of the tag is a canonical version, as in v1.2.3.
        CanonicalVersion(tag.Substring(1));
        object raw;
        if (!value.TryGetValue("assets", out raw) || !(raw is object[])) {
            throw new InvalidDataException();
        }
        object[] assets = (object[])raw;
        if (assets.Length > 100) throw new InvalidDataException();
        string manifest = null, installer = null;
        foreach (object item in assets) {
            Dictionary<string, object> asset = item as Dictionary<string, object>;
            if (asset == null) throw new InvalidDataException();
            string name = Text(asset, "name");
            if (name != "MackTierUpdate.json" && name != "MackTierSetup.exe") continue;
            string apiUrl = ApiRoot() + "/releases/assets/" + AssetId(asset);
            if (Text(asset, "browser_download_url") != "https://github.com/" +
                    "GarteRo/MakTier-Sellalia/releases/download/" + tag + "/" + name ||
                Text(asset, "url") != apiUrl || Text(asset, "state") != "uploaded" ||
                !ValidGitHubApiUrl(apiUrl)) {
                throw new InvalidDataException();
            }
            if (name == "MackTierUpdate.json") {
                // A second asset with the same name throws rather than letting a later entry
                // replace the first.
                if (manifest != null) throw new InvalidDataException();
                manifest = apiUrl;
            } else {
                if (installer != null) throw new InvalidDataException();
                installer = apiUrl;
            }
        }
        if (manifest == null || installer == null) throw new InvalidDataException();
        return new ReleaseMetadata { Tag = tag, ManifestUrl = manifest, InstallerUrl = installer };
    }

    /// <summary>
    /// Fetches at most 64 KiB of JSON from the manifest URL; a Release is returned only after
    /// ParseManifest has verified its signature.
    /// </summary>
    private static Release FetchManifest(Transfer operation) {
        if (!UsesCloudflare()) throw new InvalidDataException();
        string body = FetchText(ManifestUrl(), operation,
            MaximumManifest, "application/json");
        return ParseManifest(body);
    }

    /// <summary>
    /// Accepts only absolute drive-letter paths such as C:\Games\App, at most 240 characters once
    /// trailing backslashes are trimmed. A bare drive root fails the length check, a colon after
    /// the drive letter fails, and any path GetFullPath would rewrite, such as one with .. or a
    /// forward slash, fails the equality test. Every existing ancestor is then checked for a
    /// reparse point, so a junction or symbolic link along the path is refused while parts not yet
    /// created are skipped.
    /// </summary>
    internal static bool SafeLocalPath(string path) {
        try {
            if (path != null) path = path.TrimEnd('\\');
            if (String.IsNullOrEmpty(path) || path.Length > 240 ||
                !Path.IsPathRooted(path) || path.Length < 4 ||
                path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0) {
                return false;
            }
            string full = Path.GetFullPath(path).TrimEnd('\\');
            if (!String.Equals(full, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
            foreach (string part in path.Substring(3).Split('\\')) {
                // Empty, dot and dot-dot segments and names ending in a dot or space are refused
                // outright, since Windows normalizes such names to something other than what they
                // read as.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") ||
                    part.EndsWith(" ")) return false;
            }
            for (string current = path; !String.IsNullOrEmpty(current);
                    current = Path.GetDirectoryName(current)) {
                try {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                        return false;
                    }
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                // Stops the walk if GetDirectoryName ever returns its own input, which would
                // otherwise loop forever.
                if (Path.GetDirectoryName(current) == current) break;
            }
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Returns DisplayVersion only when the uninstall entry describes this exact folder:
    /// InstallLocation must resolve to root, UninstallString must be root's uninstaller either
    /// quoted or bare, and the expected game and uninstaller files must exist at safe paths.
    /// Missing or mismatched data returns null; a non-canonical DisplayVersion throws instead.
    /// </summary>
    private static string InstalledVersion(string root) {
        if (!SafeLocalPath(root)) return null;
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                RegistryView.Registry64))
        using (RegistryKey key = hive.OpenSubKey(InstallKey)) {
            if (key == null) return null;
            string installed = key.GetValue("InstallLocation") as string;
            string version = key.GetValue("DisplayVersion") as string;
            string uninstall = key.GetValue("UninstallString") as string;
            if (!SafeLocalPath(installed) ||
                !String.Equals(Path.GetFullPath(installed).TrimEnd('\\'),
                    Path.GetFullPath(root).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            string uninstaller = Path.Combine(root, "unins000.exe");
            if (!String.Equals(uninstall, Quote(uninstaller), StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(uninstall, uninstaller, StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            CanonicalVersion(version);
            string[] required = { "MackTier.exe", "MackTierGame.exe", "data.win",
                "options.ini", "unins000.exe", "unins000.dat" };
            foreach (string name in required) {
                if (!File.Exists(Path.Combine(root, name)) ||
                    !SafeLocalPath(Path.Combine(root, name))) return null;
            }
            return version;
        }
    }

    /// <summary>
    /// Any exception, such as a registry failure or a malformed DisplayVersion, becomes false.
    /// </summary>
    internal static bool IsOwnedInstallation(string root) {
        try { return InstalledVersion(root) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Builds a session-local mutex name from the SHA-256 of the upper-cased full path with
    /// trailing backslashes removed, so C:\Games\App and c:\games\app\ give the same name; hashing
    /// keeps it at 64 hex characters whatever the path length.
    /// </summary>
    internal static string LockName(string root) {
        string full = Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant();
        using (SHA256 sha = SHA256.Create()) {
            return "Local\\MackTier.Run." + BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(full))).Replace("-", "");
        }
    }

    /// <summary>
    /// Per-user local application data folder that holds the token file, the decline marker and
    /// every stage folder.
    /// </summary>
    private static string CacheRoot() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MackTierUpdates");
    }

    private static string AccessPath() { return Path.Combine(CacheRoot(), "github-access.dpapi"); }
    private static string DeclinedPath() { return Path.Combine(CacheRoot(), "github-access-declined"); }

    /// <summary>
    /// Owner is the current user and the DACL is protected with no inherited entries, leaving a
    /// single full-control rule for that user.
    /// </summary>
    private static FileSecurity AccessSecurity() {
        SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
        FileSecurity security = new FileSecurity();
        security.SetOwner(user);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(user,
            FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// A file at the token path counts only if it exists and the current user owns it.
    /// </summary>
    private static bool OwnedAccessFile(string path) {
        return SafeLocalPath(path) && File.Exists(path) &&
            File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier))
                .Equals(WindowsIdentity.GetCurrent().User);
    }

    /// <summary>
    /// Encrypts the token with DPAPI for the current user and publishes it in two steps: a uniquely
    /// named temporary file, created with CreateNew and the restrictive ACL, is written and flushed
    /// to disk, then moved or swapped over the destination. Success removes the decline marker; the
    /// plaintext byte copy is zeroed and any leftover temporary file deleted whatever the outcome.
    /// </summary>
    internal static bool SaveAccess(string token) {
        string temporary = null;
        byte[] raw = null;
        try {
            if (!ValidAccessToken(token) || !SafeLocalPath(CacheRoot()) ||
                !SafeLocalPath(AccessPath())) return false;
            Directory.CreateDirectory(CacheRoot());
            string destination = AccessPath();
            if (File.Exists(destination) && !OwnedAccessFile(destination)) return false;
            raw = StrictUtf8.GetBytes(token);
            byte[] encrypted = ProtectedData.Protect(raw, AccessEntropy,
                DataProtectionScope.CurrentUser);
            FileSecurity security = AccessSecurity();
            temporary = Path.Combine(CacheRoot(),
                "github-access-" + Guid.NewGuid().ToString("N") + ".tmp");
            if (!SafeLocalPath(temporary)) return false;
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileSystemRights.Write, FileShare.None, 4096, FileOptions.None,
                    security)) {
                output.Write(encrypted, 0, encrypted.Length);
                output.Flush(true);
            }
            if (File.Exists(destination)) {
                // Applies the same restrictive ACL to the existing file before the swap.
                File.SetAccessControl(destination, security);
                File.Replace(temporary, destination, null);
            } else File.Move(temporary, destination);
            // Cleared once the temporary file has been consumed by the move or replace, so the
            // finally block has nothing left to delete.
            temporary = null;
            try { if (SafeLocalPath(DeclinedPath())) File.Delete(DeclinedPath()); }
            catch { }
            return true;
        } catch { return false; }
        finally {
            if (raw != null) Array.Clear(raw, 0, raw.Length);
            try { if (temporary != null && SafeLocalPath(temporary)) File.Delete(temporary); }
            catch { }
        }
    }

    /// <summary>
    /// Returns the saved token or null. The file must be owned by the current user and hold 1 to
    /// 8192 bytes, read in a loop because Read may return fewer bytes than asked; it is unprotected
    /// with the entropy and scope SaveAccess used and must still pass ValidAccessToken.
    /// </summary>
    internal static string ReadAccess() {
        byte[] raw = null;
        try {
            string path = AccessPath();
            if (!OwnedAccessFile(path)) return null;
            byte[] encrypted;
            using (FileStream input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length <= 0 || input.Length > 8192) return null;
                encrypted = new byte[(int)input.Length];
                int offset = 0;
                while (offset < encrypted.Length) {
                    int count = input.Read(encrypted, offset, encrypted.Length - offset);
                    if (count <= 0) return null;
                    offset += count;
                }
            }
            raw = ProtectedData.Unprotect(encrypted, AccessEntropy, DataProtectionScope.CurrentUser);
            string token = StrictUtf8.GetString(raw);
            return ValidAccessToken(token) ? token : null;
        } catch { return null; }
        finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
    }

    /// <summary>
    /// Writes the marker that Check reads on automatic runs to skip asking for access again; all
    /// failures are ignored.
    /// </summary>
    private static void DeclineAccess() {
        try {
            if (!SafeLocalPath(CacheRoot()) || !SafeLocalPath(DeclinedPath())) return;
            Directory.CreateDirectory(CacheRoot());
            File.WriteAllText(DeclinedPath(), "1", Encoding.ASCII);
        } catch { }
    }

    /// <summary>
    /// Deletes the saved token only if the current user owns it, then records a decline so
    /// automatic checks stop prompting; an absent file counts as success.
    /// </summary>
    internal static bool ForgetAccess() {
        try {
            string path = AccessPath();
            if (!SafeLocalPath(path)) return false;
            if (File.Exists(path)) {
                if (!OwnedAccessFile(path)) return false;
                File.Delete(path);
            }
            DeclineAccess();
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Returns true when access counts as configured; while UsesCloudflare returns true it only
    /// shows a notice and returns true.
    /// </summary>
    internal static bool ConfigureAccess() {
        if (UsesCloudflare()) {
            MessageBox.Show("As atualizações do Mack Tier são públicas no Cloudflare. Não precisas de uma " +
                "conta ou token para as receber.", "Mack Tier — Atualizações");
            return true;
        }
        using (AccessDialog dialog = new AccessDialog()) {
            bool accepted = dialog.ShowDialog() == DialogResult.OK;
            if (!accepted) DeclineAccess();
            return accepted;
        }
    }

    /// <summary>
    /// A stage folder must sit directly inside CacheRoot and be named by 32 lowercase hex digits,
    /// the form Guid.ToString("N") produces in StageRelease.
    /// </summary>
    internal static bool ValidStagePath(string stage) {
        if (!SafeLocalPath(stage)) return false;
        return String.Equals(Path.GetDirectoryName(stage), CacheRoot(),
                StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(Path.GetFileName(stage), @"\A[0-9a-f]{32}\z");
    }

    /// <summary>
    /// expectedSize must be plain digits, since NumberStyles.None forbids signs, spaces and
    /// separators, and lie between 1024 and the package cap. FileShare.Read keeps writers out while
    /// the file is hashed.
    /// </summary>
    internal static bool VerifyPackage(string path, string digest, string expectedSize) {
        try {
            long size;
            if (!SafeLocalPath(path) || !DigestPattern.IsMatch(digest) ||
                !Int64.TryParse(expectedSize, NumberStyles.None,
                    CultureInfo.InvariantCulture, out size) ||
                size < 1024 || size > MaximumPackage) {
                return false;
            }
            using (FileStream input = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read)) {
                return VerifyOpenPackage(input, digest, size);
            }
        } catch { return false; }
    }

    /// <summary>
    /// Cheap checks first: exact length, then the MZ signature Windows executables start with; only
    /// then is the whole stream hashed from position 0 and compared with the lowercase digest.
    /// </summary>
    private static bool VerifyOpenPackage(FileStream input, string digest, long size) {
        if (input.Length != size || input.ReadByte() != 'M' || input.ReadByte() != 'Z') {
            return false;
        }
        input.Position = 0;
        using (SHA256 sha = SHA256.Create()) {
            return String.Equals(BitConverter.ToString(sha.ComputeHash(input))
                .Replace("-", "").ToLowerInvariant(), digest, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Asks for a personal access token, checks it against the repository API on a worker thread
    /// under a 5-second timer, and saves it only after that check succeeds.
    /// </summary>
    private sealed class AccessDialog : Form {
        private readonly TextBox credential = new TextBox();
        private readonly Label status = new Label();
        private readonly Button save, forget;
        /// <summary>
        /// The check in progress, kept so FormClosing can cancel it.
        /// </summary>
        private Transfer validation;
        private System.Windows.Forms.Timer deadline;

        internal AccessDialog() {
            Text = "Mack Tier — Acesso às atualizações";
            Width = 620; Height = 382;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label message = new Label();
            message.SetBounds(24, 18, 552, 112);
            message.Text = "As versões de teste estão num repositório privado do GitHub. Usa um " +
                "token pessoal da tua própria conta, com acesso a GarteRo/MakTier-Sellalia. " +
                "Precisas de ter aceite o convite para o repositório.\n\nA credencial é protegida " +
                "para esta conta do Windows. O atualizador só consulta e descarrega versões; este " +
                "acesso é independente da conta do jogador. Não partilhes tokens nem uses a " +
                "credencial do criador.";

            Label tokenLabel = new Label();
            tokenLabel.SetBounds(24, 139, 552, 20);
            tokenLabel.Text = "Token pessoal do GitHub";

            credential.SetBounds(24, 163, 552, 24);
            credential.UseSystemPasswordChar = true;
            credential.MaxLength = 256;

            status.SetBounds(24, 199, 552, 48);
            status.Text = UpdateClient.ReadAccess() == null
                ? "Podes configurar o acesso mais tarde e continuar a jogar sem atualizações."
                : "Já existe uma credencial pessoal protegida neste computador. Podes substituí-la ou removê-la.";

            LinkLabel link = new LinkLabel();
            link.SetBounds(24, 253, 552, 23);
            link.Text = "Abrir as definições de tokens no GitHub";
            link.LinkClicked += delegate {
                try { Process.Start(new ProcessStartInfo("https://github.com/settings/tokens")
                    { UseShellExecute = true }); }
                catch { status.Text = "Abre github.com/settings/tokens no teu navegador habitual."; }
            };

            save = new Button();
            save.Text = "Guardar acesso"; save.SetBounds(24, 289, 174, 32);
            save.Click += delegate { ValidateAndSave(); };
            forget = new Button();
            forget.Text = "Remover acesso"; forget.SetBounds(210, 289, 158, 32);
            forget.Click += delegate {
                if (!UpdateClient.ForgetAccess()) {
                    status.Text = "Não foi possível remover a credencial protegida. Tenta novamente.";
                    return;
                }
                credential.Clear();
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Button play = new Button();
            play.Text = "Jogar sem ligar"; play.SetBounds(390, 289, 186, 32);
            play.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(message); Controls.Add(tokenLabel); Controls.Add(credential);
            Controls.Add(status); Controls.Add(link); Controls.Add(save);
            Controls.Add(forget); Controls.Add(play);
            AcceptButton = save; CancelButton = play;
            // Closing by any route cancels an in-flight check and clears the typed token from the
            // text box.
            FormClosing += delegate {
                if (validation != null) validation.Cancel();
                StopDeadline();
                credential.Clear();
            };
        }

        /// <summary>
        /// The play button is left enabled so the player can leave while a check runs.
        /// </summary>
        private void Busy(bool value) {
            credential.Enabled = !value; save.Enabled = !value; forget.Enabled = !value;
        }

        private void StopDeadline() {
            if (deadline != null) {
                deadline.Stop(); deadline.Dispose(); deadline = null;
            }
        }

        /// <summary>
        /// The timer runs on the UI thread; if it fires first it cancels the Transfer, and the
        /// worker then sees Cancelled and drops its result. If the worker finishes first it posts
        /// back with BeginInvoke and re-checks Cancelled and IsDisposed, since the timer or a close
        /// may have run in between.
        /// </summary>
        private void ValidateAndSave() {
            string token = credential.Text.Trim();
            if (!UpdateClient.ValidAccessToken(token)) {
                status.Text = "Introduz um token pessoal válido do GitHub, sem espaços. Não introduzas a palavra-passe da tua conta.";
                return;
            }
            // A fresh Transfer per attempt, captured by both callbacks, so a late result from an
            // earlier attempt cannot act on a newer one.
            Transfer operation = new Transfer();
            operation.Token = token;
            validation = operation;
            Busy(true);
            status.Text = "A confirmar o teu acesso ao repositório…";
            deadline = new System.Windows.Forms.Timer();
            deadline.Interval = 5000;
            deadline.Tick += delegate {
                operation.Cancel(); StopDeadline(); Busy(false);
                status.Text = "Não foi possível confirmar o acesso. Verifica a Internet e as permissões da tua conta; podes jogar sem ligar.";
            };
            deadline.Start();
            ThreadPool.QueueUserWorkItem(delegate {
                bool valid = false;
                try {
                    Dictionary<string, object> repository = UpdateClient.Object(
                        UpdateClient.FetchText(UpdateClient.ApiRoot(), operation,
                            MaximumReleaseMetadata, "application/vnd.github+json"),
                        MaximumReleaseMetadata);
                    // Success needs the API to return the repository's own full name, compared
                    // without regard to case.
                    valid = String.Equals(UpdateClient.Text(repository, "full_name"),
                        "GarteRo/MakTier-Sellalia", StringComparison.OrdinalIgnoreCase);
                } catch { }
                if (operation.Cancelled) return;
                try {
                    // BeginInvoke throws once the form's handle is gone; that is swallowed because
                    // nothing is left to update.
                    BeginInvoke(new Action(delegate {
                        if (operation.Cancelled || IsDisposed) return;
                        StopDeadline(); validation = null; Busy(false);
                        if (!valid) {
                            status.Text = "O GitHub não confirmou o acesso. Verifica o convite, o token e as permissões para este repositório.";
                            return;
                        }
                        if (!UpdateClient.SaveAccess(token)) {
                            status.Text = "Não foi possível proteger a credencial nesta conta do Windows. Podes continuar a jogar.";
                            return;
                        }
                        credential.Clear();
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                } catch { }
            });
        }
    }

    /// <summary>
    /// Runs StageRelease on a worker thread once the form is shown. Stage is written by that worker
    /// and read by Check after ShowDialog returns OK.
    /// </summary>
    private sealed class DownloadDialog : Form {
        private readonly Release release;
        private readonly string root;
        private readonly Transfer operation = new Transfer();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label status = new Label();
        internal string Stage;

        internal DownloadDialog(Release value, string directory) {
            release = value; root = directory;
            // No token is needed while UsesCloudflare returns true.
            operation.Token = UpdateClient.UsesCloudflare() ? null : UpdateClient.ReadAccess();
            Text = "Mack Tier — Atualização " + release.Version;
            Width = 480; Height = 192; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            status.SetBounds(24, 20, 420, 35);
            status.Text = "A descarregar e validar a atualização…";
            bar.SetBounds(24, 62, 420, 20);
            Button play = new Button();
            play.Text = "Jogar sem atualizar"; play.SetBounds(250, 99, 194, 30);
            // Cancelling aborts the request, so the worker's blocked read throws and StageRelease
            // removes the partial installer.
            play.Click += delegate { operation.Cancel(); DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(status); Controls.Add(bar); Controls.Add(play);
            FormClosing += delegate { operation.Cancel(); };
        }

        /// <summary>
        /// Starting in OnShown rather than the constructor means the window handle exists before
        /// the worker calls BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    Stage = UpdateClient.StageRelease(release, root, operation, delegate(int percent) {
                        if (!operation.Cancelled) {
                            // Each progress value is posted to the UI thread; failures to post are
                            // ignored.
                            try { BeginInvoke(new Action(delegate { bar.Value = percent; })); }
                            catch { }
                        }
                    });
                    if (!operation.Cancelled) BeginInvoke(new Action(delegate {
                        DialogResult = DialogResult.OK; Close();
                    }));
                } catch {
                    // A cancelled download closes silently; any other failure tells the player the
                    // current version stays playable.
                    if (!operation.Cancelled) {
                        try { BeginInvoke(new Action(delegate {
                            MessageBox.Show(this, "Não foi possível descarregar ou validar a atualização. Podes continuar a jogar esta versão.", "Mack Tier — Atualizações");
                            DialogResult = DialogResult.Cancel; Close();
                        })); }
                        catch { }
                    }
                }
            });
        }
    }

    /// <summary>
    /// The body is counted against the signed size: a declared length that differs fails at once,
    /// more bytes than expected or more than 180 seconds in total abort the loop, and fewer bytes
    /// fail after it. The saved file is hashed again through VerifyPackage, then this executable is
    /// copied in as Updater.exe and handoff.json is written. On failure only the installer is
    /// deleted before the exception is rethrown.
    /// </summary>
    private static string StageRelease(Release release, string root,
            Transfer operation, Action<int> progress) {
        string cache = CacheRoot();
        if (!SafeLocalPath(cache)) throw new InvalidDataException();
        Directory.CreateDirectory(cache);
        // A fresh GUID name keeps each attempt in its own folder and matches what ValidStagePath
        // requires.
        string stage = Path.Combine(cache, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        if (!ValidStagePath(stage)) throw new InvalidDataException();
        string installer = Path.Combine(stage, "MackTierSetup.exe");
        try {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // DownloadUrl, when set, must be an allowed API URL; otherwise the signed installer
            // URL is used.
            string fileUrl = release.DownloadUrl ?? release.Url;
            if (release.DownloadUrl != null &&
                !ValidGitHubApiUrl(release.DownloadUrl)) {
                throw new InvalidDataException();
            }
            using (HttpWebResponse response = Response(fileUrl, operation, 15000))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Open(installer, FileMode.CreateNew,
                FileAccess.Write, FileShare.None)) {
                // A Content-Length of -1 means none was declared; then only the byte count in the
                // loop applies.
                if (response.ContentLength >= 0 && response.ContentLength != release.Bytes) {
                    throw new InvalidDataException();
                }
                byte[] buffer = new byte[65536];
                long written = 0; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (operation.Cancelled || stopwatch.ElapsedMilliseconds > 180000 ||
                        written + count > release.Bytes) {
                        throw new OperationCanceledException();
                    }
                    output.Write(buffer, 0, count); written += count;
                    // Computed in long arithmetic, so 96 MiB written of 128 MiB gives 75 with no
                    // overflow even near the 256 MiB cap.
                    progress((int)(written * 100 / release.Bytes));
                }
                if (written != release.Bytes) throw new InvalidDataException();
                // Flushes to disk before the file is reopened for hashing.
                output.Flush(true);
            }
            if (operation.Cancelled || !VerifyPackage(installer, release.Sha256,
                    release.Bytes.ToString(CultureInfo.InvariantCulture))) {
                throw new InvalidDataException();
            }
            string copiedUpdater = Path.Combine(stage, "Updater.exe");
            File.Copy(AssemblyLocation(), copiedUpdater);
            using (Process parent = Process.GetCurrentProcess()) {
                // Exactly five keys, the count Apply requires. The parent's pid and UTC start
                // ticks let the new process wait for this one while telling it apart from a later
                // process that reuses the pid.
                Dictionary<string, object> handoff = new Dictionary<string, object>();
                handoff["schema"] = 1; handoff["root"] = root;
                handoff["parent_pid"] = parent.Id.ToString(CultureInfo.InvariantCulture);
                handoff["parent_ticks"] = parent.StartTime.ToUniversalTime().Ticks
                    .ToString(CultureInfo.InvariantCulture);
                // The original signed envelope, verified again by Apply.
                handoff["envelope"] = release.Envelope;
                File.WriteAllText(Path.Combine(stage, "handoff.json"),
                    new JavaScriptSerializer().Serialize(handoff), StrictUtf8);
            }
            return stage;
        } catch {
            try { if (File.Exists(installer) && SafeLocalPath(installer)) File.Delete(installer); }
            catch { }
            throw;
        }
    }

    private static string AssemblyLocation() { return Assembly.GetExecutingAssembly().Location; }

    /// <summary>
    /// Returns true only when the staged updater was started, and false for every other outcome,
    /// including any exception. manual decides whether the player is told why nothing happened.
    /// </summary>
    internal static bool CheckBeforeLaunch(string root, bool manual) {
        try { return Check(root, manual); }
        catch { if (manual) MessageBox.Show("Não foi possível verificar as atualizações. Podes continuar a jogar esta versão.", "Mack Tier — Atualizações"); return false; }
    }

    /// <summary>
    /// Steps run in this order: confirm the installation, obtain access when needed, fetch the
    /// manifest within 3.5 seconds, compare versions, ask the player, download in DownloadDialog,
    /// then start the copied updater.
    /// </summary>
    private static bool Check(string root, bool manual) {
        if (!IsOwnedInstallation(root)) {
            if (manual) MessageBox.Show("A atualização automática está disponível na versão instalada do Mack Tier.", "Mack Tier — Atualizações");
            return false;
        }
        string access = UsesCloudflare() ? null : ReadAccess();
        if (!UsesCloudflare() && access == null) {
            // On automatic runs a stored decline skips the prompt; a manual check always offers
            // ConfigureAccess again.
            if ((!manual && SafeLocalPath(DeclinedPath()) && File.Exists(DeclinedPath())) ||
                !ConfigureAccess()) return false;
            access = ReadAccess();
            if (access == null) return false;
        }
        Release release = null;
        Transfer check = new Transfer();
        check.Token = access;
        // The worker may finish after the wait has timed out and the event is disposed. Setting
        // done and setting expired both happen under the lock on check, so the worker only signals
        // an event that is still in use.
        using (ManualResetEvent done = new ManualResetEvent(false)) {
            bool expired = false;
            ThreadPool.QueueUserWorkItem(delegate {
                try { release = FetchManifest(check); } catch { }
                lock (check) { if (!expired) done.Set(); }
            });
            if (!done.WaitOne(3500)) {
                lock (check) expired = true;
                check.Cancel();
                if (manual) MessageBox.Show("Não foi possível verificar as atualizações. Podes continuar a jogar e tentar novamente mais tarde.", "Mack Tier — Atualizações");
                return false;
            }
        }
        if (release == null) {
            if (manual) MessageBox.Show(UsesCloudflare()
                ? "Não foi possível aceder a uma atualização válida. Verifica a ligação à Internet e tenta novamente mais tarde. O jogo atual continua disponível."
                : "Não foi possível aceder a uma versão válida. Confirma o teu acesso ao repositório privado e a ligação à Internet. O jogo atual continua disponível.",
                "Mack Tier — Atualizações");
            return false;
        }
        // The installed version is read again here; a null value makes IsNewerVersion false, while
        // a malformed one throws and is caught by CheckBeforeLaunch.
        if (!IsNewerVersion(release.Version, InstalledVersion(root))) {
            if (manual) MessageBox.Show("Já tens a versão mais recente disponível.", "Mack Tier — Atualizações");
            return false;
        }
        DialogResult choice = MessageBox.Show("Está disponível o Mack Tier " + release.Version +
                ".\n\nAtualizar agora? O progresso e o inventário serão preservados.",
                "Mack Tier — Atualizações", MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
        if (choice != DialogResult.Yes) return false;
        string stage = null;
        using (DownloadDialog dialog = new DownloadDialog(release, root)) {
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            stage = dialog.Stage;
        }
        try {
            // Starts the copy in the stage folder with the stage as working directory, passing the
            // handoff path after --apply-update.
            Process.Start(Start(Path.Combine(stage, "Updater.exe"), stage,
                "--apply-update", Path.Combine(stage, "handoff.json")));
            return true;
        } catch { MessageBox.Show("Não foi possível iniciar a atualização. Podes continuar a jogar esta versão.", "Mack Tier — Atualizações"); return false; }
    }

    /// <summary>
    /// Returns true once the launching process has exited. The process found by pid must also have
    /// the recorded UTC start ticks, or false is returned. GetProcessById throws ArgumentException
    /// when no such process runs, which counts as exited; one still running after 5 seconds gives
    /// false.
    /// </summary>
    internal static bool WaitParent(string pidText, string ticksText) {
        int pid; long ticks;
        if (!Int32.TryParse(pidText, NumberStyles.None, CultureInfo.InvariantCulture, out pid) ||
            pid <= 0 || !Int64.TryParse(ticksText, NumberStyles.None,
                CultureInfo.InvariantCulture, out ticks) || ticks <= 0) {
            return false;
        }
        try {
            using (Process process = Process.GetProcessById(pid)) {
                DateTime started = process.StartTime;
                if (started.ToUniversalTime().Ticks != ticks) return false;
                return process.WaitForExit(5000);
            }
        }
        catch (ArgumentException) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// Names Backup and Restore may touch: fixed top-level files, level files with three or four
    /// digits such as level_012.json, the runtime shop archive, and single files directly under
    /// runtime\python whose names use letters, digits, underscore, dot or hyphen.
    /// </summary>
    private static bool OwnedName(string relative) {
        string[] names = { "MackTier.exe", "MackTierGame.exe", "data.win", "options.ini", "mack_tier_intro.mp4",
            "AVISOS.txt", "LEIA-ME.txt", "unins000.exe", "unins000.dat" };
        if (new List<string>(names).Contains(relative)) return true;
        if (Regex.IsMatch(relative, @"\Alevel_[0-9]{3,4}\.json\z")) return true;
        return relative == @"runtime\shop.zip" || Regex.IsMatch(relative,
            @"\Aruntime\\python\\[A-Za-z0-9_.\-]+\z");
    }

    /// <summary>
    /// Collects only allowlisted files that exist now, top level first, then the runtime files;
    /// subfolders of runtime\python are not entered. More than 5000 entries throws.
    /// </summary>
    private static List<string> OwnedFiles(string root) {
        List<string> values = new List<string>();
        foreach (string path in Directory.GetFiles(root))
            if (OwnedName(Path.GetFileName(path))) values.Add(Path.GetFileName(path));
        string runtime = Path.Combine(root, "runtime");
        string python = Path.Combine(runtime, "python");
        // A junction at runtime or runtime\python makes SafeLocalPath fail and stops the update
        // before any copy.
        if (!SafeLocalPath(runtime) || !SafeLocalPath(python)) throw new InvalidDataException();
        if (File.Exists(Path.Combine(runtime, "shop.zip"))) values.Add(@"runtime\shop.zip");
        if (Directory.Exists(python)) {
            foreach (string path in Directory.GetFiles(python)) {
                string name = @"runtime\python\" + Path.GetFileName(path);
                if (OwnedName(name)) values.Add(name);
            }
        }
        if (values.Count > 5000) throw new InvalidDataException();
        return values;
    }

    /// <summary>
    /// The first pass opens every file for read and write with no sharing, which fails if another
    /// process holds one open, and sums sizes. Files may total at most 512 MiB; the stage drive
    /// must hold them plus twice the download plus 16 MiB, and the game drive three times the
    /// download plus 16 MiB. For 100 MiB of files and a 200 MiB download that is 516 MiB and 616
    /// MiB. Copies never overwrite, so a leftover backup file fails the run.
    /// </summary>
    private static void Backup(string root, string stage, List<string> files, long downloadSize) {
        long total = 0;
        foreach (string relative in files) {
            string source = Path.Combine(root, relative);
            if (!SafeLocalPath(source)) throw new InvalidDataException();
            using (FileStream existing = File.Open(source, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.None)) total += existing.Length;
        }
        if (total > 512L * 1024L * 1024L ||
            new DriveInfo(Path.GetPathRoot(stage)).AvailableFreeSpace <
                total + downloadSize * 2 + 16L * 1024L * 1024L ||
            new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace <
                downloadSize * 3 + 16L * 1024L * 1024L) {
            throw new IOException();
        }
        foreach (string relative in files) {
            // Backups mirror the relative layout under stage\backup, so runtime\python files land
            // in backup\runtime\python.
            string destination = Path.Combine(stage, "backup", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (!SafeLocalPath(destination)) throw new InvalidDataException();
            File.Copy(Path.Combine(root, relative), destination, false);
        }
    }

    /// <summary>
    /// Copies every backed-up file back over the installation, overwriting what the installer
    /// wrote, then sets the uninstall entry's DisplayVersion to the previous version so
    /// InstalledVersion reports the restored release. Each name is re-checked against OwnedName
    /// before any write.
    /// </summary>
    private static void Restore(string root, string stage, List<string> files, string previousVersion) {
        foreach (string relative in files) {
            string destination = Path.Combine(root, relative);
            string source = Path.Combine(stage, "backup", relative);
            if (!OwnedName(relative) || !SafeLocalPath(destination) || !SafeLocalPath(source)) {
                throw new InvalidDataException();
            }
            File.Copy(source, destination, true);
        }
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                RegistryView.Registry64))
        using (RegistryKey uninstall = hive.OpenSubKey(InstallKey, true)) {
            if (uninstall == null) throw new InvalidDataException();
            uninstall.SetValue("DisplayVersion", previousVersion, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Quotes one argument for the standard Windows command-line parser. Backslashes are held back,
    /// then emitted doubled plus one before a quote, unchanged before other characters, and doubled
    /// before the closing quote. For example a"b becomes "a\"b", and C:\Dir\ becomes "C:\Dir\\" so
    /// the last backslash does not escape the closing quote.
    /// </summary>
    private static string Quote(string argument) {
        StringBuilder value = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in argument) {
            if (character == '\\') { slashes++; continue; }
            value.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            value.Append(character); slashes = 0;
        }
        return value.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// UseShellExecute must be false for EnvironmentVariables to apply; the child inherits this
    /// process's environment minus the three listed variables and runs without a window in
    /// directory.
    /// </summary>
    private static ProcessStartInfo Start(string executable, string directory, params string[] arguments) {
        List<string> rendered = new List<string>();
        foreach (string argument in arguments) rendered.Add(Quote(argument));
        ProcessStartInfo value = new ProcessStartInfo(executable, String.Join(" ", rendered.ToArray()));
        value.WorkingDirectory = directory;
        value.UseShellExecute = false;
        value.CreateNoWindow = true;
        value.WindowStyle = ProcessWindowStyle.Hidden;
        foreach (string secret in new[] { "MACK_TIER_SHOP_TOKEN", "MACK_TIER_SHOP_URL", "MACK_TIER_SHOP_OPEN" }) {
            value.EnvironmentVariables.Remove(secret);
        }
        return value;
    }

    /// <summary>
    /// Runs in the copied updater. It checks that this executable and the handoff sit in one valid
    /// stage folder, verifies the signed envelope again, waits for the launcher to exit and takes
    /// the per-folder mutex. The installer stays open for reading while it is verified and run, so
    /// it cannot be rewritten in between. Returns 0 after a confirmed install, even if later
    /// cleanup or relaunch fails, and 2 otherwise.
    /// </summary>
    internal static int Apply(string requestPath) {
        Mutex mutex = null;
        bool locked = false;
        string root = null;
        bool installed = false;
        try {
            string stage = Path.GetDirectoryName(requestPath);
            if (!ValidStagePath(stage) || requestPath != Path.Combine(stage, "handoff.json") ||
                !SafeLocalPath(requestPath) || !String.Equals(AssemblyLocation(),
                    Path.Combine(stage, "Updater.exe"), StringComparison.OrdinalIgnoreCase) ||
                new FileInfo(requestPath).Length > 131072) {
                throw new InvalidDataException();
            }
            Dictionary<string, object> handoff =
                Object(File.ReadAllText(requestPath, StrictUtf8), 131072);
            // Exactly the five keys StageRelease writes.
            if (handoff.Count != 5 || Integer(handoff, "schema") != 1) throw new InvalidDataException();
            root = Text(handoff, "root");
            // Installer size, digest and version come from the signed payload, not from separate
            // handoff fields.
            Release release = ParseManifest(Text(handoff, "envelope"));
            if (!IsOwnedInstallation(root) ||
                !WaitParent(Text(handoff, "parent_pid"), Text(handoff, "parent_ticks"))) {
                throw new InvalidDataException();
            }
            // WaitOne(0) does not wait: if another process holds the lock, this run fails with
            // IOException. An abandoned mutex still passes ownership, so it counts as acquired.
            mutex = new Mutex(false, LockName(root));
            try { locked = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException();
            string previous = InstalledVersion(root);
            // Checked again under the lock, so an install already at this version or newer is
            // neither downgraded nor reinstalled.
            if (previous == null || !IsNewerVersion(release.Version, previous)) throw new InvalidDataException();
            string installer = Path.Combine(stage, "MackTierSetup.exe");
            if (!SafeLocalPath(installer)) throw new InvalidDataException();
            // FileShare.Read lets readers, including the installer process, open the file but
            // keeps writers out while this stream stays open across hashing and the run.
            using (FileStream package = File.Open(installer, FileMode.Open, FileAccess.Read,
                    FileShare.Read)) {
                if (!VerifyOpenPackage(package, release.Sha256, release.Bytes)) throw new InvalidDataException();
                List<string> files = OwnedFiles(root);
                Backup(root, stage, files, release.Bytes);
                bool verified = false;
                try {
                    // Runs the installer silently for the current user into root and waits with no
                    // time limit.
                    using (Process child = Process.Start(Start(installer, stage,
                            "/SP-", "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
                            "/NOCLOSEAPPLICATIONS", "/NORESTARTAPPLICATIONS",
                            "/CURRENTUSER", "/UPDATEAUTO=1", "/DIR=" + root))) {
                        if (child == null) throw new IOException();
                        child.WaitForExit();
                        // Success needs both exit code 0 and the registry now reporting exactly
                        // the signed version.
                        verified = child.ExitCode == 0 && InstalledVersion(root) == release.Version;
                    }
                    if (!verified) throw new IOException();
                    installed = true;
                } catch {
                    // Any failure from here, including a failed start, restores the backup before
                    // the exception reaches the outer handler.
                    Restore(root, stage, files, previous);
                    throw;
                }
                // Backups are removed only after a confirmed install; failures to delete are
                // ignored.
                foreach (string relative in files) {
                    string backup = Path.Combine(stage, "backup", relative);
                    try { if (SafeLocalPath(backup)) File.Delete(backup); }
                    catch { }
                }
            }
            try { File.Delete(Path.Combine(stage, "MackTierSetup.exe")); }
            catch { }
            try { File.Delete(requestPath); } catch { }
            // Leaves a complete marker holding the new version in the stage folder.
            try { File.WriteAllText(Path.Combine(stage, "complete"), release.Version, StrictUtf8); }
            catch { }
            // Released before the game starts so this process no longer holds the lock; locked is
            // cleared so finally does not release it twice.
            mutex.ReleaseMutex();
            locked = false;
            Process.Start(Start(Path.Combine(root, "MackTier.exe"), root));
            return 0;
        } catch {
            // installed separates an update that landed but whose cleanup or relaunch failed from
            // one that never installed.
            MessageBox.Show(installed
                ? "A atualização foi instalada. Volta a abrir o Mack Tier pelo teu atalho habitual."
                : "A atualização não foi concluída. O progresso e o inventário foram preservados.\n\nFecha outras janelas do jogo e tenta novamente. Os ficheiros de recuperação ficam na pasta local MackTierUpdates.",
                "Mack Tier — Atualizações", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return installed ? 0 : 2;
        } finally {
            // Releases the mutex only if still owned, then disposes it, on every path out.
            if (mutex != null) {
                if (locked) mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }
}
