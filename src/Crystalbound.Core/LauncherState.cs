/*
 * Records for launcher update state: a pending update with its phase, the installed release, and a
 * failure.
 */
namespace Crystalbound.Core;

public sealed record LauncherPending(
    string Id,
    string OriginalHash,
    string ConfigHash,
    string Phase = "prepared");

public sealed record LauncherInstalled(
    long Sequence,
    string Version,
    string Sha256);

public sealed record LauncherFailure(long Sequence, string Message);
