using Glass.App;
using Xunit;

namespace Glass.Tests;

[Collection("console")]
public class CliTests
{
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(o);
        Console.SetError(e);
        try { return (Program.Main(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    [Fact]
    public void HelpVersionAndUnknownOption()
    {
        Assert.Contains("glass export --in", Run("--help").Out);
        Assert.Equal((0, "Glass.NET " + Glass.Core.ProductInfo.Version), (Run("--version").Code, Run("--version").Out.Trim()));
        var bad = Run("--bogus");
        Assert.Equal(2, bad.Code);
        Assert.Contains("unknown option '--bogus'", bad.Err);
    }

    [Fact]
    public void ExportWritesAProjectAndRejectsBadArguments()
    {
        string outDir = Path.Combine(Samples.Dir, "cli-export");
        var ok = Run("export", "--in", Samples.Cachely, "--out", outDir);
        Assert.Equal(0, ok.Code);
        Assert.Contains("Done: 1 succeeded, 0 failed", ok.Out);
        Assert.True(File.Exists(Path.Combine(outDir, "Cachely.csproj")));
        Assert.Equal(2, Run("export", "--in", Samples.Cachely).Code);
        Assert.Contains("input not found", Run("export", "--in", "/no/such.dll", "--out", outDir).Err);
    }

    [Fact]
    public void SbomOfARestoredProjectAndOfOneNeverRestored()
    {
        string proj = Directory.CreateTempSubdirectory("glass-sbom-").FullName;
        Directory.CreateDirectory(Path.Combine(proj, "obj"));
        File.WriteAllText(Path.Combine(proj, "obj", "project.assets.json"),
            """{"libraries":{"Newtonsoft.Json/13.0.1":{"type":"package"},"Lib/1.0.0":{"type":"project"}},"project":{"restore":{"projectName":"App"}}}""");
        var ok = Run("sbom", "--in", proj);
        Assert.Equal(0, ok.Code);
        Assert.Contains("\"purl\": \"pkg:nuget/Newtonsoft.Json@13.0.1\"", ok.Out);
        Assert.DoesNotContain("Lib", ok.Out);
        var never = Run("sbom", "--in", Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(2, never.Code);
        Assert.Contains("run 'dotnet restore' first", never.Err);
    }
}
