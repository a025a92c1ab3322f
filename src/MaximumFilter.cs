/*
 * Reduces an array input to its largest element by Comparer<T>.Default and publishes it on an
 * ObservableValue<T> when Evaluate runs, clearing the output when the input has no value. Traverse
 * only hands this node to the constructor's callback and visits no child nodes.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class MaximumFilter<T> : PipelineNode
    {
        private Action<MaximumFilter<T>> traverseCallback;
        private BindableValue<T[]> input;
        private ObservableValue<T> output;

        public MaximumFilter(Action<MaximumFilter<T>> callback)
        {
            traverseCallback = callback;
            Input = new BindableValue<T[]>();
            Output = new ObservableValue<T>();
        }

        public BindableValue<T[]> Input
        {
            get { return input; }
            set { input = value; }
        }
        public ObservableValue<T> Output
        {
            get { return output; }
            set { output = value; }
        }
        public override void Traverse()
        {
            if (null != traverseCallback) traverseCallback(this);
        }
        public override void Evaluate()
        {
            if (Input.HasValue)
            {
                T maximum = default(T);
                bool found = false;
                foreach (T item in Input.Value)
                {
                    // found makes the first element the starting maximum regardless of default(T),
                    // so [-5, -2] gives -2 rather than 0, and ties keep the earlier element. An
                    // empty array still calls SetValue, with default(T).
                    if (!found || Comparer<T>.Default.Compare(item, maximum) > 0)
                    {
                        maximum = item;
                        found = true;
                    }
                }
                Output.SetValue(maximum);
            }
            else Output.Clear();
        }
    }

}
