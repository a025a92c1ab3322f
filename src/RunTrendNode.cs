/*
 * Derives run and trend signals from an input series by comparing it with a rolling median and
 * with the first element of a short window. A one-element window's Overflow feeds a 30-element
 * window and then a median filter, whose changes drive OnMedianChanged and its two run counters. A
 * separate four-element window reads the input directly. Evaluate runs the children in list order,
 * scales that window's element 0 against fixed constants and the current input, and sets five
 * signals from the counters and the combined deviation.
 */
namespace Monitoring;

public class RunTrendNode : PipelineNode {

    public RunTrendNode(int lengthOfRun) {



        InputSeries = new BindableValue<double>();
        IncreaseRunSignal = new ObservableValue<bool>();
        TrendUpSignal = new ObservableValue<bool>();
        DecreaseRunSignal = new ObservableValue<bool>();
        TrendDownSignal = new ObservableValue<bool>();
        WeakTrendDownSignal = new ObservableValue<bool>();
        LengthOfRun = lengthOfRun;
        levelDeviation = new ObservableValue<double>();
        inputDeviation = new ObservableValue<double>();
        var childNodes = new System.Collections.Generic.List<PipelineNode>();
        childNodes.Add(new SlidingWindow<double>(
            (window) => {
                window.Input = InputSeries;
                overflowValue = window.Overflow;
            },
            1, 1));
        // Evaluate treats element 0 of this four-element window as the reference that the current
        // input is compared against.
        childNodes.Add(new SlidingWindow<double>(
            (window) => {
                window.Input = InputSeries;
                shortWindow = window.Output;
            },
            4, 1));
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
    /// IncreaseCount counts consecutive median changes with the input between the median and 180.
    /// DecreaseCount counts those with the input between 30 and the median. Each counter resets to
    /// zero on its first miss.
    /// </summary>
    void OnMedianChanged(object sender, System.EventArgs e) {
        if (MathUtil.IsBetween(InputSeries.Value, median.Value, 180)) {
            IncreaseCount += 1;
        } else {
            IncreaseCount = 0;
        }
        if (MathUtil.IsBetween(InputSeries.Value, 30, median.Value)) {
            DecreaseCount += 1;
        } else {
            DecreaseCount = 0;
        }
    }
    #endregion Delegate functions


    #region Inputs

    public BindableValue<double> InputSeries { get; set; }

    #endregion Inputs


    #region Outputs

    public ObservableValue<bool> IncreaseRunSignal { get; set; }

    public ObservableValue<bool> TrendUpSignal { get; set; }

    public ObservableValue<bool> DecreaseRunSignal { get; set; }

    public ObservableValue<bool> TrendDownSignal { get; set; }

    public ObservableValue<bool> WeakTrendDownSignal { get; set; }

    #endregion Outputs


    #region Properties

    public int LengthOfRun { get; private set; }

    public int IncreaseCount { get; private set; }

    public int DecreaseCount { get; private set; }

    #endregion Properties


    #region Private Variables

    private ObservableValue<double> levelDeviation;
    private ObservableValue<double> inputDeviation;
    private ObservableValue<double> overflowValue;
    private ObservableValue<double[]> longWindow;
    private ObservableValue<double> median;
    private ObservableValue<double[]> shortWindow;

    #endregion Private Variables

    #region Selfdata

    /// <summary>
    /// These are fixed constants that Evaluate uses to scale the deviations of the short window's
    /// element 0.
    /// </summary>
    private double referenceLevel = 68;

    private double referenceScale = 15.8;
    private double deviationScale = 9.2;
    #endregion Selfdata
    public override void Evaluate()
    {

        foreach (var childNode in ChildNodes)
        {
            childNode.Evaluate();
        }

        if (shortWindow.HasValue)
        {

            // Take element 0 = 100 and input 90: levelDeviation is (100-68)/15.8 ≈ 2.03 and
            // inputDeviation is (100-90)/9.2 ≈ 1.09. The second deviation is positive only when
            // the input lies below element 0.
            levelDeviation.SetValue((shortWindow.Value[0] - referenceLevel) / referenceScale);
            inputDeviation.SetValue((shortWindow.Value[0] - InputSeries.Value) / deviationScale);

            // If the short window has a value but the long one does not, only the two deviations
            // are updated and the five signals keep whatever they last held.
            if (longWindow.HasValue)
            {


                // The comparison is strict: with LengthOfRun 3, the fourth consecutive qualifying
                // median change is the first to turn this on.
                IncreaseRunSignal.SetValue((IncreaseCount > LengthOfRun));

                // The two deviations are combined through MathUtil.Log and MathUtil.Exp, and all
                // three trend signals below read the single resulting value.
                var logLevel = MathUtil.Log(levelDeviation.Value);
                var logInput = MathUtil.Log(inputDeviation.Value);
                var combinedDeviation = MathUtil.Exp(logLevel + logInput);
                // TrendUp and TrendDown share the 2 to 5 band on the combined value and differ
                // only in which side of element 0 the input lies.
                TrendUpSignal.SetValue(InputSeries.Value > shortWindow.Value[0] && MathUtil.IsBetween(combinedDeviation, 2, 5));

                DecreaseRunSignal.SetValue((DecreaseCount > LengthOfRun));

                TrendDownSignal.SetValue(
                    InputSeries.Value < shortWindow.Value[0]
                    && MathUtil.IsBetween(combinedDeviation, 2, 5));

                // Unlike TrendDown, this signal has no upper bound and needs the combined value
                // above 3.
                WeakTrendDownSignal.SetValue(
                    InputSeries.Value < shortWindow.Value[0]
                    && (combinedDeviation) > 3);
            }
        }
        else
        {

            // Without a short window the deviations and all five signals are cleared, but the run
            // counters keep their values.
            levelDeviation.Clear();
            inputDeviation.Clear();

            IncreaseRunSignal.Clear();
            TrendUpSignal.Clear();
            DecreaseRunSignal.Clear();
            TrendDownSignal.Clear();
            WeakTrendDownSignal.Clear();
        }
    }

    public override void Traverse() {
        traverseAction?.Invoke(this);
        if (null != ChildNodes) foreach (var childNode in ChildNodes) {
                childNode.Traverse();
            }
    }

    private System.Action<RunTrendNode> traverseAction;

}
