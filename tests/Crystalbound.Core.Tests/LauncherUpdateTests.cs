namespace Crystalbound.Core.Tests;

public sealed class LauncherUpdateTests : IDisposable
{
    readonly Workspace workspace = new();
    readonly LauncherUpdate launcher;
    readonly ReleaseSource source;
    /// <summary>
    /// This matches the "launcher 1.0.0" text written to the executable.
    /// </summary>
    static readonly Version Current = new(1, 0, 0);

    public LauncherUpdateTests()
    {
        workspace.Write("Crystalbound.exe", "launcher 1.0.0");
        // The only config is a local launcher feed named "feed" and the workspace key.
        workspace.Write("crystalbound.json", Wire.Write(new Deployment { PublicKey = workspace.PublicKey, LauncherFeed = "feed" }));
        Deployment config = LauncherUpdate.Configuration(workspace.Root);
        launcher = new LauncherUpdate(workspace.Root, config);
        source = new ReleaseSource(config.LauncherFeed, workspace.Root);
    }

    public void Dispose()
    {
        source.Dispose();
        workspace.Dispose();
    }

    /// <summary>
    /// Each call signs and writes the feed's manifest, replacing whichever release the feed offered
    /// before.
    /// </summary>
    SignedEnvelope Release(long sequence, string version, string? executable = null) => workspace.Release(new LauncherRelease
    {
        Sequence = sequence,
        Version = version,
        ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1),
        Executable = workspace.Publish("Crystalbound.exe", executable ?? "launcher " + version),
    });

    /// <summary>
    /// This stops after apply, leaving the phase "awaiting-health".
    /// </summary>
    async Task<LauncherPending> Applied(SignedEnvelope envelope)
    {
        LauncherPending pending = await launcher.StageAsync(envelope, source, Current, () => { });
        await launcher.ApplyAsync(pending, () => { });
        return pending;
    }

    /// <summary>
    /// A full update: stage, apply, mark healthy, then confirm.
    /// </summary>
    async Task Update(SignedEnvelope envelope)
    {
        LauncherPending pending = await Applied(envelope);
        await launcher.MarkHealthyAsync(pending.Id);
        await launcher.ConfirmAsync(pending);
    }

    [Fact]
    public async Task ReadAsync_VerifiesReleaseAndNeededComparesVersions()
    {
        Release(1, "1.1.0");

        var (_, release) = await launcher.ReadAsync(source, default);

        Assert.Equal("1.1.0", release.Version);
        Assert.True(launcher.Needed(release, Current));
        // When versions are equal, no update is needed.
        Assert.False(launcher.Needed(release, new Version(1, 1, 0)));
        // The signature comes from a different payload, so verification must fail.
        workspace.Write("feed/manifest.json", Wire.Write(Release(1, "1.1.0") with { Signature = workspace.Sign("other").Signature }));
        Assert.Contains("signature is invalid", (await Assert.ThrowsAsync<InvalidDataException>(() => launcher.ReadAsync(source, default))).Message);
    }

    [Fact]
    public async Task Needed_RefusesFeedOlderThanInstalledOrReusedSequence()
    {
        // After sequence 2 is installed, a lower sequence is refused, and so is the same sequence
        // with a new version.
        await Update(Release(2, "1.1.0"));

        Release(1, "1.2.0");
        var (_, older) = await launcher.ReadAsync(source, default);
        Assert.Contains("older than the verified installation", Assert.Throws<InvalidDataException>(() => launcher.Needed(older, Current)).Message);
        Release(2, "1.2.0");
        var (_, reused) = await launcher.ReadAsync(source, default);
        Assert.Contains("reuses a release number", Assert.Throws<InvalidDataException>(() => launcher.Needed(reused, Current)).Message);
    }

    [Fact]
    public async Task StageAsync_DownloadsVerifiesAndBacksUp()
    {
        var progress = new Recorder();

        LauncherPending pending = await launcher.StageAsync(Release(1, "1.1.0"), source, Current, () => { }, progress);

        // Staging records a "prepared" pending entry and backs up the current executable without
        // replacing it.
        Assert.Equal(pending, launcher.Pending());
        Assert.Equal("prepared", pending.Phase);
        Assert.Equal("launcher 1.0.0", File.ReadAllText(launcher.Transaction(pending.Id, "backup.exe")));
        Assert.Equal("launcher 1.0.0", workspace.Read("Crystalbound.exe"));
        Assert.Equal("Update verified. Restarting Crystalbound…", progress.Reports[^1].Message);
        // A second stage is refused while one is pending.
        await Assert.ThrowsAsync<IOException>(() => launcher.StageAsync(Release(2, "1.2.0"), source, Current, () => { }));
    }

    [Fact]
    public async Task StageAsync_LeavesLauncherUnchangedWhenDownloadIsCorrupt()
    {
        SignedEnvelope envelope = Release(1, "1.1.0");
        // The object under the expected hash holds other bytes, so staging must fail and leave no
        // pending entry.
        workspace.Write("feed/objects/" + Workspace.Entry("Crystalbound.exe", "launcher 1.1.0").Sha256, "launcher 6.6.6");

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => launcher.StageAsync(envelope, source, Current, () => { }));

        Assert.Equal("The launcher download failed verification. Your current launcher is unchanged.", refused.Message);
        Assert.Equal("launcher 1.0.0", workspace.Read("Crystalbound.exe"));
        Assert.Null(launcher.Pending());
    }

    [Fact]
    public async Task ApplyAndConfirm_ReplaceLauncherAndRecordIt()
    {
        LauncherPending pending = await Applied(Release(1, "1.1.0"));
        Assert.Equal(("launcher 1.1.0", "awaiting-health"), (workspace.Read("Crystalbound.exe"), launcher.Pending()!.Phase));

        await launcher.MarkHealthyAsync(pending.Id);
        await launcher.ConfirmAsync(pending);

        Assert.Null(launcher.Pending());
        // The record holds the sequence, the version and the executable hash.
        Assert.Equal(new LauncherInstalled(1, "1.1.0", Workspace.Entry("Crystalbound.exe", "launcher 1.1.0").Sha256),
            Wire.Read<LauncherInstalled>(File.ReadAllText(launcher.State("installed-dev.json"))));
    }

    [Fact]
    public async Task ApplyAsync_StopsOnChangedConfigurationOrLauncher()
    {
        LauncherPending pending = await launcher.StageAsync(Release(1, "1.1.0"), source, Current, () => { });
        string config = workspace.Read("crystalbound.json");

        // Even one appended space counts as a changed configuration.
        workspace.Write("crystalbound.json", config + " ");
        Assert.Contains("configuration changed", (await Assert.ThrowsAsync<IOException>(() => launcher.ApplyAsync(pending, () => { }))).Message);
        workspace.Write("crystalbound.json", config);
        workspace.Write("Crystalbound.exe", "launcher patched by hand");
        // An executable edited after staging is left alone rather than replaced.
        Assert.Contains("changed externally", (await Assert.ThrowsAsync<IOException>(() => launcher.ApplyAsync(pending, () => { }))).Message);
        Assert.Equal("launcher patched by hand", workspace.Read("Crystalbound.exe"));
    }

    [Fact]
    public async Task RollbackAsync_RestoresOldLauncherAndRemembersFailure()
    {
        SignedEnvelope envelope = Release(1, "1.1.0");
        LauncherPending pending = await Applied(envelope);

        await launcher.RollbackAsync(pending, "The new launcher did not start.");

        Assert.Equal("launcher 1.0.0", workspace.Read("Crystalbound.exe"));
        Assert.Null(launcher.Pending());
        var (_, release) = await launcher.ReadAsync(source, default);
        // After a rollback the same release is refused unless retry is set. A later successful
        // update clears failed.json.
        Assert.Contains("restored after a startup problem", Assert.Throws<IOException>(() => launcher.Needed(release, Current)).Message);
        Assert.True(launcher.Needed(release, Current, retry: true));
        await Update(envelope);
        Assert.False(File.Exists(launcher.State("failed.json")));
    }

    [Fact]
    public async Task RollbackAsync_RefusesToOverwriteLauncherChangedBySomeoneElse()
    {
        LauncherPending pending = await Applied(Release(1, "1.1.0"));
        workspace.Write("Crystalbound.exe", "launcher patched by hand");

        // Rollback does not overwrite an executable edited by hand.
        var refused = await Assert.ThrowsAsync<IOException>(() => launcher.RollbackAsync(pending, "The new launcher did not start."));

        Assert.Contains("externally changed launcher", refused.Message);
        Assert.Equal("launcher patched by hand", workspace.Read("Crystalbound.exe"));
    }
}
