/*
 * Declares a Window that takes its controls from XAML, and ChecksumChoice, which derives from
 * ObservableObject so bound views see its property changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher.Views;

public partial class ModSettingsDialog : Window
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

public partial class ChecksumChoice : ObservableObject
{
}
