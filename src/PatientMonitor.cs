namespace Monitoring
{
	/// <summary>
	/// An analysis graph, implements a streaming system.
	/// </summary>
	public class PatientMonitor : PipelineNode
	{
		public BindableValue<decimal> CO2
		{
			get { return this.co2; }
			set { this.co2 = value; }
		}
		public BindableValue<decimal> HR
		{
			get { return this.heartRate; }
			set { this.heartRate = value; }
		}
		public BindableValue<decimal> BP
		{
			get { return this.bloodPressure; }
			set { this.bloodPressure = value; }
		}
		public BindableValue<decimal> Temperature
		{
			get { return this.temperature; }
			set { this.temperature = value; }
		}
		public ObservableValue<decimal> Mu_CO2
		{
			get { return this.muCo2; }
			set { this.muCo2 = value; }
		}
		public ObservableValue<decimal> Mu_HR
		{
			get { return this.muHeartRate; }
			set { this.muHeartRate = value; }
		}
		public ObservableValue<decimal> Mu_BP
		{
			get { return this.muBloodPressure; }
			set { this.muBloodPressure = value; }
		}
		public ObservableValue<decimal> Mu_Temp
		{
			get { return this.muTemperature; }
			set { this.muTemperature = value; }
		}
		public ObservableValue<decimal> Mean_Mu
		{
			get { return this.meanMu; }
			set { this.meanMu = value; }
		}
		public ObservableValue<bool> AlertHyperpyrexia
		{
			get { return this.alertHyperpyrexia; }
			set { this.alertHyperpyrexia = value; }
		}
        
		private BufferGraph<decimal>
			co2Graph = null,
			heartRateGraph = null,
			bloodPressureGraph = null,
			temperatureGraph = null;
		private System.Action<PatientMonitor> onTraverse;
		private decimal[][] co2Limits;
		private decimal[][] heartRateLimits;
		private decimal[][] bloodPressureLimits;
		private decimal[][] temperatureLimits;
		private BindableValue<decimal>
			co2,
			heartRate,
			bloodPressure,
			temperature;
		private ObservableValue<decimal>
			muCo2,
			muHeartRate,
			muBloodPressure,
			muTemperature,
			meanMu;
		private ObservableValue<bool> alertHyperpyrexia;

		/// <summary>
		/// Initialize the structures and buffers.
		/// </summary>
		public PatientMonitor()
		{
			// Each limits table has four rows, the corners a, b, c, d of a trapezoid, and five
			// columns, one per reading from oldest to current. new decimal(26, 0, 0, false, 1) is
			// 2.6, so the first CO2 column is 0, 5, 11, 11.5.
			this.co2Limits = new[] { new[] { new decimal(0), new decimal(26, 0, 0, false, 1), new decimal(52, 0, 0, false, 1), new decimal(78, 0, 0, false, 1), new decimal(104, 0, 0, false, 1) }, new[] { new decimal(5), new decimal(66, 0, 0, false, 1), new decimal(82, 0, 0, false, 1), new decimal(98, 0, 0, false, 1), new decimal(114, 0, 0, false, 1) }, new[] { new decimal(11), new decimal(114, 0, 0, false, 1), new decimal(118, 0, 0, false, 1), new decimal(122, 0, 0, false, 1), new decimal(126, 0, 0, false, 1) }, new[] { new decimal(115, 0, 0, false, 1), new decimal(118, 0, 0, false, 1), new decimal(121, 0, 0, false, 1), new decimal(124, 0, 0, false, 1), new decimal(127, 0, 0, false, 1) } };
			this.heartRateLimits = new[] { new[] { new decimal(0), new decimal(36), new decimal(72), new decimal(108), new decimal(144) }, new[] { new decimal(60), new decimal(84), new decimal(108), new decimal(132), new decimal(156) }, new[] { new decimal(160), new decimal(164), new decimal(168), new decimal(172), new decimal(176) }, new[] { new decimal(170), new decimal(172), new decimal(174), new decimal(176), new decimal(178) } };
			this.bloodPressureLimits = new[] { new[] { new decimal(80), new decimal(86), new decimal(92), new decimal(98), new decimal(104) }, new[] { new decimal(100), new decimal(106), new decimal(112), new decimal(118), new decimal(124) }, new[] { new decimal(130), new decimal(136), new decimal(142), new decimal(148), new decimal(154) }, new[] { new decimal(160), new decimal(168), new decimal(176), new decimal(184), new decimal(192) } };
			// Every temperature column is 0, 0.25, 1, 1.5. These limits rate changes between
			// readings, not raw temperatures.
			this.temperatureLimits = new[] { new[] { new decimal(0), new decimal(0), new decimal(0), new decimal(0), new decimal(0) }, new[] { new decimal(25, 0, 0, false, 2), new decimal(25, 0, 0, false, 2), new decimal(25, 0, 0, false, 2), new decimal(25, 0, 0, false, 2), new decimal(25, 0, 0, false, 2) }, new[] { new decimal(1), new decimal(1), new decimal(1), new decimal(1), new decimal(1) }, new[] { new decimal(15, 0, 0, false, 1), new decimal(15, 0, 0, false, 1), new decimal(15, 0, 0, false, 1), new decimal(15, 0, 0, false, 1), new decimal(15, 0, 0, false, 1) } };
			this.CO2 = new BindableValue<decimal>();
			this.HR = new BindableValue<decimal>();
			this.BP = new BindableValue<decimal>();
			this.Temperature = new BindableValue<decimal>();
			this.Mu_CO2 = new ObservableValue<decimal>();
			this.Mu_HR = new ObservableValue<decimal>();
			this.Mu_BP = new ObservableValue<decimal>();
			this.Mu_Temp = new ObservableValue<decimal>();
			this.Mean_Mu = new ObservableValue<decimal>();
			this.AlertHyperpyrexia = new ObservableValue<bool>();
			// The Attach callbacks are what set co2Graph and the other graph fields. Evaluate
			// reads those fields, so it relies on the callbacks having run. The temperature graph
			// keeps 7 buffers because its ratings reach back to Buffers[6].
			ChildNodes = new System.Collections.Generic.List<PipelineNode>
			{
				new BufferGraph<decimal>(AttachCo2Graph, 4, 6),
				new BufferGraph<decimal>(AttachHeartRateGraph, 4, 6),
				new BufferGraph<decimal>(AttachBloodPressureGraph, 4, 6),
				new BufferGraph<decimal>(AttachTemperatureGraph, 7, 6)
			};
		}
		
		/// <summary>
		/// Recalculate results.
		/// </summary>
		public override void Evaluate()
		{
			// Children are evaluated first so the buffer outputs reflect this step before they are
			// rated.
			foreach (PipelineNode n in ChildNodes) n.Evaluate();
			// These name the limit columns. Column af pairs with the oldest buffer and ie with the
			// current value.
			int
				af = 0,
				be = 1,
				ce = 2,
				de = 3,
				ie = 4;
			// If this guard fails, Mu_CO2, Mu_HR and Mu_BP keep their previous values, since
			// nothing here resets them.
			if (this.co2Graph.Buffers[3].Output.HasValue && this.bloodPressureGraph.Buffers[3].Output.HasValue)
			{
				decimal
					abm = Membership(this.co2Graph.Buffers[3].Output.Value[0], this.co2Limits[0][af], this.co2Limits[1][af], this.co2Limits[2][af], this.co2Limits[3][af]),
					acm = Membership(this.co2Graph.Buffers[2].Output.Value[0], this.co2Limits[0][be], this.co2Limits[1][be], this.co2Limits[2][be], this.co2Limits[3][be]),
					adm = Membership(this.co2Graph.Buffers[1].Output.Value[0], this.co2Limits[0][ce], this.co2Limits[1][ce], this.co2Limits[2][ce], this.co2Limits[3][ce]),
					aem = Membership(this.co2Graph.Buffers[0].Output.Value[0], this.co2Limits[0][de], this.co2Limits[1][de], this.co2Limits[2][de], this.co2Limits[3][de]),
					afm = Membership(this.CO2.Value, this.co2Limits[0][ie], this.co2Limits[1][ie], this.co2Limits[2][ie], this.co2Limits[3][ie]);
				Mu_CO2.SetValue((abm + acm + adm + aem + afm) / 5);

				decimal
					bbm = Membership(this.heartRateGraph.Buffers[3].Output.Value[0], this.heartRateLimits[0][af], this.heartRateLimits[1][af], this.heartRateLimits[2][af], this.heartRateLimits[3][af]),
					bcm = Membership(this.heartRateGraph.Buffers[2].Output.Value[0], this.heartRateLimits[0][be], this.heartRateLimits[1][be], this.heartRateLimits[2][be], this.heartRateLimits[3][be]),
					bdm = Membership(this.heartRateGraph.Buffers[1].Output.Value[0], this.heartRateLimits[0][ce], this.heartRateLimits[1][ce], this.heartRateLimits[2][ce], this.heartRateLimits[3][ce]),
					bem = Membership(this.heartRateGraph.Buffers[0].Output.Value[0], this.heartRateLimits[0][de], this.heartRateLimits[1][de], this.heartRateLimits[2][de], this.heartRateLimits[3][de]),
					bfm = Membership(this.HR.Value, this.heartRateLimits[0][ie], this.heartRateLimits[1][ie], this.heartRateLimits[2][ie], this.heartRateLimits[3][ie]);
				Mu_HR.SetValue((bbm + bcm + bdm + bem + bfm) / 5);

				decimal
					cbm = Membership(this.bloodPressureGraph.Buffers[3].Output.Value[0], this.bloodPressureLimits[0][af], this.bloodPressureLimits[1][af], this.bloodPressureLimits[2][af], this.bloodPressureLimits[3][af]),
					ccm = Membership(this.bloodPressureGraph.Buffers[2].Output.Value[0], this.bloodPressureLimits[0][be], this.bloodPressureLimits[1][be], this.bloodPressureLimits[2][be], this.bloodPressureLimits[3][be]),
					cdm = Membership(this.bloodPressureGraph.Buffers[1].Output.Value[0], this.bloodPressureLimits[0][ce], this.bloodPressureLimits[1][ce], this.bloodPressureLimits[2][ce], this.bloodPressureLimits[3][ce]),
					cem = Membership(this.bloodPressureGraph.Buffers[0].Output.Value[0], this.bloodPressureLimits[0][de], this.bloodPressureLimits[1][de], this.bloodPressureLimits[2][de], this.bloodPressureLimits[3][de]),
					cfm = Membership(this.BP.Value, this.bloodPressureLimits[0][ie], this.bloodPressureLimits[1][ie], this.bloodPressureLimits[2][ie], this.bloodPressureLimits[3][ie]);
				Mu_BP.SetValue((cbm + ccm + cdm + cem + cfm) / 5);
			}
			// Each term is the difference between two readings three buffers apart, ending with
			// the current reading minus Buffers[2].
			if (this.temperatureGraph.Buffers[6].Output.HasValue)
			{
				decimal
					dbm = Membership(this.temperatureGraph.Buffers[3].Output.Value[0] - this.temperatureGraph.Buffers[6].Output.Value[0], this.temperatureLimits[0][af], this.temperatureLimits[1][af], this.temperatureLimits[2][af], this.temperatureLimits[3][af]),
					ecm = Membership(this.temperatureGraph.Buffers[2].Output.Value[0] - this.temperatureGraph.Buffers[5].Output.Value[0], this.temperatureLimits[0][be], this.temperatureLimits[1][be], this.temperatureLimits[2][be], this.temperatureLimits[3][be]),
					fdm = Membership(this.temperatureGraph.Buffers[1].Output.Value[0] - this.temperatureGraph.Buffers[4].Output.Value[0], this.temperatureLimits[0][ce], this.temperatureLimits[1][ce], this.temperatureLimits[2][ce], this.temperatureLimits[3][ce]),
					gem = Membership(this.temperatureGraph.Buffers[0].Output.Value[0] - this.temperatureGraph.Buffers[3].Output.Value[0], this.temperatureLimits[0][de], this.temperatureLimits[1][de], this.temperatureLimits[2][de], this.temperatureLimits[3][de]),
					hfm = Membership(this.Temperature.Value - this.temperatureGraph.Buffers[2].Output.Value[0], this.temperatureLimits[0][ie], this.temperatureLimits[1][ie], this.temperatureLimits[2][ie], this.temperatureLimits[3][ie]);
				Mu_Temp.SetValue((dbm + ecm + fdm + gem + hfm) / 5);
			}
			// A zero temperature rating adds nothing to the sum, so the mean is taken over the
			// other three. For example, 0.6 + 0.9 + 0.9 + 0 gives 2.4 / 3 = 0.8, not 0.6.
			if (Mu_Temp.Value == 0)
				Mean_Mu.SetValue((Mu_BP.Value + Mu_CO2.Value + Mu_HR.Value + Mu_Temp.Value) / 3);
			else
				Mean_Mu.SetValue((Mu_BP.Value + Mu_CO2.Value + Mu_HR.Value + Mu_Temp.Value) / 4);
			// The thresholds are 0.7 for the mean rating and 37.5 for the temperature. Both
			// conditions must hold, so a high temperature alone never raises the alert.
			AlertHyperpyrexia.SetValue(Mean_Mu.Value > new decimal(7, 0, 0, false, 1) && (Temperature.Value > new decimal(375, 0, 0, false, 1) || Temperature.Value < new decimal(0)));
		}
		/// <summary>
		/// This is a trapezoid rating: it rises from a to b, holds at 1 from b to c and falls from
		/// c to d. With heart-rate column ie (144, 156, 176, 178), a value of 150 on the rising
		/// edge gives (150 - 144) / 12 = 0.5.
		/// </summary>
		private decimal Membership(decimal value, decimal a, decimal b, decimal c, decimal d)
		{
			return RisingEdge(value, a, b) + Plateau(value, b, c) + FallingEdge(value, c, d);
		}
		private decimal RisingEdge(decimal value, decimal a, decimal b)
		{
			return MathUtil.IsInRange<decimal>(value, a, b) ? Ratio(value, a, b) : new decimal(0);
		}
		private decimal Plateau(decimal value, decimal b, decimal c)
		{
			return MathUtil.IsBetween<decimal>(value, b, c) ? 1 : 0;
		}
		private decimal FallingEdge(decimal value, decimal c, decimal d)
		{
			return MathUtil.IsInRange<decimal>(value, c, d) ? new decimal(1) - Ratio(value, c, d) : new decimal(0);
		}
		/// <summary>
		/// At or above high this returns 0, so at a shared corner the edge does not add 1 on top of
		/// the plateau. Where low equals high and value is below it, the division has a zero
		/// divisor.
		/// </summary>
		private decimal Ratio(decimal value, decimal low, decimal high)
		{
			return value >= high ? new decimal(0) : (value - low) / (high - low);
		}
		/// <summary>
		/// Invoke the traversal callback and visit the child nodes.
		/// </summary>
		public override void Traverse()
		{
			// The callback runs before the children are visited, so it sees this node first.
			if (null != this.onTraverse) this.onTraverse(this);
			if (null != this.ChildNodes) foreach (PipelineNode n in this.ChildNodes) n.Traverse();
		}

		private void AttachCo2Graph(BufferGraph<decimal> graph)
		{
			graph.Value = CO2;
			co2Graph = graph;
		}
		private void AttachHeartRateGraph(BufferGraph<decimal> graph)
		{
			graph.Value = HR;
			heartRateGraph = graph;
		}
		private void AttachBloodPressureGraph(BufferGraph<decimal> graph)
		{
			graph.Value = BP;
			bloodPressureGraph = graph;
		}
		private void AttachTemperatureGraph(BufferGraph<decimal> graph)
		{
			graph.Value = Temperature;
			temperatureGraph = graph;
		}
	}
}
