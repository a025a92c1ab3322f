/*
 * Scales a summed concentration input by an age factor and, above 30 degrees, by a temperature
 * factor, and sets a flag when the result falls below 0.35. Callers bind AAMacSum and Temperature,
 * call Evaluate, and read MacResult and IsLowAnaestheticConcentration. Traverse does nothing.
 */
namespace Monitoring
{
    public class MacCalculator : PipelineNode
    {
        private bool useMeasuredTemperature;
        private BindableValue<double> temperature;
        private BindableValue<double> aaMacSum;
        private ObservableValue<bool> isLowAnaestheticConcentration;
        private ObservableValue<double> macResult;
        private int patientAge;
        
        public MacCalculator(int age)
        {
            // An age of exactly 15 switches off the measured temperature, and 40 is used for the
            // age term instead. Any other age is used as given.
            useMeasuredTemperature = age != 15;
            if(age == 15)
            {
                age = 40;
            }
            PatientAge = age;
            this.AAMacSum = new BindableValue<double>();
            this.Temperature = new BindableValue<double>();
            this.MacResult = new ObservableValue<double>();
            this.IsLowAnaestheticConcentration = new ObservableValue<bool>();
        }
        
        public BindableValue<double> Temperature
        {
            get
            {
                return this.temperature;
            }
            set
            {
                this.temperature = value;
														
            }
        }
        
        public BindableValue<double> AAMacSum
        {
            get
            {
                return aaMacSum;
            }
            set
            {
                aaMacSum = value;
														
            }
        }
        
        public ObservableValue<bool> IsLowAnaestheticConcentration
        {
            get
            {
                return this.isLowAnaestheticConcentration;
            }
            set
            {
                this.isLowAnaestheticConcentration = value;
														
            }
        }
        
        public ObservableValue<double> MacResult
        {
            get
            {
                return this.macResult;
            }
            set
            {
                this.macResult = value;
														
            }
        }
        
        public int PatientAge
        {
            get
            {
                return this.patientAge;
            }
            private set
            {
                this.patientAge = value;
														
            }
        }
        
        public override void Evaluate()
        {
            // If either input has no value, Evaluate returns without touching the outputs, so they
            // keep their last values.
            if(Temperature.HasValue && AAMacSum.HasValue)
            {
                if(0.0d < AAMacSum.Value)
                {
                    double bodyTemperature = this.useMeasuredTemperature ? Temperature.Value : 36.9d;
                    double mac = 0.0;

                    // Above 30 degrees both factors scale the sum; at 30 or below only the age
                    // factor does. Example: sum 1.0, temperature 37 and age 40 give 1.0 * (-0.5772
                    // + 1.5781) * (0.088 + 0.9123), which is 1.0009 * 1.0003, about 1.0012, so the
                    // flag stays false.
                    if(bodyTemperature > 30.0d)
                    {
                        mac = (AAMacSum.Value * (-0.0156d * bodyTemperature + 1.5781) * (0.0022*PatientAge + 0.9123));
                    }
                    else
                    {
                        mac = (AAMacSum.Value * (0.0022*PatientAge + 0.9123));
                    }
                    
                    MacResult.SetValue(mac);
                    // The comparison is strict, so a result of exactly 0.35 does not count as low.
                    IsLowAnaestheticConcentration.SetValue(mac < 0.35);
                }
                else
                {
                    // A zero or negative sum clears the result and resets the flag to false, not
                    // true.
                    MacResult.Clear();
                    IsLowAnaestheticConcentration.SetValue(false);
                }
            }
        }

        public override void Traverse()
        {
        }
    }
}
