/*
 * Defines a launcher release document and its verifier. Verify caps the payload size, checks an
 * RSA-PSS SHA-256 signature against the deployment's public key, and only then parses the JSON and
 * compares every field with fixed or configured expected values.
 */
using System.Security.Cryptography;
using System.Text;

namespace Crystalbound.Core;

public sealed record LauncherRelease
{
    public string Purpose { get; init; } = "crystalbound-launcher-v1";
    public int Schema { get; init; } = 1;
    public string Channel { get; init; } = "dev";
    public string Platform { get; init; } = "win-x64";
    public int MinimumUpdater { get; init; } = 1;
    public long Sequence { get; init; }
    public string Version { get; init; } = "";
    public DateTimeOffset ExpiresUtc { get; init; }
    public ReleaseFile Executable { get; init; } = new("Crystalbound.exe", 0, "");
    /// <summary>
    /// The recovery flag skips only the expiry check.
    /// </summary>
    public static LauncherRelease Verify(SignedEnvelope envelope, Deployment config, DateTimeOffset now, bool recovery = false)
    {
        byte[] bytes = Convert.FromBase64String(envelope.Payload);
        // The size cap runs before any key import or signature work.
        if (bytes.Length > 32 * 1024) throw new InvalidDataException("The launcher release document is too large.");
        using RSA key = RSA.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(config.PublicKey), out _);
        if (!key.VerifyData(bytes, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("The launcher update signature is invalid. Your current launcher is unchanged.");
        // Parsing happens only after the signature matches, so unsigned text is never
        // deserialized.
        LauncherRelease release = Wire.Read<LauncherRelease>(Encoding.UTF8.GetString(bytes));
        bool invalid = release.Purpose != "crystalbound-launcher-v1" || release.Schema != 1 || release.Channel != config.Channel || release.Platform != "win-x64" || release.MinimumUpdater != 1 || release.Sequence < 1 || !System.Version.TryParse(release.Version, out Version? parsed) || parsed.Build < 0 || parsed.Revision >= 0 || (!recovery && release.ExpiresUtc <= now) || release.Executable is null || release.Executable.Path != "Crystalbound.exe" || !SafeFiles.IsHash(release.Executable.Sha256) || release.Executable.Sha256 != release.Executable.Sha256.ToLowerInvariant() || release.Executable.Size is < 1 or > 300L * 1024 * 1024;
        if (invalid) throw new InvalidDataException("The launcher update is expired, incompatible, or outside its allowed files.");
        return release;
    }
}
