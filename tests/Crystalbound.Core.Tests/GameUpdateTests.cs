namespace Crystalbound.Core.Tests;

public class GameUpdateTests
{
    /// <summary>
    /// The source is the workspace's local "feed" folder. With no callback, the game-closed check
    /// does nothing.
    /// </summary>
    static async Task Install(Workspace workspace, ReleaseManifest manifest, Action? assertGameClosed = null, IProgress<UpdateProgress>? progress = null)
    {
        using var source = new ReleaseSource("feed", workspace.Root);
        await new Updater(workspace.Root, "dev").InstallAsync(manifest, source, assertGameClosed ?? (() => { }), progress);
    }

    [Fact]
    public async Task ScanAsync_ReportsBaselineAndFilesToDownload()
    {
        using var workspace = new Workspace();
        workspace.Write("ROM/1/5.DAT", "current");
        // Entry does not publish, and 6.DAT is absent, so only "new table" is to download: 9
        // bytes.
        var manifest = Workspace.Manifest(1, Workspace.Entry("ROM/1/5.DAT", "current"), Workspace.Entry("ROM/1/6.DAT", "new table"));
        var updater = new Updater(workspace.Root, "dev");

        ScanResult scan = await updater.ScanAsync(manifest);

        Assert.Empty(scan.BaselineProblems);
        Assert.Equal([true, false], scan.Files.Select(x => x.Matches));
        Assert.Equal((false, 9L), (scan.Ready, scan.DownloadBytes));
        // Once the baseline file changes, its path appears in BaselineProblems.
        workspace.Write(Workspace.Baseline.Path, "other base");
        Assert.Equal([Workspace.Baseline.Path], (await updater.ScanAsync(manifest)).BaselineProblems);
    }

    [Fact]
    public async Task ScanAsync_RefusesOtherChannelAndOlderRelease()
    {
        using var workspace = new Workspace();
        // Sequence 2 is installed first, so sequence 1 must be refused as older on the same
        // channel and as foreign on "live".
        await Install(workspace, Workspace.Manifest(2, workspace.Publish("ROM/1/5.DAT", "table")));
        var older = Workspace.Manifest(1, Workspace.Entry("ROM/1/5.DAT", "table"));

        Assert.Contains("channel does not match", (await Assert.ThrowsAsync<InvalidDataException>(() => new Updater(workspace.Root, "live").ScanAsync(older))).Message);
        Assert.Contains("older than the installed release", (await Assert.ThrowsAsync<InvalidDataException>(() => new Updater(workspace.Root, "dev").ScanAsync(older))).Message);
    }

    [Fact]
    public async Task InstallAsync_PatchesVerifiesAndRecordsRelease()
    {
        using var workspace = new Workspace();
        workspace.Write("ROM/1/5.DAT", "original");
        var manifest = Workspace.Manifest(1, workspace.Publish("ROM/1/5.DAT", "patched"), workspace.Publish("ROM/1/6.DAT", "added"));
        var progress = new Recorder();

        await Install(workspace, manifest, progress: progress);

        Assert.Equal(("patched", "added"), (workspace.Read("ROM/1/5.DAT"), workspace.Read("ROM/1/6.DAT")));
        Assert.True((await new Updater(workspace.Root, "dev").ScanAsync(manifest)).Ready);
        // 12 bytes is "patched" (7) plus "added" (5).
        Assert.Equal(new UpdateProgress("Client is ready", 12, 12), progress.Reports[^1]);
        Assert.Contains("\"release\": \"Release 1\"", workspace.Read(".crystalbound/installed-dev.json"));
        // A successful install leaves no pending journal behind.
        Assert.False(File.Exists(workspace.Path(".crystalbound/pending.json")));
    }

    [Fact]
    public async Task InstallAsync_RefusesWrongBaseAndCorruptDownloadWithoutChangingFiles()
    {
        using var workspace = new Workspace();
        workspace.Write("ROM/1/5.DAT", "original");
        var manifest = Workspace.Manifest(1, workspace.Publish("ROM/1/5.DAT", "patched"), workspace.Publish("ROM/1/6.DAT", "added"));
        // A wrong baseline is refused before anything is downloaded.
        workspace.Write(Workspace.Baseline.Path, "other base");

        Assert.Contains("base game does not match", (await Assert.ThrowsAsync<InvalidDataException>(() => Install(workspace, manifest))).Message);

        workspace.Write(Workspace.Baseline.Path, "base game");
        // Only the second object is corrupted. The whole install is refused, and the first file
        // stays "original".
        workspace.Write("feed/objects/" + manifest.Files[1].Sha256, "wrong");
        Assert.Contains("No game files were changed", (await Assert.ThrowsAsync<InvalidDataException>(() => Install(workspace, manifest))).Message);
        Assert.Equal("original", workspace.Read("ROM/1/5.DAT"));
        Assert.False(File.Exists(workspace.Path("ROM/1/6.DAT")));
    }

    /// <summary>
    /// Uppercasing the hashes checks that matching ignores hash case.
    /// </summary>
    static ReleaseManifest UpperCase(ReleaseManifest manifest) =>
        manifest with { Files = [.. manifest.Files.Select(x => x with { Sha256 = x.Sha256.ToUpperInvariant() })] };

    [Fact]
    public async Task InstallAsync_RecoversInterruptedUpdateWithUpperCaseHashes()
    {
        using var workspace = new Workspace();
        workspace.Write("ROM/1/5.DAT", "original");
        var manifest = UpperCase(Workspace.Manifest(1, workspace.Publish("ROM/1/5.DAT", "patched"), workspace.Publish("ROM/1/6.DAT", "added"), workspace.Publish("ROM/1/7.DAT", "third")));
        int checks = 0;

        await Assert.ThrowsAsync<TimeoutException>(() => Install(workspace, manifest, () =>
        {
            // The fifth check aborts mid-install. The test expects the files rolled back, no
            // journal left, and a later run completing.
            if (++checks == 5) throw new TimeoutException("The game was started.");
        }));

        Assert.Equal("original", workspace.Read("ROM/1/5.DAT"));
        Assert.False(File.Exists(workspace.Path("ROM/1/6.DAT")));
        Assert.False(File.Exists(workspace.Path(".crystalbound/pending.json")));
        await Install(workspace, manifest);
        Assert.Equal("third", workspace.Read("ROM/1/7.DAT"));
    }

    [Fact]
    public async Task RecoverAsync_RefusesExternallyChangedFileAndKeepsJournal()
    {
        using var workspace = new Workspace();
        workspace.Write("ROM/1/5.DAT", "original");
        var manifest = Workspace.Manifest(1, workspace.Publish("ROM/1/5.DAT", "patched"), workspace.Publish("ROM/1/6.DAT", "added"));
        int checks = 0;
        var updater = new Updater(workspace.Root, "dev");

        await Assert.ThrowsAsync<IOException>(() => Install(workspace, manifest, () =>
        {
            // From the fourth check on, another writer changes 5.DAT before the abort. The install
            // then surfaces an IOException, not the TimeoutException.
            if (++checks < 4) return;
            workspace.Write("ROM/1/5.DAT", "another patcher");
            throw new TimeoutException("The game was started.");
        }));
        var refused = await Assert.ThrowsAsync<IOException>(() => updater.RecoverAsync());

        Assert.Equal("Recovery found an externally changed file: ROM/1/5.DAT. Backups have been preserved for manual review.", refused.Message);
        Assert.Equal("another patcher", workspace.Read("ROM/1/5.DAT"));
        Assert.True(File.Exists(workspace.Path(".crystalbound/pending.json")));
        // Backups remain under transactions, so the original content is still present for review.
        Assert.Contains("original", Directory.GetFiles(workspace.Path(".crystalbound/transactions"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    [Fact]
    public void Lock_RefusesSecondLauncher()
    {
        using var workspace = new Workspace();
        var updater = new Updater(workspace.Root, "dev");
        var launcher = new LauncherUpdate(workspace.Root, new Deployment());

        using (updater.Lock())
            Assert.Equal("Another Crystalbound launcher is checking or updating this installation.", Assert.Throws<IOException>(() => updater.Lock()).Message);
        using (launcher.Lock("window"))
            Assert.Equal("Another Crystalbound window or launcher update is still running. Close it, then try again.", Assert.Throws<IOException>(() => launcher.Lock("window")).Message);
        // Once released, the lock can be taken again.
        updater.Lock().Dispose();
    }
}
