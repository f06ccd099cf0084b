using System.Security.Cryptography;
using System.Text.Json;

namespace Glass.Core;

/// <summary>Reads a restored project's NuGet dependencies and where their assemblies lie.</summary>
public static class NuGetResolver
{
    public sealed record Dependency(string Id, string Version, IReadOnlyList<string> Assemblies);

    /// <summary>Outcome of comparing an assembly with the same-named files of a package.</summary>
    public sealed record Authenticity(bool Matched, string Message);

    /// <summary>
    /// The package dependencies of a project (a .csproj, its folder or its project.assets.json),
    /// from the restored project.assets.json, sorted by id. Missing assemblies are left out.
    /// </summary>
    public static IReadOnlyList<Dependency> Resolve(string projectOrAssetsPath)
    {
        var components = SbomExporter.ReadComponents(projectOrAssetsPath, out _);
        using var doc = JsonDocument.Parse(File.ReadAllText(SbomExporter.ResolveAssetsPath(projectOrAssetsPath)));
        var root = doc.RootElement;
        var folders = new List<string>();
        if (root.TryGetProperty("packageFolders", out var pf) && pf.ValueKind == JsonValueKind.Object)
            folders.AddRange(pf.EnumerateObject().Select(p => p.Name));

        var files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("targets", out var targets) && targets.ValueKind == JsonValueKind.Object)
            foreach (var target in targets.EnumerateObject())
                foreach (var lib in target.Value.EnumerateObject())
                {
                    if (!files.TryGetValue(lib.Name, out var list)) files[lib.Name] = list = new List<string>();
                    foreach (var section in new[] { "runtime", "compile" })
                    {
                        if (!lib.Value.TryGetProperty(section, out var items) || items.ValueKind != JsonValueKind.Object) continue;
                        foreach (var f in items.EnumerateObject())
                            if (!f.Name.EndsWith("_._", StringComparison.Ordinal) && !list.Contains(f.Name)) list.Add(f.Name);
                        if (list.Count > 0) break;
                    }
                }

        return components.Select(c =>
        {
            string key = c.Id + "/" + c.Version;
            var paths = (files.GetValueOrDefault(key) ?? new List<string>())
                .Select(f => folders.Select(d => Path.Combine(d, key.ToLowerInvariant(), f)).FirstOrDefault(File.Exists))
                .OfType<string>().Select(Path.GetFullPath).ToList();
            return new Dependency(c.Id, c.Version, paths);
        }).ToList();
    }

    /// <summary>The global packages folder: NUGET_PACKAGES, else ~/.nuget/packages.</summary>
    public static string GlobalPackagesFolder() =>
        Environment.GetEnvironmentVariable("NUGET_PACKAGES") is { Length: > 0 } p
            ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");

    /// <summary>
    /// Whether the assembly is byte-identical to a same-named file of the package named
    /// <paramref name="packageId"/> in the global packages folder.
    /// </summary>
    public static Authenticity CheckAuthenticity(string assemblyPath, string packageId)
    {
        string root = Path.Combine(GlobalPackagesFolder(), packageId.ToLowerInvariant());
        if (!Directory.Exists(root))
            return new Authenticity(false, $"No package named {packageId} in {GlobalPackagesFolder()}.");
        byte[] hash = SHA256.HashData(File.ReadAllBytes(assemblyPath));
        string fileName = Path.GetFileName(assemblyPath);
        int compared = 0;
        foreach (var versionDir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            foreach (var candidate in Directory.EnumerateFiles(versionDir, fileName, SearchOption.AllDirectories))
            {
                compared++;
                if (SHA256.HashData(File.ReadAllBytes(candidate)).AsSpan().SequenceEqual(hash))
                    return new Authenticity(true,
                        $"Authentic: byte-identical to {packageId} {Path.GetFileName(versionDir)} ({Path.GetRelativePath(versionDir, candidate)}).");
            }
        return new Authenticity(false, compared == 0
            ? $"Package {packageId} is there, but holds no file named {fileName}."
            : $"Not authentic: none of the {compared} copies of {fileName} in package {packageId} matches this file.");
    }
}
