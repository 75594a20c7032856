/*
 * Fetches release files either from a local folder or from an HTTPS update server, and verifies
 * the signed release manifest before any of its file list is used. The constructor chooses one
 * mode, and every read then goes through CopyAsync, which validates the relative path and size cap
 * and streams through CopyLimited. ManifestAsync reads the signed envelope and passes it to
 * Verify, which checks the RSA-PSS signature before it parses the payload and then enforces the
 * channel, expiry, launcher version, counts and per-file path, hash and size rules.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Crystalbound.Core;

public sealed class ReleaseSource : IDisposable
{
    /// <summary>
    /// Exactly one of local and remote is set by the constructor, and CopyAsync branches on whether
    /// local is null.
    /// </summary>
    readonly string? local;
    readonly Uri? remote;
    readonly HttpClient http;
    /// <summary>
    /// True when the bearer value has the DownloadTicket format, so a 401 or 403 response is
    /// reported as a DownloadAuthorizationException instead of a rejected access code.
    /// </summary>
    readonly bool accountTicket;

    /// <summary>
    /// Accepts exactly 43 characters from the URL-safe base64 alphabet, with nothing before or
    /// after.
    /// </summary>
    public static bool IsAccessCode(string value) => Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z");

    /// <summary>
    /// With redirects disabled, a redirect response is not OK, so CopyAsync reports that the server
    /// could not supply the file.
    /// </summary>
    public ReleaseSource(string source, string appDirectory, string? accessCode = null) : this(source, appDirectory, accessCode, new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal ReleaseSource(string source, string appDirectory, string? accessCode, HttpMessageHandler handler)
    {
        http = new(handler) { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Crystalbound/" + LauncherVersion.Current);
        http.DefaultRequestHeaders.Add("X-Crystalbound-Version", LauncherVersion.Current.ToString());
        // Any absolute non-file URI must be remote, while file URIs and plain paths are resolved
        // against appDirectory as a local folder.
        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? url) && url.Scheme != Uri.UriSchemeFile)
        {
            if (url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query) || !string.IsNullOrEmpty(url.Fragment)) throw new InvalidDataException("An update server must use HTTPS.");
            remote = new(url.AbsoluteUri.TrimEnd('/') + "/");
            if (!string.IsNullOrEmpty(accessCode))
            {
                accountTicket = DownloadTicket.IsFormat(accessCode);
                if (!IsAccessCode(accessCode) && !accountTicket) throw new InvalidDataException("Enter a valid development access code in Options.");
                http.DefaultRequestHeaders.Authorization = new("Bearer", accessCode);
            }
        }
        else local = Path.GetFullPath(source, appDirectory);
    }

    public async Task<byte[]> ReadAsync(string relative, long maximum, CancellationToken ct)
    {
        using var memory = new MemoryStream();
        await CopyAsync(relative, memory, maximum, ct);
        return memory.ToArray();
    }

    public async Task CopyAsync(string relative, Stream target, long maximum, CancellationToken ct, Action<long>? progress = null)
    {
        // The resolved path is discarded, and the call only applies the shared path-shape rules to
        // relative before it is used as a file path or URL.
        SafeFiles.Resolve(Path.GetTempPath(), relative);
        if (relative.Contains('?') || relative.Contains('#')) throw new InvalidDataException("Invalid update path.");
        // The cap is 0 to 2048 MiB, which is 2 GiB.
        if (maximum is < 0 or > 2048L * 1048576) throw new InvalidDataException("Invalid download size.");
        if (local is not null)
        {
            await using var input = File.OpenRead(SafeFiles.Resolve(local, relative));
            await CopyLimited(input, target, maximum, ct, progress);
            return;
        }
        // Headers are read first so the body can be streamed, and the Content-Length check below
        // can reject an oversized file before any body bytes are read.
        using var response = await http.GetAsync(new Uri(remote!, relative), HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw accountTicket ? new DownloadAuthorizationException() : new IOException("The development access code was not accepted. Check it in Options.");
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("The update server could not supply a required file.");
        if (response.Content.Headers.ContentLength is { } length && length > maximum) throw new InvalidDataException("Download exceeded its declared size.");
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // CopyLimited still enforces the cap because Content-Length may be missing.
        await CopyLimited(source, target, maximum, ct, progress);
    }

    static async Task CopyLimited(Stream source, Stream target, long maximum, CancellationToken ct, Action<long>? progress)
    {
        // Progress receives the running byte total. When the cap is exceeded, chunks already
        // written stay in target.
        var buffer = new byte[128 * 1024]; long read = 0;
        while (true)
        {
            int length = await source.ReadAsync(buffer, ct); if (length == 0) break;
            read += length; if (read > maximum) throw new InvalidDataException("Download exceeded its declared size.");
            await target.WriteAsync(buffer.AsMemory(0, length), ct); progress?.Invoke(read);
        }
    }

    public async Task<ReleaseManifest> ManifestAsync(Deployment config, CancellationToken ct)
    {
        // The envelope is capped at 16 MiB, and Verify separately caps the decoded payload at 8
        // MiB.
        var envelope = Wire.Read<SignedEnvelope>(System.Text.Encoding.UTF8.GetString(await ReadAsync("manifest.json", 16 * 1048576, ct)));
        return Verify(envelope, config.PublicKey, config.Channel, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The signature is checked over the raw payload bytes before they are parsed as JSON, so an
    /// unsigned document never reaches Wire.Read.
    /// </summary>
    public static ReleaseManifest Verify(SignedEnvelope envelope, string publicKey, string channel, DateTimeOffset now)
    {
        if (publicKey.Length == 0) throw new InvalidDataException("This launcher has not been configured with a release signing key.");
        var payload = Convert.FromBase64String(envelope.Payload);
        if (payload.Length > 8 * 1048576) throw new InvalidDataException("Release manifest is too large.");
        using var key = RSA.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("The release signature is invalid. No files were changed.");
        var document = Wire.Read<ReleaseManifest>(System.Text.Encoding.UTF8.GetString(payload));
        // A manifest is rejected when its expiry is equal to or earlier than now.
        if (document.Schema != 1 || document.Channel != channel || document.Sequence < 1 || document.Release.Length is < 1 or > 80 || document.ExpiresUtc <= now)
            throw new InvalidDataException("This release is expired or belongs to a different update channel.");
        if (!Version.TryParse(document.MinimumLauncher, out var launcher) || launcher > LauncherVersion.Current)
            throw new InvalidDataException("This release requires a newer Crystalbound launcher.");
        if (document.Files.Count is < 1 or > 100000 || document.Baseline.Count is < 1 or > 100)
            throw new InvalidDataException("The release is missing its file list or base-game checks.");
        // Paths must be unique ignoring case across baseline and files together. Each size must be
        // between 1 byte and 1 GiB, and each hash must be 64 hex characters.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.Baseline.Concat(document.Files))
        {
            SafeFiles.Resolve(Path.GetTempPath(), item.Path);
            if (!paths.Add(item.Path) || !SafeFiles.IsHash(item.Sha256) || item.Size is < 1 or > 1024L * 1048576)
                throw new InvalidDataException("The release contains invalid or duplicate files.");
        }
        // Only Files must lie in managed areas. Baseline entries may name any path that passes
        // Resolve.
        if (document.Files.Any(x => !SafeFiles.IsManaged(x.Path)))
            throw new InvalidDataException("This release includes files outside the managed client areas.");
        return document;
    }

    public void Dispose() => http.Dispose();
}

public sealed class DownloadAuthorizationException() : IOException(
    "Your download access expired or was not accepted. Sign in again to continue.");
