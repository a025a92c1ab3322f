/*
 * Checks the pressure nodes by feeding short scripted series and reading each flag after every
 * Evaluate. The traces fix how many readings each node needs before it answers and which band ends
 * count as inside. They also check the arithmetic of the pulse-pressure variation and the MAC
 * scaling, with the expected values worked out in the tests.
 */
using System.Collections.Generic;
using Monitoring;
using Xunit;

namespace Monitoring.Tests
{
    public class PressureNodeTests
    {
        [Fact]
        public void HemodynamicMonitorFlagsThreeDampedReadingsInARow()
        {
            var monitor = new HemodynamicMonitor();
            monitor.Traverse();
            var damped = new List<bool>();
            // Systolic 90 with diastolic 75 and mean 80 reads as damped. The flag needs three such
            // readings in a row and drops on the first reading of 120.
            foreach (decimal systolic in new[] { 90m, 90m, 90m, 120m })
            {
                monitor.SystolicPressure.SetValue(systolic);
                monitor.DiastolicPressure.SetValue(75m);
                monitor.MeanPressure.SetValue(80m);
                monitor.Evaluate();
                damped.Add(monitor.IsTraceDamped.Value);
            }
            Assert.Equal(new[] { false, false, true, false }, damped);
        }

        [Fact]
        public void PsysSuppressorSuppressesHighSystolicUnlessItIsFallingFast()
        {
            var steady = new PsysSuppressor();
            var falling = new PsysSuppressor();
            steady.Traverse();
            falling.Traverse();
            double[] fallingReadings = { 170, 160, 150, 140 };
            for (int i = 0; i < 4; i++)
            {
                // Checked before each Evaluate, so ShouldSuppress has no value through three
                // readings and first gets one after the fourth.
                Assert.False(steady.ShouldSuppress.HasValue);
                steady.PSYS.SetValue(140);
                falling.PSYS.SetValue(fallingReadings[i]);
                steady.Evaluate();
                falling.Evaluate();
            }
            Assert.True(steady.ShouldSuppress.Value);
            // A steady 140 is suppressed, but the same final 140 reached by falling 10 a reading
            // from 170 is not. The decision therefore depends on the trend, not just the last
            // value.
            Assert.False(falling.ShouldSuppress.Value);
        }

        [Fact]
        public void LowSystolicAlarmNeedsConsecutiveReadingsStrictlyInsideTheBand()
        {
            // Threshold 90 and count 3: three readings of 60 raise the alert. Then 50 breaks the
            // run, the next 60 starts a new one, and 90, equal to the threshold, counts as
            // outside.
            var alarm = new LowSystolicAlarm(90m, 3);
            alarm.Traverse();
            var alerts = new List<bool>();
            foreach (decimal reading in new[] { 60m, 60m, 60m, 50m, 60m, 90m })
            {
                alarm.PSYS.SetValue(reading);
                alarm.Evaluate();
                alerts.Add(alarm.Alert.Value);
            }
            Assert.Equal(new[] { false, false, true, false, false, false }, alerts);
        }

        [Fact]
        public void PulsePressureNodeGivesTheVariationOnceFivePulseWindowsAreIn()
        {
            var node = new PulsePressureNode();
            node.Traverse();
            // Window w swings from 8000 to 10000 + 1000 w, so PulseRangeNode gives 20, 30, 40, 50
            // and 60, and the variation is 100 * (60 - 20) / (60 + 20) / 2.
            for (int reading = 0; reading < 1000; reading++)
            {
                Assert.False(node.PulsePressureVariation.HasValue);
                int window = reading / 200;
                // Even readings are 8000 and odd ones 10000 + 1000 w, at most 14000, which fits a
                // short. Each window holds 200 readings.
                node.PulsePressure.SetValue((short)(reading % 2 == 0 ? 8000 : 10000 + 1000 * window));
                node.Evaluate();
            }
            // (60 - 20) / (60 + 20) is 0.5, times 100 gives 50, halved gives 25. The minimum and
            // maximum averages are the first and last window ranges.
            Assert.Equal(25d, node.PulsePressureVariation.Value);
            Assert.Equal(20d, node.MinAverageVariation.Value);
            Assert.Equal(60d, node.MaxAverageVariation.Value);
        }

        [Fact]
        public void PulsePressureVariationMonitorNeedsEveryValueStrictlyBetween13And20()
        {
            var monitor = new PulsePressureVariationMonitor();
            monitor.Traverse();
            for (int i = 0; i < 5; i++)
            {
                // No value through the first four readings; the fifth 15, strictly between 13 and
                // 20, sets EBM.
                Assert.False(monitor.EBM.HasValue);
                monitor.PulsePressureVariation.SetValue(15);
                monitor.Evaluate();
            }
            Assert.True(monitor.EBM.Value);

            // 20 is the upper bound itself, so a single reading at the bound turns EBM false.
            monitor.PulsePressureVariation.SetValue(20);
            monitor.Evaluate();
            Assert.False(monitor.EBM.Value);
        }

        [Fact]
        public void MacCalculatorScalesBySumTemperatureAndAge()
        {
            var measured = new MacCalculator(40);
            var cold = new MacCalculator(40);
            var fifteen = new MacCalculator(15);
            foreach (MacCalculator calculator in new[] { measured, cold, fifteen })
            {
                calculator.Traverse();
                calculator.AAMacSum.SetValue(1.0);
            }
            measured.Temperature.SetValue(36.9);
            cold.Temperature.SetValue(30.0);
            // Age 15 ignores the measured temperature and rates as age 40 at 36.9.
            fifteen.Temperature.SetValue(20.0);
            measured.Evaluate();
            cold.Evaluate();
            fifteen.Evaluate();
            // Worked: -0.57564 + 1.5781 = 1.00246, times 0.088 + 0.9123 = 1.0003, gives about
            // 1.00276 with a MAC sum of 1.0.
            double expected = (-0.0156 * 36.9 + 1.5781) * (0.0022 * 40 + 0.9123);
            Assert.Equal(expected, measured.MacResult.Value, 10);
            // At 30.0 the result equals the age factor alone, so the temperature factor is 1
            // there.
            Assert.Equal(0.0022 * 40 + 0.9123, cold.MacResult.Value, 10);
            // Age 15 is stored as 40, and its result matches the measured case at 36.9 even though
            // 20.0 was set.
            Assert.Equal(40, fifteen.PatientAge);
            Assert.Equal(expected, fifteen.MacResult.Value, 10);
            Assert.False(measured.IsLowAnaestheticConcentration.Value);

            measured.AAMacSum.SetValue(0.3);
            measured.Evaluate();
            // A sum of 0.3 rates as low concentration, where 1.0 did not.
            Assert.True(measured.IsLowAnaestheticConcentration.Value);

            measured.AAMacSum.SetValue(0.0);
            measured.Evaluate();
            // A zero sum clears MacResult, and the low-concentration flag then reads false.
            Assert.False(measured.MacResult.HasValue);
            Assert.False(measured.IsLowAnaestheticConcentration.Value);
        }
    }
}
