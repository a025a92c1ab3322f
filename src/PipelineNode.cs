using System.Collections.Generic;

namespace Monitoring
{
	public abstract class PipelineNode
	{
		//each analysis will have a tree of other analysis nodes
		//when Evaluate is called, we want to flow down the tree
		//we also want to be able to start at any node so we can run
		//sub analysis
	
		private IList<PipelineNode> child_nodes;
		
		/// <summary>
		/// Only subclasses set this, and it may be null, so callers check it first.
		/// </summary>
		public IList<PipelineNode> ChildNodes
		{
			get { return child_nodes; }
			protected set { child_nodes = value; }
		}
		
		public abstract void Evaluate();
		public abstract void Traverse();
		
	}
}
