/*
 * Checks the six small-gauge settings: how Normalize repairs the list, channels and points, what
 * ResetToDefaults keeps, how labels and DAC values follow the range, and how SmallGaugeCurve maps
 * a reading to a DAC value.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SimHubProGauge.Tests
{
    public class SmallGaugeTests
    {
        [Fact]
        public void NormalizeKeepsSixGaugesAndFillsTheirDefaults()
        {
            // Nine entries go in: a null, one with an unknown source and messy points, then seven
            // Brake gauges.
            var controller = new ProGaugeControllerSettings
            {
                SmallGauges = new List<ProGaugeSmallGaugeSettings>
                {
                    null,
                    new ProGaugeSmallGaugeSettings { Source = (SmallGaugeSource)99, Points = new List<ProGaugeSmallGaugePoint>
                    {
                        new ProGaugeSmallGaugePoint { Percent = 50, Dac = 3000 },
                        new ProGaugeSmallGaugePoint { Percent = 50, Dac = 100 },
                        new ProGaugeSmallGaugePoint { Percent = 60, Dac = 100 },
                    } },
                }.Concat(Enumerable.Range(0, 7).Select(_ => new ProGaugeSmallGaugeSettings { Source = SmallGaugeSource.Brake })).ToList()
            };
            controller.Normalize();

            // The null entry is dropped and the list cut to six, so the unknown-source entry
            // becomes gauge 1 on channel 1 and output 2, taking the default fuel source.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, controller.SmallGauges.Select(g => g.Channel));
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, controller.SmallGauges.Select(g => g.Output));
            var first = controller.SmallGauges[0];
            Assert.Equal(SmallGaugeSource.FuelPercent, first.Source);
            Assert.Equal("Gauge 1 - Fuel level %", first.Title);
            Assert.Equal(new[] { 0, 25, 50, 75, 100 }, first.Points.Select(p => p.Percent));
            // The defaults step 500 per 25% from 0 to 2000; the first 50% point wins with 3000,
            // and the 60% point is dropped.
            Assert.Equal(new[] { 0, 500, 3000, 1500, 2000 }, first.Points.Select(p => p.Dac));
            Assert.All(first.Points, p => Assert.Equal(2, p.Output));
            Assert.Equal(SmallGaugeSource.Brake, controller.SmallGauges[5].Source);
            Assert.Equal(new[] { 0, 500, 1000, 1500, 2000 }, controller.SmallGauges[5].Points.Select(p => p.Dac));
        }

        [Fact]
        public void ResetRestoresRangeAndPointsButKeepsEnabledAndSource()
        {
            var gauge = new ProGaugeSmallGaugeSettings { Enabled = true, Source = SmallGaugeSource.OilTemperature, MinValue = 50, MaxValue = 150 };
            gauge.Normalize(4);
            gauge.Points[2].Dac = 4000;
            // 25% of the range 50 to 150 is 75, and DacFor(100) lands on the 50% point, which is
            // now 4000.
            Assert.Equal("75", gauge.Points[1].ValueLabel);
            Assert.Equal(4000, gauge.DacFor(100));

            gauge.ResetToDefaults();

            // Reset keeps Enabled, Source and Channel but restores the range 0 to 100 and the
            // default DACs, so 50 gives 1000.
            Assert.True(gauge.Enabled);
            Assert.Equal(SmallGaugeSource.OilTemperature, gauge.Source);
            Assert.Equal(4, gauge.Channel);
            Assert.Equal(0, gauge.MinValue);
            Assert.Equal(100, gauge.MaxValue);
            Assert.Equal(1000, gauge.Points[2].Dac);
            Assert.Equal("25", gauge.Points[1].ValueLabel);
            Assert.Equal(1000, gauge.DacFor(50));
        }

        [Fact]
        public void LabelsAndCurveFollowTheRangeAndTheDacs()
        {
            var gauge = new ProGaugeSmallGaugeSettings();
            gauge.Normalize(1);
            gauge.MaxValue = 120;
            // 25% of 0 to 120 is 30, and the Dac setter holds 5000 at the 12-bit maximum of 4095.
            Assert.Equal("30", gauge.Points[1].ValueLabel);
            gauge.Points[1].Dac = 5000;
            Assert.Equal(4095, gauge.Points[1].Dac);
            Assert.Equal(4095, gauge.DacFor(30));
        }

        [Fact]
        public void CurveInterpolatesAndSticksAtItsEnds()
        {
            var curve = new SmallGaugeCurve(0, 100, new[] { 100, 500, 1000, 1500, 2000 });
            // 60 is position 2.4: 1000 + 0.4 × 500.
            Assert.Equal(1200, curve.DacFor(60));
            // Readings beyond the range hold the end values, but NaN and infinity fall back to
            // RestDac, the first value, even for positive infinity.
            Assert.Equal(100, curve.DacFor(-5));
            Assert.Equal(2000, curve.DacFor(250));
            Assert.Equal(100, curve.DacFor(double.NaN));
            Assert.Equal(100, curve.DacFor(double.PositiveInfinity));
            Assert.Equal(100, curve.RestDac);
            // A zero-width range gives the rest value.
            Assert.Equal(100, new SmallGaugeCurve(50, 50, new[] { 100, 2000 }).DacFor(50));
            // A range that runs downwards is read the other way round.
            Assert.Equal(1200, new SmallGaugeCurve(100, 0, new[] { 100, 500, 1000, 1500, 2000 }).DacFor(40));
            Assert.Equal(0, SmallGaugeCurve.Empty.DacFor(0.5));
        }
    }
}
