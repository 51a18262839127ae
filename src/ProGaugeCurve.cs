using System;
using System.Collections.Generic;
using System.Linq;

namespace SimHubProGauge
{
    /// <summary>
    /// A gauge's configured calibration curve: calibration points mapping a
    /// percentage of the full-scale value to a pulse rate.
    ///
    /// The sorted per-mille table is derived once when the curve is built
    /// rather than for every lookup.
    ///
    /// Values below the lowest calibration point give a rate of zero.
    /// </summary>
    internal sealed class ProGaugeCurve
    {
        public static readonly ProGaugeCurve Empty = new ProGaugeCurve(0, new ProGaugeCalibrationPoint[0]);

        private readonly double fullScale;
        private readonly int[] permille;
        private readonly int[] ppms;

        public ProGaugeCurve(double fullScale, IEnumerable<ProGaugeCalibrationPoint> points)
        {
            this.fullScale = fullScale;

            var sorted = points.OrderBy(p => p.Percent).ToArray();
            // Per-mille keeps 0.1% resolution in integer comparisons, so 25% becomes 250.
            permille = sorted.Select(p => p.Percent * 10).ToArray();
            ppms = sorted.Select(p => p.Ppm).ToArray();
        }

        /// <summary>
        /// Pulses per minute for an input value, interpolating between the
        /// neighbouring calibration points.
        /// </summary>
        public int PpmFor(double value)
        {
            if (value <= 0 || fullScale <= 0 || permille.Length == 0) return 0;

            // For example, full scale 8000 and value 2200 give 275, halfway between 25% and 30%,
            // so the result is the mean of those two rates. Inputs above full scale are held at
            // 1000.
            int mille = (int)Math.Min(1000, (value * 1000) / fullScale);
            if (mille < permille[0]) return 0;

            // mille is already at least permille[i - 1] here, so mille < permille[i] means the two
            // differ. The division below therefore cannot be by zero, even with duplicate
            // percentages.
            for (int i = 1; i < permille.Length; i++)
            {
                if (mille < permille[i])
                {
                    double fraction = (double)(mille - permille[i - 1]) / (permille[i] - permille[i - 1]);
                    return (int)Math.Round(ppms[i - 1] + fraction * (ppms[i] - ppms[i - 1]));
                }
            }

            // At or above the last point, the last rate is held.
            return ppms[ppms.Length - 1];
        }
    }
}
