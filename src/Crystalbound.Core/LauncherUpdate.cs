/*
 * Stages, applies, confirms and rolls back a replacement of the Crystalbound.exe launcher, using a
 * per-update transaction folder and a pending.json record whose Phase moves from prepared to
 * applying to awaiting-health. StageAsync downloads and verifies the new executable, backs up the
 * current one and writes the record; ApplyAsync swaps the executable in; the new launcher calls
 * MarkHealthyAsync to write healthy.json, after which ConfirmAsync records the installation, or
 * RollbackAsync restores the backup and records a failure. ValidatePending re-checks the record,
 * configuration hash, signed manifest and backup before each later step.
 */
namespace Crystalbound.Core;

/// <summary>
/// Shared JSON settings use web defaults (camelCase names, case-insensitive reads) with indented
/// output; Read turns a null result, such as a literal null document, into InvalidDataException, so
/// callers never receive null.
/// </summary>
public static class Wire {
    public static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
    public static T Read<T>(string data) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(data, Json) ?? throw new InvalidDataException("Empty document.");
    public static string Write<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Json);
}

public sealed class LauncherUpdate {
    Deployment config;
    public LauncherUpdate(string root, Deployment config) {
        this.config = config;
        // Stored as a full path so every later resolve and the drive lookup in StageAsync start
        // from an absolute base.
        Root = Path.GetFullPath(root);
    }
    public string Root { get; }
    public string Target => SafeFiles.Resolve(Root, "Crystalbound.exe");
    public string State(string name) => SafeFiles.Resolve(Root, ".crystalbound/launcher/" + name);
    public string Transaction(string id, string name) {
        // The "N" format accepts only 32 hex digits with no hyphens, so an id read back from
        // pending.json cannot carry separators or ".." into the transaction path.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid launcher transaction.");
        return State("transactions/" + id + "/" + name);
    }
    public static Deployment Configuration(string root) => Wire.Read<Deployment>(File.ReadAllText(SafeFiles.Resolve(root, "crystalbound.json")));
    /// <summary>
    /// A null result means no update is in progress; StageAsync refuses to start while a record
    /// exists.
    /// </summary>
    public LauncherPending? Pending() => !File.Exists(State("pending.json")) ? null : Wire.Read<LauncherPending>(File.ReadAllText(State("pending.json")));
    /// <summary>
    /// The returned stream holds an exclusive handle, and the lock lasts until the caller disposes
    /// it; a second open while it is held fails and is reported as another window still running.
    /// </summary>
    public FileStream Lock(string name) {
        string path = State(name + ".lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Another Crystalbound window or launcher update is still running. Close it, then try again."); }
    }
    public async Task<(SignedEnvelope, LauncherRelease)> ReadAsync(ReleaseSource source, CancellationToken ct) {
        var envelope = Wire.Read<SignedEnvelope>(System.Text.Encoding.UTF8.GetString(await source.ReadAsync("manifest.json", 65_536, ct)));
        // Verification runs with the recovery flag off, the same as in StageAsync and ApplyAsync.
        return (envelope, LauncherRelease.Verify(envelope, config, DateTimeOffset.UtcNow, false));
    }
    public bool Needed(LauncherRelease release, Version current, bool retry = false) {
        string installedPath = State("installed-" + config.Channel + ".json");
        if (File.Exists(installedPath)) {
            var installed = Wire.Read<LauncherInstalled>(File.ReadAllText(installedPath));
            // && binds tighter than ||. Example: if installed is sequence 12 with hash A, a feed
            // at 11 throws, 12 with hash B throws, and 12 with hash A continues to the version
            // check.
            if (release.Sequence < installed.Sequence || release.Sequence == installed.Sequence && release.Executable.Sha256 != installed.Sha256)
                throw new InvalidDataException("The launcher feed is older than the verified installation or reuses a release number.");
        }
        // A release that is not newer returns false before the failure record is consulted.
        if (Version.Parse(release.Version) <= current) return false;
        // The failure record blocks only the same sequence, so a newer release or an explicit
        // retry proceeds.
        if (!retry && File.Exists(State("failed.json")) && Wire.Read<LauncherFailure>(File.ReadAllText(State("failed.json"))).Sequence == release.Sequence)
            throw new IOException("The previous launcher update was restored after a startup problem. You can keep playing; retry from Options when ready.");
        return true;
    }
    public async Task<LauncherPending> StageAsync(
        SignedEnvelope envelope, ReleaseSource source, Version current, Action assertClosed,
        IProgress<UpdateProgress>? progress = null, CancellationToken ct = default) {
        assertClosed();
        if (Pending() is not null) throw new IOException("A launcher update needs recovery before another can begin.");
        var release = LauncherRelease.Verify(envelope, config, DateTimeOffset.UtcNow, false);
        // Passing retry as true lets a retry from Options get past a release recorded in
        // failed.json.
        if (!Needed(release, current, true)) throw new InvalidDataException("This launcher is already current.");
        var drive = new DriveInfo(Path.GetPathRoot(Root)!);
        // Example: a 50 MiB download over a 40 MiB launcher needs 100 + 120 + 100 = 320 MiB free.
        if (drive.AvailableFreeSpace < release.Executable.Size * 2 + new FileInfo(Target).Length * 3 + 100L * 1024 * 1024)
            throw new IOException("More free space is needed to download and back up the launcher.");
        string id = Guid.NewGuid().ToString("N");
        string download = Transaction(id, "new.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(download)!);
        progress?.Report(new UpdateProgress("Downloading Crystalbound " + release.Version + "…", 0, release.Executable.Size));
        long reported = 0;
        // CreateNew throws if the file already exists; each staging uses a fresh id, so the path
        // starts empty.
        await using (var output = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true)) {
            void Bytes(long bytes) {
                // Reports at most once per MiB, plus once at the exact final size, so the bar
                // always reaches 100%.
                if (bytes - reported >= 1024 * 1024 || bytes == release.Executable.Size) {
                    reported = bytes;
                    progress?.Report(new UpdateProgress("Downloading Crystalbound " + release.Version + "…", bytes, release.Executable.Size));
                }
            }
            await source.CopyAsync("objects/" + release.Executable.Sha256, output, release.Executable.Size, ct, Bytes);
            // Flush(true) pushes the bytes to disk before they are hashed and later moved into
            // place.
            output.Flush(true);
        }
        progress?.Report(new UpdateProgress("Verifying the download…", release.Executable.Size, release.Executable.Size));
        if (!await SafeFiles.MatchesAsync(download, release.Executable, ct))
            throw new InvalidDataException("The launcher download failed verification. Your current launcher is unchanged.");
        string original = await SafeFiles.HashAsync(Target, ct);
        await Copy(Target, Transaction(id, "backup.exe"), ct);
        await Copy(Target, Transaction(id, "helper.exe"), ct);
        // Both copies are compared with the hash taken before copying, so a launcher that changed
        // mid-copy is caught here.
        foreach (var backup in new[] { "backup.exe", "helper.exe" })
            if (await SafeFiles.HashAsync(Transaction(id, backup), ct) != original) throw new IOException("The launcher backup could not be verified.");
        // The signed envelope is saved so later steps re-verify from disk rather than trusting
        // memory.
        SafeFiles.AtomicText(Transaction(id, "manifest.json"), Wire.Write(envelope));
        assertClosed();
        ct.ThrowIfCancellationRequested();
        // A second check right before the record is written; if anything earlier failed, no
        // pending.json exists and the staged files are not acted on.
        if (await SafeFiles.HashAsync(Target, ct) != original) throw new IOException("The launcher changed while its update was being prepared.");
        // The configuration hash lets ValidatePending detect a changed crystalbound.json at any
        // later step.
        var pending = new LauncherPending(id, original, await SafeFiles.HashAsync(SafeFiles.Resolve(Root, "crystalbound.json"), ct), "prepared");
        SafeFiles.AtomicText(State("pending.json"), Wire.Write(pending));
        progress?.Report(new UpdateProgress("Update verified. Restarting Crystalbound…", release.Executable.Size, release.Executable.Size));
        return pending;
    }
    public async Task<LauncherRelease> ValidatePending(LauncherPending pending, bool recovery = false) {
        // Called only for its id check, before any other field is used.
        Transaction(pending.Id, "manifest.json");
        if (!SafeFiles.IsHash(pending.OriginalHash) || !SafeFiles.IsHash(pending.ConfigHash) || pending.Phase is not ("prepared" or "applying" or "awaiting-health"))
            throw new InvalidDataException("The launcher recovery record is invalid.");
        if (await SafeFiles.HashAsync(SafeFiles.Resolve(Root, "crystalbound.json"), default) != pending.ConfigHash)
            throw new IOException("Launcher configuration changed during the update. Backups are retained for review.");
        var envelope = Wire.Read<SignedEnvelope>(File.ReadAllText(Transaction(pending.Id, "manifest.json")));
        // ApplyAsync passes recovery as false; MarkHealthyAsync, ConfirmAsync and RollbackAsync
        // pass true.
        var release = LauncherRelease.Verify(envelope, config, DateTimeOffset.UtcNow, recovery);
        if (await SafeFiles.HashAsync(Transaction(pending.Id, "backup.exe"), default) != pending.OriginalHash)
            throw new IOException("Launcher recovery backup failed verification.");
        return release;
    }
    public async Task ApplyAsync(LauncherPending pending, Action assertClosed) {
        var release = await ValidatePending(pending);
        if (!await SafeFiles.MatchesAsync(Transaction(pending.Id, "new.exe"), release.Executable, default))
            throw new InvalidDataException("The staged launcher changed after verification.");
        if (await SafeFiles.HashAsync(Target, default) != pending.OriginalHash)
            throw new IOException("The installed launcher changed externally. Nothing was replaced.");
        assertClosed();
        // Phase becomes applying before the move, so if the process stops mid-move RollbackAsync
        // accepts a missing launcher.
        SafeFiles.AtomicText(State("pending.json"), Wire.Write(pending with { Phase = "applying" }));
        File.Move(Transaction(pending.Id, "new.exe"), Target, true);
        if (!await SafeFiles.MatchesAsync(Target, release.Executable, default)) throw new IOException("The installed launcher failed verification.");
        // From here the update waits for the new launcher to call MarkHealthyAsync.
        SafeFiles.AtomicText(State("pending.json"), Wire.Write(pending with { Phase = "awaiting-health" }));
    }
    public async Task MarkHealthyAsync(string id) {
        var pending = Pending() ?? throw new IOException("The launcher update record is missing.");
        // Only the same id in the awaiting-health phase qualifies; any other record is rejected.
        if (pending.Id != id || pending.Phase != "awaiting-health") throw new IOException("The launcher startup check does not match this update.");
        var release = await ValidatePending(pending, true);
        if (!await SafeFiles.MatchesAsync(Target, release.Executable, default)) throw new IOException("The new launcher failed its startup verification.");
        // The health proof goes into the transaction folder; pending.json itself is left for
        // ConfirmAsync.
        SafeFiles.AtomicText(Transaction(id, "healthy.json"), Wire.Write(new LauncherInstalled(release.Sequence, release.Version, release.Executable.Sha256)));
    }
    public async Task ConfirmAsync(LauncherPending pending) {
        var release = await ValidatePending(pending, true);
        var health = Wire.Read<LauncherInstalled>(File.ReadAllText(Transaction(pending.Id, "healthy.json")));
        // Confirmation requires both the recorded health values and a launcher that still matches
        // the release.
        if (health != new LauncherInstalled(release.Sequence, release.Version, release.Executable.Sha256) || !await SafeFiles.MatchesAsync(Target, release.Executable, default))
            throw new IOException("The new launcher did not complete its startup check.");
        // This record becomes the floor for Needed's sequence check on later feeds.
        SafeFiles.AtomicText(State("installed-" + config.Channel + ".json"), Wire.Write(health));
        SafeFiles.AtomicText(Transaction(pending.Id, "completed.json"), Wire.Write(health));
        // pending.json is deleted only after both records are written, so a stop before this point
        // leaves the update recoverable.
        File.Delete(State("pending.json"));
        if (File.Exists(State("failed.json"))) File.Delete(State("failed.json"));
    }
    public async Task RollbackAsync(LauncherPending pending, string reason) {
        var current = Pending();
        // When the ids match, the on-disk record wins, so its latest phase (for example applying)
        // governs recovery rather than a stale prepared copy.
        if (current?.Id == pending.Id) pending = current;
        var release = await ValidatePending(pending, true);
        string? actual = File.Exists(Target) ? await SafeFiles.HashAsync(Target, default) : null;
        if (actual != pending.OriginalHash) {
            // Restoring proceeds only when the launcher is the new release, or is missing while
            // the phase is applying or awaiting-health; any other hash stops recovery.
            if (actual != release.Executable.Sha256 && !(actual is null && pending.Phase is "applying" or "awaiting-health"))
                throw new IOException("Recovery found an externally changed launcher. Backups are preserved; nothing was overwritten.");
            // Restoring through a copy keeps backup.exe intact in case the move fails.
            string restore = Transaction(pending.Id, "restore.exe");
            await Copy(Transaction(pending.Id, "backup.exe"), restore, default);
            if (await SafeFiles.HashAsync(restore, default) != pending.OriginalHash) throw new IOException("The recovery copy failed verification.");
            File.Move(restore, Target, true);
        }
        // The failure record makes Needed refuse this sequence until a retry is requested.
        SafeFiles.AtomicText(State("failed.json"), Wire.Write(new LauncherFailure(release.Sequence, reason)));
        File.Delete(State("pending.json"));
    }
    /// <summary>
    /// FileMode.Create overwrites an existing destination, and Flush(true) writes the copy to disk
    /// before it is hashed.
    /// </summary>
    static async Task Copy(string from, string to, CancellationToken ct = default) {
        await using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        await using var output = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
        await input.CopyToAsync(output, ct);
        output.Flush(true);
    }
}
