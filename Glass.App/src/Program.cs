/*
 * Entry point that sends command-line arguments either to a console subcommand or to the Avalonia
 * desktop GUI. Main checks only the first argument, in a fixed order: the export and sbom
 * subcommands, then help and version flags, then anything that looks like an unrecognized option.
 * Every other case starts the GUI and passes all arguments through unchanged. Console paths first
 * attach to the parent console, then return 0 on success, 2 on usage or missing-input errors, and
 * 1 on failures. Only the GUI path installs global exception handlers, and they append to the
 * crash log through TryLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Logging;
using Glass.Core;

namespace Glass.App;

internal static class Program
{
    /// <summary>
    /// Set once when the type initializes. If the per-user folder can't be created, TryLog appends
    /// to a file in the temp directory instead.
    /// </summary>
    public static readonly string CrashLog = ComputeCrashLogPath();

    /// <summary>
    /// Switches the GUI accepts. LooksLikeUnknownOption matches them case-insensitively and lets
    /// them through instead of reporting them as unknown.
    /// </summary>
    private static readonly string[] GuiOptions = { "--selftest", "--demo", "--clicktest" };

    /// <summary>
    /// Windows API call. Passing -1 attaches to the parent process's console, so subcommand output
    /// appears in the terminal that started the program.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);

    private static string ComputeCrashLogPath()
    {
        // Any failure from the folder lookup or CreateDirectory falls through to the
        // temp-directory path, so initializing Program's static fields doesn't throw.
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Glass.NET");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "glass-crash.log");
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), "glass-crash.log");
        }
    }

    /// <summary>
    /// The UI thread runs in a single-threaded apartment, as Windows UI components expect.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Subcommands match case-insensitively and only as the first argument: 'Export --in a
        // --out b' runs the export, while 'x export' falls through to the GUI.
        if (args.Length != 0 && args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsoleQuietly();
            return RunExportCli(args);
        }

        if (args.Length != 0 && args[0].Equals("sbom", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsoleQuietly();
            return RunSbomCli(args);
        }

        if (args.Length != 0 && IsHelpFlag(args[0]))
        {
            AttachConsoleQuietly();
            PrintTopLevelUsage();
            return 0;
        }

        if (args.Length != 0 && IsVersionFlag(args[0]))
        {
            AttachConsoleQuietly();
            Console.WriteLine("Glass.NET " + ProductInfo.Version);
            return 0;
        }

        // Runs after the help and version checks, so those flags are never reported as unknown.
        // Exit code 2 marks a usage error.
        if (args.Length != 0 && LooksLikeUnknownOption(args[0]))
        {
            AttachConsoleQuietly();
            Console.Error.WriteLine("error: unknown option '" + args[0] + "'.");
            PrintTopLevelUsage();
            return 2;
        }

        // Registered only on the GUI path, since the console subcommands report their own errors.
        // Both handlers log through TryLog, which never throws.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            TryLog("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            TryLog("UnobservedTaskException", e.Exception);
            // Marking the exception observed after logging it stops the runtime from treating it
            // as unhandled.
            e.SetObserved();
        };

        try
        {
            // Blocks until the desktop lifetime shuts down. Any assembly path in args reaches the
            // app as is.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex)
        {
            TryLog("Main", ex);
            // Rethrows after logging, so the process still ends with the original exception.
            throw;
        }
    }

    /// <summary>
    /// Reads the options after 'sbom' in order. An option's value is the next argument taken as is,
    /// even if it starts with a dash. A trailing option with no value is ignored, unrecognized
    /// arguments are skipped, and a repeated option keeps its last value. --help returns 0 as soon
    /// as the loop reaches it.
    /// </summary>
    private static int RunSbomCli(string[] args)
    {
        string? inPath = null;
        string? outPath = null;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--in":
                case "-i":
                    if (i + 1 < args.Length) inPath = args[++i];
                    break;
                case "--out":
                case "-o":
                    if (i + 1 < args.Length) outPath = args[++i];
                    break;
                case "--help":
                case "-h":
                    PrintSbomUsage();
                    return 0;
            }
        }

        if (inPath == null)
        {
            Console.Error.WriteLine("error: --in is required (a .csproj, a project folder, or a project.assets.json).");
            PrintSbomUsage(Console.Error);
            return 2;
        }

        try
        {
            // The whole document is built before anything is written, so a failure here leaves no
            // partial output file.
            string json = SbomExporter.BuildCycloneDx(inPath, ProductInfo.Version);
            if (outPath == null)
            {
                Console.WriteLine(json);
            }
            else
            {
                File.WriteAllText(outPath, json);
                // The component count in the summary comes from a second read of the same input,
                // with its out value discarded.
                int count = SbomExporter.ReadComponents(inPath, out _).Count;
                Console.WriteLine($"Glass.NET {ProductInfo.Version} — wrote CycloneDX SBOM ({count} components) -> {Path.GetFullPath(outPath)}");
            }
            return 0;
        }
        catch (FileNotFoundException ex)
        {
            // A missing input counts as a usage error (2); any other exception returns 1.
            Console.Error.WriteLine("error: " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("sbom failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Writes to stdout for --help and to stderr when shown after an argument error. It flushes so
    /// the text isn't left buffered when the exit code returns.
    /// </summary>
    private static void PrintSbomUsage(TextWriter? w = null)
    {
        w ??= Console.Out;
        w.WriteLine("Usage: glass sbom --in <.csproj | project folder | project.assets.json> [--out sbom.cdx.json]");
        w.WriteLine("  Emits a CycloneDX 1.5 SBOM of the project's restored NuGet dependencies.");
        w.WriteLine("  Run 'dotnet restore' first. With no --out, the SBOM is written to stdout.");
        w.Flush();
    }

    /// <summary>
    /// Uses the same option rules as RunSbomCli, but both --in and --out are required, and the
    /// input must already exist as a file or a folder.
    /// </summary>
    private static int RunExportCli(string[] args)
    {
        string? inPath = null;
        string? outPath = null;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--in":
                case "-i":
                    if (i + 1 < args.Length) inPath = args[++i];
                    break;
                case "--out":
                case "-o":
                    if (i + 1 < args.Length) outPath = args[++i];
                    break;
                case "--help":
                case "-h":
                    PrintExportUsage();
                    return 0;
            }
        }

        if (inPath == null || outPath == null)
        {
            Console.Error.WriteLine("error: --in and --out are required.");
            PrintExportUsage(Console.Error);
            return 2;
        }

        if (!File.Exists(inPath) && !Directory.Exists(inPath))
        {
            Console.Error.WriteLine("error: input not found: " + inPath);
            return 2;
        }

        Console.WriteLine("Glass.NET " + ProductInfo.Version + " — export");
        try
        {
            // Progress lines reach stdout through the Console.WriteLine callback. Each result
            // carries Ok, Assembly and Error.
            var results = ProjectExporter.Export(inPath, outPath, default, Console.WriteLine);
            int ok = results.Count(r => r.Ok);
            int failed = results.Count - ok;
            // Example: with 3 results of which 1 failed, this prints 'Done: 2 succeeded, 1 failed'
            // and the method returns 1.
            Console.WriteLine($"\nDone: {ok} succeeded, {failed} failed  →  {Path.GetFullPath(outPath)}");
            // Stdout is flushed before the failure list goes to stderr, so on a shared console the
            // summary appears above the failures.
            Console.Out.Flush();
            foreach (var r in results.Where(r => !r.Ok))
                Console.Error.WriteLine("  ! " + Path.GetFileName(r.Assembly) + ": " + r.Error);
            Console.Error.Flush();
            return failed > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("export failed: " + ex.Message);
            return 1;
        }
    }

    private static void PrintExportUsage(TextWriter? w = null)
    {
        w ??= Console.Out;
        w.WriteLine("Usage: glass export --in <assembly-or-folder> --out <folder>");
        w.WriteLine("  Decompiles a .NET assembly (or every assembly in a folder) into a");
        w.WriteLine("  buildable SDK-style C# project. No GUI is shown.");
        w.WriteLine("  -i, --in    Assembly (.dll/.exe) or a folder of assemblies");
        w.WriteLine("  -o, --out   Output directory for the reconstructed project(s)");
        w.Flush();
    }

    private static bool IsHelpFlag(string arg) =>
        arg is "--help" or "-h" or "-?" or "/?" or "help";

    private static bool IsVersionFlag(string arg) =>
        arg is "--version" or "-v" or "/version";

    /// <summary>
    /// True only for an argument that starts with '-' or '/', is not a GUI switch, and names no
    /// existing file or folder. The existence checks let an existing absolute Unix path such as
    /// '/tmp/a.dll' open in the GUI, while '--foo' gets the error.
    /// </summary>
    private static bool LooksLikeUnknownOption(string arg)
    {
        if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
        {
            if (!GuiOptions.Contains(arg, StringComparer.OrdinalIgnoreCase) && !File.Exists(arg))
                return !Directory.Exists(arg);
        }
        return false;
    }

    private static void AttachConsoleQuietly()
    {
        // Failure is ignored. Where kernel32 is unavailable the call throws, and output goes to
        // the process's existing streams.
        try { AttachConsole(-1); } catch { }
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
    /// Swallows every failure, because it runs inside exception handlers where a second exception
    /// would hide the first. A null exception still writes a timestamped line with empty fields.
    /// </summary>
    public static void TryLog(string where, Exception? ex)
    {
        try
        {
            File.AppendAllText(CrashLog,
                $"[{DateTime.Now:o}] {where}: {ex?.GetType().FullName}: {ex?.Message}\n{ex?.StackTrace}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// Shared Avalonia setup: platform detection, the Inter font, and framework log messages at
    /// Warning and above sent to trace output.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
