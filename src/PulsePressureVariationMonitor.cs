/*
 * Keeps a sliding window of recent pulse pressure variation values and sets EBM true only while
 * every value in it lies in the range bounded by 13 and 20. The constructor creates a single
 * SlidingWindow child whose initializer callback binds its input to PulsePressureVariation and
 * stores the node in pressureWindow. Until that callback has been invoked, pressureWindow is null
 * and Evaluate clears EBM.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class PulsePressureVariationMonitor : PipelineNode
    {
        private SlidingWindow<double> pressureWindow;
        private BindableValue<double> pulsePressureVariation;
        private ObservableValue<bool> ebm;
        public PulsePressureVariationMonitor()
        {
            PulsePressureVariation = new BindableValue<double>();
            EBM = new ObservableValue<bool>();
            ChildNodes = new List<PipelineNode>()
			{
				new SlidingWindow<double>(InitPressureWindow, 5, 1)
			};
        }

        public BindableValue<double> PulsePressureVariation { get { return pulsePressureVariation; } set { pulsePressureVariation = value; } }
        public ObservableValue<bool> EBM
        {
            get { return ebm; }
            set { ebm = value; }
        }
        public override void Evaluate()
        {
			// Children are evaluated first so that the window output reflects the current input
			// before it is tested.
			foreach (var node in ChildNodes) { node.Evaluate(); }

            if (pressureWindow == null || !pressureWindow.Output.HasValue)
            {
                EBM.Clear();
            }
            else
            {
                bool inRange = true;
                // The && keeps inRange false after the first value out of range. An empty window
                // output leaves inRange true.
                Array.ForEach(pressureWindow.Output.Value, value => inRange = inRange && MathUtil.IsInRange<double>(value, 13, 20));
				
				EBM.SetValue(inRange);
            }
        }

        public override void Traverse()
        {
			if(null!=ChildNodes){foreach(var node in ChildNodes){ node.Traverse(); } }
        }
        void InitPressureWindow(SlidingWindow<double> node)
        {
            node.Input = PulsePressureVariation;
            pressureWindow = node;
        }
    }

}
