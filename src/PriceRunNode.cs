/*
 * Raises run signals when a price series stays on one side of a rolling median for more than a set
 * number of updates. The constructor chains three child nodes: a one-element window whose Overflow
 * feeds a 30-element window, whose array feeds a median filter. Each change of the filter's
 * MedianResult runs OnMedianChanged, which updates the above and below counters. Evaluate first
 * evaluates the children in list order, then turns the counters into the two signals.
 */
namespace Monitoring;

public class PriceRunNode : PipelineNode {

    public PriceRunNode(int lengthOfRun) {



        PriceSeries = new BindableValue<double>();
        PeakRunSignal = new ObservableValue<bool>();
        TroughRunSignal = new ObservableValue<bool>();
        LengthOfRun = lengthOfRun;
        var childNodes = new System.Collections.Generic.List<PipelineNode>();
        // Evaluate runs children in list order, so this window is evaluated before the 30-element
        // window bound to its Overflow.
        childNodes.Add(new SlidingWindow<double>(
            (window) => {
                window.Input = PriceSeries;
                overflowValue = window.Overflow;
            },
            1, 1));
        childNodes.Add(new SlidingWindow<double>(
            (window) => {
                window.Input.Bind(overflowValue);
                longWindow = window.Output;
            },
            30, 1));
        childNodes.Add(new MedianFilter<double>(
            (filter) => {
                filter.InputArray.Bind(longWindow);
                median = filter.MedianResult;
                // Unsubscribing first keeps a repeated Traverse from counting each update twice.
                filter.MedianResult.ValueChanged -= OnMedianChanged;
                filter.MedianResult.ValueChanged += OnMedianChanged;
            }));



        this.ChildNodes = childNodes;
    }

    #region Delegate functions

    /// <summary>
    /// Each counter grows by one on every consecutive median change that passes its test and drops
    /// to zero on the first that fails. A positive price above the median drives IncreaseCount, and
    /// a price between 0 and the median drives DecreaseCount.
    /// </summary>
    void OnMedianChanged(object sender, System.EventArgs e) {
        if (PriceSeries.Value > median.Value && PriceSeries.Value > 0) {
            IncreaseCount += 1;
        } else {
            IncreaseCount = 0;
        }
        if (MathUtil.IsBetween(PriceSeries.Value, 0, median.Value)) {
            DecreaseCount += 1;
        } else {
            DecreaseCount = 0;
        }
    }
    #endregion Delegate functions


    #region Inputs

    public BindableValue<double> PriceSeries { get; set; }

    #endregion Inputs


    #region Outputs

    public ObservableValue<bool> PeakRunSignal { get; set; }

    public ObservableValue<bool> TroughRunSignal { get; set; }

    #endregion Outputs


    #region Properties

    public int LengthOfRun { get; private set; }

    public int IncreaseCount { get; private set; }

    public int DecreaseCount { get; private set; }

    #endregion Properties


    #region Private Variables

    private ObservableValue<double> overflowValue;
    private ObservableValue<double[]> longWindow;
    private ObservableValue<double> median;

    #endregion Private Variables

    public override void Evaluate()
    {

        foreach (var childNode in ChildNodes)
        {
            childNode.Evaluate();
        }

        // The comparison is strict, so with LengthOfRun 3 a signal turns on only at the fourth
        // consecutive qualifying update. When the window has no value, both signals are cleared
        // but the counters keep their values.
        if (longWindow.HasValue)
        {


            PeakRunSignal.SetValue((IncreaseCount > LengthOfRun));

            TroughRunSignal.SetValue((DecreaseCount > LengthOfRun));
        }
        else
        {

            PeakRunSignal.Clear();
            TroughRunSignal.Clear();
        }
    }

    public override void Traverse() {
        traverseAction?.Invoke(this);
        if (null != ChildNodes) foreach (var childNode in ChildNodes) {
                childNode.Traverse();
            }
    }

    private System.Action<PriceRunNode> traverseAction;

}
