/*
 * Turns a LogSeverity into one of three shared immutable brushes for bindings. Warning and Error
 * each get their own colour, and every other severity gets the normal brush. The converter only
 * works one way.
 */
using System;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data.Converters;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Converters;

/// <summary>
/// Maps a LogSeverity to its foreground brush.
/// </summary>
public sealed class SeverityToBrushConverter : IValueConverter
{
    /// <summary>
    /// Single shared instance. The converter keeps no per-instance state, so one object can serve
    /// every binding.
    /// </summary>
    public static readonly SeverityToBrushConverter Instance = new();

    private static readonly IBrush Normal = new ImmutableSolidColorBrush(
        Color.FromRgb(0xD7, 0xDB, 0xE1));
    private static readonly IBrush Warning = new ImmutableSolidColorBrush(
        Color.FromRgb(0xF0, 0xA4, 0x43));
    private static readonly IBrush Error = new ImmutableSolidColorBrush(
        Color.FromRgb(0xFF, 0x6E, 0x6E));

    public static IBrush BrushFor(LogSeverity severity) => severity switch
    {
        LogSeverity.Warning => Warning,
        LogSeverity.Error => Error,
        _ => Normal,
    };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-LogSeverity value falls back to the normal brush instead of throwing.
        if (value is not LogSeverity severity)
        {
            return Normal;
        }

        return BrushFor(severity);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
