/*
 * Tests update checking, downloading and exe replacement against a LoopbackServer, plus the
 * signing helpers. The server serves latest.json, an optional .sig and the new exe. Publish signs
 * with Keys, whose public half is what UpdateClient trusts; Other is a second pair whose
 * signatures must be rejected. Each failure is asserted as the exact user message, either in the
 * check result or as an UpdateException. Refused downloads and installs are checked to leave the
 * exe or temp folder as it was.
 */
using System.Text;
using TunMon.Core;
using TunMon.Core.Updates;

namespace TunMon.Tests;

/// <summary>The update path against a loopback server of the test's own, and manifest signing.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Messages shared by several rows below; Unread is completed with the specific problem and
    /// ")."
    /// </summary>
    private const string Unread = "The update information from beldabex.io couldn't be read (";
    private const string Unreached = "Couldn't reach beldabex.io to check for updates.";
    private const string Mismatch = "The download didn't match what Beldabex published, so nothing was changed.";

    /// <summary>
    /// Static, so each pair is generated once and shared by all tests.
    /// </summary>
    private static readonly (string Private, string Public) Keys = ManifestSigning.GenerateKeyPair();
    private static readonly (string Private, string Public) Other = ManifestSigning.GenerateKeyPair();
    private static readonly byte[] NewExe = "MZ TunMon 1.1.0"u8.ToArray();

    private readonly string _dir = Directory.CreateTempSubdirectory("tunmon-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The exe entry's hash and size default to those of NewExe, so tests pass them only to make a
    /// mismatch.
    /// </summary>
    private static ReleaseManifest Release(string version, long? size = null, string? sha = null) =>
        new(1, version, "2025-01-01", "", new ReleaseFile("TunMon.exe", sha ?? ManifestSigning.Sha256Hex(NewExe), size ?? NewExe.Length),
            new ReleaseFile("TunMon-src.zip", "00", 1));

    /// <summary>Serves latest.json signed by <paramref name="key"/> (no .sig when null) and the new exe.</summary>
    private static LoopbackServer Publish(string json, string? key)
    {
        var files = new Dictionary<string, byte[]> { ["latest.json"] = Encoding.UTF8.GetBytes(json), ["TunMon.exe"] = NewExe };
        // The signature is served with a trailing newline, which verification must accept.
        if (key != null) files["latest.json.sig"] = Encoding.UTF8.GetBytes(ManifestSigning.Sign(files["latest.json"], key) + "\n");
        return new LoopbackServer(files);
    }

    [Fact]
    public async Task CheckDownloadAndInstallReplaceTheRunningExe()
    {
        string current = Path.Combine(_dir, "TunMon.exe");
        File.WriteAllText(current, "old");
        // A stale .old file must not block the swap; it ends up holding the current exe.
        File.WriteAllText(current + ".old", "stale");
        using var server = Publish(Release("1.1.0").ToJson(), Keys.Private);
        using var http = new HttpClient();
        var client = new UpdateClient(http, server.Base, Keys.Public);

        // Running 1.0.0 against a published 1.1.0, so an update is available.
        var check = await client.CheckAsync(new Version(1, 0, 0), default);
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        string download = await client.DownloadExeAsync(check.Manifest!, Path.Combine(_dir, "tmp"), default);
        ExeSwap.Install(current, download);

        Assert.Equal(NewExe, File.ReadAllBytes(current));
        Assert.Equal("old", File.ReadAllText(current + ExeSwap.OldSuffix));
        // The download is moved into place rather than copied.
        Assert.False(File.Exists(download));
    }

    /// <summary>
    /// A missing .sig is reported the same as an unreachable server, and a signature by Other is
    /// rejected. Invalid JSON, a wrong schema and a v-prefixed version each put their reason inside
    /// the Unread text.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "own", UpdateCheckStatus.UpToDate, null)]
    [InlineData("1.1.0", "other", UpdateCheckStatus.Failed, "The update information wasn't signed by Beldabex, so it was ignored.")]
    [InlineData("{", "own", UpdateCheckStatus.Failed, Unread + "The update information isn't valid.).")]
    [InlineData("{\"schema\":2}", "own", UpdateCheckStatus.Failed, Unread + "The update information is incomplete.).")]
    [InlineData("v1.2", "own", UpdateCheckStatus.Failed, Unread + "The update's version \"v1.2\" isn't a plain version number.).")]
    [InlineData("1.1.0", "none", UpdateCheckStatus.Failed, Unreached)]
    [InlineData("1.1.0", "down", UpdateCheckStatus.Failed, Unreached)]
    public async Task CheckReportsEachProblemAsAValue(string manifest, string signer, UpdateCheckStatus status, string? problem)
    {
        // Rows starting with '{' are served as raw JSON; the others are version strings wrapped in
        // a full manifest.
        string json = manifest.StartsWith('{') ? manifest : Release(manifest).ToJson();
        // "down" starts no server, and "none" publishes without a .sig.
        using var server = signer == "down" ? null : Publish(json, signer switch { "own" => Keys.Private, "other" => Other.Private, _ => null });
        using var http = new HttpClient();
        // With no server a free port is used, so the connection is refused.
        var client = new UpdateClient(http, server?.Base ?? new Uri($"http://127.0.0.1:{LoopbackServer.FreePort()}/"), Keys.Public);

        var check = await client.CheckAsync(new Version(1, 0, 0), default);

        Assert.Equal((status, problem), (check.Status, check.Problem));
        // A manifest comes back exactly when the check did not fail.
        Assert.Equal(status == UpdateCheckStatus.Failed, check.Manifest is null);
    }

    /// <summary>
    /// Upper-case hex still matches. A declared size one larger, or a wrong hash, gives the
    /// mismatch message; a size one smaller gives the didn't-finish message.
    /// </summary>
    [Theory]
    [InlineData(0, "upper", null)]
    [InlineData(1, null, Mismatch)]
    [InlineData(-1, null, "The download didn't finish. Check your connection and try again; nothing was changed.")]
    [InlineData(0, "0000", Mismatch)]
    public async Task DownloadKeepsOnlyThePublishedBytes(int sizeDelta, string? sha, string? refusal)
    {
        string hash = ManifestSigning.Sha256Hex(NewExe);
        var m = Release("1.1.0", NewExe.Length + sizeDelta, sha == "upper" ? hash.ToUpperInvariant() : sha);
        using var server = Publish(m.ToJson(), Keys.Private);
        using var http = new HttpClient();
        var client = new UpdateClient(http, server.Base, Keys.Public);

        if (refusal is null)
        {
            Assert.Equal(NewExe, File.ReadAllBytes(await client.DownloadExeAsync(m, _dir, default)));
            return;
        }
        var ex = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadExeAsync(m, _dir, default));
        Assert.Equal(refusal, ex.Message);
        // A refused download leaves no partial file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "TunMon-1.1.0.download")));
    }

    /// <summary>A missing download leaves the exe untouched; a download that vanishes before the
    /// final move (here: the same path as the exe) has the old file moved back.</summary>
    [Theory]
    [InlineData("gone.download", "TunMon couldn't replace its own file (it may be in a protected or locked folder), so nothing was changed.")]
    [InlineData("TunMon.exe", "TunMon couldn't put the new version in place, so nothing was changed.")]
    public void InstallKeepsTheOldExeWhenTheNewOneIsMissing(string newName, string message)
    {
        string current = Path.Combine(_dir, "TunMon.exe");
        File.WriteAllText(current, "old");

        var ex = Assert.Throws<UpdateException>(() => ExeSwap.Install(current, Path.Combine(_dir, newName)));

        Assert.Equal(message, ex.Message);
        Assert.Equal("old", File.ReadAllText(current));
        // No .old file is left behind either.
        Assert.False(File.Exists(current + ExeSwap.OldSuffix));
    }

    [Fact]
    public void PromptQuietsASnoozedVersionFor24Hours()
    {
        var s = new Settings();
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Snoozing records the version and time in the given settings.
        UpdatePrompt.Snooze(Release("1.1.0"), s, now);

        Assert.False(UpdatePrompt.ShouldShow(Release("1.1.0"), s, now.AddHours(23)));
        // 23 h after snoozing stays quiet and 24 h shows again; a newer version isn't covered by
        // the snooze.
        Assert.True(UpdatePrompt.ShouldShow(Release("1.1.0"), s, now.AddHours(24)));
        Assert.True(UpdatePrompt.ShouldShow(Release("1.2.0"), s, now.AddHours(1)));
    }

    [Fact]
    public void PromptNotifiesOncePerVersion()
    {
        var s = new Settings();
        // The second call for 1.1.0 returns false, so ShouldNotify records each version in the
        // settings it is given.
        Assert.Equal(new[] { true, false, true },
            new[] { "1.1.0", "1.1.0", "1.2.0" }.Select(v => UpdatePrompt.ShouldNotify(Release(v), s)).ToArray());
    }

    /// <summary>
    /// Missing parts count as zero, so 1.0 and 1.0.0 are equal in either direction.
    /// </summary>
    [Theory]
    [InlineData("1.0", "1.0.0")]
    [InlineData("1.0.0", "1.0")]
    public void ManifestVersionsEqualAfterPaddingAreNotNewer(string published, string running) =>
        Assert.False(Release(published).IsNewerThan(Version.Parse(running)));

    [Fact]
    public void ManifestNewerOnlyInItsFourthPartIsNewer() =>
        Assert.True(Release("1.0.0.1").IsNewerThan(new Version(1, 0, 0, 0)));

    /// <summary>
    /// The signed and newline rows verify, so a trailing newline is ignored. A changed data byte,
    /// another key's public half, non-base64 signature text and an unreadable key each give false
    /// rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("signed", true)]
    [InlineData("newline", true)]
    [InlineData("data", false)]
    [InlineData("key", false)]
    [InlineData("signature", false)]
    [InlineData("badkey", false)]
    public void VerifyAcceptsOnlyTheSignedBytesUnderTheSigningKey(string change, bool valid)
    {
        byte[] data = "{\"version\":\"1.1.0\"}"u8.ToArray();
        string sig = ManifestSigning.Sign(data, Keys.Private) + (change == "newline" ? "\n" : "");
        // Flips the lowest bit of the byte before the closing brace.
        if (change == "data") data[^2] ^= 1;
        string key = change switch { "key" => Other.Public, "badkey" => "not a key", _ => Keys.Public };

        Assert.Equal(valid, ManifestSigning.Verify(data, change == "signature" ? "@@not base64" : sig, key));
    }
}
