using Avalonia.Controls;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Private, so this language choice stays internal to the window.
    /// </summary>
    private enum DocLang { CSharp, IL }
}
