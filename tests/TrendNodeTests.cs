/*
 * Checks the trend and run nodes by feeding constant or stepped series and tracing the reading at
 * which each flag turns on or off. Several tests traverse a second instance twice and compare its
 * counters with the first, so a repeated Traverse must still count each reading once. With a
 * window argument of 5, a constant series first raises its run signal at reading 36; with 3, at
 * reading 34.
 */
using System.Collections.Generic;
using Monitoring;
using Xunit;

namespace Monitoring.Tests
{
    public class TrendNodeTests
    {
        [Fact]
        public void VitalsMonitorFlagsBypassThenAlertsWhenBypassEndsWithCo2StillLow()
        {
            // Both bypass flags stay 0 through reading 30 and turn 1 at reading 31, so 31
            // equal-pressure readings in a row are needed.
            var monitor = new VitalsMonitor();
            monitor.Traverse();
            var alerts = new List<int>();
            for (int reading = 1; reading <= 70; reading++)
            {
                // Equal pressures read as bypass; from reading 41 on the trace is normal again.
                bool bypass = reading <= 40;
                monitor.PSYS.SetValue(bypass ? 5000 : 12000);
                monitor.PDIA.SetValue(bypass ? 5000 : 8000);
                monitor.PMEAN.SetValue(bypass ? 5000 : 9000);
                // End-tidal CO2 stays at 50 throughout, so only the pressure pattern changes
                // between the two phases.
                monitor.CO2_ET.SetValue(50);
                monitor.Evaluate();
                if (reading == 30)
                {
                    Assert.Equal(0, monitor.IsOnBypass1.Value);
                    Assert.Equal(0, monitor.IsOnBypass2.Value);
                }
                if (reading == 31 || reading == 40)
                {
                    Assert.Equal(1, monitor.IsOnBypass1.Value);
                    Assert.Equal(1, monitor.IsOnBypass2.Value);
                }
                // The flags drop on the first normal reading, with no delay like the 30-reading
                // lead-in at the start.
                if (reading == 41)
                {
                    Assert.Equal(0, monitor.IsOnBypass1.Value);
                    Assert.Equal(0, monitor.IsOnBypass2.Value);
                }
                // Value is read on every pass, so the list records each reading at which the alert
                // is set, not only its first rise.
                if (monitor.VentilatorAlert.Value) alerts.Add(reading);
            }
            // The last bypass flag, raised at reading 40, leaves the 17-slot window at reading 57.
            Assert.Equal(new[] { 57 }, alerts);
        }

        [Fact]
        public void VitalSignsMonitorAlertsOnlyWhenAllThreeRiseLongEnough()
        {
            // Both monitors get CO2 and heart rate rising by 1 a reading; only the first also gets
            // a rising blood pressure.
            var rising = new VitalSignsMonitor();
            var flatBp = new VitalSignsMonitor();
            rising.Traverse();
            flatBp.Traverse();
            for (int reading = 1; reading <= 30; reading++)
            {
                // Checked before each Evaluate, so the alert is off through reading 29 and is
                // first set after reading 30.
                Assert.False(rising.AlertHyperpyrexia.Value);
                foreach (VitalSignsMonitor monitor in new[] { rising, flatBp })
                {
                    monitor.CO2.SetValue(reading);
                    monitor.HR.SetValue(60 + reading);
                    monitor.BP.SetValue(monitor == rising ? 100 + reading : 120);
                    monitor.Evaluate();
                }
            }
            Assert.True(rising.AlertHyperpyrexia.Value);
            // A flat blood pressure keeps the alert off even though the other two rise.
            Assert.False(flatBp.AlertHyperpyrexia.Value);
        }

        [Fact]
        public void BreathTrendMonitorCountsRunsAgainstTheMedianOfEarlierBreaths()
        {
            // Window argument 5 with a constant breath of 4.0: EBM12 stays false through reading
            // 35 and is set after reading 36.
            var monitor = new BreathTrendMonitor(5);
            var twice = new BreathTrendMonitor(5);
            monitor.Traverse();
            twice.Traverse();
            // The second Traverse must not add a second update; the count comparison after the
            // loop checks that.
            twice.Traverse();
            for (int reading = 1; reading <= 36; reading++)
            {
                Assert.False(monitor.EBM12.Value);
                monitor.CO2_ET.SetValue(4.0);
                twice.CO2_ET.SetValue(4.0);
                monitor.Evaluate();
                twice.Evaluate();
            }
            // A second Traverse counts each breath once, as the first does.
            Assert.Equal(monitor.DecreaseCount, twice.DecreaseCount);
            // A breath equal to the median extends the low run, from reading 31 to 36.
            Assert.True(monitor.EBM12.Value);
            Assert.False(monitor.EBM11.Value);

            // Six breaths of 10.0, above the earlier median, start a high run. EBM11 turns on at
            // the sixth, and the low-run flag drops.
            for (int reading = 1; reading <= 6; reading++)
            {
                Assert.False(monitor.EBM11.Value);
                monitor.CO2_ET.SetValue(10.0);
                monitor.Evaluate();
            }
            Assert.True(monitor.EBM11.Value);
            Assert.False(monitor.EBM12.Value);
        }

        [Fact]
        public void RunTrendNodeCountsRunsAndFlagsAFallAgainstTheShortWindow()
        {
            // A constant 99.6 for 36 readings first shows the increase run signal after reading
            // 36, as with the breath monitor.
            var node = new RunTrendNode(5);
            var twice = new RunTrendNode(5);
            node.Traverse();
            twice.Traverse();
            twice.Traverse();
            for (int reading = 1; reading <= 36; reading++)
            {
                Assert.False(node.IncreaseRunSignal.Value);
                node.InputSeries.SetValue(99.6);
                twice.InputSeries.SetValue(99.6);
                node.Evaluate();
                twice.Evaluate();
            }
            Assert.Equal(node.IncreaseCount, twice.IncreaseCount);
            // A reading equal to the median extends both runs.
            Assert.True(node.IncreaseRunSignal.Value);
            Assert.True(node.DecreaseRunSignal.Value);
            Assert.False(node.TrendDownSignal.Value);

            // Level deviation (99.6 - 68) / 15.8 = 2 times input deviation (99.6 - 81.2) / 9.2 = 2.
            node.InputSeries.SetValue(81.2);
            node.Evaluate();
            Assert.Equal(0, node.IncreaseCount);
            Assert.False(node.IncreaseRunSignal.Value);
            Assert.True(node.DecreaseRunSignal.Value);
            Assert.True(node.TrendDownSignal.Value);
            Assert.True(node.WeakTrendDownSignal.Value);
            Assert.False(node.TrendUpSignal.Value);

            // A missing reading clears the trend signals with the run signals.
            node.InputSeries.HasValue = false;
            // The input is marked empty by setting HasValue rather than by Clear, and Evaluate is
            // called on that empty input.
            node.Evaluate();
            Assert.False(node.DecreaseRunSignal.HasValue);
            Assert.False(node.TrendDownSignal.HasValue);
            Assert.False(node.WeakTrendDownSignal.HasValue);
        }

        [Fact]
        public void VentilationCheckLetsExclusionsOverrideTheAppropriateRules()
        {
            // Three rates at end-tidal 30 and inspired 0.5: 10 and 12.2 rate as appropriate, and 5
            // is the only one that does not.
            var check = new VentilationCheck();
            check.Traverse();
            var answers = new List<bool>();
            foreach (double rate in new[] { 10.0, 5.0, 12.2 })
            {
                check.CO2_RR.SetValue(rate);
                check.CO2_ET.SetValue(30);
                check.CO2_FI.SetValue(0.5);
                check.Evaluate();
                answers.Add(check.IsVentilationAppropriate.Value);
            }
            Assert.Equal(new[] { true, false, true }, answers);

            // Rule two needs no end-tidal range, only a low inspired CO2.
            check.CO2_ET.SetValue(50);
            // With end-tidal 50, inspired 0.1 is appropriate and 1.2 is not, so inspired CO2 alone
            // decides this pair.
            check.CO2_FI.SetValue(0.1);
            check.Evaluate();
            Assert.True(check.IsVentilationAppropriate.Value);
            check.CO2_FI.SetValue(1.2);
            check.Evaluate();
            Assert.False(check.IsVentilationAppropriate.Value);
        }

        [Fact]
        public void PriceRunNodeFlagsTroughAndPeakRuns()
        {
            // With window argument 3, a constant 10 sets the trough run signal after reading 34,
            // two readings earlier than the argument-5 nodes.
            var node = new PriceRunNode(3);
            var twice = new PriceRunNode(3);
            node.Traverse();
            twice.Traverse();
            twice.Traverse();
            for (int reading = 1; reading <= 34; reading++)
            {
                Assert.False(node.TroughRunSignal.Value);
                Assert.False(twice.TroughRunSignal.Value);
                node.PriceSeries.SetValue(10);
                twice.PriceSeries.SetValue(10);
                node.Evaluate();
                twice.Evaluate();
            }
            Assert.Equal(node.DecreaseCount, twice.DecreaseCount);
            Assert.True(node.TroughRunSignal.Value);
            Assert.False(node.PeakRunSignal.Value);

            // Four readings of 20, above the median, start a peak run. The signal turns on at the
            // fourth, and the trough signal drops.
            for (int reading = 1; reading <= 4; reading++)
            {
                Assert.False(node.PeakRunSignal.Value);
                node.PriceSeries.SetValue(20);
                node.Evaluate();
            }
            Assert.True(node.PeakRunSignal.Value);
            Assert.False(node.TroughRunSignal.Value);
        }

        [Fact]
        public void RunLengthIndicatorCountsRunsAndFlagsAFallFromAHighLevel()
        {
            // A constant systolic 160 for 36 readings sets both run flags, EBM1 and EBM3, but not
            // the fall flag EBM4.
            var indicator = new RunLengthIndicator(5);
            var twice = new RunLengthIndicator(5);
            indicator.Traverse();
            twice.Traverse();
            twice.Traverse();
            for (int reading = 1; reading <= 36; reading++)
            {
                Assert.False(indicator.EBM1.Value);
                indicator.PSYS.SetValue(160);
                twice.PSYS.SetValue(160);
                indicator.Evaluate();
                twice.Evaluate();
            }
            Assert.Equal(indicator.IncreaseCount, twice.IncreaseCount);
            // A reading equal to the median extends both runs.
            Assert.True(indicator.EBM1.Value);
            Assert.True(indicator.EBM3.Value);
            Assert.False(indicator.EBM4.Value);

            // Rising ratio (148 - 110) / 19 = 2 times falling ratio (160 - 148) / 7.33.
            indicator.PSYS.SetValue(148);
            // 148 breaks the rising run, so IncreaseCount returns to 0 and EBM1 clears. EBM3
            // holds, and EBM4 flags the fall from 160.
            indicator.Evaluate();
            Assert.Equal(0, indicator.IncreaseCount);
            Assert.False(indicator.EBM1.Value);
            Assert.True(indicator.EBM3.Value);
            Assert.True(indicator.EBM4.Value);
        }
    }
}
