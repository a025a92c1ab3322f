/*
 * Totals an array of values converted to double and publishes the sum through SumResult, clearing
 * it when no array is bound. Traverse calls the optional callback with this node and then
 * traverses any child nodes.
 */
using System;
using System.Linq;

namespace Monitoring
{
    public class SumNode<T> : PipelineNode
    {
        
        private System.Action<SumNode<T>> traverseCallback;
        private BindableValue<T[]> inputArray;
        private ObservableValue<double> sumResult;
        
        public SumNode(System.Action<SumNode<T>> onTraverse)
        {
            this.traverseCallback = onTraverse;
            this.InputArray = new BindableValue<T[]>();
            this.SumResult = new ObservableValue<double>();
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
        
        public ObservableValue<double> SumResult
        {
            get
            {
                return this.sumResult;
            }
            set
            {
                this.sumResult = value;
            }
        }
        
        public override void Evaluate()
        {
            if(this.InputArray.HasValue)
            {
                double sum = InputArray.Value.Select(ToDouble).Sum();
                SumResult.SetValue(sum);
            }
            else
            {
                // Missing input clears SumResult, whereas a bound but empty array sets it to 0.
                SumResult.Clear();
            }
        }
		
        public override void Traverse()
        {
            // The callback runs before the children, so it sees this node before any descendant.
            if(null != traverseCallback)
            traverseCallback(this);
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
