namespace Crystalbound.Core;

/// <summary>
/// Done and Total count bytes; a 12-byte install ends with ("Client is ready", 12, 12).
/// </summary>
public sealed record UpdateProgress(string Message, long Done, long Total);
