/*
 * Reads one reading per line, loads it into a hemodynamic monitor and a systolic suppressor,
 * evaluates both, and prints their two flags. Each node is traversed once before the loop. Each
 * line sets all inputs before either Evaluate call, the same order the tests use.
 */
using System;
using System.Globalization;
using Monitoring;

namespace Example
{
    /// <summary>
    /// Reads "systolic diastolic mean" lines from standard input and prints, for each reading,
    /// whether the trace is damped and whether the systolic alarm should be suppressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            HemodynamicMonitor hemodynamic = new HemodynamicMonitor();
            PsysSuppressor suppressor = new PsysSuppressor();
            hemodynamic.Traverse();
            suppressor.Traverse();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the gaps, so "120  80 93" still gives three parts.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                decimal systolic, diastolic, mean;
                // InvariantCulture makes the decimal point a dot on every machine. A bad line
                // skips both Evaluate calls, so the nodes keep the inputs of the last good line.
                if (parts.Length != 3
                    || !decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out systolic)
                    || !decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out diastolic)
                    || !decimal.TryParse(parts[2], NumberStyles.Number, CultureInfo.InvariantCulture, out mean))
                {
                    Console.WriteLine("skipped, not \"systolic diastolic mean\": " + line);
                    continue;
                }

                hemodynamic.SystolicPressure.SetValue(systolic);
                hemodynamic.DiastolicPressure.SetValue(diastolic);
                hemodynamic.MeanPressure.SetValue(mean);
                // The suppressor takes its systolic input as a double, so the decimal reading is
                // cast.
                suppressor.PSYS.SetValue((double)systolic);
                hemodynamic.Evaluate();
                suppressor.Evaluate();

                Console.WriteLine("IsTraceDamped=" + hemodynamic.IsTraceDamped.Value + " ShouldSuppress=" + suppressor.ShouldSuppress.Value);
            }
        }
    }
}
