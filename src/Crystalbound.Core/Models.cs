/*
 * Plain records hold deployment settings, a release manifest with its baseline and file lists, a
 * signed payload, and the results of comparing release files. ScanResult joins baseline problems
 * with per-file checks to decide whether a release is ready and how many bytes still need
 * downloading.
 */
namespace Crystalbound.Core;

public sealed record Deployment
{
    public string Name { get; init; } = "Crystalbound";
    public string Channel { get; init; } = "dev";
    public string Feed { get; init; } = "release";
    public string NewsUrl { get; init; } = "";
    public string LauncherFeed { get; init; } = "";
    public bool RequireUpdateAccessCode { get; init; }
    public bool AccountUpdates { get; init; }
    public string PublicKey { get; init; } = "";
    public string ServerHost { get; init; } = "";
    public string LoginCertificateSha256 { get; init; } = "";
    public int AuthPort { get; init; } = 54231;
    public int DataPort { get; init; } = 54230;
    public int ViewPort { get; init; } = 54001;
    public int ProfilePort { get; init; } = 51220;
    public int Language { get; init; } = 1;
}

public sealed record ReleaseManifest
{
    public int Schema { get; init; } = 1;
    public string Channel { get; init; } = "dev";
    public long Sequence { get; init; }
    public string Release { get; init; } = "";
    public string MinimumLauncher { get; init; } = "0.1.0";
    public DateTimeOffset ExpiresUtc { get; init; }
    public List<ReleaseFile> Baseline { get; init; } = [];
    public List<ReleaseFile> Files { get; init; } = [];
}

public sealed record ReleaseFile(string Path, long Size, string Sha256);

public sealed record SignedEnvelope(string Payload, string Signature);

public sealed record FileCheck(ReleaseFile File, bool Matches);

public sealed record ScanResult(string Release, List<string> BaselineProblems, List<FileCheck> Files)
{
    /// <summary>
    /// Ready needs no baseline problems and every file matching; an empty Files list counts as all
    /// matching.
    /// </summary>
    public bool Ready => BaselineProblems.Count == 0 && Files.All(x => x.Matches);
    /// <summary>
    /// Only mismatched files count toward the total; for example, mismatches of 100 and 250 bytes
    /// give 350.
    /// </summary>
    public long DownloadBytes => Files.Where(x => !x.Matches).Sum(x => x.File.Size);
}
