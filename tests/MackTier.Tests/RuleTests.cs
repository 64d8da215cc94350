/*
 * Unit tests of UpdateClient's internal checks: version comparison, the signed manifest envelope,
 * GitHub release metadata, URL and token shapes, lock names and waiting for a parent process. Json
 * turns dictionaries into input text with JavaScriptSerializer, while Asset and Release build
 * objects shaped like GitHub releases API responses. Most tests pair an accepted input with
 * refused ones that each differ in a single detail, so every refused case shows which detail the
 * rule turns down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The update rules that the jobs rest on, through UpdateClient's internal members.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Root is the only update host the URL checks accept, and Api is the only repository API base.
    /// </summary>
    const string Root = "https://mack-tier-updates.lanbemex.workers.dev";
    const string Api = "https://api.github.com/repos/GarteRo/MakTier-Sellalia";

    static string Json(object value)
    {
        return new JavaScriptSerializer().Serialize(value);
    }

    static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void IsNewerVersionComparesOnlyCanonicalVersions()
    {
        // Components compare as numbers, so 1.10.0 beats 1.9.0 where a string comparison would
        // not; an equal version is not newer.
        Assert.True(UpdateClient.IsNewerVersion("1.10.0", "1.9.0"));
        Assert.False(UpdateClient.IsNewerVersion("1.9.0", "1.9.0"));
        Assert.False(UpdateClient.IsNewerVersion("1.8.9", "1.9.0"));
        // A version with two components, a leading zero, an oversized component or null is never
        // newer, whatever it is compared with.
        foreach (string malformed in new[] { "1.2", "01.2.3", "70000.0.0", null })
            Assert.False(UpdateClient.IsNewerVersion(malformed, "0.0.1"));
    }

    [Fact]
    public void ParseManifestRefusesAnUnverifiedOrMisshapenEnvelope()
    {
        // A payload that would pass every later check; no signature for it can be made here.
        string payload = Base64(Json(new Dictionary<string, object> {
            { "schema", 1 }, { "app_id", "MackTierPlaytest" }, { "channel", "playtest" },
            { "platform", "windows-x64" }, { "version", "1.0.0" }, { "minimum_launcher", "0.8.0" },
            { "installer_url", Root + "/releases/v1.0.0/MackTierSetup.exe" },
            { "installer_sha256", new string('a', 64) }, { "installer_bytes", 4096 } }));
        // 256 random bytes cannot be a valid signature over the payload, so the first envelope
        // must fail on verification alone.
        byte[] forged = new byte[256];
        new Random().NextBytes(forged);
        string signature = Convert.ToBase64String(forged);
        Assert.ThrowsAny<Exception>(() => UpdateClient.ParseManifest(Json(new Dictionary<string, object> {
            { "schema", 1 }, { "payload", payload }, { "signature", signature } })));
        // The other three envelopes each break one rule: an extra key field, schema 2, and a
        // payload that is not Base64.
        Assert.ThrowsAny<Exception>(() => UpdateClient.ParseManifest(Json(new Dictionary<string, object> {
            { "schema", 1 }, { "payload", payload }, { "signature", signature }, { "key", "x" } })));
        Assert.ThrowsAny<Exception>(() => UpdateClient.ParseManifest(Json(new Dictionary<string, object> {
            { "schema", 2 }, { "payload", payload }, { "signature", signature } })));
        Assert.ThrowsAny<Exception>(() => UpdateClient.ParseManifest(Json(new Dictionary<string, object> {
            { "schema", 1 }, { "payload", "not base64!" }, { "signature", signature } })));
    }

    static Dictionary<string, object> Asset(string tag, string name, long id)
    {
        // Each asset's browser_download_url embeds its release tag and file name, and its API url
        // ends in the asset id.
        return new Dictionary<string, object> {
            { "name", name }, { "id", id }, { "state", "uploaded" },
            { "browser_download_url", "https://github.com/GarteRo/MakTier-Sellalia/releases/download/" + tag + "/" + name },
            { "url", Api + "/releases/assets/" + id } };
    }

    static string Release(bool draft, bool prerelease, string tag, params Dictionary<string, object>[] assets)
    {
        return Json(new Dictionary<string, object> {
            { "tag_name", tag }, { "draft", draft }, { "prerelease", prerelease }, { "assets", assets } });
    }

    [Fact]
    public void ParseReleaseMetadataTakesOnlyAPublishedReleaseWithBothAssets()
    {
        Dictionary<string, object> manifest = Asset("v1.2.3", "MackTierUpdate.json", 11);
        Dictionary<string, object> installer = Asset("v1.2.3", "MackTierSetup.exe", 12);
        Dictionary<string, object> other = Asset("v1.2.3", "notes.txt", 13);
        // The notes.txt asset is ignored and asset order does not matter; the result prints as
        // tag|manifest API url|installer API url.
        UpdateClient.ReleaseMetadata value = UpdateClient.ParseReleaseMetadata(
            Release(false, false, "v1.2.3", other, manifest, installer));
        Assert.Equal("v1.2.3|" + Api + "/releases/assets/11|" + Api + "/releases/assets/12", value.ToString());
        Dictionary<string, object> mismatched = Asset("v1.2.4", "MackTierSetup.exe", 12);
        // Refused in turn: a draft, a prerelease, a two-part tag, a second installer asset with
        // the same name, an installer whose download url names another tag, and a release missing
        // the installer.
        foreach (string refused in new[] {
            Release(true, false, "v1.2.3", manifest, installer),
            Release(false, true, "v1.2.3", manifest, installer),
            Release(false, false, "v1.2", Asset("v1.2", "MackTierUpdate.json", 11), Asset("v1.2", "MackTierSetup.exe", 12)),
            Release(false, false, "v1.2.3", manifest, installer, Asset("v1.2.3", "MackTierSetup.exe", 14)),
            Release(false, false, "v1.2.3", manifest, mismatched),
            Release(false, false, "v1.2.3", manifest) })
        {
            Assert.ThrowsAny<Exception>(() => UpdateClient.ParseReleaseMetadata(refused));
        }
    }

    [Fact]
    public void UrlAndTokenChecksAcceptOnlyTheirForms()
    {
        string installer = Root + "/releases/v1.2.3/MackTierSetup.exe";
        Assert.True(UpdateClient.ValidReleaseUrl(installer));
        // Each of these fails both checks: plain http, another host, a version with a leading
        // zero, and an added query string.
        foreach (string url in new[] { "http://mack-tier-updates.lanbemex.workers.dev/releases/v1.2.3/MackTierSetup.exe",
            "https://mack-tier-updates.other.workers.dev/releases/v1.2.3/MackTierSetup.exe",
            Root + "/releases/v1.02.3/MackTierSetup.exe", installer + "?x=1" })
        {
            Assert.False(UpdateClient.ValidReleaseUrl(url));
            Assert.False(UpdateClient.ValidDownloadUrl(url));
        }
        // Download URLs also accept the top-level manifest and a per-release manifest, though not
        // one with a query string.
        Assert.True(UpdateClient.ValidDownloadUrl(Root + "/MackTierUpdate.json"));
        Assert.True(UpdateClient.ValidDownloadUrl(installer));
        Assert.True(UpdateClient.ValidDownloadUrl(Root + "/releases/v1.2.3/MackTierUpdate.json"));
        Assert.False(UpdateClient.ValidDownloadUrl(Root + "/releases/v1.2.3/MackTierUpdate.json?x=1"));

        // Asset ids are accepted up to long.MaxValue; 0 and a value too large for a long are
        // refused further down.
        foreach (string url in new[] { Api, Api + "/releases/latest", Api + "/releases/assets/9223372036854775807" })
            Assert.True(UpdateClient.ValidGitHubApiUrl(url));
        foreach (string url in new[] { "http://api.github.com/repos/GarteRo/MakTier-Sellalia",
            "https://api.example.com/repos/GarteRo/MakTier-Sellalia", Api + "?x=1",
            Api + "/releases/assets/0", Api + "/releases/assets/9999999999999999999" })
        {
            Assert.False(UpdateClient.ValidGitHubApiUrl(url));
        }

        string tail = new string('a', 20);
        foreach (string prefix in new[] { "ghp_", "gho_", "ghu_", "github_pat_" })
            Assert.True(UpdateClient.ValidAccessToken(prefix + tail));
        // A token needs one of the four prefixes followed by at least 20 characters, with no
        // spaces; 19 characters is one too few.
        foreach (string token in new[] { "ghp_" + new string('a', 19), "ghx_" + tail, "ghp_aaaa aaaa" + tail })
            Assert.False(UpdateClient.ValidAccessToken(token));
    }

    [Fact]
    public void LockNameAndWaitParentTellFoldersAndProcessesApart()
    {
        // Lock names ignore case and a trailing separator, so both spellings of one folder share a
        // lock while other folders do not.
        Assert.Equal(UpdateClient.LockName(@"C:\Games\App"), UpdateClient.LockName(@"c:\games\app\"));
        Assert.NotEqual(UpdateClient.LockName(@"C:\Games\App"), UpdateClient.LockName(@"C:\Games\Other"));

        int gone;
        // Starts true and waits for it to exit, so its id belongs to a process that has already
        // ended.
        using (Process process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
        {
            process.WaitForExit();
            gone = process.Id;
        }
        // WaitParent succeeds for the process that has already exited, fails for the test's own
        // live process, and fails for an id that is not a number.
        Assert.True(UpdateClient.WaitParent(gone.ToString(), "1"));
        using (Process current = Process.GetCurrentProcess())
        {
            Assert.False(UpdateClient.WaitParent(current.Id.ToString(), "1"));
        }
        Assert.False(UpdateClient.WaitParent("abc", "1"));
    }
}
