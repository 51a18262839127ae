/*
 * Holds the settings of one small gauge and turns them into the SmallGaugeCurve that drives it.
 * Normalize sets the channel, repairs the source, migrates a legacy property name and rebuilds
 * exactly five points at 0, 25, 50, 75 and 100 percent, reusing stored points that match. Channel,
 * Output and the curve all come from Normalize, so it must run before the gauge is used. Each
 * change to MinValue, MaxValue or a point's Dac rebuilds the immutable curve and the points' value
 * labels, and the plugin reads DacFor and RestDac from that curve.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHubProGauge
{
    /// <summary>
    /// One of the six small pointer gauges. Its 0-100% needle range is mapped by a
    /// five-point calibration curve onto DAC values.
    /// </summary>
    public class ProGaugeSmallGaugeSettings : NotifyBase
    {
        /// <summary>
        /// Needle positions of the five calibration points. DefaultPoints and Normalize build the
        /// points in this ascending order.
        /// </summary>
        public static readonly int[] Percentages = { 0, 25, 50, 75, 100 };

        public static readonly IReadOnlyList<KeyValuePair<SmallGaugeSource, string>> Sources = new[]
        {
            Pair(SmallGaugeSource.FuelLevel, "Fuel level"),
            Pair(SmallGaugeSource.FuelPercent, "Fuel level %"),
            Pair(SmallGaugeSource.WaterTemperature, "Water temperature"),
            Pair(SmallGaugeSource.OilTemperature, "Oil temperature"),
            Pair(SmallGaugeSource.OilPressure, "Oil pressure"),
            Pair(SmallGaugeSource.TurboBar, "Turbo pressure (bar)"),
            Pair(SmallGaugeSource.TurboPercent, "Turbo %"),
            Pair(SmallGaugeSource.Throttle, "Throttle %"),
            Pair(SmallGaugeSource.Brake, "Brake %"),
            Pair(SmallGaugeSource.Clutch, "Clutch %"),
            Pair(SmallGaugeSource.CustomProperty, "SimHub property / formula")
        };

        /// <summary>
        /// Same source as the fallback Normalize uses for an undefined value.
        /// </summary>
        SmallGaugeSource source = SmallGaugeSource.FuelPercent;
        ExpressionValue formula = new ExpressionValue();

        bool enabled;
        double minValue;
        double maxValue = 100;
        /// <summary>
        /// Null until Normalize fills it.
        /// </summary>
        List<ProGaugeSmallGaugePoint> points;

        /// <summary>
        /// Legacy field read from older profiles. Normalize migrates it into the formula, as the
        /// relay settings do.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "CustomProperty")]
        string legacyPropertyName;

        public bool Enabled { get => enabled; set => Set(ref enabled, value); }

        public SmallGaugeSource Source
        {
            get => source;
            set { if (Set(ref source, value)) { OnPropertyChanged(nameof(IsCustomProperty)); OnPropertyChanged(nameof(Title)); } }
        }

        public ExpressionValue Formula { get => formula; set => Set(ref formula, value ?? new ExpressionValue()); }

        /// <summary>The engineering value displayed as 0%. Labels and conversion do not clamp it.</summary>
        public double MinValue
        {
            get => minValue;
            set { if (Set(ref minValue, value)) UpdateDerived(); }
        }

        /// <summary>The engineering value displayed as 100%. Labels and conversion do not clamp it.</summary>
        public double MaxValue
        {
            get => maxValue;
            set { if (Set(ref maxValue, value)) UpdateDerived(); }
        }

        public List<ProGaugeSmallGaugePoint> Points { get => points; set => Set(ref points, value); }

        [JsonIgnore] public int Channel { get; private set; }

        [JsonIgnore] public int Output => ProGaugeProtocol.SmallGaugeOutput(Channel);

        [JsonIgnore] public bool IsCustomProperty => Source == SmallGaugeSource.CustomProperty;

        /// <summary>
        /// First throws when Source is undefined, so this property is valid only after Normalize.
        /// </summary>
        [JsonIgnore] public string Title => $"Gauge {Channel} - {Sources.First(s => s.Key == Source).Value}";

        [JsonIgnore]
        internal SmallGaugeCurve Curve => curve;

        /// <summary>
        /// Volatile and replaced as a whole, so a reader on another thread sees either the old
        /// curve or the new one, never a partly built one. Empty maps every value to 0 until the
        /// first rebuild.
        /// </summary>
        volatile SmallGaugeCurve curve = SmallGaugeCurve.Empty;

        /// <summary>
        /// The default is 20 DAC steps per percent, giving 0, 500, 1000, 1500 and 2000.
        /// </summary>
        public static List<ProGaugeSmallGaugePoint> DefaultPoints() =>
            Percentages.Select(p => new ProGaugeSmallGaugePoint { Percent = p, Dac = p * 20 }).ToList();

        /// <summary>
        /// Normalizes persisted, edited or programmatically supplied settings. An invalid
        /// source falls back to FuelPercent and missing calibration points get their defaults.
        /// </summary>
        public void Normalize(int channel)
        {
            Channel = channel;
            if (!Enum.IsDefined(typeof(SmallGaugeSource), source)) Source = SmallGaugeSource.FuelPercent;
            formula = ProGaugeFormula.Migrate(formula, legacyPropertyName);
            legacyPropertyName = null;

            // Handlers are detached first, so repeated Normalize calls do not stack subscriptions.
            if (Points != null)
                foreach (var p in Points.Where(p => p != null)) p.PropertyChanged -= Point_PropertyChanged;
            var defaults = DefaultPoints();
            var current = Points ?? defaults;
            // Each default percent takes the first stored point with that percent, or else the
            // default point. The result always has five ascending points, and extra, duplicate or
            // null stored points are dropped. For example, stored points at 0 and 50 keep their
            // DAC values, while 25, 75 and 100 get 500, 1500 and 2000.
            Points = defaults
                .Select(d => current.FirstOrDefault(p => p != null && p.Percent == d.Percent) ?? d)
                .ToList();
            // Each point learns its gauge's output and is watched for Dac edits.
            foreach (var p in Points) { p.Output = Output; p.PropertyChanged += Point_PropertyChanged; }
            UpdateDerived();
            OnPropertyChanged(nameof(Title));
        }

        /// <summary>
        /// Restores the factory configuration for this gauge only. Enabled state and source stay unchanged.
        /// </summary>
        public void ResetToDefaults()
        {
            // Clearing Points makes Normalize rebuild all five points from the defaults. Meanwhile
            // the MinValue and MaxValue setters call UpdateDerived, which returns early while
            // Points is null.
            Points = null;
            MinValue = 0;
            MaxValue = 100;
            Normalize(Channel);
        }

        internal int DacFor(double value) => curve.DacFor(value);
        internal int RestDac => curve.RestDac;

        void Point_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Dac edits change the curve.
            if (e.PropertyName == nameof(ProGaugeSmallGaugePoint.Dac)) UpdateDerived();
        }

        void UpdateDerived()
        {
            if (Points == null) return;
            // After Normalize the DAC array follows Percentages, so entry i sits i quarter steps
            // between minValue and maxValue.
            curve = new SmallGaugeCurve(minValue, maxValue, Points.Select(p => p.Dac).ToArray());
            foreach (var p in Points)
            {
                // For example, a minimum of 60 and a maximum of 120 give labels 60, 75, 90, 105
                // and 120.
                var value = minValue + (maxValue - minValue) * p.Percent / 100.0;
                // Rounded to two decimals and formatted for the user's culture, because the label
                // is for display only.
                p.ValueLabel = Math.Round(value, 2).ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        static KeyValuePair<SmallGaugeSource, string> Pair(SmallGaugeSource source, string label) =>
            new KeyValuePair<SmallGaugeSource, string>(source, label);
    }

    public class ProGaugeSmallGaugePoint : NotifyBase
    {
        int percent;
        int dac;
        string valueLabel;

        public int Percent { get => percent; set { if (Set(ref percent, value)) OnPropertyChanged(nameof(PercentLabel)); } }
        /// <summary>
        /// Every write is clamped to the range 0 through MaxDacValue.
        /// </summary>
        public int Dac { get => dac; set => Set(ref dac, Math.Max(0, Math.Min(ProGaugeProtocol.MaxDacValue, value))); }

        [JsonIgnore] public string PercentLabel => Percent + "%";
        [JsonIgnore] public string ValueLabel { get => valueLabel; set => Set(ref valueLabel, value); }
        [JsonIgnore] public int MaxDac => ProGaugeProtocol.MaxDacValue;
        /// <summary>
        /// Set by the owning gauge's Normalize.
        /// </summary>
        [JsonIgnore] public int Output { get; internal set; }
    }
}
