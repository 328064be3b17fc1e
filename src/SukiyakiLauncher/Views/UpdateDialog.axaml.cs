/*
 * Window whose controls and layout are loaded from XAML markup into this instance when
 * InitializeComponent runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SukiyakiLauncher.Controls;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.ViewModels;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher.Views;

public partial class UpdateDialog : Window
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
