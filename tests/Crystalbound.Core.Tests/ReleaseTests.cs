using System.Net;
using System.Text;

namespace Crystalbound.Core.Tests;

public class ReleaseTests
{
    [Fact]
    public void Configuration_ReadsCamelCaseSettingsAndKeepsDefaults()
    {
        using var workspace = new Workspace();
        workspace.Write("crystalbound.json", """{ "channel": "live", "feed": "https://updates.example/live", "publicKey": "KEY" }""");

        Deployment config = LauncherUpdate.Configuration(workspace.Root);

        Assert.Equal(new Deployment { Channel = "live", Feed = "https://updates.example/live", PublicKey = "KEY" }, config);
    }

    [Fact]
    public async Task ManifestAsync_ReadsSignedRelease()
    {
        using var workspace = new Workspace();
        var manifest = Workspace.Manifest(3, Workspace.Entry("ROM/1/5.DAT", "table"));
        workspace.Release(manifest);
        using var source = new ReleaseSource("feed", workspace.Root);

        ReleaseManifest read = await source.ManifestAsync(new Deployment { PublicKey = workspace.PublicKey }, default);

        Assert.Equal(("Release 3", 3L), (read.Release, read.Sequence));
        Assert.Equal(manifest.Files, read.Files);
        Assert.Equal(Workspace.Baseline, Assert.Single(read.Baseline));
    }

    [Fact]
    public void Verify_RefusesUntrustedOrInvalidReleases()
    {
        using var workspace = new Workspace();
        var manifest = Workspace.Manifest(1, Workspace.Entry("ROM/1/5.DAT", "table"));
        void Refuses(string message, ReleaseManifest document, string channel = "dev", string? key = null) =>
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() =>
                ReleaseSource.Verify(workspace.Sign(document), key ?? workspace.PublicKey, channel, DateTimeOffset.UtcNow)).Message);

        Refuses("not been configured with a release signing key", manifest, key: "");
        var forged = workspace.Sign(manifest) with { Payload = workspace.Sign(manifest with { Sequence = 2 }).Payload };
        Assert.Contains("signature is invalid", Assert.Throws<InvalidDataException>(() =>
            ReleaseSource.Verify(forged, workspace.PublicKey, "dev", DateTimeOffset.UtcNow)).Message);
        Refuses("different update channel", manifest, channel: "live");
        Refuses("expired", manifest with { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) });
        Refuses("requires a newer Crystalbound launcher", manifest with { MinimumLauncher = LauncherVersion.Current.Major + 1 + ".0.0" });
        Refuses("missing its file list or base-game checks", manifest with { Baseline = [] });
        Refuses("missing its file list or base-game checks", manifest with { Files = [] });
        Refuses("invalid or duplicate files", manifest with { Files = [.. manifest.Files, .. manifest.Files] });
        Refuses("invalid or duplicate files", manifest with { Files = [new ReleaseFile("ROM/1/5.DAT", 5, "not a hash")] });
        Refuses("outside the managed client areas", manifest with { Files = [Workspace.Entry("Crystalbound.exe", "launcher")] });
    }

    [Fact]
    public async Task ReleaseSource_ReadsFoldersAndSendsBearerToServer()
    {
        using var workspace = new Workspace();
        workspace.Write("feed/objects/file", "local");
        using (var relative = new ReleaseSource("feed", workspace.Root))
        using (var absolute = new ReleaseSource(workspace.Path("feed"), "/elsewhere"))
        {
            Assert.Equal("local", Encoding.UTF8.GetString(await relative.ReadAsync("objects/file", 100, default)));
            Assert.Equal("local", Encoding.UTF8.GetString(await absolute.ReadAsync("objects/file", 100, default)));
        }

        string code = new('a', 43);
        HttpRequestMessage? seen = null;
        using var remote = new ReleaseSource("https://updates.example/live", workspace.Root, code, new Answer(request =>
        {
            seen = request;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("remote") };
        }));

        Assert.Equal("remote", Encoding.UTF8.GetString(await remote.ReadAsync("objects/file", 100, default)));
        Assert.Equal("https://updates.example/live/objects/file", seen!.RequestUri!.AbsoluteUri);
        Assert.Equal(("Bearer", code), (seen.Headers.Authorization!.Scheme, seen.Headers.Authorization.Parameter));
    }

    [Fact]
    public async Task ReleaseSource_RefusesBadSourcesAndAnswers()
    {
        using var workspace = new Workspace();
        Assert.Throws<InvalidDataException>(() => new ReleaseSource("http://updates.example/live", workspace.Root));
        Assert.Contains("valid development access code", Assert.Throws<InvalidDataException>(() =>
            new ReleaseSource("https://updates.example/live", workspace.Root, "short")).Message);

        Task<byte[]> Read(string? accessCode, HttpResponseMessage response, string path = "manifest.json") =>
            new ReleaseSource("https://updates.example/live", workspace.Root, accessCode, new Answer(_ => response)).ReadAsync(path, 5, default);
        HttpResponseMessage Status(HttpStatusCode status) => new(status) { Content = new StringContent("") };

        var denied = await Assert.ThrowsAsync<IOException>(() => Read(new string('a', 43), Status(HttpStatusCode.Unauthorized)));
        Assert.Contains("development access code was not accepted", denied.Message);
        await Assert.ThrowsAsync<DownloadAuthorizationException>(() => Read(TicketTests.Token(), Status(HttpStatusCode.Forbidden)));
        Assert.Contains("could not supply", (await Assert.ThrowsAsync<IOException>(() => Read(null, Status(HttpStatusCode.NotFound)))).Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(null, new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("too long") }));
        var undeclared = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("too long") };
        undeclared.Content.Headers.ContentLength = null;
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(null, undeclared));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(null, Status(HttpStatusCode.OK), "../manifest.json"));
    }
}

public class TicketTests
{
    static readonly Deployment Config = new() { Feed = "https://updates.example/live" };
    static string Base64Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static string Token(long? issued = null, long lifetime = 600, string scope = "download", string audience = "updates.example")
    {
        long iat = issued ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Base64Url("""{"alg":"HS256","typ":"JWT"}""") + "." +
               Base64Url($$"""{"iss":"crystalbound-login","aud":"{{audience}}","sub":"42","scope":"{{scope}}","channel":"dev","iat":{{iat}},"exp":{{iat + lifetime}}}""") +
               "." + new string('s', 43);
    }

    [Fact]
    public void FromLogin_AcceptsTicketForThisFeedAndAccount()
    {
        var now = DateTimeOffset.UtcNow;
        string token = Token(now.ToUnixTimeSeconds());

        DownloadTicket ticket = DownloadTicket.FromLogin(token, 42, Config, now);

        Assert.Equal(token, ticket.Token);
        Assert.Equal(now.ToUnixTimeSeconds() + 600, ticket.ExpiresUtc.ToUnixTimeSeconds());
        Assert.True(ticket.IsFresh);
        Assert.True(DownloadTicket.IsFormat(token));
    }

    [Fact]
    public void FromLogin_RefusesOtherExpiredOrOverlongTickets()
    {
        var now = DateTimeOffset.UtcNow;
        long issued = now.ToUnixTimeSeconds();
        void Refused(string token, uint account = 42) => Assert.Equal(
            "The login server did not provide valid update access. Please sign in again or contact the server owner.",
            Assert.Throws<InvalidDataException>(() => DownloadTicket.FromLogin(token, account, Config, now)).Message);

        Refused(Token(issued), account: 7);
        Refused(Token(issued, scope: "play"));
        Refused(Token(issued, audience: "other.example"));
        Refused(Token(issued - 600, lifetime: 600));
        Refused(Token(issued, lifetime: 901));
        Refused("not.a-ticket");
        Assert.False(new DownloadTicket("x", now.AddSeconds(5)).IsFresh);
        Assert.False(DownloadTicket.IsFormat(new string('a', 43)));
    }
}
