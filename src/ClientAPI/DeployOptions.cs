/*
 * Holds deployment settings: whether to deploy the system definition, a calibration file path, a
 * timeout, a target filter, and a flag to keep models from starting.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
public class DeployOptions
{
    private string[] _filteredTargets;
    private bool _doNotStartModels;

    public bool DeploySystemDefinition
    {
        get;
        set;
    }

    public string CalibrationFilePath
    {
        get;
        set;
    }

    public uint Timeout
    {
        get;
        set;
    }

    public string[] FilteredTargets
    {
        get
        {
            // The getter never returns null; an unset or null-assigned list reads as a new empty
            // array.
            if (_filteredTargets == null)
            {
                return new string[0];
            }
            return _filteredTargets;
        }
        set
        {
            this._filteredTargets = value;
        }
    }

    public bool DoNotStartModels
    {
        get
        {
            return this._doNotStartModels;
        }
        set
        {
            this._doNotStartModels = value;
        }
    }
}
}
