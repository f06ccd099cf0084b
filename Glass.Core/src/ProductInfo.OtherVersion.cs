using System.Reflection;

namespace Glass.Core;

/// <summary>Build identity. Read off the running assembly so the CLI and the MCP
/// server never disagree.</summary>
public static class ProductInfo {
    /// <summary>Used when no version is stamped in.</summary>
    public const string Fallback = "1.1.3";

    /// <summary>MSBuild writes Version into the assembly as
    /// AssemblyInformationalVersionAttribute, with source-link metadata appended
    /// after a '+' that has to be cut away.</summary>
    public static readonly string Version = Read();

    private static string Read() {
        string? info = typeof(ProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Null, empty or whitespace means nothing usable was stamped.
        if (string.IsNullOrWhiteSpace(info)) return Fallback;
        int plus = info.IndexOf('+');
        // plus > 0 rather than >= 0: a string starting with '+' is returned whole, since cutting
        // there would leave an empty version.
        return plus > 0 ? info[..plus] : info;
    }
}
