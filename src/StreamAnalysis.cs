/*
 * Two analysis nodes work over blood-pressure readings. HemodynamicMonitor flags a damped trace
 * when the pulse pressure and its ratio to mean pressure stay below mean-dependent thresholds for
 * three consecutive evaluations. PsysSuppressor owns a four-sample sliding window over its PSYS
 * input. Its constructor registers the window as a child, and Traverse wires it up. It raises
 * ShouldSuppress from the current reading and the trend across that window.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
	public class HemodynamicMonitor : PipelineNode
	{
		public BindableValue<decimal> MeanPressure { get; set; }
		public BindableValue<decimal> SystolicPressure { get; set; }
		public BindableValue<decimal> DiastolicPressure { get; set; }
		public ObservableValue<TraceDirection> TraceState { get; set; }
		public ObservableValue<bool> IsTraceDamped { get; set; }
		
		/// <summary>
		/// Counts consecutive damped evaluations. Any evaluation that fails either threshold resets
		/// it to zero.
		/// </summary>
		int bp_damped_count = 0;
		
		public HemodynamicMonitor()
		{
			MeanPressure = new BindableValue<decimal>();
			SystolicPressure = new BindableValue<decimal>();
			DiastolicPressure = new BindableValue<decimal>();
			TraceState = new ObservableValue<TraceDirection>();
			IsTraceDamped = new ObservableValue<bool>();
		}
		
		public enum TraceDirection : int
		{
			Stable = 0,
			Increasing,
			Decreasing
		}
		
		public override void Evaluate ()
		{
			// If any pressure is missing or not positive, neither the counter nor IsTraceDamped
			// changes.
			if (MeanPressure.HasValue && MeanPressure.Value > 0 &&
				SystolicPressure.HasValue && SystolicPressure.Value > 0 &&
				DiastolicPressure.HasValue && DiastolicPressure.Value > 0)
			{
				
				decimal pressure_diff = SystolicPressure.Value - DiastolicPressure.Value;
				decimal pressure_ratio = pressure_diff/MeanPressure.Value;
				
				decimal A = 0.4235m * MeanPressure.Value - 13.295m;
				decimal B = 0.000028m * MeanPressure.Value * 100m + 0.0127m;
				
				// For a mean of 90, A = 24.82 and B = 0.2647. Systolic 100 over diastolic 80 gives
				// a difference of 20 and a ratio of 0.222, both below their thresholds, so the
				// count rises.
				if (A > pressure_diff && B > pressure_ratio)
				{
					bp_damped_count++;
				} else {
					bp_damped_count = 0;
				}
				
				IsTraceDamped.SetValue(bp_damped_count >= 3);
			}
		}
		

		public override void Traverse ()
		{
			if (ChildNodes != null)
				foreach (PipelineNode node in ChildNodes)
					node.Traverse();
		}
	}
	
	public class PsysSuppressor : PipelineNode
	{
		public BindableValue<double> PSYS { get; set; }
		public ObservableValue<bool> ShouldSuppress { get; set; }
		
		SlidingWindow<double> recentWindow;
		
		double avg_psys_nice = 110;
		double std_psys_nice = 19;
		double ci_psys_nice = 7.33;
		
		public PsysSuppressor()
		{
			PSYS = new BindableValue<double>();
			ShouldSuppress = new ObservableValue<bool>();
			
			ChildNodes = new List<PipelineNode>();
			ChildNodes.Add(new SlidingWindow<double>(InitRecentWindow, 4, 1));
		}
		
		public override void Evaluate ()
		{
			// Child windows are evaluated first so that their output already includes the current
			// reading.
			foreach (PipelineNode node in ChildNodes)
				node.Evaluate();
			// recentWindow stays null until Traverse has run. Suppress above 136.6 (110 + 1.4 × 19)
			// unless the oldest of four readings exceeds the newest by 21.99 or more. Until the
			// window is full, ShouldSuppress keeps its last value.
			if (recentWindow != null && recentWindow.Output.HasValue)
				ShouldSuppress.SetValue(PSYS.Value > avg_psys_nice + 1.4 * std_psys_nice &&
				                        recentWindow.Output.Value[0] - recentWindow.Output.Value[3] < 3 * ci_psys_nice);
			
		}
		
		public override void Traverse ()
		{
			if (null != ChildNodes)
				foreach (PipelineNode node in ChildNodes)
					node.Traverse();
		}
		
		private void InitRecentWindow(SlidingWindow<Double> window)
		{
			// The window shares the PSYS object itself, so it picks up each new reading whenever
			// it is evaluated.
			window.Input = PSYS;
			recentWindow = window;
		}
	}
}
