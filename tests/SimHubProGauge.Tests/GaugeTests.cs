/*
 * Checks ProGaugeGaugeSettings for the rpm and speed kinds. It covers the 21 calibration points
 * that Normalize builds (index 10 is 50%), clamping of FullScale and of each point's PPM through
 * their setters, the mph option, and the interpolation done by ProGaugeCurve.
 */
using System.Linq;
using Xunit;

namespace SimHubProGauge.Tests
{
    public class GaugeTests
    {
        /// <summary>
        /// Normalizes the settings object passed in, or a fresh one when none is given, in place,
        /// and returns it.
        /// </summary>
        static ProGaugeGaugeSettings Normalized(ProGaugeKind kind, ProGaugeGaugeSettings gauge = null)
        {
            gauge = gauge ?? new ProGaugeGaugeSettings();
            gauge.Normalize(kind);
            return gauge;
        }

        [Fact]
        public void NormalizeFillsInTheDefaults()
        {
            var rpm = Normalized(ProGaugeKind.Rpm);
            Assert.Equal(8000, rpm.FullScale);
            Assert.Equal(ProGaugeGaugeSettings.Percentages, rpm.Points.Select(p => p.Percent));
            // The rpm default for 0% comes from a timer reading passed through RpmTimerToPpm, not
            // from a fixed PPM.
            Assert.Equal(ProGaugeProtocol.RpmTimerToPpm(18661), rpm.Points[0].Ppm);
            // Point 5 is 25%, and 25% of the 8000 full scale is 2000 RPM.
            Assert.Equal("2000 RPM", rpm.Points[5].ValueLabel);
            Assert.True(rpm.IsAscending);

            var speed = Normalized(ProGaugeKind.Speed);
            Assert.Equal(200, speed.FullScale);
            Assert.Equal(1500, speed.Points[0].Ppm);
            Assert.Equal(50000, speed.Points[20].Ppm);
            Assert.Equal("100 km/h", speed.Points[10].ValueLabel);
        }

        [Fact]
        public void FullScaleIsClampedToItsRangeAndRpmToThousands()
        {
            var rpm = Normalized(ProGaugeKind.Rpm, new ProGaugeGaugeSettings { FullScale = 25000 });
            // 25000 is above the rpm ceiling, so FullScale becomes 20000.
            Assert.Equal(20000, rpm.FullScale);
            // The setter keeps the limits after Normalize too: 7499 is brought to whole thousands
            // as 7000, and 300 rises to the 1000 floor.
            rpm.FullScale = 7499;
            Assert.Equal(7000, rpm.FullScale);
            rpm.FullScale = 300;
            Assert.Equal(1000, rpm.FullScale);

            var speed = Normalized(ProGaugeKind.Speed, new ProGaugeGaugeSettings { FullScale = 10 });
            // Speed full scale stays between 50 and 1000 and is not rounded, so 333 is kept.
            Assert.Equal(50, speed.FullScale);
            speed.FullScale = 5000;
            Assert.Equal(1000, speed.FullScale);
            speed.FullScale = 333;
            Assert.Equal(333, speed.FullScale);
        }

        [Fact]
        public void NormalizeDropsDuplicateAndUnknownPercentagesAndClampsPpm()
        {
            var gauge = Normalized(ProGaugeKind.Rpm, new ProGaugeGaugeSettings
            {
                Points = new[]
                {
                    new ProGaugeCalibrationPoint { Percent = 50, Ppm = 5000 },
                    new ProGaugeCalibrationPoint { Percent = 50, Ppm = 6000 },
                    new ProGaugeCalibrationPoint { Percent = 42, Ppm = 4200 },
                    null,
                    new ProGaugeCalibrationPoint { Percent = 100, Ppm = 100000 },
                    new ProGaugeCalibrationPoint { Percent = 3, Ppm = 1 },
                }.ToList()
            });

            // The first 50% point wins, so 5000 stays. 42 and 3 are not among the percentages and
            // are dropped along with the null entry, and the 100000 PPM at 100% is held at
            // MaxRpmPpm.
            Assert.Equal(ProGaugeGaugeSettings.Percentages, gauge.Points.Select(p => p.Percent));
            Assert.Equal(5000, gauge.Points.Single(p => p.Percent == 50).Ppm);
            Assert.Equal(ProGaugeProtocol.MaxRpmPpm, gauge.Points[20].Ppm);
            Assert.Equal(ProGaugeProtocol.MinRpmPpm, gauge.Points[0].Ppm);

            // The Ppm setter clamps too, and a 5% point above its neighbours means the points no
            // longer ascend.
            gauge.Points[1].Ppm = 1000000;
            Assert.Equal(ProGaugeProtocol.MaxRpmPpm, gauge.Points[1].Ppm);
            Assert.False(gauge.IsAscending);

            var speed = Normalized(ProGaugeKind.Speed);
            // Speed points clamp to the speed limits, not the rpm ones.
            speed.Points[0].Ppm = 1;
            Assert.Equal(ProGaugeProtocol.MinSpeedPpm, speed.Points[0].Ppm);
            speed.Points[20].Ppm = 100000;
            Assert.Equal(ProGaugeProtocol.MaxSpeedPpm, speed.Points[20].Ppm);
        }

        [Fact]
        public void MphSpeedometerLooksUpSpeedInMph()
        {
            var speed = Normalized(ProGaugeKind.Speed, new ProGaugeGaugeSettings { FullScale = 100 });
            // 80.4672 km/h is 80.4% of 100 km/h, but 50 mph: the 50% point.
            Assert.Equal(40200, speed.PpmFor(0, 80.4672));
            speed.UnitMph = true;
            // PpmFor takes the rpm first and the speed in km/h second.
            Assert.Equal(25000, speed.PpmFor(0, 80.4672));
            Assert.Equal("50 mph", speed.Points[10].ValueLabel);

            // The rev counter reads the RPM, not the speed.
            var rpm = Normalized(ProGaugeKind.Rpm);
            // 8000 is the default rpm full scale, so the result is the 100% point.
            Assert.Equal(rpm.Points[20].Ppm, rpm.PpmFor(8000, 0));
        }

        [Fact]
        public void CurveInterpolatesAndHoldsItsEnds()
        {
            var points = new[]
            {
                new ProGaugeCalibrationPoint { Percent = 30, Ppm = 3000 },
                new ProGaugeCalibrationPoint { Percent = 25, Ppm = 2000 },
                new ProGaugeCalibrationPoint { Percent = 100, Ppm = 9000 },
            };
            // The points are given out of order, and the curve still reads them by percent.
            var curve = new ProGaugeCurve(8000, points);

            // 2200 of 8000 is 27.5%, halfway between 25% and 30%.
            Assert.Equal(2500, curve.PpmFor(2200));
            Assert.Equal(2000, curve.PpmFor(2000));
            // Below the lowest point (25%, or 2000 RPM) the curve gives 0 rather than holding that
            // point; above 100% it holds the last one.
            Assert.Equal(0, curve.PpmFor(1990));
            Assert.Equal(0, curve.PpmFor(-100));
            Assert.Equal(9000, curve.PpmFor(8000));
            Assert.Equal(9000, curve.PpmFor(20000));
            // A zero full scale and the Empty curve both give 0.
            Assert.Equal(0, new ProGaugeCurve(0, points).PpmFor(2200));
            Assert.Equal(0, ProGaugeCurve.Empty.PpmFor(2200));
        }
    }
}
