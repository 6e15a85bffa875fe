/*
 * Holds whether the live view is active as state the UI can bind to.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ScottPlot;

namespace SELRIVANConsole.ViewModels;

public partial class LiveViewModel : ObservableObject
{
    /// <summary>
    /// The MVVM toolkit turns this field into a public IsActive property that raises
    /// PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private bool _isActive;

    public LiveViewModel(MainViewModel main)
    {
    }

    public void OnSessionChanged()
    {
    }
}
