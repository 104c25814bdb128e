using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.DataTypes;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A call of a sequence in a stimulus profile session: the sequence file, the target it runs on, and what each of
    /// its parameters is bound to.
    /// </summary>
    public class SequenceCallInfo
    {
        public SequenceCallInfo()
        {
            ParameterAssignments = new List<SequenceParameterAssignmentInfo>();
        }

        public string Target { get; set; }

        public string SequencePath { get; set; }

        public IList<SequenceParameterAssignmentInfo> ParameterAssignments { get; set; }

        internal SequenceCallInfoType ToSequenceCallInfoType(bool isPluginSequenceCall)
        {
            return new SequenceCallInfoType
            {
                Target = Target,
                SequencePath = SequencePath,
                IsPluginSequenceCall = isPluginSequenceCall,
                Parameters = ParameterAssignments.Select(p => new SequenceParameterAssignmentType
                {
                    Name = p.Name,
                    Channel = (p.Value as SystemDefinitionChannelResource)?.Channel,
                    FilePath = (p.Value as ImportedDoubleValueArray)?.FilePath,
                    Constant = p.Value is double ? (double)p.Value : 0,
                }).ToArray(),
            };
        }

        internal static SequenceCallInfo FromSequenceCallInfoType(SequenceCallInfoType info)
        {
            return new SequenceCallInfo
            {
                Target = info.Target,
                SequencePath = info.SequencePath,
                ParameterAssignments = (info.Parameters ?? new SequenceParameterAssignmentType[0]).Select(p => new SequenceParameterAssignmentInfo
                {
                    Name = p.Name,
                    Value = p.Channel != null ? new SystemDefinitionChannelResource { Channel = p.Channel } :
                        p.FilePath != null ? new ImportedDoubleValueArray { FilePath = p.FilePath } : (object)p.Constant,
                }).ToList(),
            };
        }
    }

    /// <summary>
    /// A call of a sequence that comes in a zip file with what it needs (a plug-in sequence).
    /// </summary>
    public class RemoteSequenceCallInfo : SequenceCallInfo
    {
        public string ZipPath { get; set; }
    }

    public class StimulusProfileSessionNotDeployedException : Exception
    {
        public StimulusProfileSessionNotDeployedException()
            : base("The stimulus profile session is not deployed.")
        {
        }
    }

    public class SequenceNotFoundException : Exception
    {
        public SequenceNotFoundException(string sequenceName)
            : base("The session has no sequence " + sequenceName + ".")
        {
        }
    }
}

namespace NationalInstruments.VeriStand.DataTypes
{
    /// <summary>
    /// A sequence parameter and what it is bound to: a SystemDefinitionChannelResource, an ImportedDoubleValueArray or a double.
    /// </summary>
    public class SequenceParameterAssignmentInfo
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// A channel of the system definition.
    /// </summary>
    public class SystemDefinitionChannelResource
    {
        public string Channel { get; set; }
    }

    /// <summary>
    /// An array of doubles imported from a file, which is uploaded to the gateway with the session.
    /// </summary>
    public class ImportedDoubleValueArray
    {
        public string FilePath { get; set; }
    }
}
