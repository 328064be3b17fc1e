using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SukiyakiLauncher.Controls;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.ViewModels;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher;

public partial class MainWindow : Window
{
    private readonly ScrollViewer? _logScroll;

    /// <summary>
    /// Loads the window, registers the changelog templates its XAML uses, and joins it to a
    /// new <see cref="MainViewModel"/>.
    /// </summary>
    public MainWindow()
    {
        // The XAML refers to these by name and the release template finds "NoteItem" when it
        // builds a release, so they are in place before the XAML loads. The factories only
        // look up the brushes when a template is used.
        Resources["NoteItem"] = CreateNoteItemTemplate();
        Resources["ReleaseTemplate"] = CreateReleaseTemplate();
        Resources["NotesPanel"] = CreateNotesPanelTemplate();
        InitializeComponent();
        _logScroll = this.FindControl<ScrollViewer>("LogScroll");

        var vm = new MainViewModel
        {
            PickInstallFolderAsync = PickFolderAsync,
            PickImageFilesAsync = PickImageFilesAsync,
            CopyToClipboardAsync = text => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask,
        };
        vm.LogAppended += ScrollLogToEnd;
        DataContext = vm;

        Opened += async (_, _) => await vm.InitializeAsync();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Bulleted note line: accent dot on the left, markdown text on the right.
    private IDataTemplate CreateNoteItemTemplate()
    {
        return new FuncDataTemplate<string>((_, _) =>
        {
            var text = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                LineHeight = 21,
                Foreground = this.FindResource("FgBody") as IBrush
            };
            Grid.SetColumn(text, 1);
            text.Bind(InlineMarkdown.TextProperty, new Binding());

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("17,*"),
                Margin = new Thickness(0, 0, 0, 6),
                Children =
                {
                    new Ellipse
                    {
                        Width = 5,
                        Height = 5,
                        Fill = this.FindResource("Accent") as IBrush,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(1, 8, 0, 0)
                    },
                    text
                }
            };
        });
    }

    // One release: summary, then the "new" and "fixes" sections.
    private IDataTemplate CreateReleaseTemplate()
    {
        return new FuncDataTemplate<ChangelogReleaseVm>((_, _) =>
        {
            var summary = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                LineHeight = 21,
                Foreground = this.FindResource("FgBody") as IBrush
            };
            summary.Bind(InlineMarkdown.TextProperty, new Binding("Summary"));
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));

            return new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    summary,
                    CreateNoteSection("HasNew", "new", "NEW", "NewItems"),
                    CreateNoteSection("HasFixes", "fix", "FIXES", "FixItems")
                }
            };
        });
    }

    private StackPanel CreateNoteSection(string visiblePath, string chipClass, string chipText, string itemsPath)
    {
        var items = new ItemsControl
        {
            ItemTemplate = this.FindResource("NoteItem") as IDataTemplate
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));

        var section = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new Border
                {
                    Classes = { "chip", chipClass },
                    Child = new TextBlock { Text = chipText }
                },
                items
            }
        };
        section.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return section;
    }

    private static ITemplate<Panel?> CreateNotesPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 5 });
    }

    // Opens the folder picker at the given folder (or its nearest existing parent); "" when cancelled.
    private async Task<string> PickFolderAsync(string start)
    {
        var options = new FolderPickerOpenOptions { Title = "Choose the install folder" };
        var dir = string.IsNullOrWhiteSpace(start) ? null : start;
        while (dir != null && !Directory.Exists(dir))
            dir = System.IO.Path.GetDirectoryName(dir);
        if (dir != null)
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(dir);

        var picked = await StorageProvider.OpenFolderPickerAsync(options);
        return picked.Count > 0 ? picked[0].TryGetLocalPath() ?? "" : "";
    }

    // Lets the user pick up to max images; returns their local paths.
    private async Task<IReadOnlyList<string>> PickImageFilesAsync(int max)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose screenshots",
            AllowMultiple = max > 1,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        return picked.Select(f => f.TryGetLocalPath()).OfType<string>().Take(max).ToList();
    }

    // After layout, so the new lines are measured and the end is the real end.
    private void ScrollLogToEnd() =>
        Dispatcher.UIThread.Post(() => _logScroll?.ScrollToEnd(), DispatcherPriority.Background);
}
