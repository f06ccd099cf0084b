using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.ProjectDecompiler;
using ICSharpCode.Decompiler.Metadata;

namespace Glass.Core;

/// <summary>Decompiles assemblies into buildable SDK-style C# projects.</summary>
public static class ProjectExporter
{
    public sealed record Result(string Assembly, bool Ok, string? Error);

    /// <summary>
    /// Exports one assembly into <paramref name="outFolder"/>, or every .NET assembly of a folder
    /// into a sub-folder each. Progress lines go to <paramref name="progressLine"/>.
    /// </summary>
    public static IReadOnlyList<Result> Export(string input, string outFolder, CancellationToken ct,
        Action<string>? progressLine)
    {
        bool folder = Directory.Exists(input);
        var inputs = folder ? AssembliesIn(input) : new List<string> { input };
        var results = new List<Result>();
        foreach (var asm in inputs)
        {
            ct.ThrowIfCancellationRequested();
            string target = folder ? Path.Combine(outFolder, Path.GetFileNameWithoutExtension(asm)) : outFolder;
            progressLine?.Invoke("  " + Path.GetFileName(asm) + " -> " + Path.GetFullPath(target));
            try
            {
                Directory.CreateDirectory(target);
                using var file = new PEFile(asm, PEStreamOptions.PrefetchEntireImage);
                var resolver = new UniversalAssemblyResolver(asm, false, file.Metadata.DetectTargetFrameworkId());
                var decompiler = new WholeProjectDecompiler(new DecompilerSettings(LanguageVersion.Latest)
                    { ThrowOnAssemblyResolveErrors = false }, resolver, null, resolver, null);
                decompiler.DecompileProject(file, target, ct);
                results.Add(new Result(asm, true, null));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                results.Add(new Result(asm, false, ex.Message));
            }
        }
        return results;
    }

    /// <summary>The .NET assemblies (.dll and .exe) directly in a folder, in ordinal order.</summary>
    public static List<string> AssembliesIn(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Where(IsNetAssembly).OrderBy(f => f, StringComparer.Ordinal).ToList();

    /// <summary>True when the file is a PE image carrying an assembly manifest.</summary>
    private static bool IsNetAssembly(string path)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(path));
            return pe.HasMetadata && pe.GetMetadataReader().IsAssembly;
        }
        catch { return false; }
    }
}
