/*
 * Builds the window's whole interface in code, registering key controls by name so the window's
 * other code can find them, and wires their events to its handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Named controls go into one scope, which is attached to the window and completed only at the
    /// end, after the finished tree is assigned to Content.
    /// </summary>
    void InitializeComponent()
    {
        const string searchGlyph = "M10 3.5a6.5 6.5 0 1 0 0 13 6.5 6.5 0 0 0 0-13ZM19 19l-4.2-4.2";
        var scope = new NameScope();
        T named<T>(string name, T control) where T : StyledElement { control.Name = name; scope.Register(name, control); return control; }
        DynamicResourceExtension res(string key) => new(key);
        Bitmap logo() { using var png = AssetLoader.Open(new Uri("avares://Glass/Assets/glass.png")); return new(png); }
        MenuItem item(string header, EventHandler<RoutedEventArgs> click, string? gesture = null)
        {
            var m = new MenuItem { Header = header };
            if (gesture != null) m.InputGesture = KeyGesture.Parse(gesture);
            m.Click += click;
            return m;
        }

        Width = 1360; Height = 880; MinWidth = 900; MinHeight = 580;
        this[!TemplatedControl.BackgroundProperty] = res("VsWindowBg");
        FontFamily = new FontFamily("Segoe UI, Inter, sans-serif");
        Icon = new WindowIcon(logo());
        Title = "Glass.NET";
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = -1;

        Styles.Add(new Style(x => x.OfType<MenuItem>()) { Setters = { new Setter(TemplatedControl.ForegroundProperty, res("VsText")) } });
        Styles.Add(new Style(x => x.OfType<Menu>().Class("chrome").Child().OfType<MenuItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 6)), new Setter(TemplatedControl.FontSizeProperty, 12.5) }
        });
        Styles.Add(new Style(x => x.OfType<Menu>().Class("chrome").Child().OfType<MenuItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, res("VsHover")), new Setter(Border.CornerRadiusProperty, new CornerRadius(4)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, res("VsHover")), new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool").Class(":disabled")) { Setters = { new Setter(Visual.OpacityProperty, 0.3) } });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool").Descendant().OfType<Path>())
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, res("VsTextDim")),
                new Setter(Shape.StrokeThicknessProperty, 1.7),
                new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("searchpill"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, res("VsEditorBg")),
                new Setter(TemplatedControl.BorderBrushProperty, res("VsBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.WidthProperty, 420d)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("searchpill").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, res("VsEditorBg")), new Setter(ContentPresenter.BorderBrushProperty, res("VsAccent")) }
        });
        Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, res("VsText")),
                new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                new Setter(Layoutable.MinHeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0))
            }
        });
        Styles.Add(new Style(x => x.OfType<TreeViewItem>().Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 24d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0))
            }
        });
        Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, res("VsHover")) }
        });
        Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, res("VsSelection")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("seg"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 3)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, res("VsTextDim"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("seg").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, res("VsHover")) }
        });

        // Title bar
        var explorerMenuItem = named("ExplorerMenuItem", new MenuItem { Header = "Assembly _Explorer", ToggleType = MenuItemToggleType.CheckBox, IsChecked = true });
        explorerMenuItem.Click += OnToggleExplorerClick;
        var outlineMenuItem = named("OutlineMenuItem", new MenuItem { Header = "Document _Outline", ToggleType = MenuItemToggleType.CheckBox });
        outlineMenuItem.Click += OnToggleOutlineClick;
        var lineNumbersItem = item("Show _Line Numbers", OnToggleLineNumbers);
        lineNumbersItem.ToggleType = MenuItemToggleType.CheckBox;
        lineNumbersItem.IsChecked = true;

        var menu = new Menu
        {
            Classes = { "chrome" },
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Stretch,
            Items =
            {
                new MenuItem
                {
                    Header = "_File",
                    Items =
                    {
                        item("_Open Assembly…", OnOpenClick, "Ctrl+O"),
                        item("Open _Folder…", OnOpenFolderClick),
                        item("Open Project _Dependencies…", OnDependenciesClick),
                        new Separator(),
                        item("_Close All Assemblies", OnCloseAssemblyClick),
                        new Separator(),
                        item("_Export to Project…", OnExportClick),
                        new MenuItem
                        {
                            Header = "_Compare",
                            Items =
                            {
                                item("Side-by-Side _Source Diff…", OnCompareSideBySideClick),
                                item("Public _API Diff…", OnApiDiffClick)
                            }
                        },
                        item("Check _Authenticity (NuGet)…", OnAuthenticityClick),
                        item("_Analyze My Binary (Exposure Report)…", OnExposureClick),
                        new Separator(),
                        item("E_xit", OnExitClick)
                    }
                },
                new MenuItem
                {
                    Header = "_Edit",
                    Items =
                    {
                        item("_Go to Definition", OnGoToDefClick, "F12"),
                        item("Find All _References", OnFindRefsClick, "Shift+F12"),
                        item("_Peek Definition          Alt+F12", OnPeekClick),
                        item("Find _Implementations", OnFindImplClick),
                        new Separator(),
                        item("View Call _Hierarchy", OnCallHierarchyClick),
                        item("View _Type Hierarchy", OnTypeHierarchyClick),
                        new Separator(),
                        item("Find in Fi_les…          Ctrl+Shift+F", OnFindInFilesClick),
                        new Separator(),
                        item("Go To _All…", OnGoToAllClick, "Ctrl+T"),
                        item("_Search Assemblies          Ctrl+;", OnFocusFilterClick),
                        new Separator(),
                        item("Navigate _Backward          Ctrl+-", OnBackClick),
                        item("Navigate _Forward          Ctrl+Shift+-", OnForwardClick)
                    }
                },
                new MenuItem
                {
                    Header = "_View",
                    Items =
                    {
                        explorerMenuItem,
                        outlineMenuItem,
                        item("_Find Results", OnToggleResultsClick),
                        item("Sensitive-String _Findings", OnFindingsClick),
                        lineNumbersItem,
                        new Separator(),
                        item("_Dark Theme", OnDarkThemeClick),
                        item("_Light Theme", OnLightThemeClick)
                    }
                },
                new MenuItem
                {
                    Header = "_Help",
                    Items =
                    {
                        item("_Keyboard Shortcuts", OnShortcutsClick),
                        item("♥ _Sponsor Bradeto Labs", OnSponsorClick),
                        item("_About Glass.NET", OnAboutClick)
                    }
                }
            }
        };

        var searchPill = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "searchpill" },
            [ToolTip.TipProperty] = "Go To All — types & members (Ctrl+T)",
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new Path
                    {
                        [DockPanel.DockProperty] = Dock.Left,
                        Margin = new Thickness(9, 0, 7, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Data = Geometry.Parse(searchGlyph),
                        Width = 13, Height = 13,
                        Stretch = Stretch.Uniform,
                        [!Shape.StrokeProperty] = res("VsTextDim"),
                        StrokeThickness = 1.6,
                        StrokeLineCap = PenLineCap.Round
                    },
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Text = "Ctrl+T",
                        [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0),
                        Opacity = 0.75
                    },
                    new TextBlock
                    {
                        Text = "Search types and members",
                        [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        searchPill.Click += OnGoToAllClick;

        var sponsorBtn = named("SponsorBtn", new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "seg" },
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(10, 5),
            Cursor = new Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = "Support Glass.NET — sponsor Bradeto Labs",
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "♥", Foreground = new ImmutableSolidColorBrush(0xFFE0507Eu), FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Sponsor", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.ForegroundProperty] = res("VsText") }
                }
            }
        });
        sponsorBtn.Click += OnSponsorClick;

        var titleBar = named("TitleBar", new Border
        {
            [Grid.RowProperty] = 0,
            [!Border.BackgroundProperty] = res("VsTitleBar"),
            Height = 40,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,150"),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Image { Source = logo(), Width = 18, Height = 18, Margin = new Thickness(11, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock
                            {
                                Text = "Glass.NET",
                                [!TextBlock.ForegroundProperty] = res("VsText"),
                                FontSize = 12.5,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 16, 0)
                            },
                            menu
                        }
                    },
                    searchPill,
                    sponsorBtn
                }
            }
        });
        titleBar.DoubleTapped += OnTitleBarDoubleTapped;

        // Assembly explorer
        var clearFilter = named("ClearFilter", new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            IsVisible = false,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = "Clear search (Esc)",
            Content = "✕",
            FontSize = 12,
            [!TemplatedControl.ForegroundProperty] = res("VsTextDim")
        });
        clearFilter.Click += OnClearFilter;

        var tree = named("Tree", new TreeView
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 4, 8),
            ItemTemplate = new FuncTreeDataTemplate<ExplorerNode>((_, _) => BuildExplorerRow(), node => node.Children)
        });
        tree.SelectionChanged += OnTreeSelectionChanged;

        var explorer = new Border
        {
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = res("VsToolBg"),
            [!Border.BorderBrushProperty] = res("VsBorder"),
            BorderThickness = new Thickness(0, 1, 1, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Height = 34,
                        [!Border.BackgroundProperty] = res("VsToolBg"),
                        Child = new TextBlock
                        {
                            Text = "ASSEMBLY EXPLORER",
                            [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                            FontSize = 11,
                            FontWeight = FontWeight.SemiBold,
                            Margin = new Thickness(14, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(10, 0, 10, 8),
                        Height = 30,
                        [!Border.BackgroundProperty] = res("VsEditorBg"),
                        [!Border.BorderBrushProperty] = res("VsBorder"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Child = new DockPanel
                        {
                            Children =
                            {
                                new Path
                                {
                                    [DockPanel.DockProperty] = Dock.Left,
                                    Margin = new Thickness(8, 0, 5, 0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Data = Geometry.Parse(searchGlyph),
                                    Width = 13, Height = 13,
                                    Stretch = Stretch.Uniform,
                                    [!Shape.StrokeProperty] = res("VsTextDim"),
                                    StrokeThickness = 1.6,
                                    StrokeLineCap = PenLineCap.Round
                                },
                                clearFilter,
                                named("Filter", new TextBox
                                {
                                    Watermark = "Search this tree (Ctrl+;)",
                                    BorderThickness = new Thickness(0),
                                    Background = Brushes.Transparent,
                                    Padding = new Thickness(0, 4),
                                    FontSize = 12,
                                    VerticalContentAlignment = VerticalAlignment.Center
                                })
                            }
                        }
                    },
                    tree
                }
            }
        };

        // Document area
        var backBtn = named("BackBtn", new Button
        {
            [DockPanel.DockProperty] = Dock.Left,
            Classes = { "tool" },
            IsEnabled = false,
            Margin = new Thickness(5, 0, 0, 0),
            [ToolTip.TipProperty] = "Back (Ctrl+-)",
            Content = new Path { Data = Geometry.Parse("M14 6l-6 6 6 6"), Width = 18, Height = 18, Stretch = Stretch.Uniform }
        });
        backBtn.Click += OnBackClick;
        var fwdBtn = named("FwdBtn", new Button
        {
            [DockPanel.DockProperty] = Dock.Left,
            Classes = { "tool" },
            IsEnabled = false,
            [ToolTip.TipProperty] = "Forward (Ctrl+Shift+-)",
            Content = new Path { Data = Geometry.Parse("M10 6l6 6-6 6"), Width = 18, Height = 18, Stretch = Stretch.Uniform }
        });
        fwdBtn.Click += OnForwardClick;

        var csBtn = named("CsBtn", new Button { Classes = { "seg" }, Content = "C#" });
        csBtn.Click += OnLangCs;
        var ilBtn = named("IlBtn", new Button { Classes = { "seg" }, Content = "IL" });
        ilBtn.Click += OnLangIl;

        var closePeek = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "✕",
            [ToolTip.TipProperty] = "Close (Esc)",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [!TemplatedControl.ForegroundProperty] = res("VsTextDim"),
            Padding = new Thickness(6, 0)
        };
        closePeek.Click += OnClosePeek;
        var promotePeek = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Classes = { "seg" },
            Content = "Open ↗",
            [ToolTip.TipProperty] = "Open in a tab",
            Margin = new Thickness(0, 0, 6, 0)
        };
        promotePeek.Click += OnPromotePeek;

        var closeResults = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "✕",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [!TemplatedControl.ForegroundProperty] = res("VsTextDim"),
            Padding = new Thickness(6, 0)
        };
        closeResults.Click += OnToggleResultsClick;
        var resultsList = named("ResultsList", new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) });
        resultsList.DoubleTapped += OnResultActivated;

        var docArea = named("DocArea", new Grid
        {
            [Grid.ColumnProperty] = 2,
            RowDefinitions = new RowDefinitions("Auto,Auto,*,0,0"),
            [!Panel.BackgroundProperty] = res("VsEditorBg"),
            Children =
            {
                new Border
                {
                    [Grid.RowProperty] = 0,
                    [!Border.BackgroundProperty] = res("VsToolBg"),
                    [!Border.BorderBrushProperty] = res("VsBorder"),
                    BorderThickness = new Thickness(0, 1, 0, 1),
                    Height = 36,
                    Child = new DockPanel
                    {
                        Children =
                        {
                            backBtn,
                            fwdBtn,
                            new Border
                            {
                                [DockPanel.DockProperty] = Dock.Left,
                                Width = 1, Height = 20,
                                [!Border.BackgroundProperty] = res("VsBorder"),
                                Margin = new Thickness(6, 0)
                            },
                            new ScrollViewer
                            {
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = named("Tabs", new StackPanel { Orientation = Orientation.Horizontal })
                            }
                        }
                    }
                },
                named("BreadcrumbBar", new Border
                {
                    [Grid.RowProperty] = 1,
                    IsVisible = false,
                    [!Border.BackgroundProperty] = res("VsEditorBg"),
                    [!Border.BorderBrushProperty] = res("VsBorder"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(14, 5),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new Border
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                [!Border.BackgroundProperty] = res("VsToolBg"),
                                CornerRadius = new CornerRadius(5),
                                Padding = new Thickness(1),
                                [!Border.BorderBrushProperty] = res("VsBorder"),
                                BorderThickness = new Thickness(1),
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(8, 0, 0, 0),
                                Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { csBtn, ilBtn } }
                            },
                            named("Breadcrumb", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center })
                        }
                    }
                }),
                new Grid
                {
                    [Grid.RowProperty] = 2,
                    Children =
                    {
                        named("DocHost", new ContentControl()),
                        named("EmptyState", new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Spacing = 12,
                            Children =
                            {
                                new Image { Source = logo(), Width = 60, Height = 60, Opacity = 0.45, HorizontalAlignment = HorizontalAlignment.Center },
                                new TextBlock
                                {
                                    Text = "Glass.NET",
                                    FontSize = 27,
                                    FontWeight = FontWeight.Light,
                                    [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                                    HorizontalAlignment = HorizontalAlignment.Center
                                },
                                new TextBlock
                                {
                                    Text = "Open a .NET assembly to begin  —  File ▸ Open Assembly (Ctrl+O)",
                                    [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                                    FontSize = 14,
                                    HorizontalAlignment = HorizontalAlignment.Center
                                },
                                new TextBlock
                                {
                                    Text = "F12 Go to Definition · Ctrl+T Go To All · Shift+F12 Find All References",
                                    [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                                    FontSize = 12,
                                    Opacity = 0.7,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 4, 0, 0)
                                }
                            }
                        }),
                        named("PeekPanel", new Border
                        {
                            IsVisible = false,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Margin = new Thickness(0),
                            Height = 320,
                            ZIndex = 60,
                            [!Border.BackgroundProperty] = res("VsEditorBg"),
                            [!Border.BorderBrushProperty] = res("VsAccent"),
                            BorderThickness = new Thickness(1),
                            BoxShadow = BoxShadows.Parse("0 14 44 0 #B0000000"),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    new Border
                                    {
                                        [DockPanel.DockProperty] = Dock.Top,
                                        [!Border.BackgroundProperty] = res("VsHeaderBg"),
                                        Padding = new Thickness(12, 6),
                                        [!Border.BorderBrushProperty] = res("VsBorder"),
                                        BorderThickness = new Thickness(0, 0, 0, 1),
                                        Child = new DockPanel
                                        {
                                            Children =
                                            {
                                                closePeek,
                                                promotePeek,
                                                named("PeekIcon", new Path
                                                {
                                                    [DockPanel.DockProperty] = Dock.Left,
                                                    Width = 14, Height = 14,
                                                    Stretch = Stretch.Uniform,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(0, 0, 8, 0)
                                                }),
                                                named("PeekHeader", new TextBlock
                                                {
                                                    [!TextBlock.ForegroundProperty] = res("VsText"),
                                                    FontSize = 12,
                                                    FontWeight = FontWeight.SemiBold,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    TextTrimming = TextTrimming.CharacterEllipsis
                                                })
                                            }
                                        }
                                    },
                                    named("PeekHost", new ContentControl())
                                }
                            }
                        })
                    }
                },
                named("ResultsSplitter", new GridSplitter
                {
                    [Grid.RowProperty] = 3,
                    IsVisible = false,
                    [!TemplatedControl.BackgroundProperty] = res("VsBorder"),
                    ResizeDirection = GridResizeDirection.Rows,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                }),
                named("ResultsPanel", new Border
                {
                    [Grid.RowProperty] = 4,
                    IsVisible = false,
                    [!Border.BackgroundProperty] = res("VsToolBg"),
                    [!Border.BorderBrushProperty] = res("VsBorder"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new Border
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                [!Border.BackgroundProperty] = res("VsHeaderBg"),
                                Padding = new Thickness(12, 5),
                                Child = new DockPanel
                                {
                                    Children =
                                    {
                                        closeResults,
                                        named("ResultsHeader", new TextBlock
                                        {
                                            Text = "Find Results",
                                            [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                                            FontSize = 11,
                                            FontWeight = FontWeight.SemiBold,
                                            VerticalAlignment = VerticalAlignment.Center
                                        })
                                    }
                                }
                            },
                            resultsList
                        }
                    }
                })
            }
        });

        // Document outline
        var closeOutline = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "✕",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [!TemplatedControl.ForegroundProperty] = res("VsTextDim"),
            Padding = new Thickness(6, 0),
            Margin = new Thickness(0, 0, 6, 0),
            [ToolTip.TipProperty] = "Hide Document Outline"
        };
        closeOutline.Click += OnToggleOutlineClick;
        var outlineList = named("OutlineList", new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) });
        outlineList.SelectionChanged += OnOutlineSelected;

        var workspace = named("WorkspaceGrid", new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("300,1,*,0,0"),
            Children =
            {
                explorer,
                new GridSplitter
                {
                    [Grid.ColumnProperty] = 1,
                    [!TemplatedControl.BackgroundProperty] = res("VsBorder"),
                    ResizeDirection = GridResizeDirection.Columns
                },
                docArea,
                named("OutlineSplitter", new GridSplitter
                {
                    [Grid.ColumnProperty] = 3,
                    [!TemplatedControl.BackgroundProperty] = res("VsBorder"),
                    ResizeDirection = GridResizeDirection.Columns,
                    IsVisible = false
                }),
                named("OutlinePanel", new Border
                {
                    [Grid.ColumnProperty] = 4,
                    IsVisible = false,
                    [!Border.BackgroundProperty] = res("VsToolBg"),
                    [!Border.BorderBrushProperty] = res("VsBorder"),
                    BorderThickness = new Thickness(1, 1, 0, 0),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new Border
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                Height = 34,
                                [!Border.BackgroundProperty] = res("VsToolBg"),
                                Child = new DockPanel
                                {
                                    Children =
                                    {
                                        closeOutline,
                                        new TextBlock
                                        {
                                            Text = "DOCUMENT OUTLINE",
                                            [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                                            FontSize = 11,
                                            FontWeight = FontWeight.SemiBold,
                                            Margin = new Thickness(14, 0),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            },
                            outlineList
                        }
                    }
                })
            }
        });

        // Status bar
        var statusBar = new Border
        {
            [Grid.RowProperty] = 2,
            [!Border.BackgroundProperty] = res("VsAccent"),
            Height = 24,
            Child = new DockPanel
            {
                Margin = new Thickness(12, 0),
                Children =
                {
                    named("StatusRight", new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Foreground = Brushes.White,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(14, 0, 0, 0)
                    }),
                    named("StatusCount", new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Foreground = Brushes.White,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(14, 0, 0, 0),
                        Text = "No assemblies"
                    }),
                    named("StatusProgress", new ProgressBar
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Width = 120, Height = 10,
                        IsIndeterminate = true,
                        IsVisible = false,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.White,
                        Background = new ImmutableSolidColorBrush(0x3FFFFFFFu)
                    }),
                    named("StatusLeft", new TextBlock
                    {
                        Foreground = Brushes.White,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "Ready"
                    })
                }
            }
        };

        // Find in files
        var findInput = named("FindInput", new TextBox
        {
            Watermark = "Search all assemblies — any text (Enter to search, Esc to cancel)",
            FontSize = 13.5
        });
        findInput.KeyDown += OnFindKey;
        var findBox = named("FindBox", new Border
        {
            [Grid.RowProperty] = 1,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 60, 0, 0),
            Width = 620,
            [!Border.BackgroundProperty] = res("VsHeaderBg"),
            [!Border.BorderBrushProperty] = res("VsAccent"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            BoxShadow = BoxShadows.Parse("0 14 44 0 #90000000"),
            Child = new DockPanel
            {
                Margin = new Thickness(10),
                Children =
                {
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Left,
                        Text = "Find in Files",
                        [!TextBlock.ForegroundProperty] = res("VsTextDim"),
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 10, 0)
                    },
                    findInput
                }
            }
        });

        // Go to type or member
        var quickOpenInput = named("QuickOpenInput", new TextBox
        {
            [DockPanel.DockProperty] = Dock.Top,
            Watermark = "Go to type or member…",
            Margin = new Thickness(6),
            FontSize = 14
        });
        quickOpenInput.KeyDown += OnQuickOpenKey;
        quickOpenInput.TextChanged += OnQuickOpenChanged;
        var quickOpenList = named("QuickOpenList", new ListBox
        {
            MaxHeight = 440,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        });
        quickOpenList.DoubleTapped += OnQuickOpenActivated;
        var quickOpen = named("QuickOpen", new Border
        {
            [Grid.RowProperty] = 1,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 60, 0, 0),
            Width = 660,
            [!Border.BackgroundProperty] = res("VsHeaderBg"),
            [!Border.BorderBrushProperty] = res("VsAccent"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            BoxShadow = BoxShadows.Parse("0 14 44 0 #90000000"),
            Child = new DockPanel { Margin = new Thickness(4), Children = { quickOpenInput, quickOpenList } }
        });

        var root = named("Root", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                titleBar,
                workspace,
                statusBar,
                findBox,
                quickOpen,
                named("QuickInfoPopup", new Popup { Placement = PlacementMode.Pointer, IsLightDismissEnabled = false }),
                named("CrumbPopup", new Popup { Placement = PlacementMode.Bottom, IsLightDismissEnabled = true })
            }
        });

        Content = root;
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
