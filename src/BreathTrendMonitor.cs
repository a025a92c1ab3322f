using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class BreathTrendMonitor : PipelineNode
    {
        /// <summary>
        /// The co2 signal that will be analysed
        /// </summary>
        public BindableValue<double> CO2_ET { get; set; }
        /// <summary>
        /// Indicates if the CO2 signal has stayed above
        /// the median for longer than the run length
        /// </summary>
        public ObservableValue<bool> EBM11 { get; set; }
        /// <summary>
        /// Indicates if the CO2 signal has stayed within
        /// the median bound for longer than the run length
        /// </summary>
        public ObservableValue<bool> EBM12 { get; set; }
        /// <summary>
        /// The length of the CO2 run
        /// </summary>
        public int LengthOfRun { get; private set; }
        /// <summary>
        /// The amount of times the CO2 signal has increased
        /// </summary>
        public int IncreaseCount { get; private set; }
        /// <summary>
        /// The amount of times the CO2 signal has decreased
        /// </summary>
        public int DecreaseCount { get; private set; }

        public BreathTrendMonitor(int lengthOfRun)
        {
            LengthOfRun = lengthOfRun;
            CO2_ET = new BindableValue<double>();
            EBM11 = new ObservableValue<bool>();
            EBM12 = new ObservableValue<bool>();

            // Order matters: Traverse visits children in list order, and each initialiser binds to
            // a field the previous one sets. The 30-value window is fed from the first window's
            // overflow, not from the live signal.
            var childNodes = new List<PipelineNode>()
                               {
                                   new SlidingWindow<double>(InitialiseFirstBuffer, 1, 1),
                                   new SlidingWindow<double>(InitialiseSecondBuffer, 30, 1),
                                   new MedianFilter<double>(InitialiseFirstMedianNode)
                               };
            ChildNodes = childNodes;
        }

        public override void Evaluate()
        {
            foreach (var node in ChildNodes)
                node.Evaluate();

            // Until the second window yields output, both flags are cleared rather than set false.
            if (bufferOutput.HasValue)
            {
                // The comparison is strict, so with a run length of 5 the flag rises on the sixth
                // consecutive counted breath.
                EBM11.SetValue(IncreaseCount > LengthOfRun);
                EBM12.SetValue(DecreaseCount > LengthOfRun);
            }
            else
            {
                EBM11.Clear();
                EBM12.Clear();
            }
        }

        public override void Traverse()
        {
            if (setupComponent != null)
                setupComponent(this);

            if (ChildNodes != null)
                foreach (var node in ChildNodes)
                    node.Traverse();
        }

        private void InitialiseFirstBuffer(SlidingWindow<double> fBuffer)
        {
            fBuffer.Input = CO2_ET;
            firstBufferOverflow = fBuffer.Overflow;
        }

        private void InitialiseSecondBuffer(SlidingWindow<double> sBuffer)
        {
            sBuffer.Input.Bind(firstBufferOverflow);
            bufferOutput = sBuffer.Output;
        }

        private void InitialiseFirstMedianNode(MedianFilter<double> medianNode)
        {
            medianNode.InputArray.Bind(bufferOutput);
            breathResults = medianNode.MedianResult;
            // The counters change only when this event fires, not on every Evaluate. Unsubscribing
            // first keeps a repeated Traverse from counting each breath twice.
            medianNode.MedianResult.ValueChanged -= handleMedianResult;
            medianNode.MedianResult.ValueChanged += handleMedianResult;
        }

        private Action<BreathTrendMonitor> setupComponent;
        private ObservableValue<double> firstBufferOverflow;
        private ObservableValue<double[]> bufferOutput;
        private ObservableValue<double> breathResults;

        private void handleMedianResult(object sender, EventArgs e)
        {
            // A reading must beat the median and exceed 3.5. Any other reading, including one
            // equal to the median, restarts the run.
            if (CO2_ET.Value > breathResults.Value && CO2_ET.Value > 3.5)
                IncreaseCount += 1;
            else
                IncreaseCount = 0;

            // Readings between 0 and the median extend the low run; any other reading resets it.
            if (MathUtil.IsBetween(CO2_ET.Value, 0d, breathResults.Value))
                DecreaseCount += 1;
            else
                DecreaseCount = 0;
        }
    }
}
