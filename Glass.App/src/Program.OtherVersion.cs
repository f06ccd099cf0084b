/*
 * Routes a command line to one of two console-only subcommands, to help, version or error output,
 * or to the Avalonia desktop app. Main tests only args[0], in a fixed order: the export and sbom
 * verbs, then help and version flags, then anything that looks like an unrecognized option. Only
 * when none of these match does it hook the process-wide exception handlers and start the GUI with
 * the untouched args. Console paths attach to the parent's console before writing, so output
 * appears when the app is started from a shell. TryLog appends to the path CrashLog resolves once
 * at type initialization, and it swallows its own failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Glass.Core;

namespace Glass.App;

internal static class Program
{
    /// <summary>Where the last-resort log lands (under %LOCALAPPDATA%); logging must never throw.</summary>
    public static readonly string CrashLog = ComputeCrashLogPath();

    /// <summary>GUI-mode flags that are not an unknown-option error.</summary>
    private static readonly string[] GuiOptions = new[] { "--selftest", "--demo", "--clicktest" };

    /// <summary>
    /// Passing -1 attaches to the parent process's console; the returned bool is ignored, so a GUI
    /// launch with no parent console simply writes nowhere.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Runs from a static field initializer, so it must not throw: an exception here would make the
    /// whole Program type fail to initialize. If the folder cannot be created, the log goes to the
    /// temp directory instead.
    /// </summary>
    private static string ComputeCrashLogPath()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Glass.NET");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "glass-crash.log");
        }
        catch { return Path.Combine(Path.GetTempPath(), "glass-crash.log"); }
    }

    // --- CLI modes (bypass the GUI) -------------
    //   glass export --in <asm|folder> --out <folder>     Decompile to a buildable C# project
    //   glass sbom   --in <proj|folder> [--out sbom.json] Emit a CycloneDX 1.5 SBOM of the project's
    //                                                     restored NuGet dependencies (no GUI)
    //
    // Standalone top-level flags are handled before CLI verbs or GUI startup. Avalonia still
    // receives the original args when control reaches StartWithClassicDesktopLifetime.
    [STAThread]
    public static int Main(string[] args)
    {
        // Verbs are matched case-insensitively and only in first position, so "EXPORT --in a --out
        // b" works but "--in a export" falls through to the later checks.
        if (args.Length > 0 && args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
        {
            try { AttachConsole(-1); } catch { /* no inherited console — fine */ }
            return RunExportCli(args);
        }

        if (args.Length > 0 && args[0].Equals("sbom", StringComparison.OrdinalIgnoreCase))
        {
            try { AttachConsole(-1); } catch { /* no inherited console — fine */ }
            return RunSbomCli(args);
        }

        // Help is checked after the verbs, so "export --help" reaches RunExportCli's own usage
        // text rather than the top-level one.
        if (args.Length > 0 && IsHelpFlag(args[0]))
        {
            AttachConsoleQuietly();
            PrintTopLevelUsage();
            return 0;
        }

        if (args.Length > 0 && IsVersionFlag(args[0]))
        {
            AttachConsoleQuietly();
            Console.WriteLine("Glass.NET " + ProductInfo.Version);
            return 0;
        }

        // Runs after the help and version checks so their flags are never reported as unknown;
        // exit code 2 matches the usage errors in the subcommands.
        if (args.Length > 0 && LooksLikeUnknownOption(args[0]))
        {
            AttachConsoleQuietly();
            Console.Error.WriteLine($"error: unknown option '{args[0]}'.");
            PrintTopLevelUsage();
            return 2;
        }

        // Last-resort logging: a crash logged here helps diagnose it.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => TryLog("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        // SetObserved marks the faulted task's exception as handled after it is logged, so it is
        // not escalated further.
        TaskScheduler.UnobservedTaskException += (_, e) => { TryLog("UnobservedTaskException", e.Exception); e.SetObserved(); };
        try
        {
            // The original args go through unchanged, so the app can still see GUI flags such as
            // --demo or an assembly path.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex) { TryLog("Main", ex); throw; }
    }

    // -------- glass sbom --in <proj|folder> [--out sbom.cdx.json] --------
    private static int RunSbomCli(string[] args)
    {
        string? input = null, output = null;
        // Parsing starts at index 1 to skip the verb; unrecognized tokens are ignored, a repeated
        // flag keeps its last value, and a trailing "--in" with no value leaves input null.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--in": case "-i": if (i + 1 < args.Length) input = args[++i]; break;
                case "--out": case "-o": if (i + 1 < args.Length) output = args[++i]; break;
                // Help wins as soon as it is reached and exits 0, even if earlier arguments were
                // incomplete.
                case "--help": case "-h": PrintSbomUsage(); return 0;
            }
        }
        if (input is null)
        {
            // Exit code 2 marks a usage problem and 1 a runtime failure; usage goes to stderr here
            // so stdout stays empty.
            Console.Error.WriteLine("error: --in is required (a .csproj, a project folder, or a project.assets.json)."); PrintSbomUsage(Console.Error); return 2;
        }

        // A FileNotFoundException from the builder is treated like bad input (exit 2); any other
        // exception counts as a failed run (exit 1).
        try
        {
            var json = SbomExporter.BuildCycloneDx(input, ProductInfo.Version);
            // With no --out only the JSON reaches stdout, so it can be piped; the summary line is
            // printed only when writing to a file.
            if (output is null)
            {
                Console.WriteLine(json);
            }
            else
            {
                File.WriteAllText(output, json);
                // Reads the components a second time solely for the count in the summary message;
                // the out parameter is discarded.
                var count = SbomExporter.ReadComponents(input, out _).Count;
                Console.WriteLine($"Glass.NET {ProductInfo.Version} — wrote CycloneDX SBOM ({count} components) -> {Path.GetFullPath(output)}");
            }
            return 0;
        }
        catch (FileNotFoundException ex) { Console.Error.WriteLine("error: " + ex.Message); return 2; }
        catch (Exception ex) { Console.Error.WriteLine("sbom failed: " + ex.Message); return 1; }
    }

    private static void PrintSbomUsage(System.IO.TextWriter? w = null)
    {
        // Defaults to stdout for an explicit --help; error paths pass Console.Error.
        w ??= Console.Out;
        w.WriteLine("Usage: glass sbom --in <.csproj | project folder | project.assets.json> [--out sbom.cdx.json]");
        w.WriteLine("  Emits a CycloneDX 1.5 SBOM of the project's restored NuGet dependencies.");
        w.WriteLine("  Run 'dotnet restore' first. With no --out, the SBOM is written to stdout.");
        w.Flush();
    }

    private static int RunExportCli(string[] args)
    {
        string? input = null, output = null;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--in": case "-i": if (i + 1 < args.Length) input = args[++i]; break;
                case "--out": case "-o": if (i + 1 < args.Length) output = args[++i]; break;
                case "--help": case "-h": PrintExportUsage(); return 0;
            }
        }
        // Unlike sbom, export has no stdout mode, so both paths are required.
        if (input is null || output is null)
        {
            Console.Error.WriteLine("error: --in and --out are required."); PrintExportUsage(Console.Error); return 2;
        }
        // Checked before the banner is printed, so a bad path yields only the error line and exit
        // code 2.
        if (!File.Exists(input) && !Directory.Exists(input))
        {
            Console.Error.WriteLine("error: input not found: " + input);
            return 2;
        }

        Console.WriteLine("Glass.NET " + ProductInfo.Version + " — export");
        try
        {
            // Console.WriteLine is passed as the progress callback so each step is printed as it
            // happens; the CLI offers no way to cancel.
            var results = ProjectExporter.Export(input, output, CancellationToken.None, Console.WriteLine);
            // For example, five results with one failure print "4 succeeded, 1 failed" and make
            // the process exit with 1.
            int ok = results.Count(r => r.Ok), fail = results.Count - ok;
            Console.WriteLine($"\nDone: {ok} succeeded, {fail} failed  →  {Path.GetFullPath(output)}");
            // stdout is flushed before the failure details go to stderr, so the summary appears
            // first when both streams share a terminal.
            Console.Out.Flush();
            foreach (var r in results.Where(r => !r.Ok)) Console.Error.WriteLine("  ! " + Path.GetFileName(r.Assembly) + ": " + r.Error);
            Console.Error.Flush();
            return fail > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("export failed: " + ex.Message);
            return 1;
        }
    }

    private static void PrintExportUsage(System.IO.TextWriter? w = null)
    {
        w ??= Console.Out;
        w.WriteLine("Usage: glass export --in <assembly-or-folder> --out <folder>");
        w.WriteLine("  Decompiles a .NET assembly (or every assembly in a folder) into a");
        w.WriteLine("  buildable SDK-style C# project. No GUI is shown.");
        w.WriteLine("  -i, --in    Assembly (.dll/.exe) or a folder of assemblies");
        w.WriteLine("  -o, --out   Output directory for the reconstructed project(s)");
        w.Flush();
    }

    private static bool IsHelpFlag(string a) =>
        a is "--help" or "-h" or "-?" or "/?" or "help";

    private static bool IsVersionFlag(string a) =>
        a is "--version" or "-v" or "/version";

    /// <summary>
    /// "-x" or "/foo" is reported unless it names an existing file or folder, so a Unix path such
    /// as "/home/u/app.dll" that exists still opens in the GUI; GUI flags are exempt
    /// case-insensitively, so "--DEMO" passes.
    /// </summary>
    private static bool LooksLikeUnknownOption(string a) =>
        (a.StartsWith("-", StringComparison.Ordinal) || a.StartsWith("/", StringComparison.Ordinal))
        && !GuiOptions.Contains(a, StringComparer.OrdinalIgnoreCase)
        && !File.Exists(a)
        && !Directory.Exists(a);

    private static void AttachConsoleQuietly()
    {
        try { AttachConsole(-1); } catch { /* no inherited console — fine */ }
    }

    private static void PrintTopLevelUsage()
    {
        Console.WriteLine("Glass.NET " + ProductInfo.Version + " - .NET decompiler");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  glass                                  Open the GUI");
        Console.WriteLine("  glass <assembly.dll>                   Open the GUI with an assembly loaded");
        Console.WriteLine("  glass export --in <asm|folder> --out <folder>");
        Console.WriteLine("                                         Decompile to a buildable C# project (no GUI)");
        Console.WriteLine("  glass sbom --in <proj|folder> [--out f]");
        Console.WriteLine("                                         Emit a CycloneDX 1.5 SBOM (no GUI)");
        Console.WriteLine();
        Console.WriteLine("  -h, --help      Show this help");
        Console.WriteLine("  -v, --version   Print the version and exit");
        Console.WriteLine();
        Console.WriteLine("Run 'glass export --help' or 'glass sbom --help' for subcommand options.");
    }

    /// <summary>
    /// Each entry is a local timestamp in round-trip ("o") format, the location tag, exception
    /// type, message and stack trace; a null exception leaves those fields blank but still writes
    /// the line.
    /// </summary>
    public static void TryLog(string where, Exception? ex)
    {
        try
        {
            var path = CrashLog;
            File.AppendAllText(path, $"[{DateTime.Now:o}] {where}: {ex?.GetType().FullName}: {ex?.Message}\n{ex?.StackTrace}\n\n");
        }
        catch { /* never let logging throw */ }
    }

    /// <summary>
    /// Platform detection picks the windowing backend at run time, and Avalonia's own log output
    /// goes to trace listeners.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
