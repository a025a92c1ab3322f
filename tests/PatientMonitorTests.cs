using Monitoring;
using Xunit;

namespace Monitoring.Tests
{
    public class PatientMonitorTests
    {
        [Fact]
        public void PatientMonitorRatesFromThe25thReadingAndAlertsOnHyperpyrexia()
        {
            var monitor = new PatientMonitor();
            monitor.Traverse();
            for (int reading = 1; reading <= 43; reading++)
            {
                // A temperature rising 0.05 a reading changes by 0.9 over the 18 readings that
                // each temperature term spans, inside the 0.25 to 1 plateau.
                monitor.CO2.SetValue(11m);
                monitor.HR.SetValue(160m);
                monitor.BP.SetValue(125m);
                monitor.Temperature.SetValue(38m + 0.05m * reading);
                monitor.Evaluate();
                if (reading == 24)
                {
                    Assert.False(monitor.Mu_CO2.HasValue);
                    // A high temperature alone raises no alert.
                    Assert.False(monitor.AlertHyperpyrexia.Value);
                }
                if (reading == 25)
                {
                    // At CO2 11 the current column (10.4, 11.4, 12.6, 12.7) rates 0.6 on its
                    // rising edge; every other column rates 1.
                    Assert.Equal(0.92m, monitor.Mu_CO2.Value);
                    Assert.Equal(1m, monitor.Mu_HR.Value);
                    Assert.Equal(1m, monitor.Mu_BP.Value);
                    Assert.Equal(2.92m / 3, monitor.Mean_Mu.Value);
                    Assert.True(monitor.AlertHyperpyrexia.Value);
                }
                if (reading == 42) Assert.False(monitor.Mu_Temp.HasValue);
            }
            Assert.Equal(1m, monitor.Mu_Temp.Value);
            Assert.Equal(3.92m / 4, monitor.Mean_Mu.Value);
        }

        [Fact]
        public void PatientMonitorRatesTrapezoidCornersAndNeedsAMeanOverThreshold()
        {
            var corners = new PatientMonitor();
            var low = new PatientMonitor();
            corners.Traverse();
            low.Traverse();
            for (int reading = 1; reading <= 25; reading++)
            {
                // HR 60 is corner b of the oldest column and 176 corner c of the current one:
                // each rates 1, with no edge adding to the plateau.
                corners.CO2.SetValue(11m);
                corners.HR.SetValue(reading == 25 ? 176m : reading == 1 ? 60m : 160m);
                corners.BP.SetValue(125m);
                corners.Temperature.SetValue(38m);
                low.CO2.SetValue(11m);
                low.HR.SetValue(160m);
                low.BP.SetValue(80m);
                low.Temperature.SetValue(38m);
                corners.Evaluate();
                low.Evaluate();
            }
            Assert.Equal(1m, corners.Mu_HR.Value);
            // BP 80 rates 0 in every column, so the mean is (0.92 + 1 + 0) / 3, under 0.7.
            Assert.Equal(1.92m / 3, low.Mean_Mu.Value);
            Assert.False(low.AlertHyperpyrexia.Value);
        }
    }
}
