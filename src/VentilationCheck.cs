/*
 * Combines three double inputs, exposed as CO2_RR, CO2_ET and CO2_FI, into a boolean
 * IsVentilationAppropriate output. Evaluate publishes a result only when all three inputs hold
 * values and clears the output otherwise. The result is true when at least one clause of
 * MatchesAppropriateCriteria holds and no clause of MatchesInappropriateCriteria does. Traverse
 * reports the node to an optional callback and then visits ChildNodes.
 */
using System;

namespace Monitoring
{
    public class VentilationCheck : PipelineNode
    {
        private Action<VentilationCheck> traverseCallback;
        private BindableValue<double> co2RespiratoryRate;
        private BindableValue<double> co2EndTidal;
        private BindableValue<double> co2Inspired;
        private ObservableValue<bool> isVentilationAppropriate;

        /// <summary>
        /// Creates all inputs and the output so Evaluate can read them right after construction;
        /// this constructor leaves the callback null, and Traverse then skips it.
        /// </summary>
        public VentilationCheck()
        {
            CO2_RR = new BindableValue<double>();
            CO2_ET = new BindableValue<double>();
            CO2_FI = new BindableValue<double>();
            IsVentilationAppropriate = new ObservableValue<bool>();
        }
        public VentilationCheck(Action<VentilationCheck> callback)
            : this()
        {
            traverseCallback = callback;
        }

        public BindableValue<double> CO2_RR
        {
            get { return co2RespiratoryRate; }
            set { co2RespiratoryRate = value; }
        }
        public BindableValue<double> CO2_ET
        {
            get { return co2EndTidal; }
            set { co2EndTidal = value; }
        }
        public BindableValue<double> CO2_FI
        {
            get { return co2Inspired; }
            set { co2Inspired = value; }
        }
        public ObservableValue<bool> IsVentilationAppropriate
        {
            get { return isVentilationAppropriate; }
            set { isVentilationAppropriate = value; }
        }
        public override void Evaluate()
        {
            if (CO2_RR.HasValue && CO2_ET.HasValue && CO2_FI.HasValue)
            {
                IsVentilationAppropriate.SetValue(IsAppropriate(CO2_RR.Value, CO2_ET.Value, CO2_FI.Value));
            }
            else IsVentilationAppropriate.Clear();
        }
        private bool MatchesAppropriateCriteria(double respiratoryRate, double endTidal, double inspired)
        {
            bool result = false;
            // The three clauses are ORed together, and a value lying exactly on a bound passes
            // wherever the comparison uses <=.
            result = result || (3.8 <= respiratoryRate && respiratoryRate <= 12.8 && 19.8 <= endTidal && endTidal <= 39.7 && inspired < 0.81);
            result = result || (10 <= respiratoryRate && respiratoryRate <= 12.2 && inspired < 0.16);
            result = result || (3.8 <= respiratoryRate && respiratoryRate <= 12.3 && 19.9 <= endTidal && endTidal <= 37.7);
            return result;
        }
        private bool MatchesInappropriateCriteria(double respiratoryRate, double endTidal, double inspired)
        {
            bool result = false;
            result = result || (endTidal >= 42.33 && inspired >= 1);
            // && binds tighter than ||, so this clause reads as RR >= 13.1, or RR within [3.8,
            // 6.9].
            result = result || (respiratoryRate >= 13.1 || 3.8 <= respiratoryRate && respiratoryRate <= 6.9);
            result = result || (inspired >= 1.11);
            return result;
        }
        private bool IsAppropriate(double respiratoryRate, double endTidal, double inspired)
        {
            // Worked case: RR 10, ET 30 and FI 0.5 meet the first appropriate clause and no
            // inappropriate one, giving true. RR 5 with the same ET and FI also meets that clause
            // but falls within [3.8, 6.9], giving false. NaN in any input fails every comparison,
            // so the result is false.
            return (MatchesAppropriateCriteria(respiratoryRate, endTidal, inspired) && !MatchesInappropriateCriteria(respiratoryRate, endTidal, inspired));
        }

        public override void Traverse()
        {
            if (null != traverseCallback) traverseCallback(this);
            if (null != ChildNodes) foreach (PipelineNode node in ChildNodes) node.Traverse();
        }
    }

}
