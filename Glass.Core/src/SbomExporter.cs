/*
 * Builds a CycloneDX JSON software bill of materials from the NuGet packages recorded in a
 * restored project.assets.json file. BuildCycloneDx calls ReadComponents, which locates the assets
 * file through ResolveAssetsPath, picks a root application name and collects sorted package id and
 * version pairs. Each build gets a new random serial number and the current UTC timestamp, so
 * repeated runs never produce byte-identical output.
 */
using System.Text.Json;

namespace Glass.Core;

public static class SbomExporter
{
    public sealed record Component(string Id, string Version);

    public static IReadOnlyList<Component> ReadComponents(string projectOrAssetsPath,
        out string rootName)
    {
        string assetsPath = ResolveAssetsPath(projectOrAssetsPath);
        using var doc = JsonDocument.Parse(File.ReadAllText(assetsPath));
        JsonElement root = doc.RootElement;
        rootName = "";
        if (root.TryGetProperty("project", out var project) &&
            project.TryGetProperty("restore", out var restore) &&
            restore.TryGetProperty("projectName", out var pn))
        {
            var s = pn.GetString();
            if (!string.IsNullOrEmpty(s)) rootName = s;
        }
        // Falls back to the last path segment. Trimming trailing separators first lets a directory
        // such as "src/App/" yield "App" rather than an empty stem.
        if (rootName.Length == 0)
        {
            var stem = Path.GetFileNameWithoutExtension(
                projectOrAssetsPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            rootName = stem is { Length: > 0 } ? stem : "application";
        }
        var list = new List<Component>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("libraries", out var libs) && libs.ValueKind == JsonValueKind.Object)
            foreach (var prop in libs.EnumerateObject())
            {
                // Entries without a "type" property are kept; only entries whose type is present
                // and not "package" are skipped, such as project references.
                if (prop.Value.TryGetProperty("type", out var type) && type.GetString() != "package")
                    continue;
                // Keys have the form "Id/Version", split at the first slash: "Foo.Bar/1.2.0" gives
                // Id "Foo.Bar" and Version "1.2.0". Keys without a slash are ignored.
                int slash = prop.Name.IndexOf('/');
                if (slash < 0) continue;
                // The set ignores case, so keys differing only in letter case produce a single
                // component.
                if (seen.Add(prop.Name))
                    list.Add(new Component(prop.Name[..slash], prop.Name[(slash + 1)..]));
            }
        // List.Sort is not stable, so two components with the same id in different versions have
        // no fixed relative order.
        list.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public static string BuildCycloneDx(string projectOrAssetsPath, string toolVersion)
    {
        var comps = ReadComponents(projectOrAssetsPath, out var rootName);
        var doc = new Dictionary<string, object>
        {
            ["bomFormat"] = "CycloneDX",
            ["specVersion"] = "1.5",
            ["serialNumber"] = "urn:uuid:" + Guid.NewGuid(),
            ["version"] = 1,
            ["metadata"] = new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ["tools"] = new[]
                {
                    new Dictionary<string, object?>
                    {
                        ["vendor"] = "Bradeto Labs",
                        ["name"] = "Glass.NET",
                        ["version"] = toolVersion,
                    },
                },
                ["component"] = new Dictionary<string, object?>
                {
                    ["type"] = "application",
                    ["bom-ref"] = "root",
                    ["name"] = rootName,
                },
            },
            ["components"] = comps.Select(c =>
            {
                string purl = "pkg:nuget/" + c.Id + "@" + c.Version;
                return new Dictionary<string, object?>
                {
                    ["type"] = "library",
                    ["bom-ref"] = purl,
                    ["name"] = c.Id,
                    ["version"] = c.Version,
                    ["purl"] = purl,
                };
            }).ToList(),
        };
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }

    internal static string ResolveAssetsPath(string p)
    {
        // A path naming the assets file is returned without checking that it exists.
        if (p.EndsWith("project.assets.json", StringComparison.OrdinalIgnoreCase))
            return p;

        // A directory is searched directly; any other path, such as a .csproj, is searched from
        // its containing folder.
        string dir = Directory.Exists(p) ? p : Path.GetDirectoryName(Path.GetFullPath(p))!;
        string asObj = Path.Combine(dir, "obj", "project.assets.json");
        if (File.Exists(asObj))
            return asObj;

        throw new FileNotFoundException(
            "No restored project.assets.json found — run 'dotnet restore' first.\nLooked at: " + asObj);
    }
}
