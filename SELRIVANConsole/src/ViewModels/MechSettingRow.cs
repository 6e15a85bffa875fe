using CommunityToolkit.Mvvm.ComponentModel;
using QuanoVex;

namespace SELRIVANConsole.ViewModels;

/// <summary>
/// A view-model row for one mech setting and its current value.
/// The spec itself (label, help, range, unit) comes from <see cref="Def"/>.
/// </summary>
public partial class MechSettingRow : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public Value property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private float _value;

    /// <summary>Fixed spec for this setting (label, help, range, unit).</summary>
    public required MechSettingDef Def { get; init; }

    /// <summary>Value as most recently loaded; null until then.</summary>
    public float? Loaded { get; set; }

    /// <summary>
    /// The unit is appended in parentheses only when it is non-empty.
    /// </summary>
    public string Label => string.IsNullOrEmpty(Def.Unit) ? Def.Label : $"{Def.Label} ({Def.Unit})";

    /// <summary>
    /// Read-only settings show only their help text, with no range or default appended. Numbers use
    /// "0.#" formatting, so a Min of 2.25 shows as "2.3" and 10 shows as "10".
    /// </summary>
    public string Help => Def.ReadOnly
        ? Def.Help
        : $"{Def.Help} Range {Def.Min:0.#}–{Def.Max:0.#}, default {Def.Default:0.#}.";

    public bool IsEditable => !Def.ReadOnly;
}
