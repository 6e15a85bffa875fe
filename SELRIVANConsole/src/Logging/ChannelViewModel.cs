/*
 * Holds one chart channel's state: visibility (initially taken from the definition), min/max/avg
 * computed from a sample list through the definition's selector, and an optional cursor value.
 * StatsText is a plain computed property, so ComputeStats and SetCursorValue raise its change
 * notification themselves after updating the values it reads. Changing IsVisible fires
 * VisibilityChanged with this instance.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SELRIVANConsole.Logging.Models;

namespace SELRIVANConsole.Logging
{
    /// <summary>One chart channel: visibility, summary statistics and the value at the cursor.</summary>
    public partial class ChannelViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isVisible;
        [ObservableProperty]
        private double _min;
        [ObservableProperty]
        private double _max;
        [ObservableProperty]
        private double _avg;
        [ObservableProperty]
        private bool _hasCursorValue;

        public ChannelDefinition Definition { get; }

        public string Key => Definition.Key;
        public string DisplayName => Definition.DisplayName;
        public string Unit => Definition.Unit;
        public string Group => Definition.Group;
        public string ColorHex => Definition.ColorHex;

        public string UnitLabel => !string.IsNullOrEmpty(Unit) ? Unit : "";

        /// <summary>
        /// Numbers show at most three decimals, so 12.34567 renders as "12.346" and 5 as "5".
        /// </summary>
        public string StatsText => HasCursorValue
            ? $"cur {CursorValue:0.###}  ·  min {Min:0.###}  ·  max {Max:0.###}  ·  avg {Avg:0.###}"
            : $"min {Min:0.###}  ·  max {Max:0.###}  ·  avg {Avg:0.###}";

        [ObservableProperty]
        private double _cursorValue = double.NaN;

        public ChannelViewModel(ChannelDefinition def)
        {
            Definition = def;
            // Assigning the backing field rather than the generated property raises no change
            // notification and no VisibilityChanged during construction.
            _isVisible = def.DefaultVisible;
        }

        public void ComputeStats(IReadOnlyList<LogSample> samples)
        {
            // An empty list resets the statistics to zero instead of leaving the previous
            // session's values.
            if (samples.Count == 0)
            {
                Min = Max = Avg = 0;
                OnPropertyChanged(nameof(StatsText));
                return;
            }

            // These seeds make the first sample replace both bounds. A NaN value fails both
            // comparisons, so it leaves lo and hi alone but makes sum, and so Avg, NaN.
            double lo = double.MaxValue;
            double hi = double.MinValue;
            double sum = 0;
            Func<LogSample, double> selector = Definition.Selector;
            for (int i = 0; i < samples.Count; i++)
            {
                double v = selector(samples[i]);
                if (v < lo) lo = v;
                if (v > hi) hi = v;
                sum += v;
            }
            Min = lo;
            Max = hi;
            Avg = sum / samples.Count;
            OnPropertyChanged(nameof(StatsText));
        }

        public void SetCursorValue(double value, bool has)
        {
            CursorValue = value;
            HasCursorValue = has;
            OnPropertyChanged(nameof(StatsText));
        }

        public event Action<ChannelViewModel>? VisibilityChanged;

        /// <summary>
        /// This is the hook the toolkit generates for IsVisible; it runs only when the value
        /// actually changes.
        /// </summary>
        partial void OnIsVisibleChanged(bool value) => VisibilityChanged?.Invoke(this);
    }
}
