/*
 * Rates four vital signs against trapezoid limit tables and raises a hyperpyrexia alert. Callers
 * set CO2, HR, BP and Temperature; each input feeds a child BufferGraph, which the matching attach
 * callback links to that input and keeps in a field. Evaluate first evaluates those graphs, then
 * rates each vital's current value and four buffered values with Membership, using one limits
 * column per reading. It averages the five ratings into a Mu output, combines the Mu outputs into
 * Mean_Mu and sets AlertHyperpyrexia from it. Temperature is rated on the differences between
 * readings, not on raw values.
 */
namespace Monitoring
{
	/// <summary>
	/// An analysis graph, implements a streaming system.
	/// </summary>
	public class PatientMonitor : PipelineNode
	{
		/// <summary>
		/// The four inputs are written by callers, and each is also handed to its buffer graph by
		/// the matching attach callback.
		/// </summary>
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
		/// <summary>
		/// Outputs written by Evaluate, each the average of five trapezoid ratings for one vital
		/// sign.
		/// </summary>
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
		/// <summary>
		/// Mean_Mu combines the four Mu outputs, and AlertHyperpyrexia is derived from it.
		/// </summary>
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
        
		/// <summary>
		/// Set by the attach callbacks. Evaluate reads these without a null check, so it must not
		/// run before each graph has called back.
		/// </summary>
		private BufferGraph<decimal>
			co2Graph = null,
			heartRateGraph = null,
			bloodPressureGraph = null,
			temperatureGraph = null;
		private System.Action<PatientMonitor> onTraverse;
		/// <summary>
		/// Evaluate indexes these as [row][column], with rows being the corners a to d and columns
		/// running from the oldest reading to the current one.
		/// </summary>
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
			// columns, one per reading from oldest to current. The first CO2 column is 0, 5, 11,
			// 11.5.
			this.co2Limits = new[] { new[] { 0m, 2.6m, 5.2m, 7.8m, 10.4m }, new[] { 5m, 6.6m, 8.2m, 9.8m, 11.4m }, new[] { 11m, 11.4m, 11.8m, 12.2m, 12.6m }, new[] { 11.5m, 11.8m, 12.1m, 12.4m, 12.7m } };
			this.heartRateLimits = new[] { new[] { 0m, 36m, 72m, 108m, 144m }, new[] { 60m, 84m, 108m, 132m, 156m }, new[] { 160m, 164m, 168m, 172m, 176m }, new[] { 170m, 172m, 174m, 176m, 178m } };
			this.bloodPressureLimits = new[] { new[] { 80m, 86m, 92m, 98m, 104m }, new[] { 100m, 106m, 112m, 118m, 124m }, new[] { 130m, 136m, 142m, 148m, 154m }, new[] { 160m, 168m, 176m, 184m, 192m } };
			// The temperature limits are the same in every column and apply to rises between
			// readings, so a rise of 0.125 sits halfway up the rising edge from 0 to 0.25 and
			// rates 0.5.
			this.temperatureLimits = new[] { new[] { 0m, 0m, 0m, 0m, 0m }, new[] { 0.25m, 0.25m, 0.25m, 0.25m, 0.25m }, new[] { 1m, 1m, 1m, 1m, 1m }, new[] { 1.5m, 1.5m, 1.5m, 1.5m, 1.5m } };
			// The inputs are created before the child graphs, so they already exist whenever an
			// attach callback reads them.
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
			// The temperature graph is the only one built with 7 rather than 4, and it is the only
			// one whose Buffers[4] to Buffers[6] Evaluate reads.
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
			// The child graphs are evaluated first, so their buffer outputs reflect the latest
			// inputs before they are rated.
			foreach (PipelineNode n in ChildNodes) n.Evaluate();
			// These name the limit columns, from the one paired with the oldest buffer to the one
			// paired with the current value.
			int
				oldestColumn = 0,
				secondColumn = 1,
				thirdColumn = 2,
				fourthColumn = 3,
				currentColumn = 4;
			// Buffers[3] pairs with the oldest column and Buffers[0] with the fourth, while the
			// live input pairs with the current column. Until this condition holds, the three Mu
			// values keep whatever they held before.
			if (this.co2Graph.Buffers[3].Output.HasValue && this.bloodPressureGraph.Buffers[3].Output.HasValue)
			{
				decimal
					co2OldestRating = Membership(this.co2Graph.Buffers[3].Output.Value[0], this.co2Limits[0][oldestColumn], this.co2Limits[1][oldestColumn], this.co2Limits[2][oldestColumn], this.co2Limits[3][oldestColumn]),
					co2SecondRating = Membership(this.co2Graph.Buffers[2].Output.Value[0], this.co2Limits[0][secondColumn], this.co2Limits[1][secondColumn], this.co2Limits[2][secondColumn], this.co2Limits[3][secondColumn]),
					co2ThirdRating = Membership(this.co2Graph.Buffers[1].Output.Value[0], this.co2Limits[0][thirdColumn], this.co2Limits[1][thirdColumn], this.co2Limits[2][thirdColumn], this.co2Limits[3][thirdColumn]),
					co2FourthRating = Membership(this.co2Graph.Buffers[0].Output.Value[0], this.co2Limits[0][fourthColumn], this.co2Limits[1][fourthColumn], this.co2Limits[2][fourthColumn], this.co2Limits[3][fourthColumn]),
					co2CurrentRating = Membership(this.CO2.Value, this.co2Limits[0][currentColumn], this.co2Limits[1][currentColumn], this.co2Limits[2][currentColumn], this.co2Limits[3][currentColumn]);
				// Each reading carries equal weight: ratings of 1, 1, 0.5, 0 and 0 give 2.5 / 5 =
				// 0.5.
				Mu_CO2.SetValue((co2OldestRating + co2SecondRating + co2ThirdRating + co2FourthRating + co2CurrentRating) / 5);

				decimal
					heartRateOldestRating = Membership(this.heartRateGraph.Buffers[3].Output.Value[0], this.heartRateLimits[0][oldestColumn], this.heartRateLimits[1][oldestColumn], this.heartRateLimits[2][oldestColumn], this.heartRateLimits[3][oldestColumn]),
					heartRateSecondRating = Membership(this.heartRateGraph.Buffers[2].Output.Value[0], this.heartRateLimits[0][secondColumn], this.heartRateLimits[1][secondColumn], this.heartRateLimits[2][secondColumn], this.heartRateLimits[3][secondColumn]),
					heartRateThirdRating = Membership(this.heartRateGraph.Buffers[1].Output.Value[0], this.heartRateLimits[0][thirdColumn], this.heartRateLimits[1][thirdColumn], this.heartRateLimits[2][thirdColumn], this.heartRateLimits[3][thirdColumn]),
					heartRateFourthRating = Membership(this.heartRateGraph.Buffers[0].Output.Value[0], this.heartRateLimits[0][fourthColumn], this.heartRateLimits[1][fourthColumn], this.heartRateLimits[2][fourthColumn], this.heartRateLimits[3][fourthColumn]),
					heartRateCurrentRating = Membership(this.HR.Value, this.heartRateLimits[0][currentColumn], this.heartRateLimits[1][currentColumn], this.heartRateLimits[2][currentColumn], this.heartRateLimits[3][currentColumn]);
				Mu_HR.SetValue((heartRateOldestRating + heartRateSecondRating + heartRateThirdRating + heartRateFourthRating + heartRateCurrentRating) / 5);

				decimal
					bloodPressureOldestRating = Membership(this.bloodPressureGraph.Buffers[3].Output.Value[0], this.bloodPressureLimits[0][oldestColumn], this.bloodPressureLimits[1][oldestColumn], this.bloodPressureLimits[2][oldestColumn], this.bloodPressureLimits[3][oldestColumn]),
					bloodPressureSecondRating = Membership(this.bloodPressureGraph.Buffers[2].Output.Value[0], this.bloodPressureLimits[0][secondColumn], this.bloodPressureLimits[1][secondColumn], this.bloodPressureLimits[2][secondColumn], this.bloodPressureLimits[3][secondColumn]),
					bloodPressureThirdRating = Membership(this.bloodPressureGraph.Buffers[1].Output.Value[0], this.bloodPressureLimits[0][thirdColumn], this.bloodPressureLimits[1][thirdColumn], this.bloodPressureLimits[2][thirdColumn], this.bloodPressureLimits[3][thirdColumn]),
					bloodPressureFourthRating = Membership(this.bloodPressureGraph.Buffers[0].Output.Value[0], this.bloodPressureLimits[0][fourthColumn], this.bloodPressureLimits[1][fourthColumn], this.bloodPressureLimits[2][fourthColumn], this.bloodPressureLimits[3][fourthColumn]),
					bloodPressureCurrentRating = Membership(this.BP.Value, this.bloodPressureLimits[0][currentColumn], this.bloodPressureLimits[1][currentColumn], this.bloodPressureLimits[2][currentColumn], this.bloodPressureLimits[3][currentColumn]);
				Mu_BP.SetValue((bloodPressureOldestRating + bloodPressureSecondRating + bloodPressureThirdRating + bloodPressureFourthRating + bloodPressureCurrentRating) / 5);
			}
			// Differences are taken three buffers apart, so nothing is rated until Buffers[6] has
			// output.
			if (this.temperatureGraph.Buffers[6].Output.HasValue)
			{
				// The oldest column rates Buffers[3] minus Buffers[6], and the columns step down
				// to the current value minus Buffers[2]. A steady temperature gives a difference
				// of 0, which is corner a, where the rising edge contributes 0.
				decimal
					temperatureOldestRating = Membership(this.temperatureGraph.Buffers[3].Output.Value[0] - this.temperatureGraph.Buffers[6].Output.Value[0], this.temperatureLimits[0][oldestColumn], this.temperatureLimits[1][oldestColumn], this.temperatureLimits[2][oldestColumn], this.temperatureLimits[3][oldestColumn]),
					temperatureSecondRating = Membership(this.temperatureGraph.Buffers[2].Output.Value[0] - this.temperatureGraph.Buffers[5].Output.Value[0], this.temperatureLimits[0][secondColumn], this.temperatureLimits[1][secondColumn], this.temperatureLimits[2][secondColumn], this.temperatureLimits[3][secondColumn]),
					temperatureThirdRating = Membership(this.temperatureGraph.Buffers[1].Output.Value[0] - this.temperatureGraph.Buffers[4].Output.Value[0], this.temperatureLimits[0][thirdColumn], this.temperatureLimits[1][thirdColumn], this.temperatureLimits[2][thirdColumn], this.temperatureLimits[3][thirdColumn]),
					temperatureFourthRating = Membership(this.temperatureGraph.Buffers[0].Output.Value[0] - this.temperatureGraph.Buffers[3].Output.Value[0], this.temperatureLimits[0][fourthColumn], this.temperatureLimits[1][fourthColumn], this.temperatureLimits[2][fourthColumn], this.temperatureLimits[3][fourthColumn]),
					temperatureCurrentRating = Membership(this.Temperature.Value - this.temperatureGraph.Buffers[2].Output.Value[0], this.temperatureLimits[0][currentColumn], this.temperatureLimits[1][currentColumn], this.temperatureLimits[2][currentColumn], this.temperatureLimits[3][currentColumn]);
				Mu_Temp.SetValue((temperatureOldestRating + temperatureSecondRating + temperatureThirdRating + temperatureFourthRating + temperatureCurrentRating) / 5);
			}
			// When Mu_Temp is 0 its term adds nothing and the divisor drops to 3, so the mean
			// covers only the other three. For example, BP 0.6, CO2 0.9 and HR 0.6 give 2.1 / 3 =
			// 0.7.
			if (Mu_Temp.Value == 0)
				Mean_Mu.SetValue((Mu_BP.Value + Mu_CO2.Value + Mu_HR.Value + Mu_Temp.Value) / 3);
			else
				Mean_Mu.SetValue((Mu_BP.Value + Mu_CO2.Value + Mu_HR.Value + Mu_Temp.Value) / 4);
			// The alert needs both a mean above 0.7 and a temperature above 37.5 or below 0. A
			// mean of exactly 0.7, as in the example above, fails the strict comparison.
			AlertHyperpyrexia.SetValue(Mean_Mu.Value > 0.7m && (Temperature.Value > 37.5m || Temperature.Value < 0m));
		}
		/// <summary>
		/// This is a trapezoid rating: it rises from a to b, holds at 1 from b to c and falls from
		/// c to d. With the current heart-rate column (144, 156, 176, 178), a value of 150 on the
		/// rising edge gives (150 - 144) / 12 = 0.5.
		/// </summary>
		private decimal Membership(decimal value, decimal a, decimal b, decimal c, decimal d)
		{
			// The three parts are summed. Ratio returns 0 for value >= high, so at exactly b the
			// rising edge adds nothing and any 1 has to come from Plateau.
			return RisingEdge(value, a, b) + Plateau(value, b, c) + FallingEdge(value, c, d);
		}
		private decimal RisingEdge(decimal value, decimal a, decimal b)
		{
			return MathUtil.IsInRange<decimal>(value, a, b) ? Ratio(value, a, b) : 0m;
		}
		private decimal Plateau(decimal value, decimal b, decimal c)
		{
			return MathUtil.IsBetween<decimal>(value, b, c) ? 1 : 0;
		}
		private decimal FallingEdge(decimal value, decimal c, decimal d)
		{
			// With the current CO2 column (c 12.2, d 12.7), a value of 12.45 gives Ratio 0.25 /
			// 0.5 = 0.5, so this part yields 1 - 0.5 = 0.5.
			return MathUtil.IsInRange<decimal>(value, c, d) ? 1m - Ratio(value, c, d) : 0m;
		}
		private decimal Ratio(decimal value, decimal low, decimal high)
		{
			// Gives the linear position of value from low to high, and 0 for any value at or above
			// high.
			return value >= high ? 0m : (value - low) / (high - low);
		}
		/// <summary>
		/// Invoke the traversal callback and visit the child nodes.
		/// </summary>
		public override void Traverse()
		{
			// The callback runs before the children, so it sees this node before any child is
			// visited.
			if (null != this.onTraverse) this.onTraverse(this);
			if (null != this.ChildNodes) foreach (PipelineNode n in this.ChildNodes) n.Traverse();
		}

		/// <summary>
		/// Each attach callback gives its graph the matching input and keeps the graph so that
		/// Evaluate can read its buffers.
		/// </summary>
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
