/*
 * Reduces an array input to its smallest element by Comparer<T>.Default and publishes it on an
 * ObservableValue<T> when Evaluate runs, clearing the output when the input lacks a value.
 * Traverse passes this node to its callback and does not visit any child nodes.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class MinimumFilter<T> : PipelineNode
    {
        private Action<MinimumFilter<T>> traverseCallback;
        private BindableValue<T[]> input;
        private ObservableValue<T> output;

        public MinimumFilter(Action<MinimumFilter<T>> callback)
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
                T minimum = default(T);
                bool found = false;
                foreach (T item in Input.Value)
                {
                    // found seeds the minimum with the first element instead of default(T), so [4,
                    // 9] gives 4, not 0, and equal elements keep the first one seen. An empty
                    // array publishes default(T) as a set value.
                    if (!found || Comparer<T>.Default.Compare(item, minimum) < 0)
                    {
                        found = true;
                        minimum = item;
                    }
                }
                Output.SetValue(minimum);
            }
            else Output.Clear();
        }
    }

}
