/*
 * Reads the assembly's informational version once, with a fixed fallback.
 */
using System.Reflection;

namespace Glass.Core;

public static class ProductInfo
{
    public const string Fallback = "1.3.0";

    public static readonly string Version = Read();

    private static string Read()
    {
        string? info = typeof(ProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info))
            return Fallback;

        int plus = info.IndexOf('+');
        // Drops text from '+' on, so 1.3.0+abc yields 1.3.0; a '+' at index 0 is kept.
        return plus > 0 ? info[..plus] : info;
    }
}
