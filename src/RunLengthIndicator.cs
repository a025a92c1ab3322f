using System;
using System.Collections.Generic;

namespace Monitoring
{
    public class RunLengthIndicator:PipelineNode
    {
        // constructor function
public RunLengthIndicator ( Int32 lengthOfRun  )
        {
LengthOfRun = lengthOfRun; 
PSYS = new BindableValue<Double>();
EBM1 = new ObservableValue<Boolean>();
EBM2 = new ObservableValue<Boolean>();
EBM2b = new ObservableValue<Boolean>();
EBM3 = new ObservableValue<Boolean>();
EBM4 = new ObservableValue<Boolean>();
risingRatio = new ObservableValue<Double>();
fallingRatio = new ObservableValue<Double>();
            List<PipelineNode> aNodes=new List<PipelineNode>();
aNodes.Add(new SlidingWindow<Double>((node)=> {
                node.Input=PSYS;
// The 30-slot history is fed from what this one-slot window pushes out, not from PSYS directly.
overflowValue=node.Overflow;} ,1,1));
aNodes.Add(new SlidingWindow<Double>((node)=> {
                node.Input=PSYS;
recentValues=node.Output;} ,4,1));
aNodes.Add(new SlidingWindow<Double>((node)=> {
                node.Input.Bind(overflowValue);
history=node.Output;} ,30,1));
aNodes.Add(new MedianFilter<Double>((node)=> {
                node.InputArray.Bind(history);
// The run counts change only when the median value changes, not on every Evaluate.
medianValue=node.MedianResult;
{node.MedianResult.ValueChanged-=new System.EventHandler(OnMedianChanged);
node.MedianResult.ValueChanged+=new System.EventHandler(OnMedianChanged);}
} ));
            ChildNodes = aNodes;
        }
//EndOfConstructorFunction
//Publicly exposed function to set the input value
public BindableValue<Double> PSYS { get; set; }
public ObservableValue<Boolean> EBM1 { get; set; }
public ObservableValue<Boolean> EBM2 { get; set; }
public ObservableValue<Boolean> EBM2b { get; set; }
public ObservableValue<Boolean> EBM3 { get; set; }
public ObservableValue<Boolean> EBM4 { get; set; }
public Int32 LengthOfRun { get; private set; }
/// <summary>
/// A reading equal to the median extends both the up-run and the down-run. A reading outside a
/// run's range resets that run's count to zero.
/// </summary>
public Int32 IncreaseCount { get; private set; }
public Int32 DecreaseCount { get; private set; }

        //function called from the ValueChanged event of the median node
private void OnMedianChanged(Object sender, System.EventArgs e)
        {
            //Compute the test condition for an up-run
Boolean outsideRange = !MathUtil.IsBetween<Double>(PSYS.Value, medianValue.Value, 220d);
//If the run has continued, increment the run up length
if (!outsideRange)
{
//Stash the increase count
IncreaseCount = IncreaseCount + 1;
}
else IncreaseCount = 0;
            //Compute the test condition for a down-run
outsideRange = !MathUtil.IsBetween<Double>(PSYS.Value, 0d, medianValue.Value);
//If the run has continued, increment the run down length
if (!outsideRange)
{
//Stash the decrease count
DecreaseCount = DecreaseCount + 1;
}
else DecreaseCount = 0;
}
public override void Evaluate()
        {
//Evaluate each of the nodes that feed this one
foreach (PipelineNode child in ChildNodes)
{
child.Evaluate();}
// With recent values but no history yet, the ratios update while the flags keep their last values.
if(recentValues.HasValue)
{risingRatio.SetValue((PSYS.Value-baseline)/riseScale);
fallingRatio.SetValue((recentValues.Value[0]-PSYS.Value)/fallScale);
if(history.HasValue)
{
// The test is strictly greater, so a run of exactly LengthOfRun leaves the flag false.
EBM1.SetValue(IncreaseCount>LengthOfRun);

Double logRise = MathUtil.Log(risingRatio.Value);
Double logFall = MathUtil.Log(fallingRatio.Value);
// For positive ratios this is their product: a rising ratio of 2 and a falling ratio of 1.5 give
// 3.
Double combined = MathUtil.Exp(logRise+logFall);
EBM2.SetValue(PSYS.Value>recentValues.Value[0]&&MathUtil.IsBetween<Double>(combined,2d,5d));
EBM2b.SetValue(PSYS.Value>recentValues.Value[0]&&combined>3d);
EBM3.SetValue(DecreaseCount>LengthOfRun);
EBM4.SetValue(PSYS.Value<recentValues.Value[0]&&MathUtil.IsBetween<Double>(combined,1d,5d));
}
}
else
{
//If the input is no longer valid clear the EBMs
risingRatio.Clear();
fallingRatio.Clear();
EBM1.Clear();
EBM2.Clear();
EBM2b.Clear();
EBM3.Clear();
EBM4.Clear();
}
}

        public override void Traverse()
        {
            //If there is a callback for this node execute it here
if(null!=traverseCallback)
{
traverseCallback.Invoke(this);
}
//If the list of child nodes ISNT null
if(null!=ChildNodes)
{
//Step through the set of children and traverse each of them
foreach (PipelineNode child in ChildNodes)
{
child.Traverse();
}
}
}
private ObservableValue<Double> risingRatio = null;
private ObservableValue<Double> fallingRatio = null;
private ObservableValue<Double> overflowValue = null;
private ObservableValue<Double[]> history = null;
private ObservableValue<Double> medianValue = null;
private ObservableValue<Double[]> recentValues = null;
private Action<RunLengthIndicator> traverseCallback = null;
/// <summary>
/// A reading of 148 gives a rising ratio of (148-110)/19 = 2.
/// </summary>
private Double baseline = 110d;
private Double riseScale = 19d;
private Double fallScale = 7.33;
}
}
