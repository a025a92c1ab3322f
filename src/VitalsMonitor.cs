/*
 * Turns the pressure inputs PSYS, PDIA and PMEAN and the CO2_ET input into the boolean
 * VentilatorAlert through a chain of child pipeline nodes held in ChildNodes. MprrNode computes a
 * pressure ratio, which a sliding window and a mean node smooth. Changes in that mean, together
 * with SysDiaMeanNode's equal-pressure flag, set IsOnBypass1. CO2_ET feeds a second window and sum
 * whose changes set IsOnBypass2, gated on IsOnBypass1. IsOnBypass2 feeds a third window whose
 * overflow and sum decide the alert in Evaluate. The Init callbacks that wire each stage to the
 * one before are handed to the children, and the nested nodes shown here run them from their
 * Traverse.
 */
using System.Collections.Generic;
namespace Monitoring
{
public class VitalsMonitor : PipelineNode
{
    /// <summary>
    /// CO2_ET is the input of co2Window, and Evaluate compares it against 300.0 when it sets the
    /// alert.
    /// </summary>
    public BindableValue<double> CO2_ET {
        get => co2Et;
        set => co2Et = value;
    }
    /// <summary>
    /// The Init methods copy PSYS, PDIA and PMEAN into MprrNode and SysDiaMeanNode once. Assigning
    /// a new object to one of these properties after Traverse does not reach those nodes.
    /// </summary>
    public BindableValue<double> PSYS {
        get => psys;
        set => psys = value;
    }
    public BindableValue<double> PDIA {
        get => pdia;
        set => pdia = value;
    }
    public BindableValue<double> PMEAN {
        get => pmean;
        set => pmean = value;
    }
    public BindableValue<int> HR_ECG {
        get => hrEcg;
        set => hrEcg = value;
    }
    /// <summary>
    /// Changes only inside Evaluate, and only once bypassOverflowWindow has produced output.
    /// </summary>
    public ObservableValue<bool> VentilatorAlert {
        get => ventilatorAlert;
        set => ventilatorAlert = value;
    }
    /// <summary>
    /// Holds 1 or 0. OnMprrMeanChanged sets it and OnCo2SumChanged reads it. The private setter
    /// leaves both flags to this class.
    /// </summary>
    public ObservableValue<int> IsOnBypass1 {
        get => isOnBypass1;
        private set => isOnBypass1 = value;
    }
    public ObservableValue<int> IsOnBypass2 {
        get => isOnBypass2;
        private set => isOnBypass2 = value;
    }
    #region NiceControlCode
    private MeanNode<double> mprrMean;
    private BindableValue<double> co2Et;
    private BindableValue<double> psys;
    private BindableValue<double> pdia;
    private BindableValue<double> pmean;
    private BindableValue<int> hrEcg;
    private ObservableValue<bool> ventilatorAlert;
    private ObservableValue<int> isOnBypass1;
    private ObservableValue<int> isOnBypass2;
    /// <summary>
    /// Runs when the CO2 sum changes, reading IsOnBypass1 as it stands at that moment. For example,
    /// with IsOnBypass1 at 1, a sum of 550.0 gives 1, while 600.0 or no sum gives 0. A later change
    /// to IsOnBypass1 alone does not recompute this flag.
    /// </summary>
    private void OnCo2SumChanged(object sender, System.EventArgs e)
    {
        IsOnBypass2.SetValue((IsOnBypass1.Value == 1 && co2Sum.SumResult.HasValue && co2Sum.SumResult.Value < 600.0) ? 1 : 0);
    }
    /// <summary>
    /// The test is strict: a mean of 3.2 gives 1, but a mean of exactly 3.0 gives 1 only if
    /// AreEqual is 1. MprrNode's fallback ratio is also 3.0, and that value by itself does not pass
    /// the test.
    /// </summary>
    private void OnMprrMeanChanged(object sender, System.EventArgs e)
    {
        IsOnBypass1.SetValue((mprrMean.MeanResult.Value > 3.0 || SysDiaMean.AreEqual.Value == 1) ? 1 : 0);
    }
    /// <summary>
    /// Runs the children in list order first, so the windows and sums hold this pass's values
    /// before the alert is derived from them.
    /// </summary>
    public override void Evaluate()
    {
        foreach (PipelineNode node in ChildNodes) {
            node.Evaluate();
        }
        // For example, an overflow element of 1, a bypass sum of 0.0 and CO2_ET at 250.0 set the
        // alert to true. A CO2_ET of 300.0 or more sets it to false.
        if (bypassOverflowWindow.Output.HasValue) {
            VentilatorAlert.SetValue(bypassOverflowWindow.Output.Value[0] == 1
                && bypassSum.SumResult.Value == 0.0
                && CO2_ET.Value < 300.0);
        }
    }
    /// <summary>
    /// Only forwards to the children. This node has no initializer of its own.
    /// </summary>
    public override void Traverse()
    {
        if (ChildNodes != null) {
            foreach (PipelineNode node in ChildNodes) {
                node.Traverse();
            }
        }
    }
    private VitalsMonitor.SysDiaMeanNode sysDiaMean;
    public VitalsMonitor.SysDiaMeanNode SysDiaMean {
        get => sysDiaMean;
        private set => sysDiaMean = value;
    }
    private VitalsMonitor.MprrNode mprr;
    public VitalsMonitor.MprrNode MPRR {
        get => mprr;
        private set => mprr = value;
    }

    /// <summary>
    /// Replaces the node's own pressure inputs, made in its constructor, with the monitor's, then
    /// stores the node so InitMprrWindow can reach MPRR.
    /// </summary>
    private void InitMprr(VitalsMonitor.MprrNode node)
     {
        node.PMEAN = PMEAN;
        node.PDIA = PDIA;
        node.PSYS = PSYS;
        MPRR = node;
    }
    private void InitSysDiaMean(VitalsMonitor.SysDiaMeanNode node)
     {
        node.PMEAN = PMEAN;
        node.PDIA = PDIA;
        node.PSYS = PSYS;
        SysDiaMean = node;
    }
    /// <summary>
    /// Assigned only by InitMprrWindow. It stays null until then, and InitMprrMean reads it.
    /// </summary>
    private SlidingWindow<double> mprrWindow = null;
    private void InitMprrWindow(SlidingWindow<double> node)
     {
        node.Input.Bind(MPRR.MPRR);
        mprrWindow = node;
    }
    private void InitMprrMean(MeanNode<double> node)
     {
        node.InputArray.Bind(mprrWindow.Output);
        mprrMean = node;
        mprrMean.MeanResult.ValueChanged += new System.EventHandler(OnMprrMeanChanged);
    }
    /// <summary>
    /// These three are set only by their Init methods, and Evaluate dereferences
    /// bypassOverflowWindow and bypassSum.
    /// </summary>
    private SumNode<int> bypassSum = null;
    private SlidingWindow<int> bypassOverflowWindow = null;
    private SlidingWindow<int> bypassWindow = null;
    private void InitBypassWindow(SlidingWindow<int> node)
     {
        node.Input.Bind(IsOnBypass2);
        bypassWindow = node;
    }
    private void InitBypassOverflowWindow(SlidingWindow<int> node)
     {
        // Reads bypassWindow's overflow, not its output. The alert therefore depends on what
        // leaves that window, while bypassSum covers what is still in it.
        node.Input.Bind(bypassWindow.Overflow);
        bypassOverflowWindow = node;
    }
    private void InitBypassSum(SumNode<int> node)
     {
        node.InputArray.Bind(bypassWindow.Output);
        bypassSum = node;
    }
    private SlidingWindow<double> co2Window = null;
    private void InitCo2Window(SlidingWindow<double> node)
     {
        // Assigns CO2_ET directly instead of calling Bind as the other windows do.
        node.Input = CO2_ET;
        co2Window = node;
    }
    private SumNode<double> co2Sum = null;
    private void InitCo2Sum(SumNode<double> node)
     {
        node.InputArray.Bind(co2Window.Output);
        co2Sum = node;
        // The subscription is what moves the CO2 result into IsOnBypass2. Without it, the bypass
        // chain never sees a change.
        co2Sum.SumResult.ValueChanged += new System.EventHandler(OnCo2SumChanged);
    }
    #endregion
    ///<summary>
    ///Initializes a new instance of the VitalsMonitor class.
    ///</summary>
    public VitalsMonitor()
    {
        // These values must exist before the children are built, because the Init callbacks read
        // them.
        CO2_ET = new BindableValue<double>();
        PSYS = new BindableValue<double>();
        PDIA = new BindableValue<double>();
        PMEAN = new BindableValue<double>();
        HR_ECG = new BindableValue<int>();
        VentilatorAlert = new ObservableValue<bool>();
        IsOnBypass1 = new ObservableValue<int>();
        IsOnBypass2 = new ObservableValue<int>();
        List<PipelineNode> nodes =
        new List<PipelineNode>();
        // Children run in list order on both Traverse and Evaluate. Each Init method reads a field
        // that an earlier one sets (InitMprrWindow reads MPRR, InitMprrMean reads mprrWindow,
        // InitCo2Sum reads co2Window), and each producer must evaluate before its consumer (the
        // CO2 sum sets IsOnBypass2, which bypassWindow reads), so keep this order.
        nodes.Add(new VitalsMonitor.MprrNode(InitMprr));
        nodes.Add(new VitalsMonitor.SysDiaMeanNode(InitSysDiaMean));
        nodes.Add(new SlidingWindow<double>(InitMprrWindow, 31, 1));
        nodes.Add(new MeanNode<double>(InitMprrMean));
        nodes.Add(new SlidingWindow<double>(InitCo2Window, 6, 1));
        nodes.Add(new SumNode<double>(InitCo2Sum));
        nodes.Add(new SlidingWindow<int>(InitBypassWindow, 17, 1));
        nodes.Add(new SlidingWindow<int>(InitBypassOverflowWindow, 1, 1));
        nodes.Add(new SumNode<int>(InitBypassSum));
        ChildNodes = nodes;
    }
    /// <summary>
    /// Computes the ratio PMEAN / (PSYS − PDIA) from three bound inputs, running its initializer on
    /// Traverse.
    /// </summary>
    public class MprrNode : PipelineNode
    {
        private System.Action<VitalsMonitor.MprrNode> initializer;
        private BindableValue<double> psys;
        private BindableValue<double> pdia;
        private BindableValue<double> pmean;
        private ObservableValue<double> mprr;
        public MprrNode(System.Action<VitalsMonitor.MprrNode> initializer)
        {
            this.initializer = initializer;
            PSYS = new BindableValue<double>();
            PDIA = new BindableValue<double>();
            PMEAN = new BindableValue<double>();
            MPRR = new ObservableValue<double>();
        }
        public BindableValue<double> PSYS {
            get => psys;
            set => psys = value;
        }
        public BindableValue<double> PDIA {
            get => pdia;
            set => pdia = value;
        }
        public BindableValue<double> PMEAN {
            get => pmean;
            set => pmean = value;
        }
        public ObservableValue<double> MPRR {
            get => mprr;
            set => mprr = value;
        }

        public override void Evaluate()
        {
            // Until all three inputs hold a value, MPRR is left unchanged.
            if (!(PSYS.HasValue && PDIA.HasValue && PMEAN.HasValue)) {
                return;
            }
            double ratio;
            // Falls back to 3.0 when PSYS is outside the 1000.0–20000.0 range or not above PDIA,
            // which also avoids division by zero. For example, PSYS 12000, PDIA 8000 and PMEAN
            // 9300 give 9300 / 4000 = 2.325.
            if (!MathUtil.IsInRange<double>(PSYS.Value, 1000.0, 20000.0) || !(PSYS.Value - PDIA.Value > 0)) ratio = 3.0; else ratio = PMEAN.Value / (PSYS.Value - PDIA.Value);
            // A narrow pulse range inflates the ratio. For example, PSYS 12000, PDIA 11900 and
            // PMEAN 11950 give 119.5, which is replaced by 3.0.
            if (ratio > 35.0)
                ratio = 3.0;
            MPRR.SetValue(ratio);
        }
        /// <summary>
        /// The initializer runs on every Traverse, so it is invoked again each time Traverse is
        /// called.
        /// </summary>
        public override void Traverse()
        {
            if (null != initializer) {
                initializer(this);
            }
            if (null != ChildNodes) {
                foreach (PipelineNode node in ChildNodes) {
                    node.Traverse();
                }
            }
        }
    }
    /// <summary>
    /// Flags, as a short of 1 or 0, when all three pressures are identical and PSYS lies in the
    /// same range that MprrNode checks.
    /// </summary>
    public class SysDiaMeanNode : PipelineNode
    {
        private System.Action<VitalsMonitor.SysDiaMeanNode> initializer;
        private BindableValue<double> psys;
        private BindableValue<double> pdia;
        private BindableValue<double> pmean;
        private ObservableValue<short> areEqual;
        public SysDiaMeanNode(System.Action<VitalsMonitor.SysDiaMeanNode> initializer)
        {
            this.initializer = initializer;
            PSYS = new BindableValue<double>();
            PDIA = new BindableValue<double>();
            PMEAN = new BindableValue<double>();
            AreEqual = new ObservableValue<short>();
        }
        public BindableValue<double> PSYS {
            get => psys;
            set => psys = value;
        }
        public BindableValue<double> PDIA {
            get => pdia;
            set => pdia = value;
        }
        public BindableValue<double> PMEAN {
            get => pmean;
            set => pmean = value;
        }
        public ObservableValue<short> AreEqual {
            get => areEqual;
            set => areEqual = value;
        }

        public override void Evaluate()
        {
            if (!(PSYS.HasValue && PDIA.HasValue && PMEAN.HasValue)) {
                return;
            }
            // For example, 5000, 5000 and 5000 give 1. Values of 500, 500 and 500 give 0 because
            // PSYS is out of range, as does any difference between the three.
            AreEqual.SetValue((short)((PSYS.Value == PDIA.Value && PDIA.Value == PMEAN.Value
                && MathUtil.IsInRange<double>(PSYS.Value, 1000.0, 20000.0)) ? 1 : 0));
        }
        public override void Traverse()
        {
            if (null != initializer) {
                initializer(this);
            }
            if (null != ChildNodes) {
                foreach (PipelineNode node in ChildNodes) {
                    node.Traverse();
                }
            }
        }
    }
}
}
