/*
 * Runs three parallel chains, one each for CO2, HR and BP. In each chain, a RisingTrend counts
 * consecutive rising readings, a SlidingWindow collects those counts, and a MaximumFilter takes
 * their largest value. AlertHyperpyrexia is set true only when all three maxima have a value above
 * 11. The child nodes are created with initializer callbacks, and each callback binds its stage to
 * the previous stage's output and stores the node in a field.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class VitalSignsMonitor : PipelineNode
    {
        /// <summary>
        /// These stage fields are set only by the Init callbacks and stay null until the matching
        /// child's initializer has run.
        /// </summary>
        private RisingTrend<decimal> bpTrend;
        private RisingTrend<decimal> hrTrend;
        private RisingTrend<decimal> co2Trend;
        private SlidingWindow<int> bpWindow;
        private SlidingWindow<int> hrWindow;
        private SlidingWindow<int> co2Window;
        private MaximumFilter<int> bpMaximum;
        private MaximumFilter<int> hrMaximum;
        private MaximumFilter<int> co2Maximum;
        private BindableValue<decimal> co2;
        private BindableValue<decimal> hr;
        private BindableValue<decimal> bp;
        private ObservableValue<bool> alertHyperpyrexia;
        public VitalSignsMonitor()
        {
            CO2 = new BindableValue<decimal>();
            HR = new BindableValue<decimal>();
            BP = new BindableValue<decimal>();
            AlertHyperpyrexia = new ObservableValue<bool>();
            // Order matters here. The window initializers read the trend fields and the maximum
            // initializers read the window fields, so trends must precede windows and windows must
            // precede maxima.
            ChildNodes = new List<PipelineNode>()
			{
				new RisingTrend<decimal>(InitCo2Trend),
				new RisingTrend<decimal>(InitHrTrend),
				new RisingTrend<decimal>(InitBpTrend),
				new SlidingWindow<int>(InitBpWindow, 30, 1),
				new SlidingWindow<int>(InitHrWindow, 30, 1),
				new SlidingWindow<int>(InitCo2Window, 30, 1),
				new MaximumFilter<int>(InitBpMaximum),
				new MaximumFilter<int>(InitHrMaximum),
				new MaximumFilter<int>(InitCo2Maximum)
			};
        }

        public BindableValue<decimal> CO2
        {
            get { return co2; }
            set { co2 = value; }
        }
        public BindableValue<decimal> HR
        {
            get { return hr; }
            set { hr = value; }
        }
        public BindableValue<decimal> BP
        {
            get { return bp; }
            set { bp = value; }
        }
        public ObservableValue<bool> AlertHyperpyrexia { get { return alertHyperpyrexia; } set { alertHyperpyrexia = value; } }
        public override void Evaluate()
        {
			// Evaluating in list order updates each trend counter before its window reads it, and
			// each window before its maximum.
			foreach (var node in ChildNodes) { node.Evaluate(); }

            // Each HasValue check comes before its Value comparison, so the && stops without
            // reading Value when a stage has no output yet, and the alert stays false.
            AlertHyperpyrexia.SetValue(bpMaximum.Output.HasValue && bpMaximum.Output.Value > 11 && hrMaximum.Output.HasValue && hrMaximum.Output.Value > 11 && co2Maximum.Output.HasValue && co2Maximum.Output.Value > 11);
        }

        public override void Traverse()
        {
			// Children are traversed in list order, so each stage's initializer finds the previous
			// stage already stored in its field.
			if(null!=ChildNodes){foreach(var node in ChildNodes){ node.Traverse(); } }
        }
        void InitCo2Trend(RisingTrend<decimal> node)
        {
            node.InValue = CO2;
            co2Trend = node;
        }

        void InitHrTrend(RisingTrend<decimal> node)
        {
            node.InValue = HR;
            hrTrend = node;
        }

        void InitBpTrend(RisingTrend<decimal> node)
        {
            node.InValue = BP;
            bpTrend = node;
        }

        void InitBpWindow(SlidingWindow<int> node)
        {
            node.Input.Bind(bpTrend.IncreaseCounter);
            bpWindow = node;
        }

        void InitHrWindow(SlidingWindow<int> node)
        {
            node.Input.Bind(hrTrend.IncreaseCounter);
            hrWindow = node;
        }

        void InitCo2Window(SlidingWindow<int> node)
        {
            node.Input.Bind(co2Trend.IncreaseCounter);
            co2Window = node;
        }

        void InitBpMaximum(MaximumFilter<int> node)
        {
            node.Input.Bind(bpWindow.Output);
            bpMaximum = node;
        }

        void InitHrMaximum(MaximumFilter<int> node)
        {
            node.Input.Bind(hrWindow.Output);
            hrMaximum = node;
        }

        void InitCo2Maximum(MaximumFilter<int> node)
        {
            node.Input.Bind(co2Window.Output);
            co2Maximum = node;
        }
        /// <summary>
        /// Counts how many evaluations in a row the input has exceeded the previous reading and
        /// publishes that count through IncreaseCounter.
        /// </summary>
        private class RisingTrend<T> : PipelineNode
            where T : IComparable
        {
            private T previous;
            private Action<RisingTrend<T>> initializer;
            private BindableValue<T> inValue;
            private ObservableValue<int> increaseCounter;
            public RisingTrend(Action<RisingTrend<T>> initializer)
            {
                this.initializer = initializer;
                InValue = new BindableValue<T>();
                IncreaseCounter = new ObservableValue<int>();
            }

            public BindableValue<T> InValue { get { return inValue; } set { inValue = value; } }
            public ObservableValue<int> IncreaseCounter { get { return increaseCounter; } set { increaseCounter = value; } }

            public override void Evaluate()
            {
                if (InValue.HasValue)
                {
                    if (IsRising(InValue.Value, previous))
                        IncreaseCounter.SetValue(IncreaseCounter.Value + 1);
                    else
                        IncreaseCounter.SetValue(0);
                }
                else
                    IncreaseCounter.SetValue(0);

                // previous is updated after the comparison, so the next call compares against this
                // reading.
                previous = InValue.Value;
            }
            /// <summary>
            /// A last value that converts to 0 or less never counts as rising, and that includes
            /// the default of T before any reading. E.g. readings 80, 82, 85, 84 give counts 0, 1,
            /// 2, 0.
            /// </summary>
            private bool IsRising(T current, T last)
            {
				return Convert.ToInt32(last) > 0 && current.CompareTo(last) > 0;
            }

            public override void Traverse()
            {
				// The initializer binds InValue and stores this node in the owner's field. Any
				// children are traversed after it runs.
				if(null!=initializer)initializer(this);
                if (null != ChildNodes)
                {
                    foreach (var node in ChildNodes) { node.Traverse(); }
                }
            }
        }
    }

}
