/*
 * Exposes the running assembly's version cut to three parts, such as 1.2.3.
 */
namespace Crystalbound.Core;

public static class LauncherVersion
{
    public static Version Current { get; } = new(typeof(LauncherVersion).Assembly.GetName().Version!.ToString(3));
}
