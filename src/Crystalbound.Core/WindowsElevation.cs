/*
 * Decides whether a Windows executable will demand administrator rights, and relaunches the
 * current process elevated. RequiredBy first looks for a RUNASADMIN compatibility flag in the
 * user's and then the machine's registry layers. It then maps the file as a resource-only image to
 * extract its embedded manifest, which ManifestRequiresElevation parses with DTDs and external
 * resolution disabled. IsElevated reports whether the current token is in the Administrators role,
 * and Restart launches the launcher again through the elevation prompt.
 */
namespace Crystalbound.Core;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Xml;

[SupportedOSPlatform("windows")]
public static class WindowsElevation
{
    /// <summary>
    /// Combined in RequiredBy so LoadLibraryEx maps the file for resource access only, without
    /// running its code.
    /// </summary>
    private const uint LoadLibraryAsDatafile = 0x2;
    private const uint LoadLibraryAsImageResource = 0x20;

    public static bool IsElevated
    {
        get
        {
            using var current = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Parses a manifest payload without DTDs or external resolution and reports
    /// whether it requests administrator rights.
    /// </summary>
    public static bool ManifestRequiresElevation(Stream stream)
    {
        // Limits documents to 64K characters; malformed or oversized input throws XmlException,
        // which RequiredBy turns into false.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 64 * 1024,
        };
        using var reader = XmlReader.Create(stream, settings);
        // Matches by local name, so any namespace is accepted, and compares level case-sensitively
        // against requireAdministrator; asInvoker or highestAvailable give false.
        return System.Xml.Linq.XDocument.Load(reader)
            .Descendants()
            .Any(x => x.Name.LocalName == "requestedExecutionLevel" &&
                      (string?)x.Attribute("level") == "requireAdministrator");
    }

    /// <summary>
    /// Returns whether the selected executable would be forced elevated.  Per-user and
    /// machine compatibility layers are checked, then the embedded manifest, which is
    /// read without loading executable code.
    /// </summary>
    public static bool RequiredBy(string executable)
    {
        // Relative or missing paths report false without touching the registry or the file.
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
        {
            return false;
        }
        foreach (var root in new[]
        {
            Microsoft.Win32.Registry.CurrentUser,
            Microsoft.Win32.Registry.LocalMachine,
        })
        {
            try
            {
                using var layers = root.OpenSubKey(
                    @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                // The value name is the full executable path and its data holds space-separated
                // flags, so a value such as "~ RUNASADMIN" matches regardless of case.
                if (layers?.GetValue(executable) is string flags &&
                    flags.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                         .Contains("RUNASADMIN", StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException
                or UnauthorizedAccessException)
            {
                // An unreadable layer is skipped; the remaining sources are still checked.
            }
        }

        // A zero handle means the file could not be mapped, which is treated as not requiring
        // elevation.
        var module = LoadLibraryEx(executable, 0, LoadLibraryAsDatafile | LoadLibraryAsImageResource);
        if (module == 0)
        {
            return false;
        }
        try
        {
            // The integer resource name and type identify the embedded application manifest; a
            // file without one returns false.
            var manifest = FindResource(module, new nint(1), new nint(24));
            if (manifest == 0)
            {
                return false;
            }
            var size = SizeofResource(module, manifest);
            // Zero-length resources and those over 64 KiB are rejected before copying; the nonzero
            // size also keeps data[0] below in range.
            if (size > 64 * 1024 || size == 0)
            {
                return false;
            }
            // The pointer refers into the mapped image and stays valid until FreeLibrary runs in
            // the finally block.
            var pointer = LockResource(LoadResource(module, manifest));
            if (pointer == 0)
            {
                return false;
            }
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, checked((int)size));
            // Resource data may carry NUL padding after the manifest.  Trim it unless the
            // data starts with a UTF-16 byte order mark, where NUL bytes belong to the text.
            int length = data.Length;
            if (data[0] != 0xFF && data[0] != 0xFE)
            {
                while (length > 0 && data[length - 1] == 0)
                {
                    length--;
                }
            }
            using var xml = new MemoryStream(data, 0, length);
            return ManifestRequiresElevation(xml);
        }
        catch (XmlException)
        {
            return false;
        }
        finally
        {
            // Runs on every path after a successful load, including early returns and parse
            // failures.
            FreeLibrary(module);
        }
    }

    /// <summary>
    /// Starts the current launcher through Windows' administrator-approval prompt.
    /// Returns false when the prompt is declined.
    /// </summary>
    public static bool Restart()
    {
        var executable = Environment.ProcessPath ??
            throw new IOException("Crystalbound could not find its executable.");
        try
        {
            // The runas verb only takes effect with UseShellExecute, which shows the consent
            // prompt.
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception exception) when
            (exception.NativeErrorCode == 1223)
        {
            // Reached for native error 1223, the declined-prompt case named in the summary; other
            // Win32 errors propagate.
            return false;
        }
    }

    /// <summary>
    /// Unicode marshalling binds the wide-character LoadLibraryExW.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryEx(string path, nint file, uint flags);
    /// <summary>
    /// The wide entry point is named explicitly, and the integer resource IDs are passed as
    /// pointer-sized values rather than strings.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindResourceW")] private static extern nint FindResource(
        nint module,
        nint name,
        nint type);
    [DllImport("kernel32.dll")] private static extern uint SizeofResource(nint module, nint resource);
    [DllImport("kernel32.dll")] private static extern nint LoadResource(nint module, nint resource);
    [DllImport("kernel32.dll")] private static extern nint LockResource(nint resource);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(nint module);
}
