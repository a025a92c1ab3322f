/*
 * Exercises the generic nodes: sliding windows, median, minimum, maximum, mean and sum filters, an
 * inclusive range check, a chained buffer graph and the observable value types. Each test builds
 * its nodes and calls Traverse once. It then repeatedly sets inputs, calls Evaluate and reads
 * outputs through HasValue and Value. The traces fix when an output first appears, what an empty
 * input gives, and which events a value raises.
 */
using System.Collections.Generic;
using Monitoring;
using Xunit;

namespace Monitoring.Tests
{
    public class CoreNodeTests
    {
        [Fact]
        public void SlidingWindowPublishesOnlyWhenFullAndPushesOutTheOldest()
        {
            // Trace with size 3 and interval 1: after 1 and 2 there is no output, and after 3 the
            // window is {1,2,3}. Reading 4 pushes 1 out as overflow, leaving {2,3,4}.
            var window = new SlidingWindow<int>(null, 3, 1);
            window.Traverse();
            var outputs = new List<bool>();
            foreach (int reading in new[] { 1, 2, 3, 4 })
            {
                window.Input.SetValue(reading);
                window.Evaluate();
                outputs.Add(window.Output.HasValue);
            }
            Assert.Equal(new[] { false, false, true, true }, outputs);
            Assert.Equal(new[] { 2, 3, 4 }, window.Output.Value);
            Assert.Equal(1, window.Overflow.Value);

            // With interval equal to size the windows don't overlap and nothing overflows.
            var blocks = new SlidingWindow<int>(null, 2);
            // Size 2 with the interval left at its default: after 1, 2 and 3, neither output nor
            // overflow has a value, because reading 3 starts a new block. Reading 4 completes
            // {3,4}.
            blocks.Traverse();
            foreach (int reading in new[] { 1, 2, 3 })
            {
                blocks.Input.SetValue(reading);
                blocks.Evaluate();
            }
            Assert.False(blocks.Output.HasValue);
            Assert.False(blocks.Overflow.HasValue);
            blocks.Input.SetValue(4);
            blocks.Evaluate();
            Assert.Equal(new[] { 3, 4 }, blocks.Output.Value);
        }

        [Fact]
        public void MedianFilterTakesTheCentreOrTheMeanOfTheTwoMiddleValues()
        {
            // The first constructor argument, which the range-check test uses to bind an input, is
            // null here, so the input is set directly.
            var median = new MedianFilter<double>(null);
            median.Traverse();
            double[] odd = { 5, 1, 3 };
            median.InputArray.SetValue(odd);
            median.Evaluate();
            Assert.Equal(3d, median.MedianResult.Value);
            // Taking the median leaves the caller's array in its original order.
            Assert.Equal(new double[] { 5, 1, 3 }, odd);

            median.InputArray.SetValue(new double[] { 4, 1, 3, 2 });
            median.Evaluate();
            // Four values sort to 1, 2, 3, 4, and the middle pair 2 and 3 averages to 2.5.
            Assert.Equal(2.5d, median.MedianResult.Value);

            median.InputArray.SetValue(new double[0]);
            median.Evaluate();
            // An empty array leaves the median with no value rather than 0.
            Assert.False(median.MedianResult.HasValue);
        }

        [Fact]
        public void MinimumAndMaximumFiltersPickTheExtremes()
        {
            var minimum = new MinimumFilter<short>(null);
            var maximum = new MaximumFilter<short>(null);
            minimum.Traverse();
            maximum.Traverse();
            // Both filters read the same array; -1 and 7 are its extremes.
            short[] values = { 3, -1, 7, 2 };
            minimum.Input.SetValue(values);
            maximum.Input.SetValue(values);
            minimum.Evaluate();
            maximum.Evaluate();
            Assert.Equal((short)-1, minimum.Output.Value);
            Assert.Equal((short)7, maximum.Output.Value);
        }

        [Fact]
        public void MeanAndSumNodesAggregateTheArray()
        {
            var mean = new MeanNode<int>(null);
            var sum = new SumNode<int>(null);
            mean.Traverse();
            sum.Traverse();
            int[] values = { 2, 4, 9 };
            mean.InputArray.SetValue(values);
            sum.InputArray.SetValue(values);
            mean.Evaluate();
            sum.Evaluate();
            // (2 + 4 + 9) / 3 = 5 and the sum is 15, both compared as doubles.
            Assert.Equal(5d, mean.MeanResult.Value);
            Assert.Equal(15d, sum.SumResult.Value);

            sum.InputArray.SetValue(new int[0]);
            sum.Evaluate();
            // Unlike the median, an empty array gives a sum of 0 rather than no value.
            Assert.Equal(0d, sum.SumResult.Value);
        }

        [Fact]
        public void RangeCheckNodeCountsBothBoundsAsInsideAndClearsWithoutBounds()
        {
            var candidate = new BindableValue<int>();
            // The lambda binds the shared candidate to the node, with bounds 1 and 5.
            var check = new RangeCheckNode<int>(node => node.Candidate = candidate, 1, 5);
            check.Traverse();
            var answers = new List<bool>();
            foreach (int reading in new[] { 0, 1, 5, 6 })
            {
                candidate.SetValue(reading);
                check.Evaluate();
                answers.Add(check.IsBetween.Value);
            }
            // 0 and 6 fall outside, while 1 and 5, the bounds themselves, count as inside.
            Assert.Equal(new[] { false, true, true, false }, answers);

            var unbounded = new RangeCheckNode<int>(node => node.Candidate = candidate);
            unbounded.Traverse();
            unbounded.Evaluate();
            // Without bounds the node gives no answer at all.
            Assert.False(unbounded.IsBetween.HasValue);
        }

        [Fact]
        public void BufferGraphFeedsEachStageFromTheOverflowOfTheOneBefore()
        {
            // Two stages of size 2 sit behind a one-slot feeder that delays each reading by one
            // evaluation. After reading 4, stage 0 has seen only 1, 2 and 3. It holds {2,3} and
            // has pushed 1 out to stage 1.
            var graph = new BufferGraph<int>(null, 2, 2);
            graph.Traverse();
            for (int reading = 1; reading <= 4; reading++)
            {
                graph.Value.SetValue(reading);
                graph.Evaluate();
            }
            Assert.Equal(new[] { 2, 3 }, graph.Buffers[0].Output.Value);
            Assert.False(graph.Buffers[1].Output.HasValue);

            graph.Value.SetValue(5);
            graph.Evaluate();
            Assert.Equal(new[] { 3, 4 }, graph.Buffers[0].Output.Value);
            // Reading 5 reaches stage 0 as 4, which pushes out 2, so stage 1 now holds 1 and 2 and
            // publishes.
            Assert.Equal(new[] { 1, 2 }, graph.Buffers[1].Output.Value);

            // With no stages only the one-slot feeder runs, and Buffers stays empty.
            var feederOnly = new BufferGraph<int>(null, 0, 2);
            feederOnly.Traverse();
            feederOnly.Value.SetValue(1);
            feederOnly.Evaluate();
            Assert.Empty(feederOnly.Buffers);
        }

        [Fact]
        public void ValuesRaiseValueChangedOnEverySetAndPropertyChangedOnlyOnAChange()
        {
            var observable = new ObservableValue<int>();
            int changed = 0, properties = 0, cleared = 0;
            observable.ValueChanged += (sender, e) => changed++;
            observable.PropertyChanged += (sender, e) => properties++;
            observable.ValueCleared += (sender, e) => cleared++;
            // Setting 1, then 1 again, then 2 raises ValueChanged three times. PropertyChanged
            // fires only twice, for 0 to 1 and for 1 to 2.
            observable.SetValue(1);
            observable.SetValue(1);
            // The repeated 1 leaves HasChanged false.
            Assert.False(observable.HasChanged);
            observable.SetValue(2);
            Assert.Equal(3, changed);
            Assert.Equal(2, properties);

            // Clear resets Value to the default 0 and raises ValueCleared once, with neither
            // change event.
            observable.Clear();
            Assert.False(observable.HasValue);
            Assert.Equal(0, observable.Value);
            Assert.Equal(1, cleared);
            Assert.Equal(3, changed);
            Assert.Equal(2, properties);

            var bindable = new BindableValue<int>();
            int bindableChanged = 0;
            bindable.ValueChanged += (sender, e) => bindableChanged++;
            bindable.SetValue(4);
            bindable.SetValue(4);
            // BindableValue also raises ValueChanged when the same value is set again.
            Assert.Equal(2, bindableChanged);
            Assert.True(bindable.HasValue);
        }
    }
}
