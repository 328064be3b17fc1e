using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using System.Text.RegularExpressions;

namespace SukiyakiLauncher.Controls;

/// <summary>
/// Very small inline-markdown applier for SelectableTextBlock: adds
/// [text](url) links + **bold** on top of a (escaped) string, keeping the
/// host element's styles. Intended for a single paragraph of plain text.
/// </summary>
public class InlineMarkdown : AvaloniaObject
{
    /// <summary>The markdown text; each change rebuilds the host's inlines.</summary>
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<InlineMarkdown, SelectableTextBlock, string?>("Text");

    // The links of the current text, as ranges of the host's characters.
    private static readonly AttachedProperty<List<(int Start, int End, Uri Uri)>?> LinksProperty =
        AvaloniaProperty.RegisterAttached<InlineMarkdown, SelectableTextBlock, List<(int, int, Uri)>?>("Links");

    private static readonly Regex Token = new(@"\*\*(.+?)\*\*|\[([^\]]+)\]\(([^)\s]+)\)");

    private static Cursor? _hand;

    static InlineMarkdown()
    {
        TextProperty.Changed.AddClassHandler<SelectableTextBlock>((host, e) => Apply(host, e.NewValue as string));
        // Links are runs, so they wrap and select with the text; a click finds its link through
        // the host's layout. Selection handles the press, hence handledEventsToo.
        InputElement.PointerReleasedEvent.AddClassHandler<SelectableTextBlock>(OnReleased, handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<SelectableTextBlock>((host, e) =>
        {
            if (host.GetValue(LinksProperty) is null) return;
            if (LinkAt(host, e) is null) host.ClearValue(InputElement.CursorProperty);
            else host.Cursor = _hand ??= new Cursor(StandardCursorType.Hand);
        }, handledEventsToo: true);
    }

    public static string? GetText(SelectableTextBlock host) => host.GetValue(TextProperty);

    public static void SetText(SelectableTextBlock host, string? value) => host.SetValue(TextProperty, value);

    private static void Apply(SelectableTextBlock host, string? text)
    {
        text ??= "";
        var inlines = new InlineCollection();
        var links = new List<(int, int, Uri)>();
        var length = 0;
        void Add(string s, Action<Run>? style = null)
        {
            var run = new Run(s);
            style?.Invoke(run);
            inlines.Add(run);
            length += s.Length;
        }

        var at = 0;
        foreach (Match m in Token.Matches(text))
        {
            if (m.Index > at) Add(text[at..m.Index]);
            at = m.Index + m.Length;
            var label = m.Groups[2].Value;
            if (m.Groups[1].Success)
                Add(m.Groups[1].Value, r => r.FontWeight = FontWeight.Bold);
            else if (Uri.TryCreate(m.Groups[3].Value, UriKind.Absolute, out var uri)
                     && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                links.Add((length, length + label.Length, uri));
                Add(label, r =>
                {
                    r.Foreground = Application.Current?.FindResource("Accent") as IBrush ?? Brushes.DeepSkyBlue;
                    r.TextDecorations = TextDecorations.Underline;
                });
            }
            else
                Add(label); // only web links open; any other target shows as its plain label
        }
        if (at < text.Length) Add(text[at..]);

        host.Inlines = inlines;
        host.SetValue(LinksProperty, links.Count > 0 ? links : null);
    }

    private static Uri? LinkAt(SelectableTextBlock host, PointerEventArgs e)
    {
        var p = e.GetPosition(host);
        var hit = host.TextLayout.HitTestPoint(new Point(p.X - host.Padding.Left, p.Y - host.Padding.Top));
        var i = hit.CharacterHit.FirstCharacterIndex;
        return hit.IsInside && host.GetValue(LinksProperty) is { } links
            ? links.FirstOrDefault(l => i >= l.Start && i < l.End).Uri
            : null;
    }

    private static void OnReleased(SelectableTextBlock host, PointerReleasedEventArgs e)
    {
        // A drag that selected text is not a click.
        if (e.InitialPressMouseButton != MouseButton.Left || host.SelectionStart != host.SelectionEnd) return;
        if (LinkAt(host, e) is { } uri)
            _ = TopLevel.GetTopLevel(host)?.Launcher.LaunchUriAsync(uri);
    }
}
