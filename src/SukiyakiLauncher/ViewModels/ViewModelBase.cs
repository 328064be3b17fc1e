using CommunityToolkit.Mvvm.ComponentModel;

namespace SukiyakiLauncher.ViewModels;

/// <summary>Base of the launcher's view models: property-change notification.</summary>
public abstract class ViewModelBase : ObservableObject
{
}

/// <summary>How a game card is tinted: plain, an update waiting, or the game running.</summary>
public enum CardTone
{
    Neutral,
    Update,
    Running,
}
