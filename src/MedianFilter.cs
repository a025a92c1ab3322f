/*
 * Computes the median of an array input and publishes it on an ObservableValue<T>, clearing the
 * result when the input is missing or empty. Traverse reports this node to its callback and then
 * recurses into ChildNodes inherited from PipelineNode.
 */
using System;

namespace Monitoring
{
    public class MedianFilter<T> : PipelineNode
    {
        private Action<MedianFilter<T>> traverseCallback;
        private BindableValue<T[]> inputArray;
        private ObservableValue<T> medianResult;

        public MedianFilter(Action<MedianFilter<T>> callback)
        {
            traverseCallback = callback;
            InputArray = new BindableValue<T[]>();
            MedianResult = new ObservableValue<T>();
        }

        public BindableValue<T[]> InputArray
        {
            get { return inputArray; }
            set { inputArray = value; }
        }
        public ObservableValue<T> MedianResult
        {
            get { return medianResult; }
            set { medianResult = value; }
        }
        public override void Evaluate()
        {
            // An empty array has no median, so the result is cleared as for a missing input.
            if (InputArray.HasValue && InputArray.Value.Length > 0)
            {
                // Sorting works on a copy, so the bound input array keeps its order; Array.Sort
                // needs the elements to be comparable.
                T[] sorted = new T[InputArray.Value.Length];
                Array.Copy(InputArray.Value, sorted, InputArray.Value.Length);
                Array.Sort(sorted);
                // For an odd length this is the centre index: [5,1,3] sorts to [1,3,5], middle is
                // 1 and the result is 3. For an even length it is the lower of the two centre
                // slots: [7,1,5,3] sorts to [1,3,5,7], middle is 1, and the result is (3+5)/2 = 4.
                int middle = (sorted.Length - 1) / 2;
                // The even branch averages in double and converts back with Convert.ChangeType, so
                // T must convert to and from double; for an integer T, that conversion rounds away
                // any half.
                if ((InputArray.Value.Length % 2) == 1) MedianResult.SetValue(sorted[middle]);
                else MedianResult.SetValue((T)Convert.ChangeType((((Convert.ToDouble(sorted[middle]) + Convert.ToDouble(sorted[middle + 1])) / 2)), typeof(T)));
            }
            else MedianResult.Clear();
        }

        public override void Traverse()
        {
            if (null != traverseCallback) traverseCallback(this);
            if (null != ChildNodes) foreach (PipelineNode node in ChildNodes) node.Traverse();
        }
    }

}
