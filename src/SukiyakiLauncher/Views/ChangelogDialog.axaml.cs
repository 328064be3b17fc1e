/*
 * Window whose controls and layout come from the XAML markup that InitializeComponent loads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SukiyakiLauncher.ViewModels;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher.Views;

public partial class ChangelogDialog : Window
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
