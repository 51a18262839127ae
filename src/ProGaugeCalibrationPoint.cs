using Newtonsoft.Json;

namespace SimHubProGauge
{
    /// <summary>
    /// One user-defined point of a gauge's ppm curve: the desired ppm rate for a
    /// needle position (percent of the gauge's full travel).
    /// </summary>
    public class ProGaugeCalibrationPoint : NotifyBase
    {
        /// <summary>
        /// Percent, not the position in a list, ties this point to a needle position.
        /// </summary>
        int percent;
        int ppm;
        int minPpm;
        int maxPpm;
        string valueLabel;

        public int Percent
        {
            get => percent;
            set { if (Set(ref percent, value)) OnPropertyChanged(nameof(PercentLabel)); }
        }

        public int Ppm
        {
            get => ppm;
            set => Set(ref ppm, Clamp(value));
        }

        /// <summary>The needle position as shown in the UI, e.g. "50%".</summary>
        [JsonIgnore]
        public string PercentLabel => Percent + "%";

        /// <summary>The engineering value this point corresponds to.</summary>
        [JsonIgnore]
        public string ValueLabel
        {
            get => valueLabel;
            set => Set(ref valueLabel, value);
        }

        /// <summary>The lowest rate allowed for this point.</summary>
        [JsonIgnore]
        public int MinPpm => minPpm;

        /// <summary>The highest rate allowed for this point.</summary>
        [JsonIgnore]
        public int MaxPpm => maxPpm;

        [JsonIgnore]
        public ProGaugeKind Kind { get; private set; }

        /// <summary>Bounds a point's ppm to the target motor's range.</summary>
        internal void SetLimits(ProGaugeKind kind, int min, int max)
        {
            // Kind and limits are stored before the re-clamp below so the stored ppm is checked
            // against the new range.
            Kind = kind;
            minPpm = min;
            maxPpm = max;
            Ppm = ppm; // re-clamp to the new range
            OnPropertyChanged(nameof(MinPpm));
            OnPropertyChanged(nameof(MaxPpm));
        }

        /// <summary>
        /// A maxPpm of zero or less means SetLimits has not run yet, so values pass unchanged. Once
        /// limits exist, a min of 100 and max of 800 turn 900 into 800.
        /// </summary>
        int Clamp(int value) => maxPpm > 0 ? System.Math.Max(minPpm, System.Math.Min(maxPpm, value)) : value;
    }
}
