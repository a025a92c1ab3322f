/*
 * Chains sliding windows into a multi-stage buffer. A one-slot feeder reads the bound Value, and
 * each of stageCount further windows of stageLength slots takes its input from the previous
 * window's Overflow. Evaluate runs the feeder and then the stages in chain order. Traverse first
 * hands this graph to the caller's callback and then traverses each window.
 */
using System.Collections.Generic;

namespace Monitoring
{
    public class BufferGraph<T> : PipelineNode
    {
        
        /// <summary>
        /// Called with this graph at the start of each Traverse and skipped when null. Evaluate
        /// never calls it.
        /// </summary>
        private System.Action<BufferGraph<T>> traverseCallback;
        private BindableValue<T> value;
        private SlidingWindow<T>[] buffers;
        
        public BufferGraph(System.Action<BufferGraph<T>> onTraverse, int stageCount, int stageLength)
        {
            this.traverseCallback = onTraverse;
            this.Value = new BindableValue<T>();
            // Every slot starts null and is filled only when the matching stage's setup lambda
            // runs and stores that stage.
            this.Buffers = new SlidingWindow<T>[stageCount];

            // The one-slot feeder is not held in Buffers, which has a slot for each of the
            // stageCount stages fed from it.
            var currentStage = new SlidingWindow<T>(b => 
                { 
                    b.Input = Value;
                }, 1, 1);
            ChildNodes = new List<PipelineNode>();
            ChildNodes.Add(currentStage);
            
            for (int i = 0; i < stageCount; i++)
            {
                // Holds this iteration's predecessor so the new stage's lambda binds to it and not
                // to currentStage, which moves on to the new stage.
                var previousStage = currentStage;
                // Copied on each iteration because the lambda captures it. Capturing the shared
                // loop variable i would see its final value, stageCount, which is past the end of
                // Buffers.
                int stageIndex = i;
                var nextStage = new SlidingWindow<T>(b => 
                { 
                    b.Input.Bind(previousStage.Overflow);
                    Buffers[stageIndex] = b; 
                }, stageLength, 1);
                ChildNodes.Add(nextStage);
                currentStage = nextStage;
            }
        }
        
        public BindableValue<T> Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
        
        public SlidingWindow<T>[] Buffers
        {
            get
            {
                return this.buffers;
            }
            private set
            {
                this.buffers = value;
            }
        }
        
        public override void Evaluate()
        {
            // Children run in insertion order: the feeder first, then stage 0 up to the last
            // stage.
            foreach(PipelineNode chd in ChildNodes)
            {
                chd.Evaluate();
            }
        }
		
        public override void Traverse()
        {
            if(null != traverseCallback)
            traverseCallback(this);
            if(null != ChildNodes)
            foreach(PipelineNode chd in ChildNodes)
            {
                chd.Traverse();
            }
        }
    }
}
