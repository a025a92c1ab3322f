/*
 * Buffers successive input values and publishes them as a fixed-size array once the buffer is
 * full. Each time a full buffer receives a new value, the oldest `interval` entries are dropped.
 * Traverse only runs the update callback and does not descend to children.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
	public class SlidingWindow<T> : PipelineNode
	{
		int size, interval;
		Action<SlidingWindow<T>> UpdateCall;
		
		public BindableValue<T> Input { get; set; }
		public ObservableValue<T[]> Output { get; set; }
		public ObservableValue<T> Overflow { get; set; }
		
		public SlidingWindow(Action<SlidingWindow<T>> UpdateCall, int size)
		 	: this(UpdateCall, size, size)
		{
			
		}
		
		List<T> buffer = new List<T>();
		
		public SlidingWindow(Action<SlidingWindow<T>> UpdateCall, int size, int interval)
		{
			this.UpdateCall = UpdateCall;
			this.size = size;
			this.interval = interval;
			
			Input = new BindableValue<T>();
			Output = new ObservableValue<T[]>();
			Overflow = new ObservableValue<T>();
		}
		
		public override void Traverse ()
		{
			if (UpdateCall != null)
				UpdateCall(this);
		}
		
		public override void Evaluate ()
		{
			if (Input.HasValue)
			{
				// With size 4 and interval 1, [a,b,c,d] plus e becomes [b,c,d,e] and a is reported
				// as Overflow. With interval 4 the buffer empties, so Output appears only on every
				// fourth input.
				if (buffer.Count == size)
				{
					if (interval == 1)
					{
						Overflow.SetValue(buffer[0]);
					}
					
					buffer.RemoveRange(0, interval);
				}
				
				buffer.Add(Input.Value);
				
				if (buffer.Count == size)
				{
					Output.SetValue(buffer.ToArray());
				} else {
					Output.Clear();	
				}
				
			} else {
				Output.Clear();
			}
		}
	}
}
