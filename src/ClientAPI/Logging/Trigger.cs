using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Base class for all log triggers.
    /// </summary>
    [Serializable]
    public abstract class Trigger
    {
    }

    /// <summary>
    /// A Trigger that operates on a single VeriStand channel.
    /// </summary>
    [Serializable]
    public abstract class SingleChannelTrigger : Trigger
    {
        private string channelPath;

        /// <summary>
        /// Constructs a SingleChannelTrigger using the specified VeriStand channel path.
        /// </summary>
        /// <param name="channelPath">The full path to a VeriStand channel.</param>
        public SingleChannelTrigger(string channelPath)
        {
            // The path goes through the setter, so every derived trigger rejects a null or empty
            // path at construction.
            ChannelPath = channelPath;
        }

        /// <summary>
        /// Gets or sets the full path of a VeriStand channel.
        /// </summary>
        public string ChannelPath
        {
            get
            {
                return channelPath;
            }
            set
            {
                // Null and empty both throw. Whether the path names an existing channel is not
                // checked here.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelPathEmptyOrNull);

                channelPath = value;
            }
        }
    }

    /// <summary>
    /// Trigger that is the default result - does not need to be triggered by any event and so 
    /// must be OR-ed to other triggers rather than AND-ed.  
    /// 
    /// For example, suppose that a value change trigger was configured.  In this case, if a DefaultTrigger
    /// is set to a result of true, the log process will operate continuously.  Suppose instead that this 
    /// same DefaultTrigger was configured to result in false.  In that case, the log file will not be segmented, and 
    /// the log operation will not be initiated until a value change trigger occurs.  If the DefaultTrigger is false, 
    /// any triggers following will not execute.
    /// </summary>
    [Serializable]
    public class DefaultTrigger : Trigger
    {
        private bool defaultResult;

        /// <summary>
        /// Constructs a DefaultTrigger.
        /// </summary>
        /// <param name="defaultResult">The default result.</param>
        public DefaultTrigger(bool defaultResult)
        {
            // Any bool is valid, so there is nothing to validate.
            DefaultResult = defaultResult;
        }

        /// <summary>
        /// Gets or sets the default result.
        /// </summary>
        public bool DefaultResult
        {
            get
            {
                return defaultResult;
            }
            set
            {
                defaultResult = value;
            }
        }
    }

    /// <summary>
    /// Action type for a digital edge trigger.
    /// </summary>
    public enum Slope
    {
        /// <summary>
        /// Rising edge
        /// </summary>
        Rising = 0,
    
        /// <summary>
        /// Falling edge
        /// </summary>
        Falling = 1
    };

    /// <summary>
    /// Trigger that happens on a digital edge, either rising or falling.  Channel thats are read using the External Components
    /// API in the VeriStand gateway that are not digital channels are considered logical low if they are 0 and o
    /// otherwise.
    /// </summary>
    [Serializable]
    public class DigitalEdgeTrigger : SingleChannelTrigger
    {
        private Slope slope;

        /// <summary>
        /// Constructs a DigitalEdgeTrigger.
        /// </summary>
        /// <param name="channelPath">The full path to a VeriStand channel.</param>
        /// <param name="slope">The direction of the edge.</param>
        public DigitalEdgeTrigger(string channelPath, Slope slope)
            : base(channelPath)
        {
            Slope = slope;
        }

        /// <summary>
        /// Gets or sets the Slope.
        /// </summary>
        public Slope Slope
        {
            get
            {
                return slope;
            }
            set
            {
                slope = value;
            }
        }
    }

    /// <summary>
    /// Trigger that happens on an analog channel edge, either rising or falling, where the identified edge has the property that
    /// the value crosses over a certain threshold.
    /// </summary>
    [Serializable]
    public class AnalogEdgeTrigger : SingleChannelTrigger
    {
        private double threshold;
        private Slope slope;
        private bool strictEdge;

        /// <summary>
        /// Constructs an AnalogEdgeTrigger
        /// </summary>
        /// <param name="channelPath">The full path to a VeriStand channel.</param>
        /// <param name="threshold">The threshold to check against.</param>
        /// <param name="slope">The direction of the edge.</param>
        /// <param name="strictEdge">If true, the edge must cross completely over the threshold between two 
        /// data points.  If false, equality of the new data point to the threshold is sufficienct to trip the
        /// trigger.</param>
        public AnalogEdgeTrigger(string channelPath, double threshold, Slope slope, bool strictEdge)
            : base(channelPath)
        {
            // Threshold, slope and strictEdge are stored as given. The threshold may be any
            // double, including NaN or infinity.
            Threshold = threshold;
            Slope = slope;
            StrictEdge = strictEdge;
        }

        /// <summary>
        /// Gets or sets the threshold.
        /// </summary>
        public double Threshold
        {
            get
            {
                return threshold;
            }
            set
            {
                threshold = value;
            }
        }

        /// <summary>
        /// Gets or sets the Slope.
        /// </summary>
        public Slope Slope
        {
            get
            {
                return slope;
            }
            set
            {
                slope = value;
            }
        }

        /// <summary>
        /// Gets or sets the StrictEdge status.
        /// </summary>
        public bool StrictEdge
        {
            get
            {
                return strictEdge;
            }
            set
            {
                strictEdge = value;
            }
        }
    }

    /// <summary>
    /// Trigger that occurs within a certain range.  If invert is True, then occurs only if the value is NOT
    /// in the provided low-high range.
    /// </summary>
    [Serializable]
    public class InRangeTrigger : SingleChannelTrigger
    {
        private double highLimit;
        private double lowLimit;
        private bool invert;

        /// <summary>
        /// Constructs an InRangeTrigger.
        /// </summary>
        /// <param name="channelPath">The full path to a VeriStand channel.</param>
        /// <param name="lowLimit">The low limit of the range.</param>
        /// <param name="highLimit">The high limit of the range.</param>
        /// <param name="invert">If true, will not occur if the VeriStand channel value IS in the
        /// specified range.  If false, will not occur if the VeriStand channel value IS NOT in the
        /// specified range.</param>
        public InRangeTrigger(string channelPath, double lowLimit, double highLimit, bool invert)
            : base(channelPath)
        {
            // The two limits are independent. Nothing here requires LowLimit <= HighLimit, and
            // setting them one at a time can leave low above high in between.
            LowLimit = lowLimit;
            HighLimit = highLimit;
            Invert = invert;
        }

        /// <summary>
        /// Gets or sets the low limit.
        /// </summary>
        public double LowLimit
        {
            get
            {
                return lowLimit;
            }
            set
            {
                lowLimit = value;
            }
        }

        /// <summary>
        /// Gets or sets the high limit.
        /// </summary>
        public double HighLimit
        {
            get
            {
                return highLimit;
            }
            set
            {
                highLimit = value;
            }
        }

        /// <summary>
        /// Gets or sets the value of the Invert flag.
        /// </summary>
        public bool Invert
        {
            get
            {
                return invert;
            }
            set
            {
                invert = value;
            }
        }
    }

    /// <summary>
    /// Trigger that occurs when a value change exceeds some deadband.
    /// </summary>
    [Serializable]
    public class ValueChangeTrigger : SingleChannelTrigger
    {
        private double deadband;

        /// <summary>
        /// Constructs a ValueChangeTrigger.
        /// </summary>
        /// <param name="channelPath">The full path to a VeriStand channel.</param>
        /// <param name="deadband">The deadband used to determine if the value is changing.</param>
        public ValueChangeTrigger(string channelPath, double deadband)
            : base(channelPath)
        {
            // Deadband is not range-checked, so negative and zero values are stored as given.
            Deadband = deadband;
        }

        /// <summary>
        /// Gets or sets the deadband for the change.
        /// </summary>
        public double Deadband
        {
            get
            {
                return deadband;
            }
            set
            {
                deadband = value;
            }
        }
    }

    /// <summary>
    /// This trigger triggers based on a user-defined formula, in a similar manner to 
    /// the formula source available in NI VeriStand.
    /// 
    /// NOTE: Currently, only the following data types are allowable input to a formula
    /// trigger: Dbl, Bool, I8, U8, I16, I32, and U32.
    ///
    /// NOTE: In the formula, valid functions include:
    /// 
    ///     Abs(x)
    ///     Acos(x), Acosh(x)
    ///     And(x,y)
    ///     Asin(x), Asinh(x)
    ///     Atan(x), Atanh(x)
    ///     Cos(x), Cosh(x), Cot(x)
    ///     Csc(x)
    ///     Eq(x,y)
    ///     Exp(x), Exp10(x)
    ///     Ge(x,y)
    ///     Gt(x,y)
    ///     If(predicate, yexr, nexpr)
    ///     Int(x)
    ///     IsInf(x)
    ///     IsNaN(x)
    ///     Ln(x), Ln1p(x)
    ///     Log(x), Log10(x)
    ///     Le(x,y)
    ///     Lt(x,y)
    ///     Max(x,y)
    ///     Min(x,y)
    ///     Mod(x,y)
    ///     Ne(x,y)
    ///     Nor(x,y)
    ///     Not(x)
    ///     Or(x,y)
    ///     Pow(x,y), Pow10(x)
    ///     Quot(x,y)
    ///     RootOfUnity(x)
    ///     RtAdd(x,y,z), RtOr(x,y,z)
    ///     AccumReset()
    ///     RtPtAdd(x,y,z), RtPtOr(x,y,z)
    ///     Sec(x)
    ///     Sin(x), Sinh(x)
    ///     Sqrt(x)
    ///     Square(x)
    ///     Tan(x), Tanh(x)
    ///     Xor(x,y)
    ///     ^
    ///     *
    ///     +
    ///     -
    ///     .
    ///     /
    ///     <
    ///     <=
    ///     <>
    ///     =
    ///     >
    ///     >=
    /// </summary>
    [Serializable]
    public class FormulaTrigger : Trigger
    {
        /// <summary>
        /// This field is always non-null, because the constructor and the setter both keep it that
        /// way.
        /// </summary>
        private string formula;

        // Because it is serialized back up to Device Manager, needs to be declared serializable
        private Dictionary<string,string> defines;

        /// <summary>
        /// Constructs a FormulaTrigger.
        /// </summary>
        public FormulaTrigger()
        {
            // Formula starts empty rather than null, to satisfy the setter's null check. An empty
            // formula is accepted.
            Formula = string.Empty;
            // defines is created after Formula is set. Neither step depends on the other, but both
            // must happen before any mapping call.
            defines = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets or sets the formula.  The formula is similar to the standard formula source.
        /// </summary>
        public string Formula
        {
            get
            {
                return formula;
            }
            set
            {
                // Only null is rejected. The formula text itself is not parsed or checked here.
                if (value == null)
                    throw new ArgumentNullException();

                formula = value;
            }
        }

        /// <summary>
        /// Maps a variable to a specific VeriStand channel.
        /// </summary>
        /// <param name="variableName">The name of the variable to be mapped.  If this variable is not
        /// used in the formula, it will have no effect.  If this variable has already been mapped, the
        /// old channel mapping will be overwritten.</param>
        /// <param name="channelPath">The full path of a VeriStand channel.</param>
        public void AddVariableMapping(string variableName, string channelPath)
        {
            // Both arguments are checked before the dictionary is written, so a failed call leaves
            // earlier mappings unchanged.
            if (string.IsNullOrEmpty(variableName))
                throw new ArgumentException(Resources.VariableNameEmptyOrNull);

            if (string.IsNullOrEmpty(channelPath))
                throw new ArgumentException(Resources.ChannelPathEmptyOrNull);

            // The indexer assignment replaces an earlier mapping for the same variable instead of
            // throwing.
            defines[variableName] = channelPath;
        }

        /// <summary>
        /// Returns the names of all variables that have been previously mapped in this object.
        /// </summary>
        /// <returns>An array of all variables which have been mapped.</returns>
        public string[] GetMappedVariableNames()
        {
            // The keys are copied into a new array in dictionary order, which may differ from the
            // order the mappings were added.
            string[] variables = new string[defines.Count];
            defines.Keys.CopyTo(variables, 0);

            return variables;
        }

        /// <summary>
        /// Returns the channel mapping for the specified variable.
        /// </summary>
        /// <param name="variableName">The name of the variable for which to get its channel mapping</param>
        /// <returns>The full path of the mapped VeriStand channel, or null if this variable has not been mapped.</returns>
        public string GetVariableMapping(string variableName)
        {
            // An unmapped variable returns null, and a null variableName throws from ContainsKey.
            if (defines.ContainsKey(variableName))
                return defines[variableName];

            return null;
        }
    }
}
