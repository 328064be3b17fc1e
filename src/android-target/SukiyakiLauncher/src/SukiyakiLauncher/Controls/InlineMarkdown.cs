using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace SukiyakiLauncher.Controls;

/// <summary>
/// Very small inline-markdown applier for SelectableTextBlock: adds
/// [text](url) links + **bold** on top of a (escaped) string, keeping the
/// host element's styles. Intended for a single paragraph of plain text.
/// </summary>
public class InlineMarkdown : AvaloniaObject
{
}
