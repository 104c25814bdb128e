/*
 * Maps error objects to the channel names and values they involve, returned as parallel arrays,
 * and loads error providers from directories.
 */
using ASAM.XIL.Interfaces.Testbench.EESPort;
using ASAM.XIL.Interfaces.Testbench.EESPort.ErrorObjects;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IErrorProviding
  {
	Error GetChannelNamesAndValuesFromError(IBaseError error, out string[] channelNames, out double[] channelValues);
	Error GetChannelNamesAndValuesFromErrors(IErrorSet errorSet, out string[] channelNames, out double[] channelValues);
	/// <summary>
	/// Returns jagged arrays rather than the flat arrays of the other two overloads.
	/// </summary>
	Error GetChannelNamesAndValuesFromErrors(IErrorConfiguration errorConfiguration, out string[][] channelNames, out double[][] channelValues);
	Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation, bool keepExistingErrorProviders);
  }
}
