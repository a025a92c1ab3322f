/*
 * Averages an array of values converted to double and publishes the mean through MeanResult,
 * clearing it when no array is bound. Traverse calls the optional callback with this node and then
 * traverses any child nodes.
 */
using System;
using System.Linq;

namespace Monitoring
{
    public class MeanNode<T> : PipelineNode
    {
        
        private System.Action<MeanNode<T>> traverseCallback;
        private BindableValue<T[]> inputArray;
        private ObservableValue<double> meanResult;
        
        public MeanNode(System.Action<MeanNode<T>> onTraverse)
        {
            this.traverseCallback = onTraverse;
            this.InputArray = new BindableValue<T[]>();
            this.MeanResult = new ObservableValue<double>();
        }
        
        public BindableValue<T[]> InputArray
        {
            get
            {
                return this.inputArray;
            }
            set
            {
                this.inputArray = value;
            }
        }
        
        public ObservableValue<double> MeanResult
        {
            get
            {
                return this.meanResult;
            }
            set
            {
                this.meanResult = value;
            }
        }
        
        public override void Evaluate()
        {
            if(this.InputArray.HasValue)
            {
                T[] sortedValues = new T[InputArray.Value.Length];
                Array.Copy(InputArray.Value, sortedValues, InputArray.Value.Length);
                Array.Sort<T>(sortedValues);

                double mean = System.Linq.Enumerable.Average(InputArray.Value.Select(ToDouble));
                MeanResult.SetValue(mean);
            }
            else
            {
                // Missing input clears the output instead of leaving the previous mean in place.
                MeanResult.Clear();
            }
        }
		
        public override void Traverse()
        {
            if(null != traverseCallback)
            traverseCallback(this);
            // This class never assigns ChildNodes, so when it is null only the callback runs.
            if(null != ChildNodes)
            foreach(PipelineNode chd in ChildNodes)
            {
                chd.Traverse();
            }
        }
        
        private static double ToDouble(T value)
        {
            return Convert.ToDouble(value);
        }
    }
}
