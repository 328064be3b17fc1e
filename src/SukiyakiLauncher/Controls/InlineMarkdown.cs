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

    // The link ranges of the current text, in the host's character positions.
    private static readonly AttachedProperty<IReadOnlyList<Link>?> LinksProperty =
        AvaloniaProperty.RegisterAttached<InlineMarkdown, SelectableTextBlock, IReadOnlyList<Link>?>("Links");

    private static readonly Regex Token = new(@"\*\*(.+?)\*\*|\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);

    private static readonly IBrush FallbackAccent = new SolidColorBrush(Color.Parse("#008FEC"));

    private sealed record Link(int Start, int End, Uri Uri);

    static InlineMarkdown()
    {
        TextProperty.Changed.AddClassHandler<SelectableTextBlock>((host, e) => Apply(host, e.NewValue as string));
        // Links are runs, not controls, so the text wraps and selects as one; a click is
        // mapped to a character through the host's layout. Selecting handles the press, hence handledEventsToo.
        InputElement.PointerReleasedEvent.AddClassHandler<SelectableTextBlock>(OnReleased, handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<SelectableTextBlock>(OnMoved, handledEventsToo: true);
    }

    public static string? GetText(SelectableTextBlock host) => host.GetValue(TextProperty);

    public static void SetText(SelectableTextBlock host, string? value) => host.SetValue(TextProperty, value);

    private static void Apply(SelectableTextBlock host, string? text)
    {
        var inlines = new InlineCollection();
        var links = new List<Link>();
        var length = 0;
        void Plain(string s)
        {
            if (s.Length == 0) return;
            inlines.Add(new Run(s));
            length += s.Length;
        }

        var at = 0;
        foreach (Match m in Token.Matches(text ?? ""))
        {
            Plain(text![at..m.Index]);
            at = m.Index + m.Length;
            if (m.Groups[1].Success)
            {
                inlines.Add(new Run(m.Groups[1].Value) { FontWeight = FontWeight.Bold });
                length += m.Groups[1].Length;
            }
            else if (Uri.TryCreate(m.Groups[3].Value, UriKind.Absolute, out var uri)
                     && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var label = m.Groups[2].Value;
                inlines.Add(new Run(label)
                {
                    Foreground = Application.Current?.FindResource("Accent") as IBrush ?? FallbackAccent,
                    TextDecorations = TextDecorations.Underline,
                });
                links.Add(new Link(length, length + label.Length, uri));
                length += label.Length;
            }
            else
            {
                // Only web links open; any other target shows as its plain label.
                Plain(m.Groups[2].Value);
            }
        }
        Plain(text is null ? "" : text[at..]);

        host.Inlines = inlines;
        host.SetValue(LinksProperty, links.Count > 0 ? links : null);
    }

    private static Link? LinkAt(SelectableTextBlock host, PointerEventArgs e)
    {
        if (host.GetValue(LinksProperty) is not { } links) return null;
        var p = e.GetPosition(host);
        var hit = host.TextLayout.HitTestPoint(new Point(p.X - host.Padding.Left, p.Y - host.Padding.Top));
        if (!hit.IsInside) return null;
        var index = hit.CharacterHit.FirstCharacterIndex;
        return links.FirstOrDefault(l => index >= l.Start && index < l.End);
    }

    private static void OnReleased(SelectableTextBlock host, PointerReleasedEventArgs e)
    {
        // A drag that selected text is not a click.
        if (e.InitialPressMouseButton != MouseButton.Left || host.SelectionStart != host.SelectionEnd) return;
        if (LinkAt(host, e) is not { } link) return;
        _ = TopLevel.GetTopLevel(host)?.Launcher.LaunchUriAsync(link.Uri);
    }

    private static void OnMoved(SelectableTextBlock host, PointerEventArgs e)
    {
        if (host.GetValue(LinksProperty) is null) return;
        if (LinkAt(host, e) is not null)
            host.Cursor = new Cursor(StandardCursorType.Hand);
        else
            host.ClearValue(InputElement.CursorProperty);
    }
}
