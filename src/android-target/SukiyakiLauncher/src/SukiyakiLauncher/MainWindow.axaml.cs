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
            text.Bind(Views.InlineMarkdown.TextProperty, new Binding());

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
            summary.Bind(Views.InlineMarkdown.TextProperty, new Binding("Summary"));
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
}
