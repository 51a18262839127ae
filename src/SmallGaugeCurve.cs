using System;

namespace SimHubProGauge
{
    /// <summary>
    /// Immutable piecewise-linear mapping from an engineering value onto DAC values placed
    /// at equal steps between the minimum and maximum value.
    /// </summary>
    internal sealed class SmallGaugeCurve
    {
        /// <summary>
        /// Two zero DACs over 0..1, so every value drives DAC 0 until Normalize builds a real
        /// curve.
        /// </summary>
        public static readonly SmallGaugeCurve Empty = new SmallGaugeCurve(0, 1, new int[2]);

        readonly double min;
        readonly double max;
        readonly int[] dac;

        public SmallGaugeCurve(double min, double max, int[] dac)
        {
            this.min = min;
            this.max = max;
            this.dac = dac;
        }

        public int RestDac => dac[0];

        public int DacFor(double value)
        {
            // NaN, infinity or a zero-width range all drive the rest DAC.
            if (double.IsNaN(value) || double.IsInfinity(value) || max == min) return dac[0];

            var last = dac.Length - 1;
            // With min 0, max 100 and five DACs, 60 gives position 2.4. With the default DACs 1000
            // and 1500, that yields 1000 + 0.4 × 500 = 1200.
            var position = (value - min) / (max - min) * last;
            // Values outside the range stick at the end DACs.
            if (position <= 0) return dac[0];
            if (position >= last) return dac[last];

            var index = (int)position;
            var fraction = position - index;
            return (int)Math.Round(dac[index] + (dac[index + 1] - dac[index]) * fraction);
        }
    }
}
