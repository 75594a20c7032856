/*
 * Installs a release manifest's files into a game directory as a journaled transaction.
 * InstallAsync takes an exclusive lock file and rolls back any leftover pending journal through
 * RecoverAsync. It then scans the installation and downloads each mismatched file into a stage
 * area under .crystalbound, verifying and backing up each file it will replace. Only after every
 * file is staged does it write pending.json and move the staged files into place. A final scan
 * then decides between marking the journal committed and recording the installed sequence, or
 * rolling back; RecoverAsync reads the same journal to finish a committed install or undo an
 * uncommitted one.
 */
namespace Crystalbound.Core;

public sealed class Updater
{
    private readonly string root;
    private readonly string channel;
    /// <summary>
    /// Maps a name to a path under the installation's .crystalbound directory through
    /// SafeFiles.Resolve; the lock, journal, installed record, stage and backup files all go
    /// through here.
    /// </summary>
    private string State(string name) => SafeFiles.Resolve(root, ".crystalbound/" + name);

    public Updater(string root, string channel)
    {
        this.root = root;
        this.channel = channel;
    }

    /// <summary>
    /// The lock is held for as long as the returned stream stays open, and InstallAsync keeps it
    /// for its whole run including recovery. With FileShare.None, a second open of the same file
    /// fails with IOException, which is rethrown with a user-facing message.
    /// </summary>
    public FileStream Lock()
    {
        var path = State("update.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            return new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            throw new IOException(
                "Another Crystalbound launcher is checking or updating this installation.");
        }
    }

    /// <summary>
    /// Baseline items only yield a list of failing paths, while every item in Files yields a
    /// FileCheck carrying whether it already matches, so InstallAsync can pick out just the files
    /// to download.
    /// </summary>
    public async Task<ScanResult> ScanAsync(ReleaseManifest manifest, CancellationToken ct = default)
    {
        ValidateSequence(manifest);
        var problems = new List<string>();
        var files = new List<FileCheck>();
        foreach (var item in manifest.Baseline)
        {
            if (!await SafeFiles.MatchesAsync(SafeFiles.Resolve(root, item.Path), item, ct))
            {
                problems.Add(item.Path);
            }
        }
        foreach (var item in manifest.Files)
        {
            var matches = await SafeFiles.MatchesAsync(SafeFiles.Resolve(root, item.Path), item, ct);
            files.Add(new FileCheck(item, matches));
        }
        return new ScanResult(manifest.Release, problems, files);
    }

    private void ValidateSequence(ReleaseManifest manifest)
    {
        if (manifest.Channel != channel)
        {
            throw new InvalidDataException(
                "The selected update channel does not match this release.");
        }
        // Equal sequences pass, so reinstalling or repairing the installed release is allowed;
        // only a strictly older one is refused. For example, installed 12 with manifest 11 throws,
        // while manifest 12 does not; with no installed file for the channel, any sequence passes.
        var state = State("installed-" + channel + ".json");
        if (File.Exists(state)
            && Wire.Read<Installed>(File.ReadAllText(state)).Sequence > manifest.Sequence)
        {
            throw new InvalidDataException(
                "This release is older than the installed release. " +
                "Ask the server owner for the current package.");
        }
    }

    public async Task InstallAsync(
        ReleaseManifest manifest,
        ReleaseSource source,
        Action assertGameClosed,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Checked again before committing and before each move, since the game could be started
        // while files download.
        assertGameClosed();
        using var guard = Lock();
        // Recovery runs under the lock before scanning, so leftovers from an interrupted install
        // are rolled back or finished first and do not skew the scan.
        await RecoverAsync(ct);
        var scan = await ScanAsync(manifest, ct);
        if (scan.BaselineProblems.Count > 0)
        {
            throw new InvalidDataException(
                "The installed base game does not match this release: " +
                string.Join(", ", scan.BaselineProblems) +
                ". Complete the official FFXI installation/update, then check again.");
        }
        // Empty when every file already matches, in which case nothing is downloaded or journaled.
        var work = scan.Files.Where(x => !x.Matches).Select(x => x.File).ToList();
        if (work.Count == 0)
        {
            return;
        }

        long total = work.Sum(x => x.Size);
        long done = 0;
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        long originals = work.Sum(x =>
        {
            var path = SafeFiles.Resolve(root, x.Path);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        });
        // Requires twice the download size, plus the size of each existing file to be replaced,
        // plus 100 MiB; for example, 300 MB to download over 200 MB of existing files needs
        // 300×2+200+100 = 900 MB free.
        if (drive.AvailableFreeSpace < total * 2 + originals + 100 * 1024 * 1024)
        {
            throw new IOException(
                "There is not enough free disk space to stage and back up this update.");
        }

        // A fresh directory per attempt keeps stage and backup files apart from earlier
        // transactions, and entries.Count numbers them so each entry's stage/N and backup/N share
        // its index in the journal.
        var transaction = "transactions/" + Guid.NewGuid().ToString("N");
        var entries = new List<Entry>();
        foreach (var item in work)
        {
            ct.ThrowIfCancellationRequested();
            var stage = transaction + "/stage/" + entries.Count;
            var backup = transaction + "/backup/" + entries.Count;
            var stagePath = State(stage);
            Directory.CreateDirectory(Path.GetDirectoryName(stagePath)!);
            progress?.Report(new UpdateProgress(
                "Downloading " + item.Path,
                done,
                total));
            await using (var output = new FileStream(
                stagePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                true))
            {
                // Objects are fetched by lowercase SHA-256 with the expected size, then flushed to
                // disk before being hashed back against the manifest entry.
                await source.CopyAsync(
                    "objects/" + item.Sha256.ToLowerInvariant(),
                    output,
                    item.Size,
                    ct);
                output.Flush(flushToDisk: true);
            }
            if (!await SafeFiles.MatchesAsync(stagePath, item, ct))
            {
                throw new InvalidDataException(
                    "A downloaded file failed verification. No game files were changed.");
            }

            var target = SafeFiles.Resolve(root, item.Path);
            // Stays null for files that do not exist yet; such entries get no backup file, and
            // recovery undoes them by deletion.
            string? original = null;
            if (File.Exists(target))
            {
                // The backup is hashed after a durable copy and compared with the target's hash,
                // so recovery can later rely on the backup matching OriginalHash.
                original = await SafeFiles.HashAsync(target, ct);
                var backupPath = State(backup);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                await CopyDurable(target, backupPath, ct);
                if (!string.Equals(original, await SafeFiles.HashAsync(backupPath, ct),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Could not verify the backup.");
                }
            }
            entries.Add(new Entry(item, original, backup, stage));
            done += item.Size;
        }

        // Everything above runs before pending.json exists, so a failure there leaves game files
        // untouched and does not reach the catch below.
        assertGameClosed();
        ct.ThrowIfCancellationRequested();
        var journal = new Journal(manifest.Sequence, manifest.Release, entries);
        // Written atomically before the first move, so an interruption at any later point leaves a
        // journal for RecoverAsync to undo.
        SafeFiles.AtomicText(State("pending.json"), Wire.Write(journal));
        try
        {
            foreach (var entry in entries)
            {
                assertGameClosed();
                var target = SafeFiles.Resolve(root, entry.File.Path);
                // Detects a target modified since staging: a file that was absent must still be
                // absent, and one that existed must still hash to its recorded original.
                var changed = entry.OriginalHash is null
                    ? File.Exists(target)
                    : !File.Exists(target) ||
                          await SafeFiles.HashAsync(target) != entry.OriginalHash;
                if (changed)
                {
                    throw new IOException(
                        "A game file changed during the update. " +
                        "Please close other patchers and try again.");
                }
                progress?.Report(new UpdateProgress(
                    "Installing " + entry.File.Path,
                    done,
                    total));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each staged file is moved over its target with overwrite, consuming the stage
                // file.
                File.Move(State(entry.Stage), target, overwrite: true);
            }
            var final = await ScanAsync(manifest);
            if (!final.Ready)
            {
                throw new IOException("The final installation verification failed.");
            }
            // Committed is recorded before the installed record is written. If the process stops
            // between the two, RecoverAsync sees a committed journal and records the install
            // instead of rolling it back.
            SafeFiles.AtomicText(State("pending.json"), Wire.Write(journal with { Committed = true }));
            SaveInstalled(journal);
            File.Delete(State("pending.json"));
        }
        catch
        {
            // Recovery uses CancellationToken.None so a cancelled install is still fully rolled
            // back; the original exception is then rethrown.
            await RecoverAsync(CancellationToken.None);
            throw;
        }
        progress?.Report(new UpdateProgress("Client is ready", total, total));
    }

    private void SaveInstalled(Journal journal) => SafeFiles.AtomicText(
        State("installed-" + channel + ".json"),
        Wire.Write(new Installed(journal.Sequence, journal.Release)));

    /// <summary>
    /// Rolls interrupted uncommitted states backward; never deletes state when the
    /// destination was changed by somebody else after interruption.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct = default)
    {
        var path = State("pending.json");
        if (!File.Exists(path))
        {
            return;
        }
        var journal = Wire.Read<Journal>(await File.ReadAllTextAsync(path, ct));
        if (journal.Committed)
        {
            SaveInstalled(journal);
            File.Delete(path);
            return;
        }
        // Entries are undone in reverse of install order, and because journal paths come from
        // disk, each must pass IsManaged before it is resolved.
        foreach (var entry in journal.Entries.AsEnumerable().Reverse())
        {
            if (!SafeFiles.IsManaged(entry.File.Path))
            {
                throw new InvalidDataException("The recovery journal contains an unmanaged path.");
            }
            var target = SafeFiles.Resolve(root, entry.File.Path);
            var current = File.Exists(target) ? await SafeFiles.HashAsync(target, ct) : null;
            // A target already at its original hash needs nothing: it was never moved, was already
            // restored, or is absent where the original was absent (both null).
            if (current == entry.OriginalHash)
            {
                continue;
            }
            // Only a file holding exactly the new release content is undone; anything else aborts
            // with pending.json kept, so the next run retries the recovery.
            if (!string.Equals(current, entry.File.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "Recovery found an externally changed file: " + entry.File.Path +
                    ". Backups have been preserved for manual review.");
            }
            if (entry.OriginalHash is null)
            {
                File.Delete(target);
            }
            else
            {
                var backup = State(entry.Backup);
                if (!File.Exists(backup) ||
                    await SafeFiles.HashAsync(backup, ct) != entry.OriginalHash)
                {
                    throw new IOException(
                        "Recovery backup failed verification. No further files were changed.");
                }
                // The backup is copied to a temporary file that is then moved over the target, so
                // the backup survives and the target is replaced by one rename.
                var temporary = State(entry.Stage + "-restore");
                await CopyDurable(backup, temporary, ct);
                File.Move(temporary, target, overwrite: true);
            }
        }
        // Reached only after every entry is back at its original state.
        File.Delete(path);
    }

    /// <summary>
    /// Copies with FileMode.Create, replacing any existing destination, and forces the data to disk
    /// before returning so callers can hash or rename it afterwards.
    /// </summary>
    private static async Task CopyDurable(string from, string to, CancellationToken ct)
    {
        await using var input = new FileStream(
            from,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            true);
        await using var output = new FileStream(
            to,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            true);
        await input.CopyToAsync(output, ct);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Stage and Backup are relative to .crystalbound, and Backup is recorded even when no backup
    /// file was written because the target did not exist.
    /// </summary>
    private sealed record Entry(
        ReleaseFile File,
        string? OriginalHash,
        string Backup,
        string Stage);
    private sealed record Journal(
        long Sequence,
        string Release,
        List<Entry> Entries,
        bool Committed = false);
    private sealed record Installed(long Sequence, string Release);
}
