using System.Text;
using System.Xml;

namespace Crystalbound.Core.Tests;

public class SafetyTests
{
    [Fact]
    public async Task SafeFiles_KeepsReleaseFilesInsideGameFolder()
    {
        using var workspace = new Workspace();
        Assert.Equal(workspace.Path("ROM/1/5.DAT"), SafeFiles.Resolve(workspace.Root, "ROM/1/5.DAT"));
        foreach (string unsafePath in new[] { "../ROM/1/5.DAT", "/etc/passwd", "ROM\\1\\5.DAT", "ROM/CON.DAT", "ROM/1/5.DAT.", "" })
            Assert.Throws<InvalidDataException>(() => SafeFiles.Resolve(workspace.Root, unsafePath));
        Directory.CreateDirectory(workspace.Path("elsewhere"));
        Directory.CreateSymbolicLink(workspace.Path("ROM9"), workspace.Path("elsewhere"));
        Assert.Throws<IOException>(() => SafeFiles.Resolve(workspace.Root, "ROM9/1/5.DAT"));
        Assert.Equal(workspace.Path("ROM9/game/ROM/1/5.DAT"), SafeFiles.Resolve(workspace.Path("ROM9/game"), "ROM/1/5.DAT"));

        Assert.True(SafeFiles.IsManaged("rom2/10/7.dat"));
        Assert.True(SafeFiles.IsManaged(".crystalbound/runtime/Crystalbound.Game.exe"));
        Assert.False(SafeFiles.IsManaged("Crystalbound.exe"));

        string path = workspace.Path("state/record.json");
        SafeFiles.AtomicText(path, "first");
        SafeFiles.AtomicText(path, "second");
        Assert.Equal(["record.json"], Directory.GetFiles(workspace.Path("state")).Select(Path.GetFileName));
        Assert.Equal("second", File.ReadAllText(path));

        ReleaseFile entry = Workspace.Entry("record.json", "second");
        Assert.True(await SafeFiles.MatchesAsync(path, entry with { Sha256 = entry.Sha256.ToUpperInvariant() }));
        Assert.False(await SafeFiles.MatchesAsync(path, Workspace.Entry("record.json", "third!")));
        Assert.False(await SafeFiles.MatchesAsync(workspace.Path("missing"), entry));
    }

#pragma warning disable CA1416 // ManifestRequiresElevation reads XML only and runs on every system.
    static bool RequiresElevation(string xml) => WindowsElevation.ManifestRequiresElevation(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
#pragma warning restore CA1416

    [Fact]
    public void ManifestRequiresElevation_ReadsRequestedExecutionLevel()
    {
        const string manifest = """
            <assembly xmlns="urn:schemas-microsoft-com:asm.v1" manifestVersion="1.0">
              <trustInfo xmlns="urn:schemas-microsoft-com:asm.v3"><security><requestedPrivileges>
                <requestedExecutionLevel level="LEVEL" uiAccess="false" />
              </requestedPrivileges></security></trustInfo>
            </assembly>
            """;

        Assert.True(RequiresElevation(manifest.Replace("LEVEL", "requireAdministrator")));
        Assert.False(RequiresElevation(manifest.Replace("LEVEL", "asInvoker")));
        Assert.Throws<XmlException>(() => RequiresElevation("<!DOCTYPE assembly [<!ENTITY level \"requireAdministrator\">]>" + manifest));
    }
}
