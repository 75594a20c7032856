// Crystalbound.Core example. First it plays the server owner's part: it makes a signing key, a small
// installation (a base-game file, a DAT file the release replaces and the current Crystalbound.exe),
// a game feed and a launcher feed signed with the key, and crystalbound.json. Then it does what the
// launcher does, through the library alone: it updates the launcher, then the game.
using System.Security.Cryptography;
using System.Text;
using Crystalbound.Core;

// The first argument picks the installation folder; without one, a fresh temporary folder is used
// so each run starts empty.
string root = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("crystalbound-").FullName;
Console.WriteLine("Installation: " + root);
using var key = RSA.Create(2048);

void Save(string relative, byte[] content)
{
    string path = Path.Combine(root, relative);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, content);
}
ReleaseFile Entry(string path, byte[] content) =>
    new(path, content.Length, Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant());
ReleaseFile Publish(string feed, string path, string text)
{
    ReleaseFile entry = Entry(path, Encoding.UTF8.GetBytes(text));
    // The feed stores each object under its SHA-256 name, so a client fetches "objects/<hash>"
    // straight from a manifest entry.
    Save(feed + "/objects/" + entry.Sha256, Encoding.UTF8.GetBytes(text));
    return entry;
}
void Sign<T>(string feed, T document)
{
    // Only these exact UTF-8 bytes are signed. They travel base64-encoded in the envelope, so the
    // verifier checks the same bytes rather than a re-serialised document.
    byte[] payload = Encoding.UTF8.GetBytes(Wire.Write(document));
    byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    Save(feed + "/manifest.json", Encoding.UTF8.GetBytes(Wire.Write(new SignedEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature)))));
}

byte[] baseGame = Encoding.UTF8.GetBytes("base game");
Save("ROM/0/0.DAT", baseGame);
Save("ROM/1/5.DAT", Encoding.UTF8.GetBytes("original table"));
Save("Crystalbound.exe", Encoding.UTF8.GetBytes("launcher " + LauncherVersion.Current));
// This is one minor above the running launcher with Build 0 and no Revision, the only shape Verify
// accepts. For example, 1.0.0 becomes "1.1.0", so Needed returns true.
string version = new Version(LauncherVersion.Current.Major, LauncherVersion.Current.Minor + 1, 0).ToString();
Sign("feeds/launcher", new LauncherRelease
{
    Sequence = 1,
    Version = version,
    ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1),
    Executable = Publish("feeds/launcher", "Crystalbound.exe", "launcher " + version),
});
// Verify requires at least one Baseline entry and at least one file. Only Files may be downloaded,
// and each one must be a managed DAT path.
Sign("feeds/game", new ReleaseManifest
{
    Sequence = 1,
    Release = "Example release 1",
    ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1),
    Baseline = [Entry("ROM/0/0.DAT", baseGame)],
    Files = [Publish("feeds/game", "ROM/1/5.DAT", "patched table"), Publish("feeds/game", "ROM/1/6.DAT", "new table")],
});
Save("crystalbound.json", Encoding.UTF8.GetBytes(Wire.Write(new Deployment
{
    PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
    Feed = "feeds/game",
    LauncherFeed = "feeds/launcher",
})));

try
{
    var progress = new Printer();
    var config = LauncherUpdate.Configuration(root);
    var launcher = new LauncherUpdate(root, config);
    using (var source = new ReleaseSource(config.LauncherFeed, root))
    {
        var (envelope, release) = await launcher.ReadAsync(source, default);
        Console.WriteLine($"Launcher feed offers {release.Version}; this launcher is {LauncherVersion.Current}.");
        if (launcher.Needed(release, LauncherVersion.Current))
        {
            var pending = await launcher.StageAsync(envelope, source, LauncherVersion.Current, () => { }, progress);
            await launcher.ApplyAsync(pending, () => { });
            Console.WriteLine("Crystalbound.exe replaced, now: " + File.ReadAllText(launcher.Target));
            // The launcher is marked healthy before confirming, the same order the tests use.
            await launcher.MarkHealthyAsync(pending.Id);
            await launcher.ConfirmAsync(pending);
            Console.WriteLine("Launcher update confirmed: " + launcher.State("installed-" + config.Channel + ".json"));
        }
    }

    var updater = new Updater(root, config.Channel);
    using (var source = new ReleaseSource(config.Feed, root))
    {
        var manifest = await source.ManifestAsync(config, default);
        var scan = await updater.ScanAsync(manifest);
        foreach (var check in scan.Files.Where(x => !x.Matches))
            Console.WriteLine($"To download: {check.File.Path} ({check.File.Size} bytes)");
        Console.WriteLine($"{manifest.Release}: {scan.DownloadBytes} bytes to download.");
        await updater.InstallAsync(manifest, source, () => { }, progress);
        // Scanning again after installing shows whether every listed file now matches.
        scan = await updater.ScanAsync(manifest);
        Console.WriteLine(scan.Ready ? "Game client ready: " + scan.Release : "Game client is not ready.");
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

sealed class Printer : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine($"  {value.Message} ({value.Done}/{value.Total} bytes)");
}
