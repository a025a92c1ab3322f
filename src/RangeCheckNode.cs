/*
 * Tests whether a candidate value lies between a lower and an upper bound, and publishes the
 * answer as an observable boolean. Traverse first hands the node to its supplied callback, which
 * can bind inputs, and then recurses into the children. Evaluate computes the result.
 */
using System;
using Ralvaria.Util;

namespace Monitoring
{
	public class RangeCheckNode<T> : PipelineNode where T : IComparable<T>
	{
		Action<RangeCheckNode<T>> InternalCall;
		
		public BindableValue<T> LowerBound { get; set; }
		public BindableValue<T> UpperBound { get; set; }
		public BindableValue<T> Candidate { get; set; }
		public ObservableValue<bool> IsBetween { get; set; }
		
		public RangeCheckNode(Action<RangeCheckNode<T>> InternalCall)
		{
			this.InternalCall = InternalCall;
			LowerBound = new BindableValue<T>();
			UpperBound = new BindableValue<T>();
			IsBetween = new ObservableValue<bool>();
		}
		
		public RangeCheckNode(Action<RangeCheckNode<T>> InternalCall, T lb, T ub)
		{
			this.InternalCall = InternalCall;
			LowerBound = new BindableValue<T>();
			LowerBound.SetValue(lb);
			UpperBound = new BindableValue<T>();
			UpperBound.SetValue(ub);
			IsBetween = new ObservableValue<bool>();
		}
		
		public override void Evaluate ()
		{
			// All three inputs must be present. If any is missing, the previous answer is cleared
			// rather than left stale.
			if (LowerBound.HasValue && UpperBound.HasValue && Candidate.HasValue)
			{
				IsBetween.SetValue(Candidate.Value.IsBetween<T>(LowerBound.Value, UpperBound.Value));
			} else {
				IsBetween.Clear();
			}
		}
		
		public override void Traverse ()
		{
			if (null != this.InternalCall)
				this.InternalCall(this);
			
			if (null != ChildNodes)
				foreach (PipelineNode node in ChildNodes)
					node.Traverse();
		}
	}
}
