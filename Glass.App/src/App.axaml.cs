/*
 * Loads the Avalonia markup, then on a desktop lifetime creates the main window, runs usage
 * telemetry from startup until shutdown or exit, and chooses a startup action from the command
 * line.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;

namespace Glass.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            Core.UsageTelemetry.Start(Core.ProductInfo.Version);
            desktop.ShutdownRequested += (_, _) => Core.UsageTelemetry.Stop();
            desktop.Exit += (_, _) => Core.UsageTelemetry.Stop();
            // A null argument list becomes empty, so the checks below simply fall through.
            var args = desktop.Args ?? Array.Empty<string>();
            // The file must be the first argument, while the flag may appear anywhere, as in
            // "lib.dll --demo". Self-test takes precedence over demo, and demo over click-test.
            // Flagged runs wait for the window to open.
            if (args.Contains("--selftest") && args.Length > 0 && System.IO.File.Exists(args[0]))
                window.Opened += (_, _) => window.RunSelfTest(args[0]);
            else if (args.Contains("--demo") && args.Length > 0 && System.IO.File.Exists(args[0]))
                window.Opened += (_, _) => window.RunDemo(args[0]);
            else if (args.Contains("--clicktest") && args.Length > 0 && System.IO.File.Exists(args[0]))
                window.Opened += (_, _) => window.RunClickTest(args[0]);
            else if (args.Length > 0 && System.IO.File.Exists(args[0]))
                window.OpenAssembly(args[0]);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
