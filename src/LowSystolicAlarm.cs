/*
 * Raises a bool alert once the systolic reading has fallen between 50 and the configured threshold
 * on enough consecutive evaluations.
 */
namespace Monitoring
{
    public class LowSystolicAlarm : PipelineNode
    {
        private decimal threshold;
        private int requiredCount;
        /// <summary>
        /// Counts evaluations in a row whose reading was in range; any out-of-range reading resets
        /// it to 0.
        /// </summary>
        private int consecutiveCount;
        private BindableValue<decimal> psys;
        private ObservableValue<bool> alert;
        public LowSystolicAlarm(decimal threshold, int requiredCount)
        {
            PSYS = new BindableValue<decimal>();
            Alert = new ObservableValue<bool>();
            this.threshold = threshold;
            this.requiredCount = requiredCount;
        }

        public BindableValue<decimal> PSYS
        {
            get { return psys; }
            set { psys = value; }
        }
        public ObservableValue<bool> Alert
        {
            get { return alert; }
            set { alert = value; }
        }
        public override void Evaluate()
        {
            // With no bound source or no current value, both the count and the alert are left as
            // they were, so a gap neither ends nor extends a run.
            if (!(PSYS == null || !PSYS.HasValue))
            {
                if (MathUtil.IsInRange<decimal>(PSYS.Value, 50, threshold)) { consecutiveCount++; } else { consecutiveCount = 0; }
                // E.g. requiredCount 3: three in-range readings set true on the third, and one
                // out-of-range reading then sets false.
                Alert.SetValue((consecutiveCount >= requiredCount));
            }
        }

        public override void Traverse()
        {
        }
    }

}
