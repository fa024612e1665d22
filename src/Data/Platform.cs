using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelroFen.Data;

public static class Platform
{
    public static string ExecutableExtension => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";

    /// <summary>
    /// Compares two paths after normalizing separators and a trailing separator; case matters
    /// only on Linux.
    /// </summary>
    public static bool IsSamePathAs(string? path, string? other)
    {
        if (path == null || other == null) return path == other;
        var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(Normalize(path), Normalize(other), comparison);
    }

    private static string Normalize(string path) =>
        path.Replace('\\', '/').TrimEnd('/');
}
