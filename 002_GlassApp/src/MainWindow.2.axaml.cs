using System.Buffers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Search;
using AvaloniaEdit.TextMate;
using Glass.Core;
using Icons = Glass.App.VsIcons;
using TextMateSharp.Grammars;

namespace Glass.App;

public partial class MainWindow : Window
{
    private enum DocLang { CSharp, IL }
}
