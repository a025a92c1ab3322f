/*
 * Turns a stream of Int16 readings set on PulsePressure into a variation percentage by wiring a
 * chain of child pipeline nodes. The readings go into a sliding window. The window's maximum and
 * minimum feed a PulseRangeNode, and its result goes into a second window. That window's maximum
 * and minimum yield PulsePressureVariation. The private Configure methods link each child to the
 * previous child's output through shared fields. Evaluate runs the children in list order before
 * computing the final value.
 */
namespace Monitoring
{
	public class PulsePressureNode
	:
	PipelineNode
	{
		/// <summary>
		/// Invoked with this node at the start of Traverse, before any child; null when the
		/// parameterless constructor is used.
		/// </summary>
		private System.Action<PulsePressureNode> traverseCallback;

		/// <summary>
		/// Each child-output field stays null until its Configure method has run, so the getters
		/// and Evaluate depend on that having happened first.
		/// </summary>
		private ObservableValue<System.Int16> minPulse;

		private ObservableValue<System.Int16> maxPulse;

		private ObservableValue<System.Double> minAverageVariation;

		private ObservableValue<System.Double> maxAverageVariation;

		private ObservableValue<System.Double> pressureVariation;

		private ObservableValue<System.Int16[]> pulseWindow;

		private ObservableValue<System.Double[]> variationWindow;

		private BindableValue<System.Int16> pulsePressure;

		private ObservableValue<System.Double> pulsePressureVariation;

		public
		PulsePressureNode()
		{
			this.PulsePressure
			=
			new BindableValue<System.Int16>();

			this.PulsePressureVariation
			=
			new ObservableValue<System.Double>();

			// List order matters: each Configure method reads a field set by an earlier one
			// (pulseWindow, then maxPulse and minPulse, then pressureVariation, then
			// variationWindow). Evaluate also runs the children in this order, so each stage sees
			// the previous stage's fresh output.
			System.Collections.Generic.List<
				PipelineNode>

			childNodes
			=
			new System.Collections.Generic.List<
				PipelineNode>();
            
			// The pulse window is built with argument 200 and the variation window with 5; each
			// window feeds one maximum filter and one minimum filter.
			childNodes.Add(
				new
				SlidingWindow<System.Int16>(
					this.ConfigurePulseWindow,
					200));
				
			childNodes.Add(
				new
				MaximumFilter<System.Int16>(
					this.ConfigureMaxPulse));

			childNodes.Add(
				new
				MinimumFilter<System.Int16>(
					this.ConfigureMinPulse));
			
			childNodes.Add(
				new
				PulseRangeNode(
					this.ConfigurePulseRange));

			childNodes.Add(
				new
				SlidingWindow<System.Double>(
					this.ConfigureVariationWindow,
					5));

			childNodes.Add(
				new
				MaximumFilter<System.Double>(
					this.ConfigureMaxVariation));

			childNodes.Add(
				new
				MinimumFilter<System.Double>(
					this.ConfigureMinVariation));

			this.ChildNodes
			=
			childNodes;
		}

		public
		PulsePressureNode(
			System.Action<
				PulsePressureNode
			> 
			callback)
		: 
		this()
		{
			traverseCallback
			=
			callback;
		}

		public
		BindableValue<System.Int16>
		PulsePressure
		{
			get
			{
				return pulsePressure;
			}
            
			set
			{
				pulsePressure
				=
				value;
			}
		}

		public
		ObservableValue<System.Double>
		PulsePressureVariation
		{
			get
			{
				return pulsePressureVariation;
			}
            
			set
			{
				pulsePressureVariation
				=
				value;
			}
		}

		public
		ObservableValue<System.Int16>
		MinPulse
		{
			get
			{
				return minPulse;
			}
		}

		public
		ObservableValue<System.Int16>
		MaxPulse
		{
			get
			{
				return maxPulse;
			}
		}

		public
		ObservableValue<System.Double>
		MinAverageVariation
		{
			get
			{
				return minAverageVariation;
			}
		}

		public
		ObservableValue<System.Double>
		MaxAverageVariation
		{
			get
			{
				return maxAverageVariation;
			}
		}

		public override
		void
		Evaluate()
		{
			foreach(PipelineNode node in this.ChildNodes)
			{
				node.Evaluate();
			}

			// If either extreme has no value yet, PulsePressureVariation keeps whatever it held
			// before.
			if
				(
				this.maxAverageVariation.HasValue
				&&
				this.minAverageVariation.HasValue
				)
			{
				// This is half the spread relative to the sum, as a percentage: max 0.6 and min
				// 0.4 give 100 * 0.2 / 1.0 / 2 = 10.
				this.PulsePressureVariation.SetValue(
					100
					*
					(
						this.maxAverageVariation.Value
						-
						this.minAverageVariation.Value
					) 
					/
					(
						this.maxAverageVariation.Value
						+
						this.minAverageVariation.Value
					) 
					/
					2
			);
			}
		}

		public override
		void
		Traverse()
		{
			// The callback sees this node before its children are traversed; the PulseRangeNode
			// child runs ConfigurePulseRange during its own Traverse.
			if(null != traverseCallback)

				traverseCallback(this);

			foreach(PipelineNode node in this.ChildNodes)
			{
				node.Traverse();
			}
		}

		private void
		ConfigurePulseWindow(
			SlidingWindow<System.Int16>
			node)
		{
			// The window receives the PulsePressure object itself instead of binding to it, so an
			// object assigned to PulsePressure after this runs does not reach the window.
			node.Input
			=
			this.PulsePressure;

			this.pulseWindow
			=
			node.Output;
		}

		private void
		ConfigureMaxPulse(
			MaximumFilter<System.Int16>
			node)
		{
			node.Input.Bind(
				this.pulseWindow);

			this.maxPulse
			=
			node.Output;
		}

		private void
		ConfigureMinPulse(
			MinimumFilter<System.Int16>
			node)
		{
			node.Input.Bind(
				this.pulseWindow);

			this.minPulse
			=
			node.Output;
		}

		private void
		ConfigurePulseRange(
			PulseRangeNode
			node)
		{
			// Binds to the outputs captured by ConfigureMaxPulse and ConfigureMinPulse; those must
			// already have run, or these fields are still null.
			node.Max.Bind(
				this.maxPulse);

			node.Min.Bind(
				this.minPulse);

			this.pressureVariation
			=
			node.PressureVariation;
		}

		private void
		ConfigureVariationWindow(
			SlidingWindow<System.Double>
			node)
		{
			node.Input.Bind(
				this.pressureVariation);

			this.variationWindow
			=
			node.Output;
		}

		private void
		ConfigureMaxVariation(
			MaximumFilter<System.Double>
			node)
		{
			node.Input.Bind(
				this.variationWindow);

			this.maxAverageVariation
			=
			node.Output;
		}

		private void
		ConfigureMinVariation(
			MinimumFilter<System.Double>
			node)
		{
			node.Input.Bind(
				this.variationWindow);

			this.minAverageVariation
			=
			node.Output;
		}
	}

	/// <summary>
	/// Turns a maximum and a minimum Int16 reading into the difference of their hundredths,
	/// published on PressureVariation.
	/// </summary>
	public class PulseRangeNode
	:
	PipelineNode
	{
		private System.Action<PulseRangeNode> traverseCallback;

		private BindableValue<System.Int16> max;

		private BindableValue<System.Int16> min;

		private ObservableValue<System.Double> pressureVariation;

		public PulseRangeNode()
		{
			this.Max
			=
			new BindableValue<System.Int16>();

			this.Min
			=
			new BindableValue<System.Int16>();

			this.PressureVariation
			=
			new ObservableValue<System.Double>();
		}

		public PulseRangeNode (System.Action<PulseRangeNode> callback)
		: 
		this()
		{
			traverseCallback
			=
			callback;
		}

		public
		BindableValue<System.Int16>
		Max
		{
			get
			{
				return max;
			}

			set
			{
				max
				=
				value;
			}
		}

		public
		BindableValue<System.Int16>
		Min
		{
			get
			{
				return min;
			}

			set
			{
				min
				=
				value;
			}
		}

		public
		ObservableValue<System.Double>
		PressureVariation
		{
			get
			{
				return pressureVariation;
			}

			set
			{
				pressureVariation
				=
				value;
			}
		}

		public override
		void
		Evaluate()
		{
			// A value is produced only when both inputs hold one; otherwise the output is cleared
			// rather than left at its previous value.
			if(
				this.PressureVariation != null
				&&
				this.Max.HasValue
				&&
				this.Min.HasValue
				)
			{
				// Each side is divided by 100d before subtracting, so the result is a double: max
				// 120 and min 80 give 1.2 - 0.8 = 0.4.
				this.PressureVariation.SetValue(
					this.Max.Value / 100d
					-
					this.Min.Value / 100d);
			}
			else this.PressureVariation.Clear();
		}

		public override
		void
		Traverse()
		{
			// Only invokes the callback; unlike PulsePressureNode, it visits no ChildNodes.
			if(null != traverseCallback)

				traverseCallback(this);
		}
	}
}
