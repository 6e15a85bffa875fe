using CommunityToolkit.Mvvm.ComponentModel;

namespace SELRIVANConsole.ViewModels;

/// <summary>One editable cell of a map table: its position, its value and optional bounds.</summary>
public partial class FloatCell : ObservableObject
{
    [ObservableProperty] private float _value;

    public int Index { get; init; }
    public float? MinValue { get; init; }
    public float? MaxValue { get; init; }
}
