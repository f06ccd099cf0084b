using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Glass.Tests;

/// <summary>Small assemblies compiled for the tests, with planted types, calls and secrets.</summary>
public static class Samples
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("glass-tests-").FullName;
    public static readonly int TelemetryPort = FreePort();

    /// <summary>Keeps telemetry's data folder and ingest address inside the test run.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName);
        Environment.SetEnvironmentVariable("GLASS_TELEMETRY_URL", $"http://127.0.0.1:{TelemetryPort}/ingest");
        Environment.SetEnvironmentVariable("GLASS_NO_TELEMETRY", null);
    }

    public const string CacheSource = """
        namespace Cachely.Core
        {
            public interface ICacheEventsListener { void OnEvicted(string key); }

            public class Cache
            {
                private readonly System.Collections.Generic.Dictionary<string, string> _items = new();
                private readonly System.Collections.Generic.List<ICacheEventsListener> _listeners = new();
                public const string ApiKey = "AKIAIOSFODNN7EXAMPLE";
                public int Count => _items.Count;
                public void Add(string key, string value) { _items[key] = value; }
                public void Subscribe(ICacheEventsListener listener) { _listeners.Add(listener); }
                public void Evict(string key)
                {
                    if (_items.Remove(key))
                        foreach (var l in _listeners) l.OnEvicted(key);
                }
                public void Lonely() { }
            }

            public sealed class LoggingListener : ICacheEventsListener
            {
                public string Connection = "Server=db;User Id=sa;Password=hunter22;";
                public void OnEvicted(string key) { System.Console.WriteLine("evicted " + key); }
            }
        }
        """;

    public static readonly string Cachely = Build("Cachely", CacheSource);

    /// <summary>Cachely with Cache changed, LoggingListener gone and Region added.</summary>
    public static readonly string CachelyV2 = Build("Cachely", CacheSource
        .Replace("public void Lonely() { }", "public void Lonely() { System.Console.WriteLine(1); }\n public void Clear() { _items.Clear(); }")
        .Replace("public sealed class LoggingListener", "public sealed class Region")
        .Replace(": ICacheEventsListener\n", "\n"), "v2");

    public static string Build(string name, string source, string sub = "v1")
    {
        string dir = Path.Combine(Dir, sub);
        Directory.CreateDirectory(dir);
        var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, refs,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        string path = Path.Combine(dir, name + ".dll");
        var result = compilation.Emit(path);
        if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
        return path;
    }

    private static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
