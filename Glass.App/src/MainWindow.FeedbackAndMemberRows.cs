/*
 * Builds two pieces of the main window in code rather than markup: a modal feedback dialog and the
 * data template used to draw member rows. The dialog's Send handler checks the message, disables
 * both buttons, posts the form as JSON, then either closes after a short confirmation or
 * re-enables the buttons and shows the error. The row template has no state of its own: every
 * visual binds to the row item's IconData, IconFill, OverlayData, OverlayFill and Label
 * properties, and each menu entry routes to a shared OnCtx handler.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Glass.Core;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The returned task completes only when the dialog closes, whether through Close or after a
    /// successful send.
    /// </summary>
    private async Task SendFeedbackAsync()
    {
        UsageTelemetry.Record("send-feedback");
        var category = new ComboBox
        {
            ItemsSource = new[] { "Feedback", "Bug report" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 180,
            Foreground = ThemeBrush("VsText"),
            Background = ThemeBrush("VsToolBg"),
        };
        var message = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140, MaxHeight = 220, Watermark = "Your message…", Foreground = ThemeBrush("VsText"), Background = ThemeBrush("VsEditorBg") };
        var email = new TextBox { Watermark = "you@example.com — only if you'd like a reply", Foreground = ThemeBrush("VsText"), Background = ThemeBrush("VsEditorBg") };
        var status = new TextBlock { Foreground = ThemeBrush("VsTextDim"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var dlg = new Window
        {
            Title = "Send feedback", Width = 528, SizeToContent = SizeToContent.Height, MaxHeight = 640,
            Background = ThemeBrush("VsWindowBg"), WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
        };
        var cancel = new Button { Content = "Close", Padding = new Thickness(14, 7), Foreground = ThemeBrush("VsText"), Background = ThemeBrush("VsToolBg"), Cursor = new Cursor(StandardCursorType.Hand) };
        var send = new Button { Content = "Send", Padding = new Thickness(14, 7), Foreground = Brushes.White, Background = ThemeBrush("VsAccent"), Cursor = new Cursor(StandardCursorType.Hand) };
        cancel.Click += (_, _) => dlg.Close();

        send.Click += async (_, _) =>
        {
            // A blank or whitespace-only message stops here, before anything is disabled or sent,
            // so the user can type and press Send again.
            if (string.IsNullOrWhiteSpace(message.Text))
            {
                status.Text = "Please enter a message.";
                return;
            }

            // Both buttons stay disabled while the request runs, so Send cannot start a second
            // post and Close cannot be used mid-request.
            send.IsEnabled = false;
            cancel.IsEnabled = false;
            status.Text = "Sending…";
            try
            {
                // A new client is made for each send and disposed when the try block exits. If the
                // 15-second timeout expires, the await throws and the catch below reports it.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The anonymous object's property names become the JSON keys exactly as written. A
                // blank email is sent as null, and any other email is trimmed. Category falls back
                // to "Feedback" if the selected item is not a string. Timestamp is UTC in
                // invariant culture, with a literal trailing Z.
                var response = await http.PostAsJsonAsync(FeedbackClient.FeedbackUrl, new
                {
                    category = category.SelectedItem as string ?? "Feedback",
                    message = message.Text ?? "",
                    email = string.IsNullOrWhiteSpace(email.Text) ? null : email.Text.Trim(),
                    version = ProductInfo.Version,
                    os = FeedbackOs(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                });
                // A non-success status is turned into an exception so it takes the same error path
                // as network failures. For example, a 500 response shows "The feedback server
                // returned 500." in the status line.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The feedback server returned {(int)response.StatusCode}.");
                status.Foreground = ThemeBrush("VsGreenText");
                status.Text = "Thanks — your feedback was sent.";
                // The pause keeps the green confirmation visible before closing. The buttons stay
                // disabled meanwhile.
                await Task.Delay(TimeSpan.FromSeconds(1.2));
                dlg.Close();
            }
            catch (Exception ex)
            {
                // Re-enabling both buttons lets the user retry or close after any failure.
                send.IsEnabled = true;
                cancel.IsEnabled = true;
                status.Foreground = ThemeBrush("VsErrorText");
                status.Text = $"Couldn't send right now: {ex.Message}. If this keeps happening, please let us know.";
            }
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 10, Width = 480,
            Children =
            {
                new TextBlock { Text = "Send feedback", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = ThemeBrush("VsText") },
                new TextBlock
                {
                    Text = "Tell us what you think, or report a bug. We only send your message plus the app version and a coarse OS string — never anything about the assemblies you inspect.",
                    Foreground = ThemeBrush("VsTextDim"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock { Text = "Category", Foreground = ThemeBrush("VsTextDim"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) },
                category,
                new TextBlock { Text = "Message", Foreground = ThemeBrush("VsTextDim"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) },
                message,
                new TextBlock { Text = "Email (optional)", Foreground = ThemeBrush("VsTextDim"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) },
                email,
                status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 14, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, send },
                },
            },
        };

        // The ScrollViewer lets the panel scroll once the auto-sized height reaches the window's
        // MaxHeight of 640.
        dlg.Content = new ScrollViewer { Content = panel };
        // The dialog is modal to this window and is centred on it.
        await dlg.ShowDialog(this);
    }

    // Member row: a 16x16 icon made of two bound glyph paths, the bound label, and the navigation context menu.
    private FuncDataTemplate<object> CreateMemberRowTemplate() => new((_, _) =>
    {
        // Local helper for menu entries. An entry shows shortcut text only when a gesture string
        // is passed.
        MenuItem Item(string header, EventHandler<RoutedEventArgs> onClick, string? gesture = null)
        {
            var item = new MenuItem { Header = header };
            if (gesture != null)
                item.InputGesture = KeyGesture.Parse(gesture);
            item.Click += onClick;
            return item;
        }

        // The template function runs each time a row control is built, so every row gets its own
        // menu instance wired to the same handlers.
        var menu = new ContextMenu();
        menu.Items.Add(Item("Go to Definition", OnCtxGoToDef, "F12"));
        menu.Items.Add(Item("Find All References", OnCtxFindRefs, "Shift+F12"));
        menu.Items.Add(Item("Find Implementations", OnCtxFindImpl));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("View Call Hierarchy", OnCtxCallHierarchy));
        menu.Items.Add(Item("View Type Hierarchy", OnCtxTypeHierarchy));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Copy Name", OnCtxCopyName));

        var glyph = new Avalonia.Controls.Shapes.Path();
        // These bindings name no source, so they resolve against the row's DataContext, the item
        // being displayed.
        glyph.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconData"));
        glyph.Bind(Avalonia.Controls.Shapes.Path.FillProperty, new Binding("IconFill"));

        var overlay = new Avalonia.Controls.Shapes.Path();
        overlay.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("OverlayData"));
        overlay.Bind(Avalonia.Controls.Shapes.Path.FillProperty, new Binding("OverlayFill"));

        // The overlay is added after the glyph, so it draws on top of the glyph within the same
        // 16x16 canvas.
        var icon = new Canvas
        {
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
            Children = { glyph, overlay },
        };

        var label = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A dynamic resource is used so the label colour follows theme changes without rebuilding
        // rows.
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("VsText"));

        // The transparent background makes the gaps between icon and label hit-testable, so
        // right-clicking anywhere in the 22-pixel row opens the context menu.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center,
            Height = 22, Background = Brushes.Transparent, ContextMenu = menu,
            Children = { icon, label },
        };
    });
}
