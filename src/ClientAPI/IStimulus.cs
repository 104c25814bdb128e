/*
 * Runs a stimulus profile through a manager that is reserved and unreserved, and reports the
 * manager's state and the profile's result. Unlike IDataServicesClient, no task ID is passed.
 * IStimulus2 adds parameter files to a run.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IStimulus
  {
	Error ReserveStimulusProfileManager();
	Error UnreserveStimulusProfileManager();
	Error GetStimulusProfileManagerState(out StimulusState state);
	Error RunStimulusProfile(string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect);
	Error StopStimulusProfile();
	Error GetStimulusProfileFile(out string file_path);
	Error GetStimulusProfileResult(out StimulusResult result, out string file_result);
  }

  public interface IStimulus2 : IStimulus
  {
	Error RunStimulusProfile(string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files);
  }
}
