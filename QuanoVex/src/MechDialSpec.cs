namespace QuanoVex
{
    /// <param name="ScaleMin">Start of the panel scale (e.g. 0).</param>
    /// <param name="ScaleMax">End of the panel scale (e.g. 4).</param>
    /// <param name="MajorStep">Spacing for the longer ticks and numbers.</param>
    /// <param name="MinorStep">Spacing for the shorter ticks.</param>
    /// <param name="LabelEvery">Number only every n-th line on the face.</param>
    /// <param name="LabelFormat">Number format, e.g. "0" or "0.#".</param>
    /// <param name="BandMin">Lower limit as a reading (e.g. the minimum angle), or null.</param>
    /// <param name="BandMax">Upper limit as a reading (e.g. the maximum angle).</param>
    /// <param name="BandMinLabel">Text next to the lower limit mark (e.g. "MIN"), or empty.</param>
    /// <param name="BandMaxLabel">Text next to the upper limit mark (e.g. "MAX").</param>
    /// <param name="Target">The value that must be reached, or null.</param>
    /// <param name="Zone">Whether it is high, low or inside.</param>
    /// <param name="CenterText">The reading, formatted, for the centre.</param>
    /// <param name="SubText">Short status it gives, for the centre.</param>
    public sealed record MechDialSpec(
        double ScaleMin,
        double ScaleMax,
        double MajorStep,
        double MinorStep,
        int LabelEvery,
        string LabelFormat,
        double? BandMin,
        double? BandMax,
        string BandMinLabel,
        string BandMaxLabel,
        double? Target,
        MechDialZone Zone,
        string CenterText,
        string SubText)
    {
        /// <summary>Nothing recognised: the panel meter stays idle.</summary>
        public static MechDialSpec Empty { get; } = new(
            ScaleMin: 0,
            ScaleMax: 4,
            MajorStep: 1,
            MinorStep: 0.5,
            LabelEvery: 1,
            LabelFormat: "0",
            BandMin: null,
            BandMax: null,
            BandMinLabel: "",
            BandMaxLabel: "",
            Target: null,
            Zone: MechDialZone.Idle,
            CenterText: "—",
            SubText: "");
    }
}
