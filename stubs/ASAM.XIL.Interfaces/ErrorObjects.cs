// Stand-in for ASAM.XIL.Interfaces, the ASAM XIL standard's interface assembly (served by no package registry):
// only the electrical-error types and members the VeriStand client API uses. A testbench supplies the objects.
using System.Collections.Generic;
using ASAM.XIL.Interfaces.Testbench.EESPort.ErrorObjects;

namespace ASAM.XIL.Interfaces.Testbench.EESPort.ErrorObjects
{
    /// <summary>
    /// An electrical error; its public properties describe it.
    /// </summary>
    public interface IBaseError
    {
    }
}

namespace ASAM.XIL.Interfaces.Testbench.EESPort
{
    /// <summary>
    /// Errors that are active at the same time.
    /// </summary>
    public interface IErrorSet
    {
        IEnumerable<IBaseError> Errors { get; }
    }

    /// <summary>
    /// The error sets of a test, one after another.
    /// </summary>
    public interface IErrorConfiguration
    {
        int Count { get; }

        IList<IErrorSet> ErrorSets { get; }
    }
}
