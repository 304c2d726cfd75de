using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DralaFen.App.Services;

/// <summary>
/// Reports the running build's identity — version, build date, commit SHA,
/// and the process architecture — so the version/diagnostics surfaces
/// can show *exactly* what build is running, not just its version number.
///
/// The values are read from the assembly's own metadata
/// (<c>AssemblyInformationalVersion</c>, <c>AssemblyVersion</c> and the
/// <c>BuildDate</c>/<c>CommitSha</c> <c>AssemblyMetadata</c> items). Every
/// read falls back to "unknown" rather than throwing, since a build made
/// without them must not break diagnostics.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// "1.1.3" from AssemblyInformationalVersion, with any "+commit" suffix
    /// stripped. Falls back to AssemblyVersion, then "unknown".
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>yyyyMMdd from the BuildDate assembly metadata item, or "unknown".</summary>
    public static string BuildDate { get; } = ReadMetadata("BuildDate");

    /// <summary>Short commit hash from the CommitSha assembly metadata item, or "unknown".</summary>
    public static string CommitSha { get; } = ReadMetadata("CommitSha");

    /// <summary>"1.1.3 · 20260504 · 85d4360" — the exact version+date+commit line.</summary>
    public static string IdentityLine { get; } = $"{Version} · {BuildDate} · {CommitSha}";

    /// <summary>
    /// Process architecture: RuntimeInformation.ProcessArchitecture. When the
    /// OS architecture differs, that's surfaced as "Process on OS" so an
    /// emulated x86 process on x64 Windows is visible in diagnostics.
    /// </summary>
    public static string Architecture { get; } = DescribeArchitecture();

    /// <summary>
    /// The fully qualified build line for diagnostics output and support
    /// responses:
    /// "DralaFen 1.1.0 · 20260504 · 85d4360 · X64".
    /// </summary>
    public static string QualifiedIdentityLine { get; }
        = $"DralaFen {IdentityLine} · {Architecture}";

    /// <summary>"{version} · {date}".</summary>
    public static string VersionAndDateLine { get; } = $"{Version} · {BuildDate}";

    /// <summary>
    /// Prefers the informational version because it carries the release label; AssemblyVersion is
    /// only a fallback.
    /// </summary>
    private static string ReadVersion()
    {
        var info = typeof(BuildInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Strips build metadata after '+', so "1.1.3+85d4360" becomes "1.1.3"; the commit is
            // reported separately by CommitSha.
            var plus = info.IndexOf('+');
            var core = (plus >= 0 ? info[..plus] : info).Trim();
            // A value that is only "+sha" leaves an empty core, which falls through to
            // AssemblyVersion instead of showing a blank.
            if (core.Length > 0) return core;
        }

        var asm = typeof(BuildInfo).Assembly.GetName().Version;
        return asm is not null ? $"{asm.Major}.{asm.Minor}.{asm.Build}" : "unknown";
    }

    private static string ReadMetadata(string key)
    {
        foreach (var meta in typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // Empty values are skipped, so an empty item reads as "unknown" and a later item with
            // the same key can still win.
            if (meta.Key == key && !string.IsNullOrEmpty(meta.Value))
            {
                return meta.Value;
            }
        }

        return "unknown";
    }

    /// <summary>
    /// Process architecture per RuntimeInformation, with the OS architecture
    /// noted when it differs ("X86 on X64" — an emulated x86 process on x64
    /// Windows).
    /// </summary>
    private static string DescribeArchitecture()
    {
        // Any failure reading the architecture yields "unknown-arch", so the static initializer
        // never throws and BuildInfo stays usable.
        try
        {
            var os = RuntimeInformation.OSArchitecture;
            var process = RuntimeInformation.ProcessArchitecture;
            return os == process ? process.ToString() : $"{process} on {os}";
        }
        catch
        {
            return "unknown-arch";
        }
    }
}
